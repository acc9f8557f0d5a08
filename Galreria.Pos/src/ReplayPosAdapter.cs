/*
 * Plays back recorded payment, reversal and inquiry results instead of talking to a terminal. Each
 * call takes the first unused record that fits the operation, the correlation id and, for
 * payments, the amount and unit, then marks it used so it is never returned twice. The answer is a
 * copy tagged as test and replay, carries the caller's correlation id, and has any unmasked card
 * number removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Galreria.Pos
{
    public sealed class ReplayPosAdapter : IPosAdapter
    {
        private readonly List<PosReplayRecord> _records;
        private readonly object _sync = new object();
        private readonly HashSet<int> _consumedIndexes = new HashSet<int>();

        public ReplayPosAdapter(IEnumerable<PosReplayRecord> records)
        {
            // Records without a result are dropped here, so the indexes below refer to this
            // filtered list.
            _records = (records ?? Enumerable.Empty<PosReplayRecord>())
                .Where(item => item != null && item.Result != null)
                .ToList();
        }

        public string Name { get { return "Sanitized POS replay"; } }
        public PosMode Mode { get { return PosMode.Replay; } }

        public Task<PosTerminalStatus> GetStatusAsync(CancellationToken cancellationToken)
        {
            // Reports Ready while any record exists, even after all of them have been used.
            return Task.FromResult(_records.Count > 0 ? PosTerminalStatus.Ready : PosTerminalStatus.Disconnected);
        }

        public Task<PosPaymentResult> PayAsync(PosPaymentRequest request, CancellationToken cancellationToken)
        {
            return Task.FromResult(Take("Payment", request == null ? null : request.CorrelationId, request));
        }

        public Task<PosPaymentResult> ReverseAsync(PosReversalRequest request, CancellationToken cancellationToken)
        {
            return Task.FromResult(Take("Reversal", request == null ? null : request.CorrelationId, null));
        }

        public Task<PosPaymentResult> InquiryAsync(PosInquiryRequest request, CancellationToken cancellationToken)
        {
            return Task.FromResult(Take("Inquiry", request == null ? null : request.CorrelationId, null));
        }

        private PosPaymentResult Take(string operation, string correlationId, PosPaymentRequest request)
        {
            lock (_sync)
            {
                int index = -1;
                for (int i = 0; i < _records.Count; i++)
                {
                    if (_consumedIndexes.Contains(i)) { continue; }
                    PosReplayRecord item = _records[i];
                    // A blank Operation or CorrelationId on a record acts as a wildcard.
                    if (!string.IsNullOrWhiteSpace(item.Operation) && !string.Equals(item.Operation, operation, StringComparison.OrdinalIgnoreCase)) { continue; }
                    if (!string.IsNullOrWhiteSpace(item.CorrelationId) && !string.Equals(item.CorrelationId, correlationId, StringComparison.OrdinalIgnoreCase)) { continue; }
                    // Amounts are compared only for payments, because reversal and inquiry pass no
                    // request.
                    if (request != null && item.Request != null && (item.Request.Amount != request.Amount || item.Request.AmountUnit != request.AmountUnit)) { continue; }
                    index = i;
                    break;
                }
                if (index < 0)
                {
                    // No match is a plain failure, without reconciliation.
                    return PosPaymentService.Failure(correlationId, PosTransactionState.Failed, PosErrorCode.ReplayNotFound,
                        "پاسخ Sanitized متناظر در فایل Replay یافت نشد.", false);
                }
                _consumedIndexes.Add(index);
                PosPaymentResult result = _records[index].Result.Clone();
                // Using the caller's id lets the service's correlation check accept a record
                // stored with a blank id or in different case.
                result.CorrelationId = correlationId;
                result.IsTest = true;
                result.IsReplay = true;
                result.MaskedCardNumber = Sanitize(result.MaskedCardNumber);
                return result;
            }
        }

        /// <summary>
        /// Stricter than the service's check: only values containing '*' survive, so "1234" becomes
        /// empty. Null becomes empty, and blank values come back as they are.
        /// </summary>
        private static string Sanitize(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.IndexOf('*') >= 0)
            {
                return value ?? string.Empty;
            }
            return string.Empty;
        }
    }
}
