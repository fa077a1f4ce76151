using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace QuaraNo.Common.Extensions;

/// <summary>
/// Text helpers for process output and command lines.
/// </summary>
public static class StringExtensions {

    private static readonly Regex _argumentRx = new Regex(@"(?:""[^""]*""|[^\s""])+", RegexOptions.Compiled);
    private static readonly Regex _posixSpecialRx = new Regex(@"[^A-Za-z0-9_./+:@%,=-]", RegexOptions.Compiled);

    /// <summary>
    /// The lines of a text, without their line ends; a last line end starts no further line.
    /// </summary>
    public static List<string> SplitInLines(this string text) {
        var lines = new List<string>();
        using var reader = new StringReader(text ?? string.Empty);
        for (var line = reader.ReadLine(); line != null; line = reader.ReadLine()) {
            lines.Add(line);
        }
        return lines;
    }

    /// <summary>
    /// Whitespace-separated fields; a double-quoted part stays in one field, without its quotes.
    /// </summary>
    public static List<string> SplitAsArguments(this string text) {
        return _argumentRx.Matches(text ?? string.Empty).Select(m => m.Value.Replace("\"", "")).ToList();
    }

    /// <summary>
    /// Appends the path double-quoted for a process argument line, inner quotes escaped.
    /// </summary>
    public static StringBuilder AppendConsoleFileName(this StringBuilder builder, string fileName) {
        return builder.Append('"').Append(fileName.Replace("\"", "\\\"")).Append('"');
    }

    /// <summary>
    /// Backslash-escapes every character that a POSIX shell would treat specially.
    /// </summary>
    public static string EscapedPosix(this string text) {
        return _posixSpecialRx.Replace(text, m => "\\" + m.Value);
    }
}
