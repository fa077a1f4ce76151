using System.IO;

namespace QuaraNo.Common.IO;

/// <summary>
/// Path helpers; Normalize works on the text alone, so it serves remote paths too.
/// </summary>
public static class PathHelpers {

    /// <summary>
    /// Null when the path is empty or names no existing file.
    /// </summary>
    public static FileInfo FileInfo(string path) {
        if (string.IsNullOrEmpty(path)) {
            return null;
        }
        var info = new FileInfo(path);
        return info.Exists ? info : null;
    }

    /// <summary>
    /// Joins a relative path onto the base (the current directory when null), resolves "." and
    /// ".." and uses "/" separators.
    /// </summary>
    public static string Normalize(string baseDirectory, string path) {
        return Path.GetFullPath(Path.Combine(baseDirectory ?? Directory.GetCurrentDirectory(), path)).Replace('\\', '/');
    }

    public static bool DirectoryExists(string path) {
        return Directory.Exists(path);
    }
}
