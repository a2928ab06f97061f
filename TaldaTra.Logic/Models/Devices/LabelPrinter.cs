/*
 * Label printer device built from an id; the name falls back to the id when none is given. Nothing
 * here assigns IpAddress or Port, so they keep null and 0.
 */
using TaldaTra.Logic.Enums;
using TaldaTra.Logic.Interfaces;

namespace TaldaTra.Logic.Models.Devices;

public partial class LabelPrinter: IDevice
{
    public LabelPrinter(string id, string name = "")
    {
        Id = id;
        Name = string.IsNullOrEmpty(name) ? id : name;
    }

    public string Id { get; init;}
    public string? IpAddress { get; }
    public int Port { get; }

    public bool IsPrimary { get; set; }

    public HardwareRole? SelectedRole { get; set; }

    public HardwareType Type => HardwareType.PrinterLabel;

    public string Name { get; init; }
}
