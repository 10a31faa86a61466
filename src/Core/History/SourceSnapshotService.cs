/*
 * Reads stored file snapshots back out of the history database, where each manifest maps relative
 * paths to blob hashes and the blobs hold the bytes. Listing, reading and restoring all go through
 * FileHashes and ReadBytes. Diff compares two manifests by hash alone, without loading any
 * contents.
 */
using System.Text;

namespace TestBench.Core.History;

/// Reads archived source trees back: listing, reading and restoring files of one manifest.
public sealed class SourceSnapshotService(HistoryDatabase database)
{
    internal const string DiffersReason = "An existing file differs; left untouched. Pass overwrite to replace it.";

    /// <summary>
    /// Uses ordinal order, so uppercase names sort before lowercase.
    /// </summary>
    public IReadOnlyList<string> ListFiles(long manifestId) => FileHashes(manifestId).Keys.Order(StringComparer.Ordinal).ToList();

    public string? ReadFile(long manifestId, string path) =>
        ReadBytes(manifestId, path) is { } content ? Encoding.UTF8.GetString(content) : null;

    /// Missing paths and existing files that differ (without overwrite) are reported, not written.
    public IReadOnlyList<RestoredFile> RestoreFiles(long manifestId, IEnumerable<string> paths, string targetDirectory, bool overwrite)
    {
        var restored = new List<RestoredFile>();
        // Backslashes become forward slashes so that Windows-style paths match the stored ones;
        // the result has one entry per requested path, in request order.
        foreach (var path in paths.Select(path => path.Replace('\\', '/')))
        {
            var content = ReadBytes(manifestId, path);
            var target = Path.GetFullPath(Path.Combine(targetDirectory, path));
            if (content is null)
            {
                restored.Add(new RestoredFile(path, false, "Not in the archive of that run."));
            }
            else if (File.Exists(target) && File.ReadAllBytes(target).AsSpan().SequenceEqual(content))
            {
                // This is checked before overwrite, so a matching file is reported as identical
                // and is not rewritten even when overwrite is true.
                restored.Add(new RestoredFile(path, false, "Already identical; left as it is."));
            }
            else if (File.Exists(target) && !overwrite)
            {
                restored.Add(new RestoredFile(path, false, DiffersReason));
            }
            else
            {
                // Read before the write, because afterwards the file always exists.
                var existed = File.Exists(target);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.WriteAllBytes(target, content);
                restored.Add(new RestoredFile(path, true, existed ? "Overwritten." : "Written."));
            }
        }
        return restored;
    }

    /// The folder the manifest was captured from.
    internal string? Root(long manifestId) =>
        (string?)database.Scalar("SELECT root FROM manifests WHERE id = $id", ("$id", manifestId));

    /// Path to blob hash for every file of the manifest.
    internal Dictionary<string, string> FileHashes(long? manifestId) =>
        manifestId is null
            ? []
            : database.Query("SELECT path, blob_hash FROM manifest_files WHERE manifest_id = $id",
                    reader => (Path: reader.GetString(0), Hash: reader.GetString(1)), ("$id", manifestId))
                .ToDictionary(file => file.Path, file => file.Hash, StringComparer.Ordinal);

    /// <summary>
    /// Normalises backslashes itself, so callers may pass either separator; ReadFile and
    /// RestoreFiles both treat a null result as not archived.
    /// </summary>
    internal byte[]? ReadBytes(long manifestId, string path) =>
        (byte[]?)database.Scalar(
            "SELECT b.content FROM manifest_files f JOIN blobs b ON b.hash = f.blob_hash WHERE f.manifest_id = $id AND f.path = $path",
            ("$id", manifestId), ("$path", path.Replace('\\', '/')));

    /// What changed from manifest a to manifest b, sorted by path.
    internal IReadOnlyList<FileChange> Diff(long? a, long? b)
    {
        // A null manifest id yields an empty map, so Diff(null, b) lists every file of b as Added.
        var before = FileHashes(a);
        var after = FileHashes(b);
        // Example: if a holds x:h1 and y:h2 and b holds y:h3 and z:h4, the result is x Removed, y
        // Modified and z Added, in ordinal path order. Paths whose hashes are equal are dropped.
        return before.Keys.Union(after.Keys)
            .Order(StringComparer.Ordinal)
            .Select(path => !before.TryGetValue(path, out var old) ? new FileChange(path, ChangeKind.Added)
                : !after.TryGetValue(path, out var now) ? new FileChange(path, ChangeKind.Removed)
                : old == now ? null : new FileChange(path, ChangeKind.Modified))
            .OfType<FileChange>()
            .ToList();
    }
}
