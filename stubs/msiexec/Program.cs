// Stand-in for Windows Installer's msiexec.exe. It knows one kind of package: the zip that the
// installer project builds from the agent's output (package.ini naming the product, files/ holding
// what is installed). /i installs it into the current user's folder and registers it under
// HKCU\...\Uninstall\{ProductCode}; /x removes a registered product; /l*v writes a log. Exit codes
// are Windows Installer's: 0 done, 1605 not installed, 1620 package unreadable, 1603 failed.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;

internal static class Program
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const int Success = 0;
    private const int InstallFailure = 1603;
    private const int UnknownProduct = 1605;
    private const int PackageOpenFailed = 1620;
    private const int InvalidCommandLine = 1639;

    private static readonly List<string> Log = new();

    private static int Main(string[] args)
    {
        string? install = null, remove = null, logPath = null;
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            var lower = arg.ToLowerInvariant();
            if (lower is "/i" or "/x" or "/package" or "/uninstall")
            {
                if (i + 1 >= args.Length) return InvalidCommandLine;
                if (lower is "/i" or "/package") install = args[++i]; else remove = args[++i];
            }
            else if (lower.StartsWith("/x{") || lower.StartsWith("/i{"))
            {
                if (lower[1] == 'i') install = arg.Substring(2); else remove = arg.Substring(2);
            }
            else if (lower.StartsWith("/l"))
            {
                // Any switch starting with /l takes the next argument as the log path, and mode
                // letters such as *v are ignored.
                if (i + 1 >= args.Length) return InvalidCommandLine;
                logPath = args[++i];
            }
        }

        int result;
        try
        {
            result = install is not null ? Install(install) : remove is not null ? Remove(remove) : InvalidCommandLine;
        }
        catch (Exception ex)
        {
            Write("Error: " + ex.Message);
            result = InstallFailure;
        }

        Write($"MainEngineThread is returning {result}");
        if (logPath is not null)
        {
            File.WriteAllLines(logPath, Log);
        }

        return result;
    }

    private static int Install(string packagePath)
    {
        Write("Installing package " + packagePath);
        Dictionary<string, string> package;
        try
        {
            // Unlike real msiexec, which reads a Windows Installer database, this stub accepts
            // only a zip holding package.ini; a package it cannot open gives 1620.
            using var zip = ZipFile.OpenRead(packagePath);
            var ini = zip.GetEntry("package.ini") ?? throw new InvalidDataException("package.ini is missing");
            using var reader = new StreamReader(ini.Open());
            package = reader.ReadToEnd()
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(new[] { '=' }, 2))
                .Where(parts => parts.Length == 2)
                .ToDictionary(parts => parts[0].Trim(), parts => parts[1].Trim());
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Write("Cannot open package: " + ex.Message);
            return PackageOpenFailed;
        }

        var productName = package["ProductName"];
        // Files always go to LocalApplicationData\Pellenix\ProductName, whatever the package
        // itself would ask for.
        var target = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Pellenix",
            productName);
        Directory.CreateDirectory(target);
        using (var zip = ZipFile.OpenRead(packagePath))
        {
            foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith("files/") && e.Name.Length > 0))
            {
                var destination = Path.Combine(target, entry.FullName.Substring("files/".Length).Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                entry.ExtractToFile(destination, overwrite: true);
            }
        }

        var productCode = package["ProductCode"];
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey + "\\" + productCode);
        key.SetValue("DisplayName", productName);
        key.SetValue("DisplayVersion", package["ProductVersion"]);
        key.SetValue("Publisher", package.TryGetValue("Publisher", out var publisher) ? publisher : string.Empty);
        key.SetValue("InstallLocation", target);
        key.SetValue("UninstallString", "MsiExec.exe /X" + productCode);
        Write($"Installed {productName} {package["ProductVersion"]} into {target}");
        return Success;
    }

    private static int Remove(string productCode)
    {
        Write("Removing product " + productCode);
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            // Removal only checks the Uninstall keys of the user, then the machine, and deletes
            // the recorded folder and key instead of running an uninstall.
            using var uninstall = hive.OpenSubKey(UninstallKey, writable: true);
            using var product = uninstall?.OpenSubKey(productCode);
            if (product is null) continue;

            if (product.GetValue("InstallLocation") is string location && Directory.Exists(location))
            {
                Directory.Delete(location, recursive: true);
            }

            product.Close();
            uninstall!.DeleteSubKeyTree(productCode);
            Write($"Removed {productCode} from {hive.Name}");
            return Success;
        }

        Write("This action is only valid for products that are currently installed.");
        return UnknownProduct;
    }

    private static void Write(string line)
    {
        Log.Add($"{DateTime.Now:HH:mm:ss:fff} {line}");
        Console.WriteLine(line);
    }
}
