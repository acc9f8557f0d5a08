/*
 * Defines the data passed between the payment service, the store and the adapters: payment,
 * reversal and inquiry requests, the payment result, state history entries, and the documents and
 * envelopes that hold simulator scenarios and recorded replays. The types are plain property bags
 * with constructor defaults and Clone methods; a JSON attribute keeps the computed approval flag
 * out of serialized results.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Galreria.Pos
{
    public sealed class PosPaymentRequest
    {
        /// <summary>
        /// Defaults: case-insensitive metadata, Rial amounts, the current UTC time as request time
        /// and a 185000 ms timeout.
        /// </summary>
        public PosPaymentRequest()
        {
            Metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            AmountUnit = PosAmountUnit.Rial;
            RequestedAtUtc = DateTime.UtcNow;
            TimeoutMilliseconds = 185000;
        }

        /// <summary>
        /// When left blank, the payment service fills it from ClientTransactionId or from a new
        /// GUID before the request is used.
        /// </summary>
        public string CorrelationId { get; set; }
        public string ClientTransactionId { get; set; }
        /// <summary>
        /// Must be above zero: the service rejects zero or negative amounts before any adapter
        /// call, and an approval must report this same value and unit.
        /// </summary>
        public long Amount { get; set; }
        public PosAmountUnit AmountUnit { get; set; }
        public string Description { get; set; }
        public string OperationType { get; set; }
        public int? PersonId { get; set; }
        public int? RegisterId { get; set; }
        public int? SaleId { get; set; }
        public int? CashBoxId { get; set; }
        public string BankAccount { get; set; }
        public int? OperatorId { get; set; }
        public DateTime RequestedAtUtc { get; set; }
        public int TimeoutMilliseconds { get; set; }
        public IDictionary<string, string> Metadata { get; set; }

        /// <summary>
        /// Copies every property. Metadata gets a new case-insensitive dictionary, or an empty one
        /// when the source is null, so entries in the copy can change without touching the
        /// original.
        /// </summary>
        public PosPaymentRequest Clone()
        {
            return new PosPaymentRequest
            {
                CorrelationId = CorrelationId,
                ClientTransactionId = ClientTransactionId,
                Amount = Amount,
                AmountUnit = AmountUnit,
                Description = Description,
                OperationType = OperationType,
                PersonId = PersonId,
                RegisterId = RegisterId,
                SaleId = SaleId,
                CashBoxId = CashBoxId,
                BankAccount = BankAccount,
                OperatorId = OperatorId,
                RequestedAtUtc = RequestedAtUtc,
                TimeoutMilliseconds = TimeoutMilliseconds,
                Metadata = Metadata == null ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, string>(Metadata, StringComparer.OrdinalIgnoreCase)
            };
        }
    }

    public sealed class PosPaymentResult
    {
        /// <summary>
        /// CompletedAtUtc defaults to creation time, so a result built through this constructor
        /// never sits at the DateTime default.
        /// </summary>
        public PosPaymentResult()
        {
            AmountUnit = PosAmountUnit.Rial;
            State = PosTransactionState.Unknown;
            ErrorCode = PosErrorCode.Unknown;
            CompletedAtUtc = DateTime.UtcNow;
        }

        public string CorrelationId { get; set; }
        public PosTransactionState State { get; set; }
        public PosErrorCode ErrorCode { get; set; }
        public long ApprovedAmount { get; set; }
        public PosAmountUnit AmountUnit { get; set; }
        public string ResultCode { get; set; }
        public string TraceNumber { get; set; }
        /// <summary>
        /// Together with TerminalId this forms the key the store uses to catch one reference
        /// claimed by two transactions.
        /// </summary>
        public string ReferenceNumber { get; set; }
        public string TerminalId { get; set; }
        public string MerchantId { get; set; }
        public string MaskedCardNumber { get; set; }
        public int? FailedPosTransactionId { get; set; }
        public int? DocumentId { get; set; }
        public string ResponseMessage { get; set; }
        public DateTime CompletedAtUtc { get; set; }
        public bool RequiresReconciliation { get; set; }
        public bool IsManualNoPcPos { get; set; }
        public bool IsTest { get; set; }
        public bool IsReplay { get; set; }
        /// <summary>
        /// Counts how often the same outcome was reported; the service raises it to at least 1, and
        /// repeat callers see at least 2.
        /// </summary>
        public int DuplicateCount { get; set; }

        /// <summary>
        /// Computed from State and ignored by JSON, so it is never written or read.
        /// FinancialPosting and Completed still count as approved.
        /// </summary>
        [JsonIgnore]
        public bool IsApproved
        {
            get
            {
                return State == PosTransactionState.Approved ||
                       State == PosTransactionState.FinancialPosting ||
                       State == PosTransactionState.Completed;
            }
        }

        /// <summary>
        /// A shallow copy is enough because every property is a value type or an immutable string.
        /// </summary>
        public PosPaymentResult Clone()
        {
            return (PosPaymentResult)MemberwiseClone();
        }
    }

    public sealed class PosReversalRequest
    {
        public string CorrelationId { get; set; }
        public string OriginalCorrelationId { get; set; }
        public long Amount { get; set; }
        public PosAmountUnit AmountUnit { get; set; }
        public string ReferenceNumber { get; set; }
        public string TraceNumber { get; set; }
        public string Reason { get; set; }
    }

    public sealed class PosInquiryRequest
    {
        public string CorrelationId { get; set; }
        public string OriginalCorrelationId { get; set; }
        public string ReferenceNumber { get; set; }
        public string TraceNumber { get; set; }
    }

    /// <summary>
    /// One entry in a transaction's history. The store appends these under the snapshot lock, and
    /// the service raises the same shape through StateChanged.
    /// </summary>
    public sealed class PosStateTransition
    {
        public string CorrelationId { get; set; }
        public PosTransactionState From { get; set; }
        public PosTransactionState To { get; set; }
        public DateTime AtUtc { get; set; }
        public string Message { get; set; }
    }

    public sealed class PosSimulatorScenario
    {
        /// <summary>
        /// A new scenario is an enabled successful payment reported once, with fixed test terminal
        /// and merchant values.
        /// </summary>
        public PosSimulatorScenario()
        {
            Name = PosSimulatorScenarioKind.SuccessfulPayment.ToString();
            Kind = PosSimulatorScenarioKind.SuccessfulPayment;
            ResultCode = "00";
            TerminalId = "TEST-TERM-001";
            MerchantId = "TEST-MERCHANT-001";
            MaskedCardNumber = "6037-99**-****-1234";
            ResponseMessage = "پرداخت آزمایشی موفق";
            DuplicateCount = 1;
            Enabled = true;
        }

        public string Name { get; set; }
        public PosSimulatorScenarioKind Kind { get; set; }
        public int DelayMilliseconds { get; set; }
        public string ResultCode { get; set; }
        public string TraceNumber { get; set; }
        public string ReferenceNumber { get; set; }
        public string TerminalId { get; set; }
        public string MerchantId { get; set; }
        public string MaskedCardNumber { get; set; }
        public string ResponseMessage { get; set; }
        public bool ConnectionFailure { get; set; }
        public int DuplicateCount { get; set; }
        public long? ResponseAmount { get; set; }
        public PosAmountUnit? ResponseAmountUnit { get; set; }
        public bool Enabled { get; set; }

        /// <summary>
        /// Shallow copy; all properties are values or strings.
        /// </summary>
        public PosSimulatorScenario Clone()
        {
            return (PosSimulatorScenario)MemberwiseClone();
        }
    }

    public sealed class PosScenarioDocument
    {
        public PosScenarioDocument()
        {
            // New documents start at schema version 1 with an empty scenario list.
            SchemaVersion = 1;
            Scenarios = new List<PosSimulatorScenario>();
        }

        public int SchemaVersion { get; set; }
        public string ActiveScenario { get; set; }
        public IList<PosSimulatorScenario> Scenarios { get; set; }
    }

    public sealed class PosReplayRecord
    {
        /// <summary>
        /// A blank Operation or CorrelationId makes ReplayPosAdapter treat the record as matching
        /// any operation or id. When Request is present, it also limits matches by amount and unit.
        /// </summary>
        public string CorrelationId { get; set; }
        public string Operation { get; set; }
        public PosPaymentRequest Request { get; set; }
        public PosPaymentResult Result { get; set; }
    }

    public sealed class PosReplayDocument
    {
        public PosReplayDocument()
        {
            SchemaVersion = 1;
            Records = new List<PosReplayRecord>();
        }

        public int SchemaVersion { get; set; }
        public IList<PosReplayRecord> Records { get; set; }
    }

    public sealed class PosSimulatorEnvelope
    {
        public string Protocol { get; set; }
        public string Operation { get; set; }
        public string ScenarioName { get; set; }
        public PosPaymentRequest Payment { get; set; }
        public PosReversalRequest Reversal { get; set; }
        public PosInquiryRequest Inquiry { get; set; }
    }

    public sealed class PosSimulatorResponse
    {
        public string Protocol { get; set; }
        public PosTerminalStatus TerminalStatus { get; set; }
        public PosPaymentResult Result { get; set; }
        public string ErrorMessage { get; set; }
    }
}
