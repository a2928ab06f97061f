/*
 * Keeps a small JSON record and a cache of installer copies so that a failed update can be undone
 * by reinstalling an earlier version. An update first calls CacheInstallerAsPending, which copies
 * the installer into the cache and records it as pending. After the new version starts normally,
 * RecordCurrentVersionAsGood promotes it to last-known-good and moves the old last-good entry into
 * the previous-good slot. TryGetRollbackTarget then chooses which cached installer to fall back
 * to. Every write reloads the record, saves it, and then deletes cached executables that none of
 * the three slots reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TaldaTra.Shared;

/// <summary>
/// Stores the trusted fallback installer for automatic update recovery.
/// The cached installer is only replaced or removed after the app proves the installed version started normally.
/// </summary>
public sealed class InstallerRollbackInfo
{
    private const string ApplicationDataDirectoryName = "TaldaTra";
    private const string RollbackDirectoryName = "InstallerRollback";
    private const string CacheDirectoryName = "Installers";
    private const string InfoFileName = "rollback_info.json";
    /// <summary>
    /// Versions below this, and any string Version.TryParse rejects, count as unsupported: they are
    /// never cached, promoted or offered as rollback targets.
    /// </summary>
    private static readonly Version MinRollbackVersion = new(2, 5, 0, 0);

    /// <summary>
    /// Used only when writing; Load reads with default options, which match the property names Save
    /// writes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    // Keep the last-known-good installer outside the app folder so it survives uninstall/update.
    private static readonly string RollbackDir = Path.Combine(
        AppRuntimeProfile.ResolveApplicationDataPath(
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ApplicationDataDirectoryName)),
        RollbackDirectoryName);

    /// <summary>
    /// Both paths sit under RollbackDir, so deleting that directory removes the record and every
    /// cached installer together.
    /// </summary>
    private static readonly string CacheDir = Path.Combine(RollbackDir, CacheDirectoryName);
    private static readonly string InfoFilePath = Path.Combine(RollbackDir, InfoFileName);

    /// <summary>
    /// Version that has been installed and verified to start normally.
    /// </summary>
    public string LastGoodVersion { get; set; } = string.Empty;

    /// <summary>
    /// Path to a cached installer that matches <see cref="LastGoodVersion"/>.
    /// </summary>
    public string LastGoodInstallerPath { get; set; } = string.Empty;

    /// <summary>
    /// Previous verified fallback, retained so a rollback does not erase the last known-good target.
    /// </summary>
    public string PreviousGoodVersion { get; set; } = string.Empty;

    /// <summary>
    /// Path to the installer that matches <see cref="PreviousGoodVersion"/>.
    /// </summary>
    public string PreviousGoodInstallerPath { get; set; } = string.Empty;

    /// <summary>
    /// Version currently being installed/verified.
    /// </summary>
    public string PendingVersion { get; set; } = string.Empty;

    /// <summary>
    /// Installer path for <see cref="PendingVersion"/> while verification is still pending.
    /// </summary>
    public string PendingInstallerPath { get; set; } = string.Empty;

    /// <summary>
    /// Set to the current UTC time before every save made by the caching and promotion methods.
    /// </summary>
    public DateTime UpdatedAtUtc { get; set; }

    public static string GetRollbackDirectory() => RollbackDir;

    public static string GetCacheDirectory() => CacheDir;

    public static string GetInfoFilePath() => InfoFilePath;

    /// <summary>
    /// Loads rollback info from disk. Returns null when the file is missing or unreadable.
    /// </summary>
    public static InstallerRollbackInfo? Load()
    {
        try
        {
            if (!File.Exists(InfoFilePath))
            {
                return null;
            }

            // A file holding the JSON literal null deserializes to null and is reported like a
            // missing file; malformed JSON throws and lands in the catch.
            return JsonSerializer.Deserialize<InstallerRollbackInfo>(File.ReadAllText(InfoFilePath));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Overwrites the whole file and throws on I/O failure; the static methods that call it catch
    /// the exception and turn it into a failed Result.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(RollbackDir);
        var json = JsonSerializer.Serialize(this, JsonOptions);
        File.WriteAllText(InfoFilePath, json);
    }

    /// <summary>
    /// Deletes all rollback info and cached installers.
    /// </summary>
    public static void Delete()
    {
        try
        {
            if (Directory.Exists(RollbackDir))
            {
                Directory.Delete(RollbackDir, recursive: true);
            }
        }
        catch
        {
            // Best effort in case the updater still holds the cached installer.
        }
    }

    /// <summary>
    /// Copies an installer into the permanent cache.
    /// The cached installer remains pending until the installed version proves it can start normally.
    /// </summary>
    public static Result<InstallerRollbackTarget, string> CacheInstallerAsPending(string? installerPath, string? installerVersion)
    {
        if (string.IsNullOrWhiteSpace(installerPath))
        {
            return Result.Failed<InstallerRollbackTarget, string>("Installer path was empty.");
        }

        if (!File.Exists(installerPath))
        {
            return Result.Failed<InstallerRollbackTarget, string>($"Installer was not found: {installerPath}");
        }

        if (!TryNormalizeSupportedVersion(installerVersion, out var normalizedVersion))
        {
            return Result.Failed<InstallerRollbackTarget, string>($"Installer version is not supported for rollback: {installerVersion}");
        }

        try
        {
            Directory.CreateDirectory(CacheDir);
            // The name embeds the normalized version, so caching the same version twice targets
            // the same file and replaces it; sanitizing leaves a digits-and-dots version
            // unchanged.
            var cachedInstaller = Path.Combine(CacheDir, $"PellenixHardwareAgent_Setup_{SanitizeFileName(normalizedVersion)}.exe");
            // When the caller passes the cached file itself, the copy is skipped, because
            // ReplaceFile deletes the destination before moving and would remove the source.
            if (!PathEquals(installerPath, cachedInstaller))
            {
                // Copying to a unique temporary name first means a failed copy leaves any existing
                // cached installer for this version in place until the move.
                var tempPath = $"{cachedInstaller}.{Guid.NewGuid():N}.tmp";
                File.Copy(installerPath, tempPath, overwrite: true);
                ReplaceFile(tempPath, cachedInstaller);
            }

            // A missing or unreadable record starts fresh with empty good slots, and the cleanup
            // below then treats earlier cached files as unreferenced.
            var info = Load() ?? new InstallerRollbackInfo();
            info.PendingVersion = normalizedVersion;
            info.PendingInstallerPath = cachedInstaller;
            info.UpdatedAtUtc = DateTime.UtcNow;
            // Saving before cleanup means the record on disk already points at the new pending
            // file when an older pending installer is deleted, unless that installer is still a
            // good target.
            info.Save();
            info.DeleteUnreferencedCachedInstallers();

            return Result.Ok<InstallerRollbackTarget, string>(new InstallerRollbackTarget(normalizedVersion, cachedInstaller));
        }
        catch (Exception ex)
        {
            return Result.Failed<InstallerRollbackTarget, string>(ex.Message);
        }
    }

    /// <summary>
    /// Promotes the current version to last-known-good after the app has reached its normal launch path.
    /// If the current version was just updated from a cached pending installer, that installer becomes fallback.
    /// If the current version is the original installed build and no update was cached, no rollback target is created.
    /// </summary>
    public static Result<bool, string> RecordCurrentVersionAsGood(string? currentVersion)
    {
        if (!TryNormalizeSupportedVersion(currentVersion, out var normalizedCurrentVersion))
        {
            // Empty or dev/test builds are intentionally left without rollback candidates.
            return Result.Ok<bool, string>(false);
        }

        try
        {
            // With no record nothing was ever cached, so the call reports false and writes
            // nothing.
            var info = Load();
            if (info is null)
            {
                return Result.Ok<bool, string>(false);
            }

            var pendingMatchesCurrent = VersionsEqual(info.PendingVersion, normalizedCurrentVersion);
            var sourcePath = pendingMatchesCurrent && File.Exists(info.PendingInstallerPath)
                ? info.PendingInstallerPath
                : VersionsEqual(info.LastGoodVersion, normalizedCurrentVersion) && File.Exists(info.LastGoodInstallerPath)
                    ? info.LastGoodInstallerPath
                    : string.Empty;

            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                // A pending record for this version whose file has vanished is discarded so it is
                // not picked up again; pending records for other versions are left for a later
                // start.
                if (pendingMatchesCurrent)
                {
                    info.PendingVersion = string.Empty;
                    info.PendingInstallerPath = string.Empty;
                    info.UpdatedAtUtc = DateTime.UtcNow;
                    info.Save();
                }

                return Result.Ok<bool, string>(false);
            }

            if (!VersionsEqual(info.LastGoodVersion, normalizedCurrentVersion))
            {
                // An unusable old last-good, such as one whose installer file is gone, does not
                // overwrite an existing previous-good entry.
                if (IsUsableTarget(info.LastGoodVersion, info.LastGoodInstallerPath))
                {
                    info.PreviousGoodVersion = NormalizeVersionForStorage(info.LastGoodVersion);
                    info.PreviousGoodInstallerPath = info.LastGoodInstallerPath;
                }

                info.LastGoodVersion = normalizedCurrentVersion;
                info.LastGoodInstallerPath = sourcePath;
            }

            if (pendingMatchesCurrent)
            {
                // The pending installer is cleared only after the successful startup has been recorded.
                info.PendingVersion = string.Empty;
                info.PendingInstallerPath = string.Empty;
            }

            info.UpdatedAtUtc = DateTime.UtcNow;
            info.Save();
            // An installer pushed out of the previous-good slot is no longer referenced and is
            // deleted here.
            info.DeleteUnreferencedCachedInstallers();
            // Also true when the version was already good and only the timestamp changed.
            return Result.Ok<bool, string>(true);
        }
        catch (Exception ex)
        {
            return Result.Failed<bool, string>(ex.Message);
        }
    }

    /// <summary>
    /// Reads the record from disk on every call.
    /// </summary>
    public static bool HasRollbackTarget(string? currentVersion)
    {
        return TryGetRollbackTarget(currentVersion) is not null;
    }

    public static InstallerRollbackTarget? TryGetRollbackTarget(string? currentVersion)
    {
        if (!TryNormalizeSupportedVersion(currentVersion, out var normalizedCurrentVersion))
        {
            return null;
        }

        var info = Load();
        if (info is null)
        {
            return null;
        }

        if (!VersionsEqual(info.LastGoodVersion, normalizedCurrentVersion) &&
            IsUsableTarget(info.LastGoodVersion, info.LastGoodInstallerPath))
        {
            // A verified fallback always takes precedence over a pending record.
            return new InstallerRollbackTarget(NormalizeVersionForStorage(info.LastGoodVersion), info.LastGoodInstallerPath);
        }

        if (VersionsEqual(info.LastGoodVersion, normalizedCurrentVersion) &&
            IsUsableTarget(info.PreviousGoodVersion, info.PreviousGoodInstallerPath))
        {
            return new InstallerRollbackTarget(NormalizeVersionForStorage(info.PreviousGoodVersion), info.PreviousGoodInstallerPath);
        }

        // Also reached when the needed installer file has been deleted or the stored version is
        // unsupported.
        return null;
    }

    /// <summary>
    /// Keeps exactly the verified fallbacks and the pending installer. Other cached EXEs are unsafe leftovers.
    /// </summary>
    private void DeleteUnreferencedCachedInstallers()
    {
        if (!Directory.Exists(CacheDir))
        {
            return;
        }

        // Full paths compared without regard to case on both sides, so a retained file spelled
        // differently in the record is still kept.
        var retainedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddRetainedPath(retainedPaths, LastGoodInstallerPath);
        AddRetainedPath(retainedPaths, PreviousGoodInstallerPath);
        AddRetainedPath(retainedPaths, PendingInstallerPath);

        // Only top-level .exe files are considered; other files in the cache directory are left
        // alone.
        foreach (var file in Directory.GetFiles(CacheDir, "*.exe", SearchOption.TopDirectoryOnly))
        {
            try
            {
                if (!retainedPaths.Contains(Path.GetFullPath(file)))
                {
                    File.Delete(file);
                }
            }
            catch
            {
                // Best effort cleanup; a failed delete should not block update handling.
            }
        }
    }

    private static void AddRetainedPath(HashSet<string> retainedPaths, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            retainedPaths.Add(Path.GetFullPath(path));
        }
        catch
        {
            // Stored bad paths are simply ignored and eligible for cleanup.
        }
    }

    /// <summary>
    /// Usable means a supported version and an installer file that exists right now, so a target
    /// can stop being usable between calls.
    /// </summary>
    private static bool IsUsableTarget(string? version, string? installerPath)
    {
        return TryNormalizeSupportedVersion(version, out _) &&
               !string.IsNullOrWhiteSpace(installerPath) &&
               File.Exists(installerPath);
    }

    /// <summary>
    /// Two unsupported or unparseable values never compare equal, even when identical, so two empty
    /// slots do not match.
    /// </summary>
    private static bool VersionsEqual(string? left, string? right)
    {
        return TryNormalizeSupportedVersion(left, out var normalizedLeft) &&
               TryNormalizeSupportedVersion(right, out var normalizedRight) &&
               string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryNormalizeSupportedVersion(string? value, out string normalizedVersion)
    {
        normalizedVersion = string.Empty;
        if (!Version.TryParse(value, out var version) || version < MinRollbackVersion)
        {
            return false;
        }

        normalizedVersion = FormatVersion(version);
        return true;
    }

    /// <summary>
    /// A value that does not normalize is returned as stored.
    /// </summary>
    private static string NormalizeVersionForStorage(string value)
    {
        return TryNormalizeSupportedVersion(value, out var normalized) ? normalized : value;
    }

    private static string FormatVersion(Version version)
    {
        return $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}.{Math.Max(version.Revision, 0)}";
    }

    private static string SanitizeFileName(string value)
    {
        var invalidCharacters = Path.GetInvalidFileNameChars();
        return new string(value
            .Select(character => invalidCharacters.Contains(character) ? '_' : character)
            .ToArray());
    }

    private static bool PathEquals(string left, string right)
    {
        try
        {
            return string.Equals(
                Path.GetFullPath(left),
                Path.GetFullPath(right),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deletes first because File.Move without an overwrite flag fails when the destination exists;
    /// between the two calls no file is at the destination.
    /// </summary>
    private static void ReplaceFile(string sourcePath, string destinationPath)
    {
        if (File.Exists(destinationPath))
        {
            File.Delete(destinationPath);
        }

        File.Move(sourcePath, destinationPath);
    }
}
