/*
 * Defines the enums exchanged as JSON names and two IPosAdapter implementations for testing.
 * SimulatorPosAdapter answers in process: its calls resolve a scenario snapshot under a lock,
 * shape a result from the scenario's kind, and keep every payment result they build by correlation
 * id so that a later InquiryAsync can return it. That store also receives approvals that arrive
 * after the caller stopped waiting. TcpSimulatorPosAdapter opens a new TCP connection for each
 * call, sends one JSON envelope line and reads one JSON response line, turning empty or unparsable
 * replies into exceptions or failure results.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using System.Collections.Concurrent;
using System.Linq;

namespace Galreria.Pos
{
    /// <summary>
    /// StringEnumConverter writes and reads these enums as member names, so renaming a member
    /// changes what goes into JSON and what can be read back.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PosMode
    {
        Real = 0,
        Simulator = 1,
        Replay = 2
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum PosAmountUnit
    {
        Rial = 0,
        Toman = 1
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum PosTerminalStatus
    {
        Unknown = 0,
        Disconnected = 1,
        Connecting = 2,
        Ready = 3,
        Busy = 4,
        Error = 5
    }

    /// <summary>
    /// In the simulator, payments end Approved, Cancelled, Declined, Failed or
    /// ReconciliationRequired, and reversals end Reversed or Failed. Inquiries give back a stored
    /// payment result, or else Approved or Unknown.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PosTransactionState
    {
        Created = 0,
        Sending = 1,
        WaitingForCard = 2,
        Processing = 3,
        Approved = 4,
        Declined = 5,
        Cancelled = 6,
        TimedOut = 7,
        ConnectionLost = 8,
        Unknown = 9,
        ReconciliationRequired = 10,
        FinancialPosting = 11,
        Completed = 12,
        ReversalRequested = 13,
        Reversed = 14,
        Failed = 15
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum PosErrorCode
    {
        None = 0,
        InvalidRequest = 1,
        InvalidCorrelationId = 2,
        TerminalUnavailable = 3,
        TerminalBusy = 4,
        Declined = 5,
        InsufficientFunds = 6,
        InvalidPin = 7,
        CustomerCancelled = 8,
        TimedOut = 9,
        ConnectionLost = 10,
        MalformedResponse = 11,
        DuplicateResponse = 12,
        DuplicateReference = 13,
        AmountMismatch = 14,
        AmountUnitMismatch = 15,
        ReversalFailed = 16,
        InquiryFailed = 17,
        ReconciliationRequired = 18,
        ReplayNotFound = 19,
        SafetyGuardRejected = 20,
        FinancialPostingFailed = 21,
        ProviderError = 22,
        Unknown = 23
    }

    /// <summary>
    /// Each kind selects how SimulatorPosAdapter behaves, and CreateDefaultScenarios builds one
    /// scenario per kind, named after it.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PosSimulatorScenarioKind
    {
        SuccessfulPayment = 0,
        DeclinedPayment = 1,
        CustomerCancelled = 2,
        InsufficientFunds = 3,
        InvalidPin = 4,
        TerminalBusy = 5,
        Timeout = 6,
        DisconnectBeforeResponse = 7,
        DisconnectAfterApproval = 8,
        DelayedResponse = 9,
        LateApproval = 10,
        SuccessAfterTimeout = 11,
        DuplicateResponse = 12,
        MalformedResponse = 13,
        DuplicateReference = 14,
        AmountMismatch = 15,
        AmountUnitMismatch = 16,
        SuccessfulReversal = 17,
        FailedReversal = 18,
        SuccessfulInquiry = 19,
        UnknownReconciliation = 20
    }

    public sealed class SimulatorPosAdapter : IPosAdapter
    {
        /// <summary>
        /// Holds the Clone() of each scenario given and is read or replaced only under
        /// _scenarioLock.
        /// </summary>
        private readonly List<PosSimulatorScenario> _scenarios;
        private readonly object _scenarioLock = new object();
        /// <summary>
        /// Maps a payment's correlation id, ignoring case, to the last result built for it.
        /// PayAsync and the late-approval task write it, InquiryAsync reads it, and none of them
        /// take the scenario lock.
        /// </summary>
        private readonly ConcurrentDictionary<string, PosPaymentResult> _knownResults = new ConcurrentDictionary<string, PosPaymentResult>(StringComparer.OrdinalIgnoreCase);
        private string _activeScenarioName;
        /// <summary>
        /// Bumped with Interlocked.Increment, so concurrent payments on one instance get distinct
        /// trace and reference numbers.
        /// </summary>
        private long _sequence;

        public SimulatorPosAdapter(IEnumerable<PosSimulatorScenario> scenarios = null, string activeScenarioName = null)
        {
            // A null list means the defaults, and null entries are dropped. An empty list is
            // allowed, and then ResolveScenario falls back to a new PosSimulatorScenario.
            _scenarios = (scenarios ?? CreateDefaultScenarios()).Where(item => item != null).Select(item => item.Clone()).ToList();
            _activeScenarioName = activeScenarioName;
        }

        public string Name { get { return "Galreria in-process POS simulator"; } }
        public PosMode Mode { get { return PosMode.Simulator; } }

        public string ActiveScenarioName
        {
            get { lock (_scenarioLock) { return _activeScenarioName; } }
            set { lock (_scenarioLock) { _activeScenarioName = value; } }
        }

        public IReadOnlyList<PosSimulatorScenario> Scenarios
        {
            // Returns Clone() results in a new read-only list taken under the lock, so callers
            // can't add or remove live scenarios; ReplaceScenarios is the way to change them.
            get { lock (_scenarioLock) { return _scenarios.Select(item => item.Clone()).ToList().AsReadOnly(); } }
        }

        public Task<PosTerminalStatus> GetStatusAsync(CancellationToken cancellationToken)
        {
            // Always Ready, whatever the active scenario.
            return Task.FromResult(PosTerminalStatus.Ready);
        }

        public async Task<PosPaymentResult> PayAsync(PosPaymentRequest request, CancellationToken cancellationToken)
        {
            // A null request returns a Failed/InvalidRequest result instead of throwing, and no
            // scenario is resolved for it.
            if (request == null)
            {
                return PosPaymentService.Failure(null, PosTransactionState.Failed, PosErrorCode.InvalidRequest, "درخواست پرداخت خالی است.", false);
            }

            PosSimulatorScenario scenario = ResolveScenario();
            // Disconnect scenarios surface as an IOException, as an empty reply does in
            // TcpSimulatorPosAdapter, and nothing is stored in _knownResults for them.
            if (scenario.ConnectionFailure || scenario.Kind == PosSimulatorScenarioKind.DisconnectBeforeResponse)
            {
                throw new IOException("ارتباط آزمایشی پیش از دریافت پاسخ قطع شد.");
            }

            // Timeout only leaves this wait when the token is cancelled, which throws; with a
            // token that never cancels, the call never returns.
            if (scenario.Kind == PosSimulatorScenarioKind.Timeout)
            {
                await Task.Delay(Timeout.Infinite, cancellationToken).ConfigureAwait(false);
            }

            // Late kinds start the approval task before waiting, so the stored approval still
            // appears for InquiryAsync if this call is cancelled during its wait.
            if (scenario.Kind == PosSimulatorScenarioKind.LateApproval || scenario.Kind == PosSimulatorScenarioKind.SuccessAfterTimeout)
            {
                Task<PosPaymentResult> lateApproval = ScheduleLateApproval(request, scenario);
                // With the default 5000 ms delay the caller waits about 5000 ms, as long as the
                // late approval takes, and a caller still waiting then gets that approval.
                await Task.Delay(Math.Max(100, scenario.DelayMilliseconds), cancellationToken).ConfigureAwait(false);
                // Returns the Clone() of the late result, leaving the instance in _knownResults
                // for the inquiry path.
                return (await lateApproval.ConfigureAwait(false)).Clone();
            }
            // Other kinds can be delayed too; with the defaults, DelayedResponse waits 3000 ms. A
            // cancelled token throws here before any result is built or stored.
            if (scenario.DelayMilliseconds > 0)
            {
                await Task.Delay(scenario.DelayMilliseconds, cancellationToken).ConfigureAwait(false);
            }

            PosPaymentResult result = BuildPaymentResult(request, scenario);
            // Stored before returning so that an inquiry on this correlation id finds it.
            // request.CorrelationId must be non-null here, since ConcurrentDictionary rejects null
            // keys.
            _knownResults[request.CorrelationId] = result.Clone();
            return result;
        }

        public Task<PosPaymentResult> ReverseAsync(PosReversalRequest request, CancellationToken cancellationToken)
        {
            // Reversal ignores the token and stores nothing in _knownResults.
            PosSimulatorScenario scenario = ResolveScenario();
            // True for every kind except FailedReversal, because the second test alone already
            // passes any other kind; a DeclinedPayment scenario, for example, still reverses.
            bool success = scenario.Kind == PosSimulatorScenarioKind.SuccessfulReversal || scenario.Kind != PosSimulatorScenarioKind.FailedReversal;
            // Amount, unit, reference and trace are echoed from the request. A null request gives
            // zero Rial and null numbers instead of an exception.
            PosPaymentResult result = new PosPaymentResult
            {
                CorrelationId = request == null ? null : request.CorrelationId,
                State = success ? PosTransactionState.Reversed : PosTransactionState.Failed,
                ErrorCode = success ? PosErrorCode.None : PosErrorCode.ReversalFailed,
                ApprovedAmount = request == null ? 0 : request.Amount,
                AmountUnit = request == null ? PosAmountUnit.Rial : request.AmountUnit,
                ReferenceNumber = request == null ? null : request.ReferenceNumber,
                TraceNumber = request == null ? null : request.TraceNumber,
                TerminalId = scenario.TerminalId,
                MerchantId = scenario.MerchantId,
                ResultCode = success ? "00" : "REV-FAILED",
                ResponseMessage = success ? "برگشت آزمایشی موفق" : "برگشت آزمایشی ناموفق",
                IsTest = true,
                RequiresReconciliation = !success,
                DuplicateCount = 1,
                CompletedAtUtc = DateTime.UtcNow
            };
            return Task.FromResult(result);
        }

        public async Task<PosPaymentResult> InquiryAsync(PosInquiryRequest request, CancellationToken cancellationToken)
        {
            string originalId = request == null ? null : request.OriginalCorrelationId;
            PosPaymentResult known;
            // A stored result for the original correlation id wins over the active scenario. Its
            // copy is relabelled with the inquiry's own correlation id and gets a prefixed
            // message.
            if (!string.IsNullOrWhiteSpace(originalId) && _knownResults.TryGetValue(originalId, out known))
            {
                PosPaymentResult copy = known.Clone();
                copy.CorrelationId = request.CorrelationId;
                copy.ResponseMessage = "نتیجه استعلام آزمایشی: " + copy.ResponseMessage;
                return copy;
            }

            PosSimulatorScenario scenario = ResolveScenario();
            // For late kinds the inquiry polls every 25 ms over a window of DelayMilliseconds +
            // 250 with a 250 ms floor. With the default 5000 ms that is 5250 ms, which outlasts
            // the pending approval of a payment started before the inquiry.
            if (!string.IsNullOrWhiteSpace(originalId) && (scenario.Kind == PosSimulatorScenarioKind.LateApproval || scenario.Kind == PosSimulatorScenarioKind.SuccessAfterTimeout))
            {
                int window = Math.Max(250, scenario.DelayMilliseconds + 250);
                int deadline = Environment.TickCount + window;
                // Comparing the difference with zero, instead of comparing TickCount with
                // deadline, keeps the loop right when the millisecond tick counter wraps.
                while (Environment.TickCount - deadline < 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (_knownResults.TryGetValue(originalId, out known))
                    {
                        PosPaymentResult copy = known.Clone();
                        copy.CorrelationId = request.CorrelationId;
                        copy.ResponseMessage = "نتیجه استعلام آزمایشی: " + copy.ResponseMessage;
                        return copy;
                    }
                    await Task.Delay(25, cancellationToken).ConfigureAwait(false);
                }
            }

            // Without a stored result only SuccessfulInquiry reports Approved. Every other kind,
            // including late kinds whose window ran out, reports Unknown with
            // ReconciliationRequired.
            bool success = scenario.Kind == PosSimulatorScenarioKind.SuccessfulInquiry;
            return new PosPaymentResult
            {
                CorrelationId = request == null ? null : request.CorrelationId,
                State = success ? PosTransactionState.Approved : PosTransactionState.Unknown,
                ErrorCode = success ? PosErrorCode.None : PosErrorCode.ReconciliationRequired,
                ResultCode = success ? "00" : "UNKNOWN",
                ReferenceNumber = request == null ? null : request.ReferenceNumber,
                TraceNumber = request == null ? null : request.TraceNumber,
                TerminalId = scenario.TerminalId,
                MerchantId = scenario.MerchantId,
                ResponseMessage = success ? "استعلام آزمایشی موفق" : "نتیجه تراکنش آزمایشی نامشخص است",
                IsTest = true,
                RequiresReconciliation = !success,
                DuplicateCount = 1,
                CompletedAtUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Swaps the scenario list and the active name in one locked step, so a concurrent
        /// ResolveScenario sees either the old set or the new one. A null list throws, and null
        /// entries are dropped.
        /// </summary>
        public void ReplaceScenarios(IEnumerable<PosSimulatorScenario> scenarios, string activeScenarioName)
        {
            if (scenarios == null)
            {
                throw new ArgumentNullException("scenarios");
            }

            lock (_scenarioLock)
            {
                _scenarios.Clear();
                _scenarios.AddRange(scenarios.Where(item => item != null).Select(item => item.Clone()));
                _activeScenarioName = activeScenarioName;
            }
        }

        /// <summary>
        /// Scenarios are named with the kind's name, so ActiveScenarioName can select one by that
        /// name; only the fields set below differ from a new PosSimulatorScenario.
        /// </summary>
        public static IList<PosSimulatorScenario> CreateDefaultScenarios()
        {
            List<PosSimulatorScenario> result = new List<PosSimulatorScenario>();
            foreach (PosSimulatorScenarioKind kind in Enum.GetValues(typeof(PosSimulatorScenarioKind)))
            {
                // DelayedResponse waits 3000 ms and the two late kinds 5000 ms. DuplicateResponse
                // reports two copies, DuplicateReference reuses one fixed reference number on
                // every payment, and DisconnectBeforeResponse fails its connection.
                PosSimulatorScenario scenario = new PosSimulatorScenario
                {
                    Name = kind.ToString(),
                    Kind = kind,
                    ResponseMessage = GetDefaultMessage(kind),
                    ResultCode = GetDefaultResultCode(kind),
                    DelayMilliseconds = kind == PosSimulatorScenarioKind.DelayedResponse ? 3000 : (kind == PosSimulatorScenarioKind.LateApproval || kind == PosSimulatorScenarioKind.SuccessAfterTimeout ? 5000 : 0),
                    DuplicateCount = kind == PosSimulatorScenarioKind.DuplicateResponse ? 2 : 1,
                    ReferenceNumber = kind == PosSimulatorScenarioKind.DuplicateReference ? "DUPLICATE-RRN" : null,
                    ConnectionFailure = kind == PosSimulatorScenarioKind.DisconnectBeforeResponse
                };
                result.Add(scenario);
            }
            return result;
        }

        /// <summary>
        /// Picks the enabled scenario whose name matches the active name ignoring case, else the
        /// first enabled one, else a new scenario. It returns a Clone() so the caller works on a
        /// snapshot taken under the lock.
        /// </summary>
        private PosSimulatorScenario ResolveScenario()
        {
            lock (_scenarioLock)
            {
                PosSimulatorScenario selected = null;
                if (!string.IsNullOrWhiteSpace(_activeScenarioName))
                {
                    selected = _scenarios.FirstOrDefault(item => item.Enabled && string.Equals(item.Name, _activeScenarioName, StringComparison.OrdinalIgnoreCase));
                }
                selected = selected ?? _scenarios.FirstOrDefault(item => item.Enabled);
                return (selected ?? new PosSimulatorScenario()).Clone();
            }
        }

        /// <summary>
        /// Maps the scenario kind to a state and error code, then fills amounts and numbers from
        /// scenario overrides or from the request, which must be non-null. Unlisted kinds that
        /// reach here, such as DeclinedPayment and FailedReversal, fall to Declined.
        /// </summary>
        private PosPaymentResult BuildPaymentResult(PosPaymentRequest request, PosSimulatorScenario scenario)
        {
            PosTransactionState state;
            PosErrorCode error;
            bool requiresReconciliation = false;
            switch (scenario.Kind)
            {
                case PosSimulatorScenarioKind.SuccessfulPayment:
                case PosSimulatorScenarioKind.DelayedResponse:
                case PosSimulatorScenarioKind.DuplicateResponse:
                case PosSimulatorScenarioKind.DuplicateReference:
                case PosSimulatorScenarioKind.AmountMismatch:
                case PosSimulatorScenarioKind.AmountUnitMismatch:
                case PosSimulatorScenarioKind.SuccessfulReversal:
                case PosSimulatorScenarioKind.SuccessfulInquiry:
                    state = PosTransactionState.Approved;
                    error = PosErrorCode.None;
                    break;
                case PosSimulatorScenarioKind.CustomerCancelled:
                    state = PosTransactionState.Cancelled;
                    error = PosErrorCode.CustomerCancelled;
                    break;
                case PosSimulatorScenarioKind.InsufficientFunds:
                    state = PosTransactionState.Declined;
                    error = PosErrorCode.InsufficientFunds;
                    break;
                case PosSimulatorScenarioKind.InvalidPin:
                    state = PosTransactionState.Declined;
                    error = PosErrorCode.InvalidPin;
                    break;
                case PosSimulatorScenarioKind.TerminalBusy:
                    state = PosTransactionState.Failed;
                    error = PosErrorCode.TerminalBusy;
                    break;
                case PosSimulatorScenarioKind.DisconnectAfterApproval:
                    state = PosTransactionState.ReconciliationRequired;
                    error = PosErrorCode.ConnectionLost;
                    requiresReconciliation = true;
                    break;
                case PosSimulatorScenarioKind.MalformedResponse:
                    state = PosTransactionState.Failed;
                    error = PosErrorCode.MalformedResponse;
                    requiresReconciliation = true;
                    break;
                case PosSimulatorScenarioKind.UnknownReconciliation:
                    state = PosTransactionState.ReconciliationRequired;
                    error = PosErrorCode.ReconciliationRequired;
                    requiresReconciliation = true;
                    break;
                default:
                    state = PosTransactionState.Declined;
                    error = PosErrorCode.Declined;
                    break;
            }

            // Each result takes a new sequence number. For sequence 7 the trace is
            // TEST-TRACE-000007 and the reference is TEST-RRN-000000000007, unless the scenario
            // sets its own.
            long sequence = Interlocked.Increment(ref _sequence);
            // ResponseAmount overrides the request amount. AmountMismatch without an override adds
            // 1000, so 50000 requested becomes 51000 approved.
            long amount = scenario.ResponseAmount ?? request.Amount;
            if (scenario.Kind == PosSimulatorScenarioKind.AmountMismatch && !scenario.ResponseAmount.HasValue)
            {
                amount = request.Amount + 1000;
            }
            // AmountUnitMismatch without an explicit unit flips the request's unit, Rial to Toman
            // or Toman to Rial.
            PosAmountUnit unit = scenario.ResponseAmountUnit ?? request.AmountUnit;
            if (scenario.Kind == PosSimulatorScenarioKind.AmountUnitMismatch && !scenario.ResponseAmountUnit.HasValue)
            {
                unit = request.AmountUnit == PosAmountUnit.Rial ? PosAmountUnit.Toman : PosAmountUnit.Rial;
            }

            // DuplicateCount is raised to at least 1. Here RequiresReconciliation is true only for
            // DisconnectAfterApproval, MalformedResponse and UnknownReconciliation.
            return new PosPaymentResult
            {
                CorrelationId = request.CorrelationId,
                State = state,
                ErrorCode = error,
                ApprovedAmount = amount,
                AmountUnit = unit,
                ResultCode = scenario.ResultCode,
                TraceNumber = string.IsNullOrWhiteSpace(scenario.TraceNumber) ? "TEST-TRACE-" + sequence.ToString("000000") : scenario.TraceNumber,
                ReferenceNumber = string.IsNullOrWhiteSpace(scenario.ReferenceNumber) ? "TEST-RRN-" + sequence.ToString("000000000000") : scenario.ReferenceNumber,
                TerminalId = scenario.TerminalId,
                MerchantId = scenario.MerchantId,
                MaskedCardNumber = scenario.MaskedCardNumber,
                ResponseMessage = scenario.ResponseMessage,
                RequiresReconciliation = requiresReconciliation,
                IsTest = true,
                DuplicateCount = Math.Max(1, scenario.DuplicateCount),
                CompletedAtUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// After the delay an approved result marked for reconciliation is written for the
        /// request's correlation id, whatever the caller did in between, and the task gives it.
        /// </summary>
        private Task<PosPaymentResult> ScheduleLateApproval(PosPaymentRequest request, PosSimulatorScenario scenario)
        {
            // Uses the same 100 ms floor as the wait in PayAsync, so the caller's wait and the
            // approval end at about the same time.
            int delay = Math.Max(100, scenario.DelayMilliseconds);
            // Neither Task.Run nor the delay inside it gets a token.
            return Task.Run(async () =>
            {
                await Task.Delay(delay).ConfigureAwait(false);
                PosSimulatorScenario approved = scenario.Clone();
                // Built as SuccessfulPayment, so the result comes out Approved. ResultCode stays
                // the late kind's own, which defaults to ERROR.
                approved.Kind = PosSimulatorScenarioKind.SuccessfulPayment;
                approved.ResponseMessage = "تایید آزمایشی پس از پایان مهلت";
                PosPaymentResult result = BuildPaymentResult(request, approved);
                result.RequiresReconciliation = true;
                _knownResults[request.CorrelationId] = result;
                return result;
            });
        }

        /// <summary>
        /// Default scenarios get "00" for every kind that pays Approved, named codes for cancel and
        /// busy, numeric codes for funds and PIN, and ERROR for the rest.
        /// </summary>
        private static string GetDefaultResultCode(PosSimulatorScenarioKind kind)
        {
            switch (kind)
            {
                case PosSimulatorScenarioKind.SuccessfulPayment:
                case PosSimulatorScenarioKind.DelayedResponse:
                case PosSimulatorScenarioKind.DuplicateResponse:
                case PosSimulatorScenarioKind.DuplicateReference:
                case PosSimulatorScenarioKind.AmountMismatch:
                case PosSimulatorScenarioKind.AmountUnitMismatch:
                case PosSimulatorScenarioKind.SuccessfulReversal:
                case PosSimulatorScenarioKind.SuccessfulInquiry:
                    return "00";
                case PosSimulatorScenarioKind.CustomerCancelled:
                    return "CANCELLED";
                case PosSimulatorScenarioKind.InsufficientFunds:
                    return "51";
                case PosSimulatorScenarioKind.InvalidPin:
                    return "55";
                case PosSimulatorScenarioKind.TerminalBusy:
                    return "BUSY";
                default:
                    return "ERROR";
            }
        }

        /// <summary>
        /// Gives each kind a fixed test message; only UnknownReconciliation relies on the default
        /// branch.
        /// </summary>
        private static string GetDefaultMessage(PosSimulatorScenarioKind kind)
        {
            switch (kind)
            {
                case PosSimulatorScenarioKind.SuccessfulPayment: return "پرداخت آزمایشی موفق";
                case PosSimulatorScenarioKind.DeclinedPayment: return "پرداخت آزمایشی رد شد";
                case PosSimulatorScenarioKind.CustomerCancelled: return "مشتری عملیات آزمایشی را لغو کرد";
                case PosSimulatorScenarioKind.InsufficientFunds: return "موجودی آزمایشی کافی نیست";
                case PosSimulatorScenarioKind.InvalidPin: return "رمز آزمایشی نادرست است";
                case PosSimulatorScenarioKind.TerminalBusy: return "ترمینال آزمایشی مشغول است";
                case PosSimulatorScenarioKind.Timeout: return "مهلت پاسخ آزمایشی پایان یافت";
                case PosSimulatorScenarioKind.DisconnectBeforeResponse: return "قطع ارتباط پیش از پاسخ";
                case PosSimulatorScenarioKind.DisconnectAfterApproval: return "قطع ارتباط پس از تایید؛ تطبیق لازم است";
                case PosSimulatorScenarioKind.DelayedResponse: return "پاسخ آزمایشی با تاخیر";
                case PosSimulatorScenarioKind.LateApproval: return "تایید دیرهنگام آزمایشی";
                case PosSimulatorScenarioKind.SuccessAfterTimeout: return "موفقیت پس از timeout آزمایشی";
                case PosSimulatorScenarioKind.DuplicateResponse: return "پاسخ موفق آزمایشی تکراری";
                case PosSimulatorScenarioKind.MalformedResponse: return "پاسخ آزمایشی ناقص است";
                case PosSimulatorScenarioKind.DuplicateReference: return "شماره مرجع آزمایشی تکراری";
                case PosSimulatorScenarioKind.AmountMismatch: return "مغایرت مبلغ آزمایشی";
                case PosSimulatorScenarioKind.AmountUnitMismatch: return "مغایرت واحد مبلغ آزمایشی";
                case PosSimulatorScenarioKind.SuccessfulReversal: return "برگشت آزمایشی موفق";
                case PosSimulatorScenarioKind.FailedReversal: return "برگشت آزمایشی ناموفق";
                case PosSimulatorScenarioKind.SuccessfulInquiry: return "استعلام آزمایشی موفق";
                default: return "وضعیت آزمایشی نامشخص و نیازمند تطبیق";
            }
        }
    }

    public sealed class TcpSimulatorPosAdapter : IPosAdapter
    {
        /// <summary>
        /// Goes into every envelope sent and into responses built locally when a reply can't be
        /// parsed.
        /// </summary>
        public const string ProtocolName = "galreria-pos-simulator/1";
        private readonly string _host;
        private readonly int _port;
        private readonly string _scenarioName;

        public TcpSimulatorPosAdapter(string host, int port, string scenarioName = null)
        {
            _host = string.IsNullOrWhiteSpace(host) ? "127.0.0.1" : host.Trim();
            _port = port > 0 ? port : 18500;
            _scenarioName = scenarioName;
        }

        public string Name { get { return "Galreria POS simulator at " + _host + ":" + _port; } }
        public PosMode Mode { get { return PosMode.Simulator; } }

        public async Task<PosTerminalStatus> GetStatusAsync(CancellationToken cancellationToken)
        {
            // Any exception, including cancellation and connect timeout, and a null response all
            // report Disconnected instead of propagating.
            try
            {
                PosSimulatorResponse response = await SendAsync(new PosSimulatorEnvelope { Protocol = ProtocolName, Operation = "Status" }, cancellationToken).ConfigureAwait(false);
                return response == null ? PosTerminalStatus.Disconnected : response.TerminalStatus;
            }
            catch
            {
                return PosTerminalStatus.Disconnected;
            }
        }

        public async Task<PosPaymentResult> PayAsync(PosPaymentRequest request, CancellationToken cancellationToken)
        {
            // The configured scenario name travels with each operation, so the simulator does the
            // selection. A null request is sent as is and gives a null correlation id in any
            // failure.
            PosSimulatorResponse response = await SendAsync(new PosSimulatorEnvelope { Protocol = ProtocolName, Operation = "Payment", ScenarioName = _scenarioName, Payment = request }, cancellationToken).ConfigureAwait(false);
            return RequireResult(request == null ? null : request.CorrelationId, response);
        }

        public async Task<PosPaymentResult> ReverseAsync(PosReversalRequest request, CancellationToken cancellationToken)
        {
            PosSimulatorResponse response = await SendAsync(new PosSimulatorEnvelope { Protocol = ProtocolName, Operation = "Reversal", ScenarioName = _scenarioName, Reversal = request }, cancellationToken).ConfigureAwait(false);
            return RequireResult(request == null ? null : request.CorrelationId, response);
        }

        public async Task<PosPaymentResult> InquiryAsync(PosInquiryRequest request, CancellationToken cancellationToken)
        {
            PosSimulatorResponse response = await SendAsync(new PosSimulatorEnvelope { Protocol = ProtocolName, Operation = "Inquiry", ScenarioName = _scenarioName, Inquiry = request }, cancellationToken).ConfigureAwait(false);
            return RequireResult(request == null ? null : request.CorrelationId, response);
        }

        private async Task<PosSimulatorResponse> SendAsync(PosSimulatorEnvelope envelope, CancellationToken cancellationToken)
        {
            // A new TcpClient for each call, disposed at the end, so no connection state survives
            // between operations.
            using (TcpClient client = new TcpClient())
            {
                Task connect = client.ConnectAsync(_host, _port);
                // Connect is bounded by 5000 ms. A cancelled token also ends the delay early, so
                // cancellation during connect shows up as this IOException, not as
                // OperationCanceledException.
                if (await Task.WhenAny(connect, Task.Delay(5000, cancellationToken)).ConfigureAwait(false) != connect)
                {
                    throw new IOException("اتصال به شبیه‌ساز POS برقرار نشد.");
                }
                // Awaiting the finished connect rethrows its failure, such as a refused
                // connection.
                await connect.ConfigureAwait(false);
                using (NetworkStream stream = client.GetStream())
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true) { AutoFlush = true })
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, false, 4096, true))
                {
                    // The envelope goes out as a single JSON line. The writer uses UTF-8 without a
                    // byte-order mark, and reader and writer both leave closing the stream to the
                    // outer using.
                    string line = PosJson.Serialize(envelope, false);
                    await writer.WriteLineAsync(line).ConfigureAwait(false);
                    Task<string> read = reader.ReadLineAsync();
                    // The read has no timeout of its own: it ends with a line, a closed connection
                    // or cancellation, and cancellation is rethrown as OperationCanceledException.
                    if (await Task.WhenAny(read, Task.Delay(Timeout.Infinite, cancellationToken)).ConfigureAwait(false) != read)
                    {
                        throw new OperationCanceledException(cancellationToken);
                    }
                    string responseLine = await read.ConfigureAwait(false);
                    // ReadLineAsync gives null when the peer closes, and that and a blank line
                    // both count as a lost connection.
                    if (string.IsNullOrWhiteSpace(responseLine))
                    {
                        throw new IOException("ارتباط شبیه‌ساز پیش از ارسال پاسخ قطع شد.");
                    }
                    try
                    {
                        return PosJson.Deserialize<PosSimulatorResponse>(responseLine);
                    }
                    catch (Exception ex)
                    {
                        // A parse failure becomes an Error-status response with a
                        // MalformedResponse failure. It carries the correlation id of whichever
                        // payment, reversal or inquiry request the envelope held.
                        return new PosSimulatorResponse
                        {
                            Protocol = ProtocolName,
                            TerminalStatus = PosTerminalStatus.Error,
                            ErrorMessage = ex.Message,
                            Result = PosPaymentService.Failure(envelope.Payment != null ? envelope.Payment.CorrelationId : (envelope.Reversal != null ? envelope.Reversal.CorrelationId : (envelope.Inquiry != null ? envelope.Inquiry.CorrelationId : null)), PosTransactionState.Failed, PosErrorCode.MalformedResponse, "پاسخ شبیه‌ساز JSON معتبر نیست.", true)
                        };
                    }
                }
            }
        }

        private static PosPaymentResult RequireResult(string correlationId, PosSimulatorResponse response)
        {
            // A reply without a Result becomes a MalformedResponse failure carrying the
            // simulator's ErrorMessage. A Result that is present is passed through without
            // checking its correlation id.
            if (response == null || response.Result == null)
            {
                return PosPaymentService.Failure(correlationId, PosTransactionState.Failed, PosErrorCode.MalformedResponse, response == null ? "پاسخ شبیه‌ساز خالی است." : response.ErrorMessage, true);
            }
            return response.Result;
        }
    }
}
