/*
 * Derives a per-machine identifier string in GUID form by hashing hardware serial values read
 * through WMI, and falls back to the machine and user names when that throws. The first result is
 * cached in a static field under a lock and returned by every later call in the process.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Management;

namespace TaldaTra.Shared.Utilities;

public static partial class MachineIdentifier
{
    private static readonly object _lock = new();
    private static string? _cachedMachineUuid;

    public static string GetMachineUuid()
    {
        lock (_lock)
        {
            if (!string.IsNullOrEmpty(_cachedMachineUuid))
                return _cachedMachineUuid;

            // Any exception from the WMI reads or the hashing switches to the fallback below.
            // Whichever value is produced first is cached, so a process that falls back never
            // retries WMI, and the fallback ID differs between user accounts on one machine.
            try
            {
                var motherboardSerial = GetWmiProperty("Win32_BaseBoard", "SerialNumber");
                var cpuSerial = GetWmiProperty("Win32_Processor", "ProcessorId");
                var biosSerial = GetWmiProperty("Win32_BIOS", "SerialNumber");
                var diskSerial = GetWmiProperty("Win32_DiskDrive", "SerialNumber");

                var combined = $"{motherboardSerial}-{cpuSerial}-{biosSerial}-{diskSerial}";
                _cachedMachineUuid = CreateDeterministicUuid(combined);
                return _cachedMachineUuid;
            }
            catch
            {
                // Fallback: use machine name + user name as a lower-entropy but deterministic ID
                _cachedMachineUuid = CreateDeterministicUuid(Environment.MachineName + "-" + Environment.UserName);
                return _cachedMachineUuid;
            }
        }
    }

    /// <summary>
    /// Hashes the UTF-8 input with SHA-256, keeps the first 16 bytes and forces the version and
    /// variant bits, so equal inputs always give the same uppercase, hyphenated GUID string.
    /// </summary>
    private static string CreateDeterministicUuid(string input)
    {
        using var sha256 = SHA256.Create();
        var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));

        // Take the first 16 bytes and set UUID version/variant bits
        var uuidBytes = new byte[16];
        Array.Copy(hashBytes, uuidBytes, 16);

        uuidBytes[7] = (byte)((uuidBytes[7] & 0x0F) | 0x40);  // Version 4 (Guid keeps bytes 6-7 little-endian)
        uuidBytes[8] = (byte)((uuidBytes[8] & 0x3F) | 0x80);  // Variant

        var guid = new Guid(uuidBytes);
        return guid.ToString().ToUpperInvariant();
    }
}
