/*
 * Extension blocks add static members to double, Math, Convert, SHA256, string, Environment,
 * Random and Path, and instance members to strings, queues, dictionaries, sequences and the folder
 * dialog, so calls such as Math.Clamp or queue.TryDequeue bind to these bodies. Each body rebuilds
 * the member from APIs the older framework does have. The blocks share no state apart from the
 * single Random instance behind Random.Shared.
 */
using System.Security.Cryptography;
using System.Text;

// The code is written against newer .NET; these bridge the members that net48 lacks, in the global
// namespace so that all three parts see them, leaving the callers as written.
public static class Net48Compat
{
    extension(double)
    {
        // NaN and both infinities give false, and every other value gives true, including
        // double.MaxValue.
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(Math)
    {
        // The lower bound is tested first, so if min exceeds max the result is min: Clamp(3, 5, 2)
        // gives 5.
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        // NaN fails both comparisons and so comes back unchanged.
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    }

    extension(Convert)
    {
        public static string ToHexString(byte[] bytes)
        {
            // Each byte becomes exactly two uppercase hex digits, so the capacity is exact: {0x0A,
            // 0xFF} gives "0AFF", and an empty array gives an empty string.
            var text = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes) { text.Append(b.ToString("X2")); }
            return text.ToString();
        }
    }

    extension(SHA256)
    {
        // A new hasher is created for each call and disposed on return, so concurrent callers
        // share no hasher state.
        public static byte[] HashData(byte[] source) { using var sha = SHA256.Create(); return sha.ComputeHash(source); }
    }

    extension(string)
    {
        // The char becomes a one-character string and the call goes to the string-separator
        // overload; the generic form does the same and formats each value with its ToString.
        public static string Join(char separator, IEnumerable<string> values) => string.Join(separator.ToString(), values);
        public static string Join<T>(char separator, IEnumerable<T> values) => string.Join(separator.ToString(), values);
    }

    extension(string text)
    {
        // IndexOf(char) searches ordinally, and an empty string gives false.
        public bool Contains(char value) => text.IndexOf(value) >= 0;
    }

    extension<T>(Queue<T> queue)
    {
        // An empty queue leaves result at its default and returns false rather than throwing as
        // Dequeue would.
        public bool TryDequeue(out T result)
        {
            if (queue.Count == 0) { result = default!; return false; }
            result = queue.Dequeue();
            return true;
        }
    }

    extension<TKey, TValue>(Dictionary<TKey, TValue> dictionary)
    {
        // A missing key gives default(TValue), for example 0 for int values, so an absent key and
        // a stored default look alike.
        public TValue? GetValueOrDefault(TKey key) => dictionary.TryGetValue(key, out var value) ? value : default;
        public TValue GetValueOrDefault(TKey key, TValue defaultValue) => dictionary.TryGetValue(key, out var value) ? value : defaultValue;
        // The lookup runs first so that value is filled before removal; a missing key returns
        // false with value left at its default.
        public bool Remove(TKey key, out TValue value) => dictionary.TryGetValue(key, out value!) && dictionary.Remove(key);
    }

    extension<T>(IEnumerable<T> source)
    {
        // The filter is lazy and fills the set as items are enumerated, so the first item with
        // each key is kept, in source order.
        public IEnumerable<T> DistinctBy<TKey>(Func<T, TKey> key)
        {
            var seen = new HashSet<TKey>();
            return source.Where(item => seen.Add(key(item)));
        }
        // Sorts with the default comparer of T, like OrderBy with an identity key, and equal items
        // keep their order.
        public IOrderedEnumerable<T> Order() => source.OrderBy(item => item);
    }

    extension(Environment)
    {
        // The Stopwatch timestamp is converted to milliseconds: a frequency of 10,000,000 and a
        // timestamp of 25,000,000 give 2500. Only differences between readings carry meaning.
        public static long TickCount64 => (long)(System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency * 1000);
    }

    extension(Random)
    {
        // Every access returns the same instance, which is created once with the class's static
        // fields.
        public static Random Shared => SharedRandom;
    }
    static readonly Random SharedRandom = new();

    extension(Path)
    {
        // With '/' as the separator, only a leading slash counts. Otherwise a drive letter
        // followed by either slash ("C:\x" or "C:/x") qualifies, as does a UNC prefix, while "C:x"
        // and "\x" do not.
        public static bool IsPathFullyQualified(string path) =>
            Path.DirectorySeparatorChar == '/' ? path.StartsWith("/", StringComparison.Ordinal)
            : path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/') || path.StartsWith(@"\\", StringComparison.Ordinal);
        // basePath has no effect when path is already rooted, because Path.Combine then returns
        // path alone.
        public static string GetFullPath(string path, string basePath) => Path.GetFullPath(Path.Combine(basePath, path));
        public static string GetRelativePath(string relativeTo, string path)
        {
            // The trailing separator makes the base a directory URI; without it, MakeRelativeUri
            // would treat the last segment as a file and leave it out of the base.
            var from = new Uri(Path.GetFullPath(relativeTo).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            // Uri escapes spaces and similar characters, so the result is unescaped: base C:\a and
            // path C:\a\b c\d.txt give "b c/d.txt" before the slashes are replaced.
            var relative = Uri.UnescapeDataString(from.MakeRelativeUri(new Uri(Path.GetFullPath(path))).ToString());
            return relative.Replace('/', Path.DirectorySeparatorChar);
        }
    }

    extension(System.Windows.Forms.FolderBrowserDialog dialog)
    {
        // Reads always give false and writes are ignored, so setting this on a dialog changes
        // nothing.
        public bool UseDescriptionForTitle { get => false; set { } }
    }
}
