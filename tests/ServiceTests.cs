/*
 * Exercises TaskRunnerService through TestRun: how environment variables are templated and scoped,
 * how fail settings stop a task list, and which log lines reach standard error in each TaskLogging
 * mode. The logging test swaps Console.Error for a StringWriter and restores it in finally. That
 * shared console is why the assembly disables parallel tests.
 */
using System;
using System.IO;
using QuaraNo.Common.TaskRunner.Common;
using Xunit;

namespace QuaraNo.Common.TaskRunner.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void Run_TemplatesVariablesInOrderAndHandsEachTaskItsEnvironment()
        {
            var result = TestRun.Run("""
                environment:
                  A: one
                  B: ${A}-two
                tasks:
                  - name: config
                    shell:
                      command: echo ${B}
                  - name: own
                    environment:
                      T: task
                    shell:
                      command: echo ${T}
                  - name: group
                    environment:
                      C: three
                    tasks:
                      - shell:
                          command: echo ${C} ${T}
                """);

            Assert.True(result.Succes);
            Assert.Equal("one-two\n", result.Results[0].Log);
            Assert.Equal("task\n", result.Results[1].Log);
            Assert.Equal("three ${T}\n", result.Results[2].Results[0].Log);
        }

        [Fact]
        public void Run_FailHandling()
        {
            // Ignore goes on, Break stops the list
            var result = TestRun.Run("""
                tasks:
                  - shell: { command: "false" }
                  - fail: Break
                    shell: { command: "false" }
                  - shell: { command: "true" }
                """);
            Assert.False(result.Succes);
            // Two results: the first failure lets the list go on, and the Break failure keeps the
            // last task from running.
            Assert.Equal(2, result.Results.Count);

            // Cancel in a group returns the failing result and stops the outer list too
            result = TestRun.Run("""
                tasks:
                  - tasks:
                      - shell: { command: "true" }
                      - fail: Cancel
                        shell: { command: "false" }
                      - shell: { command: "true" }
                  - shell: { command: "true" }
                """);
            Assert.False(result.Succes);
            var cancelled = Assert.Single(result.Results);
            // Only the failing inner result appears, labelled with its command; neither the group
            // nor the following task adds a result.
            Assert.Equal("false", cancelled.Label);

            // a task of no known kind fails
            var unknown = TestRun.RunOne("tasks: [ { name: nothing } ]");
            Assert.False(unknown.Succes);
            // The failed result carries this exact error text.
            Assert.Equal("Invalid taskrunner config", unknown.Error);
        }

        /// <summary>
        /// All writes the succeeding task's ok line too. OnErrorAll writes only the failing task's
        /// six lines. OnErrorLast5Lines keeps l2 to l6 without a final line end, and IgnoreAll
        /// writes nothing.
        /// </summary>
        [Theory]
        [InlineData(TaskLogging.All, "ok\nl1\nl2\nl3\nl4\nl5\nl6\n")]
        [InlineData(TaskLogging.OnErrorAll, "l1\nl2\nl3\nl4\nl5\nl6\n")]
        [InlineData(TaskLogging.OnErrorLast5Lines, "l2\nl3\nl4\nl5\nl6")]
        [InlineData(TaskLogging.IgnoreAll, "")]
        public void Run_WritesLogsToStandardErrorByLoggingMode(TaskLogging logging, string expected)
        {
            var error = new StringWriter();
            var original = Console.Error;
            Console.SetError(error);
            try
            {
                TestRun.Run("""
                    tasks:
                      - shell: { command: echo ok }
                      - shell:
                          command: sh
                          parameters: ["-c", "\"for i in 1 2 3 4 5 6; do echo l$i; done; exit 1\""]
                    """, new TaskRunnerEnvironment().AddEnvironment().SetLogging(logging));
            }
            finally
            {
                Console.SetError(original);
            }
            // The expected \n line ends are turned into Environment.NewLine before comparing,
            // matching what the console writer produced.
            Assert.Equal(expected.Replace("\n", Environment.NewLine), error.ToString());
        }
    }
}
