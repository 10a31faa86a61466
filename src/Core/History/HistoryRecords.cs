/*
 * Plain records passed between the history classes: one recorded run, a test's status change, a
 * changed file in a source diff, the result of capturing a source tree, and a per-file result
 * saying whether the file was written and why.
 */
namespace TestBench.Core.History;

/// FinishedAt is UTC.
public sealed record RunRecord(
    long Id,
    string ProjectPath,
    DateTime FinishedAt,
    double DurationSeconds,
    int Passed,
    int Failed,
    int Skipped,
    string? Agent,
    string? AgentNote,
    long? SourceManifestId);

/// Before and After are status names, e.g. Passed and Failed.
public sealed record TestStatusChange(string FullyQualifiedName, string Before, string After);

public enum ChangeKind { Added, Removed, Modified }

public sealed record FileChange(string Path, ChangeKind Kind)
{
    public override string ToString() => $"{Kind}: {Path}";
}

public sealed record SourceCaptureResult(long ManifestId, int FileCount);

public sealed record RestoredFile(string Path, bool Written, string Reason);
