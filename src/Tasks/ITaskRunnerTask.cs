/*
 * Contract for task kinds: each runs a RunnerTask against the shared environment and returns a
 * string-typed result.
 */
using QuaraNo.Common.TaskRunner.Common;

namespace QuaraNo.Common.TaskRunner.Tasks;

public interface ITaskRunnerTask {
    public TaskResultModel<string> Execute(RunnerTask task, TaskRunnerEnvironment environment);

}
