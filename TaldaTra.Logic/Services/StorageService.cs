/*
 * Persists the app's settings as an indented JSON file in the application data folder, with
 * one-field savers built on top. Every saver reads the whole Settings through GetSettings, changes
 * its fields and writes the whole object back through SaveSettings. A one-permit semaphore keeps
 * each file read and each file write apart within this instance. GetSettings first creates the
 * file with default settings when it is missing. Read and write failures are logged rather than
 * thrown, and a failed read comes back as null.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TaldaTra.Logic.Interfaces;
using TaldaTra.Logic.Models;
using TaldaTra.Logic.Models.Devices;
using TaldaTra.Shared;

namespace TaldaTra.Logic.Services;

public class StorageService : IStorageService
{
    /// <summary>
    /// Not static, so only calls on the same instance wait for each other; it guards each read or
    /// write alone, not a whole read-change-write sequence.
    /// </summary>
    private readonly SemaphoreSlim _semaphoreSlim = new(1, 1);
    private readonly ILogger<StorageService> _logger;

    public StorageService(
        ILogger<StorageService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Rebuilt on every use from Constants, so it follows whatever data path that resolves to at
    /// the time.
    /// </summary>
    private string PathToSettingsFile =>
        Path.Combine(
            Constants.PellenixApplicationDataPath,
            "settings.json");

    /// <summary>
    /// Creates the settings folder when it is missing; a path with no folder part leaves nothing to
    /// create.
    /// </summary>
    private void EnsureSettingsFolderExists()
    {
        var folderPath = Path.GetDirectoryName(PathToSettingsFile);
        if (folderPath == null || Directory.Exists(folderPath))
            return;

        Directory.CreateDirectory(folderPath);
    }

    /// <summary>
    /// Stores only the store's Id, and a null store stores null; a failed read leaves the file
    /// untouched. The single-field savers below follow the same steps.
    /// </summary>
    public async Task SaveStore(PellenixStore store)
    {
        var settings = await GetSettings();
        if (settings is null)
            return;

        settings.Store = store?.Id;
        await SaveSettings(settings);
    }

    public async Task SaveLocation(PellenixLocation location)
    {
        var settings = await GetSettings();
        if (settings is null)
            return;

        settings.Location = location?.Id;
        await SaveSettings(settings);
    }

    public async Task SaveFlatbedScanner(IFlatbedScanner scanner)
    {
        var settings = await GetSettings();
        if (settings is null)
            return;

        settings.FlatbedScanner = scanner?.Id;
        await SaveSettings(settings);
    }

    public async Task SaveReceiptPrinter(ReceiptPrinter printer)
    {
        var settings = await GetSettings();
        if (settings is null)
            return;

        settings.ReceiptPrinter = printer?.Id;
        await SaveSettings(settings);
    }

    public async Task SaveLabelPrinter(LabelPrinter printer)
    {
        var settings = await GetSettings();
        if (settings is null)
            return;

        settings.LabelPrinter = printer?.Id;
        await SaveSettings(settings);
    }

    public async Task SaveUILockState(bool lockState)
    {
        var settings = await GetSettings();
        if (settings is null)
            return;

        settings.UILock = lockState;
        await SaveSettings(settings);
    }

    public async Task SaveSettings(Settings settings)
    {
        // Runs before the write so that a first save, on a machine with no folder yet, has
        // somewhere to write.
        EnsureSettingsFolderExists();

        var options = new JsonSerializerOptions
        {
            WriteIndented = true
        };
        // Serialization happens outside the try, so an exception here reaches the caller instead
        // of being logged.
        var serializedSettings = JsonSerializer.Serialize(settings, options);

        try
        {
            await _semaphoreSlim.WaitAsync();
            await File.WriteAllTextAsync(PathToSettingsFile, serializedSettings);
        }
        catch (Exception e)
        {
            _logger.LogError("Failed to write settings. " + e.Message);
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }

    public async Task<Settings> GetSettings()
    {
        // The file is created before the semaphore is taken because SaveSettings takes it itself;
        // the semaphore has one permit and is not reentrant, so holding it here would make that
        // call wait forever.
        if (!File.Exists(PathToSettingsFile))
            await SaveSettings(new Settings());

        try
        {
            await _semaphoreSlim.WaitAsync();
            var serializedSettings = await File.ReadAllTextAsync(PathToSettingsFile);
            // A file holding the JSON literal null deserializes to null, which callers treat like
            // a failed read.
            return JsonSerializer.Deserialize<Settings>(serializedSettings);
        }
        catch (Exception e)
        {
            _logger.LogError("Failed to read settings. " + e.Message);
            // Null tells callers the read failed; the single-field savers then skip the write.
            return null;
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }

    public async Task SaveSelectedHardware(SelectedHardwareSetting selectedHardware)
    {
        // Unlike the single-field savers, a failed read here falls back to fresh defaults and the
        // write still happens. Only the large label printer id is stored, in LabelPrinter; the
        // tiny and normal ids are not saved here.
        Settings settings = await GetSettings() ?? new Settings();
        settings.FlatbedScanner = selectedHardware.FlatbedScannerId;
        settings.ReceiptPrinter = selectedHardware.ReceiptPrinterId;
        settings.LabelPrinter = selectedHardware.LargeLabelPrinterId;
        await SaveSettings(settings);
    }

    public async Task SaveLanPrinters(List<LanLabelPrinter> printersToAdd)
    {
        Settings settings = await GetSettings() ?? new Settings();
        // The whole LAN section is replaced, so any slot with no printer in the list is stored as
        // null.
        settings.LanPrintersSettings = new LanPrintersSettings
        {
            TinyLabel = MapLanPrinterToSetting(printersToAdd, LabelSize.Tiny),
            SmallLabel = MapLanPrinterToSetting(printersToAdd, LabelSize.Large),
            NormalLabel = MapLanPrinterToSetting(printersToAdd, LabelSize.Normal)
        };
        await SaveSettings(settings);
    }

    public async Task<List<LanLabelPrinter>> GetLanPrintersAsync()
    {
        var settings = await GetSettings();
        if (settings?.LanPrintersSettings is null)
            return new();

        // Slots are read in tiny, small, normal order and empty ones are skipped, so the list
        // holds only the configured printers.
        var printerIpSettings = new List<LanLabelPrinter>();

        if(settings.LanPrintersSettings.TinyLabel != null)
            printerIpSettings.Add(new LanLabelPrinter(settings.LanPrintersSettings.TinyLabel.IpAddress, settings.LanPrintersSettings.TinyLabel.Port));

        if (settings.LanPrintersSettings.SmallLabel != null)
            printerIpSettings.Add(new LanLabelPrinter(settings.LanPrintersSettings.SmallLabel.IpAddress, settings.LanPrintersSettings.SmallLabel.Port));

        if (settings.LanPrintersSettings.NormalLabel != null)
            printerIpSettings.Add(new LanLabelPrinter(settings.LanPrintersSettings.NormalLabel.IpAddress, settings.LanPrintersSettings.NormalLabel.Port));

        return printerIpSettings;
    }

    private LanLabelPrinterSetting MapLanPrinterToSetting(List<LanLabelPrinter> printersToAdd, LabelSize labelSize)
    {
        // The list position equal to the size's enum value picks the printer, and a list shorter
        // than that gives null; the port is stored as text.
        var printer = printersToAdd.ElementAtOrDefault((int)labelSize);
        if (printer == null)
            return null;

        return new LanLabelPrinterSetting()
        {
            IpAddress = printer.IpAddress,
            Port = printer.Port.ToString()
        };
    }
}
