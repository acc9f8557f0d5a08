/*
 * SimulatorServer starts PosSimulator.dll once on a free loopback port and kills it on dispose;
 * xUnit's IClassFixture shares that one server across all SimulatorTests. The tests reach the
 * simulator three ways: through the RenraVo process with JSON, through a factory-built terminal
 * with a named SimulatorScenario, and directly through TcpSimulatorPosAdapter for status, payment,
 * inquiry and reversal.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Galreria.Pos;
using PosConnector;
using Xunit;

namespace PosBridge.Tests
{
    public sealed class SimulatorServer : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the port exists before it is
        /// passed to the simulator. FreePort releases the port, so it stays unbound until the
        /// simulator takes it.
        /// </summary>
        public readonly int Port = StandInProcess.FreePort();
        private readonly StandInProcess _server;

        public SimulatorServer()
        {
            _server = new StandInProcess("PosSimulator.dll", AppContext.BaseDirectory, Port.ToString());
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }

    public class SimulatorTests : IClassFixture<SimulatorServer>
    {
        private readonly int _port;

        public SimulatorTests(SimulatorServer server)
        {
            _port = server.Port;
        }

        [Fact]
        public void SimulatorSaleThroughRenraVoIsApproved()
        {
            // The checks require the 21000 amount to be echoed in paidAmount, and the reference
            // and message to carry the simulator's TEST prefixes.
            var (exit, answer) = RenraVoRunner.Run("{\"settings\":{\"provider\":6,\"ip\":\"127.0.0.1\",\"port\":" + _port + "},\"request\":{\"amount\":21000}}");
            Assert.Equal(0, exit);
            Assert.Equal("approved", (string)answer["outcome"]);
            Assert.Equal("21000", (string)answer["paidAmount"]);
            Assert.StartsWith("TEST-RRN-", (string)answer["referenceNumber"]);
            Assert.StartsWith("[TEST]", (string)answer["message"]);
        }

        [Theory]
        [InlineData("InsufficientFunds", PosOutcome.Declined)]
        [InlineData("AmountMismatch", PosOutcome.Uncertain)]
        [InlineData("DisconnectBeforeResponse", PosOutcome.Uncertain)]
        public async Task SimulatorTerminalMapsTheScenarioOutcome(string scenario, PosOutcome expected)
        {
            var settings = new PosConnectionSettings { Provider = PosProvider.Simulator, Ip = "127.0.0.1", Port = _port, SimulatorScenario = scenario };
            var result = await PosTerminalFactory.Create(settings).SaleAsync(new PosSaleRequest { Amount = 5000 });
            Assert.Equal(expected, result.Outcome);
        }

        [Fact]
        public async Task TcpAdapterStatusPaymentInquiryAndReversal()
        {
            var adapter = new TcpSimulatorPosAdapter("127.0.0.1", _port);
            Assert.Equal(PosTerminalStatus.Ready, await adapter.GetStatusAsync(CancellationToken.None));
            // A fresh free port with nothing listening must report Disconnected rather than throw.
            Assert.Equal(PosTerminalStatus.Disconnected, await new TcpSimulatorPosAdapter("127.0.0.1", StandInProcess.FreePort()).GetStatusAsync(CancellationToken.None));

            var paid = await adapter.PayAsync(new PosPaymentRequest { CorrelationId = "tcp-pay-1", Amount = 7000 }, CancellationToken.None);
            Assert.Equal(PosTransactionState.Approved, paid.State);
            // These steps depend on order, since both inquiry and reversal point at "tcp-pay-1".
            // The inquiry echoes its own CorrelationId and must return the payment's reference and
            // 7000.
            var found = await adapter.InquiryAsync(new PosInquiryRequest { CorrelationId = "tcp-inq-1", OriginalCorrelationId = "tcp-pay-1" }, CancellationToken.None);
            Assert.Equal("tcp-inq-1", found.CorrelationId);
            Assert.Equal(paid.ReferenceNumber, found.ReferenceNumber);
            Assert.Equal(7000, found.ApprovedAmount);

            var reversed = await adapter.ReverseAsync(new PosReversalRequest { CorrelationId = "tcp-rev-1", OriginalCorrelationId = "tcp-pay-1", Amount = 7000 }, CancellationToken.None);
            Assert.Equal(PosTransactionState.Reversed, reversed.State);
        }
    }
}
