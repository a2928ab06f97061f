/*
 * Hardware facade that keeps lists of scanners, label printers and receipt printers. It tracks one
 * selected scanner, one receipt printer and one label printer per LabelSize, and can persist that
 * selection. Refreshing the device lists is separate from polling. Device polling and job polling
 * each have their own start and stop pair.
 */
using TaldaTra.Logic.Models;
using TaldaTra.Logic.Models.Devices;

namespace TaldaTra.Logic.Interfaces;

public interface IHardwareService
{
    Task<TaldaTra.Shared.Result<string, string>> FlatbedScannerTest(IFlatbedScanner scanner);
    void TestPrintReceipt(ReceiptPrinter printer, string? printContent= null);
    void TestPrintLabel(LabelPrinter printer, string? printContent= null);
    /// <summary>
    /// This overload reaches a label printer by raw IP and port strings, without a device object.
    /// </summary>
    void TestPrintLabel(string ipAddress, string port);
    void SetLanLabelPrinters(List<LanLabelPrinter> printersToAdd);
    void PrintReceipt(ReceiptPrinter printer, string printContent);
    void PrintLabel(LabelPrinter printer, string printContent);

    List<IFlatbedScanner> FlatbedScannerList { get; }
    List<LabelPrinter> PrinterLabelList { get; }
    List<ReceiptPrinter> PrinterReceiptList { get; }
    IFlatbedScanner? SelectedFlatbedScanner { get; }
    LabelPrinter? SelectedPrinterTinyLabel { get; }
    LabelPrinter? SelectedPrinterLargeLabel { get; }
    LabelPrinter? SelectedPrinterNormalLabel { get; }
    ReceiptPrinter? SelectedPrinterReceipt { get; }
    List<IDevice> AllDevicesList { get; }

    /// <summary>
    /// labelSize is null by default and chooses which of the three selected label-printer slots a
    /// label printer fills.
    /// </summary>
    void SaveSelectedHardware(IDevice device, LabelSize? labelSize = null);
    void SaveSelectedHardwareToSettings();

    Task UpdateDevicesLists();
    void StartDevicePolling();
    void StopDevicePolling();
    void SetSelectedFlatbedScanner(IFlatbedScanner scanner);
    void SetSelectedReceiptPrinter(ReceiptPrinter printer);
    void SetSelectedLabelPrinter(LabelPrinter printer);

    void StartJobPolling();
    void StopJobPolling();
}
