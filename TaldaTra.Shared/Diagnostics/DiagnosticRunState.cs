/*
 * Data shapes for run diagnostics: the mutable state of the current run, one event line built from
 * it, and a sample of process resource figures. Copy gives a snapshot of the state with its own
 * Sample object, so later changes on either side do not reach the other.
 */
using System;
using System.Diagnostics;

namespace TaldaTra.Shared.Diagnostics;

/// <summary>
/// What is known of one run: its identity, the exit it was asked for and the exit it had, and the
/// daily line budget it has used.
/// </summary>
internal sealed class DiagnosticRunState
{
    public Guid RunId { get; set; }
    public int Pid { get; set; }
    public string Version { get; set; } = "unknown";
    public DateTimeOffset StartedUtc { get; set; }
    public DateTimeOffset Utc { get; set; }
    public long UptimeMs { get; set; }
    public string Reason { get; set; } = "Unknown";
    public string Source { get; set; } = "unknown";
    /// <summary>
    /// These exit fields stay null until an exit is requested or observed.
    /// </summary>
    public DateTimeOffset? ExitRequestedUtc { get; set; }
    public string? ExitKind { get; set; }
    public string? ExitSource { get; set; }
    public int? ExitCode { get; set; }
    public DateTimeOffset? ExitObservedUtc { get; set; }
    public string Operation { get; set; } = "idle";
    public DiagnosticResourceSample? Sample { get; set; }
    /// <summary>
    /// Start of the current budget window, followed by the number of lines counted in it.
    /// </summary>
    public DateTimeOffset BudgetStartedUtc { get; set; }
    public int BudgetCount { get; set; }
    public int LifecycleCount { get; set; }

    /// <summary>
    /// MemberwiseClone copies value fields and string references, and strings cannot change
    /// underneath; Sample is a mutable object, so it is copied separately.
    /// </summary>
    public DiagnosticRunState Copy()
    {
        var copy = (DiagnosticRunState)MemberwiseClone();
        copy.Sample = Sample?.Copy();
        return copy;
    }
}

/// <summary>
/// One HWA_DIAG line.
/// </summary>
internal sealed class DiagnosticEvent
{
    public Guid RunId { get; set; }
    public int Pid { get; set; }
    public string? Version { get; set; }
    public DateTimeOffset Utc { get; set; }
    public long UptimeMs { get; set; }
    public string Event { get; set; } = string.Empty;
    public Guid? PreviousRunId { get; set; }
    public string? Reason { get; set; }
    public string? Source { get; set; }
    public string? Kind { get; set; }
    public string? ExitSource { get; set; }
    public int? ExitCode { get; set; }
    public string? Operation { get; set; }
    public DiagnosticResourceSample? Sample { get; set; }
}

/// <summary>
/// The process figures a resource line reports.
/// </summary>
internal sealed class DiagnosticResourceSample
{
    public DateTimeOffset Utc { get; set; }
    public long WorkingSetBytes { get; set; }
    public long PrivateBytes { get; set; }
    public int ThreadCount { get; set; }
    public int HandleCount { get; set; }
    public long CpuMs { get; set; }

    /// <summary>
    /// A shallow clone is enough because every property is a value type.
    /// </summary>
    public DiagnosticResourceSample Copy() => (DiagnosticResourceSample)MemberwiseClone();

    /// <summary>
    /// Utc is left at its default for the caller to set. The process object is disposed after the
    /// read, and CPU time is truncated to whole milliseconds, so 12.9 ms becomes 12.
    /// </summary>
    public static DiagnosticResourceSample FromCurrentProcess()
    {
        using var process = Process.GetCurrentProcess();
        return new DiagnosticResourceSample
        {
            WorkingSetBytes = process.WorkingSet64,
            PrivateBytes = process.PrivateMemorySize64,
            ThreadCount = process.Threads.Count,
            HandleCount = process.HandleCount,
            CpuMs = (long)process.TotalProcessorTime.TotalMilliseconds
        };
    }
}
