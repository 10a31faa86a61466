/*
 * Checks the static impact analysis and its use in explaining failures, both on fresh sample
 * copies. UntestedCode maps which sample types the tests reach and writes that map under obj.
 * Given the sample folder, WhyDidThisFail uses that map to narrow the files changed since the last
 * passing run to those the test depends on. Runs are written to a scratch database by
 * Scratch.Record, so no test is executed.
 */
using TestBench.Core.Model;
using TestBench.Mcp;
using Xunit;

namespace TestBench.Tests;

public class ImpactToolsTests
{
    [Fact]
    public void UntestedCodeListsUnreachedTypesAndReachesImplementationsThroughTheirInterface()
    {
        var sample = Scratch.Sample();

        var result = TestAnalysisTools.UntestedCode(sample);

        // The sample has four types, three of them reached; Unused is the only one no test
        // reaches.
        Assert.Equal((4, 3), (result.TotalTypes, result.ReachedTypes));
        Assert.Equal(["Sample.Unused"], result.UnreachedTypes);
        Assert.Equal([Path.Combine(sample, "Unused.cs")], result.UnreachedFiles);
        // Only PrintsArea names Square; the other tests reach it through Calculator's IShape parameter.
        Assert.Equal(["Sample.Calculator (4 test(s))", "Sample.IShape (4 test(s))", "Sample.Square (4 test(s))"], result.HighestBlastRadius);
        // The map is saved under obj, where the failure explanation in the next test reads it.
        Assert.True(File.Exists(Path.Combine(sample, "obj", "testbench-impact.json")));
    }

    [Fact]
    public void WhyDidThisFailNarrowsChangedFilesToTheTestsDependencies()
    {
        var database = Scratch.Database();
        var sample = Scratch.Sample();
        const string test = "Sample.CalculatorTests.AddsNumbers";
        // With an empty database there is no run to explain.
        Assert.StartsWith("No recorded run has", TestHistoryTools.WhyDidThisFail(test, databasePath: database).Explanation);
        // In runs 1 and 2 the test fails and then passes, while Sample.Other fails in both.
        Scratch.Record(database, sample, null, (test, TestStatus.Failed, null), ("Sample.Other", TestStatus.Failed, null));
        Scratch.Record(database, sample, null, (test, TestStatus.Passed, null), ("Sample.Other", TestStatus.Failed, null));
        Assert.Contains("did not fail in its latest run", TestHistoryTools.WhyDidThisFail(test, databasePath: database).Explanation);
        Assert.Contains("has never passed", TestHistoryTools.WhyDidThisFail("Sample.Other", databasePath: database).Explanation);
        var calculator = Path.Combine(sample, "Calculator.cs");
        // Calculator.cs and Unused.cs both change before run 3, where the test fails again.
        File.WriteAllText(calculator, File.ReadAllText(calculator).Replace("a + b", "a - b"));
        File.AppendAllText(Path.Combine(sample, "Unused.cs"), "// unrelated\n");
        Scratch.Record(database, sample, null, (test, TestStatus.Failed, null));
        // The map is built after the edits, so it matches the files now on disk.
        TestAnalysisTools.UntestedCode(sample);

        var report = TestHistoryTools.WhyDidThisFail(test, sample, database);

        // Run 2 is the last pass and run 3 the latest failure. Both edited files differ between
        // them, but only Calculator.cs is a dependency of AddsNumbers.
        Assert.Equal((2L, 3L), (report.LastPassingRunId, report.LatestRunId));
        Assert.Equal(["Calculator.cs", "Unused.cs"], report.ChangedFiles);
        Assert.Equal(["Calculator.cs"], report.DependentChangedFiles);

        // An edit after the map was built leaves no map rather than a stale one.
        File.AppendAllText(calculator, "// later\n");
        Assert.Null(TestHistoryTools.WhyDidThisFail(test, sample, database).DependentChangedFiles);
    }
}
