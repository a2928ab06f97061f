/*
 * Describes a device list response: result fields, paging counts and an array of DeviceDto
 * entries.
 */
using System.Text.Json;

namespace TaldaTra.LorveTra.Responses;

[Serializable]
public class DeviceResponseDto
{
    public string ResultCode { get; set; }
    public string ResultReason { get; set; }
    public DeviceDto[] Data { get; set; }
    public int? TotalPages { get; set; }
    public int? TotalElements { get; set; }
    public string ResultDetail { get; set; }
}

/// <summary>
/// Mapped both ways with PellenixDevice. IsPrimary is an int here, while LocationDto carries it as
/// a string and AssociateRequestDto as a bool, so code moving it between these shapes must account
/// for the type.
/// </summary>
public class DeviceDto
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Ip { get; set; }
    public string Machine { get; set; }
    public int? Port { get; set; }
    public string TypeId { get; set; }
    public int? CurrentFlag { get; set; }
    public int? RestaurantId { get; set; }
    public int? IsPrimary { get; set; }
    public string Type { get; set; }
    public string DeviceRole { get; set; }
}
