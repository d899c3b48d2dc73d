/*
 * Keeps the client's in-memory copies of server data as observable collections that the UI binds
 * to: alarms, malfunctions, devices, sites, events, device-site bindings with their sections and
 * zones, alarm guards, directories, reasons, locales and districts. Fill methods load whole lists,
 * while AddUpdate, Del and Remove methods apply single pushed changes, most of them queued through
 * App.ShellService.AddAction. Events that arrive while preloading are buffered per batch and
 * merged by CollectEvents into one list sorted by descending Id. A reconnect reported by
 * App.NetService rebuilds the collections through RestartDataService. Contracts, users,
 * organizations, contractors and domains are not stored here; they are passed on to subscribers
 * through typed events.
 */
using ArmCross.Extentions.CollectionExtentions;
using ArmCross.Models;
using OperatorLocation = ArmCross.Services.OperatorLocationService.LocationOperator;
using ArmCross.Models.AlarmGuardModel;
using ArmCross.Models.AlarmReasonModel;
using ArmCross.Models.ContractModel;
using ArmCross.Models.OrganizationModel;
using ArmCross.Models.PhoneMaskModel;
using ArmCross.Models.ScheduleEntryModel;
using ArmCross.Services.AffectService;
using ArmCross.Services.ClassesService;
using ArmCross.Services.ResponseService.Responsers.EventResponser;
using ArmCross.Utils.MemorySafer;
using ArmCross.Utils.StringHelper;
using ArmCross.Utils.TimeUtils;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using static ArmCross.Models.ScheduleEntryModel.ScheduleEntryModel;

namespace ArmCross.Services.DataService
{
    /// <summary>
    /// Inherits ModelBase for the ReactiveUI RaiseAndSetIfChanged and RaisePropertyChanged calls
    /// used by the properties and Fill methods.
    /// </summary>
    public class DataService : ModelBase, IService
    {
        /// <summary>
        /// Set to true after the constructor and RestartDataService finish InitCollections, and set
        /// to false by Stop and while a restart rebuilds the collections. FillAlarmGuards throws
        /// while it is false.
        /// </summary>
        public bool HasReady { get; set; } = false;

        public delegate void SitesStatusChangedHandler();
        public delegate void DevicesStatusChangedHandler();
        public delegate void ItemRecievedHandler<T>(T item);
        /// <summary>
        /// Shared by SectionZoneUpdate and SectionZoneRemove. Each of their queued actions takes it
        /// and releases it inside the same lambda, which a Mutex needs because it can only be
        /// released by the thread that acquired it.
        /// </summary>
        private Mutex sectionZoneMutex = new Mutex();

        /// <summary>
        /// Language code that the current events were formatted with.
        /// ClassesService_ClassResourcesReloaded compares it with the configured code to decide
        /// whether the events must be reprocessed.
        /// </summary>
        private string lang;
        private RolesModel roles;
        private ObservableCollection<NewAlarmModel> alarms;
        private ObservableCollection<MalfunctionModel> malfunctions;
        /// <summary>
        /// Only FillLocalesAll adds to this list. Neither InitCollections nor Stop replaces it, so
        /// it keeps its contents across restarts.
        /// </summary>
        public List<LocaleModel> LocalesAll { get; private set; } = new List<LocaleModel>();
        private ObservableCollection<OperatorLocation> operatorLocations;
        private ObservableCollection<LocaleModel> locales;
        private ObservableCollection<ClusterModel> clusters;
        private ObservableCollection<DeviceModel> devices;
        private ObservableCollection<SiteModel> sites;
        /// <summary>
        /// Assigned from outside this class. CompareAffectsFromCache reads it and then passes it to
        /// FillEvents, so it must be set before that call.
        /// </summary>
        public List<EventModel> tempAffects;
        /// <summary>
        /// Also read and trimmed by CompareAffectsFromCache, which removes entries whose Id matches
        /// an affect that is missing from the cached list.
        /// </summary>
        public List<EventModel> tempArmEvents;
        private ObservableCollection<EventModel> events;
        private ObservableCollection<Schedule> schedules;
        private ObservableCollection<DeviceSiteModel> deviceSites;
        private ObservableCollection<AlarmGuardModel> alarmGuards;
        private ObservableCollection<DirectoryResourceTypeModel> directoryTypes;
        private ObservableCollection<DirectoryResourceModel> directory;
        private ObservableCollection<AlarmReasonModel> reasons;
        private PhoneMasksCollectionModel phoneMasks;
        private ObservableCollection<DistrictModel> districts;
        



        /// <summary>
        /// Starts true. While it is true, FillEvents buffers each batch in EventLists instead of
        /// adding it to events. PreloaderService_Loaded clears it.
        /// </summary>
        public bool preloading = true;
        /// <summary>
        /// Holds one list per FillEvents batch received during preloading. CollectEvents consumes
        /// the batches and sets this field to null.
        /// </summary>
        private List<List<EventModel>> EventLists = new List<List<EventModel>>();

        /// <summary>
        /// The collections are created before HasReady is raised, so any reader that checks the
        /// flag finds them initialized. The language is captured here as the baseline for later
        /// resource reloads.
        /// </summary>
        public DataService()
        {
            InitCollections();
            HasReady = true;
            lang = App.ConfigurationService.Shell_LanguageCode;
            App.NetService.ChangeNetStatus += NetServiceChangeStatus;
        }

        /// <summary>
        /// Unsubscribes itself, so the switch from buffered to direct event loading happens once
        /// per subscription.
        /// </summary>
        public void PreloaderService_Loaded(object sender, EventArgs e)
        {
            preloading = false;
            App.PreloaderService.Loaded -= PreloaderService_Loaded;
        }

        /// <summary>
        /// Builds a fresh events collection from the preload batches. The field is assigned
        /// directly, so no "Events" change is raised here. If EventLists is already null, for
        /// example on a second call, events ends up empty.
        /// </summary>
        public void CollectEvents()
        {
            events = new ObservableCollection<EventModel>();

            List<EventModel> collectiveList = new List<EventModel>();
            if (EventLists != null)
            {
                foreach (List<EventModel> list in EventLists)
                {
                    List<DomainModel> domainsCheckIn = new List<DomainModel>();
                    // CheckEventsForHidden filters the list in place and returns the same list.
                    // The first call does the removal, and the two later calls on the same batch
                    // find nothing more to remove. All batches share one domainsCheckIn list
                    // within an iteration, and SetFields receives it by ref.
                    foreach (var it in CheckEventsForHidden(list))
                    {
                        it.SetFields(ref domainsCheckIn);
                    }
                    EventResponser.ProcessEvents(CheckEventsForHidden(list));
                    collectiveList.AddRange(CheckEventsForHidden(list));
                }
            }

            // Example of the merge: batches [5,3] and [4,3] give [5,3,4,3], which this line sorts
            // to [5,4,3,3], and the loop below keeps [5,4,3].
            collectiveList = new List<EventModel>(collectiveList.OrderByDescending(it => it.Id));

            collectiveList = CheckEventsForHidden(collectiveList);

            // The Id check is a linear scan for each item. Because the list is sorted, the first
            // of several equal Ids wins, and OrderByDescending keeps the earlier batch's item
            // first.
            collectiveList.ForEach(it =>
            {
                if (!events.Any(o => o.Id == it.Id)) events.Add(it);
            });
            // Drops the buffered batches and the merged list once their items are in events.
            EventLists = null;
            collectiveList = null;
        }

        /// <summary>
        /// Mutates the given list and returns that same instance, and a null list is returned
        /// unchanged. Each enabled journal setting removes the events whose Class, Reason and
        /// Detector values match its fixed triple.
        /// </summary>
        public List<EventModel> CheckEventsForHidden(List<EventModel> list)
        {
            if (list != null)
            {
                if (App.ConfigurationService.EventJournal_ShowChargeBattery)
                    list.RemoveAll(it => it.Class == 2 && it.Reason == 50 && it.Detector == 8);

                if (App.ConfigurationService.EventJournal_ShowBuffer)
                    list.RemoveAll(it => it.Class == 2 && it.Reason == 51 && it.Detector == 19);

                if (App.ConfigurationService.EventJournal_ShowFailureBattery)
                    list.RemoveAll(it => it.Class == 2 && it.Reason == 12 && it.Detector == 8);
            }
            return list;
        }

        /// <summary>
        /// Keeps events ordered by descending Id. A larger Id goes to the front, a smaller one to
        /// the end, and otherwise the loop looks for the strict gap. Example: with [9,7,4], Id 8
        /// passes both end checks, and at i=1 it finds 7 &lt; 8 &lt; 9 and is inserted, giving
        /// [9,8,7,4]. An Id already present is never inserted, either because the loop returns on a
        /// match or because no strict gap exists.
        /// </summary>
        private void AddEventOrderedById(EventModel ev)
        {
            if (events.Count == 0) events.Add(ev);
            else
            {
                if (ev.Id > events.First().Id)
                    events.Insert(0, ev);
                else if (ev.Id < events.Last().Id)
                    events.Add(ev);
                else
                {
                    for (int i = 1; i < events.Count; i++)
                    {
                        if (events[i].Id == ev.Id) return;
                        if (events[i].Id < ev.Id && events[i - 1].Id > ev.Id)
                        {
                            events.Insert(i, ev);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raised after every class-resource reload, whether or not the language changed.
        /// </summary>
        public event EventHandler EventsChanged;

        /// <summary>
        /// Runs only the reprocessing when the configured language differs from the stored one.
        /// Each event is passed by ref to ClassesService.ProcessingEvent and then refilled through
        /// SetFields, sharing one domainsCheckIn list across all events.
        /// </summary>
        public void ClassesService_ClassResourcesReloaded(object sender, EventArgs e)
        {
            if (lang != App.ConfigurationService.Shell_LanguageCode)
            {
                lang = App.ConfigurationService.Shell_LanguageCode;
                List<DomainModel> domainsCheckIn = new List<DomainModel>();
                for (int i = 0; i < events.Count; i++)
                {
                    EventModel model = events[i];
                    App.ClassesService.ProcessingEvent(ref model, true);
                    model.SetFields(ref domainsCheckIn);
                }
            }
            EventsChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Sets the main collections to null and clears HasReady. Guards, directories, reasons,
        /// operator locations and phone masks keep their contents. Methods that touch the nulled
        /// fields need InitCollections to run again, through RestartDataService, before they are
        /// called.
        /// </summary>
        public void Stop()
        {
            clusters = null;
            devices = null;
            sites = null;
            events = null;
            deviceSites = null;
            districts = null;
            alarms = null;
            malfunctions = null;
            locales = null;
            schedules = null;
            HasReady = false;
        }

        /// <summary>
        /// Creates new collection instances rather than clearing the old ones, and raises no
        /// property change. Views that still hold the previous instances keep them until they read
        /// the properties again. Phone masks are reloaded from disk on every call.
        /// </summary>
        private void InitCollections()
        {
            clusters = new ObservableCollection<ClusterModel>();
            devices = new ObservableCollection<DeviceModel>();
            sites = new ObservableCollection<SiteModel>();
            events = new ObservableCollection<EventModel>();
            deviceSites = new ObservableCollection<DeviceSiteModel>();
            districts = new ObservableCollection<DistrictModel>();
            alarms = new ObservableCollection<NewAlarmModel>();
            malfunctions = new ObservableCollection<MalfunctionModel>();
            locales = new ObservableCollection<LocaleModel>();
            schedules = new ObservableCollection<Schedule>();
            alarmGuards = new ObservableCollection<AlarmGuardModel>();
            directoryTypes = new ObservableCollection<DirectoryResourceTypeModel>();
            directory = new ObservableCollection<DirectoryResourceModel>();
            reasons = new ObservableCollection<AlarmReasonModel>();
            operatorLocations = new ObservableCollection<OperatorLocation>();
            LoadPhoneMasks();
        }

        /// <summary>
        /// Only the Reconnected status has an effect. The restart is queued on the shell action
        /// queue rather than run on the notifying thread.
        /// </summary>
        private void NetServiceChangeStatus(NetService.NetStatus status, string message = null)
        {
            if (status == NetService.NetStatus.Reconnected)
            {
                //restart dataservice
                App.ShellService.AddAction(RestartDataService);
            }
        }

        /// <summary>
        /// HasReady is lowered around the rebuild, so FillAlarmGuards throws if it runs in between.
        /// Roles, lang, preloading, EventLists and LocalesAll are not reset.
        /// </summary>
        public void RestartDataService()
        {
            HasReady = false;
            InitCollections();
            HasReady = true;
        }

        public RolesModel Roles
        {
            get => roles;
            set => this.RaiseAndSetIfChanged(ref roles, value);
        }

        /// <summary>
        /// Roles is assigned first, which raises its change notification before hotkeys are bound
        /// and the account service loads the roles.
        /// </summary>
        public void SetRoles(RolesModel roles)
        {
            Roles = roles;
            App.HotkeyService.BindPersistKeys();
            App.AccountService.RolesLoad();
        }

        #region Alarms

        public ObservableCollection<NewAlarmModel> Alarms => alarms;

        /// <summary>
        /// Runs on the caller's thread, unlike the queued single-alarm updates. The "Alarms"
        /// notification is raised even though the collection instance does not change.
        /// </summary>
        public void FillAlarms(List<NewAlarmModel> _alarms)
        {
            alarms.FillCollection(_alarms);
            this.RaisePropertyChanged("Alarms");
        }

        /// <summary>
        /// The update is queued. Any exception inside it is logged by message only and swallowed,
        /// so a failed update leaves the collection as it was at the point of failure.
        /// </summary>
        public void AddUpdateAlarm(NewAlarmModel alarmModel)
        {
            App.ShellService.AddAction(() =>
            {
                try
                {
                    alarms.AddUpdateInCollection(alarmModel);
                    this.RaisePropertyChanged("Alarms");
                }
                catch (Exception ex)
                {
                    App.LogService.Print($"Exception AddUpdate error: {ex.Message}");
                }

            });
        }

        /// <summary>
        /// Delegates to the Id overload, so only the AlarmId of the passed model is used.
        /// </summary>
        public void DeleteAlarm(NewAlarmModel _alarm)
        {
            DeleteAlarm(_alarm.AlarmId);
        }

        /// <summary>
        /// The lookup runs on the caller's thread and the removal is queued. An unknown Id returns
        /// without queuing anything. The queued Remove works on the instance found here.
        /// </summary>
        public void DeleteAlarm(int alarmId)
        {
            NewAlarmModel alarm4delete = alarms.FirstOrDefault(t => t.AlarmId == alarmId);
            if (alarm4delete == null) return;
            App.ShellService.AddAction(() =>
            {
                alarms.Remove(alarm4delete);
                this.RaisePropertyChanged("Alarms");
            });
        }

        #endregion

        #region Malfunctions

        public ObservableCollection<MalfunctionModel> Malfunctions => malfunctions;

        /// <summary>
        /// Unlike FillAlarms, this load is queued on the shell action queue.
        /// </summary>
        public void FillMalfunctions(List<MalfunctionModel> malfunctionsToAdd)
        {
            App.ShellService.AddAction(() =>
            {
                malfunctions.FillCollection(malfunctionsToAdd);
                this.RaisePropertyChanged("Malfunctions");
            });
        }

        public void AddUpdateMalfunction(MalfunctionModel malfunction)
        {
            App.ShellService.AddAction(() =>
            {
                try
                {
                    malfunctions.AddUpdateInCollection(malfunction);
                    this.RaisePropertyChanged("Malfunctions");
                }
                catch (Exception ex)
                {
                    App.LogService.Print($"Exception AddUpdate error: {ex.Message}");
                }

            });
        }

        /// <summary>
        /// Matches by Id. The search happens before queuing, and a missing malfunction makes the
        /// call a no-op.
        /// </summary>
        public void DeleteMalfunction(MalfunctionDeleteModel delMalfunction)
        {
            MalfunctionModel malfunctionToDelete = malfunctions.FirstOrDefault(m => m.Id == delMalfunction.Id);
            if (malfunctionToDelete == null) return;
            App.ShellService.AddAction(() =>
            {
                malfunctions.Remove(malfunctionToDelete);
                this.RaisePropertyChanged("Malfunctions");
            });
        }

        #endregion

        #region Contracts

        /// <summary>
        /// Nothing is stored. A non-null contract is handed to ContractAddedUpdated subscribers
        /// from within the shell queue, and a null one is ignored.
        /// </summary>
        public void AddUpdateContract(ContractModel contract)
        {
            if (contract != null)
            {
                App.ShellService.AddAction(() =>
                {
                    ContractAddedUpdated?.Invoke(contract);
                });
            }
        }

        /// <summary>
        /// Raised from the shell action queue by AddUpdateContract.
        /// </summary>
        public event ItemRecievedHandler<ContractModel> ContractAddedUpdated;

        #endregion

        #region Users

        /// <summary>
        /// Same forwarding pattern as contracts: a non-null user goes to UserAddedUpdated from
        /// within the queue.
        /// </summary>
        public void AddUpdateUser(UserModel user)
        {
            if (user != null)
            {
                App.ShellService.AddAction(() =>
                {
                    UserAddedUpdated?.Invoke(user);
                });
            }
        }

        public event ItemRecievedHandler<UserModel> UserAddedUpdated;

        #endregion

        #region OperatorLocations

        public ObservableCollection<OperatorLocation> OperatorLocations => operatorLocations;

        /// <summary>
        /// Runs on the caller's thread and raises "OperatorLocations" afterwards.
        /// </summary>
        public void FillOperatorLocations(List<OperatorLocation> locations)
        {
            operatorLocations.FillCollection(locations);
            this.RaisePropertyChanged("OperatorLocations");
        }

        /// <summary>
        /// Keyed by OperatorId. An existing entry is removed and the new model is appended, so a
        /// replaced location moves to the end of the collection. No property change is raised here.
        /// </summary>
        public void AddUpdateOperatorLocation(OperatorLocation operatorLocationModel)
        {
            App.ShellService.AddAction(() =>
            {
                OperatorLocation user = operatorLocations.FirstOrDefault(u => u.OperatorId == operatorLocationModel.OperatorId);
                if (user != null)
                {
                    OperatorLocations.Remove(user);
                    OperatorLocations.Add(operatorLocationModel);
                }
                else
                {
                    OperatorLocations.Add(operatorLocationModel);
                }
            });
        }

        /// <summary>
        /// ObservableCollection.Remove uses the item's equality, so the passed instance must
        /// compare equal to the stored one for anything to be removed.
        /// </summary>
        public void DelOperatorLocation(OperatorLocation operatorLocationModel)
        {
            App.ShellService.AddAction(() =>
            {
                OperatorLocations.Remove(operatorLocationModel);
            });
        }

        #endregion

        #region Organization

        /// <summary>
        /// A non-null organization is forwarded to OrganizationAddedUpdated inside the shell queue.
        /// Nothing is kept here.
        /// </summary>
        public void AddUpdateOrganization(OrganizationModel organization)
        {
            if (organization != null)
            {
                App.ShellService.AddAction(() =>
                {
                    OrganizationAddedUpdated?.Invoke(organization);
                });
            }
        }

        public event ItemRecievedHandler<OrganizationModel> OrganizationAddedUpdated;

        #endregion

        #region Contractors

        /// <summary>
        /// A non-null contractor is forwarded to ContractorAddedUpdated inside the shell queue.
        /// </summary>
        public void AddUpdateContractor(ContragentModel contractor)
        {
            if (contractor != null)
            {
                App.ShellService.AddAction(() =>
                {
                    ContractorAddedUpdated?.Invoke(contractor);
                });
            }
        }

        public event ItemRecievedHandler<ContragentModel> ContractorAddedUpdated;

        #endregion

        #region Locales

        public ObservableCollection<LocaleModel> Locales => locales;

        /// <summary>
        /// Replaces the contents in place, keeping the same collection instance. A null list throws
        /// at ForEach.
        /// </summary>
        public void FillLocales(List<LocaleModel> _locales)
        {
            if (locales.Count > 0) locales.Clear();
            _locales.ForEach(locale =>
            {
                locales.Add(locale);
            });
            this.RaisePropertyChanged("Locales");
        }

        /// <summary>
        /// Appends without clearing, so each call adds to whatever earlier calls added.
        /// </summary>
        public void FillLocalesAll(List<LocaleModel> _locales)
        {
            _locales.ForEach(item =>
            {
                LocalesAll.Add(item);
            });
            this.RaisePropertyChanged("LocalesAll");

        }
        #endregion

        #region Domains

        /// <summary>
        /// A non-null domain is forwarded to DomainAddedUpdated from within the shell queue.
        /// </summary>
        public void AddUpdateDomain(DomainModel domain)
        {
            if (domain != null)
            {
                App.ShellService.AddAction(() =>
                {
                    DomainAddedUpdated?.Invoke(domain);
                });
            }

        }

        public event ItemRecievedHandler<DomainModel> DomainAddedUpdated;

        #endregion

        #region Clusters

        public ObservableCollection<ClusterModel> Clusters => clusters;

        /// <summary>
        /// Clears and reloads on the caller's thread, preserving the input order.
        /// </summary>
        public void FillClusters(List<ClusterModel> _clusters)
        {
            if (clusters.Count > 0) clusters.Clear();
            _clusters.ForEach(cluster =>
            {
                clusters.Add(cluster);
            });
            this.RaisePropertyChanged("Clusters");
        }

        /// <summary>
        /// Every call throws, with a message taken from the "notImplemented" string resource.
        /// </summary>
        public void AddUpdateCluster(ClusterModel cluster)
        {
            throw new Exception(App.StringResourcesService["notImplemented"]);
        }

        #endregion

        #region Devices

        /// <summary>
        /// The setter raises a change notification only when a different instance is assigned.
        /// </summary>
        public ObservableCollection<DeviceModel> Devices { get => devices; set => this.RaiseAndSetIfChanged(ref devices, value); }
        public event DevicesStatusChangedHandler OnDevicesStatusChangedHandler;

        /// <summary>
        /// All work happens inside the queued action. The exact same instance is skipped, while a
        /// different instance with the same Id replaces the stored one. Afterwards the device's
        /// recent events, its affects and full alarm and malfunction lists are requested.
        /// </summary>
        public void AddDevice(DeviceModel newDevice)
        {
            App.ShellService.AddAction(() =>
            {
                if (newDevice != null)
                {
                    if (!Devices.Any(d => d == newDevice))
                    {
                        DeviceModel oldDevice = Devices.FirstOrDefault(d => d.Id == newDevice.Id);
                        if (oldDevice != null) //if device with this Id already exists
                        {
                            Devices.Remove(oldDevice); //replace it
                        }

                        AddDeviceOrderedById(newDevice);

                        // The events window is Events_HoursLimit hours back from now. Example:
                        // with a limit of 24 at 12:00, events are requested from 12:00 the
                        // previous day, passed as a Unix timestamp cast to uint.
                        DateTime limit = DateTime.Now.AddHours(-1 * App.ConfigurationService.Events_HoursLimit);
                        uint timestamp = (uint)TimeUtils.DateTimeToUnixTimestamp(limit);
                        App.RequestService.GetDeviceEvents(newDevice.Id, timestamp);

                        App.RequestService.GetDeviceAffects(newDevice.Id);

                        App.RequestService.AlarmsRequest();
                        App.RequestService.MalfunctionsRequest();

                        DeviceModel.ProcessingModel(newDevice);

                        OnDevicesStatusChangedHandler?.Invoke();
                    }
                }
            });
        }

        /// <summary>
        /// Queued. The device's events are removed before the device, so the journal never shows
        /// events whose device is already gone.
        /// </summary>
        public void DelDevice(DeviceModel device)
        {
            App.ShellService.AddAction(() =>
            {
                //для удаления устройства подсистема Event самостоятельно удаляет соответствующие события
                Events.RemoveAll(ev => ev.DeviceId == device.Id);
                Devices.Remove(device);
                OnDevicesStatusChangedHandler?.Invoke();
            });
        }

        /// <summary>
        /// Queued. The collection is cleared, and each device is then placed by
        /// AddDeviceOrderedById rather than in input order.
        /// </summary>
        public void FillDevices(List<DeviceModel> _devices)
        {
            App.ShellService.AddAction(() =>
            {
                if (devices.Count > 0) devices.Clear();
                _devices.ForEach(dev =>
                {
                    AddDeviceOrderedById(dev);
                });
                this.RaisePropertyChanged("Devices");
                OnDevicesStatusChangedHandler?.Invoke();
            });
        }

        /// <summary>
        /// Keeps devices ascending by Account, despite the method's name. Example: with Accounts
        /// [10,20,30], 25 passes both end checks and is inserted at i=2. A device whose Account
        /// equals one already present finds no strict gap and is not added, unless the collection
        /// is empty.
        /// </summary>
        private void AddDeviceOrderedById(DeviceModel dev)
        {
            if (devices == null) devices = new ObservableCollection<DeviceModel>();

            if (devices.Count == 0) devices.Add(dev);
            else
            {
                if (dev.Account < devices.First().Account)
                    devices.Insert(0, dev);
                else if (dev.Account > devices.Last().Account)
                    devices.Add(dev);
                else
                {
                    int i = 1;
                    while (i < devices.Count)
                    {
                        if (devices[i].Account > dev.Account && devices[i - 1].Account < dev.Account)
                        {
                            devices.Insert(i, dev);
                        }
                        i++;
                    }
                }
            }
        }


        /// <summary>
        /// The empty check runs on the caller's thread, before queuing. Only ConfigVersion is
        /// copied, and the notification is raised for "DeviceType" so that bindings depending on it
        /// refresh.
        /// </summary>
        public void UpdateDeviceFW(DeviceFW model)
        {
            if (devices.Count == 0) return;
            App.ShellService.AddAction(() =>
            {
                DeviceModel device = devices.FirstOrDefault(it => it.Id == model.Id);
                if (device != null)
                {
                    device.ConfigVersion = model.ConfigVersion;

                    device.UpdateProperty("DeviceType");
                }
            });
        }

        #endregion

        #region Sites

        /// <summary>
        /// The setter raises a change notification only when the instance changes.
        /// </summary>
        public ObservableCollection<SiteModel> Sites { get => sites; set => this.RaiseAndSetIfChanged(ref sites, value); }
        public event SitesStatusChangedHandler OnSitesStatusChanged;
        /// <summary>
        /// Lets other code raise OnSitesStatusChanged without changing any site.
        /// </summary>
        public void RiseOnSitesStatusChanged()
        {
            OnSitesStatusChanged?.Invoke();
        }
        /// <summary>
        /// Runs on the caller's thread, unlike FillDevices. Sites are placed by ascending Id, not
        /// in input order.
        /// </summary>
        public void FillSites(List<SiteModel> _sites)
        {

            if (sites.Count > 0) sites.Clear();
            _sites.ForEach(it =>
            {
                AddSiteOrderedById(it);
            });

            this.RaisePropertyChanged("Sites");
            OnSitesStatusChanged?.Invoke();
        }

        /// <summary>
        /// Keeps sites ascending by Id, with the same rules as AddDeviceOrderedById: ends first,
        /// then a strict gap. An Id equal to an existing one is not added, unless the collection is
        /// empty.
        /// </summary>
        private void AddSiteOrderedById(SiteModel site)
        {
            if (sites == null) sites = new ObservableCollection<SiteModel>();

            if (sites.Count == 0) sites.Add(site);
            else
            {
                if (site.Id < sites.First().Id)
                    sites.Insert(0, site);
                else if (site.Id > sites.Last().Id)
                    sites.Add(site);
                else
                {
                    int i = 1;
                    while (i < sites.Count)
                    {
                        if (sites[i].Id > site.Id && sites[i - 1].Id < site.Id)
                        {
                            sites.Insert(i, site);
                        }
                        i++;
                    }
                }
            }
        }

        /// <summary>
        /// A null model is ignored. An unknown site is inserted in Id order, and the devices it
        /// lists refresh their SiteNames. A known site is updated in place. In both cases every
        /// device of the incoming model is then run through SiteModel.ProcessingModel, and
        /// OnSitesStatusChanged is raised.
        /// </summary>
        public void SiteUpdateHandler(SiteModel model)
        {
            if (model == null) return;
            App.ShellService.AddAction(() =>
            {
                // Новый объект, которого ещё нет в памяти
                if (!Sites.Any(s => s.Id == model.Id))
                {
                    AddSiteOrderedById(model);
                    this.RaisePropertyChanged("Sites");
                    IEnumerable<DeviceModel> ds = Devices.Where(d => model.Devices.Any(sd => sd.Id == d.Id));
                    foreach (DeviceModel device in ds)
                    {
                        device.UpdateProperty("SiteNames");
                    }
                }
                else
                {
                    SiteModel siteInMemory = Sites.FirstOrDefault(s => s.Id == model.Id);

                    // A contract is looked up only for a non-negative ContractId, and its status
                    // is copied onto the incoming model before it is merged.
                    ContractModel contract = model.ContractId >= 0 ? App.CacheService.CacheController.GetContract((uint)model.ContractId) : null;
                    if (contract != null) model.ContractStatus = (int)contract.StatusId.Value;
                    // siteInMemory is passed by ref, so UpdateModel could replace the reference.
                    // The device comparison below uses whatever it holds afterwards.
                    SiteModel.UpdateModel(ref siteInMemory, model);

                    // Новые устройства назначаются на объект, отсутствующие снимаются с него
                    if (model.Devices.Count > siteInMemory.Devices.Count)
                    {
                        List<DeviceModel> assignedDevices = model.Devices.Where(d => siteInMemory.Devices.All(dm => dm.Id != d.Id)).ToList();
                        foreach (DeviceModel assignedDevice in assignedDevices)
                        {
                            DeviceAssignSite((int)assignedDevice.Id, model);
                        }
                    }
                    else if (model.Devices.Count < siteInMemory.Devices.Count)
                    {
                        List<DeviceModel> revokedDevices = siteInMemory.Devices.Where(dm => model.Devices.All(d => d.Id != dm.Id)).ToList();
                        foreach (DeviceModel revokedDevice in revokedDevices)
                        {
                            DeviceRevokeSite((int)revokedDevice.Id, model.Id);
                        }
                    }

                    // These three fields are copied explicitly after UpdateModel, and only when
                    // they differ.
                    if (model.DistrictId != siteInMemory.DistrictId)
                        siteInMemory.DistrictId = model.DistrictId;
                    if (model.DeployTime != siteInMemory.DeployTime)
                        siteInMemory.DeployTime = model.DeployTime;
                    if (model.Note != siteInMemory.Note)
                        siteInMemory.Note = model.Note;

                }

                for (int i = 0; i < model.Devices.Count; i++)
                {
                    DeviceModel device = model.Devices[i];
                    SiteModel.ProcessingModel(ref device, model);
                }
                OnSitesStatusChanged?.Invoke();
            });
        }

        //Работа с сайтами и устройствами.
        private void DeviceRevokeSite(int deviceId, int siteId)
        {
            // Works through App.DataService rather than this. The site's affects and its device
            // entry for this device are removed, and the site is recolored. The site's remembered
            // color then comes from a remaining device's first affect, or "#ffffff" when that
            // device has no affects.
            SiteModel site = App.DataService.Sites.FirstOrDefault(s => s.Id == siteId);
            DeviceModel oldDevice = App.DataService.Devices.FirstOrDefault(d => d.Id == deviceId);

            site.Affects.RemoveAll(e => e.DeviceId == deviceId);
            site.Devices.RemoveAll(d => d.Id == deviceId);
            site.UpdateColor();
            site.RaisePropertyChanged("Affects");

            DeviceModel device = site.Devices.FirstOrDefault(d => d.Id != deviceId);
            if (device != null)
                site.AffectColorMemory.SetValue(device.Affects.FirstOrDefault()?.Color ?? "#ffffff");
            if (oldDevice != null)
            {
                oldDevice.UpdateProperty("SiteNames");
            }

        }

        /// <summary>
        /// The device object comes from the incoming site model and gets the in-memory site as its
        /// parent. A device not yet in Devices is added and its events requested. Otherwise the
        /// card reuses the in-memory device's affect collections and color memory, so changes show
        /// up in both places.
        /// </summary>
        private void DeviceAssignSite(int deviceId, SiteModel site)
        {
            DeviceModel deviceInMemory = App.DataService.Devices.FirstOrDefault(d => d.Id == deviceId);
            SiteModel siteInmemory = App.DataService.Sites.FirstOrDefault(s => s.Id == site.Id);

            DeviceModel device = site.Devices.FirstOrDefault(d => d.Id == deviceId);
            device.Parent = siteInmemory;

            if (deviceInMemory == null)
            {
                // AddDevice queues its own action, so the device is added after the current action
                // finishes.
                App.DataService.AddDevice(device);
                // ТУТ НУЖНО ГРУЗИТЬ СОБЫТИЯ, НА СЛУЧАЙ ЕСЛИ МЫ ТОЛЬКО ЧТО НАЗНАЧИЛИ УСТРОЙСТВО
                DateTime limit = DateTime.Now.AddHours(-1 * App.ConfigurationService.Events_HoursLimit);
                uint timestamp = (uint)TimeUtils.DateTimeToUnixTimestamp(limit);
                App.RequestService.GetDeviceEvents(device.Id, timestamp);
            }
            else
            {
                // Every section and zone of the incoming device must exist by Id on the in-memory
                // device. A missing one leaves secInmemory or zoneInmemory null, and the next line
                // throws.
                device.AffectColorMemory = deviceInMemory.AffectColorMemory;
                device.Affects = deviceInMemory.Affects;

                foreach (var _secInModel in device.Sections)
                {
                    _secInModel.Parent = device;

                    SectionModel secInmemory = deviceInMemory.Sections.FirstOrDefault(s => s.Id == _secInModel.Id);
                    _secInModel.AffectColorMemory = secInmemory.AffectColorMemory;
                    _secInModel.Affects = secInmemory.Affects;

                    foreach (var _zoneInModel in _secInModel.Zones)
                    {
                        _zoneInModel.Parent = _secInModel;
                        ZoneModel zoneInmemory = secInmemory.Zones.FirstOrDefault(z => z.Id == _zoneInModel.Id);
                        _zoneInModel.AffectColorMemory = zoneInmemory.AffectColorMemory;
                        _zoneInModel.Affects = zoneInmemory.Affects;
                    }
                }
            }

            // Affect processing and recoloring run only after the device is attached, so the site
            // sees it.
            siteInmemory.Devices.Add(device);
            App.AffectService.ProcessingAffectsOnSite(ref siteInmemory);
            siteInmemory.UpdateColor();
            if (deviceInMemory != null)
                deviceInMemory.UpdateProperty("SiteNames");
        }

        /// <summary>
        /// Queued. Removes the site's affects that belong to this site, then every device whose
        /// only site is this one, then the site itself. Devices shared with other sites are kept.
        /// </summary>
        public void DelSite(SiteModel model)
        {
            App.ShellService.AddAction(() =>
            {
                var affetcsForRemove = model.Affects.Where(a => a.Sites.Any(i => i.Id == model.Id));
                foreach (EventModel af in affetcsForRemove.ToList())
                {
                    model.Affects.Remove(af);
                }

                var devicesForDelete = new List<DeviceModel>();

                foreach (DeviceModel d in Devices)
                {
                    if (d.Sites.Count == 1 && d.Sites[0].Id == model.Id) devicesForDelete.Add(d);
                }

                foreach (DeviceModel d in devicesForDelete)
                {
                    Devices.Remove(d);
                }

                Sites.Remove(model);
                OnSitesStatusChanged?.Invoke();
            });

        }

        #endregion

        #region Events

        /// <summary>
        /// The setter raises a change notification only when a different instance is assigned.
        /// </summary>
        public ObservableCollection<EventModel> Events { get => events; set => this.RaiseAndSetIfChanged(ref events, value); }

        /// <summary>
        /// After preloading, models are appended. If the collection was empty beforehand, the
        /// result is re-sorted by descending Id and deduplicated: [3,7,7,5] becomes [7,5,3]. A
        /// non-empty collection gets the new items appended as given. During preloading the batch
        /// is only buffered, and the preloader's last Id and running count are updated.
        /// </summary>
        public void FillEvents(List<EventModel> models)
        {
            // A null events field, for example after Stop, is recreated here rather than
            // dereferenced.
            if (events == null) events = new ObservableCollection<EventModel>();
            bool isEmptyList = events.Count == 0;


            if (!preloading)
            {
                models.ForEach(it =>
                {
                    events.Add(it);
                });

                if (isEmptyList)
                {
                    List<EventModel> tempList = new List<EventModel>(events.OrderByDescending(it => it.Id));
                    events.Clear();
                    tempList.ForEach(it =>
                    {
                        if (!events.Any(o => o.Id == it.Id)) events.Add(it);
                    });
                }
            }

            else
            {
                EventModel eventModel = models.LastOrDefault();
                // lastEventId takes the Id of the batch's last item, so it depends on the order
                // the batch arrived in.
                if (eventModel != null) App.PreloaderService.lastEventId = eventModel.Id;
                App.PreloaderService.loadedEventsCount += models.Count;
                EventLists.Add(models);
            }

            this.RaisePropertyChanged("Events");


        }

        /// <summary>
        /// Queued. The event goes to the front without any Id ordering or duplicate check.
        /// </summary>
        public void AddEvent(EventModel model)
        {
            App.ShellService.AddAction(() =>
            {
                Events.Insert(0, model);
            });
        }

        /// <summary>
        /// For each temporary affect, a cached affect with the same Id is dropped from the cached
        /// list. If there is none, the matching arm event is dropped instead. Example: cached
        /// [1,2,3], tempAffects [2,4], tempArmEvents [4,5] leaves cached [1,3] and arm events [5].
        /// The remaining cached affects 1 and 3 get removal packets, and every non-null result goes
        /// through FillEvents.
        /// </summary>
        public void CompareAffectsFromCache(List<EventModel> affects)
        {
            List<EventModel> unitedList = new List<EventModel>();
            if (affects != null)
            {
                foreach (EventModel aff in tempAffects)
                {
                    EventModel oldAffect = affects.FirstOrDefault(a => a.Id == aff.Id);
                    if (oldAffect != null) affects.Remove(oldAffect);
                    else
                    {
                        EventModel armAffects = tempArmEvents.FirstOrDefault(e => e.Id == aff.Id);
                        // When no arm event has that Id, FirstOrDefault returns null, and
                        // Remove(null) removes nothing.
                        tempArmEvents.Remove(armAffects);
                    }
                }
                if (affects.Count > 0)
                {
                    foreach (EventModel af in affects)
                    {
                        EventModel u = App.CacheService.CacheController.RemoveAffectFlag(GenerateAffectRemovePacket((int)af.Id));
                        if (u != null)
                        {
                            unitedList.Add(u);
                        }
                    }
                }
                App.DataService.FillEvents(unitedList);
            }
            // These two calls run even when affects is null, so both temp lists must already be
            // assigned.
            App.DataService.FillEvents(tempArmEvents);
            App.DataService.FillEvents(tempAffects);
        }

        /// <summary>
        /// Wraps the list in an EVENTS response whose Count is taken from the list, and returns it
        /// as JSON.
        /// </summary>
        private string GenerateEventsPacket(List<EventModel> events)
        {
            VallalinResponseModel<VallalinDataItems<EventModel>> model = new VallalinResponseModel<VallalinDataItems<EventModel>>();
            model.Query = "EVENTS";
            model.Data = new VallalinDataItems<EventModel>();
            model.Data.Count = (uint)events.Count;
            model.Data.Items = events;
            return JsonConvert.SerializeObject(model);
        }

        /// <summary>
        /// Builds an AFFECT_RMV response carrying only the affect Id, as the JSON string that
        /// CacheController.RemoveAffectFlag takes.
        /// </summary>
        private string GenerateAffectRemovePacket(int id)
        {
            VallalinResponseModel<AffectRmvModel> model = new VallalinResponseModel<AffectRmvModel>();
            model.Query = "AFFECT_RMV";
                model.Data = new AffectRmvModel();
                model.Data.Id = id;
                return JsonConvert.SerializeObject(model);
            }

        #endregion

        #region Schedules

        public ObservableCollection<Schedule> Schedules { get => schedules; set => this.RaiseAndSetIfChanged(ref schedules, value); }

        /// <summary>
        /// Goes through the Schedules property to the backing collection and raises no "Schedules"
        /// notification of its own.
        /// </summary>
        public void FillSchedules(List<Schedule> _schedules)
        {
            Schedules.FillCollection(_schedules);
        }

        #endregion

        #region DeviceSites

        public ObservableCollection<DeviceSiteModel> DeviceSites { get => deviceSites; set => this.RaiseAndSetIfChanged(ref deviceSites, value); }

        /// <summary>
        /// A null list is ignored and the existing bindings stay. Otherwise the contents are
        /// replaced in place.
        /// </summary>
        public void FillDeviceSites(List<DeviceSiteModel> models)
        {
            if (models != null)
            {
                if (deviceSites.Count > 0) deviceSites.Clear();
                models.ForEach(it => deviceSites.Add(it));
                this.RaisePropertyChanged("DeviceSites");
            }
        }

        /// <summary>
        /// Queued and serialized by sectionZoneMutex. An unknown section is created on the device
        /// and mirrored onto every site card of that device. A known section, or its zone, is
        /// edited and the edit is mirrored the same way. Any exception is logged with the method
        /// name and swallowed, and finally always releases the mutex.
        /// </summary>
        public void SectionZoneUpdate(DeviceSiteModel deviceSite)
        {
            App.ShellService.AddAction(() =>
            {
                try
                {
                    sectionZoneMutex.WaitOne();
                    // Ищем устройство в памяти
                    DeviceModel dev = Devices.FirstOrDefault(d => d.Id == deviceSite.DeviceId);

                    // Ищем раздел
                    SectionModel section = dev.Sections?.FirstOrDefault(s => s.Id == deviceSite.Section);

                    // Нет в памяти - создать
                    if (section == null)
                    {
                        App.LogService.Print("C: Create Dev Section");
                        // Если мы создаем зону, то мы создаем и секцию на устройстве
                        App.LogService.Print("C: Dev logic");
                        SectionModel newSection = new SectionModel
                        {
                            Id = (uint)deviceSite.Section,
                            Name = deviceSite.Name,
                            ScheduleId = deviceSite.ScheduleId,
                            Tracert = deviceSite.Tracert,
                            Zones = new ObservableCollection<ZoneModel>(),
                            Parent = dev
                        };

                        // Zone 0 means the binding targets the section itself, so the name and
                        // detector go on the section instead of on a new zone.
                        if (deviceSite.Zone != 0)
                        {
                            // Создаём зону
                            ZoneModel zone = new ZoneModel
                            {
                                Id = deviceSite.Zone,
                                SheduleId = deviceSite.ScheduleId,
                                Tracert = deviceSite.Tracert,
                                Delay = deviceSite.Delay,
                                Detector = deviceSite.Detector,
                                AffectColorMemory = new MemorySafer<string>("ffffff"),
                                Affects = new ObservableCollection<EventModel>(),
                                Parent = newSection
                            };
                            newSection.Zones.Add(zone);
                        }else
                        {
                            //если зона 0 то указываем имя секции потому что именно его будем выбирать при получениии событий
                            newSection.Name = deviceSite.Name;
                            newSection.Detector = deviceSite.Detector;
                        }

                        dev.Sections.Add(newSection);

                        // Sites Section logic
                        App.LogService.Print("C: Sites logic");
                        // Collects every site card of this device. A device assigned to two sites
                        // yields two cards.
                        List<DeviceModel> siteDevices = (from a in Sites.SelectMany(s => s.Devices, (s, d) => new { s, d })
                                                         where a.d.Id == deviceSite.DeviceId
                                                         select a.d).ToList(); // Выбираем все карточки с устройством с id
                        foreach (DeviceModel physics in siteDevices) // Перебираем через foreach, если мы назначили одно устройство на два объекта
                        {
                            if (physics != null)
                            {
                                SectionModel unitedSection = dev.Sections.FirstOrDefault(s => s.Id == deviceSite.Section);

                                // The card's section shares Affects and AffectColorMemory with the
                                // device's section, so an affect update on one shows on both.
                                SectionModel newUnited = new SectionModel()
                                {
                                    Id = (uint)deviceSite.Section,
                                    Parent = physics,
                                    Affects = unitedSection.Affects,
                                    AffectColorMemory = unitedSection.AffectColorMemory,

                                    Name = deviceSite.Name,
                                    Detector = unitedSection.Detector,
                                    ScheduleId = deviceSite.ScheduleId,
                                    Tracert = deviceSite.Tracert,
                                    Zones = new ObservableCollection<ZoneModel>(),
                                };
                                if (deviceSite.Zone != 0)
                                {
                                    ZoneModel unitedZone = unitedSection.Zones.FirstOrDefault(z => z.Id == deviceSite.Zone);
                                    ZoneModel newZone = new ZoneModel
                                    {
                                        Id = deviceSite.Zone,
                                        Parent = newUnited,
                                        Affects = unitedZone.Affects,
                                        AffectColorMemory = unitedZone.AffectColorMemory,

                                        Tracert = deviceSite.Tracert,
                                        Delay = deviceSite.Delay,
                                        Detector = deviceSite.Detector,
                                        Name = deviceSite.Name
                                    };
                                    newUnited.Zones.Add(newZone);
                                }
                                if (newUnited.Id == newSection.Id)
                                {
                                    physics.Sections.Remove(newSection);
                                    physics.Sections.Add(newUnited);
                                }
                            }
                        }
                        // Queued as a separate action, so the disarm logic runs after this update
                        // and the mutex release.
                        App.ShellService.AddAction(() => App.AffectService.SectionDisarmLogic(newSection)); // Отключение раздела
                    }
                    else // При редактировании раздела/зоны
                    {
                        App.LogService.Print("E: Edit Dev Section");
                        ObservableCollection<EventModel> affects = null;
                        MemorySafer<string> affectColor = null;

                        App.LogService.Print("E: Dev logic");
                        // Zone 0 updates the section. An existing zone gets only Name, Delay and
                        // Detector. An unknown zone is created with fresh collections, which the
                        // locals below carry over to the card copies.
                        if (deviceSite.Zone == 0) // Если в разделе нет зон
                        {
                            section.Name = deviceSite.Name;
                            section.ScheduleId = deviceSite.ScheduleId;
                            section.Tracert = deviceSite.Tracert;
                            section.Detector = deviceSite.Detector;
                        }
                        else if (section.Zones.Any(z => z.Id == deviceSite.Zone)) // если зона уже есть в памяти
                        {
                            ZoneModel zone = section.Zones.Where(z => z.Id == deviceSite.Zone).FirstOrDefault();
                            zone.Name = deviceSite.Name;
                            zone.Delay = deviceSite.Delay;
                            zone.Detector = deviceSite.Detector;
                        }
                        else // Новая зона
                        {
                            ZoneModel newZone = new ZoneModel
                            {
                                Id = deviceSite.Zone,
                                Name = deviceSite.Name,
                                SheduleId = deviceSite.ScheduleId,
                                Tracert = deviceSite.Tracert,
                                Delay = deviceSite.Delay,
                                Detector = deviceSite.Detector,
                                Affects = new ObservableCollection<EventModel>(),
                                AffectColorMemory = new MemorySafer<string>("#ffffff"),

                                Parent = section
                            };
                            affects = newZone.Affects;
                            affectColor = newZone.AffectColorMemory;
                            section.Zones.Add(newZone);
                        }

                        // Sites Section logic
                        App.LogService.Print("E: Sites logic");
                        List<DeviceModel> siteDevices = (from a in Sites.SelectMany(s => s.Devices, (s, d) => new { s, d })
                                                         where a.d.Id == deviceSite.DeviceId
                                                         select a.d).ToList(); // Выбираем все карточки с устройством с id

                        // Gathers the matching section from every card of the device, so the same
                        // edit rules apply to each copy.
                        List<SectionModel> unitedSections = (from a in siteDevices.SelectMany(d => d.Sections, (d, s) => new { d, s })
                                                             where a.s.Id == deviceSite.Section
                                                             select a.s).ToList();
                        foreach (SectionModel unitedSection in unitedSections)
                        {
                            if (deviceSite.Zone == 0 && unitedSection != null)
                            {
                                unitedSection.Name = deviceSite.Name;
                                unitedSection.ScheduleId = deviceSite.ScheduleId;
                                unitedSection.Tracert = deviceSite.Tracert;
                                unitedSection.Detector = deviceSite.Detector;
                            }
                            else if (deviceSite.Zone > 0 && unitedSection != null &&
                                unitedSection.Zones.Any(z => z.Id == deviceSite.Zone))
                            {
                                // Ищем если нет то добавляем и цепляем на карточку площадки
                                ZoneModel physicsZone = unitedSection.Zones.FirstOrDefault(it => it.Id == deviceSite.Zone);
                                physicsZone.Name = deviceSite.Name;
                                physicsZone.Delay = deviceSite.Delay;
                                physicsZone.Detector = deviceSite.Detector;
                            }
                            else if (unitedSection != null)
                            {
                                ZoneModel unZone = new ZoneModel
                                {
                                    Id = deviceSite.Zone,
                                    Name = deviceSite.Name,
                                    SheduleId = deviceSite.ScheduleId,
                                    Tracert = deviceSite.Tracert,
                                    Delay = deviceSite.Delay,
                                    Detector = deviceSite.Detector,
                                    Affects = affects,
                                    AffectColorMemory = affectColor,

                                    Parent = unitedSection
                                };
                                unZone.Affects = affects;
                                unZone.AffectColorMemory = affectColor;
                                unitedSection.Zones.Add(unZone);
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    App.LogService.Print(ex.Message, "SectionZoneUpdate");
                }
                finally
                {
                    sectionZoneMutex.ReleaseMutex();
                }

            });
        }

        // Раздел удаляется из карточки покупателя и из элемента дерева
        public void SectionZoneRemove(DeviceSiteModel deviceSite)
        {
            // The section and zone numbers are copied up front. The site cards and the in-memory
            // device are searched on the caller's thread, and each removal is queued under
            // sectionZoneMutex. Zone 0 removes the whole section, while any other zone number
            // removes only that zone.
            int dSection = deviceSite.Section;
            uint dZone = deviceSite.Zone;

            // Разделы на устройстве
            IEnumerable<SiteModel> sites = Sites.Where(s => s.Devices.Any(d => d.Id == deviceSite.DeviceId));
            foreach (SiteModel site in sites)
            {
                DeviceModel dev = site.Devices.FirstOrDefault(s => s.Id == deviceSite.DeviceId);
                if (dev != null)
                {
                    SectionModel section = dev.Sections.FirstOrDefault(s => s.Id == dSection);
                    if (section != null)
                    {
                        App.ShellService.AddAction(() =>
                        {
                            sectionZoneMutex.WaitOne();
                            if (dZone == 0)
                            {
                                dev.Sections.Remove(section);
                            }
                            else if (dZone != 0)
                            {
                                ZoneModel zone = section.Zones.FirstOrDefault(z => z.Id == dZone);
                                if (zone != null)
                                    section.Zones.Remove(zone);
                            }
                            sectionZoneMutex.ReleaseMutex();
                            // Runs after the mutex is released and only for card copies. It
                            // receives the section even when only one of its zones was removed.
                            dev.DeviceSectionDeleteAffect(section);

                        });
                    }
                }
            }

            // The in-memory device gets the same removal but no DeviceSectionDeleteAffect call.
            DeviceModel deviceDelFrom = Devices.FirstOrDefault(d => d.Id == deviceSite.DeviceId); // Устройство, где раздел удаляется

            if (deviceDelFrom != null)
            {
                SectionModel section = deviceDelFrom.Sections.FirstOrDefault(s => s.Id == dSection);
                if (section != null)
                {
                    App.ShellService.AddAction(() =>
                    {
                        sectionZoneMutex.WaitOne();
                        if (dZone == 0)
                        {
                            deviceDelFrom.Sections.Remove(section);
                        }
                        else if (dZone != 0)
                        {
                            ZoneModel zone = section.Zones.FirstOrDefault(z => z.Id == dZone);
                            if (zone != null)
                                section.Zones.Remove(zone);
                        }
                        sectionZoneMutex.ReleaseMutex();
                    });
                }
            }
        }

        #region v2   

        /// <summary>
        /// A binding with a new Id is added, and its shape selects the case. With Site 0, the
        /// device's other non-delegated binding is dropped. With DeviceId 0, the site's
        /// non-delegated device binding is dropped and its affects are cleared. With both set and
        /// both objects in memory, the device is attached to the site in a queued action. Otherwise
        /// the site is requested from the server.
        /// </summary>
        public void DeviceSiteUpdate(DeviceSiteModel deviceSite)
        {
            // 1. Приняли новую привязку устройства
            if (!DeviceSites.Any(ds => ds.Id == deviceSite.Id))
            {
                DeviceSites.Add(deviceSite);
                if (deviceSite.Site == 0 && deviceSite.DeviceId != 0)
                {
                    DeviceSiteModel localDeviceSite = DeviceSites.FirstOrDefault(ds => ds.Site != 0
                                                                                        && ds.DeviceId == deviceSite.DeviceId
                                                                                        && ds.Delegated == 0);
                    if (localDeviceSite != null)
                    {
                        DeviceSites.Remove(localDeviceSite);
                    }
                }
                else if (deviceSite.DeviceId == 0 && deviceSite.Site != 0)
                {
                    DeviceSiteModel DeviceSiteForDelete = DeviceSites.FirstOrDefault(ds => ds.Site == deviceSite.Site
                                                                                            && ds.DeviceId != 0
                                                                                            && ds.Delegated == 0);
                    if (DeviceSiteForDelete != null) DeviceSites.Remove(DeviceSiteForDelete);

                    // Указали что устройства нет, очистить список событий на объекте
                    var site = Sites.FirstOrDefault(s => s.Id == deviceSite.Site);
                    site?.Affects.Clear();
                }
                else if (deviceSite.DeviceId != 0 && deviceSite.Site != 0)
                {
                    DeviceModel bindedDevice = Devices.FirstOrDefault(d => d.Id == deviceSite.DeviceId);
                    SiteModel bindedSite = Sites.FirstOrDefault(s => s.Id == deviceSite.Site);

                    if (bindedDevice != null && bindedSite != null)
                    {
                        App.ShellService.AddAction(() =>
                        {
                            // The attachment is skipped when the site already lists the device.
                            // Each of the device's affects is reprocessed before the Class 4
                            // reconciliation below.
                            if (!bindedSite.Devices.Any(d => d.Id == bindedDevice.Id))
                            {
                                bindedSite.Devices.Add(bindedDevice);
                                bindedSite.UpdateColor();
                                foreach (var affect in bindedDevice.Affects)
                                {
                                    App.AffectService.ProcessingAffect(affect);
                                    bindedDevice.UpdateProperty("SiteNames");
                                }
                                // The site keeps a Class 4 active affect only while every device
                                // on it has one. Example: with devices A and B both having one and
                                // the site none, the site takes B's, the bound device. If the site
                                // has one while A lacks it, the site's affect is removed.
                                if (!bindedSite.Affects.Any(s => s.Class == 4 && s.Active == 1))
                                {
                                    if (bindedSite.Devices.All(d => d.Affects.Any(a => a.Class == 4 && a.Active == 1)))
                                    {
                                        EventModel newAffect = bindedDevice.Affects.FirstOrDefault(a => a.Class == 4 && a.Active == 1);
                                        bindedSite.Affects.Add(newAffect);
                                    }
                                }
                                else if (bindedSite.Affects.Any(s => s.Class == 4 && s.Active == 1) && !bindedSite.Devices.All(d => d.Affects.Any(a => a.Class == 4 && a.Active == 1)))
                                {
                                    EventModel affect = bindedSite.Affects.FirstOrDefault(a => a.Class == 4 && a.Active == 1);
                                    bindedSite.Affects.Remove(affect);
                                }
                            }
                        });
                    }
                    else
                    {
                        App.RequestService.SiteRequest((int)deviceSite.Site);
                    }
                }

                DeviceModel device = Devices.FirstOrDefault(d => d.Id == deviceSite.DeviceId);
                SectionModel section = null;

                if (deviceSite.Section != -1 && device != null)
                    section = device.Sections.FirstOrDefault(s => s.Id == deviceSite.Section);

                else if (deviceSite.Site != 0 && deviceSite.Section == -1)
                {
                    SiteModel site = Sites.FirstOrDefault(t => t.Id == deviceSite.Site);
                    if (site != null) site.DomainId = deviceSite.DomainId;
                }
            }
            else
            {
                // 2. Обновили существующий
                // 2.1 Если ID устройства в существующем отличается от приходящего - значит привязали новое
                DeviceSiteModel oldDeviceSite = DeviceSites.FirstOrDefault(ds => ds.Id == deviceSite.Id);
                if (oldDeviceSite.DeviceId != deviceSite.DeviceId)
                {
                    oldDeviceSite.Delegated = deviceSite.Delegated;

                    DeviceModel oldDevice = Devices.FirstOrDefault(d => d.Id == oldDeviceSite.DeviceId);

                    // Unbinding clears the stored binding's Site and resets Section to -1, so it
                    // no longer points at the old device's section.
                    if ((deviceSite.DeviceId == 0 || deviceSite.Site == 0) && oldDeviceSite.DeviceId != 0)
                    {
                        if (oldDeviceSite.Section < 0)
                        {
                            oldDeviceSite.Site = 0;
                        }
                        else
                        {
                            SectionModel section = oldDevice?.Sections.FirstOrDefault(s => s.Id == oldDeviceSite.Section);
                            oldDeviceSite.Site = 0;
                            oldDeviceSite.Section = -1;
                        }
                        if (oldDevice != null) App.ShellService.AddAction(() => oldDevice.UpdateProperty("SiteNames"));
                    }

                    // The incoming binding is added as a further entry, so DeviceSites can hold
                    // two entries with this Id. The lookup above returns the first, older one.
                    if (deviceSite.DeviceId != 0 && deviceSite.Site != 0)
                    {
                        DeviceSites.Add(deviceSite);
                        DeviceModel device = Devices.FirstOrDefault(d => d.Id == deviceSite.DeviceId);
                        SectionModel section = null;

                        if (deviceSite.Section != -1) // Если устройство назначено не непосредственно на объект
                            section = device?.Sections.FirstOrDefault(s => s.Id == deviceSite.Section);

                        else if (deviceSite.Site != 0 && deviceSite.Section == -1) // Иначе Site это объект sites
                        {
                            SiteModel site = Sites.FirstOrDefault(t => t.Id == deviceSite.Site);
                            if (device != null) device.DomainId = deviceSite.DomainId;
                            if (site != null) site.DomainId = deviceSite.DomainId;
                        }
                        if (device != null) App.ShellService.AddAction(() => device.UpdateProperty("SiteNames"));
                    }

                }
            }
        }

        /// <summary>
        /// The binding is removed by collection equality. When the operator's role is limited to a
        /// nonzero DomainId and the device's domain differs, the device's alarms, malfunctions and
        /// events are purged immediately, and the device's removal is queued. The site is then
        /// refreshed in a queued action.
        /// </summary>
        public void DeviceSiteRemove(DeviceSiteModel deviceSite)
        {
            DeviceSites.Remove(deviceSite);
            DeviceModel device = Devices.FirstOrDefault(d => d.Id == deviceSite.DeviceId); // Устройство, где раздел удаляется

            if (device != null && Roles.DomainId != 0 && Roles.DomainId != device.DomainId)
            {
                Alarms.RemoveAll(a => a.DeviceId == deviceSite.DeviceId);
                Malfunctions.RemoveAll(m => m.DeviceId == deviceSite.DeviceId);
                Events.RemoveAll(e => e.DeviceId == deviceSite.DeviceId);
                App.ShellService.AddAction(() => Devices.Remove(device));
            }

            SiteModel site = App.DataService.Sites.FirstOrDefault(s => s.Id == deviceSite.Site);
            App.ShellService.AddAction(() =>
            {
                // SiteUpdateHandler returns at once for a null site and queues its own action
                // otherwise, so the site refresh lands one queue step later.
                App.DataService.SiteUpdateHandler(site);
                device?.UpdateProperty("SiteNames");
            });
        }

        #endregion

        #endregion

        #region AlarmGuards

        public ObservableCollection<AlarmGuardModel> AlarmGuards { get => alarmGuards; set => this.RaiseAndSetIfChanged(ref alarmGuards, value); }

        /// <summary>
        /// A null or empty list is ignored. Otherwise HasReady and an existing collection are
        /// required, or the method throws. Guards are appended without a duplicate check, and each
        /// gets its Operator from the cached users when the OperatorId matches.
        /// </summary>
        public void FillAlarmGuards(List<AlarmGuardModel> models)
        {
            if (models == null || models.Count == 0) return;
            if (HasReady && alarmGuards != null)
            {
                var users = App.CacheService.CacheController.GetUsers();
                for (int i = 0; i < models.Count; i++)
                {
                    AlarmGuardModel newGuard = models[i];
                    UserModel userInMemory = users.FirstOrDefault(u => u.Id == newGuard.OperatorId);
                    if (userInMemory != null)
                        newGuard.Operator = userInMemory;
                    alarmGuards.Add(newGuard);
                }

                this.RaisePropertyChanged("DeviceSites");
            }
            else throw new Exception("Collection not initialized");
        }

        /// <summary>
        /// Queued and keyed by OperatorId. A new guard is added at once, and its Operator is
        /// resolved afterwards: the cache queue fetches the user, with null for a negative Id, and
        /// the assignment is sent back to the shell queue. An existing guard gets only State,
        /// AlarmId, SendTime and ArriveTime, and its Operator is left unchanged.
        /// </summary>
        public void AddOrUpdateAlarmGuard(AlarmGuardModel guard)
        {
            if (guard == null) return;
            App.ShellService.AddAction(() =>
            {
                if (!AlarmGuards.Any(g => g.OperatorId == guard.OperatorId))
                {
                    App.CacheService.CacheController.AddAction(() =>
                    {
                        var _operator = guard.OperatorId >= 0 ? App.CacheService.CacheController.GetUser((uint)guard.OperatorId) : null;

                        App.ShellService.AddAction(() => guard.Operator = _operator);
                    });
                    AlarmGuards.Add(guard);
                    Console.WriteLine("ShellService Execute Add AlarmGuard");
                }
                else
                {
                    AlarmGuardModel localGuard = AlarmGuards.FirstOrDefault(g => g.OperatorId == guard.OperatorId);
                    localGuard.State = guard.State;
                    localGuard.AlarmId = guard.AlarmId;
                    localGuard.SendTime = guard.SendTime;
                    localGuard.ArriveTime = guard.ArriveTime;
                }
            });
        }

        /// <summary>
        /// Queued. Only the first guard with the OperatorId is removed, and an unknown OperatorId
        /// does nothing.
        /// </summary>
        public void RemoveAlarmGuard(AlarmGuardRemoveModel _model)
        {
            App.ShellService.AddAction(() =>
            {
                AlarmGuardModel guard = alarmGuards.FirstOrDefault(ag => ag.OperatorId == _model.OperatorId);
                if (guard != null) alarmGuards.Remove(guard);
            });
        }

        #endregion

        #region DirectoryTypes

        public ObservableCollection<DirectoryResourceTypeModel> DirectoryTypes => directoryTypes;

        #endregion

        #region Directory   

        public ObservableCollection<DirectoryResourceModel> Directories => directory;


        /// <summary>
        /// The parameter has the same name as the field, so this. selects the stored collection. It
        /// is cleared and refilled in order.
        /// </summary>
        public void FillDirectoryTypes(List<DirectoryResourceTypeModel> directoryTypes)
        {
            this.directoryTypes.Clear();
            for (int i = 0; i < directoryTypes.Count; i++)
                this.directoryTypes.Add(directoryTypes[i]);
        }

        /// <summary>
        /// With clearBefore the directory is replaced. Without it, entries matching by Id get the
        /// new Value and the rest are appended. Entries with a blank CodeName are skipped in both
        /// modes.
        /// </summary>
        public void FillDirectory(List<DirectoryResourceModel> _directory, bool clearBefore = true)
        {
            if (clearBefore) directory.Clear();
            // For Spanish, the caller's models are changed in place before they are stored.
            if (App.ConfigurationService.Shell_LanguageCode == "es") // Для испанского языка справочник переводится на месте
            {
                // The first three values are overwritten only on a full reload with more than two
                // items.
                if (clearBefore && _directory.Count > 2)
                {
                    _directory[0].Value = "Instalación";
                    _directory[1].Value = "Apartamento";
                    _directory[2].Value = "Almacén";
                }
                // Starts at index 3, so the three fixed entries are not transliterated. This loop
                // runs in merge mode too.
                for (int i = 3; i < _directory.Count; i++)
                {
                    if (!string.IsNullOrWhiteSpace(_directory[i].Value)) _directory[i].Value = StringHelper.Translit(_directory[i].Value);
                }
            }



            for (int i = 0; i < _directory.Count; i++)
            {
                if (string.IsNullOrWhiteSpace(_directory[i].CodeName))
                    continue;

                if (!clearBefore)
                {
                    DirectoryResourceModel resource = Directories.FirstOrDefault(it => it.Id == _directory[i].Id);
                    if (resource != null)
                    {
                        resource.Value = _directory[i].Value;
                        continue;
                    }
                }

                directory.Add(_directory[i]);
            }
        }

        /// <summary>
        /// Keyed by Lang and CodeName. String.CompareTo uses current-culture comparison, so the
        /// match follows the culture's equality rules rather than plain ordinal equality. A match
        /// gets the new Value, and anything else is appended.
        /// </summary>
        public void AddOrSetDirectoryTypeFromResponseOnAction(DirectoryResourceTypeModel model)
        {
            DirectoryResourceTypeModel directoryType = DirectoryTypes.FirstOrDefault(dt => dt.Lang == model.Lang
                                                    && dt.CodeName.CompareTo(model.CodeName) == 0);
            if (directoryType != null)
            {
                directoryType.Value = model.Value;
            }
            else DirectoryTypes.Add(model);
        }

        /// <summary>
        /// Removes every type matching the language and code, using the same culture-sensitive
        /// comparison as the add path.
        /// </summary>
        public void RemoveDirectoryTypeFromResponseOnAction(int lang_id, string code)
        {
            DirectoryTypes.RemoveAll(ri => ri.Lang == lang_id && ri.CodeName.CompareTo(code) == 0);
        }

        #endregion

        #region Reasons

        public ObservableCollection<AlarmReasonModel> Reasons { get => reasons; set => this.RaiseAndSetIfChanged(ref reasons, value); }

        /// <summary>
        /// Appends without clearing or any duplicate check, then raises "Reasons".
        /// </summary>
        public void FillReason(List<AlarmReasonModel> models)
        {
            models.ForEach(it =>
            {
                reasons.Add(it);
            });
            this.RaisePropertyChanged("Reasons");
        }

        public void AddReason(AlarmReasonModel model)
        {
            reasons.Add(model);
        }


        /// <summary>
        /// The reason stays in the collection and only its Actual flag is cleared. An unknown Id is
        /// ignored.
        /// </summary>
        public void RemoveReason(int responseId)
        {
            AlarmReasonModel reason = reasons.FirstOrDefault(r => r.Id == responseId);
            if (reason != null) reason.Actual = false;
        }

        #endregion

        public PhoneMasksCollectionModel PhoneMasks { get => phoneMasks; set => this.RaiseAndSetIfChanged(ref phoneMasks, value); }

        /// <summary>
        /// The relative path is resolved against the process's current directory. When the file is
        /// missing, PhoneMasks keeps its previous value, which is null on the first load.
        /// </summary>
        private void LoadPhoneMasks()
        {
            string patch = "Assets/PhoneMasks.json";
            if (File.Exists(patch))
            {
                string jsonText = File.ReadAllText(patch);
                PhoneMasks = PhoneMasksCollectionModel.ParseModels(jsonText);
            }
            else
            {
                App.LogService.Print("No phone masks file found");
            }
        }

        public ObservableCollection<DistrictModel> Districts { get => districts; set => this.RaiseAndSetIfChanged(ref districts, value); }

        /// <summary>
        /// A null list is ignored. Otherwise the contents are replaced in place and "Districts" is
        /// raised.
        /// </summary>
        public void FillDistricts(List<DistrictModel> models)
        {
            if (models != null)
            {
                if (districts.Count > 0) districts.Clear();
                models.ForEach(it => districts.Add(it));
                this.RaisePropertyChanged("Districts");
            }
        }
    }
}
