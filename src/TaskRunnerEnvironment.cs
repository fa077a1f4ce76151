/*
 * Holds the state a task runs with: working directory, logging mode, reporting mode, cancellation
 * token and a string-to-string variable map. It also substitutes ${name} placeholders from that
 * map. Setters return the same instance so calls can be chained, and the map is created lazily on
 * the first Add. Clone gives each task its own copy of the map, so task-level additions do not
 * reach the caller. ToDictionary hands out a separate copy for outside use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using QuaraNo.Common.TaskRunner.Common;

namespace QuaraNo.Common.TaskRunner
{
    public class TaskRunnerEnvironment
    {
        /// <summary>
        /// Non-greedy, so "${A}${B}" gives two matches rather than one spanning both; Singleline
        /// lets a name contain line breaks.
        /// </summary>
        private static Regex _regexReplace = new Regex(@"\$\{(.*?)\}", RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Overruled Reporting
        /// Standard is Reporting.Recursive
        /// </summary>
        public Reporting? Reporting { get; set; } = TaskRunner.Common.Reporting.Recursive;
        public virtual TaskLogging? Logging { get; set; }
        public virtual string WorkingDirectory { get; set; }
        public virtual Dictionary<string, string> Environment { get; set; }

        /// <summary>
        /// Used to cancel tasks 
        /// Readonly Do not save this one 
        /// </summary>
        public virtual CancellationToken? CancellationToken { get; set; }

        public virtual TaskRunnerEnvironment SetWorkDirectory(string workDirectory)
        {
            this.WorkingDirectory = workDirectory;
            return this;
        }

        public virtual TaskRunnerEnvironment SetLogging(TaskLogging? logging)
        {
            this.Logging = logging;
            return this;
        }

        public virtual TaskRunnerEnvironment Add(string key, string value)
        {
            if (String.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException(nameof(key));
            }
            // Removing first makes Add an overwrite: a second Add of the same key replaces the
            // value instead of throwing as Dictionary.Add would.
            Environment ??= new Dictionary<string, string>();
            Environment.Remove(key);
            Environment.Add(key, value);
            return this;
        }

        public virtual TaskRunnerEnvironment Add(Dictionary<string, string> env)
        {
            if (env == null)
            {
                return this;
            }

            // Entries go through the single-key Add, so they overwrite existing values and an
            // empty key throws.
            foreach (var item in env)
            {
                this.Add(item.Key, item.Value);
            }
            return this;
        }

        public virtual TaskRunnerEnvironment Add(Hashtable envVars)
        {
            if (envVars == null)
            {
                return this;
            }
            foreach (string key in envVars.Keys)
            {
                // A value that is not a string is stored as null; a key that is not a string makes
                // the foreach cast throw.
                this.Add(key, envVars[key] as string);
            }
            return this;
        }

        public virtual TaskRunnerEnvironment AddEnvironment()
        {
            // If the returned dictionary is not a Hashtable, the cast gives null and nothing is
            // added.
            this.Add(System.Environment.GetEnvironmentVariables() as Hashtable);
            return this;
        }

        public virtual string? Get(string key)
        {
            // Returns null both when the key is missing and when no variable has been added yet.
            return Environment?.GetValueOrDefault(key);
        }

        public virtual string? ProcessTemplate(string template)
        {
            return this.ProcessTemplate(template, this.Environment);
        }

        public virtual string? ProcessTemplate(string? template, Dictionary<string, string>? variables)
        {
            if (template == null || variables == null)
            {
                // With no variables at all the template comes back unchanged, placeholders
                // included.
                return template;
            }

            return _regexReplace.Replace(template, match =>
            {
                string varName = match.Groups[1].Value;
                string? varValue = variables.GetValueOrDefault(varName);
                // Unknown names keep their placeholder: with HOME set to /root, "${HOME}/${X}"
                // becomes "/root/${X}".
                if (varValue == null)
                {
                    return match.Value;
                }
                return varValue;
            });
        }

        public virtual Dictionary<string, string>? ToDictionary()
        {
            var items = this.Environment;
            if(items == null)
            {
                return null;
            }
            // A copy, so callers can change the result without touching this environment.
            return new Dictionary<string, string>(items);
        }

        public virtual TaskRunnerEnvironment Clone()
        {
            // Reporting and CancellationToken are not copied, so the clone starts with
            // Reporting.Recursive and no token; TaskRunnerService.Run sets both on the clone.
            return new TaskRunnerEnvironment()
            {
                Logging = Logging,
                WorkingDirectory = WorkingDirectory,
                Environment = Environment == null ? null : new Dictionary<string, string>(Environment),
            };
        }
    }
}
