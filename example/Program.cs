/*
 * Reads one YAML configuration path from the command line, builds the configuration with
 * TaskRunnerConfigurationHelper and runs it through TaskRunnerService with a no-op logger. It then
 * prints the result tree depth first. The exit code is 2 for wrong usage, 0 when the root result
 * succeeded and 1 otherwise.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging.Abstractions;
using QuaraNo.Common.TaskRunner;
using QuaraNo.Common.TaskRunner.Common;

namespace QuaraNo.Common.TaskRunner.Example
{
    /// <summary>
    /// Loads the YAML file named on the command line, runs it and prints the result tree.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Example <config.yaml>");
                // Exit code 2 keeps a usage error apart from a run that failed, which returns 1.
                return 2;
            }

            var config = new TaskRunnerConfigurationHelper().FromYaml(new FileInfo(args[0]));
            var service = new TaskRunnerService(config, NullLogger<TaskRunnerService>.Instance);
            // The environment is set up with AddEnvironment exactly as TestRun does, so this
            // program and the tests run configurations alike.
            var result = service.Run(new TaskRunnerEnvironment().AddEnvironment());
            Print(result, "");
            return result.Succes ? 0 : 1;
        }

        private static void Print(TaskResultModel<string> result, string indent)
        {
            Console.WriteLine($"{indent}{result.Label}: {(result.Succes ? "succeeded" : "failed")}");
            // Only non-empty error, data and log texts are printed, in that order.
            foreach (var (name, text) in new[] { ("error", result.Error), ("data", result.Data), ("log", result.Log) })
            {
                if (!string.IsNullOrEmpty(text))
                {
                    // Trailing whitespace is cut and each inner line break gets the indent plus
                    // four spaces, so multi-line text stays under its label: at indent "  ", log
                    // "a\nb\n" prints "    log: a" then "      b".
                    Console.WriteLine($"{indent}  {name}: {text.TrimEnd().Replace("\n", "\n" + indent + "    ")}");
                }
            }
            // A null Results list counts as empty, which ends the recursion at leaves; each level
            // adds two spaces of indent.
            foreach (var child in result.Results ?? [])
            {
                Print(child, indent + "  ");
            }
        }
    }
}
