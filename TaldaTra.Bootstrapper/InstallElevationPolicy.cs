using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TaldaTra.Bootstrapper;

internal readonly record struct InstallRegistration(bool RequiresElevation, string? InstallLocation);

internal static class InstallElevationPolicy
{
    /// <summary>
    /// Elevation is needed while a machine-level registration remains that belongs to the
    /// machine-wide folder, or says nowhere where it lives; one pointing elsewhere is ignored.
    /// </summary>
    public static bool RequiresElevation(IEnumerable<InstallRegistration> registrations, string machineWideInstallDirectory)
    {
        return registrations.Any(registration =>
            registration.RequiresElevation &&
            (string.IsNullOrWhiteSpace(registration.InstallLocation) ||
             IsSameOrUnder(registration.InstallLocation!, machineWideInstallDirectory)));
    }

    /// <summary>
    /// A machine-level registration is live when the agent is really installed in the machine-wide
    /// folder it names (or, naming none, in the machine-wide folder itself).
    /// </summary>
    public static bool IsLiveMachineWideInstall(InstallRegistration registration, string machineWideInstallDirectory)
    {
        if (!registration.RequiresElevation)
        {
            return false;
        }

        var location = string.IsNullOrWhiteSpace(registration.InstallLocation)
            ? machineWideInstallDirectory
            : registration.InstallLocation!;
        return IsSameOrUnder(location, machineWideInstallDirectory) &&
               File.Exists(Path.Combine(location, "TaldaTra.exe"));
    }

    private static bool IsSameOrUnder(string path, string directory)
    {
        try
        {
            var full = Path.GetFullPath(path.Trim().Trim('"')).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return string.Equals(full, root, StringComparison.OrdinalIgnoreCase) ||
                   full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
