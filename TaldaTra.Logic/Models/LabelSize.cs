/*
 * Label sizes, one for each selected label-printer slot in the hardware service.
 */
namespace TaldaTra.Logic.Models;

public enum LabelSize
{
    Tiny,
    Large,
    Normal
}
