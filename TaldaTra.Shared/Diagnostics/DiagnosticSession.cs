/*
 * Records one process run's lifecycle (startup, exit requests and cancellations, observed exits,
 * periodic resource samples) as "HWA_DIAG" JSON log lines and as a persisted run state. Callers
 * change the shared state under _gate, bump a generation counter and wake a single background
 * writer thread. That thread drains the bounded event queue, claims and saves state through the
 * store, attaches samples and formats lines against a daily budget. Flush waits until the writer
 * has handled the generation that was current when it was called. CompleteExit flushes and then
 * seals the session, and Dispose stops the timer and lets the writer drain once before exiting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
namespace TaldaTra.Shared.Diagnostics;
internal sealed class DiagnosticSession : IDisposable
{
    /// <summary>
    /// Enqueue silently drops events past this cap, and the same number bounds the dedup
    /// dictionary.
    /// </summary>
    internal const int MaximumQueuedEvents = 32;
    /// <summary>
    /// Minimum spacing between periodic samples, measured in uptime from the last completed sample
    /// rather than from when it was requested.
    /// </summary>
    internal static readonly TimeSpan SampleInterval = TimeSpan.FromMinutes(5);

    private readonly object _gate = new();
    private readonly Queue<DiagnosticEvent> _events = new();
    private readonly AutoResetEvent _wake = new(false);
    private readonly AutoResetEvent _progress = new(false);
    private readonly Thread _writer;
    private readonly Timer _timer;
    private readonly Action<TimeSpan> _scheduleTimer;
    private readonly Action<string> _writeLog;
    private readonly IDiagnosticStateStore _store;
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly Func<TimeSpan> _uptime;
    private readonly Func<DiagnosticResourceSample> _sample;
    private readonly DiagnosticRunState _state;
    /// <summary>
    /// Maps a dedup key to the uptime at which it was last formatted; the whole dictionary is
    /// cleared once it reaches 32 entries.
    /// </summary>
    private readonly Dictionary<string, TimeSpan> _recentEvents = new(StringComparer.Ordinal);
    private long _nextToken;
    /// <summary>
    /// Nonzero only while an exit request is pending; CancelExit must present this exact token.
    /// </summary>
    private long _activeToken;
    private long _generation;
    /// <summary>
    /// Starts at -1 so that a Flush issued before the writer's first batch still waits for it.
    /// </summary>
    private long _persistedGeneration = -1;
    private string _operation = "idle";
    private bool _sampleRequested;
    private bool _disposed;
    /// <summary>
    /// Set once CompleteExit has flushed, or on Dispose; the store's claim callback refuses after
    /// this.
    /// </summary>
    private bool _sealed;
    /// <summary>
    /// Ensures the lifecycle sample for an exit is taken in only one batch.
    /// </summary>
    private bool _exitSampled;
    private TimeSpan _lastSampleCompletionUptime;
    /// <summary>
    /// Stays false until the store's Initialize succeeds, so every batch retries the claim until
    /// then.
    /// </summary>
    private bool _ownsState;
    private bool _previousReported;
    /// <summary>
    /// Daily budget window: at most 480 lines in total, of which at most 192 are non-sample events.
    /// </summary>
    private DateTimeOffset _budgetStartedUtc;
    private int _budgetCount;
    private int _lifecycleCount;

    internal int PendingEventCount { get { lock (_gate) return _events.Count; } }

    internal DiagnosticSession(Guid runId, string version, Action<string> writeLog, IDiagnosticStateStore store, Func<DateTimeOffset> utcNow, Func<TimeSpan> uptime, Func<DiagnosticResourceSample> sample, int pid, bool startTimer = true, Action<TimeSpan>? scheduleTimer = null)
    {
        _writeLog = writeLog;
        _store = store;
        _utcNow = utcNow;
        _uptime = uptime;
        _sample = sample;
        _scheduleTimer = scheduleTimer;
        var now = utcNow();
        _budgetStartedUtc = now;
        _state = new DiagnosticRunState
        {
            RunId = runId,
            Pid = pid,
            Version = DiagnosticsRecord.SafeVersion(version),
            StartedUtc = now,
            Utc = now,
            BudgetStartedUtc = now
        };
        // Queued before the writer starts, so the first batch contains "startup" and therefore
        // takes a lifecycle sample.
        _events.Enqueue(CreateEvent("startup"));
        _writer = new Thread(WriteLoop) { IsBackground = true, Name = "HWA diagnostic writer" };
        // Created with infinite due time so it never fires until RearmSampleTimer arms it.
        if (startTimer) _timer = new Timer(_ => RequestSample(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _writer.Start();
        RearmSampleTimer(SampleInterval);
        _wake.Set();
    }

    /// <summary>
    /// Returns a fresh nonzero token, or 0 when the session is disposed, an exit has already been
    /// observed, or another request is still pending.
    /// </summary>
    internal long RequestExit(ShutdownReason reason, string source)
    {
        lock (_gate)
        {
            if (_disposed || _state.ExitKind != null || _activeToken != 0) { return 0; }
            _activeToken = ++_nextToken;
            _state.Reason = DiagnosticsRecord.SafeReason(reason);
            _state.Source = DiagnosticsRecord.SafeSource(source);
            _state.ExitRequestedUtc = _utcNow();
            Changed("exit-request");
            return _activeToken;
        }
    }

    internal void CancelExit(long token)
    {
        lock (_gate)
        {
            if (_disposed || token == 0 || token != _activeToken || _state.ExitKind != null) { return; }
            // The event is built before the reset so that it still carries the reason and source
            // being cancelled.
            var evt = CreateEvent("exit-cancelled");
            _activeToken = 0;
            _state.Reason = "Unknown";
            _state.Source = "unknown";
            _state.ExitRequestedUtc = null;
            Changed(null);
            Enqueue(evt);
        }
    }

    /// <summary>
    /// Once an exit is observed, no further exit requests or samples are accepted.
    /// </summary>
    internal void CompleteExit(string kind, int exitCode, string source)
    {
        lock (_gate)
        {
            kind = DiagnosticsRecord.SafeKind(kind);
            if (_disposed) { return; }
            // Accepts the new kind unless the recorded one is "fatal", or is "normal" and the new
            // one is not fatal, or equals it. So normal followed by fatal records fatal, while
            // fatal followed by normal is ignored. A first call sees ExitKind null and always
            // records.
            if (_state.ExitKind != "fatal" && !(_state.ExitKind == "normal" && kind != "fatal") && _state.ExitKind != kind)
            {
                // Stops periodic sampling; later rearm attempts return early because ExitKind is
                // now set.
                _timer?.Dispose();
                _state.ExitKind = kind;
                _state.ExitSource = DiagnosticsRecord.SafeSource(source);
                _state.ExitCode = exitCode;
                _state.ExitObservedUtc = _utcNow();
                _sampleRequested = false;
                Changed("exit-observed");
            }
            else if (_sealed)
            {
                // A repeated exit report after sealing returns without another flush.
                return;
            }
        }
        // Sealing happens in finally, so even a timed-out flush blocks any later store claim.
        try { Flush(TimeSpan.FromMilliseconds(250)); } finally { lock (_gate) _sealed = true; }
    }

    /// <summary>
    /// Written without the lock and read with Volatile.Read by the writer and by CreateEvent.
    /// </summary>
    internal void SetOperation(string operation) => Volatile.Write(ref _operation, DiagnosticsRecord.SafeOperation(operation));

    /// <summary>
    /// Called by the timer. If the interval has not yet passed since the last completed sample, it
    /// rearms for the remainder: for example, last completed at 10 min and now 12 min gives a 3 min
    /// rearm.
    /// </summary>
    internal void RequestSample()
    {
        lock (_gate)
        {
            if (_disposed || _state.ExitKind != null || _sampleRequested) { return; }
            var remaining = SampleInterval - (_uptime() - _lastSampleCompletionUptime);
            if (remaining > TimeSpan.Zero) { RearmSampleTimer(remaining); return; }
            _sampleRequested = true;
            // The generation bump makes a concurrent Flush wait for the batch that contains this
            // sample.
            _generation++;
            _wake.Set();
        }
    }

    private void RearmSampleTimer(TimeSpan delay)
    {
        lock (_gate)
        {
            if (_disposed || _state.ExitKind != null) { return; }
            // Rounds up to whole milliseconds with a 1 ms floor, so 0.2 ms becomes 1 ms and 2.5 ms
            // becomes 3 ms.
            var milliseconds = TimeSpan.FromMilliseconds(Math.Max(1, Math.Ceiling(delay.TotalMilliseconds)));
            try
            {
                // When a scheduling delegate is supplied, it replaces the timer entirely.
                if (_scheduleTimer != null) { _scheduleTimer(milliseconds); return; }
                _timer?.Change(milliseconds, Timeout.InfiniteTimeSpan);
            }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Must be called while holding _gate; a null name updates the state without queuing an event.
    /// </summary>
    private void Changed(string? eventName)
    {
        _state.Utc = _utcNow();
        _state.UptimeMs = Math.Max(0, (long)_uptime().TotalMilliseconds);
        _generation++;
        if (eventName != null) { Enqueue(CreateEvent(eventName)); }
        _wake.Set();
    }

    private void Enqueue(DiagnosticEvent value) { if (_events.Count < MaximumQueuedEvents) { _events.Enqueue(value); } }

    private DiagnosticEvent CreateEvent(string eventName) => new()
    {
        RunId = _state.RunId,
        Pid = _state.Pid,
        Version = _state.Version,
        Utc = _utcNow(),
        UptimeMs = Math.Max(0, (long)_uptime().TotalMilliseconds),
        Event = eventName,
        Reason = _state.Reason,
        Source = _state.Source,
        Kind = _state.ExitKind,
        ExitSource = _state.ExitSource,
        ExitCode = _state.ExitCode,
        Operation = Volatile.Read(ref _operation)
    };

    /// <summary>
    /// The disposed flag is read before writing, so the final wake from Dispose still drains one
    /// batch before the loop ends; write failures are swallowed.
    /// </summary>
    private void WriteLoop()
    {
        while (true)
        {
            _wake.WaitOne();
            bool disposed;
            lock (_gate) { disposed = _disposed; }
            try { WritePending(); } catch { }
            if (disposed) { break; }
        }
    }

    private void WritePending()
    {
        List<DiagnosticEvent> events;
        bool sampleRequested, lifecycleSample;
        long generation;
        // Snapshots and clears the queue under the lock; the slow writing happens outside it.
        lock (_gate)
        {
            events = _events.ToList();
            _events.Clear();
            sampleRequested = _sampleRequested;
            // A lifecycle sample is taken for a batch holding "startup", or for the first batch
            // after an exit is observed.
            lifecycleSample = events.Any(e => e.Event == "startup") || (_state.ExitKind != null && !_exitSampled);
            if (_state.ExitKind != null) { _exitSampled = true; }
            generation = _generation;
        }

        try
        {
            WriteBatch(events, sampleRequested, lifecycleSample);
        }
        finally
        {
            // Runs even if writing throws: it clears the request, records the completion uptime
            // and rearms for a full interval.
            if (sampleRequested) { lock (_gate) { _sampleRequested = false; _lastSampleCompletionUptime = _uptime(); RearmSampleTimer(SampleInterval); } }
            // Published even after a failed write, so Flush callers are released rather than
            // timing out.
            Interlocked.Exchange(ref _persistedGeneration, generation);
            _progress.Set();
        }
    }

    private void WriteBatch(List<DiagnosticEvent> events, bool sampleRequested, bool lifecycleSample)
    {
        DiagnosticRunState current;
        lock (_gate)
        {
            current = _state.Copy();
            current.Operation = Volatile.Read(ref _operation);
        }

        if (!_ownsState)
        {
            var owned = TryInitialize(current, out var previous);
            _ownsState = owned;
            if (_ownsState)
            {
                // Merges the budget persisted by the previous run unless its window is a day old.
                // Counts already used here are added and capped: 400 persisted plus 100 local
                // gives min(480, 500) = 480.
                var persisted = previous ?? current;
                var resetBudget = _utcNow() - persisted.BudgetStartedUtc >= TimeSpan.FromDays(1);
                _budgetStartedUtc = resetBudget ? _utcNow() : persisted.BudgetStartedUtc;
                _budgetCount = Math.Min(480, _budgetCount + (resetBudget ? 0 : persisted.BudgetCount));
                _lifecycleCount = Math.Min(192, _lifecycleCount + (resetBudget ? 0 : persisted.LifecycleCount));
                // Reported once, first in the batch, and only when the previous state belongs to a
                // different run; "incomplete" marks a run that never recorded an exit kind.
                if (!_previousReported && previous != null && previous.RunId != current.RunId)
                {
                    events.Insert(0, new DiagnosticEvent
                    {
                        RunId = current.RunId, Pid = current.Pid, Version = current.Version, Utc = current.Utc, UptimeMs = current.UptimeMs,
                        Event = "previous-run", PreviousRunId = previous.RunId, Kind = previous.ExitKind ?? "incomplete",
                        Reason = previous.Reason, Source = previous.Source, ExitSource = previous.ExitSource, ExitCode = previous.ExitCode
                    });
                    _previousReported = true;
                }
            }
        }
        if (!_ownsState) { lock (_gate) events.Add(CreateEvent("state-unavailable")); }

        // A lifecycle sample takes precedence, so it covers a pending periodic request in the same
        // batch.
        if (lifecycleSample) TakeSample(events, true);
        else if (sampleRequested) TakeSample(events, false);

        // Copied again after sampling so that the saved state includes the new sample.
        lock (_gate) { current = _state.Copy(); current.Operation = Volatile.Read(ref _operation); }
        // Formatting consumes budget as a side effect; lines rejected by dedup, budget or size are
        // dropped.
        var lines = events.Select(FormatWithinBudget).Where(line => line != null).ToList()!;
        current.BudgetStartedUtc = _budgetStartedUtc;
        current.BudgetCount = _budgetCount;
        current.LifecycleCount = _lifecycleCount;
        // A save failure is itself logged as "state-unavailable", subject to hourly dedup.
        if (_ownsState && !TrySave(current))
        {
            DiagnosticEvent record;
            lock (_gate) record = CreateEvent("state-unavailable");
            var line = FormatWithinBudget(record);
            if (line != null) { lines.Add(line); }
        }
        foreach (var line in lines) { try { _writeLog(line!); } catch { } }
    }

    private bool TryInitialize(DiagnosticRunState state, out DiagnosticRunState? previous)
    {
        previous = null;
        // The store consults this callback under _gate to refuse a claim once the session is
        // sealed or disposed.
        try { return _store.Initialize(state, out previous, () => { lock (_gate) return !_sealed && !_disposed; }); }
        catch { return false; }
    }

    private bool TrySave(DiagnosticRunState state)
    {
        try { return _store.Save(state); }
        catch { return false; }
    }

    /// <summary>
    /// A periodic sample rechecks exit, disposal and the interval both before and after calling the
    /// provider, which runs outside the lock. A lifecycle sample is attached to the "startup" and
    /// "exit-observed" events instead of producing a "resource" event. Any failure adds
    /// "resource-unavailable".
    /// </summary>
    private void TakeSample(List<DiagnosticEvent> events, bool lifecycle)
    {
        try
        {
            lock (_gate) { if (!lifecycle && (_disposed || _state.ExitKind != null || _uptime() - _lastSampleCompletionUptime < SampleInterval)) { return; } }
            var sample = _sample();
            sample.Utc = _utcNow();
            lock (_gate)
            {
                if (!lifecycle && (_disposed || _state.ExitKind != null)) { return; }
                _state.Sample = sample;
                _state.Utc = sample.Utc;
                _state.UptimeMs = Math.Max(0, (long)_uptime().TotalMilliseconds);
                if (lifecycle)
                {
                    foreach (var evt in events.Where(e => e.Event is "startup" or "exit-observed")) { evt.Sample = sample; }
                }
                else
                {
                    var evt = CreateEvent("resource");
                    evt.Sample = sample;
                    events.Add(evt);
                }
            }
        }
        catch
        {
            lock (_gate) events.Add(CreateEvent("resource-unavailable"));
        }
    }

    private string? FormatWithinBudget(DiagnosticEvent record)
    {
        // The window resets when a record's own Utc is at least a day past the window start.
        if (record.Utc - _budgetStartedUtc >= TimeSpan.FromDays(1))
        {
            _budgetStartedUtc = record.Utc;
            _budgetCount = 0;
            _lifecycleCount = 0;
        }
        var isSample = record.Event == "resource";
        if (_budgetCount >= 480 || (!isSample && _lifecycleCount >= 192)) { return null; }
        if (!isSample)
        {
            var unavailable = record.Event.EndsWith("-unavailable", StringComparison.Ordinal);
            // Ordinary events dedup on name, reason, source and kind within 30 s; "-unavailable"
            // events dedup on name alone within one hour.
            var key = unavailable ? record.Event : record.Event + "|" + record.Reason + "|" + record.Source + "|" + record.Kind;
            var window = unavailable ? TimeSpan.FromHours(1) : TimeSpan.FromSeconds(30);
            var now = _uptime();
            if (_recentEvents.TryGetValue(key, out var lastUptime) && now - lastUptime < window) { return null; }
            if (_recentEvents.Count >= MaximumQueuedEvents) { _recentEvents.Clear(); }
            _recentEvents[key] = now;
        }
        var line = "HWA_DIAG " + JsonSerializer.Serialize(record, DiagnosticsRecord.JsonOptions);
        // Oversized lines are dropped without consuming budget.
        if (Encoding.UTF8.GetByteCount(line) > 824) { return null; }
        _budgetCount++;
        if (!isSample) { _lifecycleCount++; }
        return line;
    }

    /// <summary>
    /// Returns true once the writer has finished the generation captured on entry, or false if the
    /// timeout elapses first.
    /// </summary>
    internal bool Flush(TimeSpan timeout)
    {
        long generation;
        lock (_gate) generation = _generation;
        var stopwatch = Stopwatch.StartNew();
        while (Interlocked.Read(ref _persistedGeneration) < generation)
        {
            var remaining = timeout - stopwatch.Elapsed;
            if (remaining <= TimeSpan.Zero || !_progress.WaitOne(remaining)) { return false; }
        }
        // The auto-reset event releases one waiter at a time, so each one that leaves wakes the
        // next.
        _progress.Set();
        return true;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) { return; }
            _disposed = true; _sealed = true; _timer?.Dispose(); _wake.Set();
        }
        // The writer is a background thread, so the join is bounded at 250 ms.
        _writer.Join(TimeSpan.FromMilliseconds(250));
    }
}
