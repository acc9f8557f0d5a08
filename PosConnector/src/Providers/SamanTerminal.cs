/*
 * Runs one LAN sale through PcPosFactory. ConfigureLan sets the IP with SetLan and then writes the
 * port into the factory's private network object through reflection; this must happen before that
 * object exists. Initialization follows, and a failure in either step is reported through NotSent.
 * PcStarterPurchase then starts the sale, and PosResultReceived stores the first result after
 * dispatch and releases the wait in ExecuteSale. Response code "00" is Approved, codes accepted by
 * IsTimeoutOrUnknown are Uncertain, and all others are Declined.
 */
using System;
using System.Reflection;
using System.Threading;
using SSP1126.PcPos.BaseClasses;
using SSP1126.PcPos.Infrastructure;

namespace PosConnector.Providers
{
    public sealed class SamanTerminal : PosTerminalBase
    {
        public const string ProductionAdditionalData = "<?xml version=\"1.0\" encoding=\"utf-16\"?><List><print><item>123</item><value>a</value><alignment>0</alignment><receipttype>0</receipttype></print><print><item>456</item><value>c</value><alignment>1</alignment><receipttype>1</receipttype></print></List>";
        /// <summary>
        /// AdditionalData starts as ProductionAdditionalData and can be replaced per instance. A
        /// null value is sent as an empty string.
        /// </summary>
        public SamanTerminal(PosConnectionSettings settings) : base(settings) { AdditionalData = ProductionAdditionalData; }
        public override PosProvider Provider { get { return PosProvider.Saman; } }
        public string AdditionalData { get; set; }

        protected override string ValidateSettings() { return RequireLan(); }

        /// <summary>
        /// Each step checks its outcome and throws rather than go on with a partly set connection.
        /// A null factory gives ArgumentNullException. These all give InvalidOperationException: a
        /// missing SetLan(string) or _network, an already created network, a SetLan result other
        /// than true, a missing int Port field, or a port that does not read back.
        /// </summary>
        public static void ConfigureLan(PcPosFactory factory, string ip, int port)
        {
            if (factory == null) { throw new ArgumentNullException("factory"); }
            var type = factory.GetType();
            var setLan = type.GetMethod("SetLan", new[] { typeof(string) });
            var networkField = type.GetField("_network", BindingFlags.NonPublic | BindingFlags.Instance);
            if (setLan == null || networkField == null)
            {
                throw new InvalidOperationException("نسخه کتابخانه کارتخوان سامان از تنظیم شماره پورت پشتیبانی نمی‌کند.");
            }
            // _network must still be null, so this has to run on a fresh factory before anything
            // creates the connection. After SetLan returns true the field is read again, and a
            // network that is still null ends in the port-field error below.
            if (networkField.GetValue(factory) != null)
            {
                throw new InvalidOperationException("تنظیم پورت سامان باید پیش از ایجاد اتصال انجام شود.");
            }
            // object.Equals with true accepts only a boxed true, so a false, a null or a non-bool
            // return all count as failure.
            if (!object.Equals(setLan.Invoke(factory, new object[] { ip }), true))
            {
                throw new InvalidOperationException("تنظیم اتصال شبکه کارتخوان سامان انجام نشد.");
            }
            var network = networkField.GetValue(factory);
            var portField = network == null ? null : network.GetType().GetField("Port", BindingFlags.NonPublic | BindingFlags.Instance);
            if (portField == null || portField.FieldType != typeof(int))
            {
                throw new InvalidOperationException("نسخه کتابخانه کارتخوان سامان از تنظیم شماره پورت پشتیبانی نمی‌کند.");
            }
            portField.SetValue(network, port);
            if (!object.Equals(portField.GetValue(network), port))
            {
                throw new InvalidOperationException("شماره پورت کارتخوان سامان تنظیم نشد.");
            }
        }

        /// <summary>
        /// Null or blank input trims to empty and counts, as do 06, 09, 68, 91 and 96. ExecuteSale
        /// uses this to report those codes as Uncertain rather than Declined.
        /// </summary>
        public static bool IsTimeoutOrUnknown(string responseCode)
        {
            switch ((responseCode ?? string.Empty).Trim())
            {
                case "": case "06": case "09": case "68": case "91": case "96":
                    return true;
                default:
                    return false;
            }
        }

        protected override PosSaleResult ExecuteSale(PosSaleRequest request)
        {
            using var completion = new ManualResetEvent(false);
            PosResult received = null;
            int dispatched = 0;
            int completed = 0;
            // A new factory per sale, so ConfigureLan finds its network field still unset.
            var factory = new PcPosFactory();
            factory.PosResultReceived += delegate(PosResult result)
            {
                // Results before dispatch are ignored, and only the first one after it is kept, so
                // received cannot change once the wait returns.
                if (Volatile.Read(ref dispatched) == 0) { return; }
                if (Interlocked.CompareExchange(ref completed, 1, 0) != 0) { return; }
                received = result;
                // A result after the sale timed out finds the event already released.
                try { completion.Set(); } catch (ObjectDisposedException) { }
            };
            try
            {
                ConfigureLan(factory, Settings.Ip.Trim(), Settings.Port);
                // Divides the millisecond timeout by 1000, with a floor of 30: 120000 gives 120,
                // 10000 gives 30, and 0 or a negative value gives 30.
                var initializationTimeout = Math.Max(30, Settings.TimeoutMilliseconds / 1000);
                factory.Initialization(ResponseLanguage.Persian, initializationTimeout, AsyncType.SyncMethod);
            }
            catch (Exception exception)
            {
                return PosSaleResult.NotSent(Provider, "شروع ارتباط با کارتخوان سامان انجام نشد. اتصال دستگاه را بررسی و دوباره تلاش کنید.", exception);
            }
            try
            {
                // Flagged before the call, so a result raised while PcStarterPurchase is still
                // running is kept.
                Volatile.Write(ref dispatched, 1);
                factory.PcStarterPurchase(request.Amount.ToString(), string.Empty, AdditionalData ?? string.Empty, string.Empty, null, null, null, 0, null, -1L);
            }
            catch (Exception exception)
            {
                // Once the purchase call has started, the device may already hold the request, so
                // a failure here is Uncertain.
                return PosSaleResult.Uncertain(Provider, "ارسال به کارتخوان سامان کامل نشد؛ تراکنش را تطبیق دهید.", exception);
            }
            // A timeout of zero or less falls back to 120000 ms, as for Sadad.
            if (!completion.WaitOne(Settings.TimeoutMilliseconds > 0 ? Settings.TimeoutMilliseconds : 120000))
            {
                return PosSaleResult.Uncertain(Provider, "پاسخی از کارتخوان سامان در مهلت مقرر دریافت نشد؛ تراکنش را تطبیق دهید.", null);
            }
            // The event can deliver a null result. That case is reported as Uncertain instead of
            // reading its fields.
            if (received == null)
            {
                return PosSaleResult.Uncertain(Provider, "پاسخ معتبری از کارتخوان دریافت نشد", null);
            }
            // For example, "00" is Approved, "91" or a null code is Uncertain, and "51" is
            // Declined. RawResponse records only the response code.
            var approved = received.ResponseCode == "00";
            return new PosSaleResult
            {
                Outcome = approved ? PosOutcome.Approved : (IsTimeoutOrUnknown(received.ResponseCode) ? PosOutcome.Uncertain : PosOutcome.Declined),
                ProviderCode = received.ResponseCode,
                Message = approved ? "عملیات پرداخت با کارتخوان با موفقیت انجام شد" : "در عملیات پرداخت با کارتخوان خطایی رخ داد. کد پاسخ: " + received.ResponseCode,
                TerminalId = received.TerminalId,
                ReferenceNumber = received.RRN,
                TraceNumber = received.TraceNumber,
                PaidAmount = received.PaidAmount,
                RawResponse = "ResponseCode=" + received.ResponseCode
            };
        }
    }
}
