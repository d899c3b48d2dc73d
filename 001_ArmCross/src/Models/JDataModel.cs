using Newtonsoft.Json;
using System.Collections.Generic;

namespace ArmCross.Models
{
    /// <summary>
    /// The "jdata" object of an event; ClassesService fills description tags from it by these JSON names
    /// </summary>
    public class JDataModel
    {
        [JsonProperty("sections")]
        public List<uint> Sections { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("command_id")]
        public long CommandId { get; set; }

        [JsonProperty("operator_id")]
        public long OperatorId { get; set; }

        [JsonProperty("user")]
        public uint User { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("bearer")]
        public int Bearer { get; set; }

        [JsonProperty("imsi")]
        public ulong IMSI { get; set; }
    }
}
