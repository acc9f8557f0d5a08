/*
 * Keeps POS transactions in memory, keyed by correlation id without regard to case, and gives each
 * one a single owner, a state history and a one-time completion. Begin registers a snapshot or
 * hands back the existing one. Transition, TryClaimFinancialPosting and Complete later look that
 * snapshot up by id and change it under its SyncRoot lock. Complete wakes every caller waiting on
 * it. A second map records which transaction first claimed each terminal and reference pair.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;

namespace Galreria.Pos
{
    public sealed class InMemoryPosTransactionStore : IPosTransactionStore
    {
        private readonly ConcurrentDictionary<string, PosTransactionSnapshot> _transactions =
            new ConcurrentDictionary<string, PosTransactionSnapshot>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps "terminal|reference" to the first correlation id that claimed it; no code here
        /// removes entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _references =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public PosBeginResult Begin(PosPaymentRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            string fingerprint = BuildFingerprint(request);
            PosTransactionSnapshot probe = new PosTransactionSnapshot(request, fingerprint);
            // GetOrAdd stores the probe only for a new id; if callers race, one probe wins and the
            // reference check below tells that winner from the rest. A null CorrelationId makes
            // GetOrAdd throw.
            PosTransactionSnapshot stored = _transactions.GetOrAdd(request.CorrelationId, probe);
            // Conflict means the stored fingerprint differs from this request's; the owner
            // compares against its own fingerprint, so it never conflicts.
            return new PosBeginResult
            {
                IsOwner = object.ReferenceEquals(stored, probe),
                IsConflict = !string.Equals(stored.Fingerprint, fingerprint, StringComparison.Ordinal),
                Snapshot = stored
            };
        }

        public void Transition(string correlationId, PosTransactionState state, string message = null)
        {
            PosTransactionSnapshot snapshot;
            if (!_transactions.TryGetValue(correlationId, out snapshot))
            {
                return;
            }
            lock (snapshot.SyncRoot)
            {
                PosTransactionState from = snapshot.CurrentState;
                snapshot.CurrentState = state;
                snapshot.Transitions.Add(new PosStateTransition
                {
                    CorrelationId = correlationId,
                    From = from,
                    To = state,
                    AtUtc = DateTime.UtcNow,
                    Message = message ?? string.Empty
                });
            }
        }

        public bool TryClaimReference(string correlationId, string terminalId, string referenceNumber)
        {
            // A blank reference can't be checked for reuse and always counts as claimed.
            if (string.IsNullOrWhiteSpace(referenceNumber))
            {
                return true;
            }
            // Example: terminal " T1 " and reference "123 " give key "T1|123". A repeat claim by
            // the same correlation id returns true, so claiming twice is harmless.
            string key = (terminalId ?? string.Empty).Trim() + "|" + referenceNumber.Trim();
            return string.Equals(_references.GetOrAdd(key, correlationId), correlationId, StringComparison.OrdinalIgnoreCase);
        }

        public bool TryClaimFinancialPosting(string correlationId)
        {
            PosTransactionSnapshot snapshot;
            if (!_transactions.TryGetValue(correlationId, out snapshot))
            {
                return false;
            }
            lock (snapshot.SyncRoot)
            {
                if (snapshot.FinancialPostingClaimed)
                {
                    return false;
                }
                snapshot.FinancialPostingClaimed = true;
                return true;
            }
        }

        /// <summary>
        /// Only the first result, a null one included, is kept; later calls return without touching
        /// state or waiters.
        /// </summary>
        public void Complete(string correlationId, PosPaymentResult result)
        {
            PosTransactionSnapshot snapshot;
            if (!_transactions.TryGetValue(correlationId, out snapshot))
            {
                return;
            }
            lock (snapshot.SyncRoot)
            {
                if (snapshot.Result != null || snapshot.Completion.Task.IsCompleted)
                {
                    return;
                }
                // The stored result and the result handed to waiters are separate clones of the
                // caller's object.
                snapshot.Result = result == null ? null : result.Clone();
                snapshot.CurrentState = result == null ? PosTransactionState.Failed : result.State;
            }
            // Set after the lock is released, so waiter continuations that run inline don't run
            // while SyncRoot is held.
            snapshot.Completion.TrySetResult(result == null ? null : result.Clone());
        }

        public bool TryGet(string correlationId, out PosTransactionSnapshot snapshot)
        {
            return _transactions.TryGetValue(correlationId ?? string.Empty, out snapshot);
        }

        private static string BuildFingerprint(PosPaymentRequest request)
        {
            // Only amount, unit, the four ids and the operation type count: 50000 Rial, PersonId
            // 7, OperationType "Sale" gives "50000|Rial|7||||Sale". A retry that differs only in
            // description or metadata is not a conflict.
            return string.Join("|", new string[]
            {
                request.Amount.ToString(CultureInfo.InvariantCulture),
                request.AmountUnit.ToString(),
                request.PersonId.HasValue ? request.PersonId.Value.ToString(CultureInfo.InvariantCulture) : string.Empty,
                request.CashBoxId.HasValue ? request.CashBoxId.Value.ToString(CultureInfo.InvariantCulture) : string.Empty,
                request.RegisterId.HasValue ? request.RegisterId.Value.ToString(CultureInfo.InvariantCulture) : string.Empty,
                request.SaleId.HasValue ? request.SaleId.Value.ToString(CultureInfo.InvariantCulture) : string.Empty,
                request.OperationType ?? string.Empty
            });
        }
    }
}
