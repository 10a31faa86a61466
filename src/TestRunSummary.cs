/*
 * Condenses a TestRun into a size-bounded TestRunSummary for MCP clients. A runner failure becomes
 * a summary that carries only the tail of the runner output. Otherwise failing tests are collected
 * up to a cap, with each text field clipped. Two helpers clip a string to its head or its tail and
 * add a marker with the dropped count. RunId, ArchiveNote and Warnings are init-only and left
 * unset by Summarize.
 */
using TestBench.Core.Model;

namespace TestBench.Mcp;

public static class McpFormatting
{
    /// Per-field cap for failure output.
    public const int DefaultMaxFieldChars = 4_000;
    public const int DefaultMaxFailures = 20;

    public static string? Truncate(string? text, int maxChars)
    {
        if (text is null || text.Length <= maxChars)
        {
            return text;
        }
        // The length check runs first, so text already within the limit is returned as is even
        // when maxChars is zero or negative. For example, 10 characters with maxChars 4 keep the
        // first 4, followed by "[truncated, 6 more characters]".
        if (maxChars <= 0)
        {
            return null;
        }
        var dropped = text.Length - maxChars;
        return $"{text[..maxChars]}\n... [truncated, {dropped} more characters]";
    }

    /// Keeps the tail instead of the head, for stack traces where the interesting part is at the bottom.
    public static string? TruncateKeepingEnd(string? text, int maxChars)
    {
        if (text is null || text.Length <= maxChars)
        {
            return text;
        }
        if (maxChars <= 0)
        {
            return null;
        }
        var dropped = text.Length - maxChars;
        return $"[truncated, {dropped} earlier characters omitted]\n{text[^maxChars..]}";
    }

    public static TestRunSummary Summarize(TestRun run, int maxFailures = DefaultMaxFailures, int maxFieldChars = DefaultMaxFieldChars)
    {
        ArgumentNullException.ThrowIfNull(run);

        // With no results, the counts are zeroed and only the end of the runner output is kept.
        if (run.IsRunnerFailure)
        {
            return new TestRunSummary(
                0,
                0,
                0,
                Math.Round(run.Duration.TotalSeconds, 2),
                run.Command,
                RunnerFailure: true,
                RunnerOutput: TruncateKeepingEnd(run.RunnerOutput, maxFieldChars),
                Failures: [],
                Note: "The runner produced no results. This is usually a build error or a bad project path; read RunnerOutput.");
        }

        var failures = new List<TestFailureDetail>();
        var totalFailing = 0;
        foreach (var test in run.Tests)
        {
            // Any status other than these three counts as failing.
            if (test.Status is not (TestStatus.Passed or TestStatus.Skipped or TestStatus.NotRun))
            {
                totalFailing++;
                // Counting continues past the cap so that the note can report the true total.
                if (failures.Count < maxFailures)
                {
                    failures.Add(new TestFailureDetail(
                        test.FullyQualifiedName,
                        test.Status.ToString(),
                        Truncate(test.ErrorMessage, maxFieldChars),
                        Truncate(test.Output, maxFieldChars),
                        TruncateKeepingEnd(test.StackTrace, maxFieldChars),
                        Math.Round(test.Duration.TotalMilliseconds, 1)));
                }
            }
        }

        // For example, 25 failing tests with maxFailures 20 give "Showing 20 of 25".
        var note = totalFailing > failures.Count
            ? $"Showing {failures.Count} of {totalFailing} failing tests; raise maxFailures to see the rest."
            : null;

        // The pass, fail and skip counts come from the run itself, not from the loop above.
        return new TestRunSummary(
            run.Passed,
            run.Failed,
            run.Skipped,
            Math.Round(run.Duration.TotalSeconds, 2),
            run.Command,
            RunnerFailure: false,
            RunnerOutput: null,
            Failures: failures,
            Note: note);
    }
}

public sealed record TestRunSummary(
    int Passed,
    int Failed,
    int Skipped,
    double DurationSeconds,
    string? Command,
    bool RunnerFailure,
    string? RunnerOutput,
    IReadOnlyList<TestFailureDetail> Failures,
    string? Note)
{
    public long? RunId { get; init; }

    public string? ArchiveNote { get; init; }

    public IReadOnlyList<string>? Warnings { get; init; }
}

public sealed record TestFailureDetail(
    string FullyQualifiedName,
    string Status,
    string? Message,
    string? Output,
    string? StackTrace,
    double DurationMs);
