/*
 * Plain data for a device's association with a location, its role and primary flag.
 */
namespace TaldaTra.Logic.Models;

public class PellenixAssociateResult
{
    public string DeviceId { get; set; }
    public string LocationId { get; set; }
    public string RemoteLocationId { get; set; }
    public string DeviceRole { get; set; }
    public bool? IsPrimary { get; set; }
}
