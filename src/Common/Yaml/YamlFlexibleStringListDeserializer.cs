/*
 * YamlDotNet node deserializer that fills List<string> targets from either a single scalar or a
 * sequence of scalars, so a configuration may give one value or a list. For every other target
 * type it returns false and leaves the parser untouched, so the next registered deserializer
 * handles the node.
 */
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using System;
using System.Collections.Generic;

namespace QuaraNo.Common.TaskRunner.Common.Yaml;

public class YamlFlexibleStringListDeserializer : INodeDeserializer {
    public bool Deserialize(
        IParser parser,
        Type expectedType,
        Func<IParser, Type, object> nestedObjectDeserializer,
        out object value,
        ObjectDeserializer rootDeserializer) {

        if (expectedType != typeof(List<string>)) {
            value = null;
            return false;
        }
        value = new List<string>();
        var list = (List<string>)value;

        // Example: "To: a" yields a list with one item, while "To: [a, b]" yields two.
        if (parser.Current is Scalar scalar) {
            list.Add(scalar.Value);
            // The parser is moved past the node it read, as a true return requires.
            parser.MoveNext();
        } else if (parser.Current is SequenceStart) {
            parser.MoveNext();
            while (!(parser.Current is SequenceEnd)) {
                if (parser.Current is Scalar s) {
                    list.Add(s.Value);
                }
                parser.MoveNext();
            }
            // Consumes SequenceEnd so the parser is left on the node that follows the list.
            parser.MoveNext();
        }
        return true;
    }
}
