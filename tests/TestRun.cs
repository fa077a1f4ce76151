using System;
using Microsoft.Extensions.Logging.Abstractions;
using QuaraNo.Common.TaskRunner;
using QuaraNo.Common.TaskRunner.Common;
using Xunit;

// Tests swap Console.Error and share the hosts, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaraNo.Common.TaskRunner.Tests
{
    /// <summary>
    /// Runs YAML the way a user does: FromYaml, then TaskRunnerService on the process environment.
    /// </summary>
    public static class TestRun
    {
        /// <summary>
        /// The folder of keys, certificates and configs made by tests/run.sh.
        /// </summary>
        public static string Dir => Environment.GetEnvironmentVariable("TASKRUNNER_TESTDIR");

        public static TaskResultModel<string> Run(string yaml, TaskRunnerEnvironment environment = null)
        {
            var config = new TaskRunnerConfigurationHelper().FromYaml(yaml);
            return new TaskRunnerService(config, NullLogger<TaskRunnerService>.Instance)
                .Run(environment ?? new TaskRunnerEnvironment().AddEnvironment());
        }

        /// <summary>
        /// The result of the run's only task.
        /// </summary>
        public static TaskResultModel<string> RunOne(string yaml)
        {
            return Assert.Single(Run(yaml).Results);
        }
    }
}
