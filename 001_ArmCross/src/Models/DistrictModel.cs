/*
 * Carries a district id and name; ToString returns the name so lists show it.
 */
using Newtonsoft.Json;

namespace ArmCross.Models
{
    public class DistrictModel
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
