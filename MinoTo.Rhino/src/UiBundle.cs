/*
 * Copies a UI folder into a cache subfolder named by a hash of its contents, so identical content
 * reuses one copy. Every file is read once, hashed, then written from memory into a staging folder
 * that is moved into place.
 */
using System;
using System.IO;
using System.Linq;

namespace MinoTo.Rhino;

static class UiBundle
{
    internal static (string Path, string Revision) Prepare(string source, string cache)
    {
        // Sorting by relative path with ordinal comparison makes the hash independent of the order
        // the files are listed in.
        var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories)
            .OrderBy(p => Path.GetRelativePath(source,p), StringComparer.Ordinal).ToArray();
        if (!File.Exists(Path.Combine(source,"index.html"))) throw new FileNotFoundException("Packaged UI is missing. Reinstall MinoTo.");
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var loaded = files.Select(file => (Path.GetRelativePath(source,file), File.ReadAllBytes(file))).ToArray();
        foreach (var item in loaded)
        {
            // Switching backslashes to '/' gives the same path bytes on Windows and Unix, and the
            // NUL byte separates the path from the content hash that follows.
            hash.AppendData(System.Text.Encoding.UTF8.GetBytes(item.Item1.Replace('\\','/')+"\0"));
            hash.AppendData(System.Security.Cryptography.SHA256.HashData(item.Item2));
        }
        var key = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        Directory.CreateDirectory(cache);
        var output = Path.Combine(cache,key);
        if (!Directory.Exists(output))
        {
            // A unique staging name keeps concurrent callers from writing into the same folder.
            var staging = Path.Combine(cache,".staging-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging);
            try
            {
                foreach (var item in loaded){ var target=Path.Combine(staging,item.Item1); Directory.CreateDirectory(Path.GetDirectoryName(target)!); File.WriteAllBytes(target,item.Item2); }
                // If another caller moved its copy in first, the IOException is ignored because
                // output now exists, and the finally deletes this caller's leftover staging
                // folder.
                try { Directory.Move(staging,output); } catch(IOException) when(Directory.Exists(output)){ }
            }
            finally { if (Directory.Exists(staging)) Directory.Delete(staging,true); }
        }
        return (cache,key);
    }
}
