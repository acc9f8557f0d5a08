// Stand-in for the Sadad SDK (Sadad.PcPos.Core) and its card terminal: no registry serves it.
// The terminal approves the amount it was sent; reference and trace come from a running counter
// and the terminal id from the address given.
using System;
using System.Threading;

namespace Sadad.PcPos.Core
{
    public enum PcPosConnectionType
    {
        LAN = 0
    }

    public sealed class PosResult
    {
        public int PcPosStatusCode { get; set; }
        public string ResponseCode { get; set; }
        public string Amount { get; set; }
        public string TerminalId { get; set; }
        public string Rrn { get; set; }
        public string TransactionNo { get; set; }
    }

    public sealed class ModemChannel
    {
        public string IP { get; set; }
        public int Port { get; set; }
    }

    public sealed class PcPosBusiness : IDisposable
    {
        private static int _counter;
        private string _orderId;

        public PcPosConnectionType ConnectionType { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        public int[] ResponseTimeOut { get; set; }
        public int[] RetryTimeOut { get; set; }
        public string Amount { get; set; }
        internal ModemChannel Modem { get; private set; }

        public void Init(string ip, int port, int timeout)
        {
            Modem = new ModemChannel { IP = ip, Port = port };
        }

        public void SetOrderId(string orderId)
        {
            _orderId = orderId;
        }

        public PosResult SyncSaleTransaction()
        {
            if (Modem == null) throw new InvalidOperationException("PcPosBusiness is not initialized.");
            var number = Interlocked.Increment(ref _counter);
            return new PosResult
            {
                PcPosStatusCode = 4,
                ResponseCode = "00",
                Amount = Amount,
                TerminalId = "SD-" + Modem.IP + ":" + Modem.Port,
                Rrn = (700000000000 + number).ToString(),
                TransactionNo = number.ToString("000000")
            };
        }

        public void Dispose()
        {
            Modem = null;
        }
    }
}
