/*
 * Label and receipt printer lists that are refreshed on demand, plus a single Print entry point
 * for any device.
 */
using TaldaTra.Logic.Models.Devices;

namespace TaldaTra.Logic.Interfaces;

public interface IPrinters
{
    List<LabelPrinter> LabelPrinters { get; }
    List<ReceiptPrinter> ReceiptPrinters { get; }
    void RefreshPrintersList();
    void Print(IDevice printer, string? printContent = null, bool testPrint = false);
}
