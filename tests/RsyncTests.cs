/*
 * Sets up a source folder, a destination holding a stale file, and an exclude list. It runs the
 * rsync task on them and checks what the destination holds afterwards.
 */
using System.IO;
using Xunit;

namespace QuaraNo.Common.TaskRunner.Tests
{
    public class RsyncTests
    {
        [Fact]
        public void Rsync_CopiesWithDeleteAndExcludeList()
        {
            var source = Directory.CreateDirectory(Path.Combine(TestRun.Dir, "rsync-source")).FullName;
            var destination = Directory.CreateDirectory(Path.Combine(TestRun.Dir, "rsync-destination")).FullName;
            File.WriteAllText(Path.Combine(source, "copied.txt"), "copied");
            File.WriteAllText(Path.Combine(source, "skipped.txt"), "skipped");
            File.WriteAllText(Path.Combine(destination, "stale.txt"), "stale");
            // The exclude list names skipped.txt on its own line, so that file must not reach the
            // destination.
            File.WriteAllText(Path.Combine(TestRun.Dir, "rsync-exclude"), "skipped.txt\n");

            // The trailing slash on the source copies its contents straight into the destination
            // instead of into an rsync-source subfolder.
            var result = TestRun.RunOne("""
                tasks:
                  - rsync:
                      source: ${TASKRUNNER_TESTDIR}/rsync-source/
                      destination: ${TASKRUNNER_TESTDIR}/rsync-destination
                      excludeList: ${TASKRUNNER_TESTDIR}/rsync-exclude
                """);

            Assert.True(result.Succes, result.Log);
            Assert.Equal("copied", File.ReadAllText(Path.Combine(destination, "copied.txt")));
            Assert.False(File.Exists(Path.Combine(destination, "skipped.txt")));
            // stale.txt exists only in the destination, so its removal shows that files missing
            // from the source are deleted.
            Assert.False(File.Exists(Path.Combine(destination, "stale.txt")));
        }
    }
}
