/*
 * Tracks the flatbed scanners, label printers and receipt printers the machine exposes, the device
 * chosen in each role, and stores those choices. Device lists are read once at construction and
 * later swapped for fresh ones by a one-second device polling loop, which raises RefreshDevices
 * whenever a list changes. A 1.5-second job polling loop asks the remote client for the next
 * queued action for the current store and location. It then runs the matching scan or print
 * handler against the selected device. Each Start/Stop pair shares an active flag and a generation
 * counter, and the client's ConsecutiveApiErrors count drives the connection error notifications.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Prism.Events;
using TaldaTra.Logic.Enums;
using TaldaTra.Logic.Interfaces;
using TaldaTra.Logic.Models;
using TaldaTra.Logic.Models.Devices;
using TaldaTra.Shared;
using TaldaTra.Shared.EventArgs;
using static System.Web.HttpUtility;
using Constants = TaldaTra.Shared.Constants;


using TaldaTra.Shared.Resources;

namespace TaldaTra.Logic.Services;

public class HardwareService : IHardwareService
{
    private readonly ILogger<HardwareService> _logger;
    private readonly IPrinters _printers;
    private readonly IStorageService _storage;
    private readonly ISystemFunctions _systemFunctions;
    private readonly ILorveTraClient _lorveTraClient;
    private readonly IEventAggregator _eventAggregator;
    private readonly IStaDispatcher _staDispatcher;
    private readonly IToastNotificationService _toastNotificationService;
    private readonly IScannerService _scannerService;
    private readonly JsonSerializerOptions _jsonSerializerOptions;
    private readonly IStoreService _storeService;
    private List<PellenixDevice>? _attachedDevicesInCurrentLocation;
    private List<PellenixHardwareType> _hardwareTypes;
    private List<PellenixDevice>? _pellenixCurrentDevices;
    /// <summary>
    /// Active flags block a second loop from starting, while the generation counters let
    /// StopXxxPolling end a loop that is still sleeping.
    /// </summary>
    private Boolean _isJobPollingActive;
    private Boolean _isDevicePollingActive;
    private int _jobPollingGeneration;
    private int _devicePollingGeneration;

    private readonly Dictionary<HardwareType, string> _externalHardwareTypeName = new()
    {
        { HardwareType.FlatbedScanner, "wia" },
        { HardwareType.PrinterLabel, "ZEBRA" },
        { HardwareType.PrinterReceipt, "RECEIPT" }
    };

    /// <summary>
    /// Guards the compare-and-replace of the three device lists inside UpdateDevicesLists.
    /// </summary>
    private readonly object _lockObject = new();

    public HardwareService(ILogger<HardwareService> logger, ILorveTraClient lorveTraClient,
        ISystemFunctions systemFunctions, IPrinters printers, IStorageService storage, IEventAggregator eventAggregator,
        IStaDispatcher staDispatcher, IToastNotificationService toastNotificationService, IScannerService scannerService, IStoreService storeService)
    {
        _logger = logger;
        _lorveTraClient = lorveTraClient;
        _systemFunctions = systemFunctions;
        _printers = printers;
        _storage = storage;
        _eventAggregator = eventAggregator;
        _staDispatcher = staDispatcher;
        _toastNotificationService = toastNotificationService;
        _scannerService = scannerService;
        _storeService = storeService;
        // These lists are read once here; afterwards they change only when UpdateDevicesLists
        // replaces a whole list.
        FlatbedScannerList = scannerService.GetFlatbedScanners();
        PrinterLabelList = printers.LabelPrinters;
        PrinterReceiptList = printers.ReceiptPrinters;
        // The camelCase policy makes payload JSON keys such as "printContent" bind to model
        // properties such as PrintContent when action payloads are deserialized.
        _jsonSerializerOptions = new JsonSerializerOptions() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    }

    public List<IFlatbedScanner> FlatbedScannerList { get; private set; }
    public List<LabelPrinter> PrinterLabelList { get; private set; }
    public List<ReceiptPrinter> PrinterReceiptList { get; private set; }
    /// <summary>
    /// Each read builds a new combined list, so adding or removing items on the result leaves the
    /// three source lists unchanged.
    /// </summary>
    public List<IDevice> AllDevicesList => GetAllDevices();
    public IFlatbedScanner? SelectedFlatbedScanner { get; private set; }
    public LabelPrinter? SelectedPrinterTinyLabel { get; private set; }
    public LabelPrinter? SelectedPrinterLargeLabel { get; private set; }
    public LabelPrinter? SelectedPrinterNormalLabel { get; private set; }
    public ReceiptPrinter? SelectedPrinterReceipt { get; private set; }

    /// <summary>
    /// With no scanner it returns a failure at once. Otherwise it scans at 200 dpi, in colour, from
    /// the ADF into the temp path and opens the resulting file. Failure messages start with the
    /// resource text followed by a newline.
    /// </summary>
    public async Task<Result<string, string>> FlatbedScannerTest(IFlatbedScanner? scanner)
    {
        _logger.LogInformation("Flatbed scanner test process");

        if (scanner == null)
            return Result.Failed<string, string>(PellenixResource.ScanUnsuccessful + '\n' + "No scanner selected.");

        // Task.Run moves the blocking ScanToFile call off the caller's thread.
        var result = await Task.Run(() =>
            scanner.ScanToFile(Constants.TempPath, ImageExtension.Png, 200, ScannerColorMode.Color, ScannerFeederType.Adf));

        if (result.IsError)
            return Result.Failed<string, string>(PellenixResource.ScanUnsuccessful + '\n' + result.Error);

        _systemFunctions.OpenFile(result.Value);

        return Result.Ok<string, string>("SCAN OK");
    }

    /// <summary>
    /// Passing true marks the job as a test print; a null printer returns without doing anything.
    /// </summary>
    public void TestPrintReceipt(ReceiptPrinter? printer, string printContent = null)
    {
        if (printer == null)
            return;

        _printers.Print(printer, printContent, true);
    }

    /// <summary>
    /// The LanLabelPrinter built here is used for this single test print and is not saved or added
    /// to PrinterLabelList.
    /// </summary>
    public void TestPrintLabel(string ipAddress, string port)
    {
        var printer = new LanLabelPrinter(ipAddress, port);
        _printers.Print(printer, null, true);
    }

    public void TestPrintLabel(LabelPrinter? printer, string printContent = null)
    {
        if (printer == null)
            return;

        _printers.Print(printer, printContent, true);
    }

    /// <summary>
    /// Saves the LAN printers before refreshing. PrinterLabelList itself keeps its old value until
    /// UpdateDevicesLists next finds a difference.
    /// </summary>
    public void SetLanLabelPrinters(List<LanLabelPrinter> printersToAdd)
    {
        _storage.SaveLanPrinters(printersToAdd);
        _printers.RefreshPrintersList();
    }

    /// <summary>
    /// A regular, non-test print; the printer goes to Print as given, without a null check.
    /// </summary>
    public void PrintReceipt(ReceiptPrinter? printer, string printContent)
    {
        _printers.Print(printer, printContent, false);
    }

    public void PrintLabel(LabelPrinter? printer, string printContent)
    {
        _printers.Print(printer, printContent, false);
    }

    /// <summary>
    /// Contains uses equality against the current list, so a scanner from an older list, or null,
    /// leaves the selection as it was and logs a warning.
    /// </summary>
    public void SetSelectedFlatbedScanner(IFlatbedScanner? scanner)
    {
        if (FlatbedScannerList.Contains(scanner))
            SelectedFlatbedScanner = scanner;
        else
            _logger.LogWarning("The provided scanner is not in the FlatbedScannerList.");
    }

    public void SetSelectedReceiptPrinter(ReceiptPrinter? printer)
    {
        if (PrinterReceiptList.Contains(printer))
            SelectedPrinterReceipt = printer;
        else
            _logger.LogWarning("The provided printer is not in the PrinterReceiptList.");
    }

    /// <summary>
    /// Only the normal-label role is set here, and a printer missing from the list is ignored
    /// without a log entry.
    /// </summary>
    public void SetSelectedLabelPrinter(LabelPrinter? printer)
    {
        if (PrinterLabelList.Contains(printer))
            SelectedPrinterNormalLabel = printer;
    }

    /// <summary>
    /// Writes every current Selected* property through SaveSelectedHardwareToSettings; device is
    /// read only for the log line.
    /// </summary>
    public void SaveSelectedHardware(IDevice? device, LabelSize? labelSize)
    {
        _logger.LogInformation("Saving selected hardware: " + device?.Name);

        SaveSelectedHardwareToSettings();
    }


    public async Task CheckNextActionDevice()
    {
        var store = _storeService.GetCurrentStore();
        var location = _storeService.GetCurrentLocation();
        // With no location it returns before calling the API, so ConsecutiveApiErrors stays
        // unchanged.
        if (location == null) return;

        var apiResponse = await _lorveTraClient.GetNextActionFromTheDeviceQueue(store, location);
        if (apiResponse.IsError)
        {
            _lorveTraClient.ConsecutiveApiErrors++;
            return;
        }

        // Any successful response resets the error count, even when the queue turns out to be
        // empty.
        _lorveTraClient.ConsecutiveApiErrors = 0;

        var nextAction = apiResponse.Value;
        // The payload's ToString() is treated as raw JSON, and a blank payload counts the same as
        // having no action.
        if (nextAction.ActionType == null || string.IsNullOrWhiteSpace(nextAction.Payload?.ToString())) return;
        // The handler map is rebuilt on every call so that each closure captures this payload.
        var actions = GetActionsByType(nextAction.Payload.ToString());

        _logger.LogInformation("Action " + nextAction.ActionType);
        if (!actions.TryGetValue(nextAction.ActionType, out var action))
        {
            _logger.LogWarning("Unknown action " + nextAction.ActionType);
            return;
        }

        // PAGE_SCAN runs synchronously through the scan itself and returns at its upload await, so
        // this method can finish before the upload does.
        action();
    }


    private List<IDevice> GetAllDevices()
    {
        var allDevices = new List<IDevice>();
        // Order is label printers, then receipt printers, then scanners.
        allDevices.AddRange(PrinterLabelList);
        allDevices.AddRange(PrinterReceiptList);
        allDevices.AddRange(FlatbedScannerList);

        return allDevices;
    }

    public void SaveSelectedHardwareToSettings()
    {
        // Any role with no selection is saved with a null Id.
        var settings = new SelectedHardwareSetting
        {
            ReceiptPrinterId = SelectedPrinterReceipt?.Id,
            FlatbedScannerId = SelectedFlatbedScanner?.Id,
            TinyLabelPrinterId = SelectedPrinterTinyLabel?.Id,
            NormalLabelPrinterId = SelectedPrinterNormalLabel?.Id,
            LargeLabelPrinterId = SelectedPrinterLargeLabel?.Id
        };

        _logger.LogInformation($"Save hardware to settings: {settings}");
        _storage.SaveSelectedHardware(settings);
    }

    public async Task UpdateDevicesLists()
    {
        // Fresh lists are collected outside the lock, so the slow enumeration does not hold it.
        var selectedFlatbedScanners = _scannerService.GetFlatbedScanners();
        _printers.RefreshPrintersList();
        var selectedLabelPrinters = _printers.LabelPrinters;
        var selectedReceiptPrinters = _printers.ReceiptPrinters;

        lock (_lockObject)
        {
            var flatbedEqual = IsEqualIDeviceLists(FlatbedScannerList, selectedFlatbedScanners);
            var labelEqual = IsEqualIDeviceLists(PrinterLabelList, selectedLabelPrinters);
            var receiptEqual = IsEqualIDeviceLists(PrinterReceiptList, selectedReceiptPrinters);

            if (!flatbedEqual)
            {
                FlatbedScannerList = selectedFlatbedScanners;
            }

            if (!labelEqual)
            {
                PrinterLabelList = selectedLabelPrinters;
            }

            if (!receiptEqual)
            {
                PrinterReceiptList = selectedReceiptPrinters;
            }

            // One RefreshDevices event is sent for any number of changes. For example, if the
            // scanner count drops from 1 to 0 and the printers match, only FlatbedScannerList is
            // replaced and a single event is published.
            if (!flatbedEqual || !labelEqual || !receiptEqual) _eventAggregator.GetEvent<RefreshDevices>().Publish();
        }
    }


    private Dictionary<string, Action> GetActionsByType(string payloadContent)
    {
        // Keys must match ActionType exactly, and the match is case-sensitive because the
        // dictionary uses the default string comparer.
        var actions = new Dictionary<string, Action>
        {
            { "PAGE_SCAN", () => { PageScanAction(payloadContent); } },
            { "PRINT_RECEIPT", () => { PrintReceiptAction(payloadContent); } },
            {
                "PRINT_ZEBRA", () =>
                {
                    PrintLabelAction(payloadContent);
                }
            }
        };
        return actions;
    }

    /// <summary>
    /// A missing scanner produces a warning toast and stops before ScanStarted is published. Once
    /// the scan starts, ScanStopped is published on the scan-error path and also after every upload
    /// attempt, whether it succeeds, fails or throws.
    /// </summary>
    private async void PageScanAction(string payloadContent)
    {
        var pageScanAction = JsonSerializer.Deserialize<PellenixPageScanPayload>(payloadContent, _jsonSerializerOptions);

        if (SelectedFlatbedScanner == null)
        {
            _logger.LogWarning("Primary scanner not found");
            _toastNotificationService.ShowError("Scan document unsuccessful", "No scanner selected.", 5);
            return;
        }

        _logger.LogInformation("Scanning on " + SelectedFlatbedScanner.Name);

        // Inicio scan
        _eventAggregator.GetEvent<ScanStarted>().Publish();

        var result = SelectedFlatbedScanner.ScanToFile(
            Constants.TempPath,
            ImageExtension.Png,
            pageScanAction.RequestedDpi ?? 200,
            ScannerColorMode.Color,
            ScannerFeederType.Adf
        );

        if (result.IsError)
        {
            _eventAggregator.GetEvent<ScanStopped>().Publish();
            _toastNotificationService.ShowError("Scan document unsuccessful", result.Error, 5);
            return;
        }

        try
        {
            var store = _storeService.GetCurrentStore();
            var location = _storeService.GetCurrentLocation();

            _eventAggregator.GetEvent<StatusChanged>().Publish(("Uploading Image", true));
            // The image is always uploaded as page "1", with name, type and text taken from the
            // payload.
            var uploadResult = await _lorveTraClient.UploadImage(
                store,
                location,
                result.Value,
                "1",
                pageScanAction.DetailName,
                pageScanAction.Type,
                pageScanAction.TypeID,
                pageScanAction.DetailText
            );

            if (uploadResult.IsError)
            {
                _logger.LogError(uploadResult.Error);
                _toastNotificationService.ShowError("Scan document unsuccessful", uploadResult.Error, 5);
            }
            else
            {
                _logger.LogInformation(uploadResult.ToString());
                _logger.LogInformation("Upload complete.");
                _toastNotificationService.ShowInfo("Scan Result", "Document was uploaded successfully", 5);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.Message);
        }

        // Fin scan
        _eventAggregator.GetEvent<ScanStopped>().Publish();
    }


    private void PrintReceiptAction(string payloadContent)
    {
        var printAction = JsonSerializer.Deserialize<PellenixPrintPayload>(payloadContent, _jsonSerializerOptions);

        if (SelectedPrinterReceipt == null)
        {
            _logger.LogWarning("Primary printer not found");
            return;
        }

        _logger.LogInformation("Printing on " + SelectedPrinterReceipt.Name);
        // The receipt print runs through the STA dispatcher. SelectedPrinterReceipt is read again
        // when the lambda runs, so a selection change in between decides which printer is used.
        _staDispatcher.Dispatch(() =>
        {
            // UrlDecode turns percent escapes and '+' into plain characters, e.g. "a+b%21" becomes
            // "a b!".
            PrintReceipt(SelectedPrinterReceipt, UrlDecode(printAction.PrintContent));
        });
    }

    /// <summary>
    /// Unlike receipts, label prints run on the calling thread and always use the normal-label
    /// printer.
    /// </summary>
    private void PrintLabelAction(string payloadContent)
    {
        var printAction = JsonSerializer.Deserialize<PellenixPrintPayload>(payloadContent, _jsonSerializerOptions);

        var printer = SelectedPrinterNormalLabel;
        if (printer == null)
        {
            _logger.LogWarning("Primary printer not found");
            return;
        }

        _logger.LogInformation("Printing on " + printer.Name);
        PrintLabel(printer, UrlDecode(printAction.PrintContent));
    }

    public void StopJobPolling()
    {
        // A new generation ends the running loop even if polling starts again before it wakes.
        _isJobPollingActive = false;
        _jobPollingGeneration++;
    }

    /// <summary>
    /// Example: Start captures generation 0, and Stop sets the flag to false and the generation to
    /// 1. A second Start then passes the flag check and captures 1. The first loop wakes, sees 0 ≠
    /// 1 and exits, even though the flag is true again.
    /// </summary>
    public async void StartJobPolling()
    {
        if (_isJobPollingActive)
            return;

        _isJobPollingActive = true;
        var generation = _jobPollingGeneration;
        await Task.Run(async () =>
        {
            while (_isJobPollingActive && generation == _jobPollingGeneration)
            {
                // The delay comes before the check, so the first poll happens about 1.5 seconds
                // after start.
                await Task.Delay(TimeSpan.FromSeconds(1.5));
                await CheckNextActionDevice();

                // Because the case matches exactly 20, a run of failures shows the toast and error
                // once, as the count passes 20. While the API is healthy, the cleared error event
                // is published on every poll. Counts from 1 to 19 and above 20 publish nothing.
                switch (_lorveTraClient.ConsecutiveApiErrors)
                {
                    case 20:
                        _toastNotificationService.ShowError(PellenixResource.NoLorveTraConnecion,
                            PellenixResource.ConnectionToLorveTraUnavailable, 5);

                        _eventAggregator.GetEvent<ErrorEvent>()
                            .Publish(new ErrorEventViewData(true, PellenixResource.NoLorveTraConnecion));
                        break;
                    case 0:
                        _eventAggregator.GetEvent<ErrorEvent>().Publish(new ErrorEventViewData(false, ""));
                        break;
                }
            }
        });
    }

    public void StopDevicePolling()
    {
        _isDevicePollingActive = false;
        _devicePollingGeneration++;
    }

    /// <summary>
    /// Same start/stop scheme as job polling, using its own flag and generation and a one-second
    /// interval.
    /// </summary>
    public async void StartDevicePolling()
    {
        if (_isDevicePollingActive)
            return;

        _isDevicePollingActive = true;
        var generation = _devicePollingGeneration;
        await Task.Run(async () =>
        {
            while (_isDevicePollingActive && generation == _devicePollingGeneration)
            {
                await Task.Delay(TimeSpan.FromSeconds(1));
                await UpdateDevicesLists();
            }
        });
    }

    /// <summary>
    /// Compares two lists as multisets keyed by the concatenation of Id, Name and Type, so order
    /// does not matter. A null on either side returns false, which makes UpdateDevicesLists replace
    /// the list. Items that are not IDevice are skipped by OfType.
    /// </summary>
    private static bool IsEqualIDeviceLists<T>(ICollection<T>? firstCollection, ICollection<T>? secondCollection)
    {
        if (firstCollection == null || secondCollection == null || firstCollection.Count != secondCollection.Count)
            return false;

        var firstCollectionList = firstCollection.ToList();
        var secondCollectionList = secondCollection.ToList();

        var controlDictionary = new Dictionary<string, int>();
        foreach (var firstItem in firstCollectionList.OfType<IDevice>())
        {
            var key = $"{firstItem.Id}{firstItem.Name}{firstItem.Type}";
            if (controlDictionary.TryGetValue(key, out var value))
                controlDictionary[key] = value + 1;
            else
                controlDictionary.Add(key, 1);
        }

        foreach (var secondItem in secondCollectionList.OfType<IDevice>())
        {
            var key = $"{secondItem.Id}{secondItem.Name}{secondItem.Type}";
            // Example: [A,A,B] against [A,B,B] gives counts A=2, B=1. The second list takes A to 1
            // and B to 0, then finds the next B at 0 and returns false.
            if (!controlDictionary.TryGetValue(key, out var value) || value == 0) return false;
            controlDictionary[key] = value - 1;
        }

        // Counts left above zero, for example from items in the second list that OfType skipped,
        // make the result false.
        return controlDictionary.Values.All(v => v == 0);
    }
}
