/*
 * Flatbed scanner contract with availability, a primary flag and a synchronous ScanToFile that
 * defaults to PNG, 200 dpi, colour and the document feeder. Name is redeclared with a setter, so
 * holders of an IFlatbedScanner can rename it.
 */
using TaldaTra.Logic.Enums;
using TaldaTra.Shared;

namespace TaldaTra.Logic.Interfaces;

public interface IFlatbedScanner: IDevice
{
    string Description { get; }
    bool IsAvailable { get; }
    string Id { get;}
    string Name { get; set; }
    bool IsPrimary { get; set; }

    Result<string, string> ScanToFile(
        string filePath,
        ImageExtension extension = ImageExtension.Png,
        int scanDpi = 200,
        ScannerColorMode colorMode = ScannerColorMode.Color,
        ScannerFeederType feederType = ScannerFeederType.Adf);

    public HardwareType Type => HardwareType.FlatbedScanner;
}
