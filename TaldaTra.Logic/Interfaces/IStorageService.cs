/*
 * Persistence for the agent's state: selected hardware, LAN label printers, general settings,
 * current store and location, individual devices and the UI lock state. Every call is
 * asynchronous. Only LAN printers and settings can be read back through this interface.
 */
using TaldaTra.Logic.Models;
using TaldaTra.Logic.Models.Devices;
using TaldaTra.Logic.Services;

namespace TaldaTra.Logic.Interfaces;

public interface IStorageService
{
    Task SaveSelectedHardware(SelectedHardwareSetting hardwareSetting);
    Task SaveLanPrinters(List<LanLabelPrinter> printersToAdd);
    Task<List<LanLabelPrinter>> GetLanPrintersAsync();
    Task SaveSettings(Settings settings);
    Task<Settings> GetSettings();
    Task SaveStore(PellenixStore store);
    Task SaveLocation(PellenixLocation location);
    Task SaveFlatbedScanner(IFlatbedScanner scanner);
    Task SaveReceiptPrinter(ReceiptPrinter printer);
    Task SaveLabelPrinter(LabelPrinter printer);
    Task SaveUILockState(bool lockState);
}
