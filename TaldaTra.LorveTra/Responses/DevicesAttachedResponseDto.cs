/*
 * Describes the response listing devices attached to a location. Data is one location record, and
 * its Devices array holds the attached devices.
 */
using System;
using System.Text.Json;

namespace TaldaTra.LorveTra.Responses
{
    public class DevicesAttachedResponseDto
    {
        public string ResultCode { get; set; }
        public string ResultReason { get; set; }
        public DevicesAttachedResponseDataDto Data { get; set; }
    }
    /// <summary>
    /// Has the same members as LocationDto except the two version fields, yet PellenixMapper
    /// registers no map for it; only its Devices entries get converted.
    /// </summary>
    public class DevicesAttachedResponseDataDto
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int? RestaurantId { get; set; }
        public string PosIp { get; set; }
        public string PostPort { get; set; }
        public int? PosPwd { get; set; }
        public string PosHostNme { get; set; }
        public string IsPrimary { get; set; }
        public int? CurrentFlag { get; set; }
        public DevicesAttachedDto[] Devices { get; set; }
    }
    /// <summary>
    /// Same members as DeviceDto but a separate type with its own one-way map to PellenixDevice, so
    /// a change to DeviceDto's members does not carry over here.
    /// </summary>
    public class DevicesAttachedDto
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
}
