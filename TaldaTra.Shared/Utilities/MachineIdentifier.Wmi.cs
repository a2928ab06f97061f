using System;
using System.Linq;
using System.Management;

namespace TaldaTra.Shared.Utilities;

public static partial class MachineIdentifier
{
    /// <summary>
    /// Reads one property of the first instance of a WMI class; throws where WMI is not available.
    /// </summary>
    private static string GetWmiProperty(string className, string propertyName)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("WMI is only available on Windows.");
        }

        using var searcher = new ManagementObjectSearcher($"SELECT {propertyName} FROM {className}");
        using var results = searcher.Get();
        return results.Cast<ManagementBaseObject>()
            .Select(item => item[propertyName]?.ToString()?.Trim())
            .FirstOrDefault(value => !string.IsNullOrEmpty(value)) ?? string.Empty;
    }
}
