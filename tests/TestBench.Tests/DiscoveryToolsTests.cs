/*
 * Exercises the discovery and command-building tools against fresh copies of the sample test
 * project from Scratch. Extra project, solution and folder files are written next to the copy to
 * steer each case. Each test builds its own scratch folder, so no state is shared between tests.
 * The checks cover which projects count as test projects when searching a folder, a .sln or a
 * .slnx, and what discovery reports about facts, theories, traits and skips. They also cover how a
 * dotnet test command line and a filter expression are escaped, and how paths naming zero or
 * several projects are refused.
 */
using TestBench.Core;
using TestBench.Mcp;
using Xunit;

namespace TestBench.Tests;

public class DiscoveryToolsTests
{
    [Fact]
    public void FindTestProjectsKeepsOnlyTestProjects()
    {
        // Scratch.Sample returns the copy's own folder, so its parent is a fresh scratch folder
        // that holds nothing but Sample until the lines below add to it.
        var sample = Scratch.Sample();
        var root = Path.GetDirectoryName(sample)!;
        // Lib is a plain SDK project with no test marker, so it must be left out of every result
        // below.
        Directory.CreateDirectory(Path.Combine(root, "Lib"));
        File.WriteAllText(Path.Combine(root, "Lib", "Lib.csproj"), "<Project Sdk=\"Microsoft.NET.Sdk\" />");
        // Marked has no SDK or package reference, only IsTestProject set to true, so that property
        // alone is enough to count it as a test project.
        Directory.CreateDirectory(Path.Combine(root, "Marked"));
        File.WriteAllText(Path.Combine(root, "Marked", "Marked.csproj"),
            "<Project><PropertyGroup><IsTestProject>true</IsTestProject></PropertyGroup></Project>");
        // Assert.Equal compares sequences in order, so the folder search must return Marked before
        // Sample.
        var expected = new[] { Path.Combine(root, "Marked", "Marked.csproj"), Path.Combine(sample, "Sample.csproj") };

        Assert.Equal(expected, TestDiscoveryTools.FindTestProjects(root).Projects);

        // The .sln lists Sample and Lib, while the .slnx lists Lib and Marked. Each solution
        // should yield only the test project it names, not every test project under the folder.
        File.WriteAllText(Path.Combine(root, "All.sln"),
            "Project(\"{FAE04EC0}\") = \"Sample\", \"Sample\\Sample.csproj\", \"{1}\"\nEndProject\n"
            + "Project(\"{FAE04EC0}\") = \"Lib\", \"Lib\\Lib.csproj\", \"{2}\"\nEndProject\n");
        File.WriteAllText(Path.Combine(root, "All.slnx"),
            "<Solution><Project Path=\"Lib/Lib.csproj\" /><Project Path=\"Marked/Marked.csproj\" /></Solution>");
        Assert.Equal([expected[1]], TestDiscoveryTools.FindTestProjects(Path.Combine(root, "All.sln")).Projects);
        Assert.Equal([expected[0]], TestDiscoveryTools.FindTestProjects(Path.Combine(root, "All.slnx")).Projects);

        // Lib's own folder holds a project but no test project, which gives a count of zero with
        // an explanatory note rather than an exception.
        var empty = TestDiscoveryTools.FindTestProjects(Path.Combine(root, "Lib"));
        Assert.Equal(0, empty.Found);
        Assert.NotNull(empty.Note);
    }

    [Fact]
    public async Task DiscoverTestsListsFactsTheoriesTraitsAndSkips()
    {
        var sample = Scratch.Sample();

        var result = await TestDiscoveryTools.DiscoverTests(sample);

        // The count is five although a full run reports six results, because the theory AddsRows
        // is listed once rather than once per row.
        Assert.Equal(5, result.TotalFound);
        var rows = Assert.Single(result.Tests, test => test.FullyQualifiedName == "Sample.CalculatorTests.AddsRows");
        Assert.Equal("Theory", rows.Kind);
        // AddsNumbers comes first in the list, and its traits come back as Name=Value strings,
        // Area before Speed.
        var fast = result.Tests[0];
        Assert.Equal("Sample.CalculatorTests.AddsNumbers", fast.FullyQualifiedName);
        Assert.Equal(["Area=Math", "Speed=Fast"], fast.Traits);
        Assert.Equal(Path.Combine(sample, "CalculatorTests.cs"), fast.SourceFile);
        Assert.Equal(11, fast.SourceLine);
        // Single throws unless exactly one test carries a skip reason.
        Assert.Equal("kept for later", result.Tests.Single(test => test.SkipReason is not null).SkipReason);

        // The match is case-insensitive: 'adds' picks up AddsNumbers and AddsRows. TotalFound
        // counts every match before the limit applies, and Returned counts what was kept.
        var narrowed = await TestDiscoveryTools.DiscoverTests(sample, contains: "adds", limit: 1);
        Assert.Equal(2, narrowed.TotalFound);
        Assert.Equal(1, narrowed.Returned);
        Assert.Equal("Showing 1 of 2 matching tests; raise limit or narrow 'contains'.", narrowed.Note);
    }

    [Fact]
    public void TestCommandEscapesTheFilterAndSkipsTheBuild()
    {
        var sample = Scratch.Sample();

        // With build false the command gains --no-build. The filter contains a space, so it is
        // wrapped in double quotes to stay one argument.
        var command = TestExecutionTools.TestCommand(sample, filter: "Speed=Fast Lane", build: false, configuration: "Release");

        // The folder is resolved to its single .csproj, and the arguments follow in a fixed order:
        // project, configuration, --no-build, filter.
        Assert.Equal($"dotnet test {Path.Combine(sample, "Sample.csproj")} --configuration Release --no-build --filter \"Speed=Fast Lane\"", command);
        // One FullyQualifiedName clause per name is joined with |. A backslash is put before each
        // of ( ) & | = ! ~ and \ inside a name, so Ns.T.M(a: 1) becomes Ns.T.M\(a: 1\), while
        // spaces and the colon are left as they are.
        Assert.Equal(@"FullyQualifiedName=Ns.T.M\(a: 1\)|FullyQualifiedName=Ns.T.X\&\|\=\!\~\\",
            Core.Filtering.FilterBuilder.FromFullyQualifiedNames(["Ns.T.M(a: 1)", @"Ns.T.X&|=!~\"]));
    }

    [Fact]
    public void ProjectPathsThatDoNotNameOneProjectAreRefused()
    {
        // A fresh scratch folder holds no project at all.
        var folder = Scratch.Folder();
        var none = Assert.Throws<ArgumentException>(() => TestExecutionTools.TestCommand(folder));
        Assert.Contains("No .csproj found", none.Message);

        // Two projects in one folder are ambiguous, and the message lists both names, comma
        // separated.
        File.WriteAllText(Path.Combine(folder, "A.csproj"), "<Project />");
        File.WriteAllText(Path.Combine(folder, "B.csproj"), "<Project />");
        var two = Assert.Throws<ArgumentException>(() => TestExecutionTools.TestCommand(folder));
        Assert.Contains("A.csproj, B.csproj", two.Message);
        // TryResolve reports the problem through its out error instead of throwing, here for a
        // path that is neither an existing file nor a folder.
        Assert.False(ProjectLocator.TryResolve(Path.Combine(folder, "missing"), out _, out var error));
        Assert.Contains("neither a .csproj file nor a directory", error);
    }
}
