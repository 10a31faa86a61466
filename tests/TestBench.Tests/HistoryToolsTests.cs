/*
 * Queries one recorded history through the history tools: notes, run listing, last-good search,
 * run comparison, reading archived files and restoring them. xUnit creates a new instance per
 * test, so the constructor rebuilds the database, sample copy and runs for every test. Runs 1 and
 * 2 go through Scratch.Record as alice and bob. Run 3 is saved straight through RunRecorder, with
 * no agent.
 */
using TestBench.Core.History;
using TestBench.Core.Model;
using TestBench.Mcp;
using Xunit;

namespace TestBench.Tests;

/// Three runs of a sample copy: an edit between the first two, and a last run recorded without its source.
public class HistoryToolsTests
{
    /// <summary>
    /// Field initializers run for every test instance, so no test sees another's database or edits.
    /// </summary>
    private readonly string database = Scratch.Database();
    private readonly string sample = Scratch.Sample();
    /// <summary>
    /// This is Calculator.cs as first copied, before the constructor edits it; archived and
    /// restored content is compared against it.
    /// </summary>
    private readonly string original;

    public HistoryToolsTests()
    {
        var calculator = Path.Combine(sample, "Calculator.cs");
        original = File.ReadAllText(calculator);
        // In run 1, T.Gone exists only here and T.Fix fails. The row name T.Rows(a: 1) carries
        // arguments, so queries for T.Rows can reach it.
        Scratch.Record(database, sample, "alice",
            ("T.Add", TestStatus.Passed, "2"), ("T.Print", TestStatus.Passed, "area: 4"), ("T.Fix", TestStatus.Failed, null),
            ("T.Gone", TestStatus.Passed, null), ("T.Rows(a: 1)", TestStatus.Passed, null));
        // Changing a + b to a - b alters Calculator.cs before run 2 is captured, so the two
        // archives differ in that file and in the new New.cs.
        File.WriteAllText(calculator, original.Replace("a + b", "a - b"));
        File.WriteAllText(Path.Combine(sample, "New.cs"), "// new\n");
        // Run 2 flips T.Add and T.Rows(a: 1) to failed and T.Fix to passed. It also changes
        // T.Print's output, drops T.Gone and adds T.New.
        Scratch.Record(database, sample, "bob",
            ("T.Add", TestStatus.Failed, "2"), ("T.Print", TestStatus.Passed, "area: 5"), ("T.Fix", TestStatus.Passed, null),
            ("T.New", TestStatus.Passed, null), ("T.Rows(a: 1)", TestStatus.Failed, null));
        // The false flag and null manifest mean run 3 has no archived source, and its only result
        // is a passing T.Add.
        new RunRecorder(database).SaveRun(new TestRun([new TestResult("T.Add", TestStatus.Passed, TimeSpan.Zero, null, null, null)],
            TimeSpan.Zero, "dotnet test", null, false), Path.Combine(sample, "Sample.csproj"), false, null, null, null);
    }

    [Fact]
    public void ListRunsShowsNewestFirstWithRecordedNotes()
    {
        // A note attaches only to an existing run; an unknown id returns a message instead of
        // throwing.
        Assert.Equal("Note recorded on run 2.", TestHistoryTools.RecordNote(2, "broke Add", database));
        Assert.Equal("No run 9 was found.", TestHistoryTools.RecordNote(9, "nothing", database));

        // A limit of 2 keeps the two newest runs, 3 then 2.
        var runs = TestHistoryTools.ListRuns(sample, limit: 2, databasePath: database).Runs;

        Assert.Equal([3L, 2L], runs.Select(run => run.RunId));
        // Run 3 reports SourceCaptured false because it was saved without a manifest.
        Assert.Equal(("broke Add", "bob", false, true), (runs[1].Note, runs[1].Agent, runs[0].SourceCaptured, runs[1].SourceCaptured));
        // Runs are filtered by project, so a folder with no recorded runs gets an empty list
        // rather than an error.
        Assert.Empty(TestHistoryTools.ListRuns(Scratch.Folder(), databasePath: database).Runs);
    }

    [Fact]
    public void FindLastGoodRunFindsWholeRunsAndSingleTests()
    {
        // Run 3 is the only run without a failing result, so it is the last good run. Runs 1 and 2
        // each hold a failure.
        Assert.Equal(3, TestHistoryTools.FindLastGoodRun(sample, databasePath: database).Run?.RunId);
        // T.Rows reaches T.Rows(a: 1), which passed in run 1, failed in run 2 and is absent from
        // run 3, so run 1 is found.
        Assert.Equal(1, TestHistoryTools.FindLastGoodRun(test: "T.Rows", databasePath: database).Run?.RunId);
        Assert.Null(TestHistoryTools.FindLastGoodRun(test: "T.Never", databasePath: database).Run);
    }

    [Fact]
    public void CompareRunsSortsTestsAndFilesIntoTheirCategories()
    {
        // Comparing run 1 to run 2 sorts every test and file into one category, in the orders
        // shown.
        var comparison = TestHistoryTools.CompareRuns(1, 2, databasePath: database);

        Assert.Equal([new TestStatusChange("T.Add", "Passed", "Failed"), new TestStatusChange("T.Rows(a: 1)", "Passed", "Failed")], comparison.Broke);
        Assert.Equal([new TestStatusChange("T.Fix", "Failed", "Passed")], comparison.Fixed);
        Assert.Equal(["T.New"], comparison.AddedTests);
        Assert.Equal(["T.Gone"], comparison.RemovedTests);
        Assert.Equal(["T.Print"], comparison.OutputChanged);
        // File changes come from the two source archives, as Modified or Added with paths relative
        // to the sample folder.
        Assert.Equal(["Modified: Calculator.cs", "Added: New.cs"], comparison.ChangedFiles);
        Assert.Null(comparison.Note);

        // Test categories still work against run 3, but files cannot be listed, and the note says
        // why.
        Assert.Equal("Run 3 has no archived source, so changed files cannot be listed.", TestHistoryTools.CompareRuns(2, 3, databasePath: database).Note);
        Assert.Equal("Run 7 was not found. Use list_runs to see the recorded runs.", TestHistoryTools.CompareRuns(7, 2, databasePath: database).Note);
    }

    [Fact]
    public void CodeAtRunReadsArchivedFilesBack()
    {
        // contains is matched case-insensitively against archived paths, so CALC finds
        // Calculator.cs, and limit 1 caps the list.
        Assert.Equal(["Calculator.cs"], TestHistoryTools.ListFilesAtRun(1, contains: "CALC", limit: 1, databasePath: database).Files);
        Assert.Equal("No source was archived for that run.", TestHistoryTools.ListFilesAtRun(3, databasePath: database).Note);

        Assert.Equal(original, TestHistoryTools.CodeAtRun(1, "Calculator.cs", databasePath: database).Content);
        // With maxChars 10, the content keeps the first ten characters, then a newline and a
        // truncation marker.
        Assert.StartsWith(original[..10] + "\n... [truncated", TestHistoryTools.CodeAtRun(1, "Calculator.cs", maxChars: 10, databasePath: database).Content);
        // A path that matches no archived file exactly returns no content, and the note suggests a
        // close archived path instead.
        var nearMiss = TestHistoryTools.CodeAtRun(1, @"src\Calculator.cs", databasePath: database);
        Assert.Null(nearMiss.Content);
        Assert.EndsWith("did you mean: Calculator.cs?", nearMiss.Note);
        Assert.Throws<ArgumentException>(() => TestHistoryTools.CodeAtRun(1, " ", databasePath: database));
    }

    [Fact]
    public void RestoreFilesFromRunKeepsDifferingFilesUnlessOverwriting()
    {
        var scratch = Scratch.Folder();
        // Restoring into an empty folder writes run 1's Calculator.cs. Missing.cs is not in that
        // archive, so it counts as skipped.
        var restored = TestHistoryTools.RestoreFilesFromRun(1, ["Calculator.cs", "Missing.cs"], scratch, databasePath: database);
        Assert.Equal((1, 1), (restored.Written, restored.Skipped));
        Assert.Equal(original, File.ReadAllText(Path.Combine(scratch, "Calculator.cs")));

        // The sample's Calculator.cs still holds the a - b edit and differs from run 1, so it is
        // kept, with a reason that mentions overwrite.
        var kept = TestHistoryTools.RestoreFilesFromRun(1, ["Calculator.cs"], sample, databasePath: database);
        Assert.Equal(0, kept.Written);
        Assert.Contains("overwrite", kept.Files[0].Reason);
        Assert.NotEqual(original, File.ReadAllText(Path.Combine(sample, "Calculator.cs")));

        // overwrite true replaces the differing file with run 1's content.
        Assert.Equal(1, TestHistoryTools.RestoreFilesFromRun(1, ["Calculator.cs"], sample, overwrite: true, databasePath: database).Written);
        Assert.Equal(original, File.ReadAllText(Path.Combine(sample, "Calculator.cs")));
    }
}
