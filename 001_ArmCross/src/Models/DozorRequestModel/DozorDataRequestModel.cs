using Newtonsoft.Json;

namespace ArmCross.Models.DozorRequestModel
{
    /// <summary>
    /// Запрос с данными: {"query": "CMD", "id": N, "data": {...}}
    /// </summary>
    public class DozorDataRequestModel : DozorEmptyRequestModel
    {
        [JsonProperty("data", Order = 1)]
        public object Data { get; set; }

        public DozorDataRequestModel(object data, uint number, string cmd) : base(number, cmd) => Data = data;
    }
}
