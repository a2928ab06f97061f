/*
 * Opens files and web addresses with the program the Windows shell associates with them, logging
 * through an optional logger and never throwing when the launch fails.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace TaldaTra.Hardware.Windows
{
    public static class SystemUtilities
    {
        public static void OpenFile(string filePath, ILogger? logger = null)
        {
            // A missing file returns silently, before anything is logged.
            if (!System.IO.File.Exists(filePath))
            {
                return;
            }

            logger?.LogInformation("Open file " + filePath);
            OpenInternal(logger, filePath);
        }

        public static void OpenWebsite(Uri website, ILogger? logger = null)
        {
            logger?.LogInformation($"Open website {website}");
            // AbsoluteUri passes the full escaped form of the address to the shell.
            OpenInternal(logger, website.AbsoluteUri);
        }

        private static void OpenInternal(ILogger? logger = null, params string[] arguments)
        {
            // Arguments are joined with spaces into the single string launched as the file name.
            // Both callers pass exactly one value.
            string value = string.Join(' ', arguments);

            try
            {
                // UseShellExecute lets the shell choose the handler for a document path or URL, so
                // the value need not be an executable. Disposing the Process afterwards only
                // releases its handle.
                using var process = new Process()
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = value,
                        UseShellExecute = true
                    }
                };
                process.Start();
            }
            catch (Exception ex)
            {
                // Launch errors are logged at information level and swallowed, so callers get no
                // signal of failure.
                logger?.LogInformation($"Error while open {value} ({ex.Message})");
            }
        }
    }
}
