/*
 * Holds the settings for one dotnet test call and turns them into its argument list.
 * DotnetTestCommandBuilder maps each setting to a flag, and CommandLine formats the result for
 * display. TestAssemblyLocator finds a project's built test assembly.
 */
namespace TestBench.Core.Execution;

/// dotnet's -v q|m|n.
public enum Verbosity { Quiet, Minimal, Normal }

public sealed class RunOptions
{
    public required string ProjectPath { get; init; }

    public string? Filter { get; init; }

    /// <summary>
    /// When false, Restore is ignored, because --no-build is emitted instead.
    /// </summary>
    public bool Build { get; init; } = true;

    public bool Restore { get; init; } = true;

    public string Configuration { get; init; } = "Debug";

    public Verbosity Verbosity { get; init; } = Verbosity.Normal;

    /// <summary>
    /// When true, the build goes to a separate artifacts folder chosen from BuildIsolationKey.
    /// </summary>
    public bool IsolateBuildOutput { get; init; }

    /// Set to reuse one build output folder per key (the agent); null gives a throwaway folder.
    public string? BuildIsolationKey { get; init; }
}

/// <summary>
/// Example: the arguments test and My Tests.csproj display as dotnet test "My Tests.csproj"; an
/// empty argument shows as a pair of quotes, and inner quotes get a backslash.
/// </summary>
public sealed record CommandLine(string FileName, IReadOnlyList<string> Arguments)
{
    /// The command as a person would type it.
    public string ToDisplayString() =>
        string.Join(" ", Arguments.Prepend(FileName).Select(argument =>
            argument.Length == 0 || argument.Any(character => char.IsWhiteSpace(character) || character == '"')
                ? "\"" + argument.Replace("\"", "\\\"") + "\""
                : argument));
}

public static class DotnetTestCommandBuilder
{
    public static CommandLine Build(RunOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Example: default options with ProjectPath a.csproj give test a.csproj --configuration
        // Debug.
        var arguments = new List<string> { "test", options.ProjectPath, "--configuration", options.Configuration };
        // No restore is implied when there is no build, so at most one of the two flags is added.
        if (!options.Build)
        {
            arguments.Add("--no-build");
        }
        else if (!options.Restore)
        {
            arguments.Add("--no-restore");
        }
        if (!string.IsNullOrWhiteSpace(options.Filter))
        {
            arguments.AddRange(["--filter", options.Filter]);
        }
        // Normal adds no flag; Minimal becomes --verbosity minimal and Quiet becomes --verbosity
        // quiet.
        if (options.Verbosity != Verbosity.Normal)
        {
            arguments.AddRange(["--verbosity", options.Verbosity.ToString().ToLowerInvariant()]);
        }
        if (options.IsolateBuildOutput)
        {
            arguments.AddRange(["--artifacts-path", ArtifactsPath(options.BuildIsolationKey)]);
        }
        return new CommandLine("dotnet", arguments);
    }

    /// An agent keeps its own folder so its incremental builds survive; without one every build is cold.
    private static string ArtifactsPath(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return Path.Combine(Path.GetTempPath(), "testbench-build-" + Guid.NewGuid().ToString("N"));
        }
        var invalid = Path.GetInvalidFileNameChars();
        // Characters not allowed in file names become underscores, so the key always forms a
        // single folder name.
        var safe = new string(key.Select(character => invalid.Contains(character) ? '_' : character).ToArray());
        return Path.Combine(History.HistoryDatabase.DefaultRoot, "builds", safe);
    }
}

public static class TestAssemblyLocator
{
    /// The newest <project name>.dll under bin/<configuration>/, or null when it was never built.
    public static string? Find(string project, string configuration)
    {
        // Looks in every subfolder below bin and the configuration, for example each target
        // framework, and picks the most recently written match.
        var directory = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(project))!, "bin", configuration);
        return Directory.Exists(directory)
            ? new DirectoryInfo(directory)
                .EnumerateFiles(Path.GetFileNameWithoutExtension(project) + ".dll", SearchOption.AllDirectories)
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .FirstOrDefault()?.FullName
            : null;
    }
}
