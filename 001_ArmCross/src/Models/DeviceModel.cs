/*
 * Models a control panel as received from the server and keeps its client-side state: the affects
 * (active events) on the device, the parent links of its sections and zones, and the "not armed"
 * mark taken from the sections. Changes to Affects raise IsOnline and NotArmed notifications.
 * Assigning Sections and deserializing both run ProcessingModel, so sections and zones point back
 * up. The state methods work through App.AffectService and then call DeviceDisarmLogic, which
 * refreshes the color and passes on to SiteDisarmLogic of every site holding this device.
 */
using ArmCross.Interfaces;
using ArmCross.Models.SearchItemModel;
using ArmCross.Services.AffectService;
using ArmCross.Utils.MemorySafer;
using Newtonsoft.Json;
using ReactiveUI;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.Serialization;

namespace ArmCross.Models
{
    /// <summary>
    /// A control panel. DataService.Devices holds one instance per device; every site holds its own copies,
    /// which share the Affects of that instance (SiteModel.ProcessingModel).
    /// </summary>
    public class DeviceModel : ModelBase, IDeviceTreeItem<SectionModel>, ISearchable
    {
        private uint domainId;
        private uint configVersion;
        private ObservableCollection<SectionModel> sections = new ObservableCollection<SectionModel>();
        private ObservableCollection<EventModel> affects;
        /// <summary>
        /// Cache for DomainName; null means the name must be looked up again.
        /// </summary>
        private string domainName;

        public DeviceModel()
        {
            Affects = new ObservableCollection<EventModel>();
        }

        [JsonProperty("id")]
        public uint Id { get; set; }

        [JsonProperty("account")]
        public uint Account { get; set; }

        [JsonProperty("domain_id")]
        public uint DomainId
        {
            get => domainId;
            set
            {
                this.RaiseAndSetIfChanged(ref domainId, value);
                // Dropping the cached name makes the next DomainName read look up the new domain;
                // the notification below prompts bindings to re-read it.
                domainName = null;
                this.RaisePropertyChanged(nameof(DomainName));
            }
        }

        [JsonProperty("config_version")]
        public uint ConfigVersion
        {
            get => configVersion;
            set => this.RaiseAndSetIfChanged(ref configVersion, value);
        }

        [JsonProperty("cluster_id")]
        public uint ClusterId { get; set; }

        [JsonProperty("is_parted")]
        public uint Parted { get; set; }

        [JsonProperty("sections")]
        public ObservableCollection<SectionModel> Sections
        {
            get => sections;
            set
            {
                this.RaiseAndSetIfChanged(ref sections, value);
                this.RaisePropertyChanged(nameof(Childrens));
                ProcessingModel(this);
            }
        }

        [JsonProperty("device_users")]
        public ObservableCollection<DeviceUserModel> DeviceUsers { get; set; } = new ObservableCollection<DeviceUserModel>();

        /// <summary>
        /// The site this copy of the device belongs to (null in DataService.Devices)
        /// </summary>
        [JsonIgnore]
        public SiteModel Parent { get; set; }

        [JsonIgnore]
        public string Name => Account.ToString();

        [JsonIgnore]
        public ObservableCollection<SectionModel> Childrens => Sections;

        /// <summary>
        /// Looked up once and cached; an unknown domain caches "", so it is not retried until
        /// DomainId changes.
        /// </summary>
        [JsonIgnore]
        public string DomainName => domainName ??= App.CacheService.CacheController.GetDomain(DomainId)?.Name ?? "";

        /// <summary>
        /// Scans all sites on each read and matches by Id, so every site holding a copy counts;
        /// with no site list it is empty.
        /// </summary>
        [JsonIgnore]
        public List<SiteModel> Sites => App.DataService.Sites?.Where(s => s.Devices.Any(d => d.Id == Id)).ToList() ?? new List<SiteModel>();

        [JsonIgnore]
        public string SiteNames => string.Join(", ", Sites.Select(s => s.Name));

        /// <summary>
        /// No "device lost" state (class 2, reason 3, detector 8)
        /// </summary>
        [JsonIgnore]
        public bool IsOnline => !Affects.Any(a => a.Class == 2 && a.Reason == 3 && a.Detector == 8 && a.Active == 1);

        /// <summary>
        /// Neither the device nor any of its sections is armed (class 4 Active 1)
        /// </summary>
        [JsonIgnore]
        public bool NotArmed => !Affects.Any(IsArmed) && !Sections.Any(s => s.Affects.Any(IsArmed));

        [JsonIgnore]
        public ObservableCollection<EventModel> Affects
        {
            get => affects;
            set
            {
                if (affects != null)
                    affects.CollectionChanged -= Affects_CollectionChanged;
                this.RaiseAndSetIfChanged(ref affects, value);
                affects.CollectionChanged += Affects_CollectionChanged;
                // Called once with null args so IsOnline and NotArmed are re-read for the new
                // collection's current content.
                Affects_CollectionChanged(affects, null);
            }
        }

        [JsonIgnore]
        public MemorySafer<string> AffectColorMemory { get; set; } = new MemorySafer<string>("#ffffff");

        private static bool IsArmed(EventModel e) => e.Class == 4 && e.Active == 1;

        private static bool IsNotArmedMark(EventModel e) => e.Class == 99 && e.Reason == 1 && e.Active == 1;

        /// <summary>
        /// Only the device's own affects trigger this; section affect changes reach NotArmed
        /// through DeviceDisarmLogic, which raises it explicitly.
        /// </summary>
        private void Affects_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.RaisePropertyChanged(nameof(IsOnline));
            this.RaisePropertyChanged(nameof(NotArmed));
        }

        public string GetState()
        {
            return Affects.FirstOrDefault()?.Description ?? "";
        }

        public void UpdateProperty(string propertyName)
        {
            this.RaisePropertyChanged(propertyName);
        }

        /// <summary>
        /// Json.NET may fill the existing Sections collection instead of calling its setter, so the
        /// parent links are set again once the object is complete.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context)
        {
            ProcessingModel(this);
        }

        /// <summary>
        /// Sets the parent links of the sections and zones of a device just received
        /// </summary>
        public static void ProcessingModel(DeviceModel device)
        {
            foreach (SectionModel section in device.Sections)
            {
                section.Parent = device;
                foreach (ZoneModel zone in section.Zones)
                    zone.Parent = section;
            }
        }

        /// <summary>
        /// Brings the states the client gives to sections (class 99: always guarded, not armed) up to the device
        /// </summary>
        public void DeviceSectionAffects()
        {
            // this cannot be passed by ref, so a local holds it for PlaceAffect.
            IAffected device = this;
            // Each client-made section state other than the 99/1 mark is placed on the device
            // unless the device already has a class 99 affect with that reason; e.g. two sections
            // with 99/2 give the device one 99/2.
            foreach (EventModel affect in Sections.SelectMany(s => s.Affects).Where(a => a.Class == 99 && !IsNotArmedMark(a)).ToList())
            {
                if (!Affects.Any(a => a.Class == 99 && a.Reason == affect.Reason))
                    App.AffectService.PlaceAffect(ref device, affect);
            }
        }

        /// <summary>
        /// Device level of AffectService.SectionDisarmLogic: a device with guard sections and no arming
        /// gets the "not armed" mark (99/1), an armed one loses it; then its sites follow
        /// </summary>
        public void DeviceDisarmLogic()
        {
            EventModel mark = Affects.FirstOrDefault(IsNotArmedMark);
            // Armed: any 99/1 mark is removed. Not armed and unmarked: the first 99/1 found among
            // sections with Detector 1 is placed on the device. Not armed and already marked:
            // nothing changes. E.g. Affects [4 active 1, 99/1] loses the mark.
            if (Affects.Any(IsArmed))
            {
                if (mark != null)
                    Affects.Remove(mark);
            }
            else if (mark == null)
            {
                EventModel sectionMark = Sections.Where(s => s.Detector == 1).SelectMany(s => s.Affects).FirstOrDefault(IsNotArmedMark);
                if (sectionMark != null)
                {
                    IAffected device = this;
                    App.AffectService.PlaceAffect(ref device, sectionMark);
                }
            }
            // The shown color follows the first affect, white when there is none.
            AffectColorMemory.SetValue(Affects.FirstOrDefault()?.Color ?? "#ffffff");
            this.RaisePropertyChanged(nameof(Affects));
            this.RaisePropertyChanged(nameof(NotArmed));
            foreach (SiteModel site in Sites)
                site.SiteDisarmLogic();
        }

        /// <summary>
        /// Drops the states of a removed section (or of removed zones of it)
        /// </summary>
        public void DeviceSectionDeleteAffect(SectionModel section)
        {
            bool sectionGone = !Sections.Contains(section);
            // Class 99 states are left alone. With the section still present, only affects on a
            // zone missing from it go; e.g. with zones 1 and 2 left, an affect on zone 5 is
            // removed and one on zone 0 kept.
            foreach (EventModel affect in Affects.Where(a => a.SectionId == section.Id && a.Class != 99
                && (sectionGone || (a.ZoneId != 0 && !section.Zones.Any(z => z.Id == a.ZoneId)))).ToList())
            {
                IAffected device = this;
                App.AffectService.RemoveAffect(ref device, affect);
                // Sites are read again for every affect; each site loses the same affect and
                // updates its color.
                foreach (SiteModel site in Sites)
                {
                    IAffected siteAffected = site;
                    App.AffectService.RemoveAffect(ref siteAffected, affect);
                    site.UpdateColor();
                }
            }
            DeviceDisarmLogic();
        }

        /// <summary>
        /// A restarted device comes up disarmed
        /// </summary>
        public void AfterReboot()
        {
            IAffected device = this;
            // Armed affects are copied to a list first so the loop does not walk the live
            // collection while affects are removed.
            foreach (EventModel armed in Affects.Where(IsArmed).ToList())
                App.AffectService.RemoveAffect(ref device, armed);
            foreach (SectionModel section in Sections)
            {
                IAffected sectionAffected = section;
                foreach (EventModel armed in section.Affects.Where(IsArmed).ToList())
                    App.AffectService.RemoveAffect(ref sectionAffected, armed);
                // Each section gets its own disarm logic before the device-level pass, which reads
                // the sections' 99/1 marks.
                App.AffectService.SectionDisarmLogic(section);
            }
            DeviceDisarmLogic();
        }

        private SearchItemModel.SearchItemModel searchItem;
        [JsonIgnore]
        public SearchItemModel.SearchItemModel SearchItem => searchItem ??= new SearchItemModel.SearchItemModel { Object = this, ItemId = (int)Id, ItemLabel = Name, Type = SearchItemTypeEnum.Device };

        public bool IsMatch(string criterion, bool isWholeWord)
        {
            // Matches the criterion against the Id and the account-based Name.
            return SearchMatch.IsMatch(criterion, isWholeWord, Id, Name);
        }
    }
}
