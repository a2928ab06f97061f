/*
 * Persists one scheduled update as an indented JSON file under the application data path from
 * Constants, so the schedule outlives the current process. Each operation comes in two forms:
 * TrySave, TryLoad and TryDelete return a Result carrying any exception, while Save, Load and
 * Delete discard it. TryLoad tells an absent schedule, reported as success with a null
 * ScheduledUpdate, apart from an unreadable one, reported as failure; Load turns both into null.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TaldaTra.Shared;

/// <summary>
/// Stores scheduled update information between app sessions.
/// This allows the app to resume scheduled updates after launching the installer,
/// since the installer kills the running app during updates.
/// </summary>
public class ScheduledUpdateInfo
{
    /// <summary>
    /// The UTC time when the update is scheduled to run.
    /// </summary>
    public DateTime ScheduledTimeUtc { get; set; }
    
    /// <summary>
    /// Whether to run the update unattended (silently in background).
    /// </summary>
    public bool RunUnattended { get; set; }
    
    /// <summary>
    /// The version string of the pending update.
    /// </summary>
    public string Version { get; set; } = "";
    
    /// <summary>
    /// Whether this is a recurring schedule (for crash recovery purposes).
    /// Recurring schedules should be re-registered after each update cycle.
    /// </summary>
    public bool IsRecurring { get; set; }
    
    /// <summary>
    /// The file path where scheduled update info is stored.
    /// </summary>
    private static string FilePath => Path.Combine(Constants.PellenixApplicationDataPath, "scheduled_update.json");

    /// <summary>
    /// Saves scheduled update info to disk. Errors are ignored - use TrySave() to inspect them.
    /// </summary>
    public void Save()
    {
        // The Result from TrySave is dropped, so a failed write is invisible to callers of Save.
        TrySave();
    }

    /// <summary>
    /// Attempts to save scheduled update info to disk.
    /// Returns a result indicating success or failure with error details.
    /// </summary>
    public Result<bool, Exception> TrySave()
    {
        try
        {
            var directory = Path.GetDirectoryName(FilePath)!;
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // Every public property is written, including IsRecurring, so a later load restores
            // the full schedule.
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
            
            return Result.Ok<bool, Exception>(true);
        }
        catch (Exception ex)
        {
            return Result.Failed<bool, Exception>(ex);
        }
    }

    /// <summary>
    /// Loads scheduled update info from disk.
    /// Returns null if no scheduled update exists or file is missing/invalid.
    /// </summary>
    public static ScheduledUpdateInfo? Load()
    {
        var result = TryLoad();
        // Both a failed read and a successful read with no schedule end up as null here.
        if (!result.IsOk)
            return null;
        
        return result.Value!.ScheduledUpdate;
    }

    /// <summary>
    /// Result object for TryLoad that includes the loaded data.
    /// </summary>
    public sealed class LoadResult
    {
        public LoadResult(ScheduledUpdateInfo? scheduledUpdate)
        {
            ScheduledUpdate = scheduledUpdate;
        }
        
        /// <summary>
        /// The loaded scheduled update info, or null if none exists.
        /// </summary>
        public ScheduledUpdateInfo? ScheduledUpdate { get; }
    }

    /// <summary>
    /// Attempts to load scheduled update info from disk.
    /// Returns a result indicating success or failure with error details.
    /// If successful, ScheduledUpdate may be null if no schedule exists.
    /// </summary>
    public static Result<LoadResult, Exception> TryLoad()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return Result.Ok<LoadResult, Exception>(new LoadResult(null));
            }
            
            var json = File.ReadAllText(FilePath);
            // An empty or whitespace-only file counts as no schedule rather than an error and
            // never reaches the JSON parser.
            if (string.IsNullOrWhiteSpace(json))
            {
                return Result.Ok<LoadResult, Exception>(new LoadResult(null));
            }
            
            // The JSON literal null also gives success with a null schedule; malformed JSON throws
            // and becomes a failed result.
            var data = JsonSerializer.Deserialize<ScheduledUpdateInfo>(json);
            return Result.Ok<LoadResult, Exception>(new LoadResult(data));
        }
        catch (Exception ex)
        {
            return Result.Failed<LoadResult, Exception>(ex);
        }
    }

    /// <summary>
    /// Deletes the scheduled update info file. Errors are ignored - use TryDelete() to inspect them.
    /// </summary>
    public static void Delete()
    {
        // As with Save, the outcome is discarded.
        TryDelete();
    }

    /// <summary>
    /// Attempts to delete the scheduled update info file.
    /// Returns a result indicating success or failure with error details.
    /// Returns true if the file was deleted, false if it didn't exist.
    /// </summary>
    public static Result<bool, Exception> TryDelete()
    {
        try
        {
            // A missing file gives Ok(false) rather than a failure, so deleting twice does not
            // report an error.
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
                return Result.Ok<bool, Exception>(true);
            }
            return Result.Ok<bool, Exception>(false);
        }
        catch (Exception ex)
        {
            return Result.Failed<bool, Exception>(ex);
        }
    }
}
