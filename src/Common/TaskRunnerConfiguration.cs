/*
 * Root configuration: mail settings, global environment variables, a reporting mode that defaults
 * to False, and the top-level task list.
 */
using System;
using System.Collections.Generic;
using QuaraNo.Common.TaskRunner.Common.Yaml;

namespace QuaraNo.Common.TaskRunner.Common;

public class TaskRunnerConfiguration {
    public EmailConfig Email { get; set; }
    public EnvironmentVariables Environment { get; set; }
    public Reporting? Reporting { get; set; } = TaskRunner.Common.Reporting.False;
    public List<RunnerTask> Tasks { get; set; }


}

public enum Reporting {
    False = 0,
    /// <summary>
    /// No and Yes share values with False and True, so either word yields the same enum value.
    /// </summary>
    No = False,
    True = 1,
    Yes = True,
    Recursive = 2
}
