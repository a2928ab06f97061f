// Stand-in for Zebra.Sdk.Printer: a printer over an open connection whose status tells whether
// that connection is up.
using Zebra.Sdk.Comm;

namespace Zebra.Sdk.Printer
{
    public static class ZebraPrinterFactory
    {
        public static ZebraPrinter GetInstance(TcpConnection connection) => new(connection);
    }

    public class ZebraPrinter
    {
        private readonly TcpConnection _connection;

        internal ZebraPrinter(TcpConnection connection)
        {
            _connection = connection;
        }

        public PrinterStatus GetCurrentStatus() => new(_connection.Connected);
    }

    public class PrinterStatus
    {
        internal PrinterStatus(bool isReadyToPrint)
        {
            IsReadyToPrint = isReadyToPrint;
        }

        public bool IsReadyToPrint { get; }
    }
}
