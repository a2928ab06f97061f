using TaldaTra.Logic.Enums;
using TaldaTra.Logic.Interfaces;
using TaldaTra.Logic.Models.Devices;
using TaldaTra.Shared;

namespace TaldaTra.Tests;

// The Windows printers, scanner, toasts and dialogs are not on this machine: these record what
// the agent's services ask of them.

public sealed class RecordingPrinters : IPrinters
{
    /// <summary>
    /// Tests edit Connected; ReceiptPrinters only shows those changes after RefreshPrintersList
    /// copies the list again.
    /// </summary>
    public List<ReceiptPrinter> Connected { get; } = new() { new ReceiptPrinter("EPSON-1", "EPSON TM-T20") };
    public List<LabelPrinter> LabelPrinters { get; private set; } = new() { new LabelPrinter("ZDesigner-1", "ZDesigner GK420d") };
    public List<ReceiptPrinter> ReceiptPrinters { get; private set; } = new();
    public List<(IDevice Printer, string? Content, bool Test)> Printed { get; } = new();

    public RecordingPrinters() => ReceiptPrinters = Connected.ToList();

    public void RefreshPrintersList()
    {
        ReceiptPrinters = Connected.ToList();
        // Replaces the label list with a copy of itself, so the contents stay the same but the
        // list is a new instance.
        LabelPrinters = LabelPrinters.ToList();
    }

    public void Print(IDevice printer, string? printContent = null, bool testPrint = false)
    {
        lock (Printed) Printed.Add((printer, printContent, testPrint));
    }
}

public sealed class RecordingScanner : IFlatbedScanner
{
    public HardwareType Type => HardwareType.FlatbedScanner;
    public string Description => "stand-in";
    public bool IsAvailable => true;
    public string Id { get; set; } = "scanner-1";
    public string Name { get; set; } = "Flatbed";
    public bool IsPrimary { get; set; }
    public string? Error { get; set; }
    public int LastDpi { get; private set; }
    public Action? OnScan { get; set; }

    /// <summary>
    /// filePath is used as a folder, and a file named scan- plus a new GUID is written inside it.
    /// </summary>
    public Result<string, string> ScanToFile(string filePath, ImageExtension extension = ImageExtension.Png, int scanDpi = 200,
        ScannerColorMode colorMode = ScannerColorMode.Color, ScannerFeederType feederType = ScannerFeederType.Adf)
    {
        // The DPI and the OnScan hook are recorded before the Error check, so a failing scan still
        // records its DPI and runs the hook.
        LastDpi = scanDpi;
        OnScan?.Invoke();
        // Setting Error makes the scan fail with that text, and no file is written.
        if (Error is not null) return Result.Failed<string, string>(Error);
        var path = Path.Combine(filePath, $"scan-{Guid.NewGuid():N}.png");
        File.WriteAllBytes(path, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        return Result.Ok<string, string>(path);
    }
}

public sealed class RecordingScannerService : IScannerService
{
    public RecordingScanner Scanner { get; } = new();
    /// <summary>
    /// Each call returns a new list holding the same scanner instance.
    /// </summary>
    public List<IFlatbedScanner> GetFlatbedScanners() => new() { Scanner };
}

public sealed class RecordingSystem : ISystemFunctions, IStaDispatcher, IToastNotificationService, ISystemUpdater, IPopupDialogService, INavigationService
{
    public string MachineId => "machine";
    public string MachineName => "machine";
    public List<string> Opened { get; } = new();
    public List<string> Toasts { get; } = new();
    public List<string> Installed { get; } = new();
    public Version PackageVersion { get; set; } = new(2, 6, 0, 0);

    public void OpenFile(string filePath) => Opened.Add(filePath);
    public void OpenWebsite(Uri website) => Opened.Add(website.ToString());
    public void Dispatch(Action action) => action();
    public void ShowInfo(string title, string content, int displayTime = 5) { lock (Toasts) Toasts.Add("info:" + content); }
    public void ShowError(string title, string content, int displayTime = 5) { lock (Toasts) Toasts.Add("error:" + content); }
    public void ClearAllNotifications() { lock (Toasts) Toasts.Clear(); }
    public void ShowUpdateInformation(int displayTime = 5) { lock (Toasts) Toasts.Add("update"); }

    public Task<Result<bool, string>> Install(string installerPath)
    {
        lock (Installed) Installed.Add(installerPath);
        // Only records the installer path; nothing is run, and the result is always success with
        // true.
        return Task.FromResult(Result.Ok<bool, string>(true));
    }

    public void ShowAlert(string message, Exception? exceptionMessage = null) { }
    /// <summary>
    /// Always true, so any confirmation path in the services goes ahead.
    /// </summary>
    public bool ShowQuestion(string question) => true;
    public bool ShowLanConfiguration() => true;
    public Task ShowWait() => Task.CompletedTask;
    public Task CloseWait() => Task.CompletedTask;
    public void RequestNavigate(string viewName) { }
}

internal static class Wait
{
    /// <summary>
    /// Checks the condition first and then every 100 ms, so a condition that is already true
    /// returns at once; with the default 15 seconds that is about 150 checks before the
    /// TimeoutException.
    /// </summary>
    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition was not met in time.");
            await Task.Delay(100);
        }
    }
}
