/*
 * Root model of the zone-types JSON document and the two entry types it nests. ZoneTypesModel
 * gathers terminal devices, physicals, zone types and section types. ZoneTypeWithReasonsModel
 * links a zone type id to its alarm reason ids and a default reason. ZoneTypeWithSectionsModel
 * names a zone type and lists its section type ids. The computed Have flags test these id lists
 * against the value -1.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ArmCross.Services.ZoneTypesService.Models
{
    public class ZoneTypesModel
    {
        [JsonProperty(PropertyName = "terminalDevices")]
        public ObservableCollection<TerminalDeviceModel> TerminalDevices { get; set; }

        [JsonProperty(PropertyName = "physicals")]
        public PhysicalsRootModel Physicals { get; set; }

        [JsonProperty(PropertyName = "zoneTypes")]
        public ObservableCollection<ZoneTypeWithSectionsModel> ZoneTypes { get; set; }

        [JsonProperty(PropertyName = "sectionTypes")]
        public ObservableCollection<SectionTypeModel> SectionTypes { get; set; }
    }

    public class ZoneTypeWithReasonsModel
    {
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }

        [JsonProperty(PropertyName = "alarmReasons")]
        public List<int> AlarmReasons { get; set; }

        /// <summary>
        /// If defaultReason is omitted or null in the JSON, the value stays 0. That 0 must then
        /// appear in AlarmReasons for HaveDefaultReason to be true.
        /// </summary>
        [JsonProperty(PropertyName = "defaultReason", NullValueHandling = NullValueHandling.Ignore)]
        public int DefaultReason { get; set; }

        /// <summary>
        /// True when no reason id equals -1; an empty list also gives true.
        /// </summary>
        public bool HaveReasons => AlarmReasons.All(r => r != -1);
        public bool HaveDefaultReason
        {
            get {
                // A default counts only if it is not -1 and appears in AlarmReasons. For example,
                // with reasons [3, 5], a default of 5 gives true and a default of 4 gives false.
                if (DefaultReason == -1)
                    return false;
                if(AlarmReasons.All(t => t != DefaultReason))
                    return false;
                return true;
            }
        }
    }

    public class ZoneTypeWithSectionsModel
    {
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string? Name { get; set; }

        [JsonProperty(PropertyName = "sectionTypes")]
        public List<int> SectionTypes { get; set; }

        /// <summary>
        /// As with HaveReasons, an empty list gives true and any -1 entry gives false.
        /// </summary>
        public bool HaveSectionTypes => SectionTypes.All(t => t != -1);

        [JsonProperty(PropertyName = "delayable", NullValueHandling = NullValueHandling.Ignore)]
        public int Delayable { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
