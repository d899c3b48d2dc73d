/*
 * A device section read from JSON that notifies views of changes, serves as a node of the device
 * tree with its zones as children, and can be found by global search. The Zones setter links each
 * zone back to this section through Parent. Parent supplies the domain name and the account used
 * in IndividualNumber. Affects holds the events now affecting the section, and GetState reads the
 * first of them.
 */
using ArmCross.Interfaces;
using ArmCross.Models.SearchItemModel;
using ArmCross.Utils.MemorySafer;
using Newtonsoft.Json;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Linq;

namespace ArmCross.Models
{
    /// <summary>
    /// A section (partition) of a device; Detector is a SectionDetector (1: guard, armed and disarmed by events)
    /// </summary>
    public class SectionModel : ModelBase, IDeviceTreeItem<ZoneModel>, IIndividuallyNumbered, ISearchable
    {
        private string name;
        private uint scheduleId;
        private uint tracert;
        private uint detector;
        private ObservableCollection<ZoneModel> zones = new ObservableCollection<ZoneModel>();
        private ObservableCollection<EventModel> affects = new ObservableCollection<EventModel>();

        [JsonProperty("id")]
        public uint Id { get; set; }

        [JsonProperty("name")]
        public string Name
        {
            get => name;
            set => this.RaiseAndSetIfChanged(ref name, value);
        }

        [JsonProperty("schedule_id")]
        public uint ScheduleId
        {
            get => scheduleId;
            set => this.RaiseAndSetIfChanged(ref scheduleId, value);
        }

        [JsonProperty("zones")]
        public ObservableCollection<ZoneModel> Zones
        {
            get => zones;
            set
            {
                this.RaiseAndSetIfChanged(ref zones, value);
                // Childrens only returns Zones, so views bound to Childrens must also be told when
                // Zones is replaced.
                this.RaisePropertyChanged(nameof(Childrens));
                // Parent is set only on the zones of the new collection when it is assigned, and a
                // null collection links nothing. Zones added to the collection later are not
                // linked here.
                foreach (ZoneModel zone in zones ?? Enumerable.Empty<ZoneModel>())
                    zone.Parent = this;
            }
        }

        [JsonProperty("tracert")]
        public uint Tracert
        {
            get => tracert;
            set => this.RaiseAndSetIfChanged(ref tracert, value);
        }

        [JsonProperty("flags")]
        public uint Flags { get; set; }

        [JsonProperty("detector")]
        public uint Detector
        {
            get => detector;
            set => this.RaiseAndSetIfChanged(ref detector, value);
        }

        /// <summary>
        /// Id of the event that armed/disarmed the section last
        /// </summary>
        [JsonProperty("arm")]
        public int ArmedEventId { get; set; }

        [JsonIgnore]
        public DeviceModel Parent { get; set; }

        [JsonIgnore]
        public ObservableCollection<ZoneModel> Childrens => Zones;

        [JsonIgnore]
        public string DomainName => Parent?.DomainName;

        /// <summary>
        /// Account 1234 and Id 2 give "1234-2"; with no Parent the result is "-2".
        /// </summary>
        [JsonIgnore]
        public string IndividualNumber => $"{Parent?.Account}-{Id}";

        [JsonIgnore]
        public ObservableCollection<EventModel> Affects
        {
            get => affects;
            set => this.RaiseAndSetIfChanged(ref affects, value);
        }

        [JsonIgnore]
        public MemorySafer<string> AffectColorMemory { get; set; } = new MemorySafer<string>("#ffffff");

        public string GetState()
        {
            // With no affects the state is an empty string.
            return Affects.FirstOrDefault()?.Description ?? "";
        }

        private SearchItemModel.SearchItemModel searchItem;
        /// <summary>
        /// The item is built on first access with the Name of that moment and is then reused. Id is
        /// cast from uint to int.
        /// </summary>
        [JsonIgnore]
        public SearchItemModel.SearchItemModel SearchItem => searchItem ??= new SearchItemModel.SearchItemModel { Object = this, ItemId = (int)Id, ItemLabel = Name, Type = SearchItemTypeEnum.Section };

        public bool IsMatch(string criterion, bool isWholeWord)
        {
            // Only Name is compared, and Id as well when the configuration enables search by id.
            return SearchMatch.IsMatch(criterion, isWholeWord, Id, Name);
        }
    }
}
