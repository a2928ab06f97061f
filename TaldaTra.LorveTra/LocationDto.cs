/// <summary>
/// Plain data holder for one location record with point-of-sale connection details, a restaurant
/// link and hardware agent version fields, without logic.
/// </summary>
public class LocationDto
{
    public string Id { get; set; }
    public string Name { get; set; }
    public int? RestaurantId { get; set; }
    public string PosIp { get; set; }
    public string PosPort { get; set; }
    public int? PosPwd { get; set; }
    public string PosHostName { get; set; }
    public string IsPrimary { get; set; }
    public int? CurrentFlag { get; set; }
    public string HardwareAgentVersion { get; set; }
    public string LastHwaVersion { get; set; }
}
