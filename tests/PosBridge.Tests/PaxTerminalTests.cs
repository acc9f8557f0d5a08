using System;
using System.IO;
using System.Linq;
using Nortalia.PosCommunicatorLib;
using Xunit;

namespace PosBridge.Tests
{
    public class PaxTerminalTests
    {
        /// <summary>The serial terminal stand-in, linked as COMn in the folder given.</summary>
        private sealed class Terminal : IDisposable
        {
            private readonly StandInProcess _process;
            private readonly string _link;

            /// <summary>
            /// The link path is kept here so that Dispose can remove it after the process ends.
            /// </summary>
            public Terminal(string folder, int comNumber, string actionCode = "00")
            {
                _link = Path.Combine(folder, "COM" + comNumber);
                _process = new StandInProcess("PaxTerminal.dll", folder, "COM" + comNumber, actionCode);
            }

            /// <summary>
            /// Dispose deletes the link itself as well, so a later test does not find a stale COMn
            /// that points at a closed pseudo-terminal. File.Delete does nothing if the link is
            /// already gone.
            /// </summary>
            public void Dispose()
            {
                _process.Dispose();
                File.Delete(_link);
            }
        }

        [Fact]
        public void ShahrPaxSaleThroughRenraVoIsApproved()
        {
            // A fresh temporary folder keeps this COM3 link apart from links in the current
            // directory. The runner is given that folder so that it finds the link there.
            var folder = Directory.CreateTempSubdirectory("pax-").FullName;
            using (new Terminal(folder, 3))
            {
                var (exit, answer) = RenraVoRunner.Run("{\"settings\":{\"provider\":3,\"comNumber\":3},\"request\":{\"amount\":25000}}", folder);
                Assert.Equal(0, exit);
                Assert.Equal("approved", (string)answer["outcome"]);
                Assert.Equal("000001", (string)answer["traceNumber"]);
                Assert.Equal("500000000001", (string)answer["referenceNumber"]);
            }
            // The terminal has been disposed and its link deleted, so the same job now ends as
            // "notSent". Directory.Delete works only because the folder is empty again.
            var (_, unplugged) = RenraVoRunner.Run("{\"settings\":{\"provider\":3,\"comNumber\":3},\"request\":{\"amount\":25000}}", folder);
            Assert.Equal("notSent", (string)unplugged["outcome"]);
            Directory.Delete(folder);
        }

        [Fact]
        public void RefundWithAndWithoutPasswordIsOk()
        {
            // Both refunds go to one terminal, whose counter goes 1 and then 2. The first answer
            // therefore carries trace 000001 and the second reference 500000000002, with or
            // without a password.
            using (new Terminal(Directory.GetCurrentDirectory(), 4))
            {
                var communicator = new PosCommunicator(COMPort.COM4);
                Assert.Equal(CommandResult.Ok, communicator.SendRefundCommand(1, "12", out var withPassword));
                Assert.Equal("000001", withPassword.P11_SystemTraceAuditNumber);
                Assert.Equal(CommandResult.Ok, communicator.SendRefundCommand(1, null, out var withoutPassword));
                Assert.Equal("500000000002", withoutPassword.P37_RetrievalReferenceNumber);
            }
        }

        /// <summary>
        /// Worked cases: "105" comes back as NOK with Market code 5, "-103" as CanceledByUser with
        /// neither code nor type, and "-300" as Bank code 300.
        /// </summary>
        [Theory]
        [InlineData("00", CommandResult.Ok, 0, transType.Bank)]
        [InlineData("51", CommandResult.NOK, 51, transType.Bank)]
        [InlineData("-103", CommandResult.CanceledByUser, null, null)]
        [InlineData("105", CommandResult.NOK, 5, transType.Market)]
        [InlineData("-300", CommandResult.NOK, 300, transType.Bank)]
        public void PurchaseFollowsTheActionCode(string actionCode, CommandResult expected, int? code, transType? type)
        {
            using (new Terminal(Directory.GetCurrentDirectory(), 5, actionCode))
            {
                var result = new PosCommunicator(COMPort.COM5).SendPurchaseCommand(4000, out var transaction);
                Assert.Equal(expected, result);
                Assert.Equal(code, transaction.P39_ActionCode);
                Assert.Equal(type, transaction.Type);
                Assert.Equal("000001", transaction.P11_SystemTraceAuditNumber);
                Assert.Equal("500000000001", transaction.P37_RetrievalReferenceNumber);
                Assert.Equal(code.HasValue, transaction.P12_LocalTransactionDateAndTime.HasValue);
            }
        }

        [Fact]
        public void ReplyWithoutAnActionCodeIsNotOkAfterAnApproval()
        {
            // A single communicator serves both terminals. After a real approval, an answer with
            // no field 39 must give NOK and -1 rather than keep the earlier code.
            var communicator = new PosCommunicator(COMPort.COM6);
            using (new Terminal(Directory.GetCurrentDirectory(), 6))
            {
                Assert.Equal(CommandResult.Ok, communicator.SendPurchaseCommand(4000, out _));
            }
            using (new Terminal(Directory.GetCurrentDirectory(), 6, "-"))
            {
                Assert.Equal(CommandResult.NOK, communicator.SendPurchaseCommand(4000, out var transaction));
                Assert.Equal(-1, transaction.P39_ActionCode);
            }
        }

        [Fact]
        public void ActionCodeThatIsNotANumberClosesThePort()
        {
            using (new Terminal(Directory.GetCurrentDirectory(), 7, "AB"))
            {
                // The link target is read before the communicator opens the port, so it names the
                // pseudo-terminal device.
                var line = new FileInfo("COM7").LinkTarget;
                var communicator = new PosCommunicator(COMPort.COM7);
                Assert.Equal(CommandResult.UnknownError, communicator.SendPurchaseCommand(4000, out _));
                Assert.Equal(CommandResult.UnknownError, communicator.SendRefundCommand(1, null, out _));
                // After the non-numeric code "AB" has failed both commands, no open descriptor of
                // this process points at that device, which shows the port was closed. The check
                // reads /proc/self/fd and so works only on Linux.
                Assert.DoesNotContain(line, Directory.GetFiles("/proc/self/fd").Select(fd => new FileInfo(fd).LinkTarget));
            }
        }
    }
}
