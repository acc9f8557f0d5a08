using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace PosConnector.Providers
{
    public sealed class BehPardakhtTerminal : PosTerminalBase
    {
        /// <summary>SHA-256 نسخه تاییدشده POS_PC.dll بانک به\u200Cپرداخت</summary>
        public const string ApprovedLibrarySha256 = "004B18E1FEBC0411AD8D9BF25210ED01391582A9E87D0BB40D9EE29BDDDCBE90";

        /// <summary>
        /// Socket receive timeout for the library, 180 s, longer than the default sale timeout of
        /// 120 s.
        /// </summary>
        private const int SocketReadTimeout = 180000;

        public BehPardakhtTerminal(PosConnectionSettings settings) : base(settings) { }

        public override PosProvider Provider { get { return PosProvider.BehPardakht; } }

        protected override string ValidateSettings() { return RequireLan(); }

        protected override PosSaleResult ExecuteSale(PosSaleRequest request)
        {
            var now = DateTime.Now;
            // Request id has second resolution; two sales in the same second would get the same
            // id, which the per-provider gate keeps from overlapping.
            var reqId = now.ToString("yyMMddHHmmss");
            object transaction;
            MethodInfo method;
            try
            {
                // Loaded from bytes, so the file on disk is not locked; it is read after
                // ResolveLibraryPath has hashed it.
                var assembly = Assembly.Load(File.ReadAllBytes(ResolveLibraryPath()));
                var connectionType = assembly.GetType("POS_PC_v3.Transaction+Connection", true);
                var transactionType = assembly.GetType("POS_PC_v3.Transaction", true);
                var connection = Activator.CreateInstance(connectionType);
                SetProperty(connectionType, connection, "CommunicationType", "TCP/IP");
                SetProperty(connectionType, connection, "POS_IP", Settings.Ip.Trim());
                SetProperty(connectionType, connection, "POS_PORTtcp", Settings.Port);
                SetProperty(connectionType, connection, "POSPC_TCPCOMMU_SocketRecTimeout", SocketReadTimeout);

                transaction = Activator.CreateInstance(transactionType, connection);
                // The method is looked up by exact signature, six strings and a bool; a library
                // with another signature ends as NotSent before anything is sent.
                method = transactionType.GetMethod("Debits_Goods_And_Service", new[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(bool) });
                if (method == null) throw new MissingMethodException("POS_PC_v3.Transaction", "Debits_Goods_And_Service");
            }
            catch (Exception ex)
            {
                // Any failure while loading or configuring the library happens before the call, so
                // it is NotSent.
                return PosSaleResult.NotSent(Provider, "آماده\u200Cسازی کتابخانه به\u200Cپرداخت ناموفق بود: " + ex.Message, ex);
            }

            object response;
            try
            {
                var payerId = (request.PayerId ?? string.Empty).Trim();
                // A payer id shorter than 3 characters is sent as empty. Description fills both of
                // the fifth and sixth arguments.
                response = method.Invoke(transaction, new object[] { reqId, request.OrderId ?? string.Empty, request.Amount.ToString(), payerId.Length >= 3 ? payerId : string.Empty, request.Description ?? string.Empty, request.Description ?? string.Empty, true });
            }
            catch (Exception ex)
            {
                // Reflection wraps the library's exception, so the inner one is reported.
                var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                return PosSaleResult.Uncertain(Provider, "نتیجه پرداخت به\u200Cپرداخت قطعی نیست: " + inner.Message, inner);
            }

            if (response == null)
                return PosSaleResult.Uncertain(Provider, "کتابخانه به پرداخت پاسخی برنگرداند.");
            var result = BehPardakhtResult.FromLibrary(response);
            // A response with another request id may belong to an earlier sale, so it is Uncertain
            // rather than trusted.
            if (!MatchesRequestId(reqId, result.ReqID))
                return PosSaleResult.Uncertain(Provider, "شناسه پاسخ کارتخوان به\u200Cپرداخت با درخواست جاری یکسان نیست؛ پیش از پرداخت مجدد تراکنش را تطبیق دهید.");
            // Only an explicit bank decline or a definite local failure counts as Declined; every
            // other non-success is Uncertain.
            var outcome = result.IsSuccess() ? PosOutcome.Approved
                : result.IsExplicitBankDecline() || result.IsDefinitiveLocalFailure() ? PosOutcome.Declined
                : PosOutcome.Uncertain;
            return new PosSaleResult
            {
                Outcome = outcome,
                ProviderCode = result.ReturnCode,
                ReasonCode = result.ReasonCode,
                Message = result.GetMessage(),
                TerminalId = result.TerminalNo,
                ReferenceNumber = result.SerialTransaction,
                TraceNumber = result.TraceNumber,
                PaidAmount = result.TotalAmount,
                RawResponse = string.Format("ReqID={0}; ReturnCode={1}; ReasonCode={2}; TotalAmount={3}", result.ReqID, result.ReturnCode, result.ReasonCode, result.TotalAmount)
            };
        }

        /// <summary>
        /// A missing or blank id in the response is accepted; only a present and different id fails
        /// the check.
        /// </summary>
        public static bool MatchesRequestId(string expected, string actual)
        {
            return string.IsNullOrWhiteSpace(actual)
                || string.Equals((expected ?? string.Empty).Trim(), actual.Trim(), StringComparison.Ordinal);
        }

        /// <summary>
        /// A configured folder is searched for both file names; a configured file is used as given;
        /// the base folder candidates always follow. The first existing file that passes is used.
        /// </summary>
        private string ResolveLibraryPath()
        {
            var candidates = new List<string>();
            var configured = Settings.BehPardakhtLibraryPath;
            if (!string.IsNullOrWhiteSpace(configured))
            {
                if (Directory.Exists(configured))
                {
                    candidates.Add(Path.Combine(configured, "POS_PC.dll"));
                    candidates.Add(Path.Combine(configured, "POS_PC_v3.dll"));
                }
                else
                {
                    candidates.Add(configured);
                }
            }
            var baseDir = AppDomain.CurrentDomain.BaseDirectory ?? string.Empty;
            candidates.Add(Path.Combine(baseDir, "Dll.Net", "POS_PC.dll"));
            candidates.Add(Path.Combine(baseDir, "Dll.Net", "POS_PC_v3.dll"));
            candidates.Add(Path.Combine(baseDir, "POS_PC.dll"));
            candidates.Add(Path.Combine(baseDir, "POS_PC_v3.dll"));
            var rejected = new List<string>();
            foreach (var path in candidates)
            {
                if (!File.Exists(path)) continue;
                // The assembly name must be POS_PC or POS_PC_v3 whatever the file is named.
                var actualName = AssemblyName.GetAssemblyName(path).Name;
                if (!string.Equals(actualName, "POS_PC", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(actualName, "POS_PC_v3", StringComparison.OrdinalIgnoreCase))
                {
                    rejected.Add(path + " => assembly name " + actualName);
                    continue;
                }
                // With the hash check on, only a file whose SHA-256 equals ApprovedLibrarySha256
                // is returned.
                if (!Settings.RequireApprovedBehPardakhtLibrary
                    || string.Equals(Sha256(path), ApprovedLibrarySha256, StringComparison.OrdinalIgnoreCase))
                {
                    return path;
                }
                rejected.Add(path + " => SHA-256 is not the approved build");
            }
            // The message lists every path checked and why each found file was rejected.
            throw new FileNotFoundException("Approved POS_PC.dll not found. Checked: " + string.Join("; ", candidates) + (rejected.Count == 0 ? string.Empty : ". Rejected: " + string.Join("; ", rejected)));
        }

        private static string Sha256(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
        }

        private static void SetProperty(Type type, object instance, string name, object value)
        {
            var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
            if (property == null || !property.CanWrite)
                throw new InvalidOperationException("POS_PC.dll is not the expected version; property " + name + " missing.");
            property.SetValue(instance, value, null);
        }

    }
}
