using System.IO;
using System.IO.Compression;
using Xunit;

namespace QuaraNo.Common.TaskRunner.Tests
{
    public class SshTests
    {
        [Fact]
        public void Ssh_RunsCommandsInOrderWithHomeFolderKey()
        {
            var result = TestRun.RunOne($$"""
                tasks:
                  - environment:
                      HOME: {{TestRun.Dir}}
                    ssh:
                      host: 127.0.0.1
                      port: 2222
                      user: root
                      command: [echo first, echo second]
                """);

            Assert.True(result.Succes, result.Error);
            // Command output lands in Data, not Log, in the order the commands are listed.
            Assert.Equal("first\nsecond\n", result.Data);
        }

        [Fact]
        public void Ssh_CertificateKeyStopAtFailureAndRedirect()
        {
            var output = Path.Combine(TestRun.Dir, "ssh-output.txt");
            var gzip = Path.Combine(TestRun.Dir, "ssh-output.gz");
            // HOME points to a missing folder in the first task, so only the certificate key can
            // authenticate it.
            var result = TestRun.Run($$"""
                tasks:
                  - environment: { HOME: /nonexistent }
                    ssh:
                      host: 127.0.0.1
                      port: 2222
                      user: root
                      certificate: ${TASKRUNNER_TESTDIR}/id_ed25519
                      command: [echo one, "false", echo never]
                  - ssh:
                      host: 127.0.0.1
                      port: 2222
                      user: root
                      certificate: ${TASKRUNNER_TESTDIR}/id_ed25519
                      command: [echo plain]
                      redirect: { output: {{output}} }
                  - ssh:
                      host: 127.0.0.1
                      port: 2222
                      user: root
                      certificate: ${TASKRUNNER_TESTDIR}/id_ed25519
                      command: [echo zipped]
                      redirect: { output: {{gzip}}, gzip: true }
                """);

            Assert.False(result.Results[0].Succes);
            // Only one's output is kept: false fails the task and echo never does not run.
            Assert.Equal("one\n", result.Results[0].Data);
            Assert.True(result.Results[1].Succes, result.Results[1].Error);
            // With redirect the output goes to the named file, and with gzip true that file
            // decompresses to the same text.
            Assert.Equal("plain\n", File.ReadAllText(output));
            Assert.True(result.Results[2].Succes, result.Results[2].Error);
            using var reader = new StreamReader(new GZipStream(File.OpenRead(gzip), CompressionMode.Decompress));
            Assert.Equal("zipped\n", reader.ReadToEnd());
        }
    }
}
