/*
 * Records for individual test results, whole runs and discovered tests.
 */
namespace TestBench.Core.Model;

public enum TestStatus { Passed, Failed, Skipped, NotRun }

/// FullyQualifiedName is VSTest's test name; a theory row carries its arguments, e.g. Ns.Class.Method(a: 2).
public sealed record TestResult(
    string FullyQualifiedName,
    TestStatus Status,
    TimeSpan Duration,
    string? ErrorMessage,
    string? StackTrace,
    string? Output);

public sealed record TestRun(
    IReadOnlyList<TestResult> Tests,
    TimeSpan Duration,
    string Command,
    string? RunnerOutput,
    bool IsRunnerFailure)
{
    /// <summary>
    /// These counts are recomputed on each access. NotRun results fall into none of the three, so
    /// Passed + Failed + Skipped can be less than Tests.Count.
    /// </summary>
    public int Passed => Tests.Count(test => test.Status == TestStatus.Passed);

    public int Failed => Tests.Count(test => test.Status == TestStatus.Failed);

    public int Skipped => Tests.Count(test => test.Status == TestStatus.Skipped);
}

public sealed record DiscoveredTest(
    string FullyQualifiedName,
    bool IsTheory,
    IReadOnlyList<TestTrait> Traits,
    string? SourceFile,
    int? SourceLine,
    string? SkipReason);

public sealed record TestTrait(string Name, string Value)
{
    /// <summary>
    /// Example: Speed=Fast, the trait declared on AddsNumbers.
    /// </summary>
    public override string ToString() => $"{Name}={Value}";
}
