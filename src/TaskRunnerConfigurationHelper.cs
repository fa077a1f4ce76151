/*
 * Turns YAML text or a YAML file into a TaskRunnerConfiguration and then links every nested task
 * to the task that contains it. The file overload reads the whole file and passes the text to the
 * string overload. That overload deserializes with camel-case names and the custom converters,
 * then walks the task tree so that each task's Parent is set before the configuration is returned.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuaraNo.Common.TaskRunner.Common;
using QuaraNo.Common.TaskRunner.Common.Yaml;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace QuaraNo.Common.TaskRunner
{
    public class TaskRunnerConfigurationHelper
    {
        public virtual TaskRunnerConfiguration FromYaml(FileInfo configFile)
        {
            return FromYaml(File.ReadAllText(configFile.FullName));
        }

        public virtual TaskRunnerConfiguration FromYaml(string yaml)
        {
            var deserializer = new DeserializerBuilder()
                .WithTypeConverter(new EnvironmentVariablesTypeConverter())
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .WithNodeDeserializer(new YamlFlexibleStringListDeserializer())
                .Build();

            // An empty document deserializes to null and stands for a configuration of no tasks.
            var config = deserializer.Deserialize<TaskRunnerConfiguration>(yaml) ?? new TaskRunnerConfiguration() { Tasks = [] };
            this.RecursiveSetParent(config.Tasks);
            return config;
        }

        protected virtual void RecursiveSetParent(List<RunnerTask> tasks)
        {
            // Top-level tasks get a null Parent.
            this.RecursiveSetParent(null, tasks);
        }

        protected virtual void RecursiveSetParent(RunnerTask parent, List<RunnerTask> tasks)
        {
            // A null or empty list ends the recursion, so leaf tasks need no check at the call
            // site.
            if (tasks == null || !tasks.Any())
            {
                return;
            }

            foreach (var task in tasks)
            {
                // Depth-first: each task's children get this task as Parent before its siblings
                // are visited.
                task.Parent = parent;
                RecursiveSetParent(task, task.Tasks);
            }
        }
    }
}
