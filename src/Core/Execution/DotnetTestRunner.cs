/*
 * Runs dotnet test as a child process and turns the TRX log it writes into TestResult records. The
 * command from DotnetTestCommandBuilder gets a TRX logger and a fresh temporary results folder.
 * Standard output and error are gathered into one buffer under a lock. After the process exits,
 * the first TRX file found is parsed. The results folder, and any throwaway build folder, is then
 * deleted whether the run succeeded, failed or was cancelled.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using TestBench.Core.Model;

namespace TestBench.Core.Execution;

public sealed class DotnetTestRunner
{
    /// <summary>
    /// TRX elements live in this XML namespace, so every element lookup in ParseTrx is qualified
    /// with it.
    /// </summary>
    private static readonly XNamespace Trx = "http://microsoft.com/schemas/VisualStudio/TeamTest/2010";

    public async Task<TestRun> RunAsync(RunOptions options, CancellationToken cancellationToken = default)
    {
        var command = DotnetTestCommandBuilder.Build(options);
        var resultsDirectory = Path.Combine(Path.GetTempPath(), "testbench-results-" + Guid.NewGuid().ToString("N"));
        var trxName = "run.trx";
        var arguments = command.Arguments
            .Concat(["--logger", $"trx;LogFileName={trxName}", "--results-directory", resultsDirectory])
            .ToList();
        // The displayed command includes the added logger arguments, so it matches what actually
        // ran.
        var ran = command with { Arguments = arguments };

        var startInfo = new ProcessStartInfo(command.FileName)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            // stdin belongs to the MCP protocol, so the child must never read from it.
            RedirectStandardInput = true,
            UseShellExecute = false,
        };
        // ArgumentList passes each argument separately, so paths containing spaces need no manual
        // quoting.
        arguments.ForEach(startInfo.ArgumentList.Add);
        // Reused MSBuild nodes would inherit the output pipes and keep them open after the run.
        startInfo.Environment["MSBUILDDISABLENODEREUSE"] = "1";
        startInfo.Environment["DOTNET_CLI_USE_MSBUILD_SERVER"] = "0";

        var output = new StringBuilder();
        var stopwatch = Stopwatch.StartNew();
        using var process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, line) => Append(output, line.Data);
        process.ErrorDataReceived += (_, line) => Append(output, line.Data);
        try
        {
            process.Start();
            // Closing the redirected input right away gives the child an immediate end of input.
            process.StandardInput.Close();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            try
            {
                await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Killing the whole tree also stops the build and test host processes started by
                // the dotnet command.
                process.Kill(entireProcessTree: true);
                throw;
            }
            stopwatch.Stop();

            // Only the first TRX file found is parsed.
            var trx = Directory.Exists(resultsDirectory)
                ? Directory.GetFiles(resultsDirectory, "*.trx", SearchOption.AllDirectories).FirstOrDefault()
                : null;
            var tests = trx is null ? [] : ParseTrx(XDocument.Load(trx));
            string runnerOutput;
            lock (output)
            {
                runnerOutput = output.ToString();
            }
            // It is a runner failure when no TRX was written, or when nothing ran and dotnet
            // exited non-zero; failing tests alone never set it.
            return new TestRun(tests, stopwatch.Elapsed, ran.ToDisplayString(), runnerOutput,
                IsRunnerFailure: trx is null || (tests.Count == 0 && process.ExitCode != 0));
        }
        finally
        {
            Delete(resultsDirectory);
            // Only a throwaway folder is deleted, and a keyed folder is kept for incremental
            // builds. Build always adds --artifacts-path and its value when IsolateBuildOutput is
            // set, so the index lookup finds them.
            if (options.IsolateBuildOutput && string.IsNullOrWhiteSpace(options.BuildIsolationKey))
            {
                var index = arguments.IndexOf("--artifacts-path");
                Delete(arguments[index + 1]);
            }
        }
    }

    internal static IReadOnlyList<TestResult> ParseTrx(XDocument document) =>
        document.Descendants(Trx + "UnitTestResult")
            .Select(result =>
            {
                var output = result.Element(Trx + "Output");
                var error = output?.Element(Trx + "ErrorInfo");
                // Missing attributes fall back to an empty name and a zero duration, and a missing
                // outcome maps to NotRun.
                return new TestResult(
                    (string?)result.Attribute("testName") ?? string.Empty,
                    MapOutcome((string?)result.Attribute("outcome")),
                    TimeSpan.TryParse((string?)result.Attribute("duration"), CultureInfo.InvariantCulture, out var duration) ? duration : TimeSpan.Zero,
                    (string?)error?.Element(Trx + "Message"),
                    (string?)error?.Element(Trx + "StackTrace"),
                    (string?)output?.Element(Trx + "StdOut"));
            })
            .ToList();

    /// <summary>
    /// NotExecuted maps to Skipped; any outcome not listed, including null, becomes NotRun.
    /// </summary>
    internal static TestStatus MapOutcome(string? outcome) => outcome switch
    {
        "Passed" => TestStatus.Passed,
        "NotExecuted" => TestStatus.Skipped,
        "Failed" or "Error" or "Timeout" or "Aborted" => TestStatus.Failed,
        _ => TestStatus.NotRun,
    };

    private static void Append(StringBuilder output, string? line)
    {
        // A null line marks the end of a redirected stream and is not stored.
        if (line is null)
        {
            return;
        }
        // Output and error events can arrive on different threads, so appends share this lock with
        // the final read in RunAsync.
        lock (output)
        {
            output.AppendLine(line);
        }
    }

    private static void Delete(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (IOException)
        {
            // A throwaway folder that is still locked is left for the system's temp cleanup.
        }
    }
}
