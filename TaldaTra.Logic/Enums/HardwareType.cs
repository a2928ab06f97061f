/*
 * The three kinds of device the hardware code distinguishes.
 */
namespace TaldaTra.Logic.Enums;

public enum HardwareType
{
    PrinterReceipt,
    PrinterLabel,
    FlatbedScanner
}
