/*
 * Validates extension filters and user-chosen paths. Extensions parses a filter into distinct
 * lowercase extensions, which DialogFilter and ValidateExtension both build on. Resolve turns a
 * path into a full local path, resolving relative paths against the saved definition's folder.
 */
using System.Text.RegularExpressions;

namespace MinoTo.Core;

public static partial class LocalPaths
{
    /// <summary>
    /// Accepts an optional star, a dot and 1–12 ASCII letters or digits, so *.png and .tar match
    /// but .tar.gz does not.
    /// </summary>
    private static Regex ExtensionPattern() => new(@"^\*?\.[a-zA-Z0-9]{1,12}$");

    public static string[] Extensions(string filter)
    {
        if (string.IsNullOrWhiteSpace(filter)) { return []; }
        var patterns = filter.Split([';', ',']).Select(e => e.Trim()).Where(e => e.Length > 0).ToArray();
        if (patterns.Length > 32 || patterns.Length == 0 || patterns.Any(e => !ExtensionPattern().IsMatch(e)))
        { throw new InvalidDataException("Use extensions such as .png;.jpg or *.txt, separated by semicolons."); }
        // For example, "*.PNG; .png,.jpg" becomes [".png", ".jpg"].
        return patterns.Select(e => e.TrimStart('*').ToLowerInvariant()).Distinct().ToArray();
    }
    public static string DialogFilter(string filter)
    {
        var extensions = Extensions(filter);
        if (extensions.Length == 0) { return "All files (*.*)|*.*"; }
        var pattern = string.Join(';', extensions.Select(e => "*" + e));
        // For .png and .jpg, this gives "Supported files (*.png;*.jpg)|*.png;*.jpg".
        return $"Supported files ({pattern})|{pattern}";
    }
    public static string Resolve(string path, string definition)
    {
        if (string.IsNullOrWhiteSpace(path)) { return ""; }
        // Slashes are normalized first, so both //server and \\server are rejected as network
        // shares.
        if (path.Length > 32_767 || path.Contains('\0') || path.Replace('/', '\\').StartsWith(@"\\", StringComparison.Ordinal) || path.Contains("://", StringComparison.Ordinal)) { throw new InvalidDataException("Choose a local filesystem path, not a URL or network share."); }
        // Paths such as \dir or C:dir are rooted but depend on the current drive or directory, so
        // they are refused.
        if (Path.IsPathRooted(path) && !Path.IsPathFullyQualified(path)) { throw new InvalidDataException("Use a full local path or a path relative to the saved definition."); }
        if (Path.IsPathFullyQualified(path)) { return Path.GetFullPath(path); }
        // A relative path is resolved only against the directory of a fully qualified definition
        // path.
        if (string.IsNullOrWhiteSpace(definition) || !Path.IsPathFullyQualified(definition)) { throw new InvalidDataException("Save the Grasshopper definition before using a relative path."); }
        return Path.GetFullPath(path, Path.GetDirectoryName(definition)!);
    }
    public static void ValidateExtension(string path, string filter)
    {
        var allowed = Extensions(filter);
        // An empty path or an empty filter skips the check, and a file without an extension fails
        // any non-empty filter.
        if (path.Length > 0 && allowed.Length > 0 && !allowed.Contains(Path.GetExtension(path).ToLowerInvariant())) { throw new InvalidDataException("The selected file does not match the extension filter."); }
    }
}
