/*
 * Exposes history-analysis operations as MCP tools. Each tool takes the recorded test-run history,
 * hands it to one analysis service (lost-update detection, output drift, replay, bisection, flaky
 * detection, reachability or session building) and flattens that service's report into a public
 * record of ids, counts and strings. Every tool except untested_code opens its own HistoryDatabase
 * with `using`, so no state is shared between calls and each database is disposed when its tool
 * returns. Where a run id is optional, the latest recorded run is used; when there are no runs, an
 * empty result with a message is returned. List caps go through Math.Max(limit, 1), so a zero or
 * negative cap still yields one item.
 */
using System.ComponentModel;
using System.Threading;
using ModelContextProtocol.Server;

using TestBench.Core;
using TestBench.Core.Execution;
using TestBench.Core.History;
using TestBench.Core.Impact;

namespace TestBench.Mcp;

/// <summary>
/// Tools for the questions the planned ones never get to: what was overwritten, what changed
/// between runs, and whether something is flaky - plus rendering the run log back as a session.
/// </summary>
[McpServerToolType]
public static class TestAnalysisTools
{
    /// <summary>
    /// The detector scans up to runLimit recent runs. crossAgentOnly only chooses which of its two
    /// lists is summarised, and the cross-agent count is reported either way.
    /// </summary>
    [McpServerTool(Name = "find_lost_updates"), Description(
        "Finds work that was silently discarded: a file whose content went back to an earlier " +
        "version, throwing away whatever was written in between. This is the signature of one " +
        "agent saving a file it read before another agent changed it. Run this whenever " +
        "something that used to work has quietly stopped existing, and after any session where " +
        "several agents shared a tree. The discarded content is still in the archive - use " +
        "code_at_run on the reported run to get it back.")]
    public static LostUpdateResult FindLostUpdates(
        [Description("Optional test .csproj to scope the search to.")] string? projectPath = null,
        [Description("How many recent runs to examine. Default 200.")] int runLimit = 200,
        [Description("Only report collisions between different agents. Default false.")] bool crossAgentOnly = false,
        [Description("Optional history database path; omit for the default.")] string? databasePath = null)
    {
        // Nothing here is deferred past disposal: the Select below is materialised with ToList
        // inside the return expression, which runs before the database is disposed.
        using var database = HistoryDatabase.Open(databasePath);
        var detector = new LostUpdateDetector(database);
        var report = detector.Detect(projectPath, runLimit);
        // Example: a report with 5 lost updates, 2 of them cross-agent, gives Found 5, CrossAgent
        // 2 and five summaries when crossAgentOnly is false. When it is true, it gives Found 2,
        // CrossAgent 2 and two summaries.
        var source = crossAgentOnly ? report.CrossAgent : report.LostUpdates;

        // The detector's own Note takes precedence. Only when it is null is a count sentence built
        // from whichever list was selected.
        return new LostUpdateResult(
            Found: source.Count,
            CrossAgent: report.CrossAgent.Count,
            RunsExamined: report.RunsExamined,
            Agents: report.Agents,
            LostUpdates: source.Select(update => new LostUpdateSummary(
                Path: update.Path,
                LostInRunId: update.LostRunId,
                LostByAgent: update.LostAgent,
                OverwrittenByRunId: update.OverwritingRunId,
                OverwrittenByAgent: update.OverwritingAgent,
                SurvivedFor: Describe(update.SurvivedFor),
                DifferentAgents: update.DifferentAgents,
                Description: update.Describe())).ToList(),
            Note: report.Note ?? $"{source.Count} discarded change(s) across {report.RunsExamined} run(s). " +
                  "Read the earlier version with code_at_run, then restore_files_from_run to put it back.");
    }

    /// <summary>
    /// Resolves the run to examine, picks one of three comparisons, and then lists silent drifts
    /// first, capped at maxTests. Counts in the result cover the whole report, not just the tests
    /// shown.
    /// </summary>
    [McpServerTool(Name = "output_drift"), Description(
        "Compares what tests printed, not just whether they passed. Every test's captured output " +
        "acts as a behavioural pin, so this catches the change that keeps the suite green while " +
        "quietly altering behaviour - the hardest kind to notice and the most important when " +
        "reproducing a reference implementation. With no arguments it compares the latest run " +
        "against the last time each test ran; pass a baseline name to compare against a pinned " +
        "reference instead.")]
    public static DriftResult OutputDrift(
        [Description("Run to examine. Omit for the most recent run.")] long? runId = null,
        [Description("Compare against this pinned baseline instead of the previous run.")] string? baseline = null,
        [Description("Compare against this specific earlier run instead.")] long? againstRunId = null,
        [Description("Maximum tests to detail. Default 20.")] int maxTests = 20,
        [Description("Diff context lines around each change. Default 2.")] int contextLines = 2,
        [Description("Optional history database path; omit for the default.")] string? databasePath = null)
    {
        using var database = HistoryDatabase.Open(databasePath);
        var store = new RunHistoryStore(database);
        var detector = new OutputDriftDetector(database);

        // An explicit runId is used as given. Otherwise LatestRun supplies the id, and a null from
        // it means the history is empty.
        var current = runId ?? store.LatestRun()?.Id;
        if (current is null)
        {
            // BeforeRunId and AfterRunId are both 0 here, which is the only way both are 0 in this
            // tool's results.
            return new DriftResult(0, 0, null, 0, Array.Empty<DriftedTest>(), Array.Empty<string>(), Array.Empty<string>(),
                "No runs have been recorded yet.");
        }

        // baseline wins over againstRunId. The explicit earlier run is used only when no baseline
        // name is given, and AgainstPrevious is the fallback when neither is given. Example:
        // baseline "v1" with againstRunId 7 compares against the pin, and 7 is ignored.
        var report = baseline is null
            ? (againstRunId is { } earlier
                ? detector.Compare(earlier, current.Value, contextLines)
                : detector.AgainstPrevious(current.Value, contextLines))
            : detector.CompareToBaseline(current.Value, baseline, contextLines);

        // A null report is answered as an unknown baseline. The result keeps the resolved run as
        // AfterRunId and sets BeforeRunId to 0.
        if (report is null)
        {
            return new DriftResult(0, current.Value, baseline, 0, Array.Empty<DriftedTest>(), Array.Empty<string>(),
                Array.Empty<string>(),
                $"No baseline named '{baseline}'. Pin one with set_baseline, or omit it to compare against the previous run.");
        }

        // Ordering by a bool descending puts true, the silent drifts, first. LINQ's sort is
        // stable, so the detector's order holds within each group. The diff lines of each test are
        // joined with "\n" into a single string.
        var drifts = report.Drifts
            .OrderByDescending(drift => drift.IsSilent)
            .Take(Math.Max(maxTests, 1))
            .Select(drift => new DriftedTest(
                drift.FullyQualifiedName,
                drift.BeforeStatus,
                drift.AfterStatus,
                drift.IsSilent,
                string.Join("\n", drift.Diff.Select(line => line.ToString()))))
            .ToList();

        // Example: 30 drifts with maxTests 20 appends " Showing 20 of 30; raise maxTests for the
        // rest." to the detector's summary. With 15 drifts nothing is appended.
        var trimmed = report.Drifts.Count > drifts.Count
            ? $" Showing {drifts.Count} of {report.Drifts.Count}; raise maxTests for the rest."
            : string.Empty;

        // SilentChanges comes from report.Silent, so it counts silent drifts in the full report
        // even when some of them were cut by maxTests.
        return new DriftResult(
            BeforeRunId: report.BeforeRunId,
            AfterRunId: report.AfterRunId,
            BaselineName: report.BaselineName,
            SilentChanges: report.Silent.Count,
            Drifts: drifts,
            NewTests: report.AddedTests,
            MissingTests: report.RemovedTests,
            Summary: report.Summary + trimmed);
    }

    /// <summary>
    /// Pins a named reference run for later output_drift comparisons. Pin creation and any reuse of
    /// an existing name are left to OutputDriftDetector.SetBaseline.
    /// </summary>
    [McpServerTool(Name = "set_baseline"), Description(
        "Pins a run as the reference behaviour, so later runs can be compared against it with " +
        "output_drift. Use this the moment a run produces output you believe is correct - it " +
        "turns the whole suite into a behavioural snapshot with no assertions to write. Setting " +
        "the same name again moves the pin forward.")]
    public static string SetBaseline(
        [Description("Run id to pin. Omit for the most recent run.")] long? runId = null,
        [Description("Name for the pin. Default 'default'.")] string? name = null,
        [Description("Why this run is the reference.")] string? note = null,
        [Description("Optional history database path; omit for the default.")] string? databasePath = null)
    {
        using var database = HistoryDatabase.Open(databasePath);
        var store = new RunHistoryStore(database);
        // Same defaulting as output_drift: the explicit runId, else the latest run, else null.
        var target = runId ?? store.LatestRun()?.Id;
        if (target is null)
        {
            return "No runs have been recorded yet, so there is nothing to pin.";
        }

        // name and note pass through unchanged, including null. The reply quotes pin.Name as
        // returned, so it shows whatever name the detector actually stored.
        var pin = new OutputDriftDetector(database).SetBaseline(target.Value, name, note);
        return $"Baseline '{pin.Name}' now points at run {pin.RunId}. " +
               $"Call output_drift with baseline=\"{pin.Name}\" to see everything that has changed since.";
    }

    [McpServerTool(Name = "list_baselines"), Description(
        "Lists pinned behavioural baselines and the runs they point at.")]
    public static IReadOnlyList<BaselineSummary> ListBaselines(
        [Description("Optional history database path; omit for the default.")] string? databasePath = null)
    {
        using var database = HistoryDatabase.Open(databasePath);
        // CreatedUtcTicks is treated as UTC ticks and converted to the server's local time zone.
        // It is shown at minute precision, so two pins made in the same minute show the same
        // Created text.
        return new OutputDriftDetector(database).ListBaselines()
            .Select(pin => new BaselineSummary(
                Name: pin.Name,
                RunId: pin.RunId,
                Created: new DateTime(pin.CreatedUtcTicks, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                Note: pin.Note))
            .ToList();
    }

    /// <summary>
    /// Delegates the whole materialise, build and compare cycle to RunReplayService and reshapes
    /// the verification. All directory and overwrite handling happens inside the service, driven by
    /// the options passed through.
    /// </summary>
    [McpServerTool(Name = "replay_run"), Description(
        "Writes an archived run's entire source tree back out to a scratch directory and runs " +
        "the tests there, then checks the results against what was recorded. Use it to prove " +
        "the archive is complete before relying on it, or to get a working copy of an old state " +
        "without touching the current tree. This builds from scratch and can take a few minutes; " +
        "set materializeOnly to skip running.")]
    public static async Task<ReplayResult> ReplayRun(
        [Description("Run id to replay, from list_runs or find_last_good_run.")] long runId,
        [Description("Where to write the tree. Omit for a fresh directory under the harness root - the safe default. An existing directory is never silently overwritten: files that differ are left alone and the replay refuses to run unless 'overwrite' is true.")] string? targetDirectory = null,
        [Description("Restrict the replay to one test or a VSTest filter expression.")] string? filter = null,
        [Description("Write the tree out but do not run anything. Default false.")] bool materializeOnly = false,
        [Description("Replace files in targetDirectory that differ from the archive. Default false. This can destroy current work - only set it when the user has asked for exactly that.")] bool overwrite = false,
        [Description("Build configuration. Default Debug.")] string configuration = "Debug",
        [Description("Optional history database path; omit for the default.")] string? databasePath = null,
        CancellationToken cancellationToken = default)
    {
        // With `using var`, the database stays open across the await below and is disposed only
        // after the result record is built.
        using var database = HistoryDatabase.Open(databasePath);
        var service = new RunReplayService(database);

        var verification = await service.ReplayAsync(runId, new ReplayOptions
        {
            TargetDirectory = targetDirectory,
            Filter = filter,
            MaterializeOnly = materializeOnly,
            Overwrite = overwrite,
            Configuration = configuration
        }, cancellationToken).ConfigureAwait(false);

        // Each mismatch becomes one line, "name: archived X, replayed Y", using the recorded
        // status before and the replayed status after.
        var differed = verification.Differed
            .Select(change => $"{change.FullyQualifiedName}: archived {change.Before}, replayed {change.After}")
            .ToList();

        // ArchiveProvenComplete is taken directly from the verification's IsFaithful flag.
        // NotReproduced lists the tests the replay did not yield.
        return new ReplayResult(
            RunId: verification.RunId,
            Directory: verification.Directory,
            ArchiveProvenComplete: verification.IsFaithful,
            MatchedTests: verification.Matched.Count,
            Differed: differed,
            NotReproduced: verification.MissingInReplay,
            Summary: verification.Summary);
    }

    /// <summary>
    /// Answers from recorded history only and reuses the BisectResultSummary shape, filling the
    /// trial-specific fields differently from bisect_test.
    /// </summary>
    [McpServerTool(Name = "when_did_this_break"), Description(
        "Finds the exact run a test stopped passing in and lists every file that changed between " +
        "the last pass and the first failure. Instant - it reads recorded history rather than " +
        "running anything. Start here before bisect_test, which is the same question answered by " +
        "experiment.")]
    public static BisectResultSummary WhenDidThisBreak(
        [Description("Fully qualified test name.")] string test,
        [Description("Optional test .csproj to scope the search to.")] string? projectPath = null,
        [Description("Optional history database path; omit for the default.")] string? databasePath = null)
    {
        // Validates before the database is opened. A null, empty or whitespace name throws, and no
        // history is read.
        ArgumentException.ThrowIfNullOrWhiteSpace(test);

        using var database = HistoryDatabase.Open(databasePath);
        var transition = new BisectService(database).FindTransition(test, projectPath);

        // Fields are mapped as follows. A missing run id becomes 0. CulpritFiles is always empty
        // and Directory is empty, because nothing is materialised. Trials carries the changed
        // files as strings, and Proven only means a pass-to-fail transition was found.
        return new BisectResultSummary(
            Test: test,
            GoodRunId: transition.LastPassingRunId ?? 0,
            BadRunId: transition.FirstFailingRunId ?? 0,
            CulpritFiles: Array.Empty<string>(),
            CandidateCount: transition.ChangedFiles.Count,
            Trials: transition.ChangedFiles.Select(file => file.ToString()).ToList(),
            Directory: string.Empty,
            Proven: transition.Found,
            Summary: transition.Summary + (transition.Found
                ? " Use why_did_this_fail to narrow by dependency, or bisect_test to prove the cause by experiment."
                : string.Empty));
    }

    /// <summary>
    /// A thin wrapper around BisectService.BisectAsync. maxTrials and workingDirectory pass through
    /// unchanged, and the service's result is reshaped into the same record that
    /// when_did_this_break returns.
    /// </summary>
    [McpServerTool(Name = "bisect_test"), Description(
        "Proves which changed file broke a test, by experiment rather than inference. " +
        "Materialises the last passing state from the archive, then applies halves of the changed " +
        "files and re-runs the test until the cause is isolated. Costs a build per trial (typically " +
        "4-6), so use why_did_this_fail first when a static shortlist is enough. It also detects " +
        "the cases where no file is to blame - a flaky test, or a failure that is not reproducible " +
        "from the captured source.")]
    public static async Task<BisectResultSummary> BisectTest(
        [Description("Fully qualified test name.")] string test,
        [Description("Optional test .csproj to scope the search to.")] string? projectPath = null,
        [Description("Maximum trials before giving up. Default 12.")] int maxTrials = 12,
        [Description("Where to materialise the tree under test. Omit for the harness root.")] string? workingDirectory = null,
        [Description("Optional history database path; omit for the default.")] string? databasePath = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(test);

        using var database = HistoryDatabase.Open(databasePath);
        var service = new BisectService(database);

        // The cancellation token is forwarded, so cancelling the MCP call can stop a bisection in
        // the middle of its trials.
        var result = await service.BisectAsync(test, projectPath, maxTrials, workingDirectory, cancellationToken)
            .ConfigureAwait(false);

        return new BisectResultSummary(
            Test: result.Test,
            GoodRunId: result.GoodRunId,
            BadRunId: result.BadRunId,
            CulpritFiles: result.CulpritFiles,
            CandidateCount: result.CandidateFiles.Count,
            Trials: result.Trials.Select(trial => trial.ToString()).ToList(),
            Directory: result.Directory,
            Proven: result.IsProven,
            Summary: result.Summary);
    }

    /// <summary>
    /// Combines the run history with an impact map that is only loaded from cache. Without a
    /// project, or without a cached map, the detector receives nulls for the map and the source
    /// root.
    /// </summary>
    [McpServerTool(Name = "find_flaky_tests"), Description(
        "Finds tests that changed outcome without their code changing. A flip between two runs " +
        "with a byte-identical source tree is proof; a flip where nothing the test depends on " +
        "changed is reported separately as likely. Worth running before trusting a red suite, " +
        "because a flaky test sends you hunting a defect that is not there - and with several " +
        "agents editing at once, that is expensive.")]
    public static FlakyResult FindFlakyTests(
        [Description("Optional test .csproj; enables the dependency-based check as well as the identical-source one.")] string? projectPath = null,
        [Description("How many recent runs to examine. Default 100.")] int runLimit = 100,
        [Description("Maximum tests to return. Default 20.")] int maxTests = 20,
        [Description("Optional history database path; omit for the default.")] string? databasePath = null)
    {
        using var database = HistoryDatabase.Open(databasePath);
        // TryLoadMap never builds a map. A project that untested_code has not cached yet therefore
        // gets only the identical-source check.
        var map = TryLoadMap(projectPath, out var sourceRoot);
        var report = new FlakyDetector(database).Detect(projectPath, runLimit, map, sourceRoot);

        // Found counts every flaky test in the report, while Tests is cut to maxTests. Confidence
        // is passed on as its ToString text.
        return new FlakyResult(
            Found: report.Tests.Count,
            RunsExamined: report.RunsExamined,
            Tests: report.Tests.Take(Math.Max(maxTests, 1))
                .Select(test => new FlakyTestSummary(
                    FullyQualifiedName: test.FullyQualifiedName,
                    Confidence: test.Confidence.ToString(),
                    Flips: test.Flips,
                    RunsObserved: test.RunsObserved,
                    Evidence: test.Evidence.Select(evidence => evidence.ToString()).ToList()))
                .ToList(),
            Summary: report.Summary);
    }

    /// <summary>
    /// Works from the project alone and never touches the history database. It loads a cached
    /// dependency map or builds one, estimates reachability from it, and trims both unreached lists
    /// to maxTypes.
    /// </summary>
    [McpServerTool(Name = "untested_code"), Description(
        "Lists types and files that no test can reach, worked out from the dependency map with no " +
        "coverage instrumentation and no extra run. Also ranks the types the most tests depend on, " +
        "which is where a change is most likely to break something. Note this is reachability, not " +
        "coverage: a reached type has a test that can get to it, but not necessarily one that " +
        "asserts anything about it.")]
    public static UntestedResult UntestedCode(
        [Description("Path to the test .csproj, or a directory containing exactly one.")] string projectPath,
        [Description("Maximum unreached types to list. Default 50.")] int maxTypes = 50,
        [Description("Build configuration used to locate reference assemblies. Default Debug.")] string configuration = "Debug")
    {
        // Resolve is used directly, with no fallback. The resolved path then keys both the source
        // collection and the cache location.
        var resolved = ProjectLocator.Resolve(projectPath);
        var sourceFiles = ProjectSourceCollector.CollectSourceFiles(resolved);
        // The same hashes are given to TryLoad and to Save, so a cached map is reused only against
        // the source it was built from.
        var fileHashes = ImpactMapCache.HashFiles(sourceFiles);
        var cachePath = ImpactMapCache.DefaultPath(resolved);

        var map = ImpactMapCache.TryLoad(cachePath, fileHashes, out _);
        if (map is null)
        {
            // When no built test assembly is found, an empty string is passed for
            // reference-assembly collection rather than null.
            var testAssembly = TestAssemblyLocator.Find(resolved, configuration);
            map = ImpactAnalyzer.Create(sourceFiles,
                    ProjectSourceCollector.CollectReferenceAssemblies(testAssembly ?? string.Empty))
                .BuildMap();
            // The map is saved at ImpactMapCache.DefaultPath, the same path TryLoadMap reads. This
            // is what lets find_flaky_tests use a map built here.
            ImpactMapCache.Save(cachePath, map, fileHashes);
        }

        var estimate = CoverageEstimator.Estimate(map);

        // Math.Round uses banker's rounding by default, for example 66.666 becomes 66.7.
        // UnreachedFiles is capped by maxTypes as well, and only the file paths are kept.
        return new UntestedResult(
            TotalTypes: estimate.TotalTypes,
            ReachedTypes: estimate.ReachedTypes,
            ReachedPercent: Math.Round(estimate.ReachedPercent, 1),
            UnreachedTypes: estimate.UnreachedTypes.Take(Math.Max(maxTypes, 1)).ToList(),
            UnreachedFiles: estimate.UnreachedFiles.Take(Math.Max(maxTypes, 1)).Select(file => file.Path).ToList(),
            HighestBlastRadius: estimate.HighestBlastRadius
                .Select(reach => $"{reach.Type} ({reach.TestCount} test(s))")
                .ToList(),
            Summary: estimate.Summary,
            Caveat: "Reachability, not execution coverage: a type on the reached list has a test that can " +
                    "get to it, which is not the same as a test that checks it. The unreached list is the " +
                    "reliable half.");
    }

    /// <summary>
    /// Groups recent runs into sessions split at idle gaps and renders them as text. Lost updates
    /// over the same run limit are computed for the HTML export.
    /// </summary>
    [McpServerTool(Name = "session_history"), Description(
        "Renders recorded runs as an account of what happened: which runs broke or fixed which " +
        "tests, who triggered them, what they said they were doing, and where work was " +
        "discarded. This is how to catch up on a session you were not part of, or reconstruct one " +
        "from weeks ago. Pass exportPath to also write a standalone HTML report.")]
    public static SessionResult SessionHistory(
        [Description("Optional test .csproj to scope to.")] string? projectPath = null,
        [Description("How many recent runs to include. Default 100.")] int runLimit = 100,
        [Description("Idle minutes that end a session. Default 45.")] int idleGapMinutes = 45,
        [Description("Optional path for a standalone HTML report. Omit to return text only.")] string? exportPath = null,
        [Description("Optional history database path; omit for the default.")] string? databasePath = null)
    {
        using var database = HistoryDatabase.Open(databasePath);

        // The idle gap is clamped to at least one minute, so 0 or a negative value splits at 1
        // minute.
        var sessions = SessionBuilder.Build(database, projectPath, runLimit,
            TimeSpan.FromMinutes(Math.Max(idleGapMinutes, 1)));
        // These lost updates are passed only to the HTML writer. The text narrative is built from
        // the sessions alone.
        var lostUpdates = new LostUpdateDetector(database).Detect(projectPath, runLimit).LostUpdates;

        // WriteHtml's return value becomes ReportPath. When no exportPath is given, ReportPath is
        // null and nothing is written.
        var exported = exportPath is null
            ? null
            : SessionNarrator.WriteHtml(sessions, lostUpdates, exportPath);

        // Sessions counts every session built, while the narrative is limited to five of them.
        return new SessionResult(
            Sessions: sessions.Count,
            Narrative: SessionNarrator.ToText(sessions, maxSessions: 5),
            ReportPath: exported);
    }

    /// <summary>
    /// Runs PostRunAnalyzer on one run and returns names and counts only. Lost updates are mapped
    /// exactly as in find_lost_updates, but they are not capped.
    /// </summary>
    [McpServerTool(Name = "check_run"), Description(
        "Runs the after-the-fact checks on a single run: did its tree discard anyone's work, and " +
        "did any test quietly change what it prints. run_tests already returns this for runs it " +
        "performs - call this to check a run someone else recorded. Returns names only; call " +
        "output_drift for the actual diffs.")]
    public static CheckResult CheckRun(
        [Description("Run id. Omit for the most recent run.")] long? runId = null,
        [Description("Optional test .csproj to scope to.")] string? projectPath = null,
        [Description("Maximum drifted test names to list. Default 20.")] int maxTests = 20,
        [Description("Optional history database path; omit for the default.")] string? databasePath = null)
    {
        using var database = HistoryDatabase.Open(databasePath);

        // Same latest-run default as output_drift; a null id means nothing has been recorded.
        var target = runId ?? new RunHistoryStore(database).LatestRun()?.Id;
        if (target is null)
        {
            return new CheckResult(0, Array.Empty<string>(), Array.Empty<LostUpdateSummary>(), 0, Array.Empty<string>(),
                "No runs have been recorded yet.");
        }

        var report = PostRunAnalyzer.Analyze(database, target.Value, projectPath);
        // A null Drift section is treated as no drifts, and SilentOutputChanges becomes 0. As in
        // output_drift, silent drifts are listed first, here by their one-line summaries.
        var driftedNames = (report.Drift?.Drifts ?? Array.Empty<OutputDrift>())
            .OrderByDescending(drift => drift.IsSilent)
            .Take(Math.Max(maxTests, 1))
            .Select(drift => drift.Summary())
            .ToList();

        return new CheckResult(
            RunId: target.Value,
            Warnings: report.Warnings,
            LostUpdates: report.LostUpdates.Select(update => new LostUpdateSummary(
                Path: update.Path,
                LostInRunId: update.LostRunId,
                LostByAgent: update.LostAgent,
                OverwrittenByRunId: update.OverwritingRunId,
                OverwrittenByAgent: update.OverwritingAgent,
                SurvivedFor: Describe(update.SurvivedFor),
                DifferentAgents: update.DifferentAgents,
                Description: update.Describe())).ToList(),
            SilentOutputChanges: report.Drift?.Silent.Count ?? 0,
            DriftedTests: driftedNames,
            Summary: report.Summary());
    }

    /// <summary>
    /// Loads the cached impact map for the test project's source, or null when there is none.
    /// Never rebuilds: a stale or absent map is just an absent map.
    /// </summary>
    private static ImpactMap? TryLoadMap(string? projectPath, out string? sourceRoot)
    {
        // The out parameter has to be assigned on every path, including the early return below, so
        // it starts as null.
        sourceRoot = null;
        // A null or blank project, or one TryResolve cannot resolve, yields no map and no source
        // root, with no exception.
        if (string.IsNullOrWhiteSpace(projectPath)
            || !ProjectLocator.TryResolve(projectPath, out var resolved, out _))
        {
            return null;
        }

        // The source root is set before the cache lookup. It can therefore be non-null even when
        // the map comes back null.
        sourceRoot = ProjectLocator.FindSourceRoot(resolved);
        var sourceFiles = ProjectSourceCollector.CollectSourceFiles(resolved);
        var cachePath = ImpactMapCache.DefaultPath(resolved);
        // Hashes the current sources and asks the cache for a map that matches them. A miss or a
        // stale cache returns null, and nothing is rebuilt here.
        return ImpactMapCache.TryLoad(cachePath, ImpactMapCache.HashFiles(sourceFiles), out _);
    }

    /// <summary>
    /// Formats a duration in the largest unit under its threshold. For example, 42.6 s gives "43s",
    /// 2.5 h gives "2.5h", and 59.7 min gives "60m" rather than "1.0h", because TotalHours is still
    /// under 1.
    /// </summary>
    private static string Describe(TimeSpan span)
    {
        if (span.TotalMinutes < 1)
        {
            return $"{span.TotalSeconds:F0}s";
        }

        return span.TotalHours < 1
            ? $"{span.TotalMinutes:F0}m"
            : $"{span.TotalHours:F1}h";
    }

    /// <summary>
    /// Shared by find_lost_updates and check_run. SurvivedFor is the Describe text of how long the
    /// discarded content lasted.
    /// </summary>
    public sealed record LostUpdateSummary(
        string Path,
        long LostInRunId,
        string LostByAgent,
        long OverwrittenByRunId,
        string OverwrittenByAgent,
        string SurvivedFor,
        bool DifferentAgents,
        string Description);

    /// <summary>
    /// Found and LostUpdates follow the list chosen by crossAgentOnly, while CrossAgent always
    /// counts the cross-agent list.
    /// </summary>
    public sealed record LostUpdateResult(
        int Found,
        int CrossAgent,
        int RunsExamined,
        IReadOnlyList<string> Agents,
        IReadOnlyList<LostUpdateSummary> LostUpdates,
        string Note);

    /// <summary>
    /// Diff holds every diff line of one test joined with "\n".
    /// </summary>
    public sealed record DriftedTest(
        string FullyQualifiedName,
        string BeforeStatus,
        string AfterStatus,
        bool SilentChange,
        string Diff);

    /// <summary>
    /// Both run ids are 0 when no runs exist. BeforeRunId alone is 0 when the baseline name is
    /// unknown.
    /// </summary>
    public sealed record DriftResult(
        long BeforeRunId,
        long AfterRunId,
        string? BaselineName,
        int SilentChanges,
        IReadOnlyList<DriftedTest> Drifts,
        IReadOnlyList<string> NewTests,
        IReadOnlyList<string> MissingTests,
        string Summary);

    /// <summary>
    /// Created is local-time text formatted as yyyy-MM-dd HH:mm, not a timestamp.
    /// </summary>
    public sealed record BaselineSummary(string Name, long RunId, string Created, string? Note);

    /// <summary>
    /// Differed entries are preformatted "archived/replayed" status lines.
    /// </summary>
    public sealed record ReplayResult(
        long RunId,
        string Directory,
        bool ArchiveProvenComplete,
        int MatchedTests,
        IReadOnlyList<string> Differed,
        IReadOnlyList<string> NotReproduced,
        string Summary);

    /// <summary>
    /// Returned by both bisect_test and when_did_this_break. In the latter, Trials holds changed
    /// files, and run ids of 0 mean none was found.
    /// </summary>
    public sealed record BisectResultSummary(
        string Test,
        long GoodRunId,
        long BadRunId,
        IReadOnlyList<string> CulpritFiles,
        int CandidateCount,
        IReadOnlyList<string> Trials,
        string Directory,
        bool Proven,
        string Summary);

    public sealed record FlakyTestSummary(
        string FullyQualifiedName,
        string Confidence,
        int Flips,
        int RunsObserved,
        IReadOnlyList<string> Evidence);

    /// <summary>
    /// Found counts all detected tests, and Tests may be shorter because of maxTests.
    /// </summary>
    public sealed record FlakyResult(
        int Found,
        int RunsExamined,
        IReadOnlyList<FlakyTestSummary> Tests,
        string Summary);

    /// <summary>
    /// ReachedPercent is rounded to one decimal. Both unreached lists are cut to the same maxTypes.
    /// </summary>
    public sealed record UntestedResult(
        int TotalTypes,
        int ReachedTypes,
        double ReachedPercent,
        IReadOnlyList<string> UnreachedTypes,
        IReadOnlyList<string> UnreachedFiles,
        IReadOnlyList<string> HighestBlastRadius,
        string Summary,
        string Caveat);

    /// <summary>
    /// ReportPath is null unless an HTML export was requested.
    /// </summary>
    public sealed record SessionResult(int Sessions, string Narrative, string? ReportPath);

    /// <summary>
    /// DriftedTests holds one-line summaries with silent drifts first, capped at maxTests.
    /// SilentOutputChanges counts the silent drifts in the whole report.
    /// </summary>
    public sealed record CheckResult(
        long RunId,
        IReadOnlyList<string> Warnings,
        IReadOnlyList<LostUpdateSummary> LostUpdates,
        int SilentOutputChanges,
        IReadOnlyList<string> DriftedTests,
        string Summary);
}
