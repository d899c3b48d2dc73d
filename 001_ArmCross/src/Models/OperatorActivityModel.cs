using System.Collections.Generic;
using Newtonsoft.Json;

namespace ArmCross.Models
{
    /// <summary>
    /// Действие оператора из журнала ACTIONS_LOG
    /// </summary>
    public class OperatorActivityModel
    {
        [JsonProperty("op_id")]
        public int OperatorId { get; set; }

        [JsonProperty("domain_id")]
        public int DomainId { get; set; }

        [JsonProperty("time")]
        public long TimeUnix { get; set; }

        /// <summary>
        /// Команда (query запроса)
        /// </summary>
        [JsonProperty("action")]
        public string Command { get; set; }

        /// <summary>
        /// result ответа на команду (для COMMAND_SET - id команды)
        /// </summary>
        [JsonProperty("result")]
        public int Result { get; set; }

        public static List<OperatorActivityModel> ParseModels(string packet) => DozorDataItems<OperatorActivityModel>.ParseModels(packet);
    }
}
