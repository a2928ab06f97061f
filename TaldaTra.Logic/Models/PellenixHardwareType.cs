/*
 * Hardware-type record as the remote API describes it; every field is nullable.
 */
namespace TaldaTra.Logic.Models;

public class PellenixHardwareType
{
    public string? Id { get; set; }
    public string? TypeName { get; set; }
    public string? Description { get; set; }
    public int? CurrentFlag { get; set; }
    public int? RestaurantId { get; set; }
    
}
