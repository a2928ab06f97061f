/*
 * Holds a health check reply whose Data gives the build number and its refresh time, both kept as
 * unparsed strings.
 */
namespace TaldaTra.LorveTra.Responses;

[Serializable]
public class HealthCheckResponseDto
{
    public string ResultCode { get; set; }
    public string ResultReason { get; set; }
    public HealthCheckDataDto Data { get; set; }
}

public class HealthCheckDataDto
{
    public string BuildNumber { get; set; }
    public string BuildNumberRefreshTime { get; set; }
}
