/*
 * Installs the agent through a Windows Forms bootstrapper that checks for existing uninstall
 * registrations, decides whether elevation is needed, and then installs an embedded MSI.
 * StartInstallation drives the whole flow. It scans the registry, gates on administrator rights,
 * removes machine-level state when elevated and relaunches itself unelevated. Once running without
 * administrator rights, it skips work if the same version is present, clears same-version per-user
 * registrations, runs msiexec, checks that the per-user executable exists, caches itself for
 * rollback and launches the app. The mode flags are fixed at construction and the cancel flag is
 * shared with the Cancel button. Helper methods cover registry probing, MSI packed product codes,
 * silent uninstall commands, command-line quoting and launching a process through the Explorer
 * shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TaldaTra.Shared;
using TaldaTra.Shared.ErrorReporting;
using TaldaTra.Shared.Utilities;

using Application = System.Windows.Forms.Application;
using MessageBoxDefaultButton = System.Windows.Forms.MessageBoxDefaultButton;
using Button = System.Windows.Forms.Button;
using ProgressBar = System.Windows.Forms.ProgressBar;

namespace TaldaTra.Bootstrapper;

/// <summary>
/// The form is both the progress UI and the owner of the install workflow; constructing it starts
/// the workflow immediately, so callers only need to show it.
/// </summary>
public class InstallerForm : Form
{
    private ProgressBar progressBar;
    private Label statusLabel;
    private Button cancelButton;
    /// <summary>
    /// Set by the Cancel button and read only at a few await points in StartInstallation and before
    /// the MSI step; once msiexec has started, cancelling just closes the form.
    /// </summary>
    private bool installationCancelled;
    /// <summary>
    /// When true, the form is hidden and no message boxes are shown; errors are only written to the
    /// failure report and the log.
    /// </summary>
    private readonly bool _silentMode;
    private readonly bool _updateMode;
    private readonly bool _skipCleanup;
    /// <summary>
    /// True in the copy of the installer that was relaunched to run without elevation; if that copy
    /// still finds itself elevated, StartInstallation aborts instead of relaunching again.
    /// </summary>
    private readonly bool _perUserRelaunchAttempted;
    /// <summary>
    /// Appended by BuildPerUserRelaunchArgumentString so the relaunched per-user copy receives it;
    /// its effect is decided by whoever parses the command line.
    /// </summary>
    private const string SkipCleanupArgument = "/skipcleanup";
    private const string PerUserRelaunchArgument = "/peruserrelaunch";
    /// <summary>
    /// A registry scan that takes longer than this is abandoned and treated as finding nothing, so
    /// detection never blocks the installer for more than two seconds.
    /// </summary>
    private static readonly TimeSpan ExistingInstallDetectionTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Limit for each single machine-level uninstall process; StartInstallation applies it once per
    /// registration, so three registrations can take up to six minutes.
    /// </summary>
    private static readonly TimeSpan MachineWideUninstallTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// With a 2-second poll interval, this allows roughly 15 registry scans before machine-level
    /// cleanup is declared failed and the install aborts.
    /// </summary>
    private static readonly TimeSpan MachineWideCleanupVerificationTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MachineWideCleanupVerificationInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Per-user same-version uninstalls get a shorter limit than machine-wide ones, and failing
    /// here only logs a warning rather than aborting.
    /// </summary>
    private static readonly TimeSpan SameMsiVersionPerUserUninstallTimeout = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan SameMsiVersionPerUserCleanupVerificationTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan SameMsiVersionPerUserCleanupVerificationInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// All diagnostics go through this logger; failures in optional steps such as shortcut creation
    /// or rollback caching are logged here instead of being thrown.
    /// </summary>
    private readonly ILogger _logger = new ConsoleLogger();
    /// <summary>
    /// Shell window class value passed to FindWindowSW so that it returns the desktop window rather
    /// than a folder window.
    /// </summary>
    private const int ShellWindowClassDesktop = 8;
    /// <summary>
    /// Asks FindWindowSW to return a dispatch object, which the code then walks to reach the shell
    /// application that can run ShellExecute.
    /// </summary>
    private const int ShellWindowFindNeedDispatch = 0x00000001;
    /// <summary>
    /// Show-window value passed to the shell's ShellExecute so the relaunched installer opens as a
    /// normal window.
    /// </summary>
    private const int ShellExecuteShowNormal = 1;

    /// <summary>
    /// Normal interactive mode: visible UI, no update or skip-cleanup flags, and not a relaunched
    /// per-user copy.
    /// </summary>
    public InstallerForm() : this(false, false, false, false)
    {
        // Default constructor calls main constructor with normal mode
    }

    /// <summary>
    /// StartInstallation is async void and runs synchronously up to its first await inside this
    /// constructor; the rest of the workflow continues on the UI thread's message loop.
    /// </summary>
    public InstallerForm(bool silentMode, bool updateMode, bool skipCleanup, bool perUserRelaunchAttempted = false)
    {
        _silentMode = silentMode;
        _updateMode = updateMode;
        _skipCleanup = skipCleanup;
        _perUserRelaunchAttempted = perUserRelaunchAttempted;

        // Must run before StartInstallation because UpdateStatus writes to the label and progress
        // bar that this call creates.
        InitializeComponent();
            
        // If in silent mode, hide the form
        if (_silentMode)
        {
            // Minimizing and dropping the taskbar entry as well as hiding keeps a silent install
            // from flashing a window when the form is later shown.
            WindowState = FormWindowState.Minimized;
            ShowInTaskbar = false;
            Visible = false;
        }

        StartInstallation();
    }

    private void InitializeComponent()
    {
        Text = "Pellenix Hardware Agent Setup";
        Size = new Size(500, 200);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        statusLabel = new Label
        {
            Text = "Preparing installation...",
            Location = new Point(20, 20),
            Size = new Size(450, 30),
            Font = new Font("Segoe UI", 10)
        };

        progressBar = new ProgressBar
        {
            Location = new Point(20, 60),
            Size = new Size(450, 25),
            Style = ProgressBarStyle.Marquee
        };

        cancelButton = new Button
        {
            Text = "Cancel",
            Location = new Point(395, 120),
            Size = new Size(75, 25),
            UseVisualStyleBackColor = true
        };
        cancelButton.Click += CancelButton_Click;

        Controls.Add(statusLabel);
        Controls.Add(progressBar);
        Controls.Add(cancelButton);
    }

    /// <summary>
    /// Cancelling both sets the shared flag and closes the form; the async workflow notices the
    /// flag only at its next check.
    /// </summary>
    private void CancelButton_Click(object sender, EventArgs e)
    {
        installationCancelled = true;
        Close();
    }

    /// <summary>
    /// Gates on elevation first: an unelevated run that needs elevation restarts as administrator,
    /// and an elevated run always relaunches unelevated, after first cleaning machine-level state
    /// if any exists. The MSI therefore only runs when the process is not elevated. Every exit path
    /// calls Close, and any exception in the main try block is reported, shown unless silent, and
    /// ends the form.
    /// </summary>
    private async void StartInstallation()
    {
        UpdateStatus("Checking existing installation state...", 5);
        // A timed-out or failed scan returns an empty array, which makes every later decision
        // behave as if nothing were installed.
        var existingInstalls = await FindExistingPellenixHardwareAgentWithTimeoutAsync(ExistingInstallDetectionTimeout);
        var machineLevelRegistrations = existingInstalls
            .Where(existing => existing.RequiresElevation)
            .ToArray();

        // Computed only for the log below; the branching uses machineLevelRegistrationDetected and
        // requiresElevation instead.
        var machineWideInstallDetected = existingInstalls.Any(existing =>
            existing.RequiresElevation && IsLiveMachineWideInstall(existing));
        var machineLevelRegistrationDetected = machineLevelRegistrations.Length > 0;
        // Delegates to InstallElevationPolicy, so a machine-level registration can exist without
        // forcing elevation; the cleanup branch below still removes such registrations when the
        // process happens to be elevated.
        var requiresElevation = RequiresElevationForInstallOrUpdate(existingInstalls);
        LogInstallDetectionState(
            existingInstalls,
            machineWideInstallDetected,
            machineLevelRegistrationDetected,
            requiresElevation);

        if (requiresElevation && !IsRunningAsAdministrator())
        {
            if (_silentMode)
            {
                // Silent mode skips the prompt; the elevated copy gets the same arguments minus
                // the per-user relaunch marker, so it starts the flow from scratch.
                RestartAsAdministrator();
            }
            else
            {
                var result = MessageBox.Show(
                    "A previous machine-level Pellenix Hardware Agent installation or registration was detected.\n\n" +
                    "Administrator privileges are only needed to migrate or remove that older installation state. Click 'Yes' to continue with elevation, or 'No' to exit.",
                    "Administrator Privileges Required",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (result == DialogResult.Yes)
                {
                    RestartAsAdministrator();
                }
            }
            // The current process always exits here, whether an elevated copy was started, the
            // user declined, or UAC was cancelled.
            Close();
            return;
        }

        try
        {
            // These fixed delays only give the UI time to show the early status messages; the
            // cancel checks after them let the Cancel button stop the run before any change is
            // made.
            await Task.Delay(500);
            if (installationCancelled) return;

            UpdateStatus("Preparing installation...", 10);
            await Task.Delay(1000);
            if (installationCancelled) return;

            // Reached only when elevated. Instances are closed first so that uninstalling does not
            // hit files in use; each registration is tried in turn, and success is judged by the
            // later registry re-scan rather than by exit codes.
            if (machineLevelRegistrationDetected && IsRunningAsAdministrator())
            {
                UpdateStatus("Closing running Pellenix Hardware Agent...", 23);
                CloseExistingInstances();

                UpdateStatus("Removing previous machine-level Pellenix Hardware Agent state. This can take a few minutes...", 30);
                foreach (var install in machineLevelRegistrations)
                {
                    // A false result is not fatal because the uninstaller may still have removed
                    // the registration; WaitForMachineWideCleanupAsync makes the final call.
                    if (!await TryUninstallExistingAsync(install, MachineWideUninstallTimeout))
                    {
                        _logger.LogWarning(
                            "Machine-level cleanup did not report success for {0}; verifying install state.",
                            install.DisplayName ?? install.ProductCode);
                    }
                }

                UpdateStatus("Verifying machine-level removal...", 34);
                var cleanupSucceeded = await WaitForMachineWideCleanupAsync(MachineWideCleanupVerificationTimeout);
                if (!cleanupSucceeded)
                {
                    // Aborting here stops the elevated process from going on to a per-user install
                    // while machine-level state that would force elevation still exists.
                    throw new Exception("Machine-level cleanup did not complete successfully.");
                }

                UpdateStatus("Launching per-user installer...", 35);
                // The unelevated copy carries the skip-cleanup and relaunch markers, and this
                // elevated process closes without installing anything itself.
                RelaunchUnelevatedForPerUserInstall();
                Close();
                return;
            }

            // Covers elevation without machine-level registrations, for example when the installer
            // was started with Run as administrator.
            if (IsRunningAsAdministrator())
            {
                if (_perUserRelaunchAttempted)
                {
                    // Prevents an endless relaunch loop when the relaunch could not drop
                    // elevation, such as when Explorer itself runs elevated.
                    throw new Exception("Per-user installer is still running with administrator privileges after relaunch; refusing to continue because it would leave machine-level installer state.");
                }

                UpdateStatus("Launching per-user installer without administrator privileges...", 35);
                RelaunchUnelevatedForPerUserInstall();
                Close();
                return;
            }

            // Exits early only when both the registry version and the file version of the
            // installed executable match this installer; see
            // IsExactSamePerUserVersionAlreadyInstalled.
            if (IsExactSamePerUserVersionAlreadyInstalled(existingInstalls))
            {
                var alreadyInstalledVersion = GetCurrentInstallerFileVersion();
                UpdateStatus(CreateAlreadyInstalledStatusMessage(alreadyInstalledVersion), 100);

                if (!_silentMode)
                {
                    MessageBox.Show(
                        this,
                        CreateAlreadyInstalledDialogMessage(alreadyInstalledVersion),
                        "Pellenix Hardware Agent Setup",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }

                Close();
                return;
            }

            // Removes per-user registrations that MsiVersionMigrationPolicy flags for a clean
            // reinstall, so the MSI does not treat the run as a repair of the same version.
            await PrepareSameMsiVersionPerUserInstallAsync(existingInstalls);
            if (installationCancelled) return;

            UpdateStatus("Installing Pellenix Hardware Agent...", 30);
            // Running app instances are closed right before msiexec so the installer can replace
            // their files.
            CloseExistingInstances();

            await InstallMsiAsync();

            // Throws if the executable is missing, which sends the run to the failure report and
            // error dialog; rollback caching only happens after this check passes.
            VerifyNewInstallation();

            CacheCurrentInstallerForRollback();

            if (!installationCancelled)
            {
                UpdateStatus("Installation completed successfully!", 100);
                await Task.Delay(500);
                    
                // Close any running instance before launching
                CloseExistingInstances();

                // Auto-launch menu-bar per-user host
                try
                {
                    // Always the per-user path, matching what VerifyNewInstallation checked;
                    // shortcut creation and launch are skipped if the file is missing.
                    var exePath = GetPerUserInstallExecutablePath();
                    if (File.Exists(exePath))
                    {
                        EnsureStartMenuShortcutForCurrentUser(exePath);
                        // Blocks for up to 15 seconds waiting for the previous instance to go
                        // away, then starts the app with the --show argument.
                        if (!TryLaunchWhenReady(exePath, "--show", TimeSpan.FromSeconds(15)))
                        {
                            _logger.LogWarning("Auto-launch skipped because a previous instance appears to still be running.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Launch problems are deliberately non-fatal because the install itself has
                    // already succeeded.
                    _logger.LogWarning("Failed to auto-launch app: {0}", ex.Message);
                }

                Close();
            }
        }
        catch (Exception ex)
        {
            // Written before the dialog so the report exists even if the user leaves the message
            // box open.
            WriteInstallerFailureReport(ex);
            if (!_silentMode)
            {
                MessageBox.Show($"Installation failed: {ex.Message}", "Installation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            Close();
        }
    }

    /// <summary>
    /// Hands the failure to InstallerErrorReportWriter with fixed operation and phase names plus
    /// the installer version and all four mode flags as tags; a false return from the writer is
    /// only logged.
    /// </summary>
    private void WriteInstallerFailureReport(Exception exception)
    {
        var installerVersion = GetCurrentInstallerFileVersion();

        if (!InstallerErrorReportWriter.TryWriteInstallerFailureReport(
                exception,
                operation: "Installer.Install",
                phase: "InstallWorkflow",
                appVersion: installerVersion,
                message: "Installation failed: " + exception.Message,
                tags: new Dictionary<string, object?>
                {
                    ["installerVersion"] = installerVersion,
                    ["silentMode"] = _silentMode,
                    ["updateMode"] = _updateMode,
                    ["skipCleanup"] = _skipCleanup,
                    ["perUserRelaunchAttempted"] = _perUserRelaunchAttempted
                }))
        {
            _logger.LogWarning("Failed to write installer error report handoff.");
        }
    }

    /// <summary>
    /// Safe to call from any thread: off the UI thread it re-enters itself through Invoke, which
    /// blocks until the UI thread has applied the update. Values above 100 are capped at 100 before
    /// being assigned to the progress bar.
    /// </summary>
    private void UpdateStatus(string message, int progress)
    {
        if (InvokeRequired)
        {
            Invoke(new Action(() => UpdateStatus(message, progress)));
            return;
        }

        statusLabel.Text = message;
        progressBar.Value = Math.Min(progress, 100);
    }

    /// <summary>
    /// For each process with the app's executable name, it asks politely first by closing the main
    /// window and waiting 3 seconds, then kills the whole process tree and waits up to 2 more
    /// seconds. Errors for one process are ignored so the rest are still handled.
    /// </summary>
    private void CloseExistingInstances()
    {
        try
        {
            foreach (var proc in Process.GetProcessesByName("TaldaTra"))
            {
                try
                {
                    if (!proc.HasExited)
                    {
                        proc.CloseMainWindow();
                        if (!proc.WaitForExit(3000))
                        {
                            proc.Kill(entireProcessTree: true);
                            proc.WaitForExit(2000);
                        }
                    }
                }
                catch
                {
                    // Ignore process closing errors
                }
            }
        }
        catch
        {
            // Ignore process enumeration errors
        }
    }

    /// <summary>
    /// Chooses a command in order of preference: msiexec /x when the product code parses as a GUID,
    /// otherwise the registry uninstall string if UninstallCommandParser can turn it into a silent
    /// command. With neither command available, it can only delete a stale machine-level registry
    /// entry. It returns true on exit codes 0, 1605 and 3010, and false on timeout, on an
    /// unparseable string or on any exception.
    /// </summary>
    private async Task<bool> TryUninstallExistingAsync(ExistingInstall item, TimeSpan timeout)
    {
        try
        {
            if (item.RequiresElevation && !IsLiveMachineWideInstall(item))
            {
                _logger.LogDebug("Cleaning non-live machine-level uninstall registration for {0}", item.DisplayName ?? item.ProductCode);
            }

            ProcessStartInfo? psi = null;
            // The braces are trimmed only for parsing; the stored code is passed to msiexec as it
            // was read, braces included.
            if (!string.IsNullOrWhiteSpace(item.ProductCode) && Guid.TryParse(item.ProductCode.Trim('{', '}'), out var _))
            {
                var uninstallBranch = item.RequiresElevation ? "machinewide" : "peruser";
                // The UTC timestamp to the second keeps log files from separate runs apart; two
                // uninstalls within the same second on the same branch would share a file name.
                var uninstallLog = Path.Combine(Path.GetTempPath(), $"PellenixHardwareAgent_{uninstallBranch}_uninstall_{DateTime.UtcNow:yyyyMMddHHmmss}.log");

                psi = new ProcessStartInfo
                {
                    FileName = "msiexec.exe",
                    Arguments = $"/x {item.ProductCode} /qn /norestart /l*v \"{uninstallLog}\"",
                    UseShellExecute = true
                };

                _logger.LogDebug("Existing Pellenix Hardware Agent uninstall log: {0}", uninstallLog);
            }
            else if (!string.IsNullOrWhiteSpace(item.UninstallString))
            {
                if (!UninstallCommandParser.TryCreateSilentUninstallCommand(item.UninstallString, out var uninstallCommand))
                {
                    _logger.LogWarning("Skipping uninstall string because it could not be parsed safely: {0}", item.UninstallString);
                    // Returning false without trying the stale-registration removal leaves the
                    // entry for WaitForMachineWideCleanupAsync to judge.
                    return false;
                }

                psi = new ProcessStartInfo
                {
                    FileName = uninstallCommand.FileName,
                    Arguments = uninstallCommand.Arguments,
                    UseShellExecute = true
                };
            }

            if (psi is null)
            {
                // Only elevated registrations that are not live installs can be deleted; per-user
                // ones with no usable command report failure.
                return item.RequiresElevation && TryRemoveStaleMachineWideRegistration(item);
            }

            if (item.RequiresElevation)
            {
                // The runas verb needs UseShellExecute, which is why every start info here sets
                // it; a declined UAC prompt throws and lands in the catch below.
                psi.Verb = "runas";
            }

            using var process = Process.Start(psi);
            // On timeout, the caller moves on to verification instead of waiting further.
            var waitResult = await ProcessWaiter.WaitForExitOrKillAsync(process, timeout);
            if (waitResult.TimedOut)
            {
                _logger.LogWarning(
                    "Timed out removing existing Pellenix Hardware Agent registration {0}; continuing cleanup verification.",
                    item.DisplayName ?? item.ProductCode);
                return false;
            }

            // A missing exit code becomes -1, which is never a success code.
            var exitCode = waitResult.ExitCode ?? -1;
            _logger.LogDebug("Existing Pellenix Hardware Agent uninstall exit: {0}", exitCode);

            // 0 is success, 1605 means the product is already unknown to Windows Installer, and
            // 3010 is success with a restart pending, which this installer never performs.
            if (exitCode is 0 or 1605 or 3010)
            {
                return true;
            }

            // A failed uninstall can still count as success for a stale machine-level entry whose
            // registry key is then deleted directly.
            return item.RequiresElevation && !IsLiveMachineWideInstall(item) && TryRemoveStaleMachineWideRegistration(item);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Existing Pellenix Hardware Agent uninstall failed for {0}: {1}", item.DisplayName ?? item.ProductCode, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Scans both the native and WOW6432Node uninstall paths under HKLM and HKCU through the 64-bit
    /// registry view and keeps entries whose DisplayName contains the product name, ignoring case.
    /// Any exception ends the scan and returns what was gathered so far, so a partial list is
    /// possible.
    /// </summary>
    private ExistingInstall[] FindExistingPellenixHardwareAgent()
    {
        var results = new System.Collections.Generic.List<ExistingInstall>();
        try
        {
            var uninstallSubKeys = new[]
            {
                @"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
                @"SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall"
            };

            var hives = new[]
            {
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryHive.CurrentUser
            };

            foreach (var hive in hives)
            {
                foreach (var subkey in uninstallSubKeys)
                {
                    // Reopened for every hive and subkey pair so each using block owns and
                    // disposes its own handle.
                    using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, Microsoft.Win32.RegistryView.Registry64);
                    using var key = baseKey.OpenSubKey(subkey);
                    if (key is null) continue;

                    foreach (var subkeyName in key.GetSubKeyNames())
                    {
                        using var appKey = key.OpenSubKey(subkeyName);
                        var displayName = appKey?.GetValue("DisplayName") as string;
                        if (string.IsNullOrWhiteSpace(displayName)) continue;
                        if (!displayName.Contains("Pellenix Hardware Agent", StringComparison.OrdinalIgnoreCase)) continue;

                        var displayVersion = appKey?.GetValue("DisplayVersion") as string;
                        var uninstallString = appKey?.GetValue("UninstallString") as string;
                        // MSI entries are keyed by their product GUID. For other entries, such as
                        // bundles, the BundleUpgradeCode value is used, or the raw key name when
                        // that value is missing.
                        var productCode = Guid.TryParse(subkeyName.Trim('{', '}'), out _)
                            ? subkeyName
                            : (appKey?.GetValue("BundleUpgradeCode") as string ?? subkeyName);
                        var installLocation = appKey?.GetValue("InstallLocation") as string;
                        // Decided per entry from the hive and the Windows Installer context; HKCU
                        // entries never require elevation.
                        var requiresElevation = RequiresElevationForExistingInstall(hive, productCode);
                        // Stored relative to the hive so TryRemoveStaleMachineWideRegistration can
                        // delete exactly this key later.
                        var registrySubkeyPath = subkey + "\\" + subkeyName;

                        results.Add(new ExistingInstall(displayName, displayVersion, productCode, uninstallString, requiresElevation, installLocation, hive, registrySubkeyPath));
                    }
                }
            }
        }
        catch { }
        return results.ToArray();
    }

    /// <summary>
    /// Runs the scan on the thread pool and races it against a delay; the losing scan is not
    /// cancelled and keeps running in the background. Callers cannot tell a timeout from an empty
    /// registry, since both return an empty array.
    /// </summary>
    private async Task<ExistingInstall[]> FindExistingPellenixHardwareAgentWithTimeoutAsync(TimeSpan timeout)
    {
        try
        {
            var detectionTask = Task.Run(FindExistingPellenixHardwareAgent);
            var completedTask = await Task.WhenAny(detectionTask, Task.Delay(timeout));
            if (completedTask == detectionTask)
            {
                return await detectionTask;
            }

            _logger.LogWarning("Existing Pellenix Hardware Agent detection timed out after {0:N1} seconds; continuing install without blocking.", timeout.TotalSeconds);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Existing Pellenix Hardware Agent detection failed; continuing install without blocking: {0}", ex.Message);
        }

        return Array.Empty<ExistingInstall>();
    }

    /// <summary>
    /// HKLM entries are elevated unless Windows Installer proves a per-user context. For example,
    /// Machine gives true, PerUser gives false, and Unknown (no packed code, no data, or a registry
    /// error) also gives true.
    /// </summary>
    private bool RequiresElevationForExistingInstall(Microsoft.Win32.RegistryHive registryHive, string productCode)
    {
        if (registryHive != Microsoft.Win32.RegistryHive.LocalMachine)
        {
            return false;
        }

        var productContext = GetWindowsInstallerProductContext(productCode);
        if (productContext == WindowsInstallerProductContext.Machine)
        {
            return true;
        }

        if (productContext == WindowsInstallerProductContext.PerUser)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Looks for the product's InstallProperties under each SID in the installer UserData key, in
    /// both registry views. A hit under the LocalSystem SID S-1-5-18 returns Machine at once; hits
    /// only under other SIDs give PerUser; no hits give Unknown.
    /// </summary>
    private static WindowsInstallerProductContext GetWindowsInstallerProductContext(string productCode)
    {
        var packedProductCode = ToMsiPackedProductCode(productCode);
        if (string.IsNullOrWhiteSpace(packedProductCode))
        {
            return WindowsInstallerProductContext.Unknown;
        }

        var foundPerUser = false;
        var registryViews = new[]
        {
            Microsoft.Win32.RegistryView.Registry64,
            Microsoft.Win32.RegistryView.Registry32
        };

        foreach (var registryView in registryViews)
        {
            try
            {
                using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, registryView);
                using var userData = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData");
                if (userData is null)
                {
                    continue;
                }

                foreach (var userSidName in userData.GetSubKeyNames())
                {
                    // The key path combines the SID, the packed product code and
                    // InstallProperties; a missing key just means this SID did not install the
                    // product.
                    using var productKey = userData.OpenSubKey($@"{userSidName}\Products\{packedProductCode}\InstallProperties");
                    if (productKey is null)
                    {
                        continue;
                    }

                    if (string.Equals(userSidName, "S-1-5-18", StringComparison.OrdinalIgnoreCase))
                    {
                        return WindowsInstallerProductContext.Machine;
                    }

                    foundPerUser = true;
                }
            }
            catch
            {
                // A corrupt context registration means we cannot prove the install is per-user,
                // so Windows Installer elevation remains the conservative fallback.
            }
        }

        // A per-user hit found in the 64-bit view is kept even if the 32-bit view later throws,
        // because the flag survives the caught exception.
        return foundPerUser ? WindowsInstallerProductContext.PerUser : WindowsInstallerProductContext.Unknown;
    }

    /// <summary>
    /// Converts a product GUID into the packed form used under the installer registry keys: the
    /// first three groups are reversed character by character and the last 16 hex digits are
    /// swapped within each byte. For example, {12345678-9ABC-DEF0-1234-56789ABCDEF0} becomes
    /// 87654321CBA90FED21436587A9CBED0F. A code that does not parse as a GUID gives null.
    /// </summary>
    internal static string? ToMsiPackedProductCode(string productCode)
    {
        if (!Guid.TryParse(productCode.Trim('{', '}'), out var parsedGuid))
        {
            return null;
        }

        // The N format drops the braces and dashes, leaving exactly 32 hex digits, so the fixed
        // ranges below always fit.
        var hex = parsedGuid.ToString("N").ToUpperInvariant();
        return ReverseString(hex[..8]) +
               ReverseString(hex[8..12]) +
               ReverseString(hex[12..16]) +
               ReverseEachByte(hex[16..20]) +
               ReverseEachByte(hex[20..32]);
    }

    private static string ReverseString(string value)
    {
        return new string(value.Reverse().ToArray());
    }

    /// <summary>
    /// Expects an even-length string; it swaps each pair of characters, so 1234 becomes 2143.
    /// </summary>
    private static string ReverseEachByte(string value)
    {
        var builder = new StringBuilder(value.Length);
        for (var index = 0; index < value.Length; index += 2)
        {
            builder.Append(value[index + 1]);
            builder.Append(value[index]);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Uses MsiVersionMigrationPolicy to pick registrations that need removal before the MSI runs.
    /// It closes running instances, uninstalls each with the 45-second limit and polls until they
    /// are gone. Unlike machine-wide cleanup, an incomplete cleanup only logs a warning and the
    /// install continues.
    /// </summary>
    private async Task PrepareSameMsiVersionPerUserInstallAsync(ExistingInstall[] existingInstalls)
    {
        // A null version is passed to the policy as is; the log shows it as (unknown).
        var targetInstallerVersion = GetCurrentInstallerFileVersion();
        var sameVersionPerUserInstalls = existingInstalls
            .Where(existing => MsiVersionMigrationPolicy.RequiresCleanPerUserInstallBeforeMsi(
                existing.RequiresElevation,
                existing.DisplayVersion,
                targetInstallerVersion))
            .ToArray();

        if (sameVersionPerUserInstalls.Length == 0)
        {
            return;
        }

        _logger.LogDebug(
            "Detected {0} same-MSI-version per-user Pellenix Hardware Agent registration(s) before installing version {1}; running clean install path.",
            sameVersionPerUserInstalls.Length,
            targetInstallerVersion ?? "(unknown)");

        UpdateStatus("Preparing same-version update...", 25);
        CloseExistingInstances();

        foreach (var install in sameVersionPerUserInstalls)
        {
            if (!await TryUninstallExistingAsync(install, SameMsiVersionPerUserUninstallTimeout))
            {
                _logger.LogWarning(
                    "Same-version per-user uninstall did not report success for {0}; verifying install state.",
                    install.DisplayName ?? install.ProductCode);
            }
        }

        UpdateStatus("Verifying previous per-user install removal...", 28);
        var cleanupSucceeded = await WaitForSameMsiVersionPerUserCleanupAsync(
            targetInstallerVersion,
            SameMsiVersionPerUserCleanupVerificationTimeout);
        if (!cleanupSucceeded)
        {
            _logger.LogWarning("Same-version per-user cleanup did not fully complete before MSI install; continuing and relying on post-install verification.");
        }
    }

    /// <summary>
    /// Requires three things: a known installer version, a per-user registry entry with the same
    /// DisplayVersion, and a per-user executable whose file version also matches. A missing file or
    /// an unreadable version info returns false, so the install proceeds.
    /// </summary>
    private bool IsExactSamePerUserVersionAlreadyInstalled(ExistingInstall[] existingInstalls)
    {
        var targetInstallerVersion = GetCurrentInstallerFileVersion();
        if (string.IsNullOrWhiteSpace(targetInstallerVersion))
        {
            return false;
        }

        var sameRegisteredPerUserInstall = existingInstalls.Any(existing =>
            !existing.RequiresElevation &&
            AreInstallerVersionsEqual(existing.DisplayVersion, targetInstallerVersion));
        if (!sameRegisteredPerUserInstall)
        {
            return false;
        }

        var expectedExecutablePath = GetPerUserInstallExecutablePath();
        if (!File.Exists(expectedExecutablePath))
        {
            return false;
        }

        try
        {
            var installedFileVersion = FileVersionInfo.GetVersionInfo(expectedExecutablePath).FileVersion;
            return AreInstallerVersionsEqual(installedFileVersion, targetInstallerVersion);
        }
        catch
        {
            return false;
        }
    }

    internal static bool AreInstallerVersionsEqual(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        return Version.TryParse(left, out var leftVersion) &&
            Version.TryParse(right, out var rightVersion) &&
            leftVersion.Equals(rightVersion);
    }

    /// <summary>
    /// Falls back to wording without a version when the installer version cannot be read.
    /// </summary>
    internal static string CreateAlreadyInstalledStatusMessage(string? version)
    {
        return string.IsNullOrWhiteSpace(version)
            ? "Pellenix Hardware Agent is already installed."
            : $"Pellenix Hardware Agent {version} is already installed.";
    }

    internal static string CreateAlreadyInstalledDialogMessage(string? version)
    {
        var subject = string.IsNullOrWhiteSpace(version)
            ? "This version of Pellenix Hardware Agent"
            : $"Pellenix Hardware Agent version {version}";

        return $"{subject} is already installed.{Environment.NewLine}{Environment.NewLine}No changes were made.";
    }

    /// <summary>
    /// Polls through the timeout-guarded scan until no registration matches the same-version
    /// policy, returning false once the deadline has passed. A scan that times out returns an empty
    /// array, which this loop counts as clean. At least one scan always happens, even with a zero
    /// timeout.
    /// </summary>
    private async Task<bool> WaitForSameMsiVersionPerUserCleanupAsync(string? targetInstallerVersion, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            var currentInstalls = await FindExistingPellenixHardwareAgentWithTimeoutAsync(ExistingInstallDetectionTimeout);
            var staleInstallTypeRegistrationsRemain = currentInstalls.Any(existing =>
                MsiVersionMigrationPolicy.RequiresCleanPerUserInstallBeforeMsi(
                    existing.RequiresElevation,
                    existing.DisplayVersion,
                    targetInstallerVersion));

            if (!staleInstallTypeRegistrationsRemain)
            {
                return true;
            }

            if (DateTime.UtcNow >= deadline)
            {
                return false;
            }

            await Task.Delay(SameMsiVersionPerUserCleanupVerificationInterval);
        }
    }

    /// <summary>
    /// Succeeds once the elevation policy no longer asks for elevation. Registrations left behind
    /// that the policy ignores therefore do not block success. Each pass waits for the whole
    /// registry scan, so a slow scan is never read as an empty registry.
    /// </summary>
    private async Task<bool> WaitForMachineWideCleanupAsync(TimeSpan timeout)
    {
        // The deadline is checked only after a scan, so the final scan may start just before the
        // limit and finish after it.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            var currentInstalls = await Task.Run(FindExistingPellenixHardwareAgent);

            var machineWideRequirementRemains = RequiresElevationForInstallOrUpdate(currentInstalls);

            if (!machineWideRequirementRemains)
            {
                return true;
            }

            if (DateTime.UtcNow >= deadline)
            {
                return false;
            }

            await Task.Delay(MachineWideCleanupVerificationInterval);
        }
    }

    /// <summary>
    /// Attempts a silent removal of every legacy entry found. Each app's failure is caught and
    /// logged separately, so one failing uninstaller does not stop the rest, and nothing from here
    /// reaches the caller.
    /// </summary>
    private async Task RemoveLegacyAppsIfAnyAsync()
    {
        try
        {
            var legacyApps = FindLegacyApps();
            if (legacyApps.Length == 0)
            {
                _logger.LogDebug("No legacy apps found.");
                return;
            }

            _logger.LogDebug("Found {0} legacy app entries. Attempting silent removal...", legacyApps.Length);

            foreach (var app in legacyApps)
            {
                try
                {
                    await TryRemoveLegacyAppAsync(app);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Legacy removal failed for {0}: {1}", app.DisplayName ?? app.ProductCode, ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Legacy removal preinstall encountered an error: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Unlike the main scan, registry errors here are not caught locally. Each key is matched both
    /// by the fixed GUID list and by a DisplayName containing the legacy name, so a key matching
    /// both is added once for each match.
    /// </summary>
    private LegacyApp[] FindLegacyApps()
    {
        var results = new System.Collections.Generic.List<LegacyApp>();
        // Read-only registry enumeration
        string[] uninstallSubKeys = new string[]
        {
            @"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
            @"SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall"
        };
        Microsoft.Win32.RegistryHive[] hives = new[]
        {
            Microsoft.Win32.RegistryHive.LocalMachine,
            Microsoft.Win32.RegistryHive.CurrentUser
        };
        const string legacyDisplayName = "Pellenix for Windows";
        var legacyGuids = new[]
        {
            "{CE84361C-5EA7-4820-A0C4-0EBFDB1CF8F2}",
        };

        foreach (var hive in hives)
        {
            foreach (var subkey in uninstallSubKeys)
            {
                using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, Microsoft.Win32.RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(subkey))
                {
                    if (key is null) continue;

                    // Direct GUID lookups first
                    foreach (var guid in legacyGuids)
                    {
                        using var appKey = key.OpenSubKey(guid);
                        var app = ReadAppFromKey(appKey, guid);
                        if (app is not null) results.Add(app);
                    }

                    // Enumerate DisplayName matches
                    foreach (var sub in key.GetSubKeyNames())
                    {
                        using var appKey = key.OpenSubKey(sub);
                        var displayName = appKey?.GetValue("DisplayName") as string;
                        if (string.IsNullOrWhiteSpace(displayName)) continue;
                        if (!displayName.Contains(legacyDisplayName, StringComparison.OrdinalIgnoreCase)) continue;

                        var app = ReadAppFromKey(appKey, sub);
                        if (app is not null) results.Add(app);
                    }
                }
            }
        }

        return results.ToArray();
    }

    /// <summary>
    /// Returns null when the key is absent, which is how the direct GUID lookup skips GUIDs that
    /// are not registered. Elevation is decided by whether the key's full name starts in
    /// HKEY_LOCAL_MACHINE.
    /// </summary>
    private LegacyApp ReadAppFromKey(Microsoft.Win32.RegistryKey key, string subkeyName)
    {
        if (key is null) return null;
        var displayName = key.GetValue("DisplayName") as string;
        var uninstall = key.GetValue("UninstallString") as string;
        var quiet = key.GetValue("QuietUninstallString") as string;
        var productCode = Guid.TryParse(subkeyName.Trim('{', '}'), out _)
            ? subkeyName
            : (key.GetValue("BundleUpgradeCode") as string ?? subkeyName);
        var requiresElevation = key.Name.StartsWith(@"HKEY_LOCAL_MACHINE\", StringComparison.OrdinalIgnoreCase);
        var isValidGuid = Guid.TryParse(subkeyName.Trim('{', '}'), out _);
        return new LegacyApp(displayName, productCode, uninstall, quiet, isValidGuid, requiresElevation);
    }

    /// <summary>
    /// Tries msiexec first for entries keyed by a GUID, then QuietUninstallString, then
    /// UninstallString, stopping at the first attempt that reports success. The result of the final
    /// attempt is ignored.
    /// </summary>
    private async Task TryRemoveLegacyAppAsync(LegacyApp app)
    {
        // Try msiexec /x {GUID} /quiet /norestart
        if (app.IsValidMsiGuid)
        {
            if (await TryMsiUninstall(app.ProductCode, app.RequiresElevation))
            {
                return;
            }
        }

        //Try QuietUninstallString 
        if (!string.IsNullOrWhiteSpace(app.QuietUninstallString))
        {
            if (await TryUninstallString(app.QuietUninstallString, app.RequiresElevation))
            {
                return;
            }
        }

        // Fallback UninstallString which might be EXE+args
        if (!string.IsNullOrWhiteSpace(app.UninstallString))
        {
            await TryUninstallString(app.UninstallString, app.RequiresElevation);
        }
    }

    /// <summary>
    /// Waits for msiexec without a time limit on a thread-pool thread. Exit codes 0, 1605 and 3010
    /// count as success; any exception, including a cancelled UAC prompt, gives false.
    /// </summary>
    private async Task<bool> TryMsiUninstall(string productCode, bool requiresElevation)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "msiexec.exe",
                Arguments = $"/X{productCode} /quiet /norestart",
                UseShellExecute = true
            };
            if (requiresElevation) psi.Verb = "runas";

            using var process = Process.Start(psi);
            await Task.Run(() =>
            {
                process?.WaitForExit();
            });

            var code = process?.ExitCode ?? -1;
            _logger.LogDebug("msiexec /X exit: {0}", code);
            return code is 0 or 1605 or 3010; // success, not installed or restart required (we won't restart)
        }
        catch (Exception ex)
        {
            _logger.LogWarning("MSI uninstall failed: {0}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Splits the command, forces quiet switches and runs it elevated when needed. Only 0 and 3010
    /// count as success; unlike the MSI path, 1605 is a failure.
    /// </summary>
    private async Task<bool> TryUninstallString(string uninstallString, bool requiresElevation)
    {
        try
        {
            var (file, args) = SplitExeAndArgs(uninstallString);
            var finalArgs = CoerceQuietArgs(file, args);
            var psi = new ProcessStartInfo
            {
                FileName = file,
                Arguments = finalArgs,
                UseShellExecute = true
            };
            if (requiresElevation) psi.Verb = "runas";

            using var process = Process.Start(psi);
            await Task.Run(() =>
            {
                process?.WaitForExit();
            });

            var code = process?.ExitCode ?? -1;
            _logger.LogDebug("Uninstall string exit: {0}", code);
            return code == 0 || code == 3010;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Uninstall string failed: {0}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Under UAC, only an elevated token passes the Administrator role check, so an admin user
    /// running unelevated gets false here. Any failure to query the identity also gives false.
    /// </summary>
    private bool IsRunningAsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A quoted command splits at the closing quote, and an unquoted one at the first space. For
    /// example, "C:\Tools\remove.exe" /S gives the file C:\Tools\remove.exe and the arguments /S. A
    /// command without spaces becomes the whole file with empty arguments.
    /// </summary>
    private (string file, string args) SplitExeAndArgs(string cmd)
    {
        cmd = cmd.Trim();
        // Handle quoted exe path
        if (cmd.StartsWith("\""))
        {
            var end = cmd.IndexOf("\"", 1);
            var file = cmd.Substring(1, end - 1);
            var args = cmd.Substring(end + 1).Trim();
            // Replace /I with /X for msiexec
            if (args.StartsWith("/I") || args.StartsWith("/i"))
            {
                args = args.Replace("/I", "/X").Replace("/i", "/X");
            }
            return (file, args);
        }
        else
        {
            var idx = cmd.IndexOf(' ');
            if (idx < 0) return (cmd, "");
            var file = cmd.Substring(0, idx);
            var args = cmd.Substring(idx + 1).Trim();
            return (file, args);
        }
    }

    /// <summary>
    /// Adds silent switches according to the executable name. For example, setup.exe with
    /// --uninstall becomes --uninstall /s /quiet /silent /norestart. A .msi file name replaces the
    /// arguments entirely, and any other program gets /S unless some s switch is already present.
    /// </summary>
    private string CoerceQuietArgs(string file, string args)
    {
        var fileLower = Path.GetFileName(file).ToLowerInvariant();
        if (fileLower == "msiexec.exe")
        {
            if (args.Contains(" /I") || args.Contains(" /i"))
            {
                args = args.Replace(" /I", " /X").Replace(" /i", " /X");
            }
            if (!args.Contains("/quiet")) args += " /quiet";
            if (!args.Contains("/norestart")) args += " /norestart";
            return args;
        }
        // The order matters here: /s is tested first, and the later /silent check does not see the
        // /s it adds because /s is only a prefix of /silent.
        if (fileLower.Contains("setup.exe") || fileLower.Contains("install.exe"))
        {
            if (!args.Contains("/s")) args += " /s";
            if (!args.Contains("/quiet")) args += " /quiet";
            if (!args.Contains("/silent")) args += " /silent";
            if (!args.Contains("/norestart")) args += " /norestart";
            return args;
        }
        if (fileLower.EndsWith(".msi"))
        {
            // If it's an MSI, wrap via msiexec.exe
            return $"/X \"{file}\" /quiet /norestart";
        }
        // Default: try silent flag
        if (!args.Contains("/S") && !args.Contains("/s")) args += " /S";
        return args;
    }

    /// <summary>
    /// Runs entirely on a thread pool thread, so its UpdateStatus calls go through Invoke. It
    /// extracts the embedded MSI to a fixed temp file, runs msiexec /i with basic UI and no cancel
    /// button, and waits without a time limit. Any non-zero exit code, 3010 included, is rethrown
    /// as an exception.
    /// </summary>
    private async Task InstallMsiAsync()
    {
            await Task.Run(() =>
            {
                try
                {
                    UpdateStatus("Extracting installer files...", 40);
                    var msiPath = ExtractEmbeddedResource("TaldaTra.Bootstrapper.Installers.TaldaTra.msi", "TaldaTra.msi");
                        
                    if (installationCancelled) return;

                    UpdateStatus("Installing MSI...", 60);
                    // The same log path is reused on every run, so each install overwrites the
                    // previous verbose log.
                    var installLog = Path.Combine(Path.GetTempPath(), "PellenixHardwareAgent_msi.log");
                    var arguments = $"/i \"{msiPath}\" /qb! /norestart /l*v \"{installLog}\"";
                        
                    var processStartInfo = new ProcessStartInfo
                    {
                        FileName = "msiexec.exe",
                        Arguments = arguments,
                        UseShellExecute = true,
                        CreateNoWindow = false,
                        WindowStyle = ProcessWindowStyle.Normal
                    };

                    using var process = Process.Start(processStartInfo);
                    process?.WaitForExit();

                    if (process?.ExitCode == 0)
                    {
                        UpdateStatus("MSI installation completed", 90);
                    }
                    else
                    {
                        throw new Exception($"MSI installation failed with exit code: {process?.ExitCode}");
                    }
                        
                }
                catch (Exception ex)
                {
                    throw new Exception($"Installation failed: {ex.Message}");
                }
            });
    }

    /// <summary>
    /// Checks only that the executable exists in the per-user folder; it does not check its
    /// version.
    /// </summary>
    private void VerifyNewInstallation()
    {
        var expectedExecutablePath = GetPerUserInstallExecutablePath();
        if (!File.Exists(expectedExecutablePath))
        {
            throw new Exception($"Per-user installation verification failed. Expected executable was not found at '{expectedExecutablePath}'.");
        }
    }

    /// <summary>
    /// Hands this installer's own file and version to InstallerRollbackInfo as the pending rollback
    /// installer. A missing version, an error result or an exception each skip caching with a
    /// warning and never fail the install.
    /// </summary>
    private void CacheCurrentInstallerForRollback()
    {
        try
        {
            var installerPath = Process.GetCurrentProcess().MainModule?.FileName ?? Application.ExecutablePath;
            var version = GetCurrentInstallerFileVersion();
            if (string.IsNullOrWhiteSpace(version))
            {
                _logger.LogWarning("Rollback installer cache skipped: current installer version could not be determined.");
                return;
            }

            var cacheResult = Shared.InstallerRollbackInfo.CacheInstallerAsPending(installerPath, version);
            if (cacheResult.IsError)
            {
                _logger.LogWarning("Rollback installer cache skipped: {0}", cacheResult.Error);
                return;
            }

            _logger.LogDebug(
                "Cached rollback installer version {0} at {1}.",
                cacheResult.Value.Version,
                cacheResult.Value.InstallerPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Rollback installer cache skipped: {0}", ex.Message);
        }
    }

    /// <summary>
    /// File.Create overwrites any file already at the temp path, so a leftover from an earlier run
    /// is replaced. A missing resource throws before the file is created.
    /// </summary>
    private string ExtractEmbeddedResource(string resourceName, string fileName)
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var tempPath = Path.Combine(Path.GetTempPath(), fileName);
            
        using var resourceStream = assembly.GetManifestResourceStream(resourceName);
        if (resourceStream == null)
            throw new Exception($"Embedded resource not found: {resourceName}");
            
        using var fileStream = File.Create(tempPath);
        resourceStream.CopyTo(fileStream);
            
        return tempPath;
    }

    /// <summary>
    /// Copies the embedded executable resource to the given path; a missing resource or any I/O
    /// error is logged instead of thrown.
    /// </summary>
    private void ExtractMainExecutableToTemp(string tempExePath)
    {
        try
        {
            // this grabs just the executable and stores it in the temp directory
            var resourceName = "TaldaTra.Bootstrapper.Installers.TaldaTra.exe";
            using (var resourceStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (resourceStream != null)
                {
                    using (var fileStream = new FileStream(tempExePath, FileMode.Create, FileAccess.Write))
                    {
                        resourceStream.CopyTo(fileStream);
                        _logger.LogDebug("Extracted main executable to: {path}", tempExePath);
                    }
                }
                else
                {
                    _logger.LogWarning("Could not find embedded main executable resource: {resourceName}", resourceName);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to extract main executable to temp");
        }
    }

    /// <summary>
    /// Creates or overwrites the shortcut in the current user's Start Menu Programs folder through
    /// the WScript.Shell COM object, using late binding. If that ProgID is not registered, nothing
    /// is created and no warning is logged.
    /// </summary>
    private void EnsureStartMenuShortcutForCurrentUser(string exePath)
    {
        try
        {
            var userPrograms = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                "Programs");
            var shortcutFolder = Path.Combine(userPrograms, "Pellenix Hardware Agent");
            Directory.CreateDirectory(shortcutFolder);

            var shortcutPath = Path.Combine(shortcutFolder, "Pellenix Hardware Agent.lnk");

            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is not null)
            {
                dynamic shell = Activator.CreateInstance(shellType)!;
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = exePath;
                shortcut.WorkingDirectory = Path.GetDirectoryName(exePath);
                // The ,0 suffix selects the first icon resource in the executable.
                shortcut.IconLocation = exePath + ",0";
                shortcut.Description = "Launch Pellenix Hardware Agent";
                shortcut.Save();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to create Start Menu shortcut: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Maps each registration to its elevation flag and install location and lets
    /// InstallElevationPolicy decide, with Program Files as the machine-wide reference directory.
    /// </summary>
    private bool RequiresElevationForInstallOrUpdate(ExistingInstall[] existingInstalls)
    {
        return InstallElevationPolicy.RequiresElevation(
            existingInstalls.Select(existing => new InstallRegistration(
                existing.RequiresElevation,
                existing.InstallLocation)),
            machineWideInstallDirectory: GetMachineWideInstallDirectory());
    }

    /// <summary>
    /// Starts an elevated copy with the runas verb and does not wait for it. Only Win32Exception is
    /// caught, which is what a declined UAC prompt raises; the caller closes this process either
    /// way.
    /// </summary>
    private void RestartAsAdministrator()
    {
        try
        {
            var currentPath = Process.GetCurrentProcess().MainModule?.FileName ?? Application.ExecutablePath;
            var startInfo = new ProcessStartInfo
            {
                FileName = currentPath,
                Arguments = BuildCommandLineArgumentString(Environment.GetCommandLineArgs().Skip(1).Where(arg =>
                    !arg.Equals(PerUserRelaunchArgument, StringComparison.OrdinalIgnoreCase))),
                UseShellExecute = true,
                Verb = "runas"
            };

            Process.Start(startInfo);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // User cancelled UAC prompt
            if (!_silentMode)
            {
                MessageBox.Show(
                    "Installation cancelled. Administrator privileges are required to migrate the older machine-wide installation.",
                    "Installation Cancelled",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }
    }

    /// <summary>
    /// Writes a summary line and then one line per registration; since it is only diagnostics, any
    /// exception is caught so logging can never stop the install.
    /// </summary>
    private void LogInstallDetectionState(
        ExistingInstall[] existingInstalls,
        bool machineWideInstallDetected,
        bool machineLevelRegistrationDetected,
        bool requiresElevation)
    {
        try
        {
            _logger.LogDebug(
                "Installer detection: found {0} Pellenix Hardware Agent registration(s); machineWideInstallDetected={1}; machineLevelRegistrationDetected={2}; requiresElevation={3}; isRunningAsAdministrator={4}; skipCleanup={5}",
                existingInstalls.Length,
                machineWideInstallDetected,
                machineLevelRegistrationDetected,
                requiresElevation,
                IsRunningAsAdministrator(),
                _skipCleanup);

            foreach (var existing in existingInstalls)
            {
                _logger.LogDebug(
                    "Detected install registration: displayName={0}; displayVersion={1}; productCode={2}; requiresElevation={3}; liveMachineWide={4}; installLocation={5}; registryHive={6}; registrySubkeyPath={7}",
                    existing.DisplayName ?? "(unknown)",
                    existing.DisplayVersion ?? "(unknown)",
                    existing.ProductCode,
                    existing.RequiresElevation,
                    IsLiveMachineWideInstall(existing),
                    existing.InstallLocation ?? "(empty)",
                    existing.RegistryHive,
                    existing.RegistrySubkeyPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Failed to log installer detection state: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Whether a machine-level registration is a real install is left to InstallElevationPolicy,
    /// given the registration and the Program Files directory.
    /// </summary>
    private bool IsLiveMachineWideInstall(ExistingInstall existing)
    {
        return InstallElevationPolicy.IsLiveMachineWideInstall(
            new InstallRegistration(existing.RequiresElevation, existing.InstallLocation),
            machineWideInstallDirectory: GetMachineWideInstallDirectory());
    }

    /// <summary>
    /// Deletes the whole uninstall key only when the entry is machine-level, not a live install,
    /// and the process is elevated. A key that is already gone still returns true because missing
    /// keys are tolerated.
    /// </summary>
    private bool TryRemoveStaleMachineWideRegistration(ExistingInstall existing)
    {
        if (!existing.RequiresElevation || IsLiveMachineWideInstall(existing) || !IsRunningAsAdministrator())
        {
            return false;
        }

        try
        {
            // Opened in the 64-bit view, matching how the key was found, so the stored path,
            // including any WOW6432Node prefix, points to the same key.
            using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(existing.RegistryHive, Microsoft.Win32.RegistryView.Registry64);
            baseKey.DeleteSubKeyTree(existing.RegistrySubkeyPath, throwOnMissingSubKey: false);
            _logger.LogDebug(
                "Removed stale machine-wide uninstall registration for {0} from {1}\\{2}",
                existing.DisplayName ?? existing.ProductCode,
                existing.RegistryHive,
                existing.RegistrySubkeyPath);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                "Failed to remove stale machine-wide uninstall registration for {0}: {1}",
                existing.DisplayName ?? existing.ProductCode,
                ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Prefers launching through Explorer's desktop shell, so the new process gets Explorer's
    /// usually unelevated token. The plain Process.Start fallback is used only when not elevated,
    /// since it would hand the child this process's token. Every failure is rethrown as a single
    /// exception that StartInstallation reports.
    /// </summary>
    private void RelaunchUnelevatedForPerUserInstall()
    {
        var currentPath = Process.GetCurrentProcess().MainModule?.FileName ?? Application.ExecutablePath;
        var relaunchArgs = BuildPerUserRelaunchArgumentString(Environment.GetCommandLineArgs().Skip(1));

        try
        {
            if (TryShellExecuteFromUnelevatedDesktopShell(currentPath, relaunchArgs))
            {
                return;
            }

            if (IsRunningAsAdministrator())
            {
                throw new InvalidOperationException("Unable to locate an unelevated Explorer shell for per-user installer relaunch.");
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = currentPath,
                Arguments = relaunchArgs,
                WorkingDirectory = Path.GetDirectoryName(currentPath) ?? Environment.CurrentDirectory,
                UseShellExecute = true
            };

            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            throw new Exception($"Failed to relaunch installer without elevation: {ex.Message}");
        }
    }

    /// <summary>
    /// Removes any copies of the two markers, ignoring case, then appends each once. For example, x
    /// /SKIPCLEANUP becomes x /skipcleanup /peruserrelaunch, so repeated relaunches never pile up
    /// duplicates.
    /// </summary>
    internal static string BuildPerUserRelaunchArgumentString(IEnumerable<string> currentArguments)
    {
        var arguments = currentArguments
            .Where(arg => !arg.Equals(SkipCleanupArgument, StringComparison.OrdinalIgnoreCase))
            .Where(arg => !arg.Equals(PerUserRelaunchArgument, StringComparison.OrdinalIgnoreCase))
            .ToList();

        arguments.Add(SkipCleanupArgument);
        arguments.Add(PerUserRelaunchArgument);

        return BuildCommandLineArgumentString(arguments);
    }

    /// <summary>
    /// Joins the arguments with single spaces after quoting each one, so the receiving process
    /// parses back the same list.
    /// </summary>
    internal static string BuildCommandLineArgumentString(IEnumerable<string> arguments)
    {
        return string.Join(" ", arguments.Select(QuoteCommandLineArgument));
    }

    /// <summary>
    /// Follows the usual Windows argument-parsing rules: arguments without whitespace or quotes
    /// pass unchanged, and an empty one becomes a pair of quotes. Otherwise the argument is wrapped
    /// in quotes, backslashes before a quote are doubled plus one, and trailing backslashes are
    /// doubled. For example, a"b becomes "a\"b", and C:\My Dir\ becomes "C:\My Dir\\".
    /// </summary>
    internal static string QuoteCommandLineArgument(string argument)
    {
        if (argument.Length == 0)
        {
            return "\"\"";
        }

        var containsWhitespace = argument.Any(char.IsWhiteSpace);
        var containsQuote = argument.Contains('"');
        if (!containsWhitespace && !containsQuote)
        {
            return argument;
        }

        var quoted = new StringBuilder();
        quoted.Append('"');

        // Backslashes are held back until the next character shows whether they come before a
        // quote and so need doubling.
        var trailingBackslashes = 0;
        foreach (var character in argument)
        {
            if (character == '\\')
            {
                trailingBackslashes++;
                continue;
            }

            if (character == '"')
            {
                quoted.Append('\\', (trailingBackslashes * 2) + 1);
                quoted.Append('"');
                trailingBackslashes = 0;
                continue;
            }

            quoted.Append('\\', trailingBackslashes);
            trailingBackslashes = 0;
            quoted.Append(character);
        }

        // Doubling the trailing run stops the closing quote from being read as escaped.
        quoted.Append('\\', trailingBackslashes * 2);
        quoted.Append('"');
        return quoted.ToString();
    }

    /// <summary>
    /// Creates the COM class named by the CLSID and asks FindWindowSW for the desktop window's
    /// dispatch object. It then reaches the shell application through Document.Application and
    /// calls ShellExecute, which runs the command from Explorer's process. Any missing piece or
    /// exception returns false, and all three COM references are released in the finally block.
    /// </summary>
    private bool TryShellExecuteFromUnelevatedDesktopShell(string exe, string argumentString)
    {
        object? shellApplication = null;
        object? folderView = null;
        object? shellDispatch = null;

        try
        {
            var shellWindowsType = Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39"));
            if (shellWindowsType is null)
            {
                return false;
            }

            shellApplication = Activator.CreateInstance(shellWindowsType);
            if (shellApplication is null)
            {
                return false;
            }

            dynamic dynamicShellApplication = shellApplication;
            // FindWindowSW needs a by-ref window handle argument, although its value is not used
            // afterwards.
            int hwnd = 0;
            folderView = dynamicShellApplication.FindWindowSW(
                0,
                0,
                ShellWindowClassDesktop,
                ref hwnd,
                ShellWindowFindNeedDispatch);

            if (folderView is null)
            {
                _logger.LogDebug("Explorer desktop shell was not available for per-user installer relaunch.");
                return false;
            }

            dynamic dynamicFolderView = folderView;
            shellDispatch = dynamicFolderView.Document.Application;
            dynamic dynamicShellDispatch = shellDispatch;
            dynamicShellDispatch.ShellExecute(
                exe,
                argumentString,
                Path.GetDirectoryName(exe) ?? Environment.CurrentDirectory,
                "open",
                ShellExecuteShowNormal);

            _logger.LogDebug("Relaunched per-user installer via Explorer desktop shell.");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Unable to use Explorer desktop shell for per-user installer relaunch: {0}", ex.Message);
            return false;
        }
        finally
        {
            ReleaseComObject(shellDispatch);
            ReleaseComObject(folderView);
            ReleaseComObject(shellApplication);
        }
    }

    /// <summary>
    /// Skips null and non-COM objects; FinalReleaseComObject drops every reference count at once
    /// rather than one.
    /// </summary>
    private static void ReleaseComObject(object? comObject)
    {
        if (comObject is not null && Marshal.IsComObject(comObject))
        {
            Marshal.FinalReleaseComObject(comObject);
        }
    }

    /// <summary>
    /// Prefers a registration with an install location, taking machine-level ones first;
    /// FirstOrDefault on the struct gives a default value whose null location fails the check
    /// below. It then falls back to the per-user folder if that exists, and finally to the Program
    /// Files path.
    /// </summary>
    private string GetInstalledApplicationDirectory()
    {
        var machineWideInstall = FindExistingPellenixHardwareAgent()
            .OrderByDescending(existing => existing.RequiresElevation)
            .FirstOrDefault(existing => !string.IsNullOrWhiteSpace(existing.InstallLocation));

        if (!string.IsNullOrWhiteSpace(machineWideInstall.InstallLocation))
        {
            return machineWideInstall.InstallLocation!;
        }

        var perUserDirectory = GetPerUserInstallDirectory();
        if (Directory.Exists(perUserDirectory))
        {
            return perUserDirectory;
        }

        return GetMachineWideInstallDirectory();
    }

    /// <summary>
    /// Resolves the executable through the registry-driven lookup above, unlike
    /// GetPerUserInstallExecutablePath, which ignores the registry.
    /// </summary>
    private string GetExpectedInstallExecutablePath()
    {
        return Path.Combine(GetInstalledApplicationDirectory(), "TaldaTra.exe");
    }

    private static string GetPerUserInstallExecutablePath()
    {
        return Path.Combine(GetPerUserInstallDirectory(), "TaldaTra.exe");
    }

    /// <summary>
    /// Reads the file version of the running executable first, then the assembly's file version
    /// attribute, then the assembly version. It returns null only when all three are missing.
    /// </summary>
    private static string? GetCurrentInstallerFileVersion()
    {
        try
        {
            var installerPath = Process.GetCurrentProcess().MainModule?.FileName ?? Application.ExecutablePath;
            var versionInfo = FileVersionInfo.GetVersionInfo(installerPath);
            if (!string.IsNullOrWhiteSpace(versionInfo.FileVersion))
            {
                return versionInfo.FileVersion;
            }
        }
        catch
        {
            // Fall back to the embedded application version below.
        }

        var attributeVersion = typeof(InstallerForm).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
        return attributeVersion ?? typeof(InstallerForm).Assembly.GetName().Version?.ToString();
    }

    /// <summary>
    /// The per-user install folder under the user's local application data; VerifyNewInstallation
    /// and the same-version check both rely on this path.
    /// </summary>
    private static string GetPerUserInstallDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Pellenix",
            "Pellenix Hardware Agent");
    }

    private static string GetMachineWideInstallDirectory()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Pellenix",
            "Pellenix Hardware Agent");
    }

    /// <summary>
    /// Waits up to the specified timeout for a running instance to go away, using the app's
    /// global single-instance mutex and a process check, then launches the app with args.
    /// </summary>
    private bool TryLaunchWhenReady(string exePath, string args, TimeSpan timeout)
    {
        try
        {
            var deadline = DateTime.UtcNow + timeout;
            // The Global prefix puts the mutex in the machine-wide kernel namespace, so instances
            // in other sessions are seen too.
            const string mutexName = @"Global\PellenixHardwareAgent_Wpf_SingleInstance";

            while (DateTime.UtcNow < deadline)
            {
                // Check mutex availability
                try
                {
                    // Creating it with initial ownership and seeing createdNew false means another
                    // process already holds the name; this handle is then disposed without being
                    // owned.
                    using var mutex = new Mutex(initiallyOwned: true, name: mutexName, createdNew: out var createdNew);
                    if (createdNew)
                    {
                        // We got it means no other instance owns it. Release and break.
                        try { mutex.ReleaseMutex(); } catch { }
                        break;
                    }
                }
                catch
                {
                    // If mutex cannot be accessed, as a fallback, check process presence
                }

                // fallback processes check in case the mutex wasn't set quickly enough
                var existing = Process.GetProcessesByName("TaldaTra");
                // The process-name check covers the short window in which a starting instance has
                // not yet created its mutex.
                if (existing.Length == 0)
                {
                    break;
                }

                Thread.Sleep(500);
            }

            Process.Start(CreateApplicationLaunchProcessStartInfo(exePath, args));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Uses shell execute with the executable's folder as working directory, falling back to C:\
    /// when no directory can be derived from the path.
    /// </summary>
    internal static ProcessStartInfo CreateApplicationLaunchProcessStartInfo(string exePath, string args)
    {
        return new ProcessStartInfo
        {
            FileName = exePath,
            Arguments = args,
            WorkingDirectory = Path.GetDirectoryName(exePath) ?? "C:\\",
            UseShellExecute = true
        };
    }

    // Immutable record for existing install details
    private readonly record struct ExistingInstall(
        string DisplayName,
        string DisplayVersion,
        string ProductCode,
        string UninstallString,
        bool RequiresElevation,
        string InstallLocation,
        Microsoft.Win32.RegistryHive RegistryHive,
        string RegistrySubkeyPath);

    /// <summary>
    /// One legacy uninstall entry; IsValidMsiGuid decides whether the msiexec attempt is made, and
    /// RequiresElevation comes from the hive prefix of the key name.
    /// </summary>
    private sealed record LegacyApp(
        string DisplayName,
        string ProductCode,
        string UninstallString,
        string QuietUninstallString,
        bool IsValidMsiGuid,
        bool RequiresElevation);

    /// <summary>
    /// Result of the Windows Installer context lookup; RequiresElevationForExistingInstall treats
    /// Unknown like Machine.
    /// </summary>
    private enum WindowsInstallerProductContext
    {
        /// <summary>
        /// Returned when the product code cannot be packed or no InstallProperties key is found
        /// under any SID.
        /// </summary>
        Unknown,
        /// <summary>
        /// Found only under non-system SIDs in at least one registry view.
        /// </summary>
        PerUser,
        /// <summary>
        /// Found under the LocalSystem SID, which wins over any per-user hit.
        /// </summary>
        Machine
    }
}
