/*
 * Reads and replaces a printer's default DEVMODE through winspool. Each public method opens the
 * printer, then asks DocumentProperties twice: first for the DEVMODE size, then to fill an
 * unmanaged buffer with the current settings. Reading copies the buffer's public fields into a
 * DEVMODE struct. Changing writes a struct over those fields and hands the buffer to SetPrinter.
 * Buffers and printer handles are released in finally blocks, in the reverse of the order they
 * were taken, and failures to open or read throw InvalidOperationException.
 */
using System.Runtime.InteropServices;

namespace TaldaTra.Hardware.Windows.Helpers
{
    /// <summary>
    /// Reads and writes a printer's default DEVMODE through winspool, so the paper size can be
    /// changed before a print.
    /// </summary>
    public class PrinterSettings
    {
        /// <summary>
        /// Mode that makes DocumentProperties write the current settings into the output buffer;
        /// mode 0 only returns the size it needs.
        /// </summary>
        private const int DM_OUT_BUFFER = 2;
        private const int PRINTER_ACCESS_ALL = 0x000F000C;

        /// <summary>
        /// Managed view of the public part of the Unicode DEVMODE, in order, with 32-character
        /// inline name strings. The driver's private bytes that follow are not part of it; dmSize
        /// and dmDriverExtra give the lengths of the two parts.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public short dmOrientation;
            public short dmPaperSize;
            public short dmPaperLength;
            public short dmPaperWidth;
            public short dmScale;
            public short dmCopies;
            public short dmDefaultSource;
            public short dmPrintQuality;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PRINTER_DEFAULTS
        {
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public int DesiredAccess;
        }

        /// <summary>
        /// Level 9 printer information, which carries only a pointer to a DEVMODE for the per-user
        /// default settings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PRINTER_INFO_9
        {
            public IntPtr pDevMode;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int DocumentProperties(IntPtr hwnd, IntPtr hPrinter, string pDeviceName, IntPtr pDevModeOutput, IntPtr pDevModeInput, int fMode);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool SetPrinter(IntPtr hPrinter, int level, ref PRINTER_INFO_9 pPrinter, int command);

        /// <summary>
        /// Returns a copy of the public settings only; the unmanaged buffer, with the driver's
        /// private part, is freed before the method returns.
        /// </summary>
        public DEVMODE GetPrinterSettings(string printerName)
        {
            var printer = Open(printerName);
            try
            {
                var buffer = ReadDevMode(printer, printerName);
                try
                {
                    return Marshal.PtrToStructure<DEVMODE>(buffer);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                ClosePrinter(printer);
            }
        }

        public bool ChangePrinterSetting(string printerName, DEVMODE devmode)
        {
            var printer = Open(printerName);
            try
            {
                // The driver's private part of the DEVMODE follows the public fields, so the whole
                // buffer is read and only its public part is overwritten.
                var buffer = ReadDevMode(printer, printerName);
                try
                {
                    // fDeleteOld is false because the driver filled the buffer, not the marshaler,
                    // so there is nothing of the marshaler's to free. The struct's dmSize and
                    // dmDriverExtra are written too, so a DEVMODE read by GetPrinterSettings for
                    // the same printer keeps them matching the buffer.
                    Marshal.StructureToPtr(devmode, buffer, false);
                    var info = new PRINTER_INFO_9 { pDevMode = buffer };
                    // Level 9 with command 0 sets the default DEVMODE from the buffer; the result
                    // is SetPrinter's success flag, not an exception.
                    return SetPrinter(printer, 9, ref info, 0);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                ClosePrinter(printer);
            }
        }

        /// <summary>
        /// Failure throws with the Win32 error code, so callers never get a handle from a failed
        /// open.
        /// </summary>
        private static IntPtr Open(string printerName)
        {
            var defaults = new PRINTER_DEFAULTS { DesiredAccess = PRINTER_ACCESS_ALL };
            if (!OpenPrinter(printerName, out var printer, ref defaults))
                throw new InvalidOperationException($"Printer {printerName} could not be opened ({Marshal.GetLastWin32Error()}).");

            return printer;
        }

        private static IntPtr ReadDevMode(IntPtr printer, string printerName)
        {
            // With no output buffer and mode 0, DocumentProperties returns the byte size of the
            // full DEVMODE, driver part included; zero or less means no size could be read.
            var size = DocumentProperties(IntPtr.Zero, printer, printerName, IntPtr.Zero, IntPtr.Zero, 0);
            if (size <= 0)
                throw new InvalidOperationException($"Printer {printerName} settings could not be read.");

            // The caller owns the returned buffer and must free it with FreeHGlobal; the failure
            // path below frees it itself before throwing.
            var buffer = Marshal.AllocHGlobal(size);
            if (DocumentProperties(IntPtr.Zero, printer, printerName, buffer, IntPtr.Zero, DM_OUT_BUFFER) < 0)
            {
                Marshal.FreeHGlobal(buffer);
                throw new InvalidOperationException($"Printer {printerName} settings could not be read.");
            }

            return buffer;
        }
    }
}
