/*
 * Holds a locale read from JSON by id, ISO code and description, and shows its description as
 * text, or the ISO code when the description is null.
 */
using Newtonsoft.Json;

namespace ArmCross.Models
{
    public class LocaleModel
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("iso")]
        public string Iso { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        public override string ToString()
        {
            return Description ?? Iso;
        }
    }
}
