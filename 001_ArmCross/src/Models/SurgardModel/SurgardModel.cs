/*
 * Reads a device's binding to a Surgard receiver (IP address, port and account number) from a
 * single-record server response packet through DozorResponseModel.
 */
using Newtonsoft.Json;

namespace ArmCross.Models.SurgardModel
{
    /// <summary>
    /// Привязка устройства к приёмнику Surgard (SURGARD_ARM_GET)
    /// </summary>
    public class SurgardModel
    {
        [JsonProperty("ip")]
        public string Ip { get; set; }

        [JsonProperty("port")]
        public int Port { get; set; }

        [JsonProperty("account")]
        public int Account { get; set; }

        public static SurgardModel ParseModel(string packet) => DozorResponseModel<SurgardModel>.ParseModel(packet);
    }
}
