/*
 * Turns a folder, .sln or .slnx path into a sorted, de-duplicated list of full paths of C# test
 * projects. Folders are walked recursively by FindProjects, and solution files are read for
 * project paths, which FromSolution resolves against the solution's folder. Each candidate must
 * then be an existing .csproj file that IsTestProject accepts.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace TestBench.Core.Discovery;

public static partial class TestProjectFinder
{
    /// <summary>
    /// Matched case-insensitively; folders whose names start with a dot are skipped by a separate
    /// check.
    /// </summary>
    private static readonly string[] SkippedFolders = ["bin", "obj", "node_modules"];

    /// <summary>
    /// A package matches when its id equals one of these or starts with one followed by a dot, so
    /// xunit.runner.visualstudio counts but xunitx does not.
    /// </summary>
    private static readonly string[] TestPackages = ["xunit", "NUnit", "MSTest", "Microsoft.NET.Test.Sdk"];

    public static IReadOnlyList<string> Find(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        var full = Path.GetFullPath(root);
        IEnumerable<string> candidates;
        if (Directory.Exists(full))
        {
            candidates = FindProjects(full);
        }
        else if (File.Exists(full) && full.EndsWith(".sln", StringComparison.OrdinalIgnoreCase))
        {
            // Each match captures the third quoted field of a Project(...) line. Entries that are
            // not .csproj paths are discarded by the filter below.
            candidates = SolutionProjectLine().Matches(File.ReadAllText(full))
                .Select(match => FromSolution(full, match.Groups[1].Value));
        }
        else if (File.Exists(full) && full.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase))
        {
            // Only the Path attribute is read, and elements without one are dropped by OfType.
            candidates = XDocument.Load(full).Descendants("Project")
                .Select(element => (string?)element.Attribute("Path"))
                .OfType<string>()
                .Select(path => FromSolution(full, path));
        }
        else
        {
            throw new ArgumentException($"'{full}' is not a directory, .sln or .slnx. Pass the repository folder or its solution file.", nameof(root));
        }

        // Distinct runs after full-path resolution, so a project listed twice appears once.
        return candidates
            .Where(path => path.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase) && File.Exists(path) && IsTestProject(path))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    /// A project is a test project when it references a test framework package or says so itself.
    private static bool IsTestProject(string projectFile)
    {
        XDocument document;
        try
        {
            // A malformed project file counts as not a test project instead of failing the whole
            // search.
            document = XDocument.Load(projectFile);
        }
        catch (System.Xml.XmlException)
        {
            return false;
        }
        var elements = document.Descendants().ToList();
        // Local names are compared so the check works whether or not the project file uses an XML
        // namespace.
        return elements.Any(element => element.Name.LocalName == "IsTestProject"
                                       && string.Equals(element.Value.Trim(), "true", StringComparison.OrdinalIgnoreCase))
               || elements.Where(element => element.Name.LocalName == "PackageReference")
                   .Select(element => (string?)element.Attribute("Include") ?? string.Empty)
                   .Any(package => TestPackages.Any(framework =>
                       package.Equals(framework, StringComparison.OrdinalIgnoreCase)
                       || package.StartsWith(framework + ".", StringComparison.OrdinalIgnoreCase)));
    }

    private static IEnumerable<string> FindProjects(string directory)
    {
        // A folder's own projects are yielded before its subfolders are searched; the order does
        // not matter because Find sorts the result.
        foreach (var project in Directory.EnumerateFiles(directory, "*.csproj"))
        {
            yield return project;
        }
        foreach (var child in Directory.EnumerateDirectories(directory))
        {
            var name = Path.GetFileName(child);
            if (name.StartsWith('.') || SkippedFolders.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }
            foreach (var project in FindProjects(child))
            {
                yield return project;
            }
        }
    }

    /// <summary>
    /// Backslashes in solution paths are converted so Combine also works where the separator is a
    /// forward slash.
    /// </summary>
    private static string FromSolution(string solution, string relative) =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(solution)!, relative.Replace('\\', Path.DirectorySeparatorChar)));

    /// <summary>
    /// Multiline makes ^ match at the start of every line of the whole solution text.
    /// </summary>
    [GeneratedRegex(@"^Project\(""[^""]*""\)\s*=\s*""[^""]*""\s*,\s*""([^""]+)""", RegexOptions.Multiline)]
    private static partial Regex SolutionProjectLine();
}
