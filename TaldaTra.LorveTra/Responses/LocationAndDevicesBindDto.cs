/*
 * Describes the result of binding devices to a location: an array of entries that repeat the
 * device fields and also nest the bound Location and Device.
 */
using System.Text.Json;

namespace TaldaTra.LorveTra.Responses
{
    public class LocationAndDevicesBindDto
    {
        public string ResultCode { get; set; }
        public string ResultReason { get; set; }
        public LocationAndDevicesBindDataDto[] Data { get; set; }
    }
    public class LocationAndDevicesBindDataDto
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
        public string DeviceRole { get; set; }
        /// <summary>
        /// Typed as object, so its contents are not bound to any shape here and callers must
        /// inspect them themselves.
        /// </summary>
        public object Locations { get; set; }
        public LocationDto Location { get; set; }
        public DeviceDto Device { get; set; }
    }
}
