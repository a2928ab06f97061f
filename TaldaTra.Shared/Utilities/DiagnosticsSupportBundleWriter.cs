/*
 * Builds the diagnostics part of a support bundle: validated copies of the current and previous
 * run-state files, a size-capped excerpt of marked diagnostic log lines from those two runs, and a
 * plain-text summary of what was and was not collected. Write drives the work: CopyState yields
 * the two run IDs, GetSources lists main.log plus a bounded set of the newest archives, and
 * ReadLog reads each file's tail within a shared read budget. ReadLog passes lines accepted by
 * TryExtract to a callback that filters them by run ID and evicts by priority. One
 * CollectionSummary instance is passed through every step and gathers the counters and statuses,
 * and Write catches any exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace TaldaTra.Shared.Utilities;

public static class DiagnosticsSupportBundleWriter
{
    /// <summary>
    /// One excerpt line with its sort keys. Priority is 2 for the previous run and 1 for the
    /// current run. Sequence is a per-call counter that keeps entries with equal priority and time
    /// distinct. Bytes is the UTF-8 size of Line, including its newline.
    /// </summary>
    private sealed record ExcerptEntry(
        string Line,
        DateTimeOffset Utc,
        int Priority,
        long Sequence,
        int Bytes);

    /// <summary>
    /// Counters and flags filled in by every stage of one Write call and rendered by ToString into
    /// the summary file; one unsynchronized instance is shared for the whole call.
    /// </summary>
    private sealed class CollectionSummary
    {
        public int SourceBytesRead;
        public int LogFilesRead;
        public int UnavailableLogFiles;
        public int TruncatedFiles;
        public int InvalidOrOversizedLines;
        public int IncompleteTrailingLines;
        public int RejectedMarkedRecords;
        public int UnattributedRecords;
        public int ExportedRecords;
        public int ExportedBytes;
        public int CurrentRunRecords;
        public int PreviousRunRecords;
        public int OmittedRecords;
        public int ArchivesOmitted;
        public bool SourceReadLimitReached;
        public bool ArchiveEnumerationLimited;
        public bool ArchivesUnavailable;
        public bool RunStateAttributionAvailable;
        public List<string> StateStatuses { get; } = new();

        /// <summary>
        /// Each element becomes one line joined by '\n', and the final empty element gives the text
        /// a trailing newline; StateStatuses appears in the order CopyState ran, current first and
        /// then previous.
        /// </summary>
        public override string ToString() => string.Join("\n", new[]
        {
            "Shutdown diagnostics collection (best effort)",
            "Only validated diagnostics from the dedicated logger are included; ordinary logs and raw payloads are excluded from this excerpt.",
            "Records are ordered by UTC; previous-run records have retention priority, followed by the current run.",
            "Only run IDs identified by valid current/previous state for this runtime profile are included.",
            "Missing completion means termination was not fully observed; it does not establish a cause or exact termination time.",
            string.Join("\n", StateStatuses),
            $"Log files read: {LogFilesRead}; unavailable: {UnavailableLogFiles}; files with truncated beginning: {TruncatedFiles}",
            $"Source bytes read: {SourceBytesRead}; limit: {MaximumSourceReadBytes}; read limit reached: {SourceReadLimitReached}",
            $"Archives unavailable: {ArchivesUnavailable}; enumeration limited: {ArchiveEnumerationLimited}; archives omitted: {ArchivesOmitted}",
            $"Invalid/oversized lines: {InvalidOrOversizedLines}; incomplete trailing lines: {IncompleteTrailingLines}; rejected marked records: {RejectedMarkedRecords}",
            $"Run-state attribution available: {RunStateAttributionAvailable}; records outside identified current/previous runs omitted: {UnattributedRecords}",
            $"Exported records: {ExportedRecords}; bytes: {ExportedBytes}; excerpt limit: {MaximumExcerptBytes}; records omitted for size: {OmittedRecords}",
            $"Records for current state run: {CurrentRunRecords}; previous state run: {PreviousRunRecords} (zero means matching log evidence was unavailable in the valid records read)",
            "Evidence outside the bounded portions read may be unavailable, even when a retained state file identifies that run.",
            "If both state identities are unavailable, no log records can be attributed to this profile; the diagnostic excerpt is empty.",
            string.Empty
        });
    }

    /// <summary>
    /// Size caps in bytes: 2 MiB for the retained excerpt, 16 MiB for all log reads together, 2 MiB
    /// for any single log file's tail and 16 KiB for each state file.
    /// </summary>
    public const int MaximumExcerptBytes = 2 * 1024 * 1024;
    public const int MaximumSourceReadBytes = 16 * 1024 * 1024;
    public const int MaximumFileReadBytes = 2 * 1024 * 1024;
    public const int MaximumStateFileBytes = 16 * 1024;
    public const string ExcerptFileName = "lifecycle-resource.log";
    public const string SummaryFileName = "collection-summary.txt";

    /// <summary>
    /// Writes UTF-8 without a byte-order mark and throws on invalid byte sequences when decoding,
    /// so malformed log or state bytes raise exceptions instead of becoming replacement characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// At most 32 archive names are enumerated, and only the 10 most recently written of those are
    /// read.
    /// </summary>
    private const int MaximumArchiveEntries = 32;
    private const int MaximumArchiveFiles = 10;
    /// <summary>
    /// Longest accepted log line in bytes, measured without its line ending.
    /// </summary>
    private const int MaximumLogLineBytes = 1024;
    private const string LoggerName = "TALDATRA.DIAGNOSTICS";

    public static void Write(string applicationDataDirectory, string diagnosticsDirectory,
        string bundleDirectory)
    {
        try
        {
            // Stops when the bundle's Diagnostics folder resolves to the live diagnostics
            // directory (compared ignoring case and a trailing separator), because writing the
            // normalized state copies there would overwrite the source state files.
            var destination = Path.Combine(bundleDirectory, "Diagnostics");
            if (string.Equals(Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar),
                    Path.GetFullPath(diagnosticsDirectory).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Directory.CreateDirectory(destination);
            var summary = new CollectionSummary();
            var currentRun = CopyState(diagnosticsDirectory, destination, "current-run.json", summary);
            var previousRun = CopyState(diagnosticsDirectory, destination, "previous-run.json", summary);
            // If neither state file yields a run ID, both values are null and the run-ID filter
            // below rejects every record, leaving the excerpt empty.
            summary.RunStateAttributionAvailable = currentRun is not null || previousRun is not null;
            // Orders entries by lowest priority, then oldest UTC, then earliest sequence, so Min
            // is the oldest current-run record until none remain, and only then the oldest
            // previous-run record. The sequence tie-break keeps the comparer from returning zero
            // for distinct records, which a SortedSet would treat as duplicates and drop.
            var entries = new SortedSet<ExcerptEntry>(Comparer<ExcerptEntry>.Create((left, right) =>
            {
                var priority = left.Priority.CompareTo(right.Priority);
                if (priority is not 0)
                {
                    return priority;
                }

                var time = left.Utc.CompareTo(right.Utc);
                return time is 0 ? left.Sequence.CompareTo(right.Sequence) : time;
            }));
            var retainedBytes = 0;
            long sequence = 0;

            foreach (var source in GetSources(applicationDataDirectory, summary))
            {
                // All sources share one 16 MiB budget, and each file gets at most 2 MiB of it. If
                // eight sources are each read in full at 2 MiB, the ninth sees a remaining budget
                // of 0, and the loop stops with the limit flag set.
                var remainingReadBudget = MaximumSourceReadBytes - summary.SourceBytesRead;
                if (remainingReadBudget <= 0)
                {
                    summary.SourceReadLimitReached = true;
                    break;
                }

                ReadLog(source, Math.Min(MaximumFileReadBytes, remainingReadBudget), summary, (normalized, runId, utc) =>
                {
                    int priority;
                    // Keeps only records whose run ID matches one of the two state identities; if
                    // both files carry the same ID, matching records get the previous-run
                    // priority.
                    if (runId != currentRun && runId != previousRun)
                    {
                        summary.UnattributedRecords++;
                        return;
                    }

                    // The marker prefix is restored in front of the normalized JSON. The byte
                    // count includes the newline, so retainedBytes equals what is later written to
                    // the excerpt file.
                    var line = "HWA_DIAG " + normalized + "\n";
                    var bytes = Utf8.GetByteCount(line);
                    var entry = new ExcerptEntry(line, utc, priority = runId == previousRun ? 2 : runId == currentRun ? 1 : 0, sequence++, bytes);
                    entries.Add(entry);
                    retainedBytes += bytes;
                    // Evicts from the low-priority, oldest end until the total fits again; the
                    // entry just added is removed too if it is the minimum. Every eviction counts
                    // as an omitted record.
                    while (retainedBytes > MaximumExcerptBytes)
                    {
                        var removed = entries.Min!;
                        retainedBytes -= removed.Bytes;
                        entries.Remove(removed);
                        summary.OmittedRecords++;
                    }
                });
            }

            using (var writer = new StreamWriter(Path.Combine(destination, ExcerptFileName), false,
                       Utf8))
            {
                // Retention follows priority, but the file is written in chronological order of
                // each record's JSON utc, with read order breaking ties, so current-run and
                // previous-run lines interleave by time.
                foreach (var entry in entries.OrderBy(entry => entry.Utc).ThenBy(entry => entry.Sequence))
                {
                    writer.Write(entry.Line);
                }
            }

            // The totals are set only after the excerpt is written; if an earlier step throws, the
            // summary file is not written.
            summary.ExportedRecords = entries.Count;
            summary.ExportedBytes = retainedBytes;
            summary.CurrentRunRecords = entries.Count(entry => entry.Priority is 1);
            summary.PreviousRunRecords = entries.Count(entry => entry.Priority is 2);
            File.WriteAllText(Path.Combine(destination, SummaryFileName), summary.ToString(), Utf8);
        }
        catch (Exception)
        {
            // Optional diagnostics bundle generation must not alter the application outcome.
        }
    }

    /// <summary>
    /// Validates one run-state file and copies only its normalized form into the bundle. Returns
    /// its runId, or null with a status line giving the reason it was skipped. The source opens
    /// with read, write and delete sharing, so a file the application holds open can still be read.
    /// </summary>
    private static Guid? CopyState(string sourceDirectory, string destinationDirectory,
        string fileName, CollectionSummary summary)
    {
        try
        {
            using var input = new FileStream(Path.Combine(sourceDirectory, fileName), FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (input.Length > MaximumStateFileBytes)
            {
                summary.StateStatuses.Add(fileName + ": oversized; omitted");
                return null;
            }

            // The buffer is one byte larger than the cap, so a file that grew past 16 KiB after
            // the Length check shows up as bytesRead exceeding the cap instead of being silently
            // cut.
            var bytes = new byte[MaximumStateFileBytes + 1];
            var bytesRead = ReadBounded(input, bytes);
            // Invalid UTF-8 makes GetString throw; the general catch below handles that and
            // reports the file as unavailable or invalid.
            if (bytesRead > MaximumStateFileBytes ||
                !Diagnostics.DiagnosticsRecord.TryNormalizeStateJson(Utf8.GetString(bytes, 0, bytesRead), out var normalized))
            {
                summary.StateStatuses.Add(fileName + ": invalid; omitted");
                return null;
            }

            using var state = JsonDocument.Parse(normalized);
            if (!state.RootElement.TryGetProperty("runId", out var runIdValue) ||
                !Guid.TryParse(runIdValue.GetString(), out var runId))
            {
                summary.StateStatuses.Add(fileName + ": invalid identity; omitted");
                return null;
            }

            // The normalized text, not the raw file, is what gets written, so its own size is
            // checked against the cap.
            if (Utf8.GetByteCount(normalized) > MaximumStateFileBytes)
            {
                summary.StateStatuses.Add(fileName + ": oversized projection; omitted");
                return null;
            }

            File.WriteAllText(Path.Combine(destinationDirectory, fileName), normalized, Utf8);
            summary.StateStatuses.Add(fileName + ": included (validated fields only)");
            return runId;
        }
        catch (FileNotFoundException)
        {
            // A missing file or folder is an expected case and gets its own status; any other
            // failure, such as a read error, is reported generically.
            summary.StateStatuses.Add(fileName + ": missing");
        }
        catch (DirectoryNotFoundException)
        {
            summary.StateStatuses.Add(fileName + ": missing");
        }
        catch (Exception)
        {
            summary.StateStatuses.Add(fileName + ": unavailable or invalid; omitted");
        }

        return null;
    }

    /// <summary>
    /// Returns main.log first, whether or not it exists, followed by up to 10 archive logs ordered
    /// newest first; ReadLog reports a missing main.log as unavailable. The list is fully built
    /// before Write starts reading.
    /// </summary>
    private static IEnumerable<string> GetSources(string directory, CollectionSummary summary)
    {
        var sources = new List<string> { Path.Combine(directory, "main.log") };
        try
        {
            var archives = new List<(string Path, DateTime LastWrite)>();
            using (var enumerator = Directory.EnumerateFiles(Path.Combine(directory, "Archive"), "*.log")
                       .GetEnumerator())
            {
                // Stops after 32 names, so a large Archive folder is not enumerated in full; the
                // extra MoveNext afterwards only detects whether more names exist.
                for (var count = 0; count < MaximumArchiveEntries && enumerator.MoveNext(); count++)
                {
                    var path = enumerator.Current;
                    archives.Add((path, File.GetLastWriteTimeUtc(path)));
                }

                summary.ArchiveEnumerationLimited = enumerator.MoveNext();
                // For example, 32 archives found gives 22 omitted. The 10 kept are those with the
                // latest write times, with descending ordinal path order as the tie-break.
                summary.ArchivesOmitted = Math.Max(0, archives.Count - MaximumArchiveFiles);
                sources.AddRange(archives.OrderByDescending(item => item.LastWrite)
                    .ThenByDescending(item => item.Path, StringComparer.Ordinal)
                    .Take(MaximumArchiveFiles).Select(item => item.Path));
            }
        }
        catch (DirectoryNotFoundException)
        {
            summary.ArchivesUnavailable = true;
            // A missing Archive directory means there are no archive logs.
        }
        catch (Exception)
        {
            // Any other failure, including one while reading a timestamp, also discards the
            // archives gathered so far and leaves main.log as the only source.
            summary.ArchivesUnavailable = true;
            // Archive unavailability is reflected in the summary.
        }

        return sources;
    }

    /// <summary>
    /// Reads the last budget bytes of one log file, splits them on '\n', and passes each accepted
    /// record to add; each rejected or undecodable line is counted in the summary instead.
    /// </summary>
    private static void ReadLog(string path, int budget, CollectionSummary summary,
        Action<string, Guid, DateTimeOffset> add)
    {
        try
        {
            using var input = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            var length = input.Length;
            // Takes the file's tail: a 5 MiB file with a 2 MiB budget starts at 3 MiB and counts
            // as truncated, while a 1 MiB file is read from offset 0.
            var bytesToRead = (int)Math.Min(length, budget);
            var startPosition = length - bytesToRead;
            if (startPosition > 0) summary.TruncatedFiles++;
            input.Seek(startPosition, SeekOrigin.Begin);
            var bytes = new byte[bytesToRead];
            // The actual count replaces the planned one, because the file may have shrunk since
            // Length was read; each chunk read is added to the shared source budget.
            bytesToRead = ReadBounded(input, bytes, read => summary.SourceBytesRead += read);
            summary.LogFilesRead++;
            var lineStart = 0;
            // After a mid-file start the first bytes are usually the end of an earlier line, so
            // everything up to and including the first newline is skipped; if the buffer holds no
            // newline at all, nothing from this file is parsed.
            if (startPosition > 0)
            {
                while (lineStart < bytesToRead && bytes[lineStart++] != (byte)'\n')
                {
                }
            }

            for (var index = lineStart; index < bytesToRead; index++)
            {
                if (bytes[index] != (byte)'\n') continue;
                var lineLength = index - lineStart;
                // A '\r' before the newline is dropped, so CRLF lines are measured and decoded
                // without it.
                if (lineLength > 0 && bytes[index - 1] == (byte)'\r') lineLength--;
                if (lineLength > MaximumLogLineBytes)
                {
                    summary.InvalidOrOversizedLines++;
                    lineStart = index + 1;
                    continue;
                }

                try
                {
                    var line = Utf8.GetString(bytes, lineStart, lineLength);
                    // Lines that fail TryExtract are ignored unless they contain the marker, in
                    // which case they count as rejected marked records.
                    if (TryExtract(line, out var normalized, out var runId, out var utc))
                        add(normalized, runId, utc);
                    else if (line.Contains("HWA_DIAG ", StringComparison.Ordinal)) summary.RejectedMarkedRecords++;
                }
                catch (DecoderFallbackException)
                {
                    // The strict decoder rejected the bytes; the line counts as invalid, and
                    // parsing continues with the next line.
                    summary.InvalidOrOversizedLines++;
                }

                lineStart = index + 1;
            }

            // Bytes after the last newline form a line with no terminator yet; it is counted but
            // not parsed.
            if (lineStart < bytesToRead) summary.IncompleteTrailingLines++;
        }
        catch (Exception)
        {
            // The file counts as unavailable, but bytes already read stay counted and records
            // already passed to add are kept.
            summary.UnavailableLogFiles++;
            // One unavailable log should not discard the remaining bounded evidence.
        }
    }

    /// <summary>
    /// Accepts only "timestamp | INFO | pid | TALDATRA.DIAGNOSTICS | HWA_DIAG json" lines whose
    /// JSON pid matches the line's pid and that carry a runId and utc.
    /// </summary>
    private static bool TryExtract(string line, out string normalized, out Guid runId,
        out DateTimeOffset utc)
    {
        normalized = string.Empty;
        runId = Guid.Empty;
        utc = default;
        // The split makes at most five parts, so any " | " inside the JSON stays in the last part.
        var parts = line.Split(" | ", 5, StringSplitOptions.None);
        // The timestamp is only checked for the exact format with four fractional-second digits
        // and is otherwise unused, since ordering relies on the JSON utc. NumberStyles.None
        // accepts digits only, so a sign or spaces make the pid fail.
        if (parts.Length != 5 || parts[1] != "INFO" || parts[3] != LoggerName ||
            !DateTime.TryParseExact(parts[0], "yyyy-MM-dd HH:mm:ss.ffff",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ||
            !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var pid) || pid <= 0 ||
            !parts[4].StartsWith("HWA_DIAG ", StringComparison.Ordinal) ||
            !Diagnostics.DiagnosticsRecord.TryNormalizeJson(
                parts[4]["HWA_DIAG ".Length..].TrimEnd(), out normalized)) return false;
        // Any missing property returns false. runId must be a JSON string that parses as a Guid,
        // pid must equal the line's pid, and utc must parse as a date-time.
        using var document = JsonDocument.Parse(normalized);
        var root = document.RootElement;
        return root.TryGetProperty("runId", out var run) && Guid.TryParse(run.GetString(), out runId) &&
               root.TryGetProperty("pid", out var pidValue) && pidValue.TryGetInt32(out var recordedPid) &&
               recordedPid == pid && root.TryGetProperty("utc", out var utcValue) &&
               utcValue.TryGetDateTimeOffset(out utc);
    }

    /// <summary>
    /// Fills the buffer until it is full or Read returns 0 at end of stream, reports each chunk
    /// through onRead, and returns the total; a result below bytes.Length means the stream ended
    /// early.
    /// </summary>
    private static int ReadBounded(Stream input, byte[] bytes, Action<int>? onRead = null)
    {
        var offset = 0;
        while (offset < bytes.Length)
        {
            var read = input.Read(bytes, offset, bytes.Length - offset);
            if (read is 0) break;
            onRead?.Invoke(read);
            offset += read;
        }

        return offset;
    }
}
