using System.Collections.Generic;
using Newtonsoft.Json;

namespace ArmCross.Models
{
    /// <summary>
    /// Список в данных ответа: {"count": n, "items": [...]}
    /// </summary>
    public class DozorDataItems<T>
    {
        [JsonProperty("count")]
        public uint Count { get; set; }

        [JsonProperty("items")]
        public List<T> Items { get; set; }

        /// <summary>
        /// Элементы списка из data ответа
        /// </summary>
        public static List<T> ParseModels(string packet) => DozorResponseModel<DozorDataItems<T>>.ParseModel(packet)?.Items;
    }

    public class VallalinDataItems<T> : DozorDataItems<T>
    {
    }
}
