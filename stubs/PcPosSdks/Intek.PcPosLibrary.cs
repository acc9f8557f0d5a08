// Stand-in for the Parsian SDK (Intek.PcPosLibrary) and its card terminal: no registry serves it.
// The terminal approves the amount it was sent; reference and trace come from a running counter
// and the terminal id from the address given.
using System;
using System.Text;
using System.Threading;

namespace Intek.PcPosLibrary
{
    public sealed class PCPOS
    {
        public enum cnType
        {
            TCP_CLIENT = 0
        }

        private static int _counter;

        public PCPOS()
        {
            Response = new ResponseParser();
        }

        public event Action<string> GetResponse;

        public cnType ConnectionType { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        public string TerminalID { get; set; }
        public string Amount { get; set; }
        public string PrCode { get; set; }
        public ResponseParser Response { get; private set; }

        public bool TestConnection()
        {
            return !string.IsNullOrWhiteSpace(Ip) && Port > 0;
        }

        /// <summary>The raw answer is "tag:value" pairs joined by '|'.</summary>
        public void send_transaction()
        {
            var number = Interlocked.Increment(ref _counter);
            var raw = "RS:00|TM:PR-" + Ip + ":" + Port + "|RN:" + (800000000000 + number) + "|TR:" + number.ToString("000000") + "|AM:" + Amount;
            var handler = GetResponse;
            if (handler != null) handler(raw);
        }

        public sealed class ResponseParser
        {
            public string GetParsedResp(string raw)
            {
                var lines = new StringBuilder();
                foreach (var pair in (raw ?? string.Empty).Split('|'))
                {
                    var i = pair.IndexOf(':');
                    if (i > 0) lines.Append(pair.Substring(0, i)).Append('=').Append(pair.Substring(i + 1)).Append("\r\n");
                }
                return lines.ToString();
            }
        }
    }
}
