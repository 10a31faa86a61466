/*
 * Explains a test's current failure from the recorded history alone, without rerunning anything.
 * It checks that the test's latest recorded run failed, then finds the last run where it passed
 * and lists the archived files that differ between the two. Given an impact map and a source root,
 * it also keeps the changed files that the test depends on. Each early return carries a message
 * naming the missing piece.
 */
using TestBench.Core.Impact;
using TestBench.Core.Model;

namespace TestBench.Core.History;

public sealed record CulpritReport(
    string Test,
    long? LastPassingRunId,
    long? LatestRunId,
    IReadOnlyList<string> ChangedFiles,
    IReadOnlyList<string>? DependentChangedFiles,
    string Explanation);

public static class CulpritAnalyzer
{
    /// When the test last passed, what changed since, and with a map the part of that it depends on.
    public static CulpritReport Explain(RunHistoryStore store, ImpactMap? map, string test, string? sourceRoot)
    {
        var database = store.Database;
        // The latest run is the highest run id that has a result for this test; MAX gives null
        // when there is none.
        var latestId = (long?)database.Scalar(
            $"SELECT MAX(run_id) FROM results WHERE {RunHistoryStore.MatchesTest}",
            ("$test", test));
        if (latestId is null)
        {
            return new CulpritReport(test, null, null, [], null,
                $"No recorded run has '{test}'. Check the name with discover_tests, or run it with run_test first.");
        }
        var latest = store.Run(latestId.Value)!;
        // Any latest status other than Failed, including Skipped or NotRun, ends the analysis.
        if (RunHistoryStore.StatusOf(store.Results(latest.Id), test) != TestStatus.Failed)
        {
            return new CulpritReport(test, null, latest.Id, [], null,
                $"'{test}' did not fail in its latest run ({latest.Id}); there is no failure to explain.");
        }
        var good = store.FindLastRunWhereTestPassed(test);
        if (good is null)
        {
            return new CulpritReport(test, null, latest.Id, [], null,
                $"'{test}' has never passed in the recorded history, so there is no good state to compare run {latest.Id} with.");
        }
        if (good.SourceManifestId is null || latest.SourceManifestId is null)
        {
            return new CulpritReport(test, good.Id, latest.Id, [], null,
                $"'{test}' last passed in run {good.Id} and fails in run {latest.Id}, but one of them has no archived source, so the changes cannot be listed.");
        }

        var changed = new SourceSnapshotService(database).Diff(good.SourceManifestId, latest.SourceManifestId)
            .Select(file => file.Path).ToList();
        // A null list, unlike an empty one, means no map or no source root was given. Map paths
        // are made relative to sourceRoot with forward slashes so they can be intersected with the
        // changed-file paths.
        var dependent = map is null || sourceRoot is null
            ? null
            : map.FilesFor(RunHistoryStore.StripArguments(test))
                .Select(file => Path.GetRelativePath(sourceRoot, file).Replace('\\', '/'))
                .Intersect(changed).Order(StringComparer.Ordinal).ToList();
        return new CulpritReport(test, good.Id, latest.Id, changed, dependent,
            $"'{test}' last passed in run {good.Id} and fails in run {latest.Id}; {changed.Count} file(s) changed between them"
            + (dependent is null
                ? ". Pass projectPath after untested_code has built the impact map to narrow them to the test's dependencies."
                : $", {dependent.Count} of which the test depends on{(dependent.Count == 0 ? "" : ": " + string.Join(", ", dependent))}."));
    }
}
