/*
 * Checks the certificates task against hosts on port 8443 through TestRun.RunOne. The Yaml helper
 * builds a one-task configuration with an optional top-level reporting line, a host list or single
 * host, and a threshold that defaults to 1.
 */
using Xunit;

namespace QuaraNo.Common.TaskRunner.Tests
{
    public class CertificateTests
    {
        private static string Yaml(string reporting, string hosts, int threshold = 1) => $$"""
            {{reporting}}
            tasks:
              - certificates: { hosts: {{hosts}}, port: 8443, threshold: {{threshold}} }
            """;

        /// <summary>
        /// Without reporting the task gives no child results; with reporting true each host becomes
        /// a child labelled host:port and a date, in the order listed.
        /// </summary>
        [Fact]
        public void Certificates_SucceedForEveryValidHostWhateverTheReporting()
        {
            var plain = TestRun.RunOne(Yaml("", "[tls.test, localhost]"));
            Assert.True(plain.Succes);
            Assert.Null(plain.Results);

            var reported = TestRun.RunOne(Yaml("reporting: true", "[tls.test, localhost]"));
            Assert.True(reported.Succes);
            Assert.Collection(reported.Results,
                host => Assert.Matches(@"^tls\.test:8443 \(\d{4}-\d{2}-\d{2}\)$", host.Label),
                host => Assert.Matches(@"^localhost:8443 \(\d{4}-\d{2}-\d{2}\)$", host.Label));
            Assert.All(reported.Results, host => Assert.True(host.Succes));
        }

        /// <summary>
        /// Each case expects its reason in parentheses at the end of the single child's label:
        /// threshold 60 on tls.test counts as expired, an unknown name fails lookup and other.test
        /// fails authentication.
        /// </summary>
        [Theory]
        [InlineData("tls.test", 60, "CertificateThresholdExpired")]
        [InlineData("unknown.test", 1, "LookupFailed")]
        [InlineData("other.test", 1, "CertificateAuthenticationFailed")]
        public void Certificates_FailWithTheReason(string host, int threshold, string reason)
        {
            var result = TestRun.RunOne(Yaml("reporting: true", host, threshold));

            Assert.False(result.Succes);
            Assert.EndsWith($"({reason})", Assert.Single(result.Results).Label);
        }
    }
}
