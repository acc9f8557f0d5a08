using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PosConnector
{
    public sealed class PosConnectionSettings
    {
        public PosConnectionSettings()
        {
            Kind = PosConnectionKind.Lan;
            BaudRate = 115200;
            TimeoutMilliseconds = 120000;
        }

        public PosProvider Provider { get; set; }
        public PosConnectionKind Kind { get; set; }
        // LAN
        public string Ip { get; set; }
        public int Port { get; set; }
        // Serial (Asan Pardakht)
        public string SerialPort { get; set; }
        public int ComNumber { get; set; }
        public int BaudRate { get; set; }
        public int TimeoutMilliseconds { get; set; }

        /// <summary>در صورت فعال بودن، فقط POS_PC.dll با SHA-256 تایید شده اجازهٔ فروش دارد.</summary>
        public bool RequireApprovedBehPardakhtLibrary { get; set; } = true;

        /// <summary>مسیر فایل یا پوشهٔ POS_PC.dll بانک به\u200Cپرداخت.</summary>
        public string BehPardakhtLibraryPath { get; set; }

        public string SimulatorScenario { get; set; }
    }

    public sealed class PosSaleRequest
    {
        /// <summary>مبلغ پرداخت به ریال.</summary>
        public long Amount { get; set; }

        /// <summary>شناسه سفارش.</summary>
        public string OrderId { get; set; }

        public string PayerId { get; set; }
        public string Description { get; set; }
    }

    public sealed class PosSaleResult
    {
        public PosProvider Provider { get; set; }
        public PosOutcome Outcome { get; set; }
        public bool IsApproved { get { return Outcome == PosOutcome.Approved; } }
        public string Message { get; set; }
        public string ProviderCode { get; set; }
        public string ReasonCode { get; set; }
        public string TerminalId { get; set; }
        public string ReferenceNumber { get; set; }
        public string TraceNumber { get; set; }
        public string PaidAmount { get; set; }
        public string RawResponse { get; set; }
        public Exception Error { get; set; }

        internal static PosSaleResult NotSent(PosProvider provider, string message, Exception error = null)
        {
            return new PosSaleResult { Provider = provider, Outcome = PosOutcome.NotSent, Message = message, Error = error };
        }

        internal static PosSaleResult Uncertain(PosProvider provider, string message, Exception error = null)
        {
            return new PosSaleResult { Provider = provider, Outcome = PosOutcome.Uncertain, Message = message, Error = error };
        }

        public override string ToString()
        {
            return string.Format("{0} {1} code={2} reason={3} terminal={4} rrn={5} trace={6} paid={7} msg={8}",
                Provider, Outcome, ProviderCode, ReasonCode, TerminalId, ReferenceNumber, TraceNumber, PaidAmount, Message);
        }
    }

    /// <summary>پایه تمام درگاه\u200Cها؛ قفل یک\u200Cتراکنشی بر کارتخوان و مرزبندی ناهمگام را تضمین می\u200Cکند.</summary>
    public abstract class PosTerminalBase : IPosTerminal
    {
        /// <summary>
        /// One semaphore per provider, shared by every instance in the process, so two terminals of
        /// the same provider can never run sales at once even with different IPs.
        /// </summary>
        private static readonly Dictionary<PosProvider, SemaphoreSlim> Gates = new Dictionary<PosProvider, SemaphoreSlim>();

        protected PosTerminalBase(PosConnectionSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            Settings = settings;
        }

        public abstract PosProvider Provider { get; }
        protected PosConnectionSettings Settings { get; private set; }

        public async Task<PosSaleResult> SaleAsync(PosSaleRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            ValidateRequest(request);
            var validation = ValidateSettings();
            if (validation != null)
                return PosSaleResult.NotSent(Provider, validation);

            var gate = GetGate(Provider);
            // Wait(0) never blocks: a second sale while one is running is refused at once as
            // NotSent, so no amount is ever queued behind a running sale.
            if (!gate.Wait(0))
                return PosSaleResult.NotSent(Provider, "کارتخوان در حال پردازش درخواست قبلی است؛ مبلغ ارسال نشد.");

            Task<PosSaleResult> work;
            try
            {
                // Both rejections above happen before this point, so a NotSent result from them
                // means nothing reached the terminal.
                work = Task.Run(() => ExecuteSale(request));
            }
            catch
            {
                gate.Release();
                throw;
            }
            // The gate is released only when the sale itself ends, not when this method returns;
            // after a timeout the terminal stays locked until the provider call finishes.
            work.ContinueWith(_ => gate.Release(), TaskScheduler.Default);

            // Waits 15 s longer than the provider's own timeout so the provider can report first;
            // with 120000 ms the outer limit is 135000 ms. Zero or negative waits forever.
            var timeout = Settings.TimeoutMilliseconds > 0 ? Settings.TimeoutMilliseconds + 15000 : -1;
            // Cancellation or the outer timeout gives Uncertain, never NotSent, because the amount
            // may already be on the terminal.
            if (await Task.WhenAny(work, Task.Delay(timeout, cancellationToken)).ConfigureAwait(false) != work)
                return PosSaleResult.Uncertain(Provider, "مهلت انتظار برای پاسخ کارتخوان تمام شد؛ پیش از پرداخت دوباره تراکنش را تطبیق دهید.");

            try
            {
                var result = await work.ConfigureAwait(false);
                // Provider results may leave Provider unset, so it is stamped here for every
                // completed sale.
                result.Provider = Provider;
                return result;
            }
            catch (Exception ex)
            {
                // Any exception from ExecuteSale is reported as Uncertain, since it cannot be told
                // whether the card was charged.
                return PosSaleResult.Uncertain(Provider, "نتیجه پرداخت قطعی نیست؛ پیش از پرداخت دوباره تراکنش را تطبیق دهید.", ex);
            }
        }

        protected abstract PosSaleResult ExecuteSale(PosSaleRequest request);
        protected abstract string ValidateSettings();

        /// <summary>
        /// Returns null when valid, otherwise a message for the operator; only IPv4 addresses and
        /// ports 1 to 65535 pass.
        /// </summary>
        protected string RequireLan()
        {
            if (Settings.Kind != PosConnectionKind.Lan) return "این کارتخوان فقط از اتصال شبکه (LAN) پشتیبانی می\u200Cکند.";
            System.Net.IPAddress ip;
            if (!System.Net.IPAddress.TryParse((Settings.Ip ?? string.Empty).Trim(), out ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                return "IP کارتخوان معتبر نیست (IPv4 لازم است).";
            if (Settings.Port < 1 || Settings.Port > 65535) return "شماره پورت کارتخوان باید بین ۱ و ۶۵۵۳۵ باشد.";
            return null;
        }

        private static void ValidateRequest(PosSaleRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            // Upper bound allows 12 digits at most, 999999999999 rials; zero and negative amounts
            // throw rather than return NotSent.
            if (request.Amount <= 0 || request.Amount > 999999999999L)
                throw new ArgumentOutOfRangeException("request", "Amount must be a positive rial value of at most 12 digits.");
        }

        private static SemaphoreSlim GetGate(PosProvider provider)
        {
            lock (Gates)
            {
                SemaphoreSlim gate;
                if (!Gates.TryGetValue(provider, out gate))
                {
                    gate = new SemaphoreSlim(1, 1);
                    Gates[provider] = gate;
                }
                return gate;
            }
        }

        /// <summary>
        /// Returns the text after the first '=' (or ':' when there is none) of the first line
        /// starting with one of the tags, matched case-insensitively; null for empty input, no
        /// match or an empty value.
        /// </summary>
        internal static string ReadTaggedValue(string text, params string[] tags)
        {
            if (string.IsNullOrWhiteSpace(text) || tags == null) return null;
            var lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                foreach (var tag in tags)
                {
                    if (line.StartsWith(tag + " =", StringComparison.OrdinalIgnoreCase)
                        || line.StartsWith(tag + "=", StringComparison.OrdinalIgnoreCase)
                        || line.StartsWith(tag + ":", StringComparison.OrdinalIgnoreCase))
                    {
                        var i = line.IndexOf('=');
                        // The '=' is searched first, so a "tag: a=b" line yields "b", not "a=b".
                        if (i < 0) i = line.IndexOf(':');
                        if (i >= 0 && i + 1 < line.Length) return line.Substring(i + 1).Trim();
                    }
                }
            }
            return null;
        }
    }

    public static class PosTerminalFactory
    {
        /// <summary>
        /// A new instance is made on every call; exclusive use of a terminal comes from the
        /// per-provider gate, not from reusing instances.
        /// </summary>
        public static IPosTerminal Create(PosConnectionSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            switch (settings.Provider)
            {
                case PosProvider.AsanPardakht: return new Providers.AsanPardakhtTerminal(settings);
                case PosProvider.BehPardakht: return new Providers.BehPardakhtTerminal(settings);
                case PosProvider.ShahrPax: return new Providers.ShahrPaxTerminal(settings);
                case PosProvider.Parsian: return new Providers.ParsianTerminal(settings);
                case PosProvider.Saman: return new Providers.SamanTerminal(settings);
                case PosProvider.Sadad: return new Providers.SadadTerminal(settings);
                case PosProvider.Simulator: return new Providers.SimulatorTerminal(settings);
                default: throw new NotSupportedException("Unknown POS provider: " + settings.Provider);
            }
        }
    }
}
