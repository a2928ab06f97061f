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
                ManagementScope theScope = new ManagementScope(@"\\localhost\root\CIMV2");
                theScope.Connect();
                ObjectQuery theInstance = new ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
                ManagementObjectSearcher theSearcher = new ManagementObjectSearcher(theScope, theInstance);
                foreach (ManagementObject queryObj in theSearcher.Get())
                {
                    uuid = queryObj["UUID"] as string;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Issue getting machine UUID from WMWI");
            }

            if (string.IsNullOrWhiteSpace(uuid))
            {
                uuid = Guid.NewGuid().ToString();
            }

            return uuid;
        }
    }
}
