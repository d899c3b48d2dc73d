using Newtonsoft.Json;

namespace ArmCross.Models
{
    /// <summary>
    /// New firmware/config version of a device (DEVICE_FW_UPD)
    /// </summary>
    public class DeviceFW
    {
        [JsonProperty("id")]
        public uint Id { get; set; }

        [JsonProperty("config_version")]
        public uint ConfigVersion { get; set; }
    }
}
