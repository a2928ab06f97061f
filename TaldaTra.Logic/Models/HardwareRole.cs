/*
 * Roles hardware can play: flatbed, receipt, and Zebra label printers with size variants.
 */
namespace TaldaTra.Logic.Models;

public enum HardwareRole
{
    FlatBed,
    Receipt,
    Zebra,
    ZebraLarge,
    ZebraNormal,
    ZebraTiny,

}
