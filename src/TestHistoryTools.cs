/*
 * Exposes the run history database as MCP tools: listing runs, finding the last passing run,
 * comparing two runs, listing and reading archived source, restoring files to disk, explaining a
 * failure and attaching notes. Each tool opens its own database for the length of one call and
 * disposes it through `using`, so no state is shared between calls. Run ids from the listing and
 * search tools are the input to the rest. The source tools first turn a run id into a manifest id
 * with `RunHistoryStore.ManifestFor` and give that id to `SourceSnapshotService`. Results are
 * records whose optional note covers empty, truncated or failed lookups.
 */
using System.ComponentModel;
using TestBench.Core;
using TestBench.Core.History;
using TestBench.Core.Impact;
using ModelContextProtocol.Server;

namespace TestBench.Mcp;

/// <summary>
/// Tools for looking back: what ran, what changed, and recovering code from any
/// earlier run — "the last time this passed" expressed as data rather than memory.
/// </summary>
[McpServerToolType]
public static class TestHistoryTools
{
    /// <summary>
    /// Returns run summaries, optionally filtered to one test project, keeping the order
    /// `RecentRuns` returns them in.
    /// </summary>
    [McpServerTool(Name = "list_runs"),
     Description("Lists recorded test runs, newest first. Every run archives the complete source tree, so a run id is a recoverable "
               + "point in time. Start here when you need to know what happened earlier in a session or which run to compare against.")]
    public static RunListResult ListRuns(
        [Description("Optional test .csproj to filter by.")] string? projectPath = null,
        [Description("Maximum runs to return. Default 20.")] int limit = 20,
        [Description("Optional history database path; omit for the default.")] string? databasePath = null)
    {
        using var database = HistoryDatabase.Open(databasePath);
        var store = new RunHistoryStore(database);
        // When this yields null, the filter below lets every run through, so omitting the project
        // lists runs from all projects.
        var normalized = ProjectLocator.NormalizeForHistory(projectPath);

        // Only the newest limit×4 runs are read before filtering. With limit 20, 80 runs are
        // fetched, and if only 12 of those belong to the project, 12 are returned, even if older
        // matching runs exist. A limit of zero or less is clamped to 1, so 4 runs are fetched and
        // at most 1 is returned.
        var runs = store.RecentRuns(Math.Max(limit, 1) * 4)
            .Where(run => normalized is null
                          || string.Equals(run.ProjectPath, normalized, StringComparison.OrdinalIgnoreCase))
            .Take(Math.Max(limit, 1))
            .Select(Summarize)
            .ToList();

        // Returned is the count actually produced, which can be below the limit. The note is set
        // only when nothing matched.
        return new RunListResult(runs.Count, runs,
            runs.Count == 0 ? "No runs recorded yet. Use run_tests to create one." : null);
    }

    /// <summary>
    /// Searches either for the last run where one test passed or for the last run with no failures,
    /// returning a summary plus a human-readable explanation.
    /// </summary>
    [McpServerTool(Name = "find_last_good_run"),
     Description("Finds the most recent run where nothing failed - the last known-good state of the code. Use this when work has "
               + "regressed and you need to know which archived run to recover from, especially after concurrent edits have "
               + "overwritten something that worked. Pass a test name to find the last run where that specific test passed instead.")]
    public static GoodRunResult FindLastGoodRun(
        [Description("Optional test .csproj to scope the search to.")] string? projectPath = null,
        [Description("Optional fully qualified test name; finds the last run where just this test passed.")] string? test = null,
        [Description("Optional history database path; omit for the default.")] string? databasePath = null)
    {
        using var database = HistoryDatabase.Open(databasePath);
        var store = new RunHistoryStore(database);

        // A test name takes priority. In this branch projectPath is not passed on, so the search
        // is not scoped to a project.
        if (!string.IsNullOrWhiteSpace(test))
        {
            var run = store.FindLastRunWhereTestPassed(test);
            return new GoodRunResult(
                run is null ? null : Summarize(run),
                run is null
                    ? "No recorded run has '" + test + "' passing."
                    : $"Run {run.Id} is the most recent run where '{test}' passed. "
                      + "Use list_files_at_run or code_at_run to read the code as it was then.");
        }

        // Without a test name, the search covers whole runs scoped by projectPath, which may be
        // null.
        var fullRun = store.FindLastFullyPassingRun(projectPath);
        return new GoodRunResult(
            fullRun is null ? null : Summarize(fullRun),
            fullRun is null
                ? "No recorded run passed completely."
                : $"Run {fullRun.Id} passed {fullRun.Passed} test(s) with no failures. "
                  + "Its full source tree is archived; compare_runs against it to see what changed since.");
    }

    /// <summary>
    /// Wraps the store's comparison, capping only the changed-file list. Broke, fixed, added,
    /// removed and output-changed tests are passed through uncapped.
    /// </summary>
    [McpServerTool(Name = "compare_runs"),
     Description("Compares two runs: which tests broke, which were fixed, which appeared or disappeared, which still pass but produce "
               + "different output, and which source files differ. This is the main tool for answering 'what changed between "
               + "when it worked and now'.")]
    public static ComparisonResult CompareRuns(
        [Description("Earlier run id (the baseline, e.g. a known-good run).")] long runA,
        [Description("Later run id (usually the current one).")] long runB,
        [Description("Maximum changed files to list. Default 100.")] int maxFiles = 100,
        [Description("Optional history database path; omit for the default.")] string? databasePath = null)
    {
        using var database = HistoryDatabase.Open(databasePath);
        var comparison = new RunHistoryStore(database).CompareRuns(runA, runB);

        // maxFiles is clamped to at least 1, and each changed-file entry is rendered through its
        // ToString.
        var files = comparison.ChangedFiles.Take(Math.Max(maxFiles, 1)).Select(file => file.ToString()).ToList();
        // A warning from the comparison wins over the truncation note. Otherwise, 250 changed
        // files with maxFiles 100 gives "Showing 100 of 250 changed files".
        var note = comparison.Warning
                   ?? (comparison.ChangedFiles.Count > files.Count
                       ? $"Showing {files.Count} of {comparison.ChangedFiles.Count} changed files; raise maxFiles for the rest."
                       : null);

        return new ComparisonResult(
            comparison.RunA, comparison.RunB, comparison.Broke, comparison.Fixed,
            comparison.AddedTests, comparison.RemovedTests, comparison.OutputChanged,
            files, note);
    }

    /// <summary>
    /// Lists archived paths for a run, with an optional filter and a cap.
    /// </summary>
    [McpServerTool(Name = "list_files_at_run"),
     Description("Lists the source files archived for a run, exactly as they were when it executed. Use with code_at_run to read any of them back.")]
    public static FileListResult ListFilesAtRun(
        [Description("Run id from list_runs or find_last_good_run.")] long runId,
        [Description("Optional case-insensitive substring filter on the path.")] string? contains = null,
        [Description("Maximum paths to return. Default 200.")] int limit = 200,
        [Description("Optional history database path; omit for the default.")] string? databasePath = null)
    {
        using var database = HistoryDatabase.Open(databasePath);
        // The property pattern both rejects a null manifest and unwraps it. A run without archived
        // source gets an empty result with a note instead of an exception.
        if (new RunHistoryStore(database).ManifestFor(runId) is not { } manifestId)
        {
            return new FileListResult(runId, 0, 0, Array.Empty<string>(), "No source was archived for that run.");
        }

        var all = new SourceSnapshotService(database).ListFiles(manifestId);
        // An empty or whitespace filter matches every path. Otherwise the match is a
        // case-insensitive substring test.
        var matching = all.Where(path =>
            string.IsNullOrWhiteSpace(contains) || path.Contains(contains, StringComparison.OrdinalIgnoreCase)).ToList();
        // TotalFiles reports the unfiltered count, while Returned reports what is shown. With 500
        // files, 230 matching "Tests" and limit 200, the result has TotalFiles 500, Returned 200
        // and the note "Showing 200 of 230 matches".
        var shown = matching.Take(Math.Max(limit, 1)).ToList();

        return new FileListResult(runId, all.Count, shown.Count, shown,
            matching.Count > shown.Count
                ? $"Showing {shown.Count} of {matching.Count} matches; narrow 'contains' or raise limit."
                : null);
    }

    /// <summary>
    /// Reads one archived file. On a miss it suggests captured paths that share the file name.
    /// </summary>
    [McpServerTool(Name = "code_at_run"),
     Description("Returns a source file's exact contents as archived for a run. Use this to see what the code looked like when a test passed, "
               + "or to read a version that has since been overwritten.")]
    public static FileContentResult CodeAtRun(
        [Description("Run id from list_runs or find_last_good_run.")] long runId,
        [Description("Path relative to the capture root, as returned by list_files_at_run.")] string path,
        [Description("Maximum characters to return. Default 40000.")] int maxChars = 40_000,
        [Description("Optional history database path; omit for the default.")] string? databasePath = null)
    {
        // The path is validated before the database is opened, so a blank path throws an
        // ArgumentException without touching history.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var database = HistoryDatabase.Open(databasePath);
        if (new RunHistoryStore(database).ManifestFor(runId) is not { } manifestId)
        {
            return new FileContentResult(runId, path, null, "No source was archived for that run.");
        }

        var service = new SourceSnapshotService(database);
        // A null result means no file at exactly this path in the manifest, which leads to the
        // suggestion search below.
        var content = service.ReadFile(manifestId, path);
        if (content is not null)
        {
            // The content is passed through McpFormatting.Truncate with maxChars before it is
            // returned.
            return new FileContentResult(runId, path, McpFormatting.Truncate(content, maxChars), null);
        }

        // Suggest captured paths with the same file name when the requested path is not exactly as captured.
        var leaf = Path.GetFileName(path.Replace('\\', '/'));
        // Backslashes are turned into forward slashes first so Windows-style input still yields
        // its file name. For "src\Foo\Bar.cs" the leaf is "Bar.cs", which matches "lib/Bar.cs" or
        // a root-level "Bar.cs", case-insensitively. At most 10 suggestions are kept.
        var near = service.ListFiles(manifestId)
            .Where(candidate => candidate.EndsWith("/" + leaf, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(candidate, leaf, StringComparison.OrdinalIgnoreCase))
            .Take(10).ToList();
        // The note differs depending on whether any same-named file was captured at all.
        var note = near.Count == 0
            ? "That file was not captured in that run. Use list_files_at_run to see what was."
            : "Not found at that path. Paths are relative to the capture root — did you mean: " + string.Join(", ", near) + "?";
        return new FileContentResult(runId, path, null, note);
    }

    /// <summary>
    /// Delegates the writing to `SourceSnapshotService.RestoreFiles` and summarizes per-file
    /// outcomes.
    /// </summary>
    [McpServerTool(Name = "restore_files_from_run"),
     Description("Writes archived files from a run back to disk - the recovery path when good work has been overwritten. By default it writes "
               + "into a separate target directory and refuses to replace existing files that differ, so nothing current is destroyed; "
               + "review the result, then set overwrite only when you are certain. Prefer code_at_run first if you only need to read.")]
    public static RestoreResult RestoreFilesFromRun(
        [Description("Run id holding the good state.")] long runId,
        [Description("Paths to restore, relative to the capture root.")] string[] paths,
        [Description("Directory to write into. Use a scratch directory to inspect before replacing anything.")] string targetDirectory,
        [Description("Replace existing files that differ. Destructive - leave false unless you mean it.")] bool overwrite = false,
        [Description("Optional history database path; omit for the default.")] string? databasePath = null)
    {
        // Both arguments are checked before the database is opened. A null path array or a blank
        // target directory throws.
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetDirectory);
        using var database = HistoryDatabase.Open(databasePath);
        if (new RunHistoryStore(database).ManifestFor(runId) is not { } manifestId)
        {
            return new RestoreResult(runId, 0, 0, Array.Empty<RestoredFile>(), "No source was archived for that run.");
        }

        // The overwrite flag is handed straight to RestoreFiles, which decides per file whether to
        // write.
        var restored = new SourceSnapshotService(database).RestoreFiles(manifestId, paths, targetDirectory, overwrite);
        // Skipped is every returned entry not marked Written, so Written plus Skipped always
        // equals the number of entries in Files.
        var written = restored.Count(r => r.Written);
        // The target directory is reported as a full path resolved by Path.GetFullPath, which
        // makes a relative target visible as an absolute location.
        return new RestoreResult(runId, written, restored.Count - written, restored,
            $"Wrote {written} file(s) into {Path.GetFullPath(targetDirectory)}"
            + (overwrite ? " (overwriting)." : "; existing files that differ were left untouched."));
    }

    /// <summary>
    /// Builds a culprit report for one test, adding an impact map when a project can be resolved.
    /// </summary>
    [McpServerTool(Name = "why_did_this_fail"),
     Description("Explains a failing test: when it last passed, every source file that changed since, and - when an impact map "
               + "has been built - the subset of those files the test actually depends on.")]
    public static CulpritReport WhyDidThisFail(
        [Description("Fully qualified test name.")] string test,
        [Description("Optional test .csproj; enables narrowing the changed files to ones the test depends on.")] string? projectPath = null,
        [Description("Optional history database path; omit for the default.")] string? databasePath = null)
    {
        // The test name is required here, unlike the optional one in find_last_good_run.
        ArgumentException.ThrowIfNullOrWhiteSpace(test);
        using var database = HistoryDatabase.Open(databasePath);
        var store = new RunHistoryStore(database);

        // Both values stay null unless projectPath is given and resolves, and
        // CulpritAnalyzer.Explain receives them either way.
        ImpactMap? map = null;
        string? sourceRoot = null;
        if (!string.IsNullOrWhiteSpace(projectPath)
            && ProjectLocator.TryResolve(projectPath, out var testProject, out _))
        {
            // The null-forgiving operator relies on TryResolve having returned true.
            sourceRoot = ProjectLocator.FindSourceRoot(testProject!);
            var sources = ProjectSourceCollector.CollectSourceFiles(testProject!);
            // The cached map is looked up at the project's default path together with a hash of
            // the currently collected source files. The out value from TryLoad is discarded, and
            // map stays null if loading does not yield one.
            map = ImpactMapCache.TryLoad(
                ImpactMapCache.DefaultPath(testProject!),
                ImpactMapCache.HashFiles(sources),
                out _);
        }

        return CulpritAnalyzer.Explain(store, map, test, sourceRoot);
    }

    /// <summary>
    /// Stores free-text context on an existing run.
    /// </summary>
    [McpServerTool(Name = "record_note"),
     Description("Attaches a short description of what you were trying to do to a run. Do this after every run you trigger: the archive records "
               + "what the code was, but only the note records why it changed, which is what makes the history readable weeks later.")]
    public static string RecordNote(
        [Description("Run id, as returned by run_tests.")] long runId,
        [Description("One or two sentences: what you changed and why.")] string note,
        [Description("Optional history database path; omit for the default.")] string? databasePath = null)
    {
        // An empty note is rejected with an exception, while an unknown run id is reported through
        // the return text.
        ArgumentException.ThrowIfNullOrWhiteSpace(note);
        using var database = HistoryDatabase.Open(databasePath);
        var updated = new RunHistoryStore(database).SetNote(runId, note);
        // SetNote's boolean result decides the message. False is reported as a missing run.
        return updated ? $"Note recorded on run {runId}." : $"No run {runId} was found.";
    }

    /// <summary>
    /// Converts FinishedAt to the machine's local time and formats it to the minute. SourceCaptured
    /// is true exactly when the run has a manifest id.
    /// </summary>
    private static RunSummary Summarize(RunRecord run) =>
        new(run.Id, run.FinishedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), run.Passed, run.Failed, run.Skipped,
            run.DurationSeconds, run.Agent, run.AgentNote, run.SourceManifestId is not null);

    /// <summary>
    /// Flattened view of one run shared by list_runs and find_last_good_run. Note carries the run's
    /// AgentNote.
    /// </summary>
    public sealed record RunSummary(long RunId, string FinishedLocal, int Passed, int Failed, int Skipped,
        double DurationSeconds, string? Agent, string? Note, bool SourceCaptured);

    /// <summary>
    /// Returned equals Runs.Count.
    /// </summary>
    public sealed record RunListResult(int Returned, IReadOnlyList<RunSummary> Runs, string? Note);

    /// <summary>
    /// Run is null when no matching run exists, in which case Explanation says so.
    /// </summary>
    public sealed record GoodRunResult(RunSummary? Run, string Explanation);

    /// <summary>
    /// ChangedFiles may be a capped prefix of the full list, and Note explains the cap or carries
    /// the comparison's warning.
    /// </summary>
    public sealed record ComparisonResult(
        long RunA, long RunB,
        IReadOnlyList<TestStatusChange> Broke, IReadOnlyList<TestStatusChange> Fixed,
        IReadOnlyList<string> AddedTests, IReadOnlyList<string> RemovedTests,
        IReadOnlyList<string> OutputChanged, IReadOnlyList<string> ChangedFiles, string? Note);

    /// <summary>
    /// TotalFiles counts every archived file for the run before filtering. Returned counts only the
    /// paths in Files.
    /// </summary>
    public sealed record FileListResult(long RunId, int TotalFiles, int Returned, IReadOnlyList<string> Files, string? Note);

    /// <summary>
    /// Content is null on any miss, and Note then explains why.
    /// </summary>
    public sealed record FileContentResult(long RunId, string Path, string? Content, string? Note);

    /// <summary>
    /// Note is always set, either to the missing-archive message or to the write summary.
    /// </summary>
    public sealed record RestoreResult(long RunId, int Written, int Skipped, IReadOnlyList<RestoredFile> Files, string Note);
}
