using System.Diagnostics;

namespace TaldaTra.Hardware.Windows.Extensions
{
    public static class ProcessExtensions
    {
        /// <summary>
        /// Waits for the process to exit; false when the timeout passes first.
        /// </summary>
        public static async Task<bool> WaitForExitAsync(this Process process, TimeSpan timeout)
        {
            using var cancellation = new CancellationTokenSource(timeout);
            try
            {
                await process.WaitForExitAsync(cancellation.Token).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }
    }
}
