/*
 * Reports tests whose outcome switched between passed and failed across recorded runs while their
 * code stayed the same. Detect reads the chosen runs oldest first, gathers each test's passed and
 * failed results in run order, and compares each result with the next one. A switch counts as
 * proven when both runs share one source manifest. It counts as likely when a map and source root
 * are given, both runs have manifests, and the diff between them touches none of the files the map
 * lists for the test. A switch with neither reason is dropped.
 */
using TestBench.Core.Impact;
using TestBench.Core.Model;

namespace TestBench.Core.History;

public enum FlakyConfidence { Likely, Proven }

public sealed record FlipEvidence(long FromRunId, long ToRunId, string From, string To, string Reason)
{
    public override string ToString() => $"Run {FromRunId} {From} -> run {ToRunId} {To}: {Reason}";
}

public sealed record FlakyTest(
    string FullyQualifiedName,
    FlakyConfidence Confidence,
    int Flips,
    int RunsObserved,
    IReadOnlyList<FlipEvidence> Evidence);

public sealed record FlakyReport(IReadOnlyList<FlakyTest> Tests, int RunsExamined, string Summary);

/// Finds tests whose outcome flipped between two consecutive runs while their code did not change.
public sealed class FlakyDetector(HistoryDatabase database)
{
    public FlakyReport Detect(string? projectPath, int runLimit, ImpactMap? map, string? sourceRoot)
    {
        var store = new RunHistoryStore(database);
        var snapshots = new SourceSnapshotService(database);
        var runs = store.RunsInOrder(projectPath, runLimit);
        // Skipped and other statuses are filtered out, so a pair below may join runs that were not
        // adjacent. GroupBy keeps the oldest-first run order within each test.
        var observed = runs
            .SelectMany(run => store.Results(run.Id).Select(test => (Run: run, Test: test)))
            .Where(entry => entry.Test.Status is TestStatus.Passed or TestStatus.Failed)
            .GroupBy(entry => entry.Test.FullyQualifiedName);

        var flaky = new List<FlakyTest>();
        foreach (var history in observed)
        {
            var entries = history.ToList();
            var evidence = new List<(FlipEvidence Flip, bool Proven)>();
            foreach (var (from, to) in entries.Zip(entries.Skip(1)).Where(pair => pair.First.Test.Status != pair.Second.Test.Status))
            {
                // Two runs with one manifest id ran on the same captured tree.
                var proven = from.Run.SourceManifestId is { } same && same == to.Run.SourceManifestId;
                var reason = proven ? "identical source tree" : null;
                if (!proven && map is not null && sourceRoot is not null && from.Run.SourceManifestId is not null && to.Run.SourceManifestId is not null)
                {
                    // Map paths are made relative to sourceRoot with forward slashes, the form
                    // RunRecorder uses for the paths stored in manifests.
                    var dependencies = map.FilesFor(RunHistoryStore.StripArguments(history.Key))
                        .Select(file => Path.GetRelativePath(sourceRoot, file).Replace('\\', '/')).ToHashSet();
                    var changed = snapshots.Diff(from.Run.SourceManifestId, to.Run.SourceManifestId);
                    // A test the map lists no files for gets no likely reason, since an empty set
                    // would match any diff.
                    if (dependencies.Count > 0 && !changed.Any(file => dependencies.Contains(file.Path)))
                    {
                        reason = $"none of the {dependencies.Count} file(s) it depends on changed";
                    }
                }
                if (reason is not null)
                {
                    evidence.Add((new FlipEvidence(from.Run.Id, to.Run.Id, from.Test.Status.ToString(), to.Test.Status.ToString(), reason), proven));
                }
            }
            if (evidence.Count > 0)
            {
                // Flips counts only the switches that got a reason, and a single proven switch
                // marks the whole test as proven.
                flaky.Add(new FlakyTest(history.Key,
                    evidence.Any(flip => flip.Proven) ? FlakyConfidence.Proven : FlakyConfidence.Likely,
                    evidence.Count, entries.Count, evidence.Select(flip => flip.Flip).ToList()));
            }
        }

        // Proven sorts first because the enum puts Likely first and the sort is descending; ties
        // go to the test with more flips.
        var ordered = flaky.OrderByDescending(test => test.Confidence).ThenByDescending(test => test.Flips).ToList();
        return new FlakyReport(ordered, runs.Count, ordered.Count == 0
            ? $"No test changed outcome without its code changing across {runs.Count} run(s)."
            : $"{ordered.Count} test(s) changed outcome without their code changing across {runs.Count} run(s), "
              + $"{ordered.Count(test => test.Confidence == FlakyConfidence.Proven)} of them on an identical source tree.");
    }
}
