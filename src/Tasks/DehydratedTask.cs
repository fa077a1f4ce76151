/*
 * Runs the dehydrated script with a config file, either as a local process or over SSH depending
 * on whether Host is set. ExecuteAsync picks the path. ExecuteLocal resolves the working
 * directory, executable and config against the environment templates and logs combined output.
 * ExecuteSSH sets up authentication, connects, runs the same command line remotely and keeps
 * stdout and stderr apart. Execute blocks on ExecuteAsync, so synchronous and asynchronous callers
 * reach the same logic.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using QuaraNo.Common.Convert;
using QuaraNo.Common.Extensions;
using QuaraNo.Common.IO;
using QuaraNo.Common.TaskRunner.Common;

namespace QuaraNo.Common.TaskRunner.Tasks
{
    public class DehydratedTask : ITaskRunnerTask
    {
        /// <summary>
        /// Host chooses the SSH path in ExecuteAsync. Port defaults to 22 when null. Path is the
        /// working directory, falling back to the environment's directory locally or "/" remotely.
        /// </summary>
        public virtual string Host { get; set; }
        public virtual int? Port { get; set; }
        public virtual string Path { get; set; }

        /// <summary>
        /// Dehydrated is the script path relative to the working directory, "./dehydrated" when
        /// null. ConfigFile falls back to "./config" when null or empty.
        /// </summary>
        public virtual string Dehydrated { get; set; }

        public virtual string ConfigFile { get; set; }

        public virtual string User { get; set; }

        public virtual string Password { get; set; }

        /// <summary>
        /// Certificate is a private key path that is templated and used only if it resolves to a
        /// file. Password, when non-empty, is used instead of the home-folder key login.
        /// </summary>
        public virtual string Certificate { get; set; }

        public virtual bool? Verbose { get; set; }

        public virtual TaskResultModel<string> Execute(RunnerTask task, TaskRunnerEnvironment environment)
        {
            return ExecuteAsync(task, environment).GetAwaiter().GetResult();
        }
        public virtual async Task<TaskResultModel<string>> ExecuteAsync(RunnerTask task, TaskRunnerEnvironment environment)
        {
            // Any non-null Host, even an empty string, takes the SSH path.
            if (this.Host != null)
            {
                return await ExecuteSSH(environment);
            }
            else
            {
                // Execute local
                return ExecuteLocal(environment);
            }
        }

        public virtual TaskResultModel<string> ExecuteLocal(TaskRunnerEnvironment environment)
        {
            var result = new TaskResultModel<string>();

            var outputLog = new StringBuilder();

            int exitCode = 0;

            var workingDirectory = environment.ProcessTemplate(this.Path ?? environment.WorkingDirectory);
            var exePath = environment.ProcessTemplate(PathHelpers.Normalize(workingDirectory, Dehydrated ?? "./dehydrated"));
            var configPath = PathHelpers.Normalize(workingDirectory, ConfigFile is { Length: > 0 } ? ConfigFile : "./config");
            
            StringBuilder parameters = new StringBuilder("-c -f ").AppendConsoleFileName(configPath);

            if (Verbose == true) outputLog.Append($"({workingDirectory}) {exePath} {parameters}");

            TaskRunnerProcess process = new TaskRunnerProcess()
            {
                Workdirectory = workingDirectory,
                Command = exePath,
                Parameters = parameters.ToString(),
                Environment = environment?.ToDictionary(),
                Timeout = 1000 * 60 * 60    // hour
            };

            // Standard output and error are appended to one log in arrival order. Succes is
            // whatever ExecuteCommand reports, and the exit code is not inspected separately.
            result.Succes = process.ExecuteCommand(out exitCode,
                null,
                msg =>
                {
                    outputLog.AppendLine(msg);
                },
                msg =>
                {
                    outputLog.AppendLine(msg);
                });
            result.Label = process.Workdirectory + "/dehydrated " + process.Parameters;
            result.Log = outputLog.ToString();
            return result;
        }
        public virtual async Task<TaskResultModel<string>> ExecuteSSH(TaskRunnerEnvironment environment)
        {
            var result = new TaskResultModel<string>();

            using var sshProcess = new SshTaskRunnerProcess(environment);

            sshProcess.SetUser(User);
            // The remote command timeout is fixed at 3600 here rather than taken from a property.
            sshProcess.SetCommandTimeout(3600);
            sshProcess.SetVerbose(this.Verbose ?? false);
            if (!string.IsNullOrEmpty(Certificate))
            {
                var certFilePath = PathHelpers.FileInfo(environment.ProcessTemplate(Certificate));
                if (certFilePath != null)
                {
                    sshProcess.AddPrivateKeyAuthentication(certFilePath);
                }
            }
            // Exactly one of these two branches runs: with no password the home-folder key is
            // tried, otherwise password authentication is added. A certificate from above is added
            // in either case.
            if (string.IsNullOrEmpty(Password))
            {
                sshProcess.AddHomeFolderPrivateKeyAuthentication();
            }
            if (Password?.Length > 0)
            {
                sshProcess.AddPasswordAuthentication(Password);
            }

            try
            {
                // Connection or command failures throw into the catch below, which reports the
                // exception message as Error with Succes false.
                await sshProcess.Connect(Host, Port ?? 22);

                var outputLog = new StringBuilder();
                var outputErrorLog = new StringBuilder();
                var exitCode = 0;

                // Remotely the default working directory is "/", not the environment's local
                // working directory.
                var workingDirectory = environment.ProcessTemplate(this.Path ?? "/");

                var exePath = environment.ProcessTemplate(PathHelpers.Normalize(workingDirectory, Dehydrated ?? "./dehydrated"));
                var configPath = PathHelpers.Normalize(workingDirectory, ConfigFile is { Length: > 0 } ? ConfigFile : "./config");

                // The working directory, exePath and config path are double-quoted, so a path with
                // spaces stays one word for the remote shell.
                exitCode = await sshProcess.RedirectCommand(environment, [$"cd \"{workingDirectory}\" && \"{exePath}\" -c -f \"{configPath}\""], msg => outputLog.AppendLine(msg), err => outputErrorLog.AppendLine(err));

                result.Data = outputLog.ToString();
                // Error stays null when nothing came on stderr. Success depends only on a zero
                // exit code, so stderr output alone does not fail the task.
                result.Error = outputErrorLog.Length > 0 ? outputErrorLog.ToString() : null;
                result.Succes = exitCode == 0;
            }
            catch (Exception err)
            {
                result.Succes = false;
                result.Error = err.Message;
            }
            finally
            {
                // Disconnect runs on every outcome, before the using declaration disposes the
                // process at method exit.
                sshProcess?.Disconnect();
            }

            return result;
        }
    }
}
