/*
 * Checks free disk space at a path on a remote host over SSH and compares it against an optional
 * threshold. Connection settings come from SshShellTaskBase. ExecuteAsync configures
 * authentication, connects to the templated and trimmed host, runs df in the target directory and
 * parses the second output line. Parse failures and non-zero exits both set Succes false with an
 * Error, while the raw df output is kept in Data whenever the command returns without an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using QuaraNo.Common.Convert;
using QuaraNo.Common.Extensions;
using QuaraNo.Common.IO;
using QuaraNo.Common.TaskRunner.Common;

namespace QuaraNo.Common.TaskRunner.Tasks
{
    public class DiskSpaceShellTask : SshShellTaskBase, ITaskRunnerTask
    {
        public virtual string Path { get; set; }

        /// <summary>
        /// Threshold is compared against the same raw number parsed from df. Null means any
        /// successfully parsed value passes.
        /// </summary>
        public virtual decimal? Threshold { get; set; }

        public virtual TaskResultModel<string> Execute(RunnerTask task, TaskRunnerEnvironment environment)
        {
            return this.ExecuteAsync(task, environment).GetAwaiter().GetResult();
        }

        public virtual async Task<TaskResultModel<string>> ExecuteAsync(RunnerTask task, TaskRunnerEnvironment environment)
        {
            if (environment == null) { throw new ArgumentNullException(nameof(environment)); }

            var result = new TaskResultModel<string>();

            using var sshProcess = new SshTaskRunnerProcess(environment);

            sshProcess.SetUser(this.User);
            // Without Timeout, the process keeps its own default command timeout.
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

            // Host is templated before use and trimmed, so stray whitespace from a template value
            // does not reach Connect.
            var host = (environment?.ProcessTemplate(Host) ?? this.Host)?.Trim();

            try
            {
                await sshProcess.Connect(host, this.Port ?? 22);
                var outputErrorLog = new StringBuilder();
                var outputLog = new StringBuilder();

                var path = environment?.ProcessTemplate(this.Path);

                // "&&": if cd fails, df does not run and the non-zero exit fails the task.
                var commands = new List<string>() { $"cd \"{path}\" &&  df -P ." };

                // df -P prints a header line and then a data line in a fixed POSIX layout. With
                // "." as the target, that data line is the filesystem holding the path.
                var exitCode = await sshProcess.RedirectCommand(environment, commands, msg => outputLog.AppendLine(msg), err => outputErrorLog.AppendLine(err));

                if (exitCode != 0)
                {
                    result.Error = outputErrorLog.ToString();
                    result.Succes = false;
                }
                else
                {
                    var parsed = false;
                    var output = outputLog.ToString();
                    // Output of two characters or fewer is treated as unparseable and falls
                    // through to the error below.
                    if (output?.Length > 2)
                    {
                        var lines = output.Split("\n");
                        if (lines != null)
                        {
                            // Skip(1) drops the df header, and the next line holds the figures for
                            // the filesystem containing the path.
                            var line = lines.Skip(1).Take(1).FirstOrDefault();
                            if (line != null)
                            {
                                var splitted = line.SplitAsArguments();
                                // At least four fields are required because index 3 is the
                                // Available column. For example, "/dev/sda1 1000 400 600 40% /"
                                // yields 600.
                                if (splitted != null && splitted.Count > 3)
                                {
                                    var value = ConvertValue.To<decimal>(splitted[3]);

                                    // The label divides twice by 1024 and rounds, so 52428800
                                    // gives 50, shown as "(50G)".
                                    result.Label = $"Free space on {host}:{path} is {value} bytes ({Math.Round(value / 1024 / 1024)}G)";
                                    result.Succes = this.Threshold.HasValue ? value >= this.Threshold.Value : true;
                                    parsed = true;
                                }
                            }
                        }
                    }

                    if (!parsed)
                    {
                        result.Error = "Unable to parse output.";
                        result.Succes = false;
                    }
                }

                result.Data = outputLog.ToString();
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
