/*
 * Runs one synchronous LAN sale through PcPosBusiness. The SDK is given the settings' IP, port and
 * timeout, and VerifyChannel then checks through reflection that the SDK's internal connection
 * object holds that same IP and port. SyncSaleTransaction then performs the sale. Exceptions
 * before the sale call are reported through NotSent and those after it through Uncertain. A
 * returned result is Approved only when HasApproval accepts it and is otherwise Uncertain, so this
 * terminal never reports Declined.
 */
using System;
using System.Globalization;
using System.Reflection;
using Sadad.PcPos.Core;

namespace PosConnector.Providers
{
    public sealed class SadadTerminal : PosTerminalBase
    {
        public SadadTerminal(PosConnectionSettings settings) : base(settings) { }
        public override PosProvider Provider { get { return PosProvider.Sadad; } }

        protected override string ValidateSettings() { return RequireLan(); }

        /// <summary>
        /// Every check must hold: status 4, response "00", and an amount above zero that parses
        /// with NumberStyles.None and equals the request. The terminal id, RRN and transaction
        /// number must also be non-blank. For a request of 50000, "50000" or "050000" passes, while
        /// "50,000", " 50000" or "+50000" fail to parse and are not approved.
        /// </summary>
        public static bool HasApproval(PosResult result, long amount)
        {
            long approvedAmount;
            return result != null
                && result.PcPosStatusCode == 4
                && result.ResponseCode == "00"
                && long.TryParse(result.Amount, NumberStyles.None, CultureInfo.InvariantCulture, out approvedAmount)
                && approvedAmount == amount
                && approvedAmount > 0
                && !string.IsNullOrWhiteSpace(result.TerminalId)
                && !string.IsNullOrWhiteSpace(result.Rrn)
                && !string.IsNullOrWhiteSpace(result.TransactionNo);
        }

        /// <summary>
        /// Reads the non-public Modem property and its IP and Port; a missing property, a null
        /// modem or any mismatch throws. object.Equals compares the boxed values, so the port must
        /// be an int equal to port and the IP a string equal to ip. ExecuteSale calls this before
        /// startupStarted is set, so the throw ends as NotSent.
        /// </summary>
        internal static void VerifyChannel(PcPosBusiness sdk, string ip, int port)
        {
            var modemProperty = typeof(PcPosBusiness).GetProperty("Modem", BindingFlags.Instance | BindingFlags.NonPublic);
            var modem = modemProperty == null ? null : modemProperty.GetValue(sdk, null);
            var modemType = modem == null ? null : modem.GetType();
            var modemIp = modemType == null ? null : modemType.GetProperty("IP");
            var modemPort = modemType == null ? null : modemType.GetProperty("Port");
            if (modemIp == null || modemPort == null
                || !object.Equals(modemIp.GetValue(modem, null), ip)
                || !object.Equals(modemPort.GetValue(modem, null), port))
            {
                throw new InvalidOperationException("اتصال داخلی سداد با IP و پورت تنظیم‌شده تطبیق ندارد؛ پرداخت ارسال نشد.");
            }
        }
        protected override PosSaleResult ExecuteSale(PosSaleRequest request)
        {
            var ip = Settings.Ip.Trim();
            var port = Settings.Port;
            var timeout = Settings.TimeoutMilliseconds > 0 ? Settings.TimeoutMilliseconds : 120000;
            var startupStarted = false;
            PosResult result = null;
            try
            {
                using (var sdk = new PcPosBusiness())
                {
                    sdk.ConnectionType = PcPosConnectionType.LAN;
                    sdk.Init(ip, port, timeout);
                    sdk.Ip = ip;
                    sdk.Port = port;
                    sdk.ResponseTimeOut = new[] { timeout };
                    sdk.RetryTimeOut = new[] { 1000 };
                    VerifyChannel(sdk, ip, port);
                    sdk.Amount = request.Amount.ToString(CultureInfo.InvariantCulture);
                    // A blank OrderId is replaced by a new GUID in "N" format, which is 32 hex
                    // digits without hyphens.
                    sdk.SetOrderId(string.IsNullOrWhiteSpace(request.OrderId) ? Guid.NewGuid().ToString("N") : request.OrderId);
                    // Set immediately before the sale call. An exception from SyncSaleTransaction,
                    // or from disposing the SDK afterwards, is therefore treated as Uncertain.
                    startupStarted = true;
                    result = sdk.SyncSaleTransaction();
                }
            }
            catch (Exception exception)
            {
                return startupStarted
                    ? PosSaleResult.Uncertain(Provider, "نتیجه پرداخت سداد قطعی نیست؛ تراکنش باید تطبیق داده شود.", exception)
                    : PosSaleResult.NotSent(Provider, "شروع اتصال سداد ناموفق بود؛ پرداخت ارسال نشد.", exception);
            }
            var verified = HasApproval(result, request.Amount);
            // A null result leaves every copied field null. ReasonCode carries the
            // PcPosStatusCode, formatted in invariant culture.
            return new PosSaleResult
            {
                Outcome = verified ? PosOutcome.Approved : PosOutcome.Uncertain,
                Message = verified ? "پرداخت سداد با رسید معتبر تأیید شد." : "رسید معتبر پرداخت سداد دریافت نشد؛ تراکنش باید تطبیق داده شود.",
                ProviderCode = result == null ? null : result.ResponseCode,
                ReasonCode = result == null ? null : result.PcPosStatusCode.ToString(CultureInfo.InvariantCulture),
                TerminalId = result == null ? null : result.TerminalId,
                ReferenceNumber = result == null ? null : result.Rrn,
                TraceNumber = result == null ? null : result.TransactionNo,
                PaidAmount = result == null ? null : result.Amount
            };
        }
    }
}
