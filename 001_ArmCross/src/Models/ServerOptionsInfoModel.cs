using Newtonsoft.Json;

namespace ArmCross.Models
{
    /// <summary>
    /// Параметр сервера из OPTIONS server_info: {"name", "value"}
    /// </summary>
    public class ServerOptionsInfoModel
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
