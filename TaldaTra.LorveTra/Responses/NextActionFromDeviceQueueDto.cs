/*
 * Holds the next queued action for a device as a single DeviceQueueDto, which PellenixMapper
 * converts to DeviceQueue.
 */
using System.Text.Json;

namespace TaldaTra.LorveTra.Responses;

[Serializable]
public class NextActionFromDeviceQueueDto
{
    public string ResultCode { get; set; }
    public string ResultReason { get; set; }
    public DeviceQueueDto Data { get; set; }
}

public class DeviceQueueDto
{
    public string ActionType { get; set; }
    public string DestinationLocation { get; set; }
    public long? ExpirationTimestamp { get; set; }
    public long? CreationTimestamp { get; set; }
    /// <summary>
    /// Left as object, since this type does not fix the payload's shape.
    /// </summary>
    public object Payload { get; set; }
    public bool? ProxiedRequest { get; set; }
}
