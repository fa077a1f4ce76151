/*
 * Parses one YAML text with FromYaml and checks the model it yields, without running any task.
 */
using QuaraNo.Common.TaskRunner.Common;
using Xunit;

namespace QuaraNo.Common.TaskRunner.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void FromYaml_ReadsKeysEnumsListsEnvironmentOrderAndParents()
        {
            var config = new TaskRunnerConfigurationHelper().FromYaml("""
                reporting: Recursive
                environment:
                  ZED: last
                  ALPHA: ${ZED}
                tasks:
                  - name: group
                    fail: Cancel
                    logging: OnErrorLast5Lines
                    tasks:
                      - name: scalar
                        shell:
                          command: echo
                          parameters: single
                          workingDirectory: /tmp
                      - name: sequence
                        shell:
                          command: echo
                          parameters: [one, two]
                """);

            Assert.Equal(Reporting.Recursive, config.Reporting);
            Assert.Equal(["ZED", "ALPHA"], config.Environment.Keys);
            Assert.Equal("${ZED}", config.Environment["ALPHA"]);
            var group = Assert.Single(config.Tasks);
            Assert.Equal(RunFailedHandling.Cancel, group.Fail);
            Assert.Equal(TaskLogging.OnErrorLast5Lines, group.Logging);
            // Top-level tasks have no Parent, while each nested task points to that same group
            // instance, checked by reference.
            Assert.Null(group.Parent);
            Assert.All(group.Tasks, task => Assert.Same(group, task.Parent));
            // A scalar parameters value becomes a one-element list, and a sequence becomes a list
            // in its order.
            Assert.Equal(["single"], group.Tasks[0].Shell.Parameters);
            Assert.Equal("/tmp", group.Tasks[0].Shell.WorkingDirectory);
            Assert.Equal(["one", "two"], group.Tasks[1].Shell.Parameters);
            // A task without a tasks key keeps Tasks null rather than an empty list.
            Assert.Null(group.Tasks[1].Tasks);
        }
    }
}
