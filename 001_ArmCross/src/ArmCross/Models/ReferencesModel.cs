/*
 * Carries a reference name, an id array and an optional int-and-text pair under the JSON keys
 * name, id and data.
 */
using ArmCross.Services;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ArmCross.Models.ReferencesModel
{
    public class ReferencesModel
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
        public KeyValuePair<int, string> Data { get; set; }

        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public int[] Id { get; set; }

        public ReferencesModel()
        {

        }

        /// <summary>
        /// Only ReferenceType.Command sets Name, to "command"; any other type leaves Name null
        /// while Id is still stored.
        /// </summary>
        public ReferencesModel(Services.ReferenceService.ReferenceType type, int[] id)
        {
            switch (type)
            {
                case Services.ReferenceService.ReferenceType.Command:
                    Name = "command";
                    break;
            }
            Id = id;
        }
    }
}
