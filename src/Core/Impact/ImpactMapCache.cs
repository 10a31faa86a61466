/*
 * Saves an impact map as JSON together with a hash of the sources it came from. It loads the map
 * back only when the caller's current hash matches.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TestBench.Core.Impact;

/// Keeps the impact map under obj/, keyed by a hash of the sources it was built from.
public static class ImpactMapCache
{
    public static string DefaultPath(string project) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(project))!, "obj", "testbench-impact.json");

    /// One hash over every path and its content.
    public static string HashFiles(IEnumerable<string> files)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var file in files)
        {
            // Each file's bytes are preceded by its path and a NUL byte, so renaming or reordering
            // files changes the hash; callers must pass files in a fixed order for the hash to
            // repeat.
            hash.AppendData(Encoding.UTF8.GetBytes(file + "\0"));
            hash.AppendData(File.ReadAllBytes(file));
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    public static ImpactMap? TryLoad(string path, string hash, out string? reason)
    {
        reason = null;
        if (!File.Exists(path))
        {
            reason = "No impact map has been built yet; untested_code builds one.";
            return null;
        }
        try
        {
            var cached = JsonSerializer.Deserialize<CachedMap>(File.ReadAllText(path));
            // A file whose map deserializes to null is treated the same as one built from other
            // sources.
            if (cached?.Map is not null && cached.Hash == hash)
            {
                return cached.Map;
            }
            reason = "The impact map was built from other sources; untested_code rebuilds it.";
        }
        catch (JsonException)
        {
            // Only malformed JSON is caught here; other exceptions, such as I/O failures,
            // propagate to the caller.
            reason = "The impact map could not be read; untested_code rebuilds it.";
        }
        return null;
    }

    public static void Save(string path, ImpactMap map, string hash)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(new CachedMap(hash, map)));
    }

    private sealed record CachedMap(string Hash, ImpactMap Map);
}
