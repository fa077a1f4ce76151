/*
 * Runs shell tasks to check output, labels, the working directory and three failure cases.
 */
using Xunit;

namespace QuaraNo.Common.TaskRunner.Tests
{
    public class ShellTests
    {
        [Fact]
        public void Shell_RunsCommandWithTemplatedParametersInWorkingDirectory()
        {
            var result = TestRun.Run("""
                environment:
                  WHO: world
                tasks:
                  - shell:
                      command: echo
                      parameters: ["hello", "${WHO}"]
                  - shell:
                      command: pwd
                      workingDirectory: /tmp
                      timeout: 10000
                """);

            Assert.True(result.Succes);
            Assert.Equal("hello world\n", result.Results[0].Log);
            Assert.Equal("echo", result.Results[0].Label);
            Assert.Equal("/tmp\n", result.Results[1].Log);
        }

        [Fact]
        public void Shell_Failures()
        {
            // A command string may carry its own arguments without a parameters list; a non-zero
            // exit code fails the task.
            var exit = TestRun.RunOne("tasks: [ { shell: { command: sh -c \"exit 3\" } } ]");
            Assert.False(exit.Succes);

            var timeout = TestRun.RunOne("tasks: [ { shell: { command: sleep 10, timeout: 300 } } ]");
            Assert.False(timeout.Succes);
            // A timeout of 300 cuts the ten-second sleep short, and the log holds the kill notice.
            Assert.Contains("killed by TaskRunner due to timeout", timeout.Log);

            var empty = TestRun.RunOne("tasks: [ { shell: { command: \"\" } } ]");
            Assert.False(empty.Succes);
            // An empty command gives a failed result with this fixed error rather than an
            // exception escaping the run.
            Assert.Equal("Command cannot be empty.", empty.Error);
        }
    }
}
