using System;

namespace TaldaTra.Bootstrapper;

internal static class MsiVersionMigrationPolicy
{
    /// <summary>
    /// Windows Installer compares only major.minor.build, so a per-user registration whose version
    /// matches the target in those three fields would not be replaced by the package: it has to be
    /// removed first. Machine-level registrations go through the elevation path instead.
    /// </summary>
    public static bool RequiresCleanPerUserInstallBeforeMsi(bool requiresElevation, string? displayVersion, string? targetVersion)
    {
        if (requiresElevation ||
            !Version.TryParse(displayVersion, out var installed) ||
            !Version.TryParse(targetVersion, out var target))
        {
            return false;
        }

        return installed.Major == target.Major &&
               installed.Minor == target.Minor &&
               Math.Max(installed.Build, 0) == Math.Max(target.Build, 0);
    }
}
