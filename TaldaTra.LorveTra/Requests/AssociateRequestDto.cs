/*
 * Carries a request to associate a device with a location. Three ids are marked Required for
 * DataAnnotations validation, and Create fills four fields while leaving IsPrimary null.
 */
using System.ComponentModel.DataAnnotations;

namespace TaldaTra.LorveTra.Requests;

public class AssociateRequestDto
{
    /// <summary>
    /// Required rejects null and, by default, empty strings, but only when validation is run;
    /// Create itself checks nothing.
    /// </summary>
    [Required]
    public string DeviceId { get; set; }
    [Required]
    public string LocationId { get; set; }
    [Required]
    public string RemoteLocationId { get; set; }
    public string DeviceRole { get; set; }
    public bool? IsPrimary { get; set; }

    public static AssociateRequestDto Create(string deviceId, string locationId, string remoteLocationId, string deviceRole)
    {
        AssociateRequestDto result = new AssociateRequestDto()
        {
            DeviceId = deviceId,
            LocationId = locationId,
            RemoteLocationId = remoteLocationId,
            DeviceRole = deviceRole,
        };

        return result;
    }
}
