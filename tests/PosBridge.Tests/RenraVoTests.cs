/*
 * Runs the built RenraVo end to end through RenraVoRunner and checks both the exit code and fields
 * of the JSON answer. Cases covered: a probe, malformed or invalid requests that must exit with 1
 * and "notSent", and approved sales for several provider settings including a serial connection.
 */
using Xunit;

namespace PosBridge.Tests
{
    public class RenraVoTests
    {
        [Fact]
        public void ProbeAnswersApprovedWithTheVersion()
        {
            var (exit, answer) = RenraVoRunner.Run("{\"command\":\"probe\"}");
            Assert.Equal(0, exit);
            Assert.Equal("approved", (string)answer["outcome"]);
            // A probe answers with the program version in the providerCode field rather than a
            // terminal code.
            Assert.Equal("1.0.0.0", (string)answer["providerCode"]);
        }

        [Theory]
        [InlineData("not json")]
        [InlineData("{\"request\":{\"amount\":1000}}")]
        [InlineData("{\"settings\":{\"provider\":5,\"ip\":\"127.0.0.1\",\"port\":8888},\"request\":{\"amount\":0}}")]
        [InlineData("{\"settings\":{\"provider\":99,\"ip\":\"127.0.0.1\",\"port\":8888},\"request\":{\"amount\":1000}}")]
        [InlineData("{\"settings\":{\"provider\":5,\"ip\":\"abc\",\"port\":8888},\"request\":{\"amount\":1000}}")]
        public void BadInputIsNotSent(string json)
        {
            var (exit, answer) = RenraVoRunner.Run(json);
            Assert.Equal(1, exit);
            Assert.Equal("notSent", (string)answer["outcome"]);
        }

        [Theory]
        [InlineData("{\"provider\":1,\"ip\":\"127.0.0.1\",\"port\":8888}", 12000, true)]
        [InlineData("{\"provider\":1,\"kind\":\"serial\",\"serialPort\":\"COM4\"}", 13000, true)]
        [InlineData("{\"provider\":4,\"ip\":\"127.0.0.1\",\"port\":8888}", 14000, false)]
        [InlineData("{\"provider\":5,\"ip\":\"127.0.0.1\",\"port\":8888}", 15000, true)]
        [InlineData("{\"provider\":7,\"ip\":\"127.0.0.1\",\"port\":8888}", 16000, true)]
        public void SdkProviderSaleIsApproved(string settings, long amount, bool reportsAmount)
        {
            // The orderId is built from the amount, for example "o-12000", so each row sends
            // distinct data. Rows with reportsAmount false skip the paidAmount check.
            var (exit, answer) = RenraVoRunner.Run("{\"settings\":" + settings + ",\"request\":{\"amount\":" + amount + ",\"orderId\":\"o-" + amount + "\"}}");
            Assert.Equal(0, exit);
            Assert.Equal("approved", (string)answer["outcome"]);
            Assert.False(string.IsNullOrEmpty((string)answer["referenceNumber"]));
            Assert.False(string.IsNullOrEmpty((string)answer["traceNumber"]));
            if (reportsAmount) Assert.Equal(amount.ToString(), (string)answer["paidAmount"]);
        }
    }
}
