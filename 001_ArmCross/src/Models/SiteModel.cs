/*
 * Holds one guarded site read from server JSON and raises change notifications so bound views
 * follow its fields. Extra keeps the raw JSON text and a parsed ExtraModel in step, while
 * DomainName, Contract and DelegatedHere read App's cache and data services each time they are
 * computed. Affects holds the site's states, and SiteDisarmLogic and UpdateColor recompute the
 * "not armed" mark, the colour and the connection flags after those states change. ProcessingModel
 * attaches a device to the site, sharing states with the copy of that device in
 * DataService.Devices down to sections and zones, then has AffectService recompute the site.
 * UpdateModel copies a re-received site's fields in place, and Clone builds on it.
 */
using ArmCross.Interfaces;
using ArmCross.Models.SearchItemModel;
using ArmCross.Services.AffectService;
using ArmCross.Utils.MemorySafer;
using ArmCross.Utils.TimeUtils;
using Newtonsoft.Json;
using ReactiveUI;
using System.Collections.ObjectModel;
using System.Linq;

namespace ArmCross.Models
{
    /// <summary>
    /// A guarded site (SITES) with its own copies of the devices bound to it
    /// </summary>
    public class SiteModel : ModelBase, IDeviceTreeItem<DeviceModel>, IIndividuallyNumbered, ISearchable
    {
        private string name;
        private string comment;
        private string extra;
        private SiteExtraModel extraModel;
        private uint domainId;
        private string domainName;
        private string addressText;
        private AddressModel.AddressModel address;
        private int contractId;
        private int contractStatus;
        private int type;
        private int category;
        private uint delegated;
        private LocationModel location;
        private int districtId;
        private string note;
        private int deployTime;
        /// <summary>
        /// Both collections start empty, so Childrens, IndividualNumber and the connection flags
        /// work before any devices or states arrive.
        /// </summary>
        private ObservableCollection<DeviceModel> devices = new ObservableCollection<DeviceModel>();
        private ObservableCollection<EventModel> affects = new ObservableCollection<EventModel>();

        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name
        {
            get => name;
            set => this.RaiseAndSetIfChanged(ref name, value);
        }

        [JsonProperty("comment")]
        public string Comment
        {
            get => comment;
            set => this.RaiseAndSetIfChanged(ref comment, value);
        }

        /// <summary>
        /// JSON text of ExtraModel
        /// </summary>
        [JsonProperty("extra")]
        public string Extra
        {
            // While ExtraModel is set, the text is rebuilt from it, so edits made through
            // ExtraModel show up in the serialized site; the stored text is returned only when it
            // was blank or failed to parse, e.g. "{bad" gives ExtraModel null and the getter
            // returns "{bad".
            get => ExtraModel != null ? JsonConvert.SerializeObject(ExtraModel) : extra;
            set
            {
                extra = value;
                try
                {
                    // Null or whitespace text gives a null ExtraModel; a JsonException is
                    // swallowed and also leaves ExtraModel null, keeping the raw text.
                    ExtraModel = string.IsNullOrWhiteSpace(value) ? null : JsonConvert.DeserializeObject<SiteExtraModel>(value);
                }
                catch (JsonException)
                {
                    ExtraModel = null;
                }
            }
        }

        [JsonIgnore]
        public SiteExtraModel ExtraModel
        {
            get => extraModel;
            set => this.RaiseAndSetIfChanged(ref extraModel, value);
        }

        [JsonProperty("is_crossing")]
        public uint IsCrossing { get; set; }

        [JsonProperty("domain_id")]
        public uint DomainId
        {
            get => domainId;
            set
            {
                // The cached domain name is cleared on every assignment, even an unchanged one, so
                // the next DomainName read asks the cache again.
                this.RaiseAndSetIfChanged(ref domainId, value);
                domainName = null;
                this.RaisePropertyChanged(nameof(DomainName));
            }
        }

        [JsonProperty("address")]
        public string AddressText
        {
            get => addressText;
            set => this.RaiseAndSetIfChanged(ref addressText, value);
        }

        [JsonIgnore]
        public AddressModel.AddressModel Address
        {
            get => address;
            set
            {
                // Assigning Address also replaces AddressText with its FullAddress, and a null
                // address clears AddressText; Address itself raises no notification.
                address = value;
                AddressText = value?.FullAddress;
            }
        }

        [JsonProperty("contract_id")]
        public int ContractId
        {
            get => contractId;
            set
            {
                this.RaiseAndSetIfChanged(ref contractId, value);
                // Contract is computed from ContractId, so its notification has to be raised by
                // hand.
                this.RaisePropertyChanged(nameof(Contract));
            }
        }

        [JsonProperty("contract_status")]
        public int ContractStatus
        {
            get => contractStatus;
            set => this.RaiseAndSetIfChanged(ref contractStatus, value);
        }

        [JsonProperty("type")]
        public int Type
        {
            get => type;
            set => this.RaiseAndSetIfChanged(ref type, value);
        }

        [JsonProperty("category")]
        public int Category
        {
            get => category;
            set => this.RaiseAndSetIfChanged(ref category, value);
        }

        [JsonProperty("arm_mode")]
        public uint ArmMode { get; set; }

        [JsonProperty("is_delegated")]
        public uint Delegated
        {
            get => delegated;
            set
            {
                this.RaiseAndSetIfChanged(ref delegated, value);
                // DelegatedHere depends on Delegated and is not notified otherwise.
                this.RaisePropertyChanged(nameof(DelegatedHere));
            }
        }

        [JsonProperty("location")]
        public LocationModel Location
        {
            get => location;
            set => this.RaiseAndSetIfChanged(ref location, value);
        }

        [JsonProperty("district_id")]
        public int DistrictId
        {
            get => districtId;
            set => this.RaiseAndSetIfChanged(ref districtId, value);
        }

        [JsonProperty("note")]
        public string Note
        {
            get => note;
            set => this.RaiseAndSetIfChanged(ref note, value);
        }

        /// <summary>
        /// Unix time the site was put under guard (-1: not set)
        /// </summary>
        [JsonProperty("deploy_time")]
        public int DeployTime
        {
            get => deployTime;
            set => this.RaiseAndSetIfChanged(ref deployTime, value);
        }

        [JsonIgnore]
        public string DeployTimeStr => TimeUtils.UnixTimestampToDateTime(DeployTime).ToShortDateString();

        /// <summary>
        /// SVG of the site plan, sent with SITE_SET when saved from the plan editor
        /// </summary>
        [JsonProperty("site_plan", NullValueHandling = NullValueHandling.Ignore)]
        public string SitePlan { get; set; }

        [JsonProperty("devices")]
        public ObservableCollection<DeviceModel> Devices
        {
            get => devices;
            set
            {
                this.RaiseAndSetIfChanged(ref devices, value);
                // Childrens just returns Devices, so replacing the collection has to notify it
                // too.
                this.RaisePropertyChanged(nameof(Childrens));
            }
        }

        [JsonIgnore]
        public ObservableCollection<DeviceModel> Childrens => Devices;

        [JsonIgnore]
        public string DomainName => domainName ??= App.CacheService.CacheController.GetDomain(DomainId)?.Name ?? "";

        /// <summary>
        /// Delegated to the operator's domain by another domain
        /// </summary>
        [JsonIgnore]
        public bool DelegatedHere => Delegated != 0 && App.DataService.Roles != null && App.DataService.Roles.DomainId != DomainId;

        [JsonIgnore]
        public string Contract => GetContractNumberNow();

        /// <summary>
        /// E.g. devices with accounts "12" and "34" give "12, 34"; no devices give "".
        /// </summary>
        [JsonIgnore]
        public string IndividualNumber => string.Join(", ", Devices.Select(d => d.Account));

        /// <summary>
        /// Some device has GSM (null: no devices); see StatusControlViewModel
        /// </summary>
        [JsonIgnore]
        public bool? GSMConnected => Devices.Count == 0 ? null : Devices.Any(d => d.IsOnline && !d.Affects.Any(a => a.Class == 7 && a.Reason == 1 && a.Detector == 21 && a.Active == 1));

        /// <summary>
        /// Same rule as GSMConnected, with detector 22.
        /// </summary>
        [JsonIgnore]
        public bool? EthernetConnected => Devices.Count == 0 ? null : Devices.Any(d => d.IsOnline && !d.Affects.Any(a => a.Class == 7 && a.Reason == 1 && a.Detector == 22 && a.Active == 1));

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
            // Only the first state in Affects counts, so the order of the collection decides what
            // is shown.
            return Affects.FirstOrDefault()?.Description ?? "";
        }

        /// <summary>
        /// Number of the site's contract as the cache has it now
        /// </summary>
        public string GetContractNumberNow()
        {
            // Null when ContractId is 0 or negative, or when the cache has no such contract.
            return ContractId > 0 ? App.CacheService.CacheController.GetContract((uint)ContractId)?.Number : null;
        }

        public void UpdateColor()
        {
            // White when there are no states; the notifications that follow are raised by hand
            // because Affects, GSMConnected and EthernetConnected are not refreshed by the
            // collection changing.
            AffectColorMemory.SetValue(Affects.FirstOrDefault()?.Color ?? "#ffffff");
            this.RaisePropertyChanged(nameof(Affects));
            this.RaisePropertyChanged(nameof(GSMConnected));
            this.RaisePropertyChanged(nameof(EthernetConnected));
        }

        /// <summary>
        /// Site level of AffectService.SectionDisarmLogic: an armed site (class 4 Active 1) loses the
        /// "not armed" mark (99/1), a site with a device carrying that mark gets it
        /// </summary>
        public void SiteDisarmLogic()
        {
            // Only an active class 99 reason 1 state counts as the mark.
            EventModel mark = Affects.FirstOrDefault(a => a.Class == 99 && a.Reason == 1 && a.Active == 1);
            // An armed site drops the mark; an unarmed site that already has it is left as is.
            if (Affects.Any(a => a.Class == 4 && a.Active == 1))
            {
                if (mark != null)
                    Affects.Remove(mark);
            }
            else if (mark == null)
            {
                // The first marked device state found, across all devices, is placed on the site.
                EventModel deviceMark = Devices.SelectMany(d => d.Affects).FirstOrDefault(a => a.Class == 99 && a.Reason == 1 && a.Active == 1);
                if (deviceMark != null)
                {
                    // A local of the interface type is needed because the call takes the site by
                    // ref as IAffected.
                    IAffected site = this;
                    App.AffectService.PlaceAffectOnSite(ref site, deviceMark);
                }
            }
            // Runs even when nothing changed, so the colour and flags are always refreshed.
            UpdateColor();
        }

        public object Clone()
        {
            // The clone gets its own collection but holds the same device objects; Id is set here
            // because UpdateModel does not copy it.
            SiteModel site = new SiteModel { Id = Id, Devices = new ObservableCollection<DeviceModel>(Devices) };
            UpdateModel(ref site, this);
            // A serialize/deserialize round trip gives a separate ExtraModel, so edits to the
            // clone do not reach this site.
            site.ExtraModel = ExtraModel == null ? null : JsonConvert.DeserializeObject<SiteExtraModel>(JsonConvert.SerializeObject(ExtraModel));
            // UpdateModel shares the Location object; here it is replaced by a new one carrying
            // only Lat and Lon.
            site.Location = Location == null ? null : new LocationModel { Lat = Location.Lat, Lon = Location.Lon };
            // SitePlan is not copied by UpdateModel.
            site.SitePlan = SitePlan;
            return site;
        }

        /// <summary>
        /// Copies the data of a site received again (SITE_UPD) into the one in memory; devices are left to DataService
        /// </summary>
        public static void UpdateModel(ref SiteModel site, SiteModel model)
        {
            // Id, Devices, Affects, Address and SitePlan are not copied; every setter raises its
            // own notifications, and Location is shared by reference.
            site.Name = model.Name;
            site.Comment = model.Comment;
            // Goes through the Extra getter and setter, so the target's ExtraModel is parsed again
            // from the text.
            site.Extra = model.Extra;
            site.IsCrossing = model.IsCrossing;
            site.DomainId = model.DomainId;
            site.AddressText = model.AddressText;
            site.ContractId = model.ContractId;
            site.ContractStatus = model.ContractStatus;
            site.Type = model.Type;
            site.Category = model.Category;
            site.ArmMode = model.ArmMode;
            site.Delegated = model.Delegated;
            site.Location = model.Location;
            site.DistrictId = model.DistrictId;
            site.Note = model.Note;
            site.DeployTime = model.DeployTime;
        }

        /// <summary>
        /// Links a device of the site: parent links, and the states (Affects) shared with the device in
        /// DataService.Devices, its sections and zones; then the site takes up the device's states
        /// </summary>
        public static void ProcessingModel(ref DeviceModel device, SiteModel site)
        {
            device.Parent = site;
            DeviceModel.ProcessingModel(device);

            // The id is copied to a local because a ref parameter cannot be used inside the
            // lambda.
            uint deviceId = device.Id;
            DeviceModel inMemory = App.DataService.Devices?.FirstOrDefault(d => d.Id == deviceId);
            // States are exchanged only when DataService.Devices holds a different object with the
            // same Id; a null list, no match, or the same object skips this.
            if (inMemory != null && inMemory != device)
            {
                IAffected dest = device;
                IAffected src = inMemory;
                AffectService.ExchangeAffects(ref src, ref dest);
                // Sections and zones are matched by Id; those missing from the in-memory copy keep
                // their own states.
                foreach (SectionModel section in device.Sections)
                {
                    SectionModel sectionInMemory = inMemory.Sections.FirstOrDefault(s => s.Id == section.Id);
                    if (sectionInMemory == null)
                        continue;
                    IAffected sectionDest = section;
                    IAffected sectionSrc = sectionInMemory;
                    AffectService.ExchangeAffects(ref sectionSrc, ref sectionDest);
                    foreach (ZoneModel zone in section.Zones)
                    {
                        ZoneModel zoneInMemory = sectionInMemory.Zones.FirstOrDefault(z => z.Id == zone.Id);
                        if (zoneInMemory == null)
                            continue;
                        IAffected zoneDest = zone;
                        IAffected zoneSrc = zoneInMemory;
                        AffectService.ExchangeAffects(ref zoneSrc, ref zoneDest);
                    }
                }
            }

            // After the exchange, the site's states are recomputed from its devices, then the
            // colour is refreshed.
            App.AffectService.ProcessingAffectsOnSite(ref site);
            site.UpdateColor();
        }

        public static SiteModel ParseModel(string packet)
        {
            return DozorResponseModel<SiteModel>.ParseModel(packet);
        }

        private SearchItemModel.SearchItemModel searchItem;
        [JsonIgnore]
        public SearchItemModel.SearchItemModel SearchItem => searchItem ??= new SearchItemModel.SearchItemModel { Object = this, ItemId = Id, ItemLabel = Name, Type = SearchItemTypeEnum.Site };

        public bool IsMatch(string criterion, bool isWholeWord)
        {
            // Matches against the id, name, address text and the joined device accounts.
            return SearchMatch.IsMatch(criterion, isWholeWord, Id, Name, AddressText, IndividualNumber);
        }

        public override string ToString()
        {
            // Null when the site has no name.
            return Name;
        }
    }
}
