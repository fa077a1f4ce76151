/*
 * Lets YamlDotNet read and write EnvironmentVariables as a flat mapping of scalar keys to scalar
 * values. Reading adds the pairs in document order, which ConfigurationTests relies on when it
 * expects ZED before ALPHA. Values are stored as written, so a template such as ${ZED} is not
 * expanded here.
 */
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using System;

namespace QuaraNo.Common.TaskRunner.Common.Yaml;

/// <summary>
/// Reads and writes EnvironmentVariables as a YAML mapping of name to value, keeping the order of
/// the YAML.
/// </summary>
public class EnvironmentVariablesTypeConverter : IYamlTypeConverter {
    public bool Accepts(Type type) {
        return type == typeof(EnvironmentVariables);
    }

    public object ReadYaml(IParser parser, Type type, ObjectDeserializer rootDeserializer) {
        var variables = new EnvironmentVariables();
        parser.Consume<MappingStart>();
        // Pairs are read until the mapping ends; a nested mapping or sequence as a value makes
        // Consume<Scalar> throw.
        while (!parser.TryConsume<MappingEnd>(out _)) {
            var key = parser.Consume<Scalar>().Value;
            variables.Add(key, parser.Consume<Scalar>().Value);
        }
        return variables;
    }

    public void WriteYaml(IEmitter emitter, object value, Type type, ObjectSerializer serializer) {
        emitter.Emit(new MappingStart());
        foreach (var item in (EnvironmentVariables)value) {
            emitter.Emit(new Scalar(item.Key));
            emitter.Emit(new Scalar(item.Value));
        }
        emitter.Emit(new MappingEnd());
    }
}
