/*
 * Connects the TCP simulator to the terminal base. Settings validation accepts only loopback
 * addresses. A sale is passed synchronously to the simulator adapter, and the transaction state it
 * returns is mapped to a sale outcome. An exception from the payment call becomes an Uncertain
 * result instead of propagating. Messages carry a test prefix.
 */
using System;
using System.Threading;
using Galreria.Pos;

namespace PosConnector.Providers
{
    public sealed class SimulatorTerminal : PosTerminalBase
    {
        public SimulatorTerminal(PosConnectionSettings settings) : base(settings) { }
        public override PosProvider Provider
        {
            get { return PosProvider.Simulator; }
        }
        protected override string ValidateSettings()
        {
            var ip = (this.Settings.Ip == null ? "127.0.0.1" : this.Settings.Ip.Trim());
            if (ip != "127.0.0.1" && !ip.Equals("localhost", StringComparison.OrdinalIgnoreCase) && ip != "::1")
            {
                return "شبیه\u200Cساز پوز فقط روی loopback مجاز است.";
            }
            return null;
        }
        protected override PosSaleResult ExecuteSale(PosSaleRequest request)
        {
            // A port of zero or less falls back to 18500.
            var adapter = new TcpSimulatorPosAdapter(
                this.Settings.Ip,
                this.Settings.Port > 0 ? this.Settings.Port : 18500,
                this.Settings.SimulatorScenario);
            // A blank OrderId gets a new GUID in 32-hex-digit form as the correlation id.
            var paymentReq = new PosPaymentRequest
            {
                Amount = request.Amount,
                Description = request.Description,
                CorrelationId = string.IsNullOrWhiteSpace(request.OrderId) ? Guid.NewGuid().ToString("N") : request.OrderId,
                OperationType = "Sale",
                TimeoutMilliseconds = this.Settings.TimeoutMilliseconds
            };
            PosPaymentResult result;
            try
            {
                // Blocks until the adapter answers; with CancellationToken.None the call is never
                // cancelled from here.
                result = adapter.PayAsync(paymentReq, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // After an exception it is unknown whether the sale happened, so the result is
                // Uncertain and carries the exception.
                return PosSaleResult.Uncertain(this.Provider, "پاسخ شبیه\u200Cساز دریافت نشد.", ex);
            }
            PosOutcome outcome;
            switch (result.State)
            {
                case PosTransactionState.Approved:
                case PosTransactionState.Completed:
                    // A sale counts as Approved only if the approved amount equals the requested
                    // amount and no reconciliation is flagged. For example, 1000 requested and 900
                    // approved gives Uncertain.
                    outcome = (result.ApprovedAmount == request.Amount && !result.RequiresReconciliation)
                        ? PosOutcome.Approved
                        : PosOutcome.Uncertain;
                    break;
                case PosTransactionState.Declined:
                case PosTransactionState.Reversed:
                    outcome = PosOutcome.Declined;
                    break;
                case PosTransactionState.Failed:
                    // Only ConnectionLost or TimedOut counts as NotSent; any other failure code is
                    // Uncertain.
                    outcome = (result.ErrorCode == PosErrorCode.ConnectionLost || result.ErrorCode == PosErrorCode.TimedOut)
                        ? PosOutcome.NotSent
                        : PosOutcome.Uncertain;
                    break;
                default:
                    outcome = PosOutcome.Uncertain;
                    break;
            }
            // RawResponse joins the state and the error code, for example "Failed/TimedOut".
            return new PosSaleResult
            {
                Outcome = outcome,
                ProviderCode = result.ResultCode,
                ReasonCode = result.ErrorCode.ToString(),
                Message = "[TEST] " + result.ResponseMessage,
                TerminalId = result.TerminalId,
                ReferenceNumber = result.ReferenceNumber,
                TraceNumber = result.TraceNumber,
                PaidAmount = result.ApprovedAmount.ToString(),
                RawResponse = result.State.ToString() + "/" + result.ErrorCode.ToString()
            };
        }
    }
}
