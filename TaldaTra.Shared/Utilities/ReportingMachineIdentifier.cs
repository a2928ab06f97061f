/*
 * Produces a machine identity for error reporting by hashing the Windows MachineGuid registry
 * value together with a fixed purpose string, so callers receive a hash instead of the raw value.
 * Non-Windows systems, a missing key or value, and any registry failure all yield a null
 * MachineId.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TaldaTra.Shared.Utilities;

/// <summary>
/// Stable, privacy-bounded machine identity for error reporting. The raw OS identifier never
/// leaves this assembly; callers receive a deterministic, purpose-bound hash of it.
/// </summary>
public readonly record struct ReportingMachineIdentity(string? MachineId);

public static class ReportingMachineIdentifier
{
    private const string MachineGuidRegistryPath = @"SOFTWARE\Microsoft\Cryptography";
    private const string MachineGuidValueName = "MachineGuid";
    private const string HashNamespace = "pellenix-hwa-error-reporting-machine-id-v1";

    public static ReportingMachineIdentity GetMachineIdentity()
    {
        if (!OperatingSystem.IsWindows()) return new ReportingMachineIdentity(null);
        try
        {
            // A missing key gives null here, which CreateFromMachineGuid turns into a null
            // identity.
            using var key = Registry.LocalMachine.OpenSubKey(MachineGuidRegistryPath);
            return CreateFromMachineGuid(key?.GetValue(MachineGuidValueName)?.ToString());
        }
        catch { return new ReportingMachineIdentity(null); }
    }

    internal static ReportingMachineIdentity CreateFromMachineGuid(string? machineGuid)
    {
        if (string.IsNullOrWhiteSpace(machineGuid)) return new ReportingMachineIdentity(null);
        // Trimming and upper-casing make values that differ only in case or surrounding whitespace
        // hash alike. The namespace prefix makes the result differ from a plain hash of the same
        // GUID. The output is 64 uppercase hex characters.
        var normalized = machineGuid.Trim().ToUpperInvariant();
        var purposeBound = $"{HashNamespace}:{normalized}";
        return new ReportingMachineIdentity(Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(purposeBound))));
    }
}
