/*
 * Holds a full_address value, which ToString returns unchanged, or null when the value is unset.
 */
using Newtonsoft.Json;

namespace ArmCross.Models.AddressModel
{
    public class AddressModel
    {
        [JsonProperty("full_address")]
        public string FullAddress { get; set; }

        public override string ToString()
        {
            return FullAddress;
        }
    }
}
