/*
 * Sends bytes to a printer queue as one raw job with one page, so the spooler passes them to the
 * device unchanged. The steps run open, start document, start page, write, end page, end document,
 * close. Failures come back as false rather than exceptions, and after a successful open the
 * handle is closed on every path.
 */
using System.Runtime.InteropServices;

namespace TaldaTra.Hardware.Windows.Helpers
{
    /// <summary>
    /// Sends raw bytes (ZPL, drawer codes) straight to a Windows printer queue through winspool.
    /// </summary>
    public static class RawPrinterHelper
    {
        /// <summary>
        /// A class, so the marshaler passes a pointer to it; the RAW data type asks the spooler not
        /// to process the bytes, and a null output file sends the job to the printer's port.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DOCINFO
        {
            public string pDocName = "TaldaTra raw document";
            public string? pOutputFile;
            public string pDataType = "RAW";
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFO pDocInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        public static bool SendBytesToPrinter(string printerName, byte[] bytes)
        {
            if (!OpenPrinter(printerName, out var printer, IntPtr.Zero))
                return false;

            try
            {
                // StartDocPrinter returns the job id, or zero on failure; in that case no page is
                // started and nothing is written.
                if (StartDocPrinter(printer, 1, new DOCINFO()) == 0)
                    return false;

                var written = 0;
                // && stops at the first failure, so no write happens when the page could not be
                // started, and written stays 0.
                var ok = StartPagePrinter(printer) && WritePrinter(printer, bytes, bytes.Length, out written);
                // Page and document are ended whether or not the write worked, so a started job is
                // closed before the handle is.
                EndPagePrinter(printer);
                EndDocPrinter(printer);
                // Success needs every byte accepted: for a 100-byte send that reports 60 written,
                // the result is false.
                return ok && written == bytes.Length;
            }
            finally
            {
                ClosePrinter(printer);
            }
        }

        /// <summary>
        /// Encodes as UTF-8 with no byte order mark, so non-ASCII characters take several bytes;
        /// "é", for example, becomes two.
        /// </summary>
        public static bool SendStringToPrinter(string printerName, string text)
        {
            return SendBytesToPrinter(printerName, System.Text.Encoding.UTF8.GetBytes(text));
        }
    }
}
