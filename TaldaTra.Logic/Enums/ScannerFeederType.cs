/*
 * Scanner paper sources; values start at 1, so default(ScannerFeederType) matches no named member.
 */
namespace TaldaTra.Logic.Enums;

public enum ScannerFeederType
{
    Adf = 1,
    Flatbed = 2
}
