/*
 * Label printer reached over the network and identified by its IP address.
 */
namespace TaldaTra.Logic.Models.Devices;

public class LanLabelPrinter : LabelPrinter
{
    public LanLabelPrinter(string ipAddress, string port) : base(ipAddress, "")
    {
        // Id is the IP alone, so two printers on one address but different ports share an Id.
        Id = ipAddress;
        Name = "Label LAN Printer";
        IpAddress = ipAddress;
        // int.Parse turns "9100" into 9100, but throws FormatException on "" or non-digits and
        // OverflowException beyond the int range.
        Port = int.Parse(port);
    }

    public string IpAddress { get; }
    public int Port { get; }
}
