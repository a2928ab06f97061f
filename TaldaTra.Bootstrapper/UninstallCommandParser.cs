using System;
using System.Text.RegularExpressions;

namespace TaldaTra.Bootstrapper;

internal sealed record UninstallCommand(string FileName, string Arguments);

/// <summary>
/// Turns a registry UninstallString into a silent command. Only Windows Installer removals of a
/// product code are accepted; anything else is refused rather than run with guessed switches.
/// </summary>
internal static class UninstallCommandParser
{
    private static readonly Regex ProductCodeArgument = new(
        @"^/[IiXx]\s*(\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\})",
        RegexOptions.CultureInvariant);

    public static bool TryCreateSilentUninstallCommand(string? uninstallString, out UninstallCommand command)
    {
        command = new UninstallCommand(string.Empty, string.Empty);
        if (string.IsNullOrWhiteSpace(uninstallString))
        {
            return false;
        }

        var text = uninstallString!.Trim();
        string file;
        string arguments;
        if (text.StartsWith("\"", StringComparison.Ordinal))
        {
            var end = text.IndexOf('"', 1);
            if (end < 0)
            {
                return false;
            }

            file = text.Substring(1, end - 1);
            arguments = text.Substring(end + 1).Trim();
        }
        else
        {
            var space = text.IndexOf(' ');
            file = space < 0 ? text : text.Substring(0, space);
            arguments = space < 0 ? string.Empty : text.Substring(space + 1).Trim();
        }

        // Registry paths use backslashes, which are not separators everywhere the installer runs.
        var fileName = file.Substring(file.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        if (!string.Equals(fileName, "msiexec.exe", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(fileName, "msiexec", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var match = ProductCodeArgument.Match(arguments);
        if (!match.Success)
        {
            return false;
        }

        // An install switch (/I) becomes a removal, and the run is always quiet and without restart.
        command = new UninstallCommand("msiexec.exe", $"/x {match.Groups[1].Value} /qn /norestart");
        return true;
    }
}
