/*
 * Named string-to-string dictionary type for the configuration's global environment variables.
 */
using System.Collections.Generic;

namespace QuaraNo.Common.TaskRunner.Common.Yaml;

public class EnvironmentVariables : Dictionary<string, string> {
}
