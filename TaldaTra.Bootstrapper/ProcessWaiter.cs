using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace TaldaTra.Bootstrapper;

internal readonly record struct ProcessWaitResult(bool TimedOut, int? ExitCode);

internal static class ProcessWaiter
{
    /// <summary>
    /// Waits for the process to end; past the timeout its whole tree is killed and the result says
    /// TimedOut with no exit code. A process that never started has no exit code.
    /// </summary>
    public static async Task<ProcessWaitResult> WaitForExitOrKillAsync(Process? process, TimeSpan timeout)
    {
        if (process is null)
        {
            return new ProcessWaitResult(false, null);
        }

        var exited = await Task.Run(() => process.WaitForExit((int)Math.Min(int.MaxValue, timeout.TotalMilliseconds)));
        if (exited)
        {
            return new ProcessWaitResult(false, process.ExitCode);
        }

        try
        {
            process.Kill(entireProcessTree: true);
        }
        catch (Exception)
        {
            // It may have ended between the wait and the kill.
        }

        return new ProcessWaitResult(true, null);
    }
}
