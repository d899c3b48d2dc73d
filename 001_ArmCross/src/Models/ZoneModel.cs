/*
 * Models one zone of a device section: its JSON fields, a link to its parent section, and the
 * events currently placed on it. Its number and detector name are derived on each read, from the
 * parent section's number and from the loaded detector classes. Affects holds the events on the
 * zone; the first one's description serves as the zone's state text, and AffectColorMemory keeps a
 * colour that starts as white. The zone can be searched by its name and, when the configuration
 * allows it, by its id.
 */
using ArmCross.Interfaces;
using ArmCross.Models.SearchItemModel;
using ArmCross.Services.AffectService;
using ArmCross.Utils.MemorySafer;
using Newtonsoft.Json;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Linq;

namespace ArmCross.Models
{
    /// <summary>
    /// A zone (detector loop) of a device section
    /// </summary>
    public class ZoneModel : ModelBase, IAffected, IIndividuallyNumbered, ISearchable
    {
        private string name;
        private uint detector;
        private uint delay;
        private string cameraId;
        /// <summary>
        /// Starts as an empty collection, so GetState reads it without a null check.
        /// </summary>
        private ObservableCollection<EventModel> affects = new ObservableCollection<EventModel>();

        [JsonProperty("id")]
        public uint Id { get; set; }

        [JsonProperty("name")]
        public string Name
        {
            get => name;
            set => this.RaiseAndSetIfChanged(ref name, value);
        }

        [JsonProperty("detector")]
        public uint Detector
        {
            get => detector;
            set
            {
                this.RaiseAndSetIfChanged(ref detector, value);
                // DetectorStr depends on Detector, so its change is raised here too.
                this.RaisePropertyChanged(nameof(DetectorStr));
            }
        }

        [JsonProperty("physic")]
        public uint Physics { get; set; }

        [JsonProperty("flags")]
        public uint Flags { get; set; }

        [JsonProperty("delay")]
        public uint Delay
        {
            get => delay;
            set => this.RaiseAndSetIfChanged(ref delay, value);
        }

        [JsonProperty("schedule_id")]
        public uint SheduleId { get; set; }

        [JsonProperty("tracert")]
        public uint Tracert { get; set; }

        /// <summary>
        /// Id of the event that armed/disarmed the zone last
        /// </summary>
        [JsonProperty("arm")]
        public int ArmedEventId { get; set; }

        /// <summary>
        /// Left out of the JSON output while no camera is linked.
        /// </summary>
        [JsonProperty("camera_id", NullValueHandling = NullValueHandling.Ignore)]
        public string CameraId
        {
            get => cameraId;
            set => this.RaiseAndSetIfChanged(ref cameraId, value);
        }

        [JsonProperty("switch_data", NullValueHandling = NullValueHandling.Ignore)]
        public SwitchModel SwitchData { get; set; }

        [JsonIgnore]
        public SectionModel Parent { get; set; }

        /// <summary>
        /// Falls back to the raw detector number while the classes are not loaded or none has this
        /// id.
        /// </summary>
        [JsonIgnore]
        public string DetectorStr => App.ClassesService.Classes?.Detectors?.FirstOrDefault(d => d.Id == Detector)?.Name ?? Detector.ToString();

        /// <summary>
        /// With a parent section numbered "12" and Id 3 this gives "12-3"; without a parent it
        /// gives "-3".
        /// </summary>
        [JsonIgnore]
        public string IndividualNumber => $"{Parent?.IndividualNumber}-{Id}";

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
            // The first event's description, or "" when no event is on the zone.
            return Affects.FirstOrDefault()?.Description ?? "";
        }

        private SearchItemModel.SearchItemModel searchItem;
        [JsonIgnore]
        public SearchItemModel.SearchItemModel SearchItem => searchItem ??= new SearchItemModel.SearchItemModel { Object = this, ItemId = (int)Id, ItemLabel = Name, Type = SearchItemTypeEnum.Zone };

        public bool IsMatch(string criterion, bool isWholeWord)
        {
            // Matches on Name, and on Id only when global search by id is switched on in the
            // configuration.
            return SearchMatch.IsMatch(criterion, isWholeWord, Id, Name);
        }
    }
}
