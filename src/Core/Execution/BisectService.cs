/*
 * Finds the latest pair of recorded runs where a test passed and then failed, and narrows the
 * changed files between them by rebuilding archived source. FindTransition works on the history
 * alone. BisectAsync calls it, restores the passing run's tree into a working folder, then runs
 * trials through TrialAsync, each mixing file versions from the two runs and running only that
 * test. Two control trials must reproduce the pass and the fail before the halving search starts,
 * and the controls count against maxTrials like every other trial.
 */
using TestBench.Core.Filtering;
using TestBench.Core.History;
using TestBench.Core.Model;

namespace TestBench.Core.Execution;

public sealed record BisectTransition(long? LastPassingRunId, long? FirstFailingRunId, IReadOnlyList<FileChange> ChangedFiles, string Summary)
{
    /// <summary>
    /// Both ids are set together only when a transition was found.
    /// </summary>
    public bool Found => LastPassingRunId is not null && FirstFailingRunId is not null;
}

public sealed record BisectTrial(int Number, IReadOnlyList<string> AppliedFiles, TestStatus Outcome)
{
    /// <summary>
    /// Kept out of the positional parameters so they add to ToString without being part of the
    /// public shape.
    /// </summary>
    internal int CandidateCount { get; init; }

    internal bool BuildFailed { get; init; }

    public override string ToString() =>
        $"Trial {Number}: {AppliedFiles.Count} of {CandidateCount} changed file(s) applied -> {Outcome}" + (BuildFailed ? " (build failed)" : string.Empty);
}

public sealed record BisectResult(
    string Test,
    long GoodRunId,
    long BadRunId,
    IReadOnlyList<string> CandidateFiles,
    IReadOnlyList<string> CulpritFiles,
    IReadOnlyList<BisectTrial> Trials,
    string Directory,
    bool IsProven,
    string Summary);

/// Finds where a test broke in the history, and proves by experiment which changed file broke it.
public sealed class BisectService(HistoryDatabase database)
{
    /// The most recent run where the test failed right after a run where it passed.
    public BisectTransition FindTransition(string test, string? projectPath)
    {
        var store = new RunHistoryStore(database);
        // Runs with no result for the test are removed, so neighbouring entries may skip over runs
        // that did not include it.
        var recorded = store.RunsInOrder(projectPath, int.MaxValue)
            .Select(run => (Run: run, Status: RunHistoryStore.StatusOf(store.Results(run.Id), test)))
            .Where(entry => entry.Status is not null)
            .ToList();
        // Example: statuses Passed, Failed, Passed, Failed over four runs form three neighbouring
        // pairs, and LastOrDefault picks the last passed-then-failed pair, the third and fourth
        // runs.
        var transition = recorded.Zip(recorded.Skip(1))
            .LastOrDefault(pair => pair.First.Status == TestStatus.Passed && pair.Second.Status == TestStatus.Failed);
        // A default tuple carries a null run, which is how a missing transition is detected.
        if (transition.First.Run is not { } good)
        {
            return new BisectTransition(null, null, [], recorded.Count == 0
                ? $"'{test}' was never recorded{(projectPath is null ? "" : " for that project")}. Check the name with discover_tests."
                : recorded.All(entry => entry.Status != TestStatus.Passed)
                    ? $"'{test}' never passed in the recorded runs, so there is no good state to start from."
                    : $"'{test}' never failed right after passing in the recorded runs; nothing broke it.");
        }

        var bad = transition.Second.Run;
        // Without an archived source on either side, no file list can be computed, but the
        // transition still counts as found.
        var changed = good.SourceManifestId is null || bad.SourceManifestId is null
            ? []
            : new SourceSnapshotService(database).Diff(good.SourceManifestId, bad.SourceManifestId);
        return new BisectTransition(good.Id, bad.Id, changed,
            $"'{test}' last passed in run {good.Id} and failed in the next run, {bad.Id}; {changed.Count} file(s) changed between them.");
    }

    public async Task<BisectResult> BisectAsync(string test, string? projectPath, int maxTrials, string? workingDirectory, CancellationToken cancellationToken)
    {
        var transition = FindTransition(test, projectPath);
        if (!transition.Found)
        {
            return new BisectResult(test, 0, 0, [], [], [], string.Empty, false, transition.Summary);
        }

        var store = new RunHistoryStore(database);
        var snapshots = new SourceSnapshotService(database);
        var good = store.Run(transition.LastPassingRunId!.Value)!;
        var bad = store.Run(transition.FirstFailingRunId!.Value)!;
        // The method name, together with both run ids, names the default working folder.
        var method = RunHistoryStore.StripArguments(test).Split('.')[^1];
        var directory = Path.GetFullPath(workingDirectory ?? Path.Combine(database.Root, "bisect", $"{method}-{good.Id}-{bad.Id}"));
        var goodManifest = good.SourceManifestId!.Value;
        // The whole passing tree is written with overwrite, so trials start from the good state
        // even in a reused folder.
        snapshots.RestoreFiles(goodManifest, snapshots.ListFiles(goodManifest), directory, overwrite: true);
        // The failing run's project path is made relative to the archive root and re-rooted in the
        // working folder.
        var project = Path.Combine(directory, Path.GetRelativePath(snapshots.Root(goodManifest)!, bad.ProjectPath));
        var candidates = transition.ChangedFiles.Select(file => file.Path).ToList();
        var trials = new List<BisectTrial>();

        // Each changed file takes the failing run's version when applied and the passing run's otherwise.
        async Task<TestStatus> TrialAsync(IReadOnlyList<string> applied)
        {
            // Every candidate is rewritten on every trial, so files applied in an earlier trial
            // never carry over.
            foreach (var path in candidates)
            {
                // A null read means the file does not exist in that run's version, so any copy in
                // the tree is deleted.
                var content = snapshots.ReadBytes((applied.Contains(path) ? bad : good).SourceManifestId!.Value, path);
                var target = Path.Combine(directory, path);
                if (content is not null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    await File.WriteAllBytesAsync(target, content, cancellationToken).ConfigureAwait(false);
                }
                else if (File.Exists(target))
                {
                    File.Delete(target);
                }
            }
            var run = await new DotnetTestRunner().RunAsync(new RunOptions
            {
                ProjectPath = project,
                Filter = FilterBuilder.FromFullyQualifiedNames([RunHistoryStore.StripArguments(test)]),
                Verbosity = Verbosity.Minimal,
            }, cancellationToken).ConfigureAwait(false);
            // A build failure counts as a failure of the test.
            var outcome = run.IsRunnerFailure ? TestStatus.Failed : RunHistoryStore.StatusOf(run.Tests, test) ?? TestStatus.NotRun;
            trials.Add(new BisectTrial(trials.Count + 1, applied, outcome) { CandidateCount = candidates.Count, BuildFailed = run.IsRunnerFailure });
            return outcome;
        }

        BisectResult Result(IReadOnlyList<string> culprits, bool proven, string summary) =>
            new(test, good.Id, bad.Id, candidates, culprits, trials, directory, proven, summary);

        // First control: with nothing applied, the tree should behave like the passing run.
        if (await TrialAsync([]).ConfigureAwait(false) != TestStatus.Passed)
        {
            return Result([], false,
                $"The last passing state (run {good.Id}) did not pass when rebuilt from the archive: the test is flaky, or its result is not reproducible from the captured source.");
        }
        // Second control: with every changed file applied, the tree should behave like the failing
        // run.
        if (await TrialAsync(candidates).ConfigureAwait(false) != TestStatus.Failed)
        {
            return Result([], false,
                $"The failing state (run {bad.Id}) passed when rebuilt from the archive: the test is flaky, or the failure is not reproducible from the captured source.");
        }

        var remaining = candidates;
        // The remaining list always holds a set already seen to fail when applied alone, which is
        // why a result built from it is reported as proven. Example: with eight files and the
        // first half failing each time, the sets tried are 4, 2 and 1 file in three trials after
        // the controls.
        while (remaining.Count > 1 && trials.Count < maxTrials)
        {
            // With an odd count the smaller half is tried first, so five files split into two and
            // three.
            var half = remaining.Take(remaining.Count / 2).ToList();
            var rest = remaining.Skip(half.Count).ToList();
            if (await TrialAsync(half).ConfigureAwait(false) == TestStatus.Failed)
            {
                remaining = half;
                continue;
            }
            // Skips the second half when the first half used the last allowed trial.
            if (trials.Count >= maxTrials)
            {
                break;
            }
            if (await TrialAsync(rest).ConfigureAwait(false) == TestStatus.Failed)
            {
                remaining = rest;
                continue;
            }
            // Neither half fails alone, so the files break the test only together.
            return Result(remaining, true,
                $"'{test}' fails only when these {remaining.Count} files are applied together on the last passing state: {string.Join(", ", remaining)}.");
        }
        // A single remaining file was itself seen failing, either in a halving trial or as the
        // only changed file in the second control.
        return remaining.Count == 1
            ? Result(remaining, true,
                $"{remaining[0]} broke '{test}': applied alone on the last passing state (run {good.Id}) the test fails.")
            : Result([], false,
                $"Ran out of trials ({maxTrials}) with {remaining.Count} candidate file(s) left: {string.Join(", ", remaining)}. Raise maxTrials.");
    }
}
