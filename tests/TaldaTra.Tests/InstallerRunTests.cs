/*
 * Runs the built installer in its own process and checks what it leaves in a temporary home:
 * installed files, the rollback record, the msiexec log, uninstall logs and queued error reports.
 * CopyPrograms copies the installer and msiexec builds once into a readable folder. StartInstaller
 * launches them with HOME, TMPDIR, XDG_DATA_HOME and PATH pointing into the test's home. One test
 * also calls two private argument helpers of the installer through reflection in a csharp script.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace TaldaTra.Tests;

/// <summary>
/// Runs the built installer as a person would here: under Mono and Xvfb, as an ordinary user with
/// a fresh home, and with the stand-in msiexec first on PATH.
/// </summary>
public class InstallerRunTests
{
    /// <summary>
    /// The build configuration is the name of the folder above the test output folder, so the
    /// programs are copied from the same configuration's net48 output.
    /// </summary>
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    /// <summary>
    /// Lazy, so the copy is made once and shared by every test that starts a program.
    /// </summary>
    private static readonly Lazy<string> Programs = new(CopyPrograms);

    /// <summary>
    /// Each test instance gets its own home, writable by group and others so the installer can
    /// still write there when it runs as nobody.
    /// </summary>
    private readonly string _home = Shared(Directory.CreateTempSubdirectory("taldatra-home-").FullName, UnixFileMode.OtherWrite | UnixFileMode.GroupWrite);

    private string DataHome => Path.Combine(_home, ".local", "share");
    private string InstallDirectory => Path.Combine(DataHome, "Pellenix", "Pellenix Hardware Agent");
    private string MsiLog => Path.Combine(_home, "tmp", "PellenixHardwareAgent_msi.log");

    /// <summary>
    /// Gives the owner full rights and everyone else read and execute, with extra adding more bits
    /// such as group and other write.
    /// </summary>
    private static string Shared(string directory, UnixFileMode extra = 0)
    {
        File.SetUnixFileMode(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
            UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute | extra);
        return directory;
    }

    private static string CopyPrograms()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "TaldaTra.sln"))) root = root.Parent!;
        var target = Shared(Directory.CreateTempSubdirectory("taldatra-programs-").FullName);
        foreach (var (name, source) in new[] { ("installer", "TaldaTra.Bootstrapper"), ("msiexec", "stubs/msiexec") })
        {
            var from = Path.Combine(root.FullName, source, "bin", Configuration, "net48");
            var to = Path.Combine(target, name);
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                var destination = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(file, destination);
                // Copied files keep their modes plus group and other read, so another user can
                // load them.
                File.SetUnixFileMode(destination, File.GetUnixFileMode(file) | UnixFileMode.OtherRead | UnixFileMode.GroupRead);
            }

            // Every directory, the top one included, is made readable and listable by everyone.
            foreach (var directory in Directory.GetDirectories(to, "*", SearchOption.AllDirectories).Append(to)) Shared(directory);
        }

        return target;
    }

    private Process StartInstaller(bool silent = true)
    {
        Directory.CreateDirectory(Path.Combine(_home, "tmp"));
        Shared(Path.Combine(_home, "tmp"), UnixFileMode.OtherWrite | UnixFileMode.GroupWrite);
        // As root the installer is started as nobody through runuser followed by env; otherwise
        // env runs directly. Output is redirected so it can be drained.
        var start = new ProcessStartInfo(Environment.UserName == "root" ? "runuser" : "env") { RedirectStandardOutput = true, WorkingDirectory = _home };
        if (Environment.UserName == "root")
        {
            foreach (var arg in new[] { "-u", "nobody", "--", "env" }) start.ArgumentList.Add(arg);
        }

        foreach (var arg in new[]
        {
            "HOME=" + _home, "TMPDIR=" + Path.Combine(_home, "tmp"), "XDG_DATA_HOME=" + DataHome, "MONO_IOMAP=all",
            "PATH=" + Path.Combine(Programs.Value, "msiexec") + ":/usr/local/bin:/usr/bin:/bin",
            "xvfb-run", "-a", "mono", Path.Combine(Programs.Value, "installer", "TaldaTra.Bootstrapper.exe")
        })
        {
            start.ArgumentList.Add(arg);
        }

        if (silent) start.ArgumentList.Add("/silent");

        return Process.Start(start)!;
    }

    private int RunInstaller()
    {
        using var process = StartInstaller();
        // Reading all output before waiting keeps a full pipe from blocking the installer.
        process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(120_000), "The installer did not finish.");
        return process.ExitCode;
    }

    [Fact]
    public void Fresh_install_then_the_same_version_again_changes_nothing()
    {
        Assert.Equal(0, RunInstaller());
        Assert.True(File.Exists(Path.Combine(InstallDirectory, "TaldaTra.exe")));
        using (var rollback = JsonDocument.Parse(File.ReadAllText(Path.Combine(DataHome, "TaldaTra", "InstallerRollback", "rollback_info.json"))))
        {
            var cached = rollback.RootElement.GetProperty("PendingInstallerPath").GetString()!;
            Assert.EndsWith("PellenixHardwareAgent_Setup_2.6.0.0.exe", cached);
            Assert.True(File.Exists(cached));
        }

        // An unchanged msiexec log write time after a second run of the same version shows that
        // msiexec was not run again.
        var installedAt = File.GetLastWriteTimeUtc(MsiLog);
        Assert.Equal(0, RunInstaller());
        Assert.Equal(installedAt, File.GetLastWriteTimeUtc(MsiLog));
    }

    [Fact]
    public void Same_version_registered_without_its_files_is_removed_then_installed()
    {
        Assert.Equal(0, RunInstaller());
        // Deleting the executable leaves the version registered with its files gone.
        File.Delete(Path.Combine(InstallDirectory, "TaldaTra.exe"));

        Assert.Equal(0, RunInstaller());
        // Exactly one per-user uninstall log shows the broken install was removed once before the
        // new install.
        Assert.Single(Directory.GetFiles(Path.Combine(_home, "tmp"), "PellenixHardwareAgent_peruser_uninstall_*.log"));
        Assert.True(File.Exists(Path.Combine(InstallDirectory, "TaldaTra.exe")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Failed_package_install_queues_an_error_report_and_only_an_interactive_run_shows_it(bool silent)
    {
        Directory.CreateDirectory(DataHome);
        // DataHome is opened to group and others so that nobody can create folders in it.
        Shared(DataHome, UnixFileMode.OtherWrite | UnixFileMode.GroupWrite);
        // A file in place of the install folder makes the package install fail.
        File.WriteAllText(Path.Combine(DataHome, "Pellenix"), "a file where the install folder should go");

        using var process = StartInstaller(silent);
        var queue = Path.Combine(DataHome, "TaldaTra", "ErrorReports", "queue");
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(90);
            // Polls every 250 ms, for up to 90 seconds, until a report is queued.
            while (!(Directory.Exists(queue) && Directory.GetFiles(queue, "*.json").Length > 0) && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(250);
            }

            using var report = JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(queue, "*.json").Single()));
            // Windows Installer's 1603 reaches the installer as its low byte: Unix exit codes have eight bits.
            Assert.Equal("Installation failed: Installation failed: MSI installation failed with exit code: " + (1603 & 0xFF),
                report.RootElement.GetProperty("message").GetString());
            Assert.Equal("2.6.0.0", report.RootElement.GetProperty("appVersion").GetString());
            // An interactive run waits at the failure message box; a silent one closes by itself.
            Assert.Equal(silent, process.WaitForExit(silent ? 30_000 : 2_000));
        }
        finally
        {
            // The whole process tree is killed in every case, because an interactive run is left
            // waiting at its message box.
            process.Kill(entireProcessTree: true);
        }
    }

    [Fact]
    public void Command_line_arguments_are_quoted_for_the_Windows_parser_and_relaunch_flags_are_added_once()
    {
        // csharp runs a script that references the installer assembly and prints each helper's
        // result on its own line.
        var start = new ProcessStartInfo("csharp") { RedirectStandardOutput = true, WorkingDirectory = _home };
        start.ArgumentList.Add("-r:" + Path.Combine(Programs.Value, "installer", "TaldaTra.Bootstrapper.exe"));
        start.ArgumentList.Add("-e");
        start.ArgumentList.Add(
            "var form = typeof(TaldaTra.Bootstrapper.InstallerForm); var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;" +
            "foreach (var a in new[] { \"\", \"plain\", \"a b\", \"a\\\"b\", \"C:\\\\x y\\\\\" }) Console.WriteLine(form.GetMethod(\"QuoteCommandLineArgument\", flags).Invoke(null, new object[] { a }));" +
            "Console.WriteLine(form.GetMethod(\"BuildPerUserRelaunchArgumentString\", flags).Invoke(null, new object[] { new[] { \"/silent\", \"/SKIPCLEANUP\", \"C:\\\\a b\" } }));");
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.True(process.WaitForExit(60_000));

        // An empty argument becomes a pair of quotes, a quote is backslash-escaped, and a trailing
        // backslash before the closing quote is doubled. The relaunch string keeps /silent and the
        // quoted path, drops the given /SKIPCLEANUP and appends /skipcleanup and /peruserrelaunch
        // once at the end.
        Assert.Equal(new[] { "\"\"", "plain", "\"a b\"", "\"a\\\"b\"", "\"C:\\x y\\\\\"", "/silent \"C:\\a b\" /skipcleanup /peruserrelaunch" }, output);
    }
}
