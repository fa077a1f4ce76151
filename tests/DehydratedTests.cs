/*
 * Runs the dehydrated task once locally and once over SSH to port 2222. It then checks that a
 * certificate for acme.test was written under the acme folder for that kind.
 */
using System.IO;
using Xunit;

namespace QuaraNo.Common.TaskRunner.Tests
{
    public class DehydratedTests
    {
        /// <summary>
        /// The ssh text is spliced in before path, so the local case is the same task without host
        /// settings.
        /// </summary>
        [Theory]
        [InlineData("local", "")]
        [InlineData("ssh", "host: 127.0.0.1, port: 2222, user: root, certificate: \"${TASKRUNNER_TESTDIR}/id_ed25519\", ")]
        public void Dehydrated_GetsCertificateFromAcmeServer(string kind, string ssh)
        {
            var result = TestRun.RunOne($$"""
                tasks:
                  - dehydrated: { {{ssh}}path: "${TASKRUNNER_TESTDIR}/acme-{{kind}}", dehydrated: "../bin dir/dehydrated" }
                """);

            Assert.True(result.Succes, result.Log + result.Error);
            Assert.True(File.Exists(Path.Combine(TestRun.Dir, $"acme-{kind}", "certs", "acme.test", "cert.pem")));
        }
    }
}
