/*
 * Shapes serialized into the settings JSON: a LAN label printer's address and port as text, the
 * three LAN slots, the last login URL and user name, and the chosen hardware ids. The two ToString
 * overrides return the object's JSON, so logging one writes every property.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using CredentialManagement;
using Prism.Events;
using TaldaTra.Logic.Interfaces;
using TaldaTra.Logic.Models;
using TaldaTra.Shared;

namespace TaldaTra.Logic.Services;

/// <summary>
/// Port is kept as text, and GetLanPrintersAsync passes it on as read.
/// </summary>
public class LanLabelPrinterSetting
{
    public LanLabelPrinterSetting()
    {
    }

    public string? IpAddress { get; set; }
    public string? Port { get; set; }
}

public class LanPrintersSettings
{
    public LanLabelPrinterSetting? TinyLabel { get; set; }
    public LanLabelPrinterSetting? SmallLabel { get; set; }
    public LanLabelPrinterSetting? NormalLabel { get; set; }
}

public class LastLoginDataSetting
{
    public string? Url { get; set; }

    public string? UserName { get; set; }

    public override string ToString()
    {
        return JsonSerializer.Serialize(this);
    }
}

public class SelectedHardwareSetting
{
    public string? ReceiptPrinterId { get; set; }

    public string? FlatbedScannerId { get; set; }

    public string? TinyLabelPrinterId { get; set; }

    public string? NormalLabelPrinterId { get; set; }

    public string? LargeLabelPrinterId { get; set; }

    public override string ToString()
    {
        return JsonSerializer.Serialize(this);
    }
}
