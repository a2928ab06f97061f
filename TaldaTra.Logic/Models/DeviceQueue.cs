/*
 * Holds one queued device action: its type, destination, payload and proxied flag. Expiry and
 * creation times are stored as nullable Unix millisecond values and are also exposed as
 * DateTimeOffset.
 */
namespace TaldaTra.Logic.Models
{
    public class DeviceQueue
    {
        public string ActionType { get; set; }
        public string DestinationLocation { get; set; }
        public long? ExpirationTimestamp { get; set; }
        /// <summary>
        /// Returns null when no expiry is set. Otherwise the value is read as milliseconds since
        /// the Unix epoch in UTC, so 1000 means one second past the epoch.
        /// </summary>
        public DateTimeOffset? ExpirtionTimestampDateTime
        {
            get
            {
                if (ExpirationTimestamp == null)
                    return null;
                    
                return DateTimeOffset.FromUnixTimeMilliseconds((long)ExpirationTimestamp);
            }
        }
        public long? CreationTimestamp { get; set; }
        /// <summary>
        /// Uses the same null-passing millisecond conversion as the expiry property, applied to
        /// CreationTimestamp.
        /// </summary>
        public DateTimeOffset? CreationTimestampDateTime
        {
            get
            {
                if (CreationTimestamp == null)
                    return null;
                    
                return DateTimeOffset.FromUnixTimeMilliseconds((long)CreationTimestamp);
            }
        }
        public object Payload { get; set; }
        public bool? ProxiedRequest { get; set; }
    }
}
