/*
 * Holds one POS transaction's shared state: a private copy of the request, its fingerprint, the
 * current state and history, the final result, and a task that finishes when the store completes
 * the transaction. The store changes these members under SyncRoot, and readers get copies or the
 * task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Galreria.Pos
{
    public sealed class PosBeginResult
    {
        public bool IsOwner { get; set; }
        public bool IsConflict { get; set; }
        public PosTransactionSnapshot Snapshot { get; set; }
    }

    public sealed class PosTransactionSnapshot
    {
        internal readonly object SyncRoot = new object();
        internal PosTransactionSnapshot(PosPaymentRequest request, string fingerprint)
        {
            Request = request.Clone();
            Fingerprint = fingerprint;
            Completion = new TaskCompletionSource<PosPaymentResult>();
            Transitions = new List<PosStateTransition>();
            CurrentState = PosTransactionState.Created;
        }

        public PosPaymentRequest Request { get; internal set; }
        public string Fingerprint { get; internal set; }
        public PosTransactionState CurrentState { get; internal set; }
        public PosPaymentResult Result { get; internal set; }
        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while the store keeps
        /// appending.
        /// </summary>
        public IReadOnlyList<PosStateTransition> StateTransitions
        {
            get
            {
                lock (SyncRoot)
                {
                    return new List<PosStateTransition>(Transitions).AsReadOnly();
                }
            }
        }

        internal List<PosStateTransition> Transitions { get; private set; }
        internal TaskCompletionSource<PosPaymentResult> Completion { get; private set; }
        /// <summary>
        /// Set once by the store, so only one posting handler runs per transaction.
        /// </summary>
        internal bool FinancialPostingClaimed { get; set; }

        public Task<PosPaymentResult> WaitForCompletionAsync()
        {
            return Completion.Task;
        }
    }
}
