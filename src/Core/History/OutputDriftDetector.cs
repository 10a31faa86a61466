/*
 * Compares the printed output of tests across runs and keeps named baselines that point at runs.
 * Compare pairs tests by name between two runs. AgainstPrevious pairs each test with its newest
 * earlier result in the same project, and CompareToBaseline runs Compare from a pinned run. Each
 * pair goes through Drifts, which normalises both outputs and, when they differ, builds a line
 * diff trimmed to the requested context.
 */
using TestBench.Core.Model;

namespace TestBench.Core.History;

/// <summary>
/// CreatedUtcTicks holds the DateTime.UtcNow ticks from when the pin was set.
/// </summary>
public sealed record BaselinePin(string Name, long RunId, long CreatedUtcTicks, string? Note);

/// Kind is '-' for a removed line, '+' for an added one and ' ' for context.
public sealed record DiffLine(char Kind, string Text)
{
    public override string ToString() => $"{Kind} {Text}";
}

public sealed record OutputDrift(string FullyQualifiedName, string BeforeStatus, string AfterStatus, IReadOnlyList<DiffLine> Diff)
{
    /// Passed before and after: the output changed while the suite stayed green.
    public bool IsSilent => BeforeStatus == nameof(TestStatus.Passed) && AfterStatus == nameof(TestStatus.Passed);

    public string Summary() =>
        $"{FullyQualifiedName}: output changed" + (IsSilent ? " while still passing" : $", {BeforeStatus} -> {AfterStatus}");
}

public sealed record DriftReport(
    long BeforeRunId,
    long AfterRunId,
    string? BaselineName,
    IReadOnlyList<OutputDrift> Drifts,
    IReadOnlyList<string> AddedTests,
    IReadOnlyList<string> RemovedTests)
{
    public IReadOnlyList<OutputDrift> Silent => Drifts.Where(drift => drift.IsSilent).ToList();

    /// <summary>
    /// A BeforeRunId of 0 means AgainstPrevious found no earlier run.
    /// </summary>
    public string Summary =>
        (BaselineName is not null ? $"Against baseline '{BaselineName}' (run {BeforeRunId})"
            : BeforeRunId == 0 ? "With no earlier run to compare" : $"Against run {BeforeRunId}")
        + (Drifts.Count == 0
            ? $", no test's output changed in run {AfterRunId}."
            : $", {Drifts.Count} test(s) printed something different in run {AfterRunId}, {Silent.Count} of them while still passing.")
        + (AddedTests.Count + RemovedTests.Count > 0 ? $" {AddedTests.Count} test(s) are new and {RemovedTests.Count} missing." : string.Empty);
}

/// Compares what tests printed between runs, against the previous run or a pinned baseline.
public sealed class OutputDriftDetector(HistoryDatabase database)
{
    private const string DefaultBaseline = "default";

    public DriftReport Compare(long beforeRunId, long afterRunId, int contextLines)
    {
        var store = new RunHistoryStore(database);
        // ResultsByName keeps the first row for a repeated name, so a duplicated test is compared
        // once.
        var before = store.ResultsByName(beforeRunId);
        var after = store.ResultsByName(afterRunId);
        return new DriftReport(beforeRunId, afterRunId, null,
            Drifts(after.Values.Where(test => before.ContainsKey(test.FullyQualifiedName))
                .Select(test => (before[test.FullyQualifiedName], test)), contextLines),
            after.Keys.Where(name => !before.ContainsKey(name)).ToList(),
            before.Keys.Where(name => !after.ContainsKey(name)).ToList());
    }

    /// Each test against the latest earlier run of the same project that has it.
    public DriftReport AgainstPrevious(long runId, int contextLines)
    {
        var store = new RunHistoryStore(database);
        var run = store.Run(runId);
        var after = store.ResultsByName(runId);
        // Earlier runs of the same project come newest first. An unknown run gives an empty list
        // and so no comparisons.
        var earlier = run is null
            ? []
            : store.RunsInOrder(run.ProjectPath, int.MaxValue).Where(candidate => candidate.Id < runId).Reverse().ToList();
        var previous = new Dictionary<string, TestResult>();
        // Scanning stops once every test of the run has an earlier result. previous only gains
        // names taken from the run, so its count cannot pass after.Count.
        foreach (var candidate in earlier.TakeWhile(_ => previous.Count < after.Count))
        {
            foreach (var test in store.Results(candidate.Id).Where(test => after.ContainsKey(test.FullyQualifiedName)))
            {
                // TryAdd keeps the first hit, which is the newest earlier result for that name.
                previous.TryAdd(test.FullyQualifiedName, test);
            }
        }
        // BeforeRunId names the newest earlier run even when some tests were matched in older
        // ones. Missing tests are judged against that newest run only.
        return new DriftReport(earlier.FirstOrDefault()?.Id ?? 0, runId, null,
            Drifts(after.Values.Where(test => previous.ContainsKey(test.FullyQualifiedName))
                .Select(test => (previous[test.FullyQualifiedName], test)), contextLines),
            after.Keys.Where(name => !previous.ContainsKey(name)).ToList(),
            earlier.Count == 0 ? [] : store.ResultsByName(earlier[0].Id).Keys.Where(name => !after.ContainsKey(name)).ToList());
    }

    /// <summary>
    /// Returns null when no pin has exactly that name.
    /// </summary>
    public DriftReport? CompareToBaseline(long runId, string baseline, int contextLines) =>
        ListBaselines().FirstOrDefault(pin => pin.Name == baseline) is { } found
            ? Compare(found.RunId, runId, contextLines) with { BaselineName = found.Name }
            : null;

    /// Setting an existing name again moves that pin.
    public BaselinePin SetBaseline(long runId, string? name, string? note)
    {
        // A null or blank name pins under default.
        var pin = new BaselinePin(string.IsNullOrWhiteSpace(name) ? DefaultBaseline : name, runId, DateTime.UtcNow.Ticks, note);
        // name is the table's primary key, so INSERT OR REPLACE overwrites the existing row.
        database.Execute(
            "INSERT OR REPLACE INTO baselines (name, run_id, created_utc, note) VALUES ($name, $run, $created, $note)",
            ("$name", pin.Name), ("$run", runId), ("$created", pin.CreatedUtcTicks), ("$note", note));
        return pin;
    }

    public IReadOnlyList<BaselinePin> ListBaselines() =>
        database.Query("SELECT name, run_id, created_utc, note FROM baselines ORDER BY name",
            reader => new BaselinePin(reader.GetString(0), reader.GetInt64(1), reader.GetInt64(2),
                reader.IsDBNull(3) ? null : reader.GetString(3)));

    /// <summary>
    /// Normalisation makes CRLF and LF output equal and treats null as empty, so neither difference
    /// counts as drift.
    /// </summary>
    private static List<OutputDrift> Drifts(IEnumerable<(TestResult Before, TestResult After)> pairs, int contextLines) =>
        pairs.Where(pair => RunHistoryStore.Normalize(pair.Before.Output) != RunHistoryStore.Normalize(pair.After.Output))
            .Select(pair => new OutputDrift(pair.After.FullyQualifiedName, pair.Before.Status.ToString(), pair.After.Status.ToString(),
                LineDiff(RunHistoryStore.Normalize(pair.Before.Output), RunHistoryStore.Normalize(pair.After.Output), contextLines)))
            .ToList();

    /// A line diff by longest common subsequence, keeping contextLines unchanged lines around each change.
    internal static IReadOnlyList<DiffLine> LineDiff(string before, string after, int contextLines)
    {
        // The inputs arrive with newline-only endings; an empty string still yields one empty
        // line.
        var a = before.Split('\n');
        var b = after.Split('\n');
        // common[i, j] is the length of the longest common subsequence of a from i and b from j.
        // The extra row and column stay zero as the empty-suffix base.
        var common = new int[a.Length + 1, b.Length + 1];
        for (var i = a.Length - 1; i >= 0; i--)
        {
            for (var j = b.Length - 1; j >= 0; j--)
            {
                common[i, j] = a[i] == b[j] ? common[i + 1, j + 1] + 1 : Math.Max(common[i + 1, j], common[i, j + 1]);
            }
        }

        var lines = new List<DiffLine>();
        int x = 0, y = 0;
        while (x < a.Length || y < b.Length)
        {
            if (x < a.Length && y < b.Length && a[x] == b[y])
            {
                lines.Add(new DiffLine(' ', a[x++]));
                y++;
            }
            else if (x < a.Length && (y == b.Length || common[x + 1, y] >= common[x, y + 1]))
            {
                lines.Add(new DiffLine('-', a[x++]));
            }
            else
            {
                lines.Add(new DiffLine('+', b[y++]));
            }
        }

        var changed = lines.Select((line, index) => (line, index)).Where(pair => pair.line.Kind != ' ').Select(pair => pair.index).ToList();
        // A context line is kept when it lies within contextLines positions of any change in the
        // merged list, and negative values act as 0. Example: with contextLines 2 and a single
        // change at index 5, indices 3 to 7 are kept.
        return lines.Where((line, index) => line.Kind != ' '
                                            || changed.Any(change => Math.Abs(change - index) <= Math.Max(contextLines, 0)))
            .ToList();
    }
}
