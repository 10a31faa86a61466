namespace TestBench.Core.History;

public sealed record PostRunReport(long RunId, IReadOnlyList<LostUpdate> LostUpdates, DriftReport? Drift, IReadOnlyList<string> Warnings)
{
    public bool HasFindings => Warnings.Count > 0;

    public string Summary() =>
        HasFindings
            ? $"Run {RunId}: {LostUpdates.Count} discarded change(s) and {Drift?.Silent.Count ?? 0} silent output change(s). "
              + "Read the warnings; code_at_run and output_drift show the detail."
            : $"Run {RunId}: no discarded work and no silent output changes.";
}

/// The checks run after every archived run: did its tree discard work, did a passing test print something else.
public static class PostRunAnalyzer
{
    private const int RunWindow = 200;

    public static PostRunReport Analyze(string? databasePath, long runId, string? projectPath)
    {
        using var database = HistoryDatabase.Open(databasePath);
        return Analyze(database, runId, projectPath);
    }

    public static PostRunReport Analyze(HistoryDatabase database, long runId, string? projectPath)
    {
        // Without a project the run's own is used, so other projects' trees are not compared with this one.
        var project = projectPath ?? new RunHistoryStore(database).Run(runId)?.ProjectPath;
        var lost = new LostUpdateDetector(database).Detect(project, RunWindow).LostUpdates
            .Where(update => update.OverwritingRunId == runId).ToList();
        var drift = new OutputDriftDetector(database).AgainstPrevious(runId, contextLines: 2);
        var warnings = lost.Select(update => update.Describe())
            .Concat(drift.Silent.Select(silent =>
                $"{silent.FullyQualifiedName} still passes but printed something different than before; call output_drift to see how."))
            .ToList();
        return new PostRunReport(runId, lost, drift, warnings);
    }
}
