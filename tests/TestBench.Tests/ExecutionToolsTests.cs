/*
 * Checks run summaries, archiving, history analysis and the mapping from TRX outcomes to test
 * statuses. RunTests and RunTest start a real dotnet test against a fresh copy of the sample.
 * CheckRun reads runs written straight into a scratch database by Scratch.Record, with source
 * edits made between those runs to create the cases under test. Each test uses its own database
 * and sample copy, so run ids start at 1 in each.
 */
using System.Xml.Linq;
using TestBench.Core.Execution;
using TestBench.Core.Model;
using TestBench.Mcp;
using Xunit;

namespace TestBench.Tests;

public class ExecutionToolsTests
{
    [Fact]
    public async Task RunTestsReportsFailuresAndArchivesTheRun()
    {
        // A new database per test keeps run ids starting at 1, which the RunId and archive note
        // checks below depend on.
        var database = Scratch.Database();

        var summary = await TestExecutionTools.RunTests(Scratch.Sample(), databasePath: database);

        // The sample yields six results: four passes, the single failure FailsOnPurpose and one
        // skip, with theory rows counted separately.
        Assert.Equal((4, 1, 1), (summary.Passed, summary.Failed, summary.Skipped));
        var failure = Assert.Single(summary.Failures);
        Assert.Equal("Sample.CalculatorTests.FailsOnPurpose", failure.FullyQualifiedName);
        Assert.Contains("Values differ", failure.Message);
        Assert.Contains("FailsOnPurpose", failure.StackTrace);
        // Output carries what the failing test wrote during its run.
        Assert.Equal("adding 1 and 1", failure.Output);
        Assert.Equal(1, summary.RunId);
        Assert.StartsWith("Archived as run 1.", summary.ArchiveNote);
        // Warnings is null, not empty, when the run has nothing to warn about.
        Assert.Null(summary.Warnings);
    }

    [Fact]
    public async Task RunTestRunsEveryRowOfATheoryAndRefusesABlankName()
    {
        var sample = Scratch.Sample();

        // Naming the theory without arguments runs both of its rows, so two passes come back.
        // skipArchive keeps the run out of history, and the note says so.
        var summary = await TestExecutionTools.RunTest(sample, "Sample.CalculatorTests.AddsRows", skipArchive: true);

        Assert.Equal((2, 0), (summary.Passed, summary.Failed));
        Assert.Equal("This run was not archived.", summary.ArchiveNote);
        // A name made only of whitespace is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => TestExecutionTools.RunTest(sample, " "));

        // Appending invalid code makes the build fail. The tool then returns a summary with
        // RunnerFailure set and the compiler output, rather than throwing.
        File.AppendAllText(Path.Combine(sample, "Unused.cs"), "broken;");
        var broken = await TestExecutionTools.RunTest(sample, "Sample.CalculatorTests.AddsRows", skipArchive: true);
        Assert.True(broken.RunnerFailure);
        Assert.Contains("error CS", broken.RunnerOutput);
    }

    [Fact]
    public void CheckRunReportsDiscardedWorkAndSilentOutputChanges()
    {
        var database = Scratch.Database();
        var sample = Scratch.Sample();
        var file = Path.Combine(sample, "Unused.cs");
        var original = File.ReadAllText(file);
        // Each Record captures the sample as it is on disk at that moment. Bob's run 2 sees his
        // extra line in Unused.cs, and alice's run 3 is taken after the file is put back, which
        // discards that line.
        Scratch.Record(database, sample, "alice", ("T.Prints", TestStatus.Passed, "area: 4"));
        File.WriteAllText(file, original + "// bob's work\n");
        Scratch.Record(database, sample, "bob", ("T.Prints", TestStatus.Passed, "area: 4"));
        File.WriteAllText(file, original);
        var last = Scratch.Record(database, sample, "alice", ("T.Prints", TestStatus.Passed, "total area: 4"));

        // Without a run id, CheckRun examines the latest run, here run 3.
        var result = TestAnalysisTools.CheckRun(databasePath: database);

        Assert.Equal(last, result.RunId);
        var lost = Assert.Single(result.LostUpdates);
        // The lost update names the file, the run where the discarded content was recorded (2),
        // who wrote it (bob) and whose run overwrote it (alice).
        Assert.Equal(("Unused.cs", 2L, "bob", "alice"), (lost.Path, lost.LostInRunId, lost.LostByAgent, lost.OverwrittenByAgent));
        // T.Prints still passes, but its output went from 'area: 4' to 'total area: 4', which
        // counts as drift. The lost update and the drift make two warnings.
        Assert.Equal(["T.Prints: output changed while still passing"], result.DriftedTests);
        Assert.Equal(2, result.Warnings.Count);
        // At bob's run 2 nothing has yet been overwritten and the output matches run 1, so there
        // are no warnings.
        Assert.Empty(TestAnalysisTools.CheckRun(runId: 2, databasePath: database).Warnings);
    }

    [Fact]
    public void TrxOutcomesMapToStatuses()
    {
        XNamespace trx = "http://microsoft.com/schemas/VisualStudio/TeamTest/2010";
        var document = new XDocument(new XElement(trx + "TestRun", new XElement(trx + "Results",
            new[] { "Passed", "NotExecuted", "Failed", "Error", "Timeout", "Aborted", "InProgress" }.Select(outcome =>
                new XElement(trx + "UnitTestResult", new XAttribute("testName", outcome), new XAttribute("outcome", outcome),
                    new XAttribute("duration", "00:00:01.5000000"),
                    new XElement(trx + "Output", new XElement(trx + "StdOut", "out"),
                        new XElement(trx + "ErrorInfo", new XElement(trx + "Message", "m"), new XElement(trx + "StackTrace", "s"))))))));

        // The seven outcomes map in order: Passed to Passed, NotExecuted to Skipped, Failed,
        // Error, Timeout and Aborted all to Failed, and InProgress to NotRun.
        var results = DotnetTestRunner.ParseTrx(document);

        Assert.Equal([TestStatus.Passed, TestStatus.Skipped, TestStatus.Failed, TestStatus.Failed, TestStatus.Failed, TestStatus.Failed, TestStatus.NotRun],
            results.Select(result => result.Status));
        // testName becomes the name, and duration 00:00:01.5 parses to 1.5 seconds. Message,
        // StackTrace and StdOut fill the last three fields even for a passed result.
        Assert.Equal(new TestResult("Passed", TestStatus.Passed, TimeSpan.FromSeconds(1.5), "m", "s", "out"), results[0]);
    }
}
