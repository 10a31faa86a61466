using System.Diagnostics.CodeAnalysis;

namespace TestBench.Core;

public static class ProjectLocator
{
    public static string Resolve(string path) =>
        TryResolve(path, out var project, out var error) ? project : throw new ArgumentException(error, nameof(path));

    public static bool TryResolve(string path, [NotNullWhen(true)] out string? project, [NotNullWhen(false)] out string? error)
    {
        project = null;
        error = null;
        if (string.IsNullOrWhiteSpace(path))
        {
            error = "No project path was given. Pass a test .csproj, or a directory containing exactly one.";
            return false;
        }

        var full = Path.GetFullPath(path);
        if (File.Exists(full) && full.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
        {
            project = full;
            return true;
        }
        if (!Directory.Exists(full))
        {
            error = $"'{full}' is neither a .csproj file nor a directory. Pass a test .csproj, or a directory containing exactly one; find_test_projects lists them.";
            return false;
        }

        // Only the top of the directory is looked at, so a folder of many projects is not guessed at.
        var found = Directory.GetFiles(full, "*.csproj").Order(StringComparer.Ordinal).ToList();
        if (found.Count == 1)
        {
            project = found[0];
            return true;
        }
        error = found.Count == 0
            ? $"No .csproj found in '{full}'. Pass the test .csproj itself; find_test_projects lists the test projects under a folder."
            : $"Several .csproj files found in '{full}': {string.Join(", ", found.Select(Path.GetFileName))}. Pass the one to use.";
        return false;
    }

    /// The nearest folder at or above the project's that holds .git or a solution; the project's folder otherwise.
    public static string FindSourceRoot(string project)
    {
        var projectDirectory = Path.GetDirectoryName(Path.GetFullPath(project))!;
        for (var directory = new DirectoryInfo(projectDirectory); directory is not null; directory = directory.Parent)
        {
            if (Directory.Exists(Path.Combine(directory.FullName, ".git"))
                || File.Exists(Path.Combine(directory.FullName, ".git"))
                || directory.EnumerateFiles("*.sln").Any()
                || directory.EnumerateFiles("*.slnx").Any())
            {
                return directory.FullName;
            }
        }
        return projectDirectory;
    }

    /// The form runs store their project in, so every project filter in the history compares like with like.
    public static string? NormalizeForHistory(string? projectPath)
    {
        if (string.IsNullOrWhiteSpace(projectPath))
        {
            return null;
        }
        return TryResolve(projectPath, out var project, out _) ? project : Path.GetFullPath(projectPath);
    }
}
