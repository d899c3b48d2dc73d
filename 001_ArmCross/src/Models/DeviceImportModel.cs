/*
 * Carries one device entry of an import list: cluster, hardware address and pin code as read from
 * JSON.
 */
using Newtonsoft.Json;

namespace ArmCross.Models
{
    /// <summary> Одно устройство в DEVICES_IMPORT </summary>
    public class DeviceImportModel
    {
        [JsonProperty("cluster")] public byte Cluster { get; set; }
        [JsonProperty("hw_address")] public int HwAddress { get; set; }
        [JsonProperty("pin_code")] public int PinCode { get; set; }
    }
}
