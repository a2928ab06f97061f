/*
 * Describes the hardware type list response: result fields, paging counts and an array of
 * HardwareDto entries.
 */
using System.Text.Json;

namespace TaldaTra.LorveTra.Responses;

[Serializable]
public class HardwareTypeResponseDto
{
    public string ResultCode { get; set; }
    public string ResultReason { get; set; }
    public HardwareDto[] Data { get; set; }
    public int? TotalPages { get; set; }
    public int? TotalElements { get; set; }
    public string ResultDetail { get; set; }
}

/// <summary>
/// Mapped only toward PellenixHardwareType. No reverse map is registered, so these entries cannot
/// be produced from the model.
/// </summary>
public class HardwareDto
{
    public string Id { get; set; }
    public string TypeName { get; set; }
    public string Description { get; set; }
    public int? CurrentFlag { get; set; }
    public int? RestaurantId { get; set; }
}
