/*
 * Provides a machine identifier and name fixed at construction, and forwards requests to open
 * files and websites to SystemUtilities along with this class's logger.
 */
using System.Management;
using TaldaTra.Logic.Interfaces;
using Microsoft.Extensions.Logging;

namespace TaldaTra.Hardware.Windows
{
    public class SystemFunctions : ISystemFunctions
    {
        private readonly ILogger<SystemFunctions> _logger;

        public SystemFunctions(
           ILogger<SystemFunctions> logger)
        {
            _logger = logger;
            // Computed once, so every later read returns this value.
            MachineId = GetLocalMachineId();
            MachineName = Environment.MachineName;
        }

        public string MachineId { get; }

        public string MachineName { get; }

        public void OpenFile(string filePath)
        {
            SystemUtilities.OpenFile(filePath, _logger);
        }

        public void OpenWebsite(Uri website)
        {
            SystemUtilities.OpenWebsite(website, _logger);
        }

        private string GetLocalMachineId()
        {
            string? uuid = null;
            try
            {
                // Queries WMI on the local machine. Any failure while connecting or querying is
                // logged and leaves uuid null.
                ManagementScope scope = new ManagementScope(@"\\localhost\root\CIMV2");
                scope.Connect();
                ObjectQuery query = new ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // If the query returns several rows, the last row's UUID wins.
                    uuid = queryObj["UUID"] as string;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Issue getting machine UUID from WMWI");
            }

            // When WMI gives nothing usable, a random GUID is used instead, so MachineId then
            // differs from one run to the next.
            if (string.IsNullOrWhiteSpace(uuid))
            {
                uuid = Guid.NewGuid().ToString();
            }

            return uuid;
        }
    }
}
