/*
 * Runs one card sale over TCP through the PCPOS client and turns its reply into a PosSaleResult. A
 * connection test and request setup come first, and any failure there is reported through NotSent.
 * Once send_transaction is called, an exception, a missing reply or an unparseable reply is
 * reported as Uncertain. The reply arrives through the GetResponse event, whose handler stores it
 * and releases the ManualResetEvent that ExecuteSale waits on. The RS tag of the parsed reply
 * decides between Approved and Declined.
 */
using System.Threading;

namespace PosConnector.Providers
{
    public sealed class ParsianTerminal : PosTerminalBase
    {
        public ParsianTerminal(PosConnectionSettings settings) : base(settings) { }
        public override PosProvider Provider { get { return PosProvider.Parsian; } }

        protected override string ValidateSettings()
        {
            return RequireLan();
        }

        protected override PosSaleResult ExecuteSale(PosSaleRequest request)
        {
            var client = new Intek.PcPosLibrary.PCPOS();
            using var completion = new ManualResetEvent(false);
            string rawResponse = null;
            // These are ints rather than bools so they can go through Volatile and Interlocked.
            // They are shared between this method and the event handler: replies before the send
            // are ignored, and only the first reply after it is kept.
            int dispatched = 0;
            int completed = 0;
            client.GetResponse += delegate(string response)
            {
                if (Volatile.Read(ref dispatched) == 0)
                {
                    return; // not sent yet - ignore
                }
                // Only the first caller flips completed from 0 to 1, and any later reply is
                // dropped, so rawResponse cannot change after the wait ends.
                if (Interlocked.CompareExchange(ref completed, 1, 0) != 0)
                {
                    return;
                }

                // Stored before Set, so the value is visible to this method once WaitOne returns.
                rawResponse = response;
                // A response after the sale timed out finds the event already released.
                try { completion.Set(); } catch (System.ObjectDisposedException) { }
            };
            try
            {
                client.ConnectionType = Intek.PcPosLibrary.PCPOS.cnType.TCP_CLIENT;
                client.Ip = Settings.Ip.Trim();
                client.Port = Settings.Port;
                // Checked before any sale field is set. A failed test returns NotSent with a null
                // exception.
                if (!client.TestConnection())
                {
                    return PosSaleResult.NotSent(Provider, "شروع ارتباط با کارتخوان تجارت الکترونیک پارسیان انجام نشد. اتصال دستگاه را بررسی و دوباره تلاش کنید.", null);
                }

                client.TerminalID = string.Empty;
                client.Amount = request.Amount.ToString();
                client.PrCode = "000000";
                client.ConnectionType = Intek.PcPosLibrary.PCPOS.cnType.TCP_CLIENT;
            }
            catch (System.Exception exception)
            {
                return PosSaleResult.NotSent(Provider, "شروع ارتباط با کارتخوان تجارت الکترونیک پارسیان انجام نشد.", exception);
            }

            try
            {
                // Flagged before the call rather than after it, so a reply raised while
                // send_transaction is still running is still accepted.
                Volatile.Write(ref dispatched, 1);
                client.send_transaction();
            }
            catch (System.Exception exception)
            {
                // Once sending has started, the device may have received the request, so an
                // exception here is Uncertain rather than NotSent.
                return PosSaleResult.Uncertain(Provider, "ارسال به کارتخوان پارسیان کامل نشد؛ تراکنش را تطبیق دهید.", exception);
            }

            // A timeout of zero or less falls back to 120000 ms, as for Sadad.
            if (!completion.WaitOne(Settings.TimeoutMilliseconds > 0 ? Settings.TimeoutMilliseconds : 120000))
            {
                return PosSaleResult.Uncertain(Provider, "پاسخی از کارتخوان پارسیان در مهلت مقرر دریافت نشد؛ تراکنش را تطبیق دهید.", null);
            }

            string formatted;
            try
            {
                // A null parse result becomes an empty string, so the tag lookups below always get
                // text.
                formatted = client.Response.GetParsedResp(rawResponse) ?? string.Empty;
            }
            catch (System.Exception exception)
            {
                return PosSaleResult.Uncertain(Provider, "پاسخ معتبر و قابل تشخیصی از کارتخوان تجارت الکترونیک پارسیان دریافت نشد.", exception);
            }

            var responseCode = ReadTaggedValue(formatted, "RS");
            int code;
            if (!int.TryParse((responseCode ?? string.Empty).Trim(), out code))
            {
                // Unrecognizable output after the request was sent can never be classified NotSent.
                return new PosSaleResult
                {
                    Outcome = PosOutcome.Uncertain,
                    Message = "پاسخ معتبر و قابل تشخیصی از کارتخوان تجارت الکترونیک پارسیان دریافت نشد.",
                    RawResponse = formatted
                };
            }

            // Any integer RS is final. 0 (also written "00" or "000") is Approved, and every other
            // value, e.g. "51", is Declined with the code in the message. Terminal, reference and
            // trace numbers come from the TM, RN and TR tags.
            return new PosSaleResult
            {
                Outcome = code == 0 ? PosOutcome.Approved : PosOutcome.Declined,
                ProviderCode = responseCode,
                Message = code == 0 ? "عملیات پرداخت با کارتخوان با موفقیت انجام شد" : "تراکنش توسط کارتخوان پارسیان ناموفق اعلام شد. کد: " + responseCode,
                TerminalId = ReadTaggedValue(formatted, "TM"),
                ReferenceNumber = ReadTaggedValue(formatted, "RN"),
                TraceNumber = ReadTaggedValue(formatted, "TR"),
                RawResponse = formatted
            };
        }
    }
}
