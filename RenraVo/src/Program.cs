/*
 * Reads one JSON request from standard input and writes one JSON result line to standard output.
 * The request either probes the version or runs a card-terminal sale through PosConnector. Main
 * parses the input, builds connection settings and a sale request, creates a terminal through the
 * factory and blocks on the sale. Each outcome, including every caught failure, is reported
 * through Write. The process exit code is 0 only when the outcome is "approved".
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PosConnector;

namespace RenraVo
{
    /// <summary>
    /// پل جدا بین برنامهٔ اصلی و کارتخوان.
    ///
    /// ارتباط: یک بار JSON روی ورودی استاندارد می‌رسد و یک بار JSON روی خروجی
    /// استاندارد باز می‌گردد.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            // خروجی بدون BOM نوشته می‌شود تا JSON خروجی برای خواننده خراب نشود.
            Console.OutputEncoding = new UTF8Encoding(false);

            string json;
            using (var reader = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)))
            {
                json = reader.ReadToEnd();
            }

            JObject root;
            try
            {
                root = JObject.Parse(json);
            }
            catch (Exception ex)
            {
                return Write("notSent", "درخواست نامعتبر به برنامهٔ کارتخوان رسید: " + ex.Message);
            }

            // A missing command defaults to "sale", so any value other than "probe" takes the sale
            // path. The probe reports the assembly version as providerCode without touching the
            // terminal.
            if (((string)root["command"] ?? "sale") == "probe")
            {
                return Write("approved", "ok",
                    providerCode: typeof(Program).Assembly.GetName().Version.ToString());
            }

            PosConnectionSettings settings;
            PosSaleRequest request;
            try
            {
                // A missing "request" object, or a missing or mistyped field, throws here. It is
                // reported as notSent, because nothing has reached the terminal yet.
                settings = ReadSettings((JObject)root["settings"]);
                var r = (JObject)root["request"];
                request = new PosSaleRequest
                {
                    Amount = (long)r["amount"],
                    OrderId = (string)r["orderId"],
                    PayerId = (string)r["payerId"],
                    Description = (string)r["description"],
                };
            }
            catch (Exception ex)
            {
                return Write("notSent", "تنظیمات کارتخوان نامعتبر است: " + ex.Message);
            }

            PosSaleResult result;
            try
            {
                var terminal = PosTerminalFactory.Create(settings);
                // Blocks synchronously on the async sale with no cancellation token. Any time
                // limit comes from TimeoutMilliseconds in the settings.
                result = terminal.SaleAsync(request, default).GetAwaiter().GetResult();
            }
            catch (ArgumentException ex)
            {
                // تهیه نشدن پل برای دستگاهی که هنوز واقعاً مستند نشده، به معنی
                // «ارسال نشد» است و باید نسبت به پیام «وضعیت نامشخص» تفکیک شود.
                return Write("notSent", ex.Message);
            }
            catch (NotSupportedException ex)
            {
                // همان موضوع برای پروتکلی که فقط نسخهٔ ساده‌تر آن پشتیبانی می‌شود.
                return Write("notSent", ex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception may have happened after the terminal received the sale. It
                // is therefore reported as uncertain rather than notSent.
                return Write("uncertain", "خطای پیش\u200Cبینی\u200Cنشده هنگام پرداخت؛ وضعیت را روی کارتخوان بررسی کنید: " + ex.Message);
            }

            return Write(
                OutcomeName(result.Outcome),
                result.Message,
                result.ProviderCode,
                result.ReasonCode,
                result.TerminalId,
                result.ReferenceNumber,
                result.TraceNumber,
                result.PaidAmount
            );
        }

        /// <summary>
        /// Turns the "settings" object into PosConnectionSettings. The provider is read as an
        /// integer and cast to the enum. Kind is Serial only for "serial" in any letter case;
        /// anything else, or a missing kind, becomes Lan. A missing port or comNumber becomes 0.
        /// </summary>
        private static PosConnectionSettings ReadSettings(JObject s)
        {
            // This ArgumentException is caught by the caller's general catch and ends as notSent.
            if (s == null) throw new ArgumentException("settings missing");
            var settings = new PosConnectionSettings
            {
                Provider = (PosProvider)(int)s["provider"],
                Kind = string.Equals((string)s["kind"], "serial", StringComparison.OrdinalIgnoreCase)
                    ? PosConnectionKind.Serial : PosConnectionKind.Lan,
                Ip = (string)s["ip"],
                Port = (int?)s["port"] ?? 0,
                SerialPort = (string)s["serialPort"],
                ComNumber = (int?)s["comNumber"] ?? 0,
                SimulatorScenario = (string)s["simulatorScenario"],
            };
            // Baud rate and timeout replace the defaults only when positive. For example, a
            // timeoutMs of 0 or -5 keeps the default.
            var baud = (int?)s["baudRate"];
            if (baud.HasValue && baud.Value > 0) settings.BaudRate = baud.Value;
            var timeout = (int?)s["timeoutMs"];
            if (timeout.HasValue && timeout.Value > 0) settings.TimeoutMilliseconds = timeout.Value;
            return settings;
        }

        private static string OutcomeName(PosOutcome outcome)
        {
            // Any outcome other than the three named values maps to "uncertain".
            switch (outcome)
            {
                case PosOutcome.Approved: return "approved";
                case PosOutcome.Declined: return "declined";
                case PosOutcome.NotSent: return "notSent";
                default: return "uncertain";
            }
        }

        private static int Write(string outcome, string message,
            string providerCode = null, string reasonCode = null, string terminalId = null,
            string referenceNumber = null, string traceNumber = null, string paidAmount = null)
        {
            var payload = new
            {
                outcome = outcome,
                message = message,
                providerCode = providerCode,
                reasonCode = reasonCode,
                terminalId = terminalId,
                referenceNumber = referenceNumber,
                traceNumber = traceNumber,
                paidAmount = paidAmount,
            };
            // All fields are serialized, and the caller reads this single line as the whole
            // answer. The flush makes sure the line is written before the process returns.
            Console.Out.WriteLine(JsonConvert.SerializeObject(payload));
            Console.Out.Flush();
            // A declined, notSent or uncertain outcome all return 1.
            return outcome == "approved" ? 0 : 1;
        }
    }
}
