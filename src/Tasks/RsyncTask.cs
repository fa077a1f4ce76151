/*
 * Builds an rsync command line from Source, Destination and options and runs it as a local
 * process, returning the combined output as Log. Source and destination are templated through the
 * environment. An SSH key, if it resolves to an existing file, is passed via -e so remote
 * endpoints use it. Each output line is both echoed to the console and collected through
 * LogMessage.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using QuaraNo.Common.Extensions;
using QuaraNo.Common.IO;
using QuaraNo.Common.TaskRunner.Common;

namespace QuaraNo.Common.TaskRunner.Tasks
{
    public class RsyncTask : ITaskRunnerTask
    {
        /// <summary>
        /// Matches user@host:/path destinations, where the path part is optional but the colon is
        /// required. "deploy@host01:/srv/app" matches and "/srv/app" does not, so only the latter
        /// goes to the local directory check.
        /// </summary>
        public static Regex SshConnectionRx = new Regex(@"^(?<username>[a-zA-Z0-9_-]+)@(?<host>[a-zA-Z0-9.-]+):(?<path>/[a-zA-Z0-9/_.-]*)?$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public string Source { get; set; }
        public string Destination { get; set; }

        public string ExcludeList { get; set; }

        /// <summary>
        /// Delete defaults to true, adding --delete so files missing from the source are removed at
        /// the destination.
        /// </summary>
        public bool? Delete { get; set; } = true;

        public bool? Verbose { get; set; }

        public virtual string Certificate { get; set; }


        public virtual TaskResultModel<string> Execute(RunnerTask task, TaskRunnerEnvironment environment)
        {
            FileInfo certPath = null;
            var templated = environment?.ProcessTemplate(Certificate) ?? Certificate;
            // A null Certificate, or one that does not resolve to a file, leaves certPath null,
            // and no -e option is added.
            if (templated != null && PathHelpers.FileInfo(templated) is { } cert)
            {
                certPath = cert;
            }

            StringBuilder parameters = new StringBuilder()
                .Append("-azcu ")                       // Archive (-a), compress (-z) (-u) skip files that are newer on the receiver
                .Append("--partial ")                   // keep partially transferred files (resumes transfers that are interrupted)
                .Append("--links ")                     // preserve symlinks
                .Append("--safe-links ");               // ignore symlinks that point outside of the transmitted tree
            if (this.Delete == true) parameters.Append("--delete ");
            if (this.Verbose == true) parameters.Append("-vv ");
            var excludeList = environment?.ProcessTemplate(ExcludeList);
            if (excludeList != null) parameters.Append("--exclude-from=").AppendConsoleFileName(excludeList).Append(" ");
            if (certPath != null && certPath.Exists) parameters.Append("-e ").Append($"\"ssh -i {certPath.FullName.EscapedPosix()}\"").Append(" ");

            // With a null environment, source is null and the method throws ArgumentNullException
            // for Source before any process starts.
            var source = environment?.ProcessTemplate(environment.ProcessTemplate(Source));
            if (source != null)
            {
                // Options, then source, then destination are appended in that order, which is the
                // argument order rsync expects.
                parameters.AppendConsoleFileName(source).Append(" ");
            } else
            {
                throw new ArgumentNullException(nameof(Source));
            }
            

            var destination = environment?.ProcessTemplate(environment.ProcessTemplate(Destination));
            if (destination != null)
            {
                parameters.AppendConsoleFileName(destination);
            } else
            {
                throw new ArgumentNullException(nameof(Destination));
            }
            if (!SshConnectionRx.IsMatch(destination))
            {
                PathHelpers.DirectoryExists(destination);
            }

            var result = new TaskResultModel<string>();
            var exitCode = 0;
            var output = new StringBuilder();

            TaskRunnerProcess process = new TaskRunnerProcess()
            {
                Command = "rsync",
                Parameters = parameters.ToString(),
                Timeout = null
            };
            result.Succes = process.ExecuteCommand(out exitCode,
                null,
                (msg) =>
                {
                    LogMessage(output, msg);
                },
                (msg) =>
                {
                    LogMessage(output, msg);
                });

            result.Log = output.ToString();

            return result;
        }

        /// <summary>
        /// Virtual, so a subclass can change where lines go. A null output builder only skips
        /// collection; the console echo still happens.
        /// </summary>
        protected virtual void LogMessage(StringBuilder output, string line)
        {
            Console.WriteLine(line);
            output?.AppendLine(line);
        }
    }
}
