/*
 * Stores the chosen store, location, devices, UI lock and licence acceptance, plus LAN label
 * printer addresses per label size; the nullable flags tell unset apart from false.
 */
namespace TaldaTra.Logic.Models;

public class Settings
{
    public string Store { get; set; }

    public string Location { get; set; }

    public string FlatbedScanner { get; set; }

    public string ReceiptPrinter { get; set; }

    public string LabelPrinter { get; set; }

    public bool? UILock { get; set; }

    /// <summary>
    /// Typed from the Services namespace, so it is a different type from the LanPrintersSettings
    /// class declared below in Models.
    /// </summary>
    public Services.LanPrintersSettings LanPrintersSettings { get; set; }

    public bool? EULAAccepted { get; set; }
}

public class LanPrintersSettings
{
    public LanLabelPrinterSetting TinyLabel { get; set; }
    public LanLabelPrinterSetting SmallLabel { get; set; }
    public LanLabelPrinterSetting NormalLabel { get; set; }
}

public class LanLabelPrinterSetting
{
    public string IpAddress { get; set; }
    public string Port { get; set; }
}
