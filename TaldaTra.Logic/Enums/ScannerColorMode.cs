/*
 * Scanner colour modes, with explicit values 1 and 2 instead of zero-based ones.
 */
namespace TaldaTra.Logic.Enums;

public enum ScannerColorMode
{
    Color = 1,
    GreyScale = 2
}
