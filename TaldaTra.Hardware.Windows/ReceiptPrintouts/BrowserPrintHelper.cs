/*
 * Prints HTML receipts through a Windows Forms browser control that runs on its own STA thread,
 * and can send a raw drawer-opening string to the same printer. PrintPageString and PrintPageURL
 * start the browser thread and return at once. PrintDocument then runs on that thread once the
 * page has loaded: it sets the paper size, makes the target the default printer, blanks the
 * page-setup values in the registry, prints, and restores the previous default. TempFileName is
 * shared by the calling thread and the browser thread.
 */
using System;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices.ComTypes;
using System.Security;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Threading;
using TaldaTra.Hardware.Windows.Helpers;
using System.Management;

namespace TaldaTra.Hardware.Windows.ReceiptPrintouts
{
    public class BrowserPrintHelper
    {
        /// <summary>
        /// These are value names under the current user's Internet Explorer PageSetup key, which
        /// the browser control reads when printing; PrintDocument writes them before every print.
        /// </summary>
        const string RegHeader = "header";
        const string RegFooter = "footer";
        const string RegMarginLeft = "margin_left";
        const string RegMarginRight = "margin_right";
        const string RegMarginTop = "margin_top";
        /// <summary>
        /// Paper size code written into the printer's DEVMODE before printing; 0, which the
        /// one-argument constructor sets, leaves the printer's paper size unchanged.
        /// </summary>
        private readonly short PaperSize;
        private readonly string TargetPrinterName;
        private string TempFileName;

        public BrowserPrintHelper(string printerName, short paperSize)
        {
            TargetPrinterName = printerName;
            PaperSize = paperSize;
            TempFileName = null;
        }

        public BrowserPrintHelper(string printerName)
        {
            TargetPrinterName = printerName;
            PaperSize = 0;
            TempFileName = null;
        }

        public void PrintPageString(string page, string printerName)
        {
            PrintPageString(page, printerName, false);
        }

        public void PrintPageString(string page, string printerName, bool popDrawer, string popCode = "")
        {
            TempFileName = Path.GetTempFileName();
            File.Delete(TempFileName);
            File.WriteAllText(TempFileName, page);

            PrintPageURL("file://" + TempFileName, popDrawer, popCode);
        }

        public void PrintPageURL(string url)
        {
            TempFileName = null;
            PrintPageURL(url, false);
        }

        void RunBrowserThread(Uri url)
        {
            // The browser control needs an STA thread, and Application.Run keeps a message loop
            // running on it so that navigation finishes and DocumentCompleted is raised there.
            var browserThread = new Thread(() =>
            {
                var webBrowser = new WebBrowser();
                webBrowser.DocumentCompleted += PrintDocument;
                webBrowser.Url = url;
                System.Windows.Forms.Application.Run();
            });
            browserThread.SetApartmentState(ApartmentState.STA);
            browserThread.Start();
        }

        /// <param name="url">URL of object to print</param>
        public void PrintPageURL(string url, bool popDrawer, string popCode = "")
        {
            RunBrowserThread(new Uri(url));
            // The drawer code is sent to the printer as a raw string only when popDrawer is true
            // and popCode is non-empty.
            if (!string.IsNullOrEmpty(popCode)&popDrawer)
            {
                RawPrinterHelper.SendStringToPrinter(TargetPrinterName, popCode);
            }
        }

        /// <summary>
        /// Actually print the document. Called once the browser has loaded the content.
        /// </summary>
        private void PrintDocument(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // Reads the target printer's DEVMODE, replaces only its paper size, and writes it back
            // before printing.
            if (PaperSize != 0)
            {
                PrinterSettings settings = new PrinterSettings();
                PrinterSettings.DEVMODE devmode = settings.GetPrinterSettings(TargetPrinterName);
                devmode.dmPaperSize = PaperSize;
                settings.ChangePrinterSetting(TargetPrinterName, devmode);
            }

            //temporarily set required printer as default 
            string defaultPrinter = GetDefaultPrinterName(); //save default printer to restore it later
            // WebBrowser.Print prints to the system default printer, so the target is made the
            // default first; the old name is kept for the restore below.
            SetDefaultPrinter(TargetPrinterName);

            // Set page setup
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\PageSetup", RegHeader, "");
            // An empty header and footer and zero left, right and top margins keep page titles,
            // addresses and page numbers off the narrow receipt.
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\PageSetup", RegFooter, "");
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\PageSetup", RegMarginLeft, 0, RegistryValueKind.DWord);
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\PageSetup", RegMarginRight, 0, RegistryValueKind.DWord);
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Internet Explorer\\PageSetup", RegMarginTop, 0, RegistryValueKind.DWord);

            var control = sender as WebBrowser;
            try
            {
                control?.Print();

                //restore default printer
                if (GetDefaultPrinterName() != defaultPrinter) //only if we actually have work to do
                    SetDefaultPrinter(defaultPrinter);

                // The HTML file is deleted only while TempFileName still holds a path, and the
                // field is then cleared so that a later DocumentCompleted does not try to delete
                // the same file again.
                if (TempFileName != null)
                {
                    File.Delete(TempFileName);
                    TempFileName = null;
                }
            }
            finally
            {
                //release temporary browser
                control?.Dispose();
                // Ends the message loop that RunBrowserThread started, so the thread finishes.
                System.Windows.Forms.Application.ExitThread();
            }
        }

        /// <returns>Name of the current default printer</returns>
        public static String GetDefaultPrinterName()
        {
            // Queries WMI Win32_Printer and returns the name of the first printer whose Default
            // flag is true; a missing or non-boolean flag counts as false, and null comes back
            // when no printer is the default.
            using ManagementObjectSearcher searcher = new ManagementObjectSearcher(new ObjectQuery("SELECT * FROM Win32_Printer"));
            using ManagementObjectCollection printers = searcher.Get();
            foreach (ManagementObject prn in printers)
            {
                if (prn["Default"] as bool? ?? false)
                    return prn["Name"] as string;
            }
            return null;
        }

        /// <summary>
        /// Configures printer on machine as default
        /// </summary>
        /// <param name="defaultPrinter">Network path of printer</param>
        /// <returns>Whether printer was set as default</returns>
        public static bool SetDefaultPrinter(string defaultPrinter)
        {
            using (ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_Printer"))
            {
                using (ManagementObjectCollection objectCollection = objectSearcher.Get())
                {
                    foreach (ManagementObject mo in objectCollection)
                    {
                        // Names are compared case-insensitively, so "Receipt" matches "RECEIPT".
                        // The first match is made the default through the WMI SetDefaultPrinter
                        // method and the result is true; with no match, including a null name, the
                        // result is false.
                        if (string.Compare(mo["Name"].ToString(), defaultPrinter, true) == 0)
                        {
                            mo.InvokeMethod("SetDefaultPrinter", null);
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
