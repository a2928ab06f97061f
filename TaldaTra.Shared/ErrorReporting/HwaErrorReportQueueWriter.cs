/*
 * Stores serialized error reports as JSON files in a queue directory and keeps the number of files
 * under a cap. Each report is first written to a uniquely named temporary file and then moved to
 * its final name. After that, the oldest .json files beyond the cap are deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace TaldaTra.Shared.ErrorReporting;

public static class HwaErrorReportQueueWriter
{
    public static string GetDefaultQueueDirectory()
    {
        return Path.Combine(Constants.PellenixApplicationDataPath, "ErrorReports", "queue");
    }

    public static string EnqueueSerializedReport(
        string queueDirectory,
        DateTimeOffset occurredAt,
        Guid reportId,
        string payload,
        int maxQueueFiles)
    {
        Directory.CreateDirectory(queueDirectory);

        var fileName = $"{occurredAt:yyyyMMddTHHmmssfff}-{reportId:N}.json";
        var finalPath = Path.Combine(queueDirectory, fileName);
        // The .tmp suffix keeps unfinished files out of the "*.json" search that the cap uses.
        var tempPath = $"{finalPath}.{Guid.NewGuid():N}.tmp";

        File.WriteAllText(tempPath, payload, Encoding.UTF8);
        File.Move(tempPath, finalPath);
        EnforceQueueCap(queueDirectory, maxQueueFiles);

        return finalPath;
    }

    private static void EnforceQueueCap(string queueDirectory, int maxQueueFiles)
    {
        var files = Directory.GetFiles(queueDirectory, "*.json", SearchOption.TopDirectoryOnly)
            .Select(path => new FileInfo(path))
            .OrderBy(file => file.CreationTimeUtc)
            .ThenBy(file => file.Name)
            .ToList();

        // The cap never falls below one. For example, 103 files with maxQueueFiles set to 100
        // gives an overflow of 3, so the three earliest-created files are deleted.
        var overflow = files.Count - Math.Max(1, maxQueueFiles);

        if (overflow <= 0)
        {
            return;
        }

        foreach (var file in files.Take(overflow))
        {
            TryDelete(file.FullName);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // Ignore transient file locks; the queue cap will retry on the next enqueue.
        }
    }
}
