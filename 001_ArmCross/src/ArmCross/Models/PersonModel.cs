/*
 * Contact person read from JSON. NullValueHandling.Ignore on the text members makes serialization
 * leave out any that are null, and on reading skips null values so the property keeps its default.
 */
using Newtonsoft.Json;

namespace ArmCross.Models.PersonModel
{
    public class PersonModel
    {
        [JsonProperty("id")]
        public uint Id { set; get; }
        [JsonProperty("name",NullValueHandling = NullValueHandling.Ignore)]
        public string Name { set; get; }
        [JsonProperty("phone",NullValueHandling = NullValueHandling.Ignore)]
        public string Phone { set; get; }
        [JsonProperty("email",NullValueHandling = NullValueHandling.Ignore)]
        public string Email { set; get; }
        [JsonProperty("postal",NullValueHandling = NullValueHandling.Ignore)]
        public string Postal { set; get; }
    }
}
