/*
 * Receipt printer whose kind is fixed to PrinterReceipt. Id and Name are set at construction or
 * init, while IsPrimary may change later.
 */
using TaldaTra.Logic.Enums;
using TaldaTra.Logic.Interfaces;

namespace TaldaTra.Logic.Models.Devices;

public class ReceiptPrinter : IDevice
{
    public string Id { get; init; }
    public bool IsPrimary { get; set; }
    public HardwareType Type => HardwareType.PrinterReceipt;
    public string Name { get; init; }

    public ReceiptPrinter(string id, string name)
    {
        Id = id;
        Name = name;
    }
}
