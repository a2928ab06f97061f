/*
 * Copies one file into a support bundle and, when the copy fails with an I/O or access error,
 * writes a short text file in its place naming the source and the failure reason.
 */
using System;
using System.IO;

namespace TaldaTra.Shared.Utilities;

public static class SupportBundleFileWriter
{
    public static void CopyFileOrWritePlaceholder(string sourceFilePath, string destinationFilePath)
    {
        // The destination folder is created outside the try, so a failure here, or a path with no
        // directory part, throws to the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationFilePath)
            ?? throw new InvalidOperationException("Destination directory could not be resolved."));

        try
        {
            // Read, write and delete sharing lets a file still open elsewhere be copied. The
            // destination is truncated if it exists and locked while it is written.
            using var sourceStream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var destinationStream = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write,
                FileShare.None);

            sourceStream.CopyTo(destinationStream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Both streams are disposed before this handler runs, so the placeholder overwrites
            // any partial copy. A missing source is an IOException and also gets a placeholder,
            // while other exceptions, including failures writing the placeholder, propagate.
            WritePlaceholder(destinationFilePath, sourceFilePath, ex.Message);
        }
    }

    private static void WritePlaceholder(string destinationFilePath, string sourceFilePath,
        string failureReason)
    {
        var placeholderContent = new System.Text.StringBuilder()
            .AppendLine("This support-bundle file could not be collected.")
            .Append("Source: ").AppendLine(sourceFilePath)
            .Append("Reason: ").AppendLine(failureReason)
            .ToString();

        File.WriteAllText(destinationFilePath, placeholderContent);
    }
}
