/*
 * Exposes two MCP tools that look at a repository without building it. find_test_projects hands a
 * directory or solution to TestProjectFinder and wraps the returned paths with a count.
 * discover_tests resolves one project, discovers its tests statically with the Roslyn discoverer,
 * filters them by a case-insensitive name substring and caps the count. Each remaining test
 * becomes a compact summary record. Both tools return immutable records whose optional Note is set
 * only when the caller should change the input.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using TestBench.Core;
using TestBench.Core.Discovery;
using TestBench.Core.Model;

namespace TestBench.Mcp;

[McpServerToolType]
public static class TestDiscoveryTools
{
    /// <summary>
    /// The Description text is the guidance the MCP client sees. The paths this tool returns are
    /// meant to be passed as projectPath to the other tools.
    /// </summary>
    [McpServerTool(Name = "find_test_projects")]
    [Description(
        "Finds the test projects (anything referencing a test framework) under a directory or " +
        "in a .sln/.slnx, without building. Call this first in an unfamiliar repository to learn " +
        "what to pass as projectPath to every other tool.")]
    public static TestProjectListResult FindTestProjects(
        [Description("A directory to scan recursively (bin/obj and friends are skipped), or a solution file.")]
        string root)
    {
        // The count of this list feeds both Found and the choice of Note.
        IReadOnlyList<string> projects = TestProjectFinder.Find(root);

        // Note is null whenever at least one project is found, so the hint about passing a .csproj
        // directly appears only on an empty result.
        return new TestProjectListResult(
            Found: projects.Count,
            Projects: projects,
            Note: projects.Count == 0
                ? "No test projects found. If the tests use a custom framework reference, pass the .csproj directly."
                : null);
    }

    [McpServerTool(Name = "discover_tests")]
    [Description(
        "Lists the xUnit tests in a .NET test project using static analysis - no build required, " +
        "so it works even when the project does not compile. Returns fully qualified names " +
        "(usable directly as a run filter), traits, and source file and line.")]
    public static async Task<DiscoverTestsResult> DiscoverTests(
        [Description("Path to the test .csproj, or a directory containing exactly one.")]
        string projectPath,
        [Description("Optional case-insensitive substring matched against the fully qualified name.")]
        string? contains = null,
        [Description("Maximum tests to return. Default 500.")]
        int limit = 500,
        CancellationToken cancellationToken = default)
    {
        // Turns projectPath into the project the discoverer reads. The parameter text asks for a
        // .csproj, or a directory that holds exactly one.
        string project = ProjectLocator.Resolve(projectPath);
        RoslynTestDiscoverer discoverer = new();

        // The discoverer returns every test in the project; filtering and capping happen
        // afterwards in memory.
        IReadOnlyList<DiscoveredTest> all = await discoverer
            .DiscoverAsync(project, cancellationToken)
            .ConfigureAwait(false);

        // A null, empty or whitespace contains keeps every test. Otherwise the match is an
        // ordinal, case-insensitive substring test, so "ordertests" matches
        // "Sample.Pricing.OrderTests.CalculatesTotal".
        List<DiscoveredTest> filtered = all
            .Where(test => string.IsNullOrWhiteSpace(contains)
                || test.FullyQualifiedName.Contains(contains, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Math.Max clamps a negative limit to zero, which returns no tests. Kind is "Theory" or
        // "Fact" from IsTheory. Each trait is flattened to its ToString text for JSON.
        List<DiscoveredTestSummary> shown = filtered
            .Take(Math.Max(0, limit))
            .Select(test => new DiscoveredTestSummary(
                FullyQualifiedName: test.FullyQualifiedName,
                Kind: test.IsTheory ? "Theory" : "Fact",
                Traits: test.Traits.Select(trait => trait.ToString()).ToList(),
                SourceFile: test.SourceFile,
                SourceLine: test.SourceLine,
                SkipReason: test.SkipReason))
            .ToList();

        // For example, 730 matching tests with limit 500 gives "Showing 500 of 730 matching
        // tests". When everything fits, Note is null.
        string? note = filtered.Count > shown.Count
            ? $"Showing {shown.Count} of {filtered.Count} matching tests; raise limit or narrow 'contains'."
            : null;

        // TotalFound counts tests after the contains filter, not every discovered test.
        return new DiscoverTestsResult(
            TotalFound: filtered.Count,
            Returned: shown.Count,
            Tests: shown,
            Note: note);
    }

    /// <summary>A compact, JSON-friendly projection of <see cref="DiscoveredTest"/>.</summary>
    public sealed record DiscoveredTestSummary(
        string FullyQualifiedName,
        string Kind,
        IReadOnlyList<string> Traits,
        string? SourceFile,
        int? SourceLine,
        string? SkipReason);

    /// <summary>Discovery response.</summary>
    public sealed record DiscoverTestsResult(
        int TotalFound,
        int Returned,
        IReadOnlyList<DiscoveredTestSummary> Tests,
        string? Note);

    /// <summary>Test-project listing response.</summary>
    public sealed record TestProjectListResult(
        int Found,
        IReadOnlyList<string> Projects,
        string? Note);
}
