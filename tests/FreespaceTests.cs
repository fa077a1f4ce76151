using Xunit;

namespace QuaraNo.Common.TaskRunner.Tests
{
    public class FreespaceTests
    {
        /// <summary>
        /// A threshold of 1 passes and one of 10^15 fails. The host is given with surrounding
        /// spaces, yet the label is expected to show it trimmed.
        /// </summary>
        [Theory]
        [InlineData(1, true)]
        [InlineData(1000000000000000, false)]
        public void Freespace_ComparesAvailableBlocksWithThreshold(long threshold, bool succes)
        {
            var result = TestRun.RunOne($$"""
                tasks:
                  - freespace:
                      host: " 127.0.0.1 "
                      port: 2222
                      user: root
                      certificate: ${TASKRUNNER_TESTDIR}/id_ed25519
                      path: ${TASKRUNNER_TESTDIR}
                      threshold: {{threshold}}
                """);

            Assert.Equal(succes, result.Succes);
            Assert.StartsWith($"Free space on 127.0.0.1:{TestRun.Dir} is ", result.Label);
        }

        /// <summary>
        /// A path that does not exist on the remote host makes the task fail.
        /// </summary>
        [Fact]
        public void Freespace_FailsForAMissingPath()
        {
            var result = TestRun.RunOne("""
                tasks:
                  - freespace: { host: 127.0.0.1, port: 2222, user: root, certificate: "${TASKRUNNER_TESTDIR}/id_ed25519", path: /nonexistent }
                """);

            Assert.False(result.Succes);
        }
    }
}
