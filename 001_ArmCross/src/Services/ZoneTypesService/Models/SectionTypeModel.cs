/*
 * JSON-bound section type entry from the zone-types document, pairing an id with a display name.
 */
using Newtonsoft.Json;

namespace ArmCross.Services.ZoneTypesService.Models
{
    public class SectionTypeModel
    {
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string? Name { get; set; }
    }
}
