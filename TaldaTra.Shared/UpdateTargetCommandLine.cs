/*
 * Finds an update-target path on the command line, given as "--update-target" or "/update-target"
 * followed by a separate value, or with the value joined by "=", all matched without regard to
 * case. The scan stops at the first recognized form, so that form decides the result even when its
 * value is missing or blank.
 */
using System;
using System.Collections.Generic;

namespace TaldaTra.Shared;

/// <summary>
/// Reads the deliberate update-target signal from the command line.
/// </summary>
public static class UpdateTargetCommandLine
{
    public static bool HasUpdateTargetArgument(IReadOnlyList<string> commandLineArgs)
    {
        return !string.IsNullOrWhiteSpace(TryParseUpdateTargetArgument(commandLineArgs));
    }

    public static string? TryParseUpdateTargetArgument(IReadOnlyList<string> commandLineArgs)
    {
        for (var i = 0; i < commandLineArgs.Count; i++)
        {
            var argument = commandLineArgs[i];
            if (string.IsNullOrWhiteSpace(argument))
            {
                continue;
            }

            if (IsUpdateTargetArgument(argument))
            {
                // A flag in last position yields null without scanning further.
                if (i + 1 >= commandLineArgs.Count)
                {
                    return null;
                }

                // The next argument is taken as the value whatever it holds, even another flag.
                return NormalizeUpdateTargetPath(commandLineArgs[i + 1]);
            }

            const string longPrefix = "--update-target=";
            if (argument.StartsWith(longPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return NormalizeUpdateTargetPath(argument[longPrefix.Length..]);
            }

            const string slashPrefix = "/update-target=";
            if (argument.StartsWith(slashPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return NormalizeUpdateTargetPath(argument[slashPrefix.Length..]);
            }
        }

        return null;
    }

    private static bool IsUpdateTargetArgument(string argument)
    {
        return string.Equals(argument, "--update-target", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(argument, "/update-target", StringComparison.OrdinalIgnoreCase);
    }

    private static string? NormalizeUpdateTargetPath(string? path)
    {
        // Whitespace is trimmed before quotes, e.g. a value of  "C:\Temp\setup.exe"  with
        // surrounding spaces gives C:\Temp\setup.exe; a value of only quotes or spaces gives null.
        var normalized = path?.Trim().Trim('"');
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }
}
