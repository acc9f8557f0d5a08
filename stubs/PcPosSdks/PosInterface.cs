// Stand-in for the AsanPardakht SDK (PosInterface) and its card terminal: no registry serves it.
// The terminal approves the amount it was sent; reference and trace come from a running counter
// and the terminal id from the address or serial port given.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PosInterface
{
    public interface ITransactionDoneHandler
    {
        void OnTransactionDone(TransactionResult result);
        void OnFinish(string message);
    }

    public sealed class TransactionResult
    {
        public int ErrorCode { get; set; }
        public string ErrorMsg { get; set; }
        public string TerminalId { get; set; }
        public string RRN { get; set; }
        public string Stan { get; set; }
        public string PaymentAmount { get; set; }
    }

    public sealed class PCPos
    {
        private static int _counter;
        private string _address;

        public int TimeOutPerTransaction { get; set; }

        public void InitLAN(string ip, int port)
        {
            _address = ip + ":" + port;
        }

        public void InitSerial(string serialPort, int baudRate)
        {
            _address = serialPort + "@" + baudRate;
        }

        public void DoASyncPayment(string amount, string payerId, string merchantMessage, DateTime requestTime, ITransactionDoneHandler handler)
        {
            if (_address == null) throw new InvalidOperationException("PCPos is not initialized.");
            var number = Interlocked.Increment(ref _counter);
            var result = new TransactionResult
            {
                ErrorCode = 0,
                ErrorMsg = "Approved",
                TerminalId = "AP-" + _address,
                RRN = (900000000000 + number).ToString(),
                Stan = number.ToString("000000"),
                PaymentAmount = amount
            };
            Task.Run(() => handler.OnTransactionDone(result));
        }

        public void Stop()
        {
        }
    }
}
