using Newtonsoft.Json;

namespace ArmCross.Models
{
    /// <summary>
    /// Ответ сервера с данными: {"query", "id", "result", "data": T}
    /// </summary>
    public class DozorResponseModel<T> : VallalinEmptyResponseModel
    {
        [JsonProperty("data", Order = 1)]
        public T Data { get; set; }

        /// <summary>
        /// Данные ответа (null, если их нет)
        /// </summary>
        public static T ParseModel(string packet) => JsonConvert.DeserializeObject<DozorResponseModel<T>>(packet).Data;
    }

    public class VallalinResponseModel<T> : DozorResponseModel<T>
    {
    }
}
