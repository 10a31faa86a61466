/*
 * Exposes MCP tools that run tests in a .NET project, plus one that only prints the equivalent
 * command. run_tests and run_test each build RunOptions, with restore tied to build and build
 * isolation keyed by agent, and then share RunAndArchiveAsync. That method snapshots the source
 * tree, runs dotnet test, saves the run with the snapshot's manifest id, agent and note, analyses
 * history, and merges the run id, an archive note and any warnings into the formatted summary.
 * test_command fills fewer options and returns the command text without running anything.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using TestBench.Core;
using TestBench.Core.Execution;
using TestBench.Core.Filtering;
using TestBench.Core.History;

namespace TestBench.Mcp;

[McpServerToolType]
public static class TestExecutionTools
{
    [McpServerTool(Name = "run_tests")]
    [Description(
        "Runs tests in a .NET test project and returns counts plus full detail for failures " +
        "(assertion message, captured ITestOutputHelper output, stack trace). Passing tests are " +
        "omitted to keep the response small. Long suites may take minutes; narrow with 'filter'. " +
        "Every run also archives the complete source tree and returns a runId - always pass " +
        "'agent' and 'note' so the archive records who changed what and why.")]
    public static async Task<TestRunSummary> RunTests(
        [Description("Path to the test .csproj, or a directory containing exactly one.")]
        string projectPath,
        [Description("VSTest filter, e.g. \"Category=Pricing&Speed!=Slow\" or \"FullyQualifiedName~OrderTests\".")]
        string? filter = null,
        [Description("Build before running. Set false for a faster run when the project is already built.")]
        bool build = true,
        [Description("Build configuration. Default Debug.")]
        string configuration = "Debug",
        [Description("Your identity, e.g. 'claude' or a session id. Essential when several agents share a working tree.")]
        string? agent = null,
        [Description("One line on what you just changed and why. Stored with the archived source.")]
        string? note = null,
        [Description("Skip archiving the source for this run. Rarely wanted - the archive is the point.")]
        bool skipArchive = false,
        [Description("Build into a private directory so concurrent agents do not lock each other's output. On by default. When 'agent' is set the directory is reused, keeping incremental builds; otherwise it is a throwaway directory and every build is cold.")]
        bool isolateBuild = true,
        [Description("Maximum failing tests to detail. Default 20.")]
        int maxFailures = McpFormatting.DefaultMaxFailures,
        [Description("Optional history database path; omit for the default.")]
        string? databasePath = null,
        CancellationToken cancellationToken = default)
    {
        string project = ProjectLocator.Resolve(projectPath);

        // Restore follows Build, so build=false also skips restore. Using agent as
        // BuildIsolationKey is what lets one agent reuse its isolated output directory across
        // runs.
        RunOptions options = new()
        {
            ProjectPath = project,
            Filter = filter,
            Build = build,
            Restore = build,
            Configuration = configuration,
            Verbosity = Verbosity.Minimal,
            IsolateBuildOutput = isolateBuild,
            BuildIsolationKey = agent,
        };

        // build is passed on as didBuild so the archived record shows whether this run compiled.
        return await RunAndArchiveAsync(project, options, build, agent, note, skipArchive, maxFailures, databasePath, cancellationToken)
            .ConfigureAwait(false);
    }

    [McpServerTool(Name = "run_test")]
    [Description(
        "Runs a single test by fully qualified name (as returned by discover_tests) and returns " +
        "its outcome with full failure detail. For a theory, every data row runs. The source " +
        "tree is archived exactly like run_tests - the fix-one-test loop is where files change " +
        "fastest, so always pass 'agent' and 'note' here too.")]
    public static async Task<TestRunSummary> RunTest(
        [Description("Path to the test .csproj, or a directory containing exactly one.")]
        string projectPath,
        [Description("Fully qualified test name, e.g. Sample.Pricing.OrderTests.CalculatesTotal.")]
        string fullyQualifiedName,
        [Description("Build before running. Default true.")]
        bool build = true,
        [Description("Build configuration. Default Debug.")]
        string configuration = "Debug",
        [Description("Your identity, e.g. 'claude' or a session id. Essential when several agents share a working tree.")]
        string? agent = null,
        [Description("One line on what you just changed and why. Stored with the archived source.")]
        string? note = null,
        [Description("Skip archiving the source for this run. Rarely wanted - the archive is the point.")]
        bool skipArchive = false,
        [Description("Build into a private directory so concurrent agents do not lock each other's output. On by default. When 'agent' is set the directory is reused, keeping incremental builds.")]
        bool isolateBuild = true,
        [Description("Optional history database path; omit for the default.")]
        string? databasePath = null,
        CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace name throws here, before the project is resolved or a filter
        // is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(fullyQualifiedName);
        string project = ProjectLocator.Resolve(projectPath);

        // FilterBuilder turns the single name into the run filter, so run_test is effectively
        // run_tests with a one-name filter.
        RunOptions options = new()
        {
            ProjectPath = project,
            Filter = FilterBuilder.FromFullyQualifiedNames(new[] { fullyQualifiedName }),
            Build = build,
            Restore = build,
            Configuration = configuration,
            Verbosity = Verbosity.Minimal,
            IsolateBuildOutput = isolateBuild,
            BuildIsolationKey = agent,
        };

        // run_test takes no maxFailures parameter, so it always details up to the default number
        // of failures.
        return await RunAndArchiveAsync(project, options, build, agent, note, skipArchive, McpFormatting.DefaultMaxFailures, databasePath, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the tests, then archives both the result and a snapshot of the source it ran
    /// against. The capture happens first deliberately: if the agent is about to edit for
    /// the next run, the tree is taken before that edit exists.
    /// </summary>
    private static async Task<TestRunSummary> RunAndArchiveAsync(
        string resolvedProject,
        RunOptions options,
        bool didBuild,
        string? agent,
        string? note,
        bool skipArchive,
        int maxFailures,
        string? databasePath,
        CancellationToken cancellationToken)
    {
        // With skipArchive the recorder is null, and each later recorder?. step yields null. That
        // leaves capture, runId and postRun null, and the summary reports that nothing was
        // archived.
        RunRecorder? recorder = skipArchive ? null : new RunRecorder(databasePath);
        // The snapshot is taken from the source root found for the project, not just the project's
        // own directory. CancellationToken lets a cancelled call stop the capture before any test
        // runs.
        SourceCaptureResult? capture = recorder?.CaptureSource(
            ProjectLocator.FindSourceRoot(resolvedProject),
            cancellationToken);

        DotnetTestRunner runner = new();
        // TestRun is qualified with Core.Model because that namespace is not imported in this
        // file.
        Core.Model.TestRun run = await runner.RunAsync(options, cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // SaveRun links the result to the captured manifest, which is null when no capture exists,
        // and to the caller's agent and note. The returned id becomes runId.
        long? runId = recorder?.SaveRun(run, resolvedProject, didBuild, capture?.ManifestId, agent, note);
        // History analysis runs only when a run id exists, and it reads the same databasePath the
        // recorder wrote to.
        PostRunReport? postRun = runId is { } id ? PostRunAnalyzer.Analyze(databasePath, id, resolvedProject) : null;

        // Summarize keeps detail for at most maxFailures failing tests. The with expression then
        // overlays the archive fields on that summary.
        TestRunSummary summary = McpFormatting.Summarize(run, maxFailures);
        // With runId 42 and a note, ArchiveNote reads "Archived as run 42. Use compare_runs or
        // code_at_run to inspect it later." Without a note, it ends by asking for record_note
        // instead. Warnings stay null unless the analysis reports findings.
        return summary with
        {
            RunId = runId,
            ArchiveNote = runId is null
                ? "This run was not archived."
                : $"Archived as run {runId}. Use compare_runs or code_at_run to inspect it later"
                  + (note is null ? "; call record_note to say what you changed." : "."),
            Warnings = postRun?.HasFindings == true ? postRun.Warnings : null,
        };
    }

    [McpServerTool(Name = "test_command")]
    [Description(
        "Returns the exact dotnet test command for a given configuration without running anything. " +
        "Use this to show a human how to reproduce a run in their own terminal.")]
    public static string TestCommand(
        [Description("Path to the test .csproj, or a directory containing exactly one.")]
        string projectPath,
        [Description("VSTest filter expression. Optional.")]
        string? filter = null,
        [Description("Build before running. Default true.")]
        bool build = true,
        [Description("Build configuration. Default Debug.")]
        string configuration = "Debug")
    {
        // Resolves the project the same way as the run tools, so the printed command targets the
        // same .csproj they would run.
        string project = ProjectLocator.Resolve(projectPath);

        // Verbosity and build isolation are left unset here, so the command reflects only project,
        // filter, build and restore, and configuration.
        RunOptions options = new()
        {
            ProjectPath = project,
            Filter = filter,
            Build = build,
            Restore = build,
            Configuration = configuration,
        };

        // DotnetTestCommandBuilder assembles the command from these options, and the tool returns
        // it as display text without executing it.
        return DotnetTestCommandBuilder.Build(options).ToDisplayString();
    }
}
