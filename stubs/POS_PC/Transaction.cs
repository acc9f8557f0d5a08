// Stand-in for the BehPardakht bank library (POS_PC.dll) and its card terminal, which
// BehPardakhtTerminal loads from a file by reflection: no registry serves it. It is never the
// approved build. The terminal approves the amount it was sent; reference and trace come from a
// running counter and the terminal number from the address given.
using System;
using System.Threading;

namespace POS_PC_v3
{
    public sealed class Transaction
    {
        private static int _counter;
        private readonly Connection _connection;

        public Transaction(Connection connection)
        {
            _connection = connection;
        }

        public sealed class Connection
        {
            public string CommunicationType { get; set; }
            public string POS_IP { get; set; }
            public int POS_PORTtcp { get; set; }
            public int POSPC_TCPCOMMU_SocketRecTimeout { get; set; }
        }

        public sealed class Response
        {
            public string ReqID { get; set; }
            public string PAN { get; set; }
            public string SerialTransaction { get; set; }
            public string TraceNumber { get; set; }
            public string TerminalNo { get; set; }
            public string TransactionDate { get; set; }
            public string TransactionTime { get; set; }
            public string ReasonCode { get; set; }
            public string ReturnCode { get; set; }
            public string TotalAmount { get; set; }
        }

        public Response Debits_Goods_And_Service(string reqId, string orderId, string amount, string payerId, string merchantMessage, string merchantAdditionalData, bool printReceipt)
        {
            var number = Interlocked.Increment(ref _counter);
            var now = DateTime.Now;
            return new Response
            {
                ReqID = reqId,
                PAN = "603799******" + (1000 + number % 9000),
                SerialTransaction = (400000000000 + number).ToString(),
                TraceNumber = number.ToString("000000"),
                TerminalNo = "BP-" + _connection.POS_IP + ":" + _connection.POS_PORTtcp,
                TransactionDate = now.ToString("yyyyMMdd"),
                TransactionTime = now.ToString("HHmmss"),
                ReasonCode = "00",
                ReturnCode = "100",
                TotalAmount = amount
            };
        }
    }
}
