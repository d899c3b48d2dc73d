using Newtonsoft.Json;

namespace ArmCross.Models
{
    /// <summary>
    /// A row of DEVICE_SITES: a device bound to a site (Section -1) or one of its sections (Zone 0); SECTION_ZONE_UPD/_RMV carry zones too
    /// </summary>
    public class DeviceSiteModel
    {
        [JsonProperty("id")]
        public uint Id { get; set; }

        [JsonProperty("device_id")]
        public uint DeviceId { get; set; }

        [JsonProperty("site_id")]
        public uint Site { get; set; }

        [JsonProperty("section")]
        public int Section { get; set; }

        [JsonProperty("zone")]
        public uint Zone { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("tracert")]
        public uint Tracert { get; set; }

        [JsonProperty("detector")]
        public uint Detector { get; set; }

        [JsonProperty("schedule_id")]
        public uint ScheduleId { get; set; }

        [JsonProperty("delay")]
        public uint Delay { get; set; }

        [JsonProperty("delegated")]
        public uint Delegated { get; set; }

        [JsonProperty("domain_id")]
        public uint DomainId { get; set; }
    }
}
