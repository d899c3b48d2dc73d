/*
 * Holds a cluster record parsed from a response packet: its id, its system and cluster numbers,
 * and its name. ToString returns the name, or "" when the name is null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ArmCross.Models
{
    public class ClusterModel
    {
        [JsonProperty("id")]
        public uint Id { get; set; }
        [JsonProperty("system")]
        public uint System { get; set; }
        [JsonProperty("cluster")]
        public uint Cluster { get; set; }

        [JsonProperty("name")] 
        public string Name { get; set; }

        public override string ToString()
        {
            return Name ?? "";
        }

        /// <summary>
        /// Unlike the alarm parsers, there is no null check, so a packet that deserializes to null
        /// throws here.
        /// </summary>
        public static ClusterModel ParseModel(string packet)
        {
            var  response = JsonConvert.DeserializeObject<VallalinResponseModel<ClusterModel>>(packet);
            return response.Data;
        }

        /// <summary>
        /// Throws when the response or its Data is null. An empty Items list is returned as is.
        /// </summary>
        public static List<ClusterModel> ParseModels(string packet)
        {
            var  response = JsonConvert.DeserializeObject<VallalinResponseModel<VallalinDataItems<ClusterModel>>>(packet);
            return response.Data.Items;
        }
    }
}
