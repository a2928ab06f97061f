/*
 * Wraps the outcome of creating a device, with one DeviceDto in Data instead of an array,
 * alongside the usual result and paging fields.
 */
namespace TaldaTra.LorveTra.Responses;

[Serializable]
public class CreateDeviceResponseDto
{
    public string ResultCode { get; set; }
    public string ResultReason { get; set; }
    public DeviceDto Data { get; set; }
    public int? TotalPages { get; set; }
    public int? TotalElements { get; set; }
    public string ResultDetail { get; set; }
}
