using TestBench.Core.History;
using TestBench.Core.Model;

namespace TestBench.Tests;

/// Temporary folders, a temporary copy of tests/Sample, and history recorded without running anything.
internal static class Scratch
{
    public static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "testbench-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string Database() => Path.Combine(Folder(), "history.db");

    /// A copy of tests/Sample (bin and obj left out); returns the copy's folder.
    public static string Sample()
    {
        var source = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(source, "tests", "Sample")))
        {
            source = Path.GetDirectoryName(source)!;
        }
        source = Path.Combine(source, "tests", "Sample");
        var target = Path.Combine(Folder(), "Sample");
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories)
                     .Where(file => !Path.GetRelativePath(source, file).Split(Path.DirectorySeparatorChar).Any(part => part is "bin" or "obj")))
        {
            var copy = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        return target;
    }

    /// Captures root and saves a run with the given results, as run_tests would.
    public static long Record(string database, string root, string? agent, params (string Name, TestStatus Status, string? Output)[] tests)
    {
        var recorder = new RunRecorder(database);
        var capture = recorder.CaptureSource(root, CancellationToken.None);
        var run = new TestRun(
            tests.Select(test => new TestResult(test.Name, test.Status, TimeSpan.FromMilliseconds(5), null, null, test.Output)).ToList(),
            TimeSpan.FromSeconds(1), "dotnet test", null, false);
        return recorder.SaveRun(run, Path.Combine(root, "Sample.csproj"), true, capture.ManifestId, agent, null);
    }
}
