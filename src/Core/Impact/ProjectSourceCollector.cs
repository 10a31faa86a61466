/*
 * Collects the C# source files of a project and of every project it references, plus the reference
 * assemblies to bind them against. These are the two lists that ImpactAnalyzer.Create compiles
 * from.
 */
using System.Reflection;
using System.Xml.Linq;
using TestBench.Core.Discovery;

namespace TestBench.Core.Impact;

public static class ProjectSourceCollector
{
    /// The .cs files of the project and, transitively, of its ProjectReferences; full paths, sorted.
    public static IReadOnlyList<string> CollectSourceFiles(string project)
    {
        var projects = new HashSet<string>(StringComparer.Ordinal);
        var pending = new Stack<string>([Path.GetFullPath(project)]);
        while (pending.TryPop(out var current))
        {
            // The visited set stops reference cycles and repeats. A referenced project that does
            // not exist is marked visited but never read, and is filtered out below.
            if (!projects.Add(current) || !File.Exists(current))
            {
                continue;
            }
            var directory = Path.GetDirectoryName(current)!;
            foreach (var reference in XDocument.Load(current).Descendants()
                         .Where(element => element.Name.LocalName == "ProjectReference")
                         .Select(element => (string?)element.Attribute("Include"))
                         .OfType<string>())
            {
                // Include paths are relative to the referencing project's folder and may use
                // backslashes, which are turned into the platform separator.
                pending.Push(Path.GetFullPath(Path.Combine(directory, reference.Replace('\\', Path.DirectorySeparatorChar))));
            }
        }
        return projects.Where(File.Exists)
            .SelectMany(path => RoslynTestDiscoverer.SourceFiles(Path.GetDirectoryName(path)!))
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    /// The runtime's trusted platform assemblies, plus the managed .dlls beside the test assembly.
    public static IReadOnlyList<string> CollectReferenceAssemblies(string testAssembly)
    {
        var platform = ((string?)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).ToList();
        // Without a usable test assembly folder, only the running process's platform assemblies
        // are returned.
        if (string.IsNullOrEmpty(testAssembly) || Path.GetDirectoryName(Path.GetFullPath(testAssembly)) is not { } folder
            || !Directory.Exists(folder))
        {
            return platform;
        }
        // A .dll whose file name matches a platform assembly, compared case-insensitively, is
        // skipped so the same assembly is not referenced twice.
        var names = platform.Select(Path.GetFileName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return platform.Concat(Directory.EnumerateFiles(folder, "*.dll")
                .Where(file => !names.Contains(Path.GetFileName(file)) && IsManaged(file)))
            .ToList();
    }

    private static bool IsManaged(string file)
    {
        try
        {
            // Throws BadImageFormatException for a native or non-assembly file; other exceptions
            // are not caught.
            AssemblyName.GetAssemblyName(file);
            return true;
        }
        catch (BadImageFormatException)
        {
            return false;
        }
    }
}
