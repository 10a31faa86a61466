/*
 * Reads runs and results from the history database and holds the SQL and text helpers that the
 * detectors share. ReadRun maps run rows from the RunColumns list, and Results maps result rows in
 * insertion order. CompareRuns, ResultsByName and the static helpers turn those rows into status
 * changes, name-keyed maps and normalised output. Project filters pass through
 * ProjectLocator.NormalizeForHistory and compare without case, the same normalisation RunRecorder
 * applies when storing a run.
 */
using Microsoft.Data.Sqlite;
using TestBench.Core.Model;

namespace TestBench.Core.History;

public sealed record RunComparison(
    long RunA,
    long RunB,
    IReadOnlyList<TestStatusChange> Broke,
    IReadOnlyList<TestStatusChange> Fixed,
    IReadOnlyList<string> AddedTests,
    IReadOnlyList<string> RemovedTests,
    IReadOnlyList<string> OutputChanged,
    IReadOnlyList<FileChange> ChangedFiles,
    string? Warning);

/// Reads recorded runs and their results; the helpers the analysis classes share live here once.
public sealed class RunHistoryStore(HistoryDatabase database)
{
    /// <summary>
    /// The column order is the index order ReadRun reads by, so the two must change together.
    /// </summary>
    private const string RunColumns =
        "id, project_path, finished_utc, duration_seconds, passed, failed, skipped, agent, note, manifest_id";

    /// A result row of the test $test, or of one of its rows when it is a theory.
    internal const string MatchesTest = "(name = $test OR substr(name, 1, length($test) + 1) = $test || '(')";

    internal HistoryDatabase Database => database;

    /// <summary>
    /// Newest first, across all projects.
    /// </summary>
    public IReadOnlyList<RunRecord> RecentRuns(int limit) =>
        database.Query($"SELECT {RunColumns} FROM runs ORDER BY id DESC LIMIT $limit", ReadRun, ("$limit", limit));

    public RunRecord? LatestRun() => RecentRuns(1).FirstOrDefault();

    /// A theory's rows count under its method name; a run counts when the test passed there and no row failed.
    public RunRecord? FindLastRunWhereTestPassed(string test) =>
        database.Scalar(
            $"""
            SELECT run_id FROM results WHERE {MatchesTest}
            GROUP BY run_id HAVING SUM(status = 'Passed') > 0 AND SUM(status = 'Failed') = 0
            ORDER BY run_id DESC LIMIT 1
            """,
            ("$test", test)) is long id ? Run(id) : null;

    /// No failures, at least one pass and no runner failure.
    public RunRecord? FindLastFullyPassingRun(string? projectPath) =>
        database.Query(
            $"""
            SELECT {RunColumns} FROM runs
            WHERE failed = 0 AND passed > 0 AND runner_failure = 0 AND ($project IS NULL OR project_path = $project COLLATE NOCASE)
            ORDER BY id DESC LIMIT 1
            """,
            ReadRun, ("$project", ProjectLocator.NormalizeForHistory(projectPath))).FirstOrDefault();

    /// <summary>
    /// Null both for a run without a manifest and for an unknown run id.
    /// </summary>
    public long? ManifestFor(long runId) =>
        (long?)database.Scalar("SELECT manifest_id FROM runs WHERE id = $id", ("$id", runId));

    /// <summary>
    /// True only when a run with that id exists and was updated.
    /// </summary>
    public bool SetNote(long runId, string note) =>
        database.Execute("UPDATE runs SET note = $note WHERE id = $id", ("$note", note), ("$id", runId)) > 0;

    public RunComparison CompareRuns(long runA, long runB)
    {
        var first = Run(runA);
        var second = Run(runB);
        if (first is null || second is null)
        {
            // A missing id returns an empty comparison with a warning; when both ids are missing,
            // runA is the one named.
            return new RunComparison(runA, runB, [], [], [], [], [], [],
                $"Run {(first is null ? runA : runB)} was not found. Use list_runs to see the recorded runs.");
        }

        var before = ResultsByName(runA);
        var after = ResultsByName(runB);
        var common = after.Values.Where(test => before.ContainsKey(test.FullyQualifiedName))
            .Select(test => (Before: before[test.FullyQualifiedName], After: test)).ToList();
        // The first run without archived source, with runA checked before runB. When either run
        // lacks one, the changed files are left empty and the warning names that run.
        var missing = new[] { first, second }.FirstOrDefault(run => run.SourceManifestId is null);

        // Broke and Fixed cover only switches between Passed and Failed. OutputChanged lists tests
        // whose status held but whose normalised output differs, so a test whose status changed is
        // never listed there.
        return new RunComparison(
            runA,
            runB,
            Changes(common, TestStatus.Passed, TestStatus.Failed),
            Changes(common, TestStatus.Failed, TestStatus.Passed),
            after.Keys.Where(name => !before.ContainsKey(name)).ToList(),
            before.Keys.Where(name => !after.ContainsKey(name)).ToList(),
            common.Where(pair => pair.Before.Status == pair.After.Status
                                 && Normalize(pair.Before.Output) != Normalize(pair.After.Output))
                .Select(pair => pair.After.FullyQualifiedName).ToList(),
            missing is null ? new SourceSnapshotService(database).Diff(first.SourceManifestId, second.SourceManifestId) : [],
            missing is null ? null : $"Run {missing.Id} has no archived source, so changed files cannot be listed.");
    }

    /// <summary>
    /// Null when no row has that id.
    /// </summary>
    internal RunRecord? Run(long runId) =>
        database.Query($"SELECT {RunColumns} FROM runs WHERE id = $id", ReadRun, ("$id", runId)).FirstOrDefault();

    /// The last limit runs of a project (all projects when null), oldest first.
    internal IReadOnlyList<RunRecord> RunsInOrder(string? projectPath, int limit, bool archivedOnly = false) =>
        database.Query(
            $"""
            SELECT {RunColumns} FROM runs
            WHERE ($project IS NULL OR project_path = $project COLLATE NOCASE) AND ($archived = 0 OR manifest_id IS NOT NULL)
            ORDER BY id DESC LIMIT $limit
            """,
            ReadRun, ("$project", ProjectLocator.NormalizeForHistory(projectPath)), ("$archived", archivedOnly),
            ("$limit", Math.Max(limit, 0))).AsEnumerable().Reverse().ToList();

    /// <summary>
    /// Ordering by rowid returns results in the order SaveRun inserted them. A status text that is
    /// not a TestStatus name makes Enum.Parse throw.
    /// </summary>
    internal IReadOnlyList<TestResult> Results(long runId) =>
        database.Query(
            "SELECT name, status, duration_ms, message, stack_trace, output FROM results WHERE run_id = $id ORDER BY rowid",
            reader => new TestResult(reader.GetString(0), Enum.Parse<TestStatus>(reader.GetString(1)),
                TimeSpan.FromMilliseconds(reader.GetDouble(2)), Text(reader, 3), Text(reader, 4), Text(reader, 5)),
            ("$id", runId));

    /// <summary>
    /// DistinctBy keeps the first row of a repeated name, so ToDictionary does not throw on a
    /// duplicate key.
    /// </summary>
    internal Dictionary<string, TestResult> ResultsByName(long runId) =>
        Results(runId).DistinctBy(test => test.FullyQualifiedName).ToDictionary(test => test.FullyQualifiedName);

    /// A test's status in a set of results; a theory's method name stands for all its rows, failing when any row fails.
    internal static TestStatus? StatusOf(IEnumerable<TestResult> results, string test)
    {
        // Matches the exact name or a theory row that starts with the name plus '(', compared
        // ordinally, so Ns.C.M does not pick up Ns.C.Method2.
        var statuses = results.Where(result => result.FullyQualifiedName == test
                                               || result.FullyQualifiedName.StartsWith(test + "(", StringComparison.Ordinal))
            .Select(result => result.Status).ToList();
        // Failed outranks Passed, which outranks everything else; with neither present, the first
        // matching row's status is used. Example: Passed, Skipped, Failed gives Failed; Skipped,
        // Skipped gives Skipped; no rows gives null.
        return statuses.Count == 0 ? null
            : statuses.Contains(TestStatus.Failed) ? TestStatus.Failed
            : statuses.Contains(TestStatus.Passed) ? TestStatus.Passed
            : statuses[0];
    }

    /// A theory row's arguments dropped: Ns.Class.Method(a: 1) gives Ns.Class.Method.
    internal static string StripArguments(string test) =>
        test.IndexOf('(') is var open and > 0 ? test[..open] : test;

    /// Output compared as text: null reads as empty and line endings are normalised.
    internal static string Normalize(string? output) => (output ?? string.Empty).ReplaceLineEndings("\n");

    /// <summary>
    /// Keeps the pairs that go exactly from one given status to the other and reports them under
    /// the newer result's name.
    /// </summary>
    private static List<TestStatusChange> Changes(
        IEnumerable<(TestResult Before, TestResult After)> pairs, TestStatus from, TestStatus to) =>
        pairs.Where(pair => pair.Before.Status == from && pair.After.Status == to)
            .Select(pair => new TestStatusChange(pair.After.FullyQualifiedName, from.ToString(), to.ToString()))
            .ToList();

    /// <summary>
    /// finished_utc holds ticks and is read back as a UTC DateTime; a NULL manifest_id becomes a
    /// null SourceManifestId.
    /// </summary>
    private static RunRecord ReadRun(SqliteDataReader reader) =>
        new(reader.GetInt64(0), reader.GetString(1), new DateTime(reader.GetInt64(2), DateTimeKind.Utc), reader.GetDouble(3),
            reader.GetInt32(4), reader.GetInt32(5), reader.GetInt32(6), Text(reader, 7), Text(reader, 8),
            reader.IsDBNull(9) ? null : reader.GetInt64(9));

    /// <summary>
    /// Maps SQL NULL to a C# null instead of reading it as a string.
    /// </summary>
    private static string? Text(SqliteDataReader reader, int column) => reader.IsDBNull(column) ? null : reader.GetString(column);
}
