/*
 * Tests PosPaymentService over three adapters: SimulatorPosAdapter, ReplayPosAdapter and a
 * fixed-answer adapter. They cover repeats by correlation id, inquiries and late approvals,
 * reversal, replay, the checks that send an approval to reconciliation instead of posting it, and
 * what a throwing subscriber or posting handler leaves behind. A default SimulatorPosAdapter
 * numbers its references per instance, which is why a third payment on one service gets the third
 * reference.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Galreria.Pos;
using Xunit;

namespace PosBridge.Tests
{
    public class PaymentServiceTests
    {
        /// <summary>
        /// The scenario's name is its kind, so Service can make it active by name.
        /// </summary>
        private static PosSimulatorScenario Scenario(PosSimulatorScenarioKind kind)
        {
            return new PosSimulatorScenario { Name = kind.ToString(), Kind = kind };
        }

        private static PosPaymentService Service(PosSimulatorScenario scenario)
        {
            return new PosPaymentService(new SimulatorPosAdapter(new[] { scenario }, scenario.Name));
        }

        [Fact]
        public async Task PaymentCompletesOnceAndARepeatReturnsTheFirstOutcome()
        {
            var service = new PosPaymentService(new SimulatorPosAdapter());
            int posted = 0;
            // Counts how many times the service hands an approval on for posting.
            PosApprovedHandler post = (result, token) => { posted++; return Task.CompletedTask; };

            var first = await service.PayAsync(new PosPaymentRequest { CorrelationId = "sale-1", Amount = 50000 }, post);
            var second = await service.PayAsync(new PosPaymentRequest { CorrelationId = "sale-2", Amount = 70000 }, post);
            Assert.Equal(PosTransactionState.Completed, first.State);
            Assert.Equal(PosTransactionState.Completed, second.State);
            Assert.Equal(70000, second.ApprovedAmount);
            Assert.Equal(2, posted);

            // A repeat with the same id and amount sends nothing to the terminal. It returns the
            // first result's reference with DuplicateCount 2, and the handler is not run again.
            var repeat = await service.PayAsync(new PosPaymentRequest { CorrelationId = "sale-1", Amount = 50000 }, post);
            Assert.Equal(first.ReferenceNumber, repeat.ReferenceNumber);
            Assert.Equal(2, repeat.DuplicateCount);
            Assert.Equal(2, posted);

            // The same id with a different amount (51000 against 50000) is not treated as a
            // repeat. It is flagged AmountMismatch and needs reconciliation.
            var conflict = await service.PayAsync(new PosPaymentRequest { CorrelationId = "sale-1", Amount = 51000 }, post);
            Assert.Equal(PosTransactionState.ReconciliationRequired, conflict.State);
            Assert.Equal(PosErrorCode.AmountMismatch, conflict.ErrorCode);

            // The repeat sent nothing: the next payment takes the third reference.
            var third = await service.PayAsync(new PosPaymentRequest { CorrelationId = "sale-3", Amount = 1000 });
            Assert.Equal("TEST-RRN-000000000003", third.ReferenceNumber);
        }

        [Fact]
        public async Task ZeroAmountIsAnInvalidRequest()
        {
            // A zero amount fails as InvalidRequest rather than being sent.
            var result = await new PosPaymentService(new SimulatorPosAdapter()).PayAsync(new PosPaymentRequest { CorrelationId = "zero", Amount = 0 });
            Assert.Equal(PosTransactionState.Failed, result.State);
            Assert.Equal(PosErrorCode.InvalidRequest, result.ErrorCode);
        }

        [Fact]
        public async Task InquiryFindsThePaymentAndALateApproval()
        {
            var adapter = new SimulatorPosAdapter(new[] { Scenario(PosSimulatorScenarioKind.SuccessfulPayment), new PosSimulatorScenario { Name = "late", Kind = PosSimulatorScenarioKind.LateApproval, DelayMilliseconds = 1500 } });
            var service = new PosPaymentService(adapter);
            // No active scenario name is passed here, and the test expects this payment to
            // complete. The found inquiry returns the same reference and 8000.
            var paid = await service.PayAsync(new PosPaymentRequest { CorrelationId = "paid", Amount = 8000 });
            var found = await service.InquiryAsync(new PosInquiryRequest { CorrelationId = "inq-paid", OriginalCorrelationId = "paid" });
            Assert.Equal(PosTransactionState.Completed, paid.State);
            Assert.Equal(paid.ReferenceNumber, found.ReferenceNumber);
            Assert.Equal(8000, found.ApprovedAmount);

            adapter.ActiveScenarioName = "late";
            // The late scenario answers after 1500 ms, but the caller allows 1000 ms. The payment
            // therefore times out and needs reconciliation. The later inquiry reports Approved
            // 9000, so the simulator keeps an approval that arrives after the caller gave up.
            var timedOut = await service.PayAsync(new PosPaymentRequest { CorrelationId = "late", Amount = 9000, TimeoutMilliseconds = 1000 });
            Assert.Equal(PosTransactionState.TimedOut, timedOut.State);
            Assert.Equal(PosErrorCode.TimedOut, timedOut.ErrorCode);
            Assert.True(timedOut.RequiresReconciliation);
            var late = await service.InquiryAsync(new PosInquiryRequest { CorrelationId = "inq-late", OriginalCorrelationId = "late" });
            Assert.Equal(PosTransactionState.Approved, late.State);
            Assert.Equal(9000, late.ApprovedAmount);
        }

        [Fact]
        public async Task LateApprovalReachesACallerStillWaiting()
        {
            var adapter = new SimulatorPosAdapter(new[] { new PosSimulatorScenario { Name = "late", Kind = PosSimulatorScenarioKind.LateApproval, DelayMilliseconds = 300 } });
            var service = new PosPaymentService(adapter);
            // With no timeout set, the caller is still waiting when the approval comes after 300
            // ms. It sees 9000 but the state ReconciliationRequired, while the inquiry then
            // reports Approved with the same reference.
            var paid = await service.PayAsync(new PosPaymentRequest { CorrelationId = "late", Amount = 9000 });
            Assert.Equal(PosTransactionState.ReconciliationRequired, paid.State);
            Assert.Equal(9000, paid.ApprovedAmount);
            var found = await service.InquiryAsync(new PosInquiryRequest { CorrelationId = "inq-late", OriginalCorrelationId = "late" });
            Assert.Equal(PosTransactionState.Approved, found.State);
            Assert.Equal(paid.ReferenceNumber, found.ReferenceNumber);
        }

        [Fact]
        public async Task ThrowingSubscriberStillCompletesTheTransaction()
        {
            var service = new PosPaymentService(new SimulatorPosAdapter());
            // The subscriber throws only on the move to Completed, so PayAsync rethrows after the
            // terminal has already approved.
            service.StateChanged += (sender, transition) => { if (transition.To == PosTransactionState.Completed) throw new InvalidOperationException("screen down"); };
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.PayAsync(new PosPaymentRequest { CorrelationId = "shown", Amount = 5000 }));
            // WaitAsync makes a hang on this repeat fail the test after 10 s instead of blocking
            // it. The repeat must report ReconciliationRequired, because the first attempt ended
            // without a clean completion.
            var repeat = await service.PayAsync(new PosPaymentRequest { CorrelationId = "shown", Amount = 5000 }).WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(PosTransactionState.ReconciliationRequired, repeat.State);
            Assert.True(repeat.RequiresReconciliation);
        }

        [Fact]
        public async Task ReversalMarksTheOriginalReversed()
        {
            var service = new PosPaymentService(new SimulatorPosAdapter());
            var paid = await service.PayAsync(new PosPaymentRequest { CorrelationId = "to-reverse", Amount = 6000 });
            // The reversal names the original by its correlation id and reference. Afterwards the
            // store's snapshot of the original shows Reversed.
            var reversed = await service.ReverseAsync(new PosReversalRequest { CorrelationId = "rev", OriginalCorrelationId = "to-reverse", Amount = 6000, ReferenceNumber = paid.ReferenceNumber });
            Assert.Equal(PosTransactionState.Reversed, reversed.State);
            Assert.True(service.Store.TryGet("to-reverse", out var snapshot));
            Assert.Equal(PosTransactionState.Reversed, snapshot.CurrentState);
        }

        [Fact]
        public async Task ReplayAnswersEachRecordOnce()
        {
            // The second record has no Request, yet it answers the 2000 payment. Records are used
            // one each: the third request, for 1000 again, finds none left and gets
            // ReplayNotFound.
            var document = PosJson.Deserialize<PosReplayDocument>(
                "{\"SchemaVersion\":1,\"Records\":[" +
                "{\"Operation\":\"Payment\",\"Request\":{\"Amount\":1000},\"Result\":{\"State\":\"Approved\",\"ApprovedAmount\":1000,\"ReferenceNumber\":\"R-1\",\"TerminalId\":\"T-1\"}}," +
                "{\"Operation\":\"Payment\",\"Result\":{\"State\":\"Declined\",\"ErrorCode\":\"InsufficientFunds\"}}]}");
            var service = new PosPaymentService(new ReplayPosAdapter(document.Records));
            var first = await service.PayAsync(new PosPaymentRequest { CorrelationId = "r-1", Amount = 1000 });
            var second = await service.PayAsync(new PosPaymentRequest { CorrelationId = "r-2", Amount = 2000 });
            var third = await service.PayAsync(new PosPaymentRequest { CorrelationId = "r-3", Amount = 1000 });
            Assert.Equal(PosTransactionState.Completed, first.State);
            Assert.Equal("R-1", first.ReferenceNumber);
            Assert.True(first.IsReplay);
            Assert.Equal(PosErrorCode.InsufficientFunds, second.ErrorCode);
            Assert.Equal(PosErrorCode.ReplayNotFound, third.ErrorCode);
        }

        [Fact]
        public async Task MismatchedApprovalsNeedReconciliationAndAreNotPosted()
        {
            int posted = 0;
            PosApprovedHandler post = (result, token) => { posted++; return Task.CompletedTask; };
            // None of these requests sets a CorrelationId. The first duplicate payment passes no
            // handler, so the count of zero covers only the three checked results.
            var amount = await Service(Scenario(PosSimulatorScenarioKind.AmountMismatch)).PayAsync(new PosPaymentRequest { Amount = 5000 }, post);
            var unit = await Service(Scenario(PosSimulatorScenarioKind.AmountUnitMismatch)).PayAsync(new PosPaymentRequest { Amount = 5000 }, post);
            // This scenario gives every payment the fixed reference SAME-RRN, so the second
            // payment on the same service is flagged DuplicateReference.
            var duplicate = Service(new PosSimulatorScenario { Name = "dup", ReferenceNumber = "SAME-RRN" });
            await duplicate.PayAsync(new PosPaymentRequest { Amount = 5000 });
            var reference = await duplicate.PayAsync(new PosPaymentRequest { Amount = 5000 }, post);

            Assert.Equal(PosErrorCode.AmountMismatch, amount.ErrorCode);
            Assert.Equal(PosErrorCode.AmountUnitMismatch, unit.ErrorCode);
            Assert.Equal(PosErrorCode.DuplicateReference, reference.ErrorCode);
            foreach (var result in new[] { amount, unit, reference })
            {
                Assert.Equal(PosTransactionState.ReconciliationRequired, result.State);
                Assert.True(result.RequiresReconciliation);
            }
            Assert.Equal(0, posted);
        }

        [Fact]
        public async Task ThrowingHandlerLeavesFinancialPostingFailed()
        {
            // The handler throws after approval. The result needs reconciliation as
            // FinancialPostingFailed, and its message keeps the exception text.
            var result = await new PosPaymentService(new SimulatorPosAdapter()).PayAsync(new PosPaymentRequest { Amount = 5000 },
                (paid, token) => throw new InvalidOperationException("ledger down"));
            Assert.Equal(PosTransactionState.ReconciliationRequired, result.State);
            Assert.Equal(PosErrorCode.FinancialPostingFailed, result.ErrorCode);
            Assert.Contains("ledger down", result.ResponseMessage);
        }

        [Fact]
        public async Task CancelledBeforeSendingStoresNothing()
        {
            var service = new PosPaymentService(new SimulatorPosAdapter());
            // The token is already cancelled, so nothing reaches the terminal. The result needs no
            // reconciliation, and no record is kept under the id.
            var result = await service.PayAsync(new PosPaymentRequest { CorrelationId = "cancelled", Amount = 5000 }, null, new CancellationToken(true));
            Assert.Equal(PosTransactionState.Cancelled, result.State);
            Assert.False(result.RequiresReconciliation);
            Assert.False(service.Store.TryGet("cancelled", out _));
        }

        [Fact]
        public async Task ResponseForAnotherCorrelationIdIsRefused()
        {
            // The adapter's answer carries another correlation id, so the service refuses it as
            // MalformedResponse even though the amount matches.
            var service = new PosPaymentService(new FixedAdapter(new PosPaymentResult { CorrelationId = "someone-else", State = PosTransactionState.Approved, ApprovedAmount = 5000 }));
            var result = await service.PayAsync(new PosPaymentRequest { CorrelationId = "mine", Amount = 5000 });
            Assert.Equal(PosTransactionState.ReconciliationRequired, result.State);
            Assert.Equal(PosErrorCode.MalformedResponse, result.ErrorCode);
        }

        [Fact]
        public async Task UnmaskedCardNumberIsDropped()
        {
            // A full 16-digit card number does not stop the payment from completing, but
            // MaskedCardNumber comes back empty.
            var result = await Service(new PosSimulatorScenario { Name = "card", MaskedCardNumber = "6037991234561234" }).PayAsync(new PosPaymentRequest { Amount = 5000 });
            Assert.Equal(PosTransactionState.Completed, result.State);
            Assert.Equal(string.Empty, result.MaskedCardNumber);
        }

        /// <summary>Answers every payment with the same result.</summary>
        private sealed class FixedAdapter : IPosAdapter
        {
            private readonly PosPaymentResult _answer;
            public FixedAdapter(PosPaymentResult answer) { _answer = answer; }
            public string Name { get { return "fixed"; } }
            public PosMode Mode { get { return PosMode.Simulator; } }
            public Task<PosTerminalStatus> GetStatusAsync(CancellationToken cancellationToken) { return Task.FromResult(PosTerminalStatus.Ready); }
            public Task<PosPaymentResult> PayAsync(PosPaymentRequest request, CancellationToken cancellationToken) { return Task.FromResult(_answer.Clone()); }
            /// <summary>
            /// Only PayAsync is used by the tests above, so reversal and inquiry throw.
            /// </summary>
            public Task<PosPaymentResult> ReverseAsync(PosReversalRequest request, CancellationToken cancellationToken) { throw new NotSupportedException(); }
            public Task<PosPaymentResult> InquiryAsync(PosInquiryRequest request, CancellationToken cancellationToken) { throw new NotSupportedException(); }
        }
    }
}
