/*
 * Finds Windows printers through WMI and sorts them into receipt and label printers by keywords in
 * their device IDs. Label printers saved in storage and reached over the network are then
 * appended. Print routes each job by printer type: receipt printers get HTML through
 * PrintHtmlHelper, local label printers get raw strings through RawPrinterHelper, and network
 * label printers get a fixed ZPL test label over TCP through the Zebra SDK. Each discovery run
 * assigns both public lists new list instances.
 */
using TaldaTra.Logic.Interfaces;
using System.Management;
using Microsoft.Extensions.Logging;
using System;
using System.Text;
using TaldaTra.Logic.Models.Devices;
using TaldaTra.Hardware.Windows.Helpers;

namespace TaldaTra.Hardware.Windows
{
    public class Printers : IPrinters
    {
        /// <summary>
        /// Minimal ZPL label. ^XA and ^XZ open and close the format, ^CF sets the default font, and
        /// ^FO, ^FD and ^FS place one text field.
        /// </summary>
        const string TestLabel = "^XA" +
                      "^CF0,40" +
                      "^FO20,20^FDTest Print^FS" +
                      "^XZ";

        private readonly ILogger _logger;
        private readonly IStorageService _storage;
        private readonly PrintHtmlHelper _printHtmlHelper;

        public List<LabelPrinter> LabelPrinters { get; private set; } = new();
        public List<ReceiptPrinter> ReceiptPrinters { get; private set; } = new();

        public Printers(
            ILogger<Printers> logger,
            IStorageService storage,
            PrintHtmlHelper printHtmlHelper)
        {
            _logger = logger;
            _storage = storage;
            _printHtmlHelper = printHtmlHelper;
            // Discovery is started but not awaited. Everything before the storage call runs
            // synchronously, so WMI-found printers are already in the lists when the constructor
            // returns; stored network printers are appended later.
            _ = InitAvailablePrintersAsync();
        }

        public void Print(
            IDevice printer,
            string? printContent = null,
            bool testPrint = false)
        {
            // Cases are tested in order, so a LanLabelPrinter is matched before the broader
            // LabelPrinter case, and for it only test prints produce output. Any other device type
            // is ignored.
            switch (printer)
            {
                case LanLabelPrinter lp:
                    if (testPrint)
                    {
                        ZplLanTestPrint(lp);
                    }

                    break;
                case LabelPrinter lp:
                    if (testPrint)
                    {
                        ZplTestPrint(lp, printContent);
                    }
                    else
                    {
                        ZplPrint(lp, printContent);

                    }

                    break;
                case ReceiptPrinter rp:
                    if (testPrint)
                    {
                        ReceiptTestPrint(rp, printContent);
                    }
                    else
                    {
                        ReceiptPrint(rp, printContent);
                    }

                    break;
            }
        }

        /// <summary>
        /// Reruns discovery without waiting for it, as the constructor does.
        /// </summary>
        public void RefreshPrintersList() => InitAvailablePrintersAsync();

        private async Task InitAvailablePrintersAsync()
        {
            using ManagementObjectSearcher searcher =
                new ManagementObjectSearcher("SELECT * from Win32_Printer");
            using var printersFound = searcher.Get();

            List<ReceiptPrinter> allPrinters = new List<ReceiptPrinter>();

            // Every WMI printer is first wrapped as a ReceiptPrinter just to carry its id and
            // name. The two filters below decide which list it ends up in.
            foreach (var printer in printersFound)
            {
                var id = printer.GetPropertyValue("DeviceID") as string;
                var name = printer.GetPropertyValue("Name") as string;

                var item = new ReceiptPrinter(id ?? string.Empty, name ?? string.Empty);

                allPrinters.Add(item);
            }

            // Matching uses the device ID, not the name. A printer matching neither key list
            // appears in neither list, and one matching both appears in both.
            ReceiptPrinters = allPrinters.Where(IsReceiptPrinter)
                .OrderBy(x => x.Name).ToList();

            LabelPrinters = allPrinters
                .Where(IsLabelPrinter)
                .Select(x => new LabelPrinter(x.Id, x.Name))
                .OrderBy(x => x.Name)
                .ToList();

            // Stored network printers are appended after sorting, so they follow the local ones in
            // storage order.
            var lanPrinters = await _storage.GetLanPrintersAsync();
            LabelPrinters.AddRange(lanPrinters);
        }

        private bool IsLabelPrinter(ReceiptPrinter printer)
        {
            var labelKeys = new List<string>
            {
                "zebra",
                "ZPL",
                "EPL",
                "GK420",
                "zdesigner",
            };

            // Case-insensitive substring test, so an ID containing "ZDesigner" or "zebra" anywhere
            // matches.
            return labelKeys.Any(key => printer.Id.Contains(key, StringComparison.InvariantCultureIgnoreCase));
        }

        private bool IsReceiptPrinter(ReceiptPrinter printer)
        {
            var receiptKeys = new List<string>
            {
                "STAR",
                "EPSON",
                "RECEIPT",
            };

            return receiptKeys.Any(key => printer.Id.Contains(key, StringComparison.InvariantCultureIgnoreCase));

        }

        /// <summary>
        /// Because the method is async void, the caller of Print gets no task, and failures show
        /// only in the warning logged here.
        /// </summary>
        private async void ReceiptPrint(ReceiptPrinter rp, string? printContent)
        {
            _logger.LogInformation($"Print for {rp.Name} ({rp.Id}) receipt printer.");

            try
            {
                await _printHtmlHelper.Print(rp.Name, printContent);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Printing receipt print failed");
            }
        }

        private async void ReceiptTestPrint(ReceiptPrinter rp, string? printContent)
        {
            _logger.LogInformation($"Test print for {rp.Name} ({rp.Id}) receipt printer.");

            // An empty or whitespace body is replaced by a small HTML page showing a fixed title
            // and the printer name, so a test always has content.
            if (string.IsNullOrWhiteSpace(printContent))
            {
                printContent = $"<html><body topmargin=\"20\" bottommargin=\"40\"><center>{"Pellenix Hardware Agent"}<br>{rp.Name}<br><br><br><br><hr></center></body></html>";
            }
            try
            {
                await _printHtmlHelper.Print(rp.Name, printContent);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Printing receipt test print failed");
            }
        }

        private void ZplPrint(LabelPrinter lp, string? printContent)
        {
            // Empty or whitespace content is dropped before anything is logged.
            if (string.IsNullOrWhiteSpace(printContent))
            {
                return;
            }

            _logger.LogInformation($"Print for {lp.Name} ({lp.Id}) label printer.");
            // The job is addressed by the printer name that WMI reported.
            RawPrinterHelper.SendStringToPrinter(lp.Name, printContent);
        }

        private void ZplTestPrint(LabelPrinter lp, string? printContent)
        {
            _logger.LogInformation($"Test print for {lp.Name} ({lp.Id}) label printer.");
            // Only null falls back to the test label. An empty string is sent as is, unlike in
            // ZplPrint.
            if (printContent == null)
            {
                printContent = TestLabel;
            }

            RawPrinterHelper.SendStringToPrinter(lp.Name, printContent);
        }

        private void ZplLanTestPrint(LanLabelPrinter llp)
        {
            // Address and port come from the stored printer entry.
            Zebra.Sdk.Comm.TcpConnection connection = new Zebra.Sdk.Comm.TcpConnection(llp.IpAddress, llp.Port);

            try
            {
                connection.Open();
                var printerInstance = Zebra.Sdk.Printer.ZebraPrinterFactory.GetInstance(connection);

                // The status result is discarded. Any exception from opening or from this call is
                // thrown after the connection is closed and reaches the caller of Print.
                printerInstance.GetCurrentStatus();

                connection.Write(Encoding.UTF8.GetBytes(TestLabel));

            }
            finally
            {
                // Closing in finally releases the TCP connection whether or not the write
                // succeeded.
                connection.Close();
            }
        }
    }
}
