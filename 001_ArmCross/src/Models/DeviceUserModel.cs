/*
 * Describes a key holder stored in a device, with the ids of the sections the user is linked to.
 */
using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace ArmCross.Models
{
    /// <summary>
    /// A user programmed into a device (key holder)
    /// </summary>
    public class DeviceUserModel
    {
        [JsonProperty("id")]
        public uint Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonProperty("section_ids")]
        public ObservableCollection<uint> Sections { get; set; } = new ObservableCollection<uint>();
    }
}
