/*
 * Error body whose properties serialize under the JSON names in the attributes; for example,
 * Message is written and read as "errorResponse".
 */
using System.Text.Json.Serialization;

namespace TaldaTra.Logic.Models;

public class ErrorResponse
{
    public ErrorResponse()
    {
    }

    /// <summary>
    /// Sets only the error type, so timestamp, message and service stay null.
    /// </summary>
    public ErrorResponse(string type)
    {
        Type = type;
    }

    [JsonPropertyName("errorType")] public string Type { get; set; }

    [JsonPropertyName("timestamp")] public string Timestamp { get; set; }

    [JsonPropertyName("errorResponse")] public string Message { get; set; }

    [JsonPropertyName("service")] public string Service { get; set; }

    [JsonPropertyName("serviceVersion")] public string ServiceVersion { get; set; }
}
