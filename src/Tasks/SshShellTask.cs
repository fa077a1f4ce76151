/*
 * Runs a list of commands on a remote host over SSH. Their standard output is either collected
 * into Data or written to the file named by Redirect, optionally gzipped. ExecuteAsync validates
 * input, adds certificate, home-folder key or password authentication from the SshShellTaskBase
 * settings, connects, runs the commands and disconnects on every outcome. Standard error feeds
 * Error, and success depends only on the exit code.
 */
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using QuaraNo.Common.IO;
using QuaraNo.Common.TaskRunner.Common;
using QuaraNo.Common.Extensions;
using QuaraNo.Common.Convert;

namespace QuaraNo.Common.TaskRunner.Tasks
{
    /// <summary>
    /// Execute remote commands on SSH server
    /// </summary>
    public class SshShellTask : SshShellTaskBase, ITaskRunnerTask
    {
        /// <summary>
        /// Output names the target file and is used only when non-empty. Gzip set to true selects
        /// the compressed variant.
        /// </summary>
        public class RedirectOutput
        {
            public virtual string Output { get; set; }
            public virtual bool? Gzip { get; set; }
        }

        public virtual List<string> Command { get; set; }
        public virtual RedirectOutput Redirect { get; set; }
        public virtual TaskResultModel<string> Execute(RunnerTask task, TaskRunnerEnvironment environment)
        {
            return ExecuteAsync(task, environment).GetAwaiter().GetResult();

        }

        public virtual async Task<TaskResultModel<string>> ExecuteAsync(RunnerTask task, TaskRunnerEnvironment environment)
        {
            if (environment == null) { throw new ArgumentNullException(nameof(environment)); }

            // A null or empty Command list throws before any connection is attempted, rather than
            // returning a failed result.
            if (Command == null || !Command.Any())
            {
                throw new ArgumentNullException(nameof(Command));
            }
            var result = new TaskResultModel<string>();

            using var sshProcess = new SshTaskRunnerProcess(environment);

            sshProcess.SetUser(this.User);
            if (this.Timeout.HasValue) { sshProcess.SetCommandTimeout(this.Timeout.Value); }
            sshProcess.SetVerbose(this.Verbose ?? false);

            if (!string.IsNullOrEmpty(this.Certificate))
            {
                var certFilePath = PathHelpers.FileInfo(environment.ProcessTemplate(Certificate));
                if (certFilePath != null)
                {
                    sshProcess.AddPrivateKeyAuthentication(certFilePath);
                }
            }
            // With no password the home-folder key is added, otherwise the password. A resolved
            // certificate is added in both cases.
            if (string.IsNullOrEmpty(this.Password))
            {
                sshProcess.AddHomeFolderPrivateKeyAuthentication();
            }
            if (this.Password?.Length > 0)
            {
                sshProcess.AddPasswordAuthentication(this.Password);
            }

            try
            {
                await sshProcess.Connect(this.Host, this.Port ?? 22);

                // A new list is built from Command, so the configured list itself is not passed to
                // the process.
                var commands = new List<string>(Command);
                var outputErrorLog = new StringBuilder();
                var exitCode = 0;

                // When output goes to a file, Data stays null. Only the plain branch below fills
                // it.
                if (Redirect?.Output is { Length: > 0 })
                {
                    if (Redirect?.Gzip == true)
                    {
                        exitCode = await sshProcess.RedirectCommandWithGzipToFile(environment, Redirect.Output, commands, err => outputErrorLog.AppendLine(err));
                    }
                    else
                    {
                        exitCode = await sshProcess.RedirectCommandToFile(environment, Redirect.Output, commands, err => outputErrorLog.AppendLine(err));
                    }
                } else
                {
                    var outputLog = new StringBuilder();
                    exitCode = await sshProcess.RedirectCommand(environment, commands, msg => outputLog.AppendLine(msg), err => outputErrorLog.AppendLine(err));
                    result.Data = outputLog.ToString();
                }

                // Error is null when stderr was empty. A zero exit with stderr text still reports
                // Succes true with Error set.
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
                sshProcess?.Disconnect();
            }

            return result;
        }
    }
}
