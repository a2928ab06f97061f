/*
 * Prints an HTML receipt by rendering it to PDF in an invisible WPF window that hosts WebView2,
 * then handing the PDF to an external PDF printing program. Print drives the whole path: it waits
 * for the WebView2 core, loads the HTML after repairing base64 image data, and exports a PDF sized
 * to the printer's default page. It then runs the external program and finally removes receipt
 * PDFs from the temp folder. Failures are logged, and a missing program or a timeout is also shown
 * as an error toast.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Logging;
using TaldaTra.Hardware.Windows.Extensions;
using TaldaTra.Logic.Interfaces;
using TaldaTra.Shared;
using TaldaTra.Hardware.Windows.Helpers;
using TaldaTra.Hardware.Windows.ReceiptPrintouts;

namespace TaldaTra.Hardware.Windows.Helpers
{
    public partial class PrintHtmlHelper : Window, IPrintHtmlHelper
    {
        private readonly ILogger<PrintHtmlHelper> _logger;
        private readonly IToastNotificationService _toastNotificationService;

        public PrintHtmlHelper(
            ILogger<PrintHtmlHelper> logger,
            IToastNotificationService toastNotificationService)
        {
            _logger = logger;
            _toastNotificationService = toastNotificationService;
            InitializeComponent();

            var mainWindow = Application.Current.MainWindow;
            if (mainWindow != null)
            {
                // Closing the main window also closes this hidden window, so it does not outlive
                // the visible UI.
                mainWindow.Closing += (_, _) =>
                {
                    this.Close();
                };
            }

            InitializeWindow();
        }

        private void InitializeWindow()
        {
            // Squaring the screen size puts the window far outside the visible area. Show followed
            // by Hide creates the native window that the hosted WebView2 needs, while leaving
            // nothing on screen.
            this.Left = SystemParameters.FullPrimaryScreenWidth * SystemParameters.FullPrimaryScreenWidth;
            this.Top = SystemParameters.FullPrimaryScreenHeight * SystemParameters.FullPrimaryScreenHeight;
            this.Visibility = Visibility.Hidden;
            this.ShowInTaskbar = false;
            this.WindowStyle = WindowStyle.None;
            this.WindowState = WindowState.Minimized;
            this.Height = 0;
            this.Width = 0;
            this.Show();
            this.Hide();
        }

        public async Task Print(string printName, string contentHtml)
        {
            // CoreWebView2 is null until this initialization completes, and NavigateToString,
            // CreatePrintSettings and PrintToPdfAsync all rely on it.
            await this.WebView.EnsureCoreWebView2Async();

            _logger.LogInformation("Printer: {printer}, content: {content}", printName, contentHtml);

            await Task.Delay(200);

            // NavigateToString returns before the page has rendered, so the export waits for the
            // navigation, images included, to complete.
            var navigated = new TaskCompletionSource<bool>();
            void OnNavigationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e) => navigated.TrySetResult(e.IsSuccess);
            this.WebView.NavigationCompleted += OnNavigationCompleted;
            this.WebView.NavigateToString(ReplaceSpacesWithPlusInBase64Images(contentHtml));
            await navigated.Task;
            this.WebView.NavigationCompleted -= OnNavigationCompleted;

            // The name follows the receipt_*.pdf pattern, which DeleteOldReceipts uses to remove
            // this file, together with earlier receipts, once printing is done.
            var receiptPdfPath = Path.Combine(Constants.TempPath, $"receipt_{DateTimeOffset.Now:yyyyMMddHHmmss}.pdf");

            try
            {
                var printSettings = CreatePrintSettings(printName);

                await this.WebView.CoreWebView2.PrintToPdfAsync(receiptPdfPath, printSettings);

                await SumatraPdfPrint(receiptPdfPath, printName);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error while print pdf");
            }

            // This runs after a success and after a logged failure alike, so each call clears
            // every receipt PDF left in the temp folder.
            DeleteOldReceipts(Constants.TempPath);
        }

        public static string ReplaceSpacesWithPlusInBase64Images(string contentHtml)
        {
            // Captures everything after "base64," up to the next double quote and turns the spaces
            // in it into plus signs. For example, data:image/png;base64,ab cd becomes
            // data:image/png;base64,ab+cd, and the rest of the HTML is left unchanged.
            var regex = new Regex(@"data:image\/[^;]+;base64,([^""]+)");

            return regex.Replace(contentHtml, match =>
            {
                var newBase64 = match.Groups[1].Value.Replace(" ", "+");

                return match.Value.Replace(match.Groups[1].Value, newBase64);
            });
        }

        private Microsoft.Web.WebView2.Core.CoreWebView2PrintSettings CreatePrintSettings(string printName)
        {
            using var printServer = new System.Printing.LocalPrintServer();
            using var printQueue = printServer.GetPrintQueue(printName);
            // PageMediaSize gives width and height in 1/96-inch units, while WebView2 page sizes
            // are in inches, so an 80 mm roll 302.36 units wide becomes 3.15 inches. The margins
            // are zeroed so the receipt uses the whole page.
            var defaultPrintSettings = printQueue.DefaultPrintTicket.PageMediaSize;

            var printSettings = this.WebView.CoreWebView2.Environment.CreatePrintSettings();
            printSettings.MarginRight = 0;
            printSettings.MarginLeft = 0;
            printSettings.MarginTop = 0;
            printSettings.MarginBottom = 0;
            // A size the ticket leaves out, such as a roll's height, keeps WebView2's default: a
            // zero page size is refused.
            if (defaultPrintSettings.Width != null)
                printSettings.PageWidth = ConvertPixelToInch(defaultPrintSettings.Width);
            if (defaultPrintSettings.Height != null)
                printSettings.PageHeight = ConvertPixelToInch(defaultPrintSettings.Height);

            return printSettings;
        }

        private static double ConvertPixelToInch(double? pixelSize)
        {
            // If the printer's default ticket has no size for a dimension, that dimension comes
            // back as 0.
            if (pixelSize == null)
            {
                return 0;
            }

            return pixelSize.Value / 96;
        }

        private async Task SumatraPdfPrint(string filePath, string printerName)
        {
            var sumatraPdfExePath = this.GetSumatraPdfPath();

            if (string.IsNullOrWhiteSpace(sumatraPdfExePath))
            {
                _toastNotificationService.ShowError("Printing error", "Error while receipt print");
                return;
            }

            this._logger.LogInformation("Try to print pdf document");

            // ArgumentList passes each value as a separate argument, so printer names and paths
            // that contain spaces stay intact; the program is asked to print the file to the named
            // printer without scaling.
            var proc = new Process
            {
                StartInfo =
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = sumatraPdfExePath,
                    ArgumentList = { "-print-settings", "noscale", "-print-to", printerName, filePath },
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            try
            {
                proc.Start();

                // A false result is treated as a timeout after 60 seconds: it is logged, shown to
                // the user, and the process is killed.
                if (!await proc.WaitForExitAsync(TimeSpan.FromSeconds(60)).ConfigureAwait(false))
                {
                    this._logger.LogError("Error while printing in {sumatraPdf}", sumatraPdfExePath);
                    _toastNotificationService.ShowError("Printing error", "Error while receipt print");

                    proc.Kill();
                }
            }
            finally
            {
                proc?.Dispose();
            }
        }

        private string GetSumatraPdfPath()
        {
            var sumatraPdfExeName = "SumatraPDF.exe";
            // Prefers a copy under the application data folder. If that copy is missing, the
            // installed executable is copied there, creating the folder first; an empty string
            // tells the caller that neither exists.
            var sumatraPdfPath = Path.Combine(Constants.PellenixApplicationDataPath, "SumatraPDF", sumatraPdfExeName);

            if (File.Exists(sumatraPdfPath))
            {
                return sumatraPdfPath;
            }

            var installedSumatraPdfPath = Path.Combine(Constants.Core.SumatraPdfDir, sumatraPdfExeName);

            if (!File.Exists(installedSumatraPdfPath))
            {
                this._logger.LogError("{sumatraPdf} not exist", installedSumatraPdfPath);
                return string.Empty;
            }

            if (!Directory.Exists(Path.GetDirectoryName(sumatraPdfPath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(sumatraPdfPath));
            }

            File.Copy(installedSumatraPdfPath, sumatraPdfPath);

            if (File.Exists(sumatraPdfPath))
            {
                return sumatraPdfPath;
            }

            this._logger.LogError("{sumatraPdf} not exist", sumatraPdfPath);

            return string.Empty;
        }

       private void DeleteOldReceipts(string tempPath)
       {
           var tempReceipts = Directory.GetFiles(tempPath, "receipt_*.pdf", SearchOption.TopDirectoryOnly).ToList();

           // Only the top directory is searched, and each delete catches its own exception, so a
           // locked or already-removed file is skipped and the others are still deleted.
           tempReceipts.ForEach((x) => { try { File.Delete(x); } catch { } });
       }
    }
}
