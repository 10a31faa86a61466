/*
 * Integration tests for the analysis tools: lost updates, output drift, baselines, session history
 * and flaky-test detection. Each test records runs into a scratch history database over a sample
 * folder and then checks the tool's structured result. Editing source files between recordings
 * lets each test control what every archived tree contains.
 */
using TestBench.Core.History;
using TestBench.Core.Model;
using TestBench.Mcp;
using Xunit;

namespace TestBench.Tests;

public class AnalysisToolsTests
{
    /// <summary>
    /// These are fresh for each test, since xUnit creates a new class instance for every test
    /// method.
    /// </summary>
    private readonly string database = Scratch.Database();
    private readonly string sample = Scratch.Sample();

    private void Write(string file, string content) => File.WriteAllText(Path.Combine(sample, file), content);

    [Fact]
    public void FindLostUpdatesReportsContentPutBackToAnEarlierVersion()
    {
        // The trace: run 1 (alice) stores Unused A, and run 2 (bob) sets it to B and Calculator to
        // 1. Run 3 (alice) puts Unused back to A, discarding bob's B, and sets Calculator to 2.
        // Run 4 (alice) puts Calculator back to 1, discarding run 3's 2. That gives two lost
        // updates, one of them across agents.
        Write("Unused.cs", "A");
        Scratch.Record(database, sample, "alice");
        Assert.StartsWith("Only 1 archived run(s)", TestAnalysisTools.FindLostUpdates(databasePath: database).Note);
        Write("Unused.cs", "B");
        Write("Calculator.cs", "1");
        Scratch.Record(database, sample, "bob");
        Write("Unused.cs", "A");
        Write("Calculator.cs", "2");
        Scratch.Record(database, sample, "alice");
        Write("Calculator.cs", "1");
        Scratch.Record(database, sample, "alice");

        var all = TestAnalysisTools.FindLostUpdates(sample, databasePath: database);
        var crossAgent = TestAnalysisTools.FindLostUpdates(sample, crossAgentOnly: true, databasePath: database);

        Assert.Equal((2, 1, 4), (all.Found, all.CrossAgent, all.RunsExamined));
        Assert.Equal(["alice", "bob"], all.Agents);
        var lost = Assert.Single(crossAgent.LostUpdates);
        Assert.Equal(("Unused.cs", 2L, "bob", 3L, "alice", true), (lost.Path, lost.LostInRunId, lost.LostByAgent, lost.OverwrittenByRunId, lost.OverwrittenByAgent, lost.DifferentAgents));
        var sameAgent = all.LostUpdates.Single(update => update.Path == "Calculator.cs");
        Assert.Equal((3L, "alice", 4L, false), (sameAgent.LostInRunId, sameAgent.LostByAgent, sameAgent.OverwrittenByRunId, sameAgent.DifferentAgents));
    }

    [Fact]
    public void OutputDriftShowsLineDiffsSilentChangesFirst()
    {
        // T.Quiet and T.Same appear in runs 1 and 3 but not in run 2. The expectations show they
        // are compared with run 1's output instead of being counted as new.
        Scratch.Record(database, sample, null, ("T.Loud", TestStatus.Passed, "x"), ("T.Quiet", TestStatus.Passed, "a\nb\nc\nd\ne\nf"), ("T.Same", TestStatus.Passed, "s"));
        Scratch.Record(database, sample, null, ("T.Loud", TestStatus.Passed, "x"), ("T.New", TestStatus.Passed, null));
        Scratch.Record(database, sample, null, ("T.Loud", TestStatus.Failed, "y"), ("T.Quiet", TestStatus.Passed, "a\r\nb\r\nX\r\nd\r\ne\r\nf"), ("T.Same", TestStatus.Passed, "s"));

        var drift = TestAnalysisTools.OutputDrift(contextLines: 1, databasePath: database);

        Assert.Equal((2L, 3L, 1), (drift.BeforeRunId, drift.AfterRunId, drift.SilentChanges));
        // T.Quiet comes first as the silent change because it kept passing, while T.Loud went from
        // Passed to Failed.
        Assert.Equal(["T.Quiet", "T.Loud"], drift.Drifts.Select(test => test.FullyQualifiedName));
        // Run 3's Windows line endings produce no diff lines; only c to X differs, and
        // contextLines 1 keeps one unchanged line on each side.
        Assert.Equal("  b\n- c\n+ X\n  d", drift.Drifts[0].Diff);
        Assert.Equal(["T.New"], drift.MissingTests);
        Assert.Equal("Against run 2, 2 test(s) printed something different in run 3, 1 of them while still passing. 0 test(s) are new and 1 missing.", drift.Summary);

        var againstFirst = TestAnalysisTools.OutputDrift(runId: 2, againstRunId: 1, databasePath: database);
        Assert.Empty(againstFirst.Drifts);
        Assert.Equal(["T.New"], againstFirst.NewTests);
        Assert.Equal(["T.Quiet", "T.Same"], againstFirst.MissingTests);
    }

    [Fact]
    public void BaselinesPinTheLatestRunAndMoveWhenSetAgain()
    {
        Assert.Equal("No runs have been recorded yet, so there is nothing to pin.", TestAnalysisTools.SetBaseline(databasePath: database));
        Scratch.Record(database, sample, null, ("T.A", TestStatus.Passed, "old"));
        Scratch.Record(database, sample, null, ("T.A", TestStatus.Passed, "new"));

        // Pinning default again moves it to run 1 and, as the listing below shows, drops the first
        // note.
        TestAnalysisTools.SetBaseline(runId: 2, note: "first pin", databasePath: database);
        Assert.Equal("Baseline 'default' now points at run 1. Call output_drift with baseline=\"default\" to see everything that has changed since.",
            TestAnalysisTools.SetBaseline(runId: 1, databasePath: database));
        // With no runId given, release pins the latest run, which is 2.
        TestAnalysisTools.SetBaseline(name: "release", note: "shipped", databasePath: database);

        Assert.Equal([("default", 1L, (string?)null), ("release", 2L, "shipped")],
            TestAnalysisTools.ListBaselines(database).Select(pin => (pin.Name, pin.RunId, pin.Note)));
        var drift = TestAnalysisTools.OutputDrift(baseline: "default", databasePath: database);
        // T.A printed old in run 1 and new in run 2 while passing both times, which is the one
        // silent change.
        Assert.Equal((1L, "default", 1), (drift.BeforeRunId, drift.BaselineName, drift.SilentChanges));
        Assert.StartsWith("No baseline named 'missing'.", TestAnalysisTools.OutputDrift(baseline: "missing", databasePath: database).Summary);
    }

    [Fact]
    public void SessionHistorySplitsAtIdleGapsAndExportsHtml()
    {
        Scratch.Record(database, sample, "alice", ("T.A", TestStatus.Passed, null));
        Scratch.Record(database, sample, "bob", ("T.A", TestStatus.Failed, null));
        Scratch.Record(database, sample, "alice", ("T.A", TestStatus.Passed, null));
        using (var history = HistoryDatabase.Open(database))
        {
            // Shifts run 1's finish back by an hour's worth of ticks, opening a gap before run 2
            // that is above 30 minutes and below 90.
            history.Execute("UPDATE runs SET finished_utc = finished_utc - $hour WHERE id = 1", ("$hour", TimeSpan.FromHours(1).Ticks));
        }
        var report = Path.Combine(Scratch.Folder(), "out", "report.html");

        var result = TestAnalysisTools.SessionHistory(idleGapMinutes: 30, exportPath: report, databasePath: database);

        Assert.Equal(2, result.Sessions);
        // Run 2 opens the second session but is still compared with run 1 for Broke.
        Assert.Contains("run 2 (bob): 0 passed, 1 failed, 0 skipped. Broke: T.A.", result.Narrative);
        Assert.Contains("run 3 (alice): 1 passed, 0 failed, 0 skipped. Fixed: T.A.", result.Narrative);
        Assert.Contains("2 run(s), agents: bob, alice.", result.Narrative);
        Assert.Equal(1, TestAnalysisTools.SessionHistory(idleGapMinutes: 90, databasePath: database).Sessions);
        Assert.Equal(report, result.ReportPath);
        Assert.StartsWith("<!DOCTYPE html>", File.ReadAllText(report));
    }

    [Fact]
    public void FindFlakyTestsProvesFlipsOnAnIdenticalTreeAndFindsLikelyOnesWithTheImpactMap()
    {
        const string flaky = "Sample.CalculatorTests.AddsRows", likely = "Sample.CalculatorTests.AddsNumbers", edited = "Sample.CalculatorTests.PrintsArea";
        // Runs 1 and 2 share one source tree, so flaky's pass followed by a fail is a proven flip.
        Scratch.Record(database, sample, null, (flaky, TestStatus.Passed, null), (likely, TestStatus.Passed, null), (edited, TestStatus.Passed, null));
        Scratch.Record(database, sample, null, (flaky, TestStatus.Failed, null), (likely, TestStatus.Passed, null), (edited, TestStatus.Passed, null));
        // Only Unused.cs, which AddsNumbers cannot reach, changes before run 3, so that flip is
        // only likely. PrintsArea flips after Calculator.cs, which it does reach, is edited, and
        // the expected result leaves it out.
        Write("Unused.cs", "// unrelated");
        Scratch.Record(database, sample, null, (likely, TestStatus.Failed, null), (edited, TestStatus.Passed, null));
        Write("Calculator.cs", File.ReadAllText(Path.Combine(sample, "Calculator.cs")) + "// edited");
        Scratch.Record(database, sample, null, (edited, TestStatus.Failed, null));

        var proven = Assert.Single(TestAnalysisTools.FindFlakyTests(databasePath: database).Tests);
        // Builds the impact map that the second FindFlakyTests call needs for the likely verdict.
        TestAnalysisTools.UntestedCode(sample);
        var result = TestAnalysisTools.FindFlakyTests(sample, databasePath: database);

        // Flaky appears only in runs 1 and 2, which gives two runs observed and one flip.
        Assert.Equal((flaky, "Proven", 1, 2), (proven.FullyQualifiedName, proven.Confidence, proven.Flips, proven.RunsObserved));
        Assert.Equal(["Run 1 Passed -> run 2 Failed: identical source tree"], proven.Evidence);
        Assert.Equal([(flaky, "Proven"), (likely, "Likely")], result.Tests.Select(test => (test.FullyQualifiedName, test.Confidence)));
    }
}
