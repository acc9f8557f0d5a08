/*
 * Declares the contracts the payment flow relies on: an adapter that reports terminal status and
 * runs payment, reversal and inquiry calls, each returning a PosPaymentResult and taking a
 * cancellation token. It also declares a store that tracks each transaction by correlation id
 * through state transitions, claims reported as bool and a final result, and PosApprovedHandler,
 * an async callback that receives a result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Galreria.Pos
{
    public delegate Task PosApprovedHandler(PosPaymentResult result, CancellationToken cancellationToken);

    public interface IPosAdapter
    {
        string Name { get; }
        PosMode Mode { get; }
        Task<PosTerminalStatus> GetStatusAsync(CancellationToken cancellationToken);
        Task<PosPaymentResult> PayAsync(PosPaymentRequest request, CancellationToken cancellationToken);
        Task<PosPaymentResult> ReverseAsync(PosReversalRequest request, CancellationToken cancellationToken);
        Task<PosPaymentResult> InquiryAsync(PosInquiryRequest request, CancellationToken cancellationToken);
    }

    public interface IPosTransactionStore
    {
        PosBeginResult Begin(PosPaymentRequest request);
        void Transition(string correlationId, PosTransactionState state, string message = null);
        bool TryClaimReference(string correlationId, string terminalId, string referenceNumber);
        bool TryClaimFinancialPosting(string correlationId);
        void Complete(string correlationId, PosPaymentResult result);
        bool TryGet(string correlationId, out PosTransactionSnapshot snapshot);
    }
}
