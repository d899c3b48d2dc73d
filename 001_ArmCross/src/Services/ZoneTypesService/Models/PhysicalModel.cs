/*
 * JSON-bound models for physical entries. Each PhysicalModel carries an id, a display name, a
 * numeric type and the zone types it allows with their alarm reasons. PhysicalsRootModel groups
 * these entries into the "physicalIn" and "physicalOut" lists of the zone-types document. ToString
 * returns Name, so list controls display the name.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace ArmCross.Services.ZoneTypesService.Models
{
    public class PhysicalModel
    {
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string? Name { get; set; }

        [JsonProperty(PropertyName = "zoneTypes")]
        public ObservableCollection<ZoneTypeWithReasonsModel> ZoneTypes { get; set; }

        [JsonProperty(PropertyName = "type")]
        public int Type { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    public class PhysicalsRootModel
    {
        [JsonProperty(PropertyName= "physicalIn")]
        public ObservableCollection<PhysicalModel> PhysicalsIn { get; set; }

        [JsonProperty(PropertyName = "physicalOut")]
        public ObservableCollection<PhysicalModel> PhysicalsOut { get; set; }
    }
}
