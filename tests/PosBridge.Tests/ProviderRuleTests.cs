/*
 * Exercises rules that every terminal from PosTerminalFactory should keep. A second concurrent
 * sale for one provider is refused while the first is still running. LAN settings that are wrong
 * are refused before anything is sent, and a timeout of zero or less falls back to a working
 * default. Static helpers are also checked: reading tagged response text, validating a full
 * approval receipt, and classifying response codes as timeout or unknown.
 */
using System.Threading.Tasks;
using PosConnector;
using PosConnector.Providers;
using Xunit;

namespace PosBridge.Tests
{
    public class ProviderRuleTests
    {
        [Fact]
        public async Task SecondConcurrentSaleOfOneProviderIsNotSent()
        {
            // AsanPardakht waits a second after connecting, so the first sale still holds the gate.
            var settings = new PosConnectionSettings { Provider = PosProvider.AsanPardakht, Ip = "127.0.0.1", Port = 8888, TimeoutMilliseconds = 10000 };
            // The first sale is started but not awaited, so it is still in progress when a second,
            // separate terminal instance from the factory asks to sell. The refusal the test
            // expects must therefore come from state shared by instances of one provider.
            var first = PosTerminalFactory.Create(settings).SaleAsync(new PosSaleRequest { Amount = 1000 });
            var second = await PosTerminalFactory.Create(settings).SaleAsync(new PosSaleRequest { Amount = 2000 });
            Assert.Equal(PosOutcome.NotSent, second.Outcome);
            Assert.Contains("درخواست قبلی", second.Message);
            // The first sale is awaited last to confirm that the refused second sale did not
            // disturb it: it must still end Approved.
            Assert.Equal(PosOutcome.Approved, (await first).Outcome);
        }

        [Theory]
        [InlineData(PosConnectionKind.Serial, "127.0.0.1", 8888, "LAN")]
        [InlineData(PosConnectionKind.Lan, "::1", 8888, "IPv4")]
        [InlineData(PosConnectionKind.Lan, "127.0.0.1", 0, "پورت")]
        public async Task RequireLanRefusesBadSettings(PosConnectionKind kind, string ip, int port, string hint)
        {
            // Each row breaks one rule: a serial kind where LAN is required, the IPv6 loopback
            // "::1" where IPv4 is expected, or port 0. The hint is a fragment the refusal message
            // must contain.
            var settings = new PosConnectionSettings { Provider = PosProvider.Saman, Kind = kind, Ip = ip, Port = port };
            var result = await PosTerminalFactory.Create(settings).SaleAsync(new PosSaleRequest { Amount = 1000 });
            Assert.Equal(PosOutcome.NotSent, result.Outcome);
            Assert.Contains(hint, result.Message);
        }

        [Theory]
        [InlineData(PosProvider.Saman, -5)]
        [InlineData(PosProvider.AsanPardakht, 0)]
        public async Task TimeoutOfZeroOrLessFallsBackToTheDefault(PosProvider provider, int timeout)
        {
            // Timeouts of -5 and 0 are not used as given; an Approved result shows the sale ran
            // with a usable default instead.
            var settings = new PosConnectionSettings { Provider = provider, Ip = "127.0.0.1", Port = 8888, TimeoutMilliseconds = timeout };
            var result = await PosTerminalFactory.Create(settings).SaleAsync(new PosSaleRequest { Amount = 1000 });
            Assert.Equal(PosOutcome.Approved, result.Outcome);
        }

        [Fact]
        public void ReadTaggedValueFindsTheFirstMatchingLine()
        {
            // Tags match case-insensitively with spaces trimmed, so " rs = 00 " gives "00" for
            // "RS". Either '=' or ':' separates tag from value, and both \r\n and \n split lines.
            // "TR: a=b" yields "b", not "a=b". An empty value ("RN="), a missing tag and blank
            // text all give null.
            var text = "XX=1\r\n rs = 00 \nTM:T-1\nTR: a=b\nRN=";
            Assert.Equal("00", PosTerminalBase.ReadTaggedValue(text, "RS"));
            Assert.Equal("T-1", PosTerminalBase.ReadTaggedValue(text, "TM"));
            Assert.Equal("b", PosTerminalBase.ReadTaggedValue(text, "TR"));
            Assert.Null(PosTerminalBase.ReadTaggedValue(text, "RN"));
            Assert.Null(PosTerminalBase.ReadTaggedValue(text, "AM"));
            Assert.Null(PosTerminalBase.ReadTaggedValue(" ", "RS"));
        }

        [Fact]
        public void SadadApprovalNeedsEveryReceiptField()
        {
            // The baseline passes for 5000, and each later change breaks exactly one condition
            // before being restored. The changes are: an amount off by one, a null result, a
            // signed "+5000" that would still parse as a number, status 3 instead of 4, and a
            // blank Rrn.
            var good = new Sadad.PcPos.Core.PosResult { PcPosStatusCode = 4, ResponseCode = "00", Amount = "5000", TerminalId = "T", Rrn = "R", TransactionNo = "N" };
            Assert.True(SadadTerminal.HasApproval(good, 5000));
            Assert.False(SadadTerminal.HasApproval(good, 5001));
            Assert.False(SadadTerminal.HasApproval(null, 5000));
            good.Amount = "+5000";
            Assert.False(SadadTerminal.HasApproval(good, 5000));
            good.Amount = "5000";
            good.PcPosStatusCode = 3;
            Assert.False(SadadTerminal.HasApproval(good, 5000));
            good.PcPosStatusCode = 4;
            good.Rrn = " ";
            Assert.False(SadadTerminal.HasApproval(good, 5000));
        }

        [Fact]
        public void SamanTimeoutOrUnknownCodes()
        {
            // Null, blank and the listed codes, including " 68" with a leading space, count as
            // timeout or unknown; "00", "51" and "55" do not.
            foreach (var code in new[] { null, " ", "06", "09", " 68", "91", "96" })
                Assert.True(SamanTerminal.IsTimeoutOrUnknown(code));
            foreach (var code in new[] { "00", "51", "55" })
                Assert.False(SamanTerminal.IsTimeoutOrUnknown(code));
        }
    }
}
