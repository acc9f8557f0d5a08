// Stand-in for the Saman SDK (SSP1126.PcPos) and its card terminal: no registry serves it.
// The terminal approves the amount it was sent; reference and trace come from a running counter
// and the terminal id from the address given.
using System;
using System.Threading;
using SSP1126.PcPos.Infrastructure;

namespace SSP1126.PcPos.Infrastructure
{
    public enum ResponseLanguage
    {
        Persian = 0
    }

    public enum AsyncType
    {
        SyncMethod = 0
    }
}

namespace SSP1126.PcPos.BaseClasses
{
    public sealed class PosResult
    {
        public string ResponseCode { get; set; }
        public string TerminalId { get; set; }
        public string RRN { get; set; }
        public string TraceNumber { get; set; }
        public string PaidAmount { get; set; }
    }

    public sealed class PcPosFactory
    {
        private static int _counter;
        private NetworkChannel _network;

        public event Action<PosResult> PosResultReceived;

        public bool SetLan(string ip)
        {
            _network = new NetworkChannel(ip);
            return true;
        }

        public void Initialization(ResponseLanguage language, int timeoutSeconds, AsyncType asyncType)
        {
            if (_network == null) throw new InvalidOperationException("No connection is set.");
        }

        public void PcStarterPurchase(string amount, string payerId, string additionalData, string serialNumber, string merchantMessage, string billId, string paymentId, int cardCount, string accountId, long invoiceNumber)
        {
            if (_network == null) throw new InvalidOperationException("No connection is set.");
            var number = Interlocked.Increment(ref _counter);
            var result = new PosResult
            {
                ResponseCode = "00",
                TerminalId = "SM-" + _network.Ip + ":" + _network.Port,
                RRN = (600000000000 + number).ToString(),
                TraceNumber = number.ToString("000000"),
                PaidAmount = amount
            };
            var handler = PosResultReceived;
            if (handler != null) handler(result);
        }

        private sealed class NetworkChannel
        {
            internal readonly string Ip;
            internal int Port = 0;

            internal NetworkChannel(string ip)
            {
                Ip = ip;
            }
        }
    }
}
