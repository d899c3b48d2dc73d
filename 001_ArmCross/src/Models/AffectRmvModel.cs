using Newtonsoft.Json;

namespace ArmCross.Models
{
    /// <summary>
    /// An event that no longer affects its objects (AFFECT_RMV)
    /// </summary>
    public class AffectRmvModel
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("device_id")]
        public uint DeviceId { get; set; }

        [JsonProperty("device_section")]
        public uint DeviceSection { get; set; }
    }
}
