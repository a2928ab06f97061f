/*
 * Checks the installer's decision helpers without running the installer. The helpers turn an
 * uninstall string into a silent msiexec removal, decide when a clean per-user install must come
 * before the MSI and when an existing registration needs elevation, and kill a process that
 * outlives its wait.
 */
using System.Diagnostics;
using TaldaTra.Bootstrapper;
using Xunit;

namespace TaldaTra.Tests;

public class InstallerPolicyTests
{
    /// <summary>
    /// The product code in braces that every accepted uninstall string removes.
    /// </summary>
    private const string Code = "{6F1C2B0E-8D4A-4C52-9B7E-2A61D3C5E0F4}";

    /// <summary>
    /// Accepted strings run msiexec, quoted or not and in any letter case, with /I or /X directly
    /// followed by the code. The command is always rebuilt as /x with quiet and no-restart flags.
    /// Another program, a missing code, an unbalanced quote and blank input are refused.
    /// </summary>
    [Theory]
    [InlineData("MsiExec.exe /I" + Code, true)]
    [InlineData("\"C:\\Windows\\System32\\msiexec.exe\" /X" + Code + " /passive", true)]
    [InlineData("\"C:\\Program Files\\Pellenix\\uninstall.exe\" /S", false)]
    [InlineData("MsiExec.exe /I", false)]
    [InlineData("\"msiexec.exe /X" + Code, false)]
    [InlineData("  ", false)]
    public void Only_a_Windows_Installer_removal_of_a_product_code_becomes_a_silent_command(string uninstallString, bool accepted)
    {
        Assert.Equal(accepted, UninstallCommandParser.TryCreateSilentUninstallCommand(uninstallString, out var command));
        if (accepted)
        {
            Assert.Equal(("msiexec.exe", $"/x {Code} /qn /norestart"), (command.FileName, command.Arguments));
        }
    }

    [Theory]
    [InlineData(false, "2.6.0.0", "2.6.0.5", true)]
    [InlineData(false, "2.6.0", "2.6.0.0", true)]
    [InlineData(false, "2.6.1.0", "2.6.0.0", false)]
    [InlineData(true, "2.6.0.0", "2.6.0.0", false)]
    [InlineData(false, null, "2.6.0.0", false)]
    public void Clean_per_user_install_is_needed_when_the_MSI_versions_match(bool elevated, string? installed, string target, bool expected)
    {
        Assert.Equal(expected, MsiVersionMigrationPolicy.RequiresCleanPerUserInstallBeforeMsi(elevated, installed, target));
    }

    [Fact]
    public void Elevation_follows_machine_level_registrations_of_the_machine_wide_folder()
    {
        var machineWide = Directory.CreateTempSubdirectory().FullName;
        var elsewhere = Directory.CreateTempSubdirectory().FullName;
        bool Requires(params InstallRegistration[] registrations) => InstallElevationPolicy.RequiresElevation(registrations, machineWide);

        Assert.False(Requires(new InstallRegistration(false, machineWide)));
        // Elevation is needed only for registrations that require it and whose folder is the
        // machine-wide one, lies inside it, or is unknown.
        Assert.True(Requires(new InstallRegistration(true, Path.Combine(machineWide, "bin"))));
        Assert.True(Requires(new InstallRegistration(true, null)));
        Assert.False(Requires(new InstallRegistration(true, elsewhere)));

        var registration = new InstallRegistration(true, machineWide);
        // A registration counts as a live machine-wide install only when it requires elevation and
        // the folder holds the executable.
        Assert.False(InstallElevationPolicy.IsLiveMachineWideInstall(registration, machineWide));
        File.WriteAllText(Path.Combine(machineWide, "TaldaTra.exe"), "");
        Assert.True(InstallElevationPolicy.IsLiveMachineWideInstall(registration, machineWide));
        Assert.False(InstallElevationPolicy.IsLiveMachineWideInstall(registration with { RequiresElevation = false }, machineWide));
    }

    [Fact]
    public async Task Waiting_past_the_timeout_kills_the_process()
    {
        // sleep outlives the 200 ms wait, so it is killed and the result carries no exit code. The
        // WaitForExit afterwards confirms the process is gone.
        using var slow = Process.Start("sleep", "30");
        var timedOut = await ProcessWaiter.WaitForExitOrKillAsync(slow, TimeSpan.FromMilliseconds(200));
        Assert.Equal(new ProcessWaitResult(true, null), timedOut);
        Assert.True(slow.WaitForExit(5000));

        using var quick = Process.Start("sh", "-c \"exit 3\"");
        Assert.Equal(new ProcessWaitResult(false, 3), await ProcessWaiter.WaitForExitOrKillAsync(quick, TimeSpan.FromSeconds(10)));
    }
}
