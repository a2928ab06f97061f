/*
 * Describes a location list response with an array of LocationDto, which PellenixMapper maps both
 * ways with PellenixLocation.
 */
using System.Text.Json;

namespace TaldaTra.LorveTra.Responses;

[Serializable]
public class LocationResponseDto
{
    public string ResultCode { get; set; }
    public string ResultReason { get; set; }
    public LocationDto[] Data { get; set; }
}

public class LocationDto
{
    public string Id { get; set; }
    public string Name { get; set; }
    public int? RestaurantId { get; set; }
    public string PosIp { get; set; }
    /// <summary>
    /// Kept as a string, unlike the int Port of the device DTOs, so port values are not parsed on
    /// this type.
    /// </summary>
    public string PostPort { get; set; }
    public int? PosPwd { get; set; }
    public string PosHostNme { get; set; }
    public string IsPrimary { get; set; }
    public int? CurrentFlag { get; set; }
    public string HardwareAgentVersion { get; set; }
    public string LastHwaVersion { get; set; }
}
