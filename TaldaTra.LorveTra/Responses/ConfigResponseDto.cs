/*
 * Describes the configuration response: a result code and reason, plus an array of config entries
 * in Data.
 */
using System.Text.Json;

namespace TaldaTra.LorveTra.Responses;

[Serializable]
public class ConfigResponseDto
{
    public string ResultCode { get; set; }
    public string ResultReason { get; set; }
    public ConfigDto[] Data { get; set; }
}

/// <summary>
/// Mapped both ways with PellenixConfig, so an entry can be read, changed as a model and turned
/// back into this shape.
/// </summary>
public class ConfigDto
{
    public int? Id { get; set; }
    public string Category { get; set; }
    public int? RestaurantId { get; set; }
    public string Code { get; set; }
    public string Value { get; set; }
    public string Description { get; set; }
    public int? CurrentFlag { get; set; }
    public bool? IsSecret { get; set; }
}
