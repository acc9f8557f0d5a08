/*
 * Runs card payments, reversals and inquiries against one adapter and records each payment's life
 * in a transaction store. PayAsync validates and fills in the request, registers it with the
 * store, and lets only the first caller for a correlation id reach the adapter; repeat callers
 * wait for that caller's result. The answer is normalized and checked against the requested
 * amount, unit and reference. When approved, it goes once to the caller's posting handler before
 * the store is completed. Each state change goes to the store first and then to StateChanged
 * subscribers.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Galreria.Pos
{
    public sealed class PosPaymentService
    {
        private readonly IPosAdapter _adapter;
        private readonly IPosTransactionStore _store;

        public PosPaymentService(IPosAdapter adapter, IPosTransactionStore store = null)
        {
            _adapter = adapter ?? throw new ArgumentNullException("adapter");
            // Without a store, each service instance gets its own in-memory store, so duplicate
            // detection covers only calls made through that instance.
            _store = store ?? new InMemoryPosTransactionStore();
        }

        /// <summary>
        /// Raised synchronously after the store records the change. A throwing subscriber is not
        /// isolated, so its exception travels up through whichever call raised the event.
        /// </summary>
        public event EventHandler<PosStateTransition> StateChanged;
        public IPosAdapter Adapter { get { return _adapter; } }
        public IPosTransactionStore Store { get { return _store; } }

        public async Task<PosPaymentResult> PayAsync(
            PosPaymentRequest request,
            PosApprovedHandler approvedHandler = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // May change the caller's request: it fills CorrelationId, ClientTransactionId and the
            // timeout in place.
            PosPaymentResult validation = ValidateAndNormalize(request);
            if (validation != null)
            {
                return validation;
            }

            // Checked before Begin, so a request cancelled up front never reaches the store or the
            // adapter.
            if (cancellationToken.IsCancellationRequested)
            {
                return Failure(request.CorrelationId, PosTransactionState.Cancelled, PosErrorCode.CustomerCancelled, "درخواست پیش از ارسال به کارتخوان لغو شد؛ مبلغی ارسال نشد.", false);
            }

            PosBeginResult begin = _store.Begin(request);
            // The stored transaction belongs to another request, so this result is returned
            // without completing the store, and the owner's outcome stays untouched.
            if (begin.IsConflict)
            {
                return Failure(request.CorrelationId, PosTransactionState.ReconciliationRequired, PosErrorCode.AmountMismatch, "CorrelationId تکراری با مشخصات پرداخت متفاوت است.", true);
            }
            // Another caller owns this id, so this caller waits for its final result instead of
            // charging the card again. Example: an owner result with DuplicateCount 1 comes back
            // here with 2 and, if its code was Unknown, with DuplicateResponse. The wait has no
            // timeout of its own.
            if (!begin.IsOwner)
            {
                PosPaymentResult existing = await begin.Snapshot.WaitForCompletionAsync().ConfigureAwait(false);
                PosPaymentResult clone = existing == null ? null : existing.Clone();
                if (clone != null) { clone.DuplicateCount = Math.Max(2, clone.DuplicateCount + 1); if (clone.ErrorCode == PosErrorCode.Unknown) { clone.ErrorCode = PosErrorCode.DuplicateResponse; } }
                return clone;
            }

            try
            {
                Transition(request.CorrelationId, PosTransactionState.Created, "درخواست ایجاد شد.");
                Transition(request.CorrelationId, PosTransactionState.Sending, "درخواست به adapter ارسال شد.");
                bool hardwareCallStarted = false;
                // Example: TimeoutMilliseconds 0 falls back to 185000. The linked source below
                // then fires after that many milliseconds or when the caller cancels, whichever
                // comes first.
                int timeout = request.TimeoutMilliseconds > 0 ? request.TimeoutMilliseconds : 185000;
                PosPaymentResult result;
                using (CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    timeoutSource.CancelAfter(timeout);
                    try
                    {
                        Transition(request.CorrelationId, PosTransactionState.WaitingForCard, "در انتظار پاسخ کارتخوان.");
                        // A cancellation that lands before this point leaves hardwareCallStarted
                        // false, so the card was never asked and no reconciliation is flagged.
                        timeoutSource.Token.ThrowIfCancellationRequested();
                        hardwareCallStarted = true;
                        // The adapter gets a copy, so it cannot alter the request that the checks
                        // below compare against.
                        result = await _adapter.PayAsync(request.Clone(), timeoutSource.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Telling the caller's token from the timeout: the user's cancel gives
                        // Unknown, timer expiry gives TimedOut, and both need reconciliation only once
                        // the hardware call started.
                        bool userCancellation = cancellationToken.IsCancellationRequested;
                        result = Failure(request.CorrelationId,
                            hardwareCallStarted
                                ? (userCancellation ? PosTransactionState.Unknown : PosTransactionState.TimedOut)
                                : PosTransactionState.Cancelled,
                            userCancellation ? PosErrorCode.CustomerCancelled : PosErrorCode.TimedOut,
                            userCancellation ? "عملیات لغو شد." : "مهلت پاسخ کارتخوان پایان یافت.",
                            hardwareCallStarted);
                    }
                    catch (IOException exception)
                    {
                        // A lost connection always asks for reconciliation, whether or not the
                        // terminal already processed the card.
                        result = Failure(request.CorrelationId, PosTransactionState.ConnectionLost, PosErrorCode.ConnectionLost, exception.Message, true);
                    }
                    catch (Exception exception)
                    {
                        // Any other adapter error gives Unknown once the call has started, and
                        // Failed before it.
                        result = Failure(request.CorrelationId, hardwareCallStarted ? PosTransactionState.Unknown : PosTransactionState.Failed, PosErrorCode.ProviderError, exception.Message, hardwareCallStarted);
                    }
                }
                result = NormalizeResponse(request, result);
                if (result.IsApproved && result.RequiresReconciliation)
                {
                    // Fail closed: unclassified approval is never a financial commit.
                    result = ReconciliationFailure(result, PosErrorCode.MalformedResponse, "پاسخ تأیید کارتخوان نامطمئن است؛ ثبت مالی نیاز به تطبیق دارد.");
                }
                // Approved results are checked in order: amount, then unit, then reference. The
                // first failure replaces the result with a ReconciliationRequired copy and skips
                // posting. Example: a 50000 Rial request answered with ApprovedAmount 5000 fails
                // on amount, and its reference is never claimed.
                if (result.IsApproved)
                {
                    Transition(request.CorrelationId, PosTransactionState.Processing, "پاسخ تایید در حال تطبیق است.");
                    if (result.ApprovedAmount != request.Amount)
                    {
                        result = ReconciliationFailure(result, PosErrorCode.AmountMismatch, "مبلغ پاسخ کارتخوان با مبلغ درخواست یکسان نیست.");
                    }
                    else if (result.AmountUnit != request.AmountUnit)
                    {
                        result = ReconciliationFailure(result, PosErrorCode.AmountUnitMismatch, "واحد مبلغ پاسخ کارتخوان با درخواست یکسان نیست.");
                    }
                    else if (!_store.TryClaimReference(request.CorrelationId, result.TerminalId, result.ReferenceNumber))
                    {
                        result = ReconciliationFailure(result, PosErrorCode.DuplicateReference, "شماره مرجع قبلاً برای تراکنش دیگری ثبت شده است.");
                    }
                    else
                    {
                        Transition(request.CorrelationId, PosTransactionState.Approved, result.ResponseMessage);
                        // The claim makes the handler run at most once per correlation id; with no
                        // handler, nothing is claimed.
                        if (approvedHandler != null && _store.TryClaimFinancialPosting(request.CorrelationId))
                        {
                            try
                            {
                                Transition(request.CorrelationId, PosTransactionState.FinancialPosting, "ثبت اثر مالی تاییدشده آغاز شد.");
                                // The handler gets a copy and the caller's token, not the timeout
                                // token, so the terminal timeout does not cut posting short.
                                await approvedHandler(result.Clone(), cancellationToken).ConfigureAwait(false);
                            }
                            catch (Exception exception)
                            {
                                // The result is changed in place, so the error-code check below
                                // leaves it as ReconciliationRequired.
                                result.State = PosTransactionState.ReconciliationRequired;
                                result.ErrorCode = PosErrorCode.FinancialPostingFailed;
                                result.ResponseMessage = "پرداخت تایید شد اما ثبت مالی کامل نشد: " + exception.Message;
                                result.RequiresReconciliation = true;
                                result.CompletedAtUtc = DateTime.UtcNow;
                                Transition(request.CorrelationId, PosTransactionState.ReconciliationRequired, result.ResponseMessage);
                            }
                        }
                        // Also reached when no handler was given or the claim failed; both cases
                        // end as Completed.
                        if (result.ErrorCode != PosErrorCode.FinancialPostingFailed)
                        {
                            result.State = PosTransactionState.Completed;
                            // A normally committed payment remains Completed; no false
                            // duplicate warning is exposed merely by handler claiming.
                            result.ErrorCode = result.DuplicateCount > 1
                                ? PosErrorCode.DuplicateResponse
                                : PosErrorCode.Unknown;
                            Transition(request.CorrelationId, PosTransactionState.Completed, "عملیات یک\u200Cبار تکمیل شد.");
                        }
                    }
                }
                else
                {
                    // Non-approved outcomes, such as TimedOut, Cancelled or ConnectionLost, record
                    // their own state as the last transition.
                    Transition(request.CorrelationId, result.State, result.ResponseMessage);
                }
                // Completing wakes every waiting repeat caller, and returning a copy keeps this
                // caller from changing what the store holds.
                _store.Complete(request.CorrelationId, result);
                return result.Clone();
            }
            catch (Exception exception)
            {
                // A throwing subscriber or store must still complete the transaction, or repeat
                // callers would wait forever; the card may have been charged by then.
                _store.Complete(request.CorrelationId, Failure(request.CorrelationId, PosTransactionState.ReconciliationRequired, PosErrorCode.ReconciliationRequired, exception.Message, true));
                throw;
            }
        }

        /// <summary>
        /// Not async: validation and the ReversalRequested transition run synchronously, so a
        /// throwing StateChanged subscriber here makes this method throw instead of returning a
        /// faulted task.
        /// </summary>
        public Task<PosPaymentResult> ReverseAsync(PosReversalRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (request == null || string.IsNullOrWhiteSpace(request.CorrelationId) || string.IsNullOrWhiteSpace(request.OriginalCorrelationId))
            {
                return Task.FromResult(Failure(request == null ? null : request.CorrelationId, PosTransactionState.Failed, PosErrorCode.InvalidRequest, "شناسه درخواست برگشت کامل نیست.", false));
            }
            // If no payment was begun under this id, the store ignores the change, but
            // StateChanged is still raised.
            Transition(request.CorrelationId, PosTransactionState.ReversalRequested, request.Reason);
            return ExecuteReversalAsync(request, cancellationToken);
        }

        public async Task<PosPaymentResult> InquiryAsync(PosInquiryRequest request, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (request == null || string.IsNullOrWhiteSpace(request.CorrelationId))
            {
                return Failure(null, PosTransactionState.Failed, PosErrorCode.InvalidRequest, "شناسه درخواست استعلام کامل نیست.", false);
            }
            try
            {
                // Inquiry leaves the store untouched. A null answer or a throwing adapter becomes
                // Unknown with reconciliation.
                PosPaymentResult result = await _adapter.InquiryAsync(request, cancellationToken).ConfigureAwait(false);
                return result ?? Failure(request.CorrelationId, PosTransactionState.Unknown, PosErrorCode.InquiryFailed, "پاسخی برای استعلام دریافت نشد.", true);
            }
            catch (Exception exception)
            {
                return Failure(request.CorrelationId, PosTransactionState.Unknown, PosErrorCode.InquiryFailed, exception.Message, true);
            }
        }

        private async Task<PosPaymentResult> ExecuteReversalAsync(PosReversalRequest request, CancellationToken cancellationToken)
        {
            try
            {
                PosPaymentResult result = await _adapter.ReverseAsync(request, cancellationToken).ConfigureAwait(false);
                result = result ?? Failure(request.CorrelationId, PosTransactionState.Failed, PosErrorCode.ReversalFailed, "پاسخی برای برگشت دریافت نشد.", true);
                // Only a Reversed answer touches history, and it marks both the reversal id and
                // the original payment id as Reversed. Other states are returned as they are.
                if (result.State == PosTransactionState.Reversed)
                {
                    Transition(request.CorrelationId, PosTransactionState.Reversed, result.ResponseMessage);
                    Transition(request.OriginalCorrelationId, PosTransactionState.Reversed, result.ResponseMessage);
                }
                return result;
            }
            catch (Exception exception)
            {
                // This also catches exceptions thrown by StateChanged subscribers during the
                // transitions above.
                return Failure(request.CorrelationId, PosTransactionState.Failed, PosErrorCode.ReversalFailed, exception.Message, true);
            }
        }

        /// <summary>
        /// Returns null when the request may proceed; otherwise it returns a failure that goes back
        /// to the caller unchanged.
        /// </summary>
        private static PosPaymentResult ValidateAndNormalize(PosPaymentRequest request)
        {
            if (request == null)
            {
                return Failure(null, PosTransactionState.Failed, PosErrorCode.InvalidRequest, "درخواست پرداخت خالی است.", false);
            }
            if (string.IsNullOrWhiteSpace(request.CorrelationId))
            {
                // Example: a blank CorrelationId with ClientTransactionId " A1 " becomes "A1".
                // With both blank, a new GUID in "N" form (32 hex digits, no hyphens) is used for
                // both.
                request.CorrelationId = string.IsNullOrWhiteSpace(request.ClientTransactionId)
                    ? Guid.NewGuid().ToString("N")
                    : request.ClientTransactionId.Trim();
            }
            if (string.IsNullOrWhiteSpace(request.ClientTransactionId))
            {
                request.ClientTransactionId = request.CorrelationId;
            }
            // The id is filled before this check, so even a rejected amount carries a correlation
            // id.
            if (request.Amount <= 0)
            {
                return Failure(request.CorrelationId, PosTransactionState.Failed, PosErrorCode.InvalidRequest, "مبلغ پرداخت باید بزرگ\u200Cتر از صفر باشد.", false);
            }
            if (request.TimeoutMilliseconds <= 0)
            {
                request.TimeoutMilliseconds = 185000;
            }
            return null;
        }

        /// <summary>
        /// Returns either the adapter's own object, fixed up in place, or a new failure result.
        /// </summary>
        private static PosPaymentResult NormalizeResponse(PosPaymentRequest request, PosPaymentResult result)
        {
            if (result == null)
            {
                return Failure(request.CorrelationId, PosTransactionState.Failed, PosErrorCode.MalformedResponse, "پاسخ کارتخوان خالی است.", true);
            }
            // A blank correlation id in the response is accepted and replaced. A different one is
            // not trusted, and the result needs reconciliation.
            if (!string.IsNullOrWhiteSpace(result.CorrelationId) && !string.Equals(result.CorrelationId, request.CorrelationId, StringComparison.OrdinalIgnoreCase))
            {
                return Failure(request.CorrelationId, PosTransactionState.ReconciliationRequired, PosErrorCode.MalformedResponse, "شناسه پاسخ با درخواست یکسان نیست.", true);
            }
            result.CorrelationId = request.CorrelationId;
            result.ResponseMessage = result.ResponseMessage ?? string.Empty;
            result.MaskedCardNumber = SanitizeMaskedCard(result.MaskedCardNumber);
            result.CompletedAtUtc = result.CompletedAtUtc == default(DateTime) ? DateTime.UtcNow : result.CompletedAtUtc;
            // A count of 0 or less is raised to 1, and the approved path compares against that
            // value to decide on DuplicateResponse.
            result.DuplicateCount = Math.Max(1, result.DuplicateCount);
            return result;
        }

        /// <summary>
        /// Keeps values that already look masked. Example: "6037-99**-****-1234" contains '*' and
        /// is kept, trimmed. "6037991234561234" has 16 digits and no '*', so it is blanked. "1234"
        /// has only 4 digits and is kept.
        /// </summary>
        private static string SanitizeMaskedCard(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }
            int digits = 0;
            for (int i = 0; i < value.Length; i++) { if (char.IsDigit(value[i])) { digits++; } }
            if (digits > 8 && value.IndexOf('*') < 0)
            {
                return string.Empty;
            }
            return value.Trim();
        }

        private static PosPaymentResult ReconciliationFailure(PosPaymentResult approvedResult, PosErrorCode errorCode, string message)
        {
            // Works on a copy, so the incoming result stays as it was; a null input becomes a
            // fresh result.
            PosPaymentResult result = approvedResult == null ? new PosPaymentResult() : approvedResult.Clone();
            result.State = PosTransactionState.ReconciliationRequired;
            result.ErrorCode = errorCode;
            result.ResponseMessage = message ?? string.Empty;
            result.RequiresReconciliation = true;
            result.CompletedAtUtc = DateTime.UtcNow;
            if (result.DuplicateCount <= 0) { result.DuplicateCount = 1; }
            return result;
        }

        /// <summary>
        /// Internal, so adapters in this assembly, such as ReplayPosAdapter, report misses in the
        /// same shape.
        /// </summary>
        internal static PosPaymentResult Failure(string correlationId, PosTransactionState state, PosErrorCode errorCode, string message, bool requiresReconciliation)
        {
            return new PosPaymentResult
            {
                CorrelationId = correlationId,
                State = state,
                ErrorCode = errorCode,
                ResponseMessage = message ?? string.Empty,
                RequiresReconciliation = requiresReconciliation,
                DuplicateCount = 1,
                CompletedAtUtc = DateTime.UtcNow
            };
        }

        /// <summary>
        /// From is read before the store changes and without the snapshot lock. Under concurrent
        /// changes, the event's From and time can differ from the entry the store records. An
        /// unknown id reports From as Unknown.
        /// </summary>
        private void Transition(string correlationId, PosTransactionState state, string message)
        {
            PosTransactionState from = PosTransactionState.Unknown;
            PosTransactionSnapshot snapshot;
            if (_store.TryGet(correlationId, out snapshot))
            {
                from = snapshot.CurrentState;
            }
            _store.Transition(correlationId, state, message);
            EventHandler<PosStateTransition> handler = StateChanged;
            if (handler != null)
            {
                handler(this, new PosStateTransition { CorrelationId = correlationId, From = from, To = state, AtUtc = DateTime.UtcNow, Message = message ?? string.Empty });
            }
        }
    }
}
