/*
 * Runs a single local command with templated parameters, working directory and environment
 * variables, and returns its combined stdout and stderr as Log. Parameters come from the list when
 * it yields text. Otherwise the command string itself is split into program and arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaraNo.Common.TaskRunner.Common;
using QuaraNo.Common.Extensions;

namespace QuaraNo.Common.TaskRunner.Tasks
{
    public class ShellTask : ITaskRunnerTask
    {
        public string Command { get; set; }

        public List<string> Parameters { get; set; }
        public string WorkingDirectory { get; set; }

        public int? Timeout { get; set; }

        public virtual TaskResultModel<string> Execute(RunnerTask task, TaskRunnerEnvironment environment)
        {
            if (environment == null) { throw new ArgumentNullException(nameof(environment)); }

            var result = new TaskResultModel<string>();

            var combined = new StringBuilder();


            if (string.IsNullOrEmpty(Command))
            {
                result.Succes = false;
                result.Error = "Command cannot be empty.";
                return result;
            }

            var parameters = Parameters;
            if (parameters != null && parameters.Any())
            {
                foreach (var item in parameters)
                {
                    // Each non-empty item gets a leading space, so ["-la", "/tmp"] becomes " -la
                    // /tmp", while an empty item adds nothing.
                    if (item.Length > 0)
                    {
                        combined.Append(" ");
                    }
                    combined.Append(environment?.ProcessTemplate(item) ?? item);
                }
            }

            var command = environment.ProcessTemplate(this.Command).Trim();

            // Command is split at its first space only when no parameters were produced: "ls -la
            // /tmp" runs "ls" with "-la /tmp". The Trim above keeps a leading space from making
            // the index 0, which would skip the split.
            if (combined.Length == 0)
            {
                var firstSpaceInd = command?.IndexOf(" ");
                if (firstSpaceInd.HasValue && firstSpaceInd > 0)
                {
                    combined.Append(command.Substring(firstSpaceInd.Value + 1));
                    command = command.Substring(0, firstSpaceInd.Value);
                }
            }

            var exitCode = 0;
            var output = new StringBuilder();
            TaskRunnerProcess process = new TaskRunnerProcess()
            {
                Command = command,
                Parameters = combined.ToString(),
                Workdirectory = environment.ProcessTemplate(this.WorkingDirectory ?? environment.WorkingDirectory),
                Environment = environment?.ToDictionary(),
                Timeout = this.Timeout ?? 0
            };

            result.Succes = process.ExecuteCommand(out exitCode,
                null,
                msg =>
                {
                    output.AppendLine(msg);
                },
                msg =>
                {
                    output.AppendLine(msg);
                });
            // Label shows the Command as configured, before templating or splitting.
            result.Label = this.Command;
            result.Log = output.ToString();
            return result;
        }
    }
}
