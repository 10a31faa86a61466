/*
 * Rebuilds a recorded run's archived source tree in a folder, reruns its tests there, and compares
 * each replayed result with the recorded one by fully qualified name. ReplayAsync stops early when
 * the run or its archive is missing, when existing files in the target differ and were kept, or
 * when only materialising was asked for. Otherwise it runs dotnet test on the run's project,
 * mapped into the folder, and sorts the results into matched, differed and missing.
 */
using TestBench.Core.History;
using TestBench.Core.Model;

namespace TestBench.Core.Execution;

public sealed class ReplayOptions
{
    public string? TargetDirectory { get; init; }

    public string? Filter { get; init; }

    /// <summary>
    /// Writes the files and stops before any test runs.
    /// </summary>
    public bool MaterializeOnly { get; init; }

    /// <summary>
    /// Lets RestoreFiles replace files in the target folder that differ from the archive.
    /// </summary>
    public bool Overwrite { get; init; }

    public string Configuration { get; init; } = "Debug";
}

public sealed record ReplayVerification(
    long RunId,
    string Directory,
    IReadOnlyList<string> Matched,
    IReadOnlyList<TestStatusChange> Differed,
    IReadOnlyList<string> MissingInReplay,
    string Summary)
{
    /// The replay produced results, and every recorded test came out the same.
    public bool IsFaithful => Matched.Count > 0 && Differed.Count == 0 && MissingInReplay.Count == 0;
}

/// Writes a run's archived tree back out and runs its tests there, to check the archive against the record.
public sealed class RunReplayService(HistoryDatabase database)
{
    public async Task<ReplayVerification> ReplayAsync(long runId, ReplayOptions options, CancellationToken cancellationToken)
    {
        var store = new RunHistoryStore(database);
        var run = store.Run(runId);
        if (run?.SourceManifestId is not { } manifestId)
        {
            return new ReplayVerification(runId, string.Empty, [], [], [], run is null
                ? $"Run {runId} was not found. Use list_runs to see the recorded runs."
                : $"Run {runId} has no archived source, so it cannot be replayed.");
        }

        var snapshots = new SourceSnapshotService(database);
        // The default folder name carries the run id and the local time to the second, so replays
        // made in different seconds get separate folders.
        var directory = Path.GetFullPath(options.TargetDirectory
            ?? Path.Combine(database.Root, "replays", $"run-{runId}-{DateTime.Now:yyyyMMdd-HHmmss}"));
        var written = snapshots.RestoreFiles(manifestId, snapshots.ListFiles(manifestId), directory, options.Overwrite);
        // A kept file means the tree is not the archived one, so nothing is run on it.
        var kept = written.Where(file => file.Reason == SourceSnapshotService.DiffersReason).Select(file => file.Path).ToList();
        if (kept.Count > 0)
        {
            return new ReplayVerification(runId, directory, [], [], [],
                $"{kept.Count} file(s) in {directory} differ from the archive and were left untouched: {string.Join(", ", kept.Take(10))}. "
                + "Nothing ran; pass overwrite to replace them, or omit targetDirectory for a fresh folder.");
        }
        if (options.MaterializeOnly)
        {
            return new ReplayVerification(runId, directory, [], [], [],
                $"Wrote the {written.Count} archived file(s) of run {runId} into {directory}; nothing was run.");
        }

        // The recorded project path is made relative to the archive root and re-rooted in the
        // replay folder.
        var project = Path.Combine(directory, Path.GetRelativePath(snapshots.Root(manifestId)!, run.ProjectPath));
        var replay = await new DotnetTestRunner().RunAsync(new RunOptions
        {
            ProjectPath = project,
            Filter = options.Filter,
            Configuration = options.Configuration,
            Verbosity = Verbosity.Minimal,
        }, cancellationToken).ConfigureAwait(false);

        var recorded = store.ResultsByName(runId);
        // DistinctBy keeps the first result for each name, so a repeated name cannot make
        // ToDictionary throw.
        var replayed = replay.Tests.DistinctBy(test => test.FullyQualifiedName).ToDictionary(test => test.FullyQualifiedName);
        // Replayed tests that have no recorded result fall into none of the three lists.
        var matched = replayed.Values.Where(test => recorded.TryGetValue(test.FullyQualifiedName, out var old) && old.Status == test.Status)
            .Select(test => test.FullyQualifiedName).ToList();
        var differed = replayed.Values.Where(test => recorded.TryGetValue(test.FullyQualifiedName, out var old) && old.Status != test.Status)
            .Select(test => new TestStatusChange(test.FullyQualifiedName, recorded[test.FullyQualifiedName].Status.ToString(), test.Status.ToString()))
            .ToList();
        // With a filter only some tests run, so the others are not missing.
        var missing = options.Filter is null ? recorded.Keys.Where(name => !replayed.ContainsKey(name)).ToList() : [];

        var verification = new ReplayVerification(runId, directory, matched, differed, missing, string.Empty);
        // The summary is set afterwards because it reads IsFaithful from the finished record. On a
        // runner failure, only the last 1500 characters of the runner output are quoted.
        return verification with
        {
            Summary = replay.IsRunnerFailure
                ? $"The replay in {directory} produced no results; the archived tree did not build or run. Runner output ends: "
                  + replay.RunnerOutput?[Math.Max(0, replay.RunnerOutput.Length - 1500)..]
                : $"Replayed run {runId} in {directory}: {matched.Count} test(s) matched, {differed.Count} differed, {missing.Count} missing. "
                  + (verification.IsFaithful ? "The archive reproduces the run." : "The archive does not fully reproduce the run."),
        };
    }
}
