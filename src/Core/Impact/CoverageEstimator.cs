/*
 * Turns an impact map into a coverage estimate by counting how many tests can reach each non-test
 * type. It then reports the unreached types, the files that hold only unreached types, and the ten
 * most-reached types.
 */
namespace TestBench.Core.Impact;

public sealed record UnreachedFile(string Path, IReadOnlyList<string> Types);

public sealed record TypeReach(string Type, int TestCount);

public sealed record CoverageEstimate(
    int TotalTypes,
    int ReachedTypes,
    IReadOnlyList<string> UnreachedTypes,
    IReadOnlyList<UnreachedFile> UnreachedFiles,
    IReadOnlyList<TypeReach> HighestBlastRadius,
    string Summary)
{
    /// <summary>
    /// Gives 0, rather than dividing by zero, when there are no counted types.
    /// </summary>
    public double ReachedPercent => TotalTypes == 0 ? 0 : 100.0 * ReachedTypes / TotalTypes;
}

public static class CoverageEstimator
{
    /// Types that hold tests are not counted; a file is unreached when it declares no reached type.
    public static CoverageEstimate Estimate(ImpactMap map)
    {
        var counted = map.TypeFiles.Keys.Except(map.TestHoldingTypes).Order(StringComparer.Ordinal).ToList();
        // A type's reach is the number of tests whose reached-type list contains it.
        var reach = counted.ToDictionary(type => type, type => map.TestTypes.Values.Count(types => types.Contains(type)));
        var unreached = counted.Where(type => reach[type] == 0).ToList();
        // Any file that declares a reached type is excluded below. A file with one reached and one
        // unreached type is therefore not listed, though its unreached type still counts.
        var reachedFiles = counted.Where(type => reach[type] > 0).SelectMany(type => map.TypeFiles[type]).ToHashSet();
        var files = unreached
            .SelectMany(type => map.TypeFiles[type].Select(file => (File: file, Type: type)))
            .Where(entry => !reachedFiles.Contains(entry.File))
            .GroupBy(entry => entry.File)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => new UnreachedFile(group.Key, group.Select(entry => entry.Type).ToList()))
            .ToList();
        // Ties on test count are broken by type name, and types that no test reaches are left out.
        var blast = reach.Where(pair => pair.Value > 0)
            .OrderByDescending(pair => pair.Value).ThenBy(pair => pair.Key, StringComparer.Ordinal)
            .Take(10)
            .Select(pair => new TypeReach(pair.Key, pair.Value))
            .ToList();
        var reached = counted.Count - unreached.Count;
        return new CoverageEstimate(counted.Count, reached, unreached, files, blast,
            $"{reached} of {counted.Count} type(s) can be reached by a test; {unreached.Count} cannot, in {files.Count} file(s) that no test reaches.");
    }
}
