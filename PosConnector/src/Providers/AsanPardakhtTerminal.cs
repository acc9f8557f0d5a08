using System;
using System.Threading;
using PosInterface;

namespace PosConnector.Providers
{
    public sealed class AsanPardakhtTerminal : PosTerminalBase
    {
        public AsanPardakhtTerminal(PosConnectionSettings settings) : base(settings) { }

        public override PosProvider Provider { get { return PosProvider.AsanPardakht; } }

        protected override string ValidateSettings()
        {
            if (Settings.Kind == PosConnectionKind.Serial)
            {
                if (string.IsNullOrWhiteSpace(Settings.SerialPort)) return "نام پورت سریال (مثلاً COM3) تعریف نشده است.";
                return null;
            }
            return RequireLan();
        }

        protected override PosSaleResult ExecuteSale(PosSaleRequest request)
        {
            PCPos pos = new PCPos();
            var handler = new Handler();
            using var done = handler.Done;
            var connectionAttempted = false;
            TransactionResult result;
            try
            {
                // The library's own per-transaction limit is fixed at 60 s and is separate from
                // Settings.TimeoutMilliseconds used for the wait below.
                pos.TimeOutPerTransaction = 60000;
                if (Settings.Kind == PosConnectionKind.Lan)
                    pos.InitLAN(Settings.Ip.Trim(), Settings.Port);
                else
                    pos.InitSerial(Settings.SerialPort.Trim(), Settings.BaudRate);
                // Gives the connection a second to settle before payment; a failure up to here
                // counts as not sent.
                Thread.Sleep(1000);
                connectionAttempted = true;

                // Payment ends through the handler callbacks, so the result is awaited on
                // handler.Done below.
                pos.DoASyncPayment(request.Amount.ToString(), string.Empty, "10", DateTime.Now, handler);
            }
            catch (Exception ex)
            {
                // Once connection is set up, any failure is Uncertain, because the amount may
                // already have been sent.
                return connectionAttempted
                    ? PosSaleResult.Uncertain(Provider, "نتیجه پرداخت آسان\u200Cپرداخت قطعی نیست؛ تراکنش را تطبیق دهید.", ex)
                    : PosSaleResult.NotSent(Provider, "اتصال به کارتخوان آسان\u200Cپرداخت برقرار نشد؛ پرداخت ارسال نشد.", ex);
            }

            // A timeout of zero or less falls back to 120000 ms, as for Sadad; when it passes, the
            // provider is stopped and the sale reported Uncertain.
            if (!handler.Done.WaitOne(Settings.TimeoutMilliseconds > 0 ? Settings.TimeoutMilliseconds : 120000))
            {
                TryStop(pos);
                return PosSaleResult.Uncertain(Provider, "پاسخی از کارتخوان آسان\u200Cپرداخت در مهلت مقرر دریافت نشد؛ تراکنش را تطبیق دهید.");
            }

            result = handler.Result;
            // An OnFinish without a transaction result is never treated as a decline.
            if (result == null)
                return PosSaleResult.Uncertain(Provider, handler.FinishMessage ?? "پاسخ معتبری از کارتخوان آسان\u200Cپرداخت دریافت نشد؛ پیش از پرداخت دوباره، تراکنش را بررسی کنید.");

            return new PosSaleResult
            {
                Outcome = result.ErrorCode == 0 ? PosOutcome.Approved : PosOutcome.Declined,
                ProviderCode = result.ErrorCode.ToString(),
                Message = result.ErrorCode == 0 ? "عملیات پرداخت با کارتخوان با موفقیت انجام شد" : result.ErrorMsg,
                TerminalId = result.TerminalId,
                ReferenceNumber = result.RRN,
                TraceNumber = result.Stan,
                PaidAmount = result.PaymentAmount,
                RawResponse = string.Format("ErrorCode={0}; ErrorMessage={1}", result.ErrorCode, result.ErrorMsg)
            };
        }

        private static void TryStop(PCPos pos) { try { pos.Stop(); } catch { } }

        /// <summary>
        /// Only the first of OnTransactionDone or OnFinish is kept; later callbacks are ignored, so
        /// Result and FinishMessage are never both set.
        /// </summary>
        private sealed class Handler : ITransactionDoneHandler
        {
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public TransactionResult Result;
            public string FinishMessage;
            private int _completed;
            public void OnTransactionDone(TransactionResult result)
            {
                if (Interlocked.CompareExchange(ref _completed, 1, 0) != 0) return;
                Result = result;
                // A callback after the sale timed out finds the event already released.
                try { Done.Set(); } catch (ObjectDisposedException) { }
            }
            public void OnFinish(string message)
            {
                if (Interlocked.CompareExchange(ref _completed, 1, 0) != 0) return;
                FinishMessage = message;
                try { Done.Set(); } catch (ObjectDisposedException) { }
            }
        }
    }
}
