/*
 * Groups recorded test runs into sessions of activity and renders them as text or as an HTML page.
 * Build walks runs from the history store and opens a new session wherever the time between two
 * consecutive finishes exceeds the idle gap. It also attaches to each run the tests it broke and
 * fixed compared with the same project's preceding run. SessionNarrator then formats those
 * sessions, and its text and HTML outputs share Heading, Describe and Local.
 */
using System.Net;
using System.Text;

namespace TestBench.Core.History;

/// <summary>
/// Build only ever creates a session when it is about to add a run, so Runs is never empty; Heading
/// relies on this for Runs[0] and Runs[^1].
/// </summary>
public sealed record Session(IReadOnlyList<SessionRun> Runs);

/// Broke and Fixed are against the project's previous run.
public sealed record SessionRun(RunRecord Run, IReadOnlyList<string> Broke, IReadOnlyList<string> Fixed);

public static class SessionBuilder
{
    /// The last runLimit runs in order, split wherever the gap between two runs exceeds idleGap.
    public static IReadOnlyList<Session> Build(HistoryDatabase database, string? projectPath, int runLimit, TimeSpan idleGap)
    {
        var store = new RunHistoryStore(database);
        var sessions = new List<List<SessionRun>>();
        // Holds the latest run seen for each project and is kept across session boundaries, so the
        // first run of a session is still compared with that project's run in the session before.
        var previousByProject = new Dictionary<string, RunRecord>();
        RunRecord? last = null;
        foreach (var run in store.RunsInOrder(projectPath, runLimit))
        {
            // Only earlier runs inside the fetched window count, so a project's first run here
            // gets empty Broke and Fixed lists even when older runs exist.
            var comparison = previousByProject.TryGetValue(run.ProjectPath, out var previous)
                ? store.CompareRuns(previous.Id, run.Id)
                : null;
            // The gap must be strictly greater and is timed between consecutive runs of any
            // project. With a 30-minute gap, finishes at 10:00, 10:20 and 11:00 give two sessions,
            // [10:00, 10:20] and [11:00], and a gap of exactly 30 minutes stays in the same
            // session. A run that finishes before the previous one gives a negative gap and never
            // splits.
            if (last is null || run.FinishedAt - last.FinishedAt > idleGap)
            {
                sessions.Add([]);
            }
            sessions[^1].Add(new SessionRun(run,
                comparison?.Broke.Select(change => change.FullyQualifiedName).ToList() ?? [],
                comparison?.Fixed.Select(change => change.FullyQualifiedName).ToList() ?? []));
            previousByProject[run.ProjectPath] = run;
            last = run;
        }
        return sessions.Select(runs => new Session(runs)).ToList();
    }
}

/// Tells recorded sessions as text, or as one standalone HTML page.
public static class SessionNarrator
{
    public static string ToText(IReadOnlyList<Session> sessions, int maxSessions)
    {
        if (sessions.Count == 0)
        {
            return "No runs recorded yet. Use run_tests to create one.";
        }
        var text = new StringBuilder();
        // At least one session is shown even when maxSessions is zero or negative, and the shown
        // ones are always the latest. With 5 sessions and maxSessions 2, the last two are printed,
        // followed by the note below with 3.
        var shown = sessions.TakeLast(Math.Max(maxSessions, 1)).ToList();
        foreach (var session in shown)
        {
            text.AppendLine(Heading(session));
            foreach (var line in session.Runs.Select(Describe))
            {
                text.Append("  ").AppendLine(line);
            }
        }
        if (sessions.Count > shown.Count)
        {
            text.AppendLine($"{sessions.Count - shown.Count} earlier session(s) left out.");
        }
        return text.ToString().TrimEnd();
    }

    public static string WriteHtml(IReadOnlyList<Session> sessions, IReadOnlyList<LostUpdate> lostUpdates, string path)
    {
        var html = new StringBuilder("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Test sessions</title></head><body>\n<h1>Test sessions</h1>\n");
        foreach (var session in sessions)
        {
            html.Append("<h2>").Append(WebUtility.HtmlEncode(Heading(session))).Append("</h2>\n<ul>\n");
            foreach (var line in session.Runs.Select(Describe))
            {
                html.Append("<li>").Append(WebUtility.HtmlEncode(line)).Append("</li>\n");
            }
            html.Append("</ul>\n");
        }
        html.Append("<h2>Discarded work</h2>\n<ul>\n");
        foreach (var update in lostUpdates)
        {
            html.Append("<li>").Append(WebUtility.HtmlEncode(update.Describe())).Append("</li>\n");
        }
        // An empty lostUpdates list still gets its section, holding one placeholder item.
        html.Append(lostUpdates.Count == 0 ? "<li>None found.</li>\n" : string.Empty).Append("</ul>\n</body></html>\n");

        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, html.ToString());
        return full;
    }

    private static string Heading(Session session)
    {
        // Agents are listed in first-seen order with nulls dropped, while Describe shows a null
        // agent as unknown.
        var agents = session.Runs.Select(run => run.Run.Agent).OfType<string>().Distinct().ToList();
        return $"Session {Local(session.Runs[0].Run, "yyyy-MM-dd HH:mm")} to {Local(session.Runs[^1].Run, "HH:mm")}: "
               + $"{session.Runs.Count} run(s), agents: {(agents.Count == 0 ? "unknown" : string.Join(", ", agents))}.";
    }

    private static string Describe(SessionRun entry)
    {
        var run = entry.Run;
        return $"{Local(run, "HH:mm")} run {run.Id} ({run.Agent ?? "unknown"}): {run.Passed} passed, {run.Failed} failed, {run.Skipped} skipped."
               + (run.AgentNote is null ? string.Empty : $" Note: {run.AgentNote}")
               + (entry.Broke.Count == 0 ? string.Empty : $" Broke: {string.Join(", ", entry.Broke)}.")
               + (entry.Fixed.Count == 0 ? string.Empty : $" Fixed: {string.Join(", ", entry.Fixed)}.");
    }

    private static string Local(RunRecord run, string format) => run.FinishedAt.ToLocalTime().ToString(format);
}
