/*
 * Returns the flatbed scanners the scanning layer can find.
 */
namespace TaldaTra.Logic.Interfaces;

public interface IScannerService
{
    List<IFlatbedScanner> GetFlatbedScanners();
}
