/*
 * Tests the diagnostic session, which writes HWA_DIAG JSON lines to a log and keeps the run's
 * state in files. Time and uptime are moved by hand through the _now and _uptime fields. Start
 * builds a session over a temporary state folder with no running timer, so tests call Flush to
 * have pending lines written. Events strips the prefix from each captured line and parses the
 * JSON. The cases cover the startup and previous-run lines, how exit kinds override each other,
 * repeat suppression with a daily budget kept across restarts, and the support bundle excerpt.
 */
using System.Text;
using System.Text.Json;
using TaldaTra.Shared.Diagnostics;
using TaldaTra.Shared.Utilities;
using Xunit;

namespace TaldaTra.Tests;

public class DiagnosticsTests
{
    private readonly List<string> _lines = new();
    /// <summary>
    /// The clock and uptime are fields so tests can move them forward, and the session reads them
    /// through the lambdas in Start.
    /// </summary>
    private DateTimeOffset _now = new(2026, 12, 18, 8, 0, 0, TimeSpan.Zero);
    private TimeSpan _uptime = TimeSpan.FromSeconds(1);
    /// <summary>
    /// xUnit creates one instance per test, so each test gets its own state folder. Sessions
    /// started within one test share it, which is how a second session sees the first one's run.
    /// </summary>
    private readonly string _stateDirectory = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// A false startTimer and a scheduleTimer that does nothing keep background work out of the
    /// tests. The fixed resource sample gives a known thread count of 3.
    /// </summary>
    private DiagnosticSession Start(Action<string>? writeLog = null) => new(
        Guid.NewGuid(), "2.6.0.0", writeLog ?? (line => { lock (_lines) _lines.Add(line); }),
        new FileDiagnosticStateStore(_stateDirectory), () => _now, () => _uptime,
        () => new DiagnosticResourceSample { WorkingSetBytes = 1024, ThreadCount = 3 }, Environment.ProcessId,
        startTimer: false, scheduleTimer: _ => { });

    private List<JsonElement> Events()
    {
        // Each line starts with the HWA_DIAG prefix and a space, which are cut off before the JSON
        // is parsed.
        lock (_lines) return _lines.Select(l => JsonDocument.Parse(l["HWA_DIAG ".Length..]).RootElement).ToList();
    }

    [Fact]
    public void Session_starts_with_a_sampled_startup_line_and_reports_the_run_before()
    {
        using (var first = Start())
        {
            Assert.True(first.Flush(TimeSpan.FromSeconds(5)));
            var startup = Assert.Single(Events());
            Assert.Equal("startup", startup.GetProperty("event").GetString());
            Assert.Equal(3, startup.GetProperty("sample").GetProperty("threadCount").GetInt32());
        }

        _lines.Clear();
        using var second = Start();
        Assert.True(second.Flush(TimeSpan.FromSeconds(5)));
        // The first session was disposed without CompleteExit, so the second one reports that run
        // as incomplete.
        var previous = Events().Single(e => e.GetProperty("event").GetString() == "previous-run");
        Assert.Equal("incomplete", previous.GetProperty("kind").GetString());
        Assert.True(File.Exists(Path.Combine(_stateDirectory, "previous-run.json")));
    }

    [Fact]
    public void A_fatal_exit_is_final_and_a_normal_exit_gives_way_only_to_fatal()
    {
        using var session = Start();
        // Fatal replaces a recorded normal exit, and a later normal exit does not replace fatal.
        session.CompleteExit("normal", 0, "app-exit");
        session.CompleteExit("fatal", 1, "dispatcher");
        session.CompleteExit("normal", 0, "app-exit");

        var state = JsonDocument.Parse(File.ReadAllText(Path.Combine(_stateDirectory, "current-run.json"))).RootElement;
        Assert.Equal("fatal", state.GetProperty("exitKind").GetString());
        Assert.Equal("dispatcher", state.GetProperty("exitSource").GetString());
        // RequestExit's result is the value CancelExit takes, and after the fatal exit it is 0.
        Assert.Equal(0, session.RequestExit(TaldaTra.Shared.Diagnostics.ShutdownReason.UiExit, "menu"));
    }

    [Fact]
    public void Repeated_events_are_dropped_for_thirty_seconds_and_lines_stop_at_the_daily_budget_that_a_restart_keeps()
    {
        using var session = Start();
        for (var i = 0; i < 2; i++)
        {
            // Both requests happen at the same uptime, so the repeat is dropped and only one
            // exit-request line is written.
            session.CancelExit(session.RequestExit(TaldaTra.Shared.Diagnostics.ShutdownReason.WindowClose, "shell"));
            Assert.True(session.Flush(TimeSpan.FromSeconds(5)));
        }

        Assert.Equal(1, Events().Count(e => e.GetProperty("event").GetString() == "exit-request"));

        for (var i = 0; i < 120; i++)
        {
            // Moving uptime on by 31 seconds each time passes the thirty-second repeat window.
            // Every request is then new, until the daily budget stops the lines at 192.
            _uptime += TimeSpan.FromSeconds(31);
            session.CancelExit(session.RequestExit(TaldaTra.Shared.Diagnostics.ShutdownReason.WindowClose, "shell"));
            Assert.True(session.Flush(TimeSpan.FromSeconds(5)));
        }

        Assert.Equal(192, Events().Count);

        // A restart on the same day adds no lines, not even its startup line, because the spent
        // budget is kept in the state folder.
        using (var nextRun = Start())
        {
            Assert.True(nextRun.Flush(TimeSpan.FromSeconds(5)));
        }

        Assert.Equal(192, Events().Count);

        // A day later the budget starts again, and the next request is written as the last line.
        _now += TimeSpan.FromDays(1);
        _uptime += TimeSpan.FromSeconds(31);
        session.RequestExit(TaldaTra.Shared.Diagnostics.ShutdownReason.Update, "updater");
        Assert.True(session.Flush(TimeSpan.FromSeconds(5)));
        Assert.Equal("exit-request", Events()[^1].GetProperty("event").GetString());
    }

    [Fact]
    public void Support_bundle_excerpt_holds_the_session_lines_of_main_log_and_counts_bad_lines()
    {
        var appData = Directory.CreateTempSubdirectory().FullName;
        var mainLog = Path.Combine(appData, "main.log");
        void WriteLine(string line) => File.AppendAllText(mainLog,
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.ffff} | INFO | {Environment.ProcessId} | TALDATRA.DIAGNOSTICS | {line}\n");

        using (var session = Start(WriteLine))
        {
            session.CompleteExit("normal", 0, "app-exit");
        }

        File.AppendAllText(mainLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.ffff} | INFO | 1 | App | ordinary line\n");
        File.AppendAllText(mainLog, new string('x', 2000) + "\n");
        // The invalid UTF-8 bytes and the 2000-character line are the two lines the summary counts
        // as invalid or oversized.
        File.AppendAllBytes(mainLog, new byte[] { 0xC3, 0x28, (byte)'\n' });

        var bundle = Directory.CreateTempSubdirectory().FullName;
        // Write reads main.log from the app data folder together with the state files. It puts the
        // excerpt, the summary and current-run.json under a Diagnostics folder in the bundle.
        DiagnosticsSupportBundleWriter.Write(appData, _stateDirectory, bundle);

        var excerpt = File.ReadAllLines(Path.Combine(bundle, "Diagnostics", DiagnosticsSupportBundleWriter.ExcerptFileName));
        Assert.Contains(excerpt, line => line.Contains("\"event\":\"startup\""));
        Assert.Contains(excerpt, line => line.Contains("\"event\":\"exit-observed\""));
        // The excerpt keeps only this run's diagnostic records, without the log line's leading
        // fields.
        Assert.All(excerpt, line => Assert.StartsWith("HWA_DIAG {", line));
        var summary = File.ReadAllText(Path.Combine(bundle, "Diagnostics", DiagnosticsSupportBundleWriter.SummaryFileName));
        Assert.Contains("Invalid/oversized lines: 2", summary);
        Assert.Contains($"Records for current state run: {excerpt.Length}", summary);
        Assert.True(File.Exists(Path.Combine(bundle, "Diagnostics", "current-run.json")));
    }
}
