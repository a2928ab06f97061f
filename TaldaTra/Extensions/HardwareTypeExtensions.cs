/*
 * Maps a HardwareType to a display label for receipt printers, label printers and flatbed
 * scanners; every other value yields an empty string.
 */
using TaldaTra.Logic.Enums;

namespace TaldaTra.Extensions;
public static class HardwareTypeExtensions
{
    public static string GetFormatedName(this HardwareType hardwareType)
    {
        return hardwareType switch
        {
            HardwareType.PrinterReceipt => "Receipt printer",
            HardwareType.PrinterLabel => "Label printer",
            HardwareType.FlatbedScanner => "Flatbed scanner",
            _ => string.Empty
        };
    }
}
