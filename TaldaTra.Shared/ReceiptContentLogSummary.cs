/*
 * Summarizes receipt content for logs as its character count, a lowercase hex SHA-256 of its UTF-8
 * bytes, and whether it contains a base64 image data URI.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TaldaTra.Shared;

public sealed record ReceiptContentLogSummary(int Length, string Sha256, bool HasBase64Images)
{
    private static readonly Regex Base64ImagePattern = new(
        @"data:image\/[^;]+;base64,",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static ReceiptContentLogSummary Create(string? content)
    {
        // Null is summarized like empty text: length 0 and the hash of zero bytes.
        content ??= string.Empty;

        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(content));

        return new ReceiptContentLogSummary(
            content.Length,
            Convert.ToHexString(hash).ToLowerInvariant(),
            Base64ImagePattern.IsMatch(content));
    }
}
