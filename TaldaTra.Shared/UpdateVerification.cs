/*
 * Keeps two small text files under the application data path from Constants to tell whether a
 * newly started version got through startup. WriteStartupSentinel records the version being
 * started; if the process dies before ClearStartupSentinel runs, DidPreviousStartupFail reports
 * the crash on the next start. RecordCurrentVersionAsGood writes the last known-good file and
 * forwards to InstallerRollbackInfo so the cached installer is promoted too. Versions here are
 * compared as exact strings, unlike the normalized versions in InstallerRollbackInfo.
 */
using System;
using System.IO;
using System.Linq;

namespace TaldaTra.Shared;

/// <summary>
/// Tracks the last known-good app version and startup crash sentinel.
/// </summary>
public static class UpdateVerification
{
    private static readonly string VerificationDir = Constants.PellenixApplicationDataPath;

    private static readonly string LastKnownGoodFile = Path.Combine(
        VerificationDir, "last_known_good_version.txt");

    private static readonly string StartupSentinelFile = Path.Combine(
        VerificationDir, "startup_sentinel.txt");

    /// <summary>
    /// Returns the last version that the app successfully got through startup with.
    /// Returns null if no known-good version has been recorded yet (new install).
    /// </summary>
    public static string? GetLastKnownGoodVersion()
    {
        try
        {
            if (!File.Exists(LastKnownGoodFile))
            {
                return null;
            }
            // Trimmed, so an empty file yields an empty string rather than null.
            return File.ReadAllText(LastKnownGoodFile).Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Records the specified version as the last known-good version and promotes it in
    /// the installer rollback info when a cached installer is available.
    /// </summary>
    public static void RecordCurrentVersionAsGood(string version)
    {
        try
        {
            if (!Directory.Exists(VerificationDir))
            {
                Directory.CreateDirectory(VerificationDir);
            }
            // Once this file holds the current version, DidPreviousStartupFail returns false even
            // if a sentinel for it remains; if the write throws, the installer promotion below is
            // skipped as well, since both share one catch.
            File.WriteAllText(LastKnownGoodFile, version);
            InstallerRollbackInfo.RecordCurrentVersionAsGood(version);
        }
        catch { /* Best effort */ }
    }

    /// <summary>
    /// Returns true if the last known-good version is different from the current version
    /// and a rollback target exists, meaning startup verification is needed.
    /// </summary>
    public static bool IsFirstLaunchAfterUpdate(string currentVersion)
    {
        var lastKnownGood = GetLastKnownGoodVersion();
        if (lastKnownGood is null)
        {
            return false; // New install, nothing to verify
        }
        return lastKnownGood != currentVersion && InstallerRollbackInfo.HasRollbackTarget(currentVersion);
    }

    /// <summary>
    /// Writes a startup sentinel file containing the current version.
    /// If the app dies before calling ClearStartupSentinel, this serves as evidence
    /// that the current version crashed during startup.
    /// </summary>
    public static void WriteStartupSentinel(string version)
    {
        try
        {
            if (!Directory.Exists(VerificationDir))
            {
                Directory.CreateDirectory(VerificationDir);
            }
            // Stored as the version, a pipe, then the UTC time in round-trip format; only the
            // version part is read back.
            File.WriteAllText(StartupSentinelFile, $"{version}|{DateTime.UtcNow:O}");
        }
        catch { /* Best effort */ }
    }

    /// <summary>
    /// Checks if a startup sentinel exists AND matches the current version.
    /// If it does, the previous attempt to start this version crashed.
    /// </summary>
    public static bool DidPreviousStartupFail(string currentVersion)
    {
        try
        {
            if (!File.Exists(StartupSentinelFile))
            {
                return false;
            }
            var content = File.ReadAllText(StartupSentinelFile).Trim();
            // parts[0] is the text before the first pipe, or the whole content when there is no
            // pipe.
            var parts = content.Split('|');
            if (parts.Length < 1)
            {
                return false;
            }
            var sentinelVersion = parts[0];
            // A missing known-good file gives null, which never equals the current version, so a
            // leftover sentinel on a fresh install counts as a failed start.
            var lastKnownGood = GetLastKnownGoodVersion();
            // If sentinel exists and the current version doesn't match last known-good,
            // this version crashed before getting through startup.
            return sentinelVersion == currentVersion && lastKnownGood != currentVersion;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Clears the startup sentinel. Call this once startup has definitively succeeded.
    /// </summary>
    public static void ClearStartupSentinel()
    {
        try
        {
            // Errors such as a locked file are swallowed, leaving the sentinel in place for the
            // next start.
            if (File.Exists(StartupSentinelFile))
            {
                File.Delete(StartupSentinelFile);
            }
        }
        catch { /* Best effort */ }
    }
}
