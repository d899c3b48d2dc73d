using Newtonsoft.Json;

namespace ArmCross.Models
{
    /// <summary>
    /// Ответ DEVICE_GET_TIMEOUT, ключи как у DEVICE_SET_TIMEOUT: {"device", "timeout"}
    /// </summary>
    public class DeviceTimeoutModel
    {
        [JsonProperty("device")]
        public uint DeviceId { get; set; }

        [JsonProperty("timeout")]
        public uint Timeout { get; set; }

        public static DeviceTimeoutModel ParseModel(string packet) => DozorResponseModel<DeviceTimeoutModel>.ParseModel(packet);
    }
}
