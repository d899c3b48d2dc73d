using Newtonsoft.Json;

namespace ArmCross.Models
{
    /// <summary>
    /// Заголовок ответа сервера: {"query": "CMD", "id": N, "result": R}
    /// </summary>
    public class DozorEmptyResponseModel
    {
        [JsonProperty("query")]
        public string Query { get; set; }

        [JsonProperty("id")]
        public uint Id { get; set; }

        [JsonProperty("result")]
        public int Result { get; set; }
    }

    /// <summary>
    /// То же, что DozorEmptyResponseModel (Vallalin и Dozor - один продукт): обработчики с любым из типов подписываются на один делегат
    /// </summary>
    public class VallalinEmptyResponseModel : DozorEmptyResponseModel
    {
    }
}
