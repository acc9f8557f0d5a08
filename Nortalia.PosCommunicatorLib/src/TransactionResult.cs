/*
 * Reply data filled in by the send methods; any field may be null when absent.
 */
using System;

namespace Nortalia.PosCommunicatorLib
{
    public class TransactionResult
    {
        public DateTime? P12_LocalTransactionDateAndTime;
        public string P11_SystemTraceAuditNumber;
        public string P37_RetrievalReferenceNumber;
        public int? P39_ActionCode;

		public transType? Type;

    }
}
