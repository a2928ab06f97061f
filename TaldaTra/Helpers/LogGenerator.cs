/*
 * Bundles diagnostic files into a zip that the user saves. GenerateLogs writes a system info text
 * file to the temp directory, copies it with the main log and settings file into a temporary
 * LogCollection folder, and adds a diagnostics support bundle there. It then asks for a save path
 * and zips the folder. The temporary files are removed whether the user saves or cancels, and any
 * exception becomes one generic error message.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows;

using TaldaTra.Shared;
using TaldaTra.Shared.Diagnostics;
using TaldaTra.Shared.Utilities;

namespace TaldaTra.Helpers
{
    public class LogGenerator
    {
        public void GenerateLogs()
        {
            try
            {
                // Paths
                string mainLogPath = Path.Combine(Constants.PellenixApplicationDataPath, "main.log");
                string settingsPath = Path.Combine(Constants.PellenixApplicationDataPath, "settings.json");
                string systemInfoPath = Path.Combine(Path.GetTempPath(), "system_info.txt");

                // Collect system info
                CollectSystemInfo(systemInfoPath);

                // Temporary storage for logs
                string tempFolderPath = Path.Combine(Path.GetTempPath(), "LogCollection");
                Directory.CreateDirectory(tempFolderPath);

                // Copy logs to temporary storage
                File.Copy(mainLogPath, Path.Combine(tempFolderPath, "main.log"), true);
                File.Copy(settingsPath, Path.Combine(tempFolderPath, "settings.json"), true);
                File.Copy(systemInfoPath, Path.Combine(tempFolderPath, "system_info.txt"), true);
                DiagnosticsSupportBundleWriter.Write(Constants.PellenixApplicationDataPath, FileDiagnosticStateStore.DefaultDirectory, tempFolderPath);

                // Prompt the user for a save location
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Zip files (*.zip)|*.zip",
                    Title = "Save Logs",
                    FileName = $"pellenix_hwa_logs_{DateTime.Now:yyyyMMdd_HHmmss}.zip"
                };

                // ShowDialog returns a nullable bool that is true only when the user confirms a
                // path; cancelling skips the zip but still reaches the cleanup.
                if (saveFileDialog.ShowDialog() == true)
                {
                    // Save the zip file to the selected location
                    string zipFilePath = saveFileDialog.FileName;

                    // Delete the zip file if it already exists
                    if (File.Exists(zipFilePath))
                    {
                        // ZipFile.CreateFromDirectory throws if the destination already exists, so
                        // an existing file the user chose to overwrite is removed first.
                        File.Delete(zipFilePath);
                    }

                    // Create a zip file from the temporary folder
                    ZipFile.CreateFromDirectory(tempFolderPath, zipFilePath);

                    // Notify the user
                    MessageBox.Show($"Logs have been successfully saved to {zipFilePath}", "Logs Generated", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // Clean up temporary files
                Directory.Delete(tempFolderPath, true);
                File.Delete(systemInfoPath);
            }
            catch (Exception)
            {
                // Failures from copying, zipping or cleanup all end here, and the exception
                // details are neither shown nor logged.
                MessageBox.Show($"An error occurred while generating logs. Please try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CollectSystemInfo(string outputFilePath)
        {
            // StreamWriter creates or truncates the file, so each run replaces the previous system
            // info.
            using (var writer = new StreamWriter(outputFilePath))
            {
                writer.WriteLine("System Information:");
                writer.WriteLine("Machine Name: " + Environment.MachineName);
                writer.WriteLine($"OS Version: {Environment.OSVersion}");
                writer.WriteLine($"Processor Count: {Environment.ProcessorCount}");
                writer.WriteLine("System Directory: " + Environment.SystemDirectory);
                writer.WriteLine("User Domain Name: " + Environment.UserDomainName);
                writer.WriteLine("User Name: " + Environment.UserName);
                writer.WriteLine($"CLR Version: {Environment.Version}");
            }
        }
    }
}
