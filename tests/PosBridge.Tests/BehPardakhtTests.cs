using System;
using System.IO;
using System.Threading.Tasks;
using PosConnector;
using PosConnector.Providers;
using Xunit;

namespace PosBridge.Tests
{
    public class BehPardakhtTests
    {
        [Fact]
        public async Task SaleOnTheStandInWithTheCheckOffIsApproved()
        {
            var settings = new PosConnectionSettings
            {
                Provider = PosProvider.BehPardakht,
                Ip = "127.0.0.1",
                Port = 1362,
                RequireApprovedBehPardakhtLibrary = false,
                BehPardakhtLibraryPath = Path.Combine(AppContext.BaseDirectory, "POS_PC.dll")
            };
            var result = await PosTerminalFactory.Create(settings).SaleAsync(new PosSaleRequest { Amount = 30000, OrderId = "o-30000" });
            Assert.Equal(PosOutcome.Approved, result.Outcome);
            Assert.Equal("30000", result.PaidAmount);
            Assert.False(string.IsNullOrEmpty(result.ReferenceNumber));
            Assert.False(string.IsNullOrEmpty(result.TraceNumber));
        }

        [Fact]
        public void RenraVoRefusesTheStandInBesideIt()
        {
            var (exit, answer) = RenraVoRunner.Run("{\"settings\":{\"provider\":2,\"ip\":\"127.0.0.1\",\"port\":1362},\"request\":{\"amount\":30000}}");
            Assert.Equal(1, exit);
            Assert.Equal("notSent", (string)answer["outcome"]);
            Assert.Contains("POS_PC.dll => SHA-256 is not the approved build", (string)answer["message"]);
        }

        [Fact]
        public void ResultRules()
        {
            // ReturnCode "100" and "00" both count as success, while "109" does not.
            Assert.True(new BehPardakhtResult { ReturnCode = "100" }.IsSuccess());
            Assert.True(new BehPardakhtResult { ReturnCode = "00" }.IsSuccess());
            Assert.False(new BehPardakhtResult { ReturnCode = "109" }.IsSuccess());

            // A decline counts as an explicit bank decline only with ReturnCode 109 and a real
            // reason code: 109 with 041 is one, 109 with 00 is not, and 110 with 51 is not.
            Assert.True(new BehPardakhtResult { ReturnCode = "109", ReasonCode = "041" }.IsExplicitBankDecline());
            Assert.False(new BehPardakhtResult { ReturnCode = "109", ReasonCode = "00" }.IsExplicitBankDecline());
            Assert.False(new BehPardakhtResult { ReturnCode = "110", ReasonCode = "51" }.IsExplicitBankDecline());

            // " 101" with a leading space still counts as a definitive local failure, so the space
            // plays no part in the comparison.
            Assert.True(new BehPardakhtResult { ReturnCode = " 101" }.IsDefinitiveLocalFailure());
            Assert.False(new BehPardakhtResult { ReturnCode = "109" }.IsDefinitiveLocalFailure());

            // Reason code 51 gives its own message. ReturnCode 109 with no reason code falls back
            // to the general text for a failure reported by the terminal.
            Assert.Equal("موجودی حساب کافی نیست", new BehPardakhtResult { ReturnCode = "109", ReasonCode = "51" }.GetMessage());
            Assert.Equal("تراکنش توسط دستگاه پوز ناموفق اعلام شد", new BehPardakhtResult { ReturnCode = "109" }.GetMessage());

            // FromLibrary reads any object by its property names. "0" becomes "00", a missing
            // ReturnCode or the non-number "x1" is not a success, and the int 109 becomes the
            // string "109".
            Assert.Equal("00", BehPardakhtResult.FromLibrary(new { ReturnCode = "0", ReqID = "r" }).ReturnCode);
            Assert.False(BehPardakhtResult.FromLibrary(new { ReqID = "r" }).IsSuccess());
            Assert.False(BehPardakhtResult.FromLibrary(new { ReturnCode = "x1" }).IsSuccess());
            Assert.Equal("109", BehPardakhtResult.FromLibrary(new { ReturnCode = 109 }).ReturnCode);
        }

        [Fact]
        public void MatchesRequestIdAcceptsOnlyTheSameOrNoId()
        {
            // Ids are compared without surrounding spaces, and a reply with no id (null) is
            // accepted. A different id, here one second earlier, is refused.
            Assert.True(BehPardakhtTerminal.MatchesRequestId("261214094500", " 261214094500 "));
            Assert.True(BehPardakhtTerminal.MatchesRequestId("261214094500", null));
            Assert.False(BehPardakhtTerminal.MatchesRequestId("261214094500", "261214094459"));
        }
    }
}
