using TaldaTra.Logic.Enums;

namespace TaldaTra.Extensions;
public static class HardwareTypeExtensions
{
    public static string GetFormatedName(this HardwareType hardwareType)
    {
        return hardwareType switch
        {
            HardwareType.ReceiptPrinter => "Receipt printer",
            HardwareType.LabelPrinter => "Label printer",
            HardwareType.FlatbedScanner => "Flatbed scanner",
            _ => string.Empty
        };
    }
}
