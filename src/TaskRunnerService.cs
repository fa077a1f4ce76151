/*
 * Runs a tree of configured tasks and builds a result tree that mirrors it. Configuration-level
 * variables are first merged into the caller's environment, and then the task list is walked in
 * order. Each task gets a cloned environment extended with its own variables and logging, and is
 * dispatched to the first task kind it defines or, for a group, back into the list runner. One
 * CancellationTokenSource is shared by the whole run, so a task with Cancel handling stops every
 * enclosing level. Each task's Fail setting decides whether its failure is ignored or stops its
 * siblings.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuaraNo.Common.Extensions;
using QuaraNo.Common.TaskRunner.Common;

namespace QuaraNo.Common.TaskRunner
{
    public class TaskRunnerService
    {
        public readonly TaskRunnerConfiguration TaskRunnerConfiguration;
        public readonly ILogger Logger;

        public TaskRunnerService(TaskRunnerConfiguration config, ILogger<TaskRunnerService> logger)
        {
            this.TaskRunnerConfiguration = config;
            this.Logger = logger;
        }

        public virtual void LogTaskResult(RunnerTask task)
        {
        }

        public virtual TaskResultModel<string> Run(TaskRunnerEnvironment environment)
        {
            return this.Run(environment, this.TaskRunnerConfiguration);
        }

        public virtual TaskResultModel<string> Run(TaskRunnerEnvironment environment, TaskRunnerConfiguration taskRunnerConfiguration)
        {
            // A fresh source per run; it is passed down unchanged, so every nested group and task
            // sees the same token.
            var cancellationTokenSource = new CancellationTokenSource();
            return this.Run(environment, taskRunnerConfiguration, cancellationTokenSource);
        }

        /// <param name="cancellationTokenSource">This Cancellatioken is the same for all tasks, and is used for fail => CancelAll</param>
        public virtual TaskResultModel<string> Run(TaskRunnerEnvironment environment, TaskRunnerConfiguration taskRunnerConfiguration, CancellationTokenSource cancellationTokenSource)
        {
            if (taskRunnerConfiguration.Environment is {} envConfig && envConfig.Any())
            {
                foreach (var e in envConfig)
                {
                    // Each value is templated against the environment as it stands and added
                    // before the next entry, so a later entry can use an earlier one: A = "x" then
                    // B = "${A}/y" gives B = "x/y". Existing keys are replaced.
                    environment.Add(e.Key, environment.ProcessTemplate(e.Value));
                }
            }

            return this.Run(environment, taskRunnerConfiguration.Tasks, cancellationTokenSource);
        }


        /// <summary>
        /// Run Task
        /// </summary>
        /// <param name="environment">Runner Environment</param>
        /// <param name="tasks">Tasks to run</param>
        /// <returns>TaskResult like Success or Error</returns>
        public virtual TaskResultModel<string> Run(TaskRunnerEnvironment environment, List<RunnerTask> tasks, CancellationTokenSource cancellationTokenSource)
        {
            var stop = false;
            var result = new TaskResultModel<string>()
            {
                Label = $"Task run {DateTime.Now:s}",
                Reporting = environment.Reporting ?? Reporting.Recursive,
                Succes = false // will set true when no tasks are run 
            };
            TaskResultModel<string> childResult;
            foreach (var task in tasks)
            {
                childResult = this.Run(environment, task, cancellationTokenSource);

                // The task name fills in the label only when the runner left it null.
                childResult.Label ??= task.Name;
                result.Results ??= [];
                result.Results.Add(childResult);

                // Log
                if (!string.IsNullOrEmpty(childResult.Log))
                {
                    // With no logging mode set, nothing is written. All writes every non-empty
                    // log, and the two OnError modes write only the logs of failed tasks; output
                    // goes to standard error.
                    switch (environment.Logging ?? TaskLogging.IgnoreAll)
                    {
                        case TaskLogging.All:
                            Console.Error.Write(childResult.Log);
                            break;
                        case TaskLogging.OnErrorAll:
                            if (!childResult.Succes && !string.IsNullOrEmpty(childResult.Log))
                            {
                                Console.Error.Write(childResult.Log);
                            }
                            break;
                        case TaskLogging.OnErrorLast5Lines:
                            if (!childResult.Succes && !string.IsNullOrEmpty(childResult.Log))
                            {
                                Console.Error.Write(string.Join(System.Environment.NewLine, childResult.Log.SplitInLines().TakeLast(5)));
                            }
                            break;
                    }
                }

                // check the results  
                if (!childResult.Succes)
                {
                    // processing task failure
                    switch (task.Fail ?? RunFailedHandling.Ignore)
                    {
                        case RunFailedHandling.Ignore:
                            // just ignore it 
                            break;
                        case RunFailedHandling.Break:
                            // do not processes other tasks after that 
                            stop = true;
                            break;
                        case RunFailedHandling.Cancel:
                            // do not processes other tasks after that and cancel current tasks
                            cancellationTokenSource.Cancel();
                            // The failing child's result is returned in place of this group's
                            // result, so results already collected for earlier siblings are not
                            // returned from this level.
                            return childResult;
                    }
                }

                if (stop)
                {
                    break;
                }

                // Cancellation requested deeper in the tree also ends this list after the current
                // task, for instance by a nested group whose child had Cancel handling and which
                // returned here as a failure with Ignore handling.
                if(cancellationTokenSource.IsCancellationRequested)
                {
                    break;
                }
            }

            // An empty task list leaves Results null and counts as success. Otherwise a single
            // failed child fails the group, including failures whose handling was Ignore.
            result.Succes = result.Results?.All(r => r.Succes) ?? true;
            return result;
        }

        public virtual TaskResultModel<string> Run(TaskRunnerEnvironment environment, RunnerTask task, CancellationTokenSource cancellationTokenSource)
        {
            TaskResultModel<string>? result = null;
            var token = cancellationTokenSource.Token;

            // process task specific environment here 
            var taskEnvironment = environment.Clone();
            // Reporting comes from the configuration the service was constructed with, not from
            // the configuration passed to Run or from the caller's environment.
            taskEnvironment.Reporting = this.TaskRunnerConfiguration.Reporting;
            taskEnvironment.CancellationToken = token;
            if (task.Environment != null)
            {
                // Task variables overwrite inherited ones of the same name in the clone only;
                // siblings keep the caller's values.
                taskEnvironment.Add(task.Environment);
            }
            if (task.Logging is {} logging)
            {
                taskEnvironment.Logging = logging;
            }

            // choose task runner
            if (task.Rsync is { } rsync)
            {
                // Kinds are tried in this order and the first non-null one wins, so a task
                // defining both Shell and Tasks runs only the shell command.
                result = rsync.Execute(task, taskEnvironment);
            }
            else if (task.Certificates is { } certificates)
            {
                result = certificates.Execute(task, taskEnvironment);
            }
            else if (task.Ssh is {} ssh)
            {
                result = ssh.Execute(task, taskEnvironment);
            }
            else if (task.Shell is { } shell)
            {
                result = shell.Execute(task, taskEnvironment);
            }
            else if(task.Freespace is {} freespace)
            {
                result = freespace.Execute(task, taskEnvironment);
            }
            else if (task.Dehydrated is { } dehydrated)
            {
                result = dehydrated.Execute(task, taskEnvironment);
            }
            else if (task.Tasks is { } recursiveTasks)
            {
                // group tasks 
                result = this.Run(taskEnvironment, recursiveTasks, cancellationTokenSource);
            }
            else
            {
                // A task defining no known kind yields a failed result instead of throwing, so the
                // list's Fail handling applies to it.
                result = new TaskResultModel<string>();
                result.Succes = false;
                result.Error = "Invalid taskrunner config";
            }

            // Reporting Add 
            var reporting = result.Reporting ?? task.Reporting ?? environment.Reporting.GetValueOrDefault();
            // Precedence: a reporting value set by the runner wins, then the task's own value,
            // then the caller's environment rather than the clone. If all of them are null, the
            // enum's default value is used.
            result.Reporting = reporting;

            return result;
        }
    }
}
