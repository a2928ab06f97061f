/*
 * Reads the latest package version from a remote text file, downloads one fixed MSIX installer
 * into the application data folder and hands it to the system updater. Sign-in starts a background
 * watcher loop and sign-out stops it. A successful download in that loop stores the file path, and
 * a later Update event installs that file after signing the user out. DownloadInstallerInProgress
 * and NewVersionWaitingToInstallPath are the shared state that NewVersionUpdate listeners read and
 * that end the loop early.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;
using TaldaTra.Logic.Interfaces;
using TaldaTra.Shared.EventArgs;
using TaldaTra.Shared;
using TaldaTra.Shared.Resources;
using Prism.Events;

namespace TaldaTra.Logic.Services;

public class UpdateService : IUpdateService
{
    private readonly ILogger<UpdateService> _logger;
    private readonly IPopupDialogService _popupDialogService;
    private readonly IToastNotificationService _toastNotificationService;
    private readonly IEventAggregator _eventAggregator;
    private readonly INavigationService _navigationService;
    private readonly IStaDispatcher _staDispatcher;
    private readonly ISystemUpdater _systemUpdater;
    /// <summary>
    /// Stops StartVersionWatcherLoop from running a second loop at the same time; sign-out or the
    /// loop's exit clears it.
    /// </summary>
    private bool _isVersionWatcherLoopActive;
    
    private readonly string _installersDir;

    public string Version { get; private set; }
    /// <summary>
    /// True only while DownloadInstaller runs. NewVersionUpdate is published when it turns on and
    /// again when it turns off, so listeners can read it at both points.
    /// </summary>
    public bool DownloadInstallerInProgress;

    /// <summary>
    /// A whitespace-only path counts as no path, matching the check in InstallNewVersion.
    /// </summary>
    public bool IsNewVersionWaitingToInstall => !string.IsNullOrWhiteSpace(NewVersionWaitingToInstallPath);

    public string NewVersionWaitingToInstallPath { get; set; }

    
    public UpdateService(
        ILogger<UpdateService> logger,
        ISystemUpdater systemUpdater,
        IPopupDialogService popupDialogService,
        IToastNotificationService toastNotificationService,
        IEventAggregator eventAggregator,
        INavigationService navigationService,
        IStaDispatcher staDispatcher)
    {
        _logger = logger;
        _popupDialogService = popupDialogService;
        _toastNotificationService = toastNotificationService;
        _eventAggregator = eventAggregator;
        _navigationService = navigationService;
        _staDispatcher = staDispatcher;
        _systemUpdater = systemUpdater;
        _installersDir = Path.Combine(Constants.PellenixApplicationDataPath, "Installers");
        Version = GetCurrentVersion();
        NewVersionWaitingToInstallPath = string.Empty;

        _logger.LogInformation("Current version " + Version + ".");
        // Runs after Version is set because the cleanup keeps only files whose path contains that
        // version text.
        DeleteOldInstallersFiles();

        // SignIn and SignOut drive the watcher loop. Update installs an installer that was
        // downloaded earlier and does nothing when none is waiting.
        eventAggregator.GetEvent<SignOut>().Subscribe(StopVersionWatcherLoop);
        eventAggregator.GetEvent<SignIn>().Subscribe(StartVersionWatcherLoop);
        eventAggregator.GetEvent<Update>().Subscribe(InstallNewVersion);
    }

    private string FormatVersion(Version version)
    {
        return $"{version.Major}.{version.Minor}.{version.Build}";
    }

    public string GetCurrentVersion()
    {
        var packageVersion = _systemUpdater.PackageVersion;
        return FormatVersion(packageVersion);
    }

    /// <summary>
    /// One-shot check that downloads and installs at once instead of storing the path for the
    /// Update event; failures are only logged.
    /// </summary>
    public async Task CheckNewVersion()
    {
        var newVersion = await AskForNewVersion();
        // Version equality compares all four parts, so any different remote version, newer or
        // older, leads to a download.
        if (newVersion.IsError || newVersion.Value == _systemUpdater.PackageVersion)
        {
            _logger.LogInformation(newVersion.IsError ? "Could not check for a new version:  " + newVersion.Error : "No new version");
            return;
        }

        NewVersionWaitingToInstallPath = string.Empty;
        var downloadedInstaller = await DownloadInstaller(newVersion.Value);
        if (downloadedInstaller.IsError)
        {
            _logger.LogInformation("Could not download a new version: " + downloadedInstaller.Error);
            return;
        }

        var installResult = await _systemUpdater.Install(downloadedInstaller.Value);
        if (installResult.IsOk) return;
        _logger.LogInformation("Could not install a new version: " + installResult.Error);
    }

    private async void InstallNewVersion()
    {
        if(string.IsNullOrWhiteSpace(NewVersionWaitingToInstallPath))
            return;
        
        // Publishing SignOut also reaches this service's own subscription and stops the watcher
        // loop, so no check starts while the install runs.
        _staDispatcher.Dispatch(async () => await _popupDialogService.ShowWait());
        _staDispatcher.Dispatch(() => _navigationService.RequestNavigate("Login"));
        _eventAggregator.GetEvent<SignOut>().Publish();
        
        var installResult = await _systemUpdater.Install(NewVersionWaitingToInstallPath);
        _staDispatcher.Dispatch(async () => await _popupDialogService.CloseWait());
        
        if (installResult.IsOk)
        {
            // Clearing the path on success lets a later watcher loop check and download again. On
            // failure the path is kept, so a later Update event retries the same file.
            NewVersionWaitingToInstallPath = string.Empty;
            return;
        }
        
        _logger.LogInformation("Could not install a new version: " + installResult.Error);
        _staDispatcher.Dispatch(() => _popupDialogService.ShowAlert(PellenixResource.Updater_CouldNotUpdate));
    }

    private async Task<Result<string, string>> DownloadInstaller(Version version)
    {
        using var client = new HttpClient();
        client.DefaultRequestVersion = new Version(1, 1);

        try
        {
            DownloadInstallerInProgress = true;
            _eventAggregator.GetEvent<NewVersionUpdate>().Publish();
            // The file name is fixed, so each download replaces the previous one whatever its
            // version.
            var downloadPath = _installersDir + "/PellenixDesktop.msix";
            var downloadURL = Constants.UpdatesUrl + "/PellenixDesktop.msix";
            
            if (!Directory.Exists(_installersDir))
            {
                Directory.CreateDirectory(_installersDir);
            }
            // The delete is needed because FileMode.CreateNew throws when the file already exists.
            if (File.Exists(downloadPath))
            {
                File.Delete(downloadPath);
            }
            
            await using var netStream = await client.GetStreamAsync(downloadURL);
            await using var fileStream = new FileStream(downloadPath, FileMode.CreateNew);
            await netStream.CopyToAsync(fileStream);
            await Task.Delay(500);

            return Result.Ok<string, string>(downloadPath);
        }
        catch (Exception exception)
        {
            return Result.Failed<string, string>(exception.Message);
        }
        finally
        {
            // Runs after both success and failure, so the flag is cleared and listeners are told
            // even when an exception occurs.
            DownloadInstallerInProgress = false;
            _eventAggregator.GetEvent<NewVersionUpdate>().Publish();
        }
    }

    public async Task<Result<Version, string>> AskForNewVersion()
    {
        using var client = new HttpClient();

        try
        {
            // Network and HTTP errors, and exceptions thrown during parsing, are caught below and
            // returned as a failed result.
            var versionAsString = await client.GetStringAsync(Constants.UpdatesUrl + "/latest_version.txt");

            return ParseVersion(versionAsString);
        }
        catch (Exception exception)
        {
            return Result.Failed<Version, string>(exception.Message);
        }
    }

    private Result<Version, string> ParseVersion(string response)
    {
        if (string.IsNullOrWhiteSpace(response))
        {
            return Result.Failed<Version, string>("Invalid version string");
        }

        var parts = response.Split('.');

        if (parts.Length != 4)
        {
            return Result.Failed<Version, string>("Version should be in major.minor.build.revision format");
        }

        var canParse = parts.Select(x => int.TryParse(x, out _)).All(canParse => canParse);
        if (!canParse)
        {
            return Result.Failed<Version, string>("Version parts should be numbers");
        }

        // A negative part passes TryParse but makes the Version constructor throw, and the catch
        // in AskForNewVersion turns that into a failed result.
        var nums = parts.Select(int.Parse).ToArray();
        var version = new Version(nums[0], nums[1], nums[2], nums[3]);

        return Result.Ok<Version, string>(version);
    }

    /// <summary>
    /// Only clears the flag; a running loop sees it at its next condition check, which may come
    /// only after the 60-minute delay.
    /// </summary>
    private void StopVersionWatcherLoop()
    {
        _logger.LogInformation("Version watcher loop stop");
        _isVersionWatcherLoopActive = false;
    }
    
    private async void StartVersionWatcherLoop()
    {
        if(_isVersionWatcherLoopActive)
            return;
        _logger.LogInformation("Version watcher loop start");
        _isVersionWatcherLoopActive = true;

        // Each break ends the loop for this sign-in: a stored installer path, a running download,
        // a check or download error, or a matching version. After a successful download it waits
        // 60 minutes. The next pass then breaks because a path is stored, unless an install has
        // cleared it in the meantime.
        await Task.Run(async () =>
        {
            while (_isVersionWatcherLoopActive)
            {
                _logger.LogInformation("Version watcher loop iteration...");
                if (IsNewVersionWaitingToInstall || DownloadInstallerInProgress)
                {
                    break;
                }

                var newVersion = await AskForNewVersion();
                if (newVersion.IsError)
                {
                    _logger.LogInformation("Could not check for a new version:  " + newVersion.Error);
                    _toastNotificationService.ShowInfo("Updater", "Could not check for a new version: " + newVersion.Error, 5);
                    break;
                }

                if (newVersion.Value == _systemUpdater.PackageVersion)
                {
                    _logger.LogInformation("No new version");
                    break;
                }

                var downloadedInstaller = await DownloadInstaller(newVersion.Value);
                if (downloadedInstaller.IsError)
                {
                    _logger.LogInformation("Could not download a new version: " + downloadedInstaller.Error);
                    _toastNotificationService.ShowInfo("Updater", "Could not download a new version: " + downloadedInstaller.Error, 5);
                    break;
                }

                // InstallNewVersion needs this stored path; the toast and the NewVersionUpdate
                // event let the UI offer the update.
                NewVersionWaitingToInstallPath = downloadedInstaller.Value;
                _toastNotificationService.ShowUpdateInformation(60);
                _eventAggregator.GetEvent<NewVersionUpdate>().Publish();

                await Task.Delay(TimeSpan.FromMinutes(60));
            }
        });
        // The loop has ended, so the next sign-in starts it again.
        _isVersionWatcherLoopActive = false;
    }
    
    /// <summary>
    /// Deletes top-level .msix files whose full path does not contain the current three-part
    /// version text; a failed delete is logged and the other files are still processed.
    /// DownloadInstaller's fixed PellenixDesktop.msix name holds no version, so that file is
    /// removed at startup unless the directory path itself contains the version text.
    /// </summary>
    private void DeleteOldInstallersFiles()
    {
        try
        {
            if (!Directory.Exists(_installersDir))
            {
                _logger.LogWarning($"Installer directory not found: {_installersDir}");
                return;
            }

            var installerFiles = Directory.GetFiles(_installersDir, "*.msix", SearchOption.TopDirectoryOnly);

            var oldInstallerFiles = installerFiles
                .Where(filePath => !filePath.Contains(Version.ToString()));

            foreach (var installerFile in oldInstallerFiles)
            {
                try
                {
                    File.Delete(installerFile);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, $"Error while deleting installer file: {installerFile}");
                }
            }

        }
        catch (DirectoryNotFoundException ex)
        {
            _logger.LogWarning(ex, $"Installer directory not found: {_installersDir}");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unexpected error while deleting old installer files.");
        }
    }
}
