namespace TestBench.Core.Impact;

/// What each test can reach, worked out from source; saved as JSON next to the project's build output.
public sealed class ImpactMap
{
    /// For each test (Ns.Class.Method), the source types it can reach, its own class included.
    public Dictionary<string, List<string>> TestTypes { get; set; } = [];

    /// For each declared type, the files that declare it (several for a partial type).
    public Dictionary<string, List<string>> TypeFiles { get; set; } = [];

    public List<string> TestHoldingTypes { get; set; } = [];

    /// The files a test depends on, its own file included.
    public IReadOnlyList<string> FilesFor(string test) =>
        TestTypes.TryGetValue(test, out var types)
            ? types.SelectMany(type => TypeFiles.GetValueOrDefault(type) ?? []).Distinct().Order(StringComparer.Ordinal).ToList()
            : [];
}
