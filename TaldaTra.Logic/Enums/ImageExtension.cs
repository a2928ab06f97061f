/*
 * Image file formats a scan can be saved as; ScanToFile defaults to Png.
 */
namespace TaldaTra.Logic.Enums;

public enum ImageExtension {
    Png,
    Jpeg,
    Bmp,
    Gif,
    Tiff
}
