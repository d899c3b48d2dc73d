using Newtonsoft.Json;

namespace ArmCross.Models
{
    /// <summary>
    /// Запрос без данных: {"query": "CMD", "id": N}
    /// </summary>
    public class DozorEmptyRequestModel
    {
        [JsonProperty("query")]
        public string Query { get; set; }

        [JsonProperty("id")]
        public uint Id { get; set; }

        public DozorEmptyRequestModel(uint number, string cmd)
        {
            Id = number;
            Query = cmd;
        }
    }
}
