/*
 * Covers replaying an archived run, bisecting changed files to find which one broke a test, and
 * finding when a test went from passing to failing. Each instance gets its own database and sample
 * copy from its field initializers, so run ids start at 1 in every test. ReplayRun and BisectTest
 * rerun the sample for real. WhenDidThisBreak works only from runs recorded by Scratch.Record and
 * the file changes between their archives.
 */
using TestBench.Core.Model;
using TestBench.Mcp;
using Xunit;

namespace TestBench.Tests;

public class ReplayAndBisectTests
{
    private readonly string database = Scratch.Database();
    private readonly string sample = Scratch.Sample();

    [Fact]
    public async Task ReplayRunReproducesTheRecordedResults()
    {
        // This real run of the sample becomes run 1, with its source archived.
        await TestExecutionTools.RunTests(sample, databasePath: database);

        var replay = await TestAnalysisTools.ReplayRun(1, databasePath: database);

        // Replaying rebuilds run 1 from its archive, and all six results match; the summary
        // doubles as the failure message.
        Assert.True(replay.ArchiveProvenComplete, replay.Summary);
        Assert.Equal(6, replay.MatchedTests);
        // Without a target, the replay goes into a replays folder beside the database, named from
        // the run id.
        Assert.StartsWith(Path.Combine(Path.GetDirectoryName(database)!, "replays", "run-1-"), replay.Directory);

        var target = Scratch.Folder();
        // materializeOnly writes the four archived files into the target without running anything.
        Assert.StartsWith("Wrote the 4 archived file(s)", (await TestAnalysisTools.ReplayRun(1, target, materializeOnly: true, databasePath: database)).Summary);
        File.AppendAllText(Path.Combine(target, "Calculator.cs"), "// mine\n");
        // Once a file in the target has been edited, replaying there is refused and no test is
        // matched.
        var refused = await TestAnalysisTools.ReplayRun(1, target, databasePath: database);
        Assert.StartsWith("1 file(s) in", refused.Summary);
        Assert.Equal(0, refused.MatchedTests);
        Assert.StartsWith("Run 5 was not found.", (await TestAnalysisTools.ReplayRun(5, databasePath: database)).Summary);
    }

    [Fact]
    public async Task BisectTestProvesWhichOfThreeChangedFilesBrokeTheTest()
    {
        const string test = "Sample.CalculatorTests.AddsNumbers";
        // Run 1 is the good run. The three edits below all land in run 2, where the test fails.
        await TestExecutionTools.RunTests(sample, databasePath: database);
        var calculator = Path.Combine(sample, "Calculator.cs");
        File.WriteAllText(calculator, File.ReadAllText(calculator).Replace("a + b", "a - b"));
        File.AppendAllText(Path.Combine(sample, "Unused.cs"), "// unrelated\n");
        File.WriteAllText(Path.Combine(sample, "Extra.cs"), "namespace Sample;\n\npublic static class Extra;\n");
        Scratch.Record(database, sample, null, (test, TestStatus.Failed, null));
        Assert.Equal(3, TestAnalysisTools.WhenDidThisBreak(test, databasePath: database).CandidateCount);

        var result = await TestAnalysisTools.BisectTest(test, databasePath: database);

        Assert.True(result.Proven, result.Summary);
        Assert.Equal(["Calculator.cs"], result.CulpritFiles);
        Assert.Equal((1L, 2L, 3), (result.GoodRunId, result.BadRunId, result.CandidateCount));
        // The first trial applies none of the changes and must pass, which confirms the good
        // baseline before the three files are narrowed to Calculator.cs.
        Assert.Equal("Trial 1: 0 of 3 changed file(s) applied -> Passed", result.Trials[0]);
    }

    [Fact]
    public void WhenDidThisBreakFindsTheLatestPassToFailTransition()
    {
        // A name that was never recorded gives a summary pointing to discover_tests.
        Assert.EndsWith("was never recorded. Check the name with discover_tests.", TestAnalysisTools.WhenDidThisBreak("T.M", databasePath: database).Summary);
        // T.M reaches its rows; one failing row and no pass means there is no transition yet.
        Scratch.Record(database, sample, null, ("T.M(a: 1)", TestStatus.Failed, null));
        Assert.Contains("never passed", TestAnalysisTools.WhenDidThisBreak("T.M", databasePath: database).Summary);
        // Run 2 passes both rows, so a pass exists but no failure follows it.
        Scratch.Record(database, sample, null, ("T.M(a: 1)", TestStatus.Passed, null), ("T.M(a: 2)", TestStatus.Passed, null));
        Assert.Contains("never failed right after passing", TestAnalysisTools.WhenDidThisBreak("T.M", databasePath: database).Summary);
        // In runs 3 to 6, row a: 2 fails in run 3 and run 4 lacks T.M entirely. Row a: 1 passes in
        // run 5 and fails in run 6, after Unused.cs is edited.
        Scratch.Record(database, sample, null, ("T.M(a: 1)", TestStatus.Passed, null), ("T.M(a: 2)", TestStatus.Failed, null));
        Scratch.Record(database, sample, null, ("T.Other", TestStatus.Passed, null));
        Scratch.Record(database, sample, null, ("T.M(a: 1)", TestStatus.Passed, null));
        File.AppendAllText(Path.Combine(sample, "Unused.cs"), "// edit\n");
        Scratch.Record(database, sample, null, ("T.M(a: 1)", TestStatus.Failed, null));

        var result = TestAnalysisTools.WhenDidThisBreak("T.M", databasePath: database);

        // The latest transition, 5 to 6, is reported as proven, and Trials lists the single file
        // change between the two archives.
        Assert.Equal((5L, 6L, true), (result.GoodRunId, result.BadRunId, result.Proven));
        Assert.Equal(["Modified: Unused.cs"], result.Trials);
        // Naming one row narrows the search to it, which finds its own 2 to 3 transition.
        var row = TestAnalysisTools.WhenDidThisBreak("T.M(a: 2)", databasePath: database);
        Assert.Equal((2L, 3L), (row.GoodRunId, row.BadRunId));
    }
}
