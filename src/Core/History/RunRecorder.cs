/*
 * Stores test runs and snapshots of source trees in the history database, opening and closing it
 * within each call. CaptureSource gathers the files under a root, hashes each one with SHA-256 and
 * hashes the whole list into a tree hash. If that hash matches the root's latest manifest, the
 * manifest is reused. Otherwise a new manifest, its file list and any unseen contents are written
 * in one transaction. SaveRun writes a run row with the given manifest id, plus its results, in
 * one transaction and returns the new run id.
 */
using System.Security.Cryptography;
using System.Text;
using TestBench.Core.Model;

namespace TestBench.Core.History;

/// Writes runs and source snapshots; the database is opened and closed inside each call.
public sealed class RunRecorder(string? databasePath)
{
    /// <summary>
    /// Files larger than 1 MiB are left out of the snapshot and its tree hash.
    /// </summary>
    private const long MaxFileBytes = 1024 * 1024;

    /// <summary>
    /// Matched by folder name without case, at any depth below the root.
    /// </summary>
    private static readonly string[] SkippedFolders = ["bin", "obj", ".git", ".vs", "node_modules", "TestResults"];

    public SourceCaptureResult CaptureSource(string root, CancellationToken cancellationToken)
    {
        var fullRoot = Path.GetFullPath(root);
        // Keys are root-relative paths with forward slashes, kept in ordinal order; values are the
        // full paths used for reading.
        var files = new SortedDictionary<string, string>(StringComparer.Ordinal);
        Collect(fullRoot, fullRoot, files, cancellationToken);

        var hashes = files.ToDictionary(file => file.Key, file =>
        {
            using var stream = File.OpenRead(file.Value);
            return Convert.ToHexString(SHA256.HashData(stream));
        });
        // The tree hash covers every captured path together with its content hash, so renaming or
        // editing any captured file changes it.
        var treeHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Concat(hashes.Select(pair => $"{pair.Key}\0{pair.Value}\n")))));

        using var database = HistoryDatabase.Open(databasePath);
        // An unchanged tree reuses the latest manifest of the same root, so identical runs share one id.
        var latest = database.Query("SELECT id, tree_hash FROM manifests WHERE root = $root ORDER BY id DESC LIMIT 1",
            reader => (Id: reader.GetInt64(0), Hash: reader.GetString(1)), ("$root", fullRoot)).FirstOrDefault();
        // When the root has no manifest, the default tuple has a null hash and never matches. Only
        // the latest manifest is checked, so returning to an older tree gets a new id.
        if (latest.Hash == treeHash)
        {
            return new SourceCaptureResult(latest.Id, files.Count);
        }

        // The manifest row, new blobs and file rows are committed together; an exception before
        // Commit rolls them all back when the transaction is disposed.
        using var transaction = database.Connection.BeginTransaction();
        var manifestId = (long)database.Scalar(
            "INSERT INTO manifests (root, tree_hash, created_utc) VALUES ($root, $hash, $created); SELECT last_insert_rowid();",
            ("$root", fullRoot), ("$hash", treeHash), ("$created", DateTime.UtcNow.Ticks))!;
        foreach (var (path, file) in files)
        {
            // Content is stored once per hash, however many trees hold it.
            if (database.Scalar("SELECT 1 FROM blobs WHERE hash = $hash", ("$hash", hashes[path])) is null)
            {
                database.Execute("INSERT INTO blobs (hash, content) VALUES ($hash, $content)",
                    ("$hash", hashes[path]), ("$content", File.ReadAllBytes(file)));
            }
            database.Execute("INSERT INTO manifest_files (manifest_id, path, blob_hash) VALUES ($manifest, $path, $hash)",
                ("$manifest", manifestId), ("$path", path), ("$hash", hashes[path]));
        }
        transaction.Commit();
        return new SourceCaptureResult(manifestId, files.Count);
    }

    public long SaveRun(TestRun run, string projectPath, bool didBuild, long? manifestId, string? agent, string? note)
    {
        ArgumentNullException.ThrowIfNull(run);
        using var database = HistoryDatabase.Open(databasePath);
        using var transaction = database.Connection.BeginTransaction();
        // finished_utc is taken at save time as UTC ticks. A project path for which the normaliser
        // returns null is stored as given.
        var runId = (long)database.Scalar(
            """
            INSERT INTO runs (project_path, finished_utc, duration_seconds, passed, failed, skipped, command,
                runner_failure, did_build, agent, note, manifest_id)
            VALUES ($project, $finished, $duration, $passed, $failed, $skipped, $command, $runnerFailure, $didBuild,
                $agent, $note, $manifest);
            SELECT last_insert_rowid();
            """,
            ("$project", ProjectLocator.NormalizeForHistory(projectPath) ?? projectPath),
            ("$finished", DateTime.UtcNow.Ticks), ("$duration", run.Duration.TotalSeconds),
            ("$passed", run.Passed), ("$failed", run.Failed), ("$skipped", run.Skipped), ("$command", run.Command),
            ("$runnerFailure", run.IsRunnerFailure), ("$didBuild", didBuild), ("$agent", agent), ("$note", note),
            ("$manifest", manifestId))!;
        // Each test result becomes one row, in run.Tests order, which Results reads back by rowid.
        foreach (var test in run.Tests)
        {
            database.Execute(
                """
                INSERT INTO results (run_id, name, status, duration_ms, message, stack_trace, output)
                VALUES ($run, $name, $status, $duration, $message, $stack, $output)
                """,
                ("$run", runId), ("$name", test.FullyQualifiedName), ("$status", test.Status.ToString()),
                ("$duration", test.Duration.TotalMilliseconds), ("$message", test.ErrorMessage),
                ("$stack", test.StackTrace), ("$output", test.Output));
        }
        transaction.Commit();
        return runId;
    }

    private static void Collect(string root, string directory, SortedDictionary<string, string> files, CancellationToken cancellationToken)
    {
        // Cancellation is checked once per directory, before its files are listed.
        cancellationToken.ThrowIfCancellationRequested();
        foreach (var file in Directory.EnumerateFiles(directory))
        {
            if (new FileInfo(file).Length <= MaxFileBytes)
            {
                files[Path.GetRelativePath(root, file).Replace('\\', '/')] = file;
            }
        }
        foreach (var child in Directory.EnumerateDirectories(directory))
        {
            // Skipped folders are not descended into, so nothing beneath them is captured.
            if (!SkippedFolders.Contains(Path.GetFileName(child), StringComparer.OrdinalIgnoreCase))
            {
                Collect(root, child, files, cancellationToken);
            }
        }
    }
}
