/*
 * Detects files whose content changed to a new version and later went back to one seen before that
 * version appeared. Detect loads a project's archived runs oldest first and builds each distinct
 * manifest's file map once. It then walks every path through the runs, and each revert is reported
 * against the run that did the overwrite.
 */
namespace TestBench.Core.History;

public sealed record LostUpdate(
    string Path,
    long LostRunId,
    string LostAgent,
    long OverwritingRunId,
    string OverwritingAgent,
    TimeSpan SurvivedFor)
{
    public bool DifferentAgents => !string.Equals(LostAgent, OverwritingAgent, StringComparison.Ordinal);

    public string Describe() =>
        $"{Path}: the version {LostAgent} wrote (last seen in run {LostRunId}) was discarded by run {OverwritingRunId} "
        + $"({OverwritingAgent}), which put back an earlier content after {TimeSpan.FromSeconds(Math.Round(SurvivedFor.TotalSeconds)):c}; "
        + $"code_at_run on run {LostRunId} reads it back.";
}

public sealed record LostUpdateReport(IReadOnlyList<LostUpdate> LostUpdates, int RunsExamined, IReadOnlyList<string> Agents, string? Note)
{
    public IReadOnlyList<LostUpdate> CrossAgent => LostUpdates.Where(update => update.DifferentAgents).ToList();
}

/// Finds files whose content went back to an earlier version, discarding the one in between.
public sealed class LostUpdateDetector(HistoryDatabase database)
{
    private const string UnknownAgent = "unknown";

    public LostUpdateReport Detect(string? projectPath, int runLimit)
    {
        // archivedOnly keeps only runs that have a manifest id, which the .Value accesses below
        // rely on.
        var runs = new RunHistoryStore(database).RunsInOrder(projectPath, runLimit, archivedOnly: true);
        var agents = runs.Select(run => run.Agent).OfType<string>().Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        // A revert needs the old version, the lost one and the return, so fewer than three runs
        // cannot show one.
        if (runs.Count < 3)
        {
            return new LostUpdateReport([], runs.Count, agents,
                $"Only {runs.Count} archived run(s) to look at; a lost update shows only across three or more. Keep running the tests with 'agent' set.");
        }

        var snapshots = new SourceSnapshotService(database);
        var trees = runs.Select(run => run.SourceManifestId).Distinct()
            .ToDictionary(id => id!.Value, id => snapshots.FileHashes(id));
        var lost = new List<LostUpdate>();
        foreach (var path in trees.Values.SelectMany(tree => tree.Keys).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            // Null marks a run whose tree lacks the path.
            var versions = runs.Select(run => trees[run.SourceManifestId!.Value].GetValueOrDefault(path)).ToList();
            for (var k = 2; k < runs.Count; k++)
            {
                var previous = versions[k - 1];
                if (versions[k] is null || previous is null || previous == versions[k])
                {
                    continue;
                }
                // The run that introduced the version that run k threw away.
                var introduced = k - 1;
                // Example: the versions are A, A, B, B, A and k = 4. introduced walks back from 3
                // to 2, and A appears in the first two runs. Run 3's B is reported as lost,
                // written by run 2's agent and discarded by run 4, with the gap between the finish
                // times of runs 2 and 4.
                while (introduced > 0 && versions[introduced - 1] == previous)
                {
                    introduced--;
                }
                // Only versions from before the introduction count, so a content never seen
                // earlier is treated as a normal edit.
                if (versions.Take(introduced).Contains(versions[k]))
                {
                    lost.Add(new LostUpdate(path, runs[k - 1].Id, runs[introduced].Agent ?? UnknownAgent,
                        runs[k].Id, runs[k].Agent ?? UnknownAgent, runs[k].FinishedAt - runs[introduced].FinishedAt));
                }
            }
        }
        return new LostUpdateReport(lost, runs.Count, agents, null);
    }
}
