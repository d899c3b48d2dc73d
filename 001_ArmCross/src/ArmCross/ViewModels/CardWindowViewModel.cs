/*
 * View model of the site card window. It gathers the site's events, alarm and malfunction
 * activity, users, images, scheme and section guard schedules. The constructor subscribes to
 * application-wide services and sends requests, keeping the ids of the requests it must match.
 * OnLoadActions and OnLoadSchedules pick out those replies and update state, mostly through
 * App.ShellService.AddAction so that bound collections change on the UI side. The Users list is
 * rebuilt from four source lists according to four checkbox flags. Schedule replies collected in
 * CardReportSchedules feed both the on-screen schedule panel and the report part of this class.
 * Dispose removes the service subscriptions.
 */
using ArmCross.Models;
using ArmCross.Services;
using ReactiveUI;
using System.Collections.Generic;
using System;
using System.Linq;
using Avalonia.Media.Imaging;
using Avalonia.Controls;
using System.Reactive.Subjects;
using ArmCross.Views.SiteCard;
using ArmCross.Utils;
using ArmCross.Views;
using ArmCross.Views.CustomTreeView;
using ArmCross.Views.Map;
using System.Threading.Tasks;
using ArmCross.Services.ImagesService;
using System.Windows.Input;
using System.Collections.ObjectModel;
using Avalonia.Media;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using Newtonsoft.Json;
using DynamicData;
using static ArmCross.Models.ScheduleEntryModel.ScheduleEntryModel;
using System.Collections.Specialized;
using ArmCross.Models.ContractModel;
using System.IO;
using System.Data;
using ArmCross.Models.FileModel;
using FastReport.Export.Html;
using FastReport;
using ArmCross.Models.SiteSchemeGetModel;
using ArmCross.Views.SiteScheme.SiteSchemeControl;
using ArmCross.Utils.CustomControls;
using Avalonia.Layout;

namespace ArmCross.ViewModels
{
    public partial class CardWindowViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Holds the model bound to the selected tree node: a SiteModel, DeviceModel, SectionModel,
        /// ZoneModel or null.
        /// </summary>
        private object _selectedItem;

        public TreeViewItemModel selectedTreeSite;
        public TreeViewItemModel selectedTreeDevice;
        public TreeViewItemModel selectedTreeSection;
        public TreeViewItemModel selectedTreeZone;
        private ObservableCollection<TreeViewItemModel> sitesTree;

        /// <summary>
        /// Alarm states gathered from ALARMS_ACTIVITIES replies across all site devices. After each
        /// merge the list is re-sorted by Id, newest first.
        /// </summary>
        public List<AlarmState> SiteActions { get; set; } = new List<AlarmState>();
        /// <summary>
        /// Ids of the pending AskActions requests; a reply is used only if its Id is still listed,
        /// and is removed on use, so repeated replies are ignored.
        /// </summary>
        private List<uint> askList = new List<uint>();

        public List<MalfunctionStateModel> SiteMalfunctionActions { get; set; } = new List<MalfunctionStateModel>();
        /// <summary>
        /// Same matching scheme as askList, for MALFUNCTIONS_ACTIVITIES replies.
        /// </summary>
        private List<uint> askMalfunctionsList = new List<uint>();

        public bool _canWork { get; set; } = false;

        public string CardNumber { get; set; }

        public string Title
        {
            get { return App.StringResourcesService["card"] + " " + Site?.Name; }
        }
        public SiteModel Site { get; set; }

        public bool IsAdditionalInfoVisible
        {
            get
            {
                // True only when the configuration enables the field and the site has non-blank
                // additional info.
                return App.ConfigurationService.Sites_ShowAdditionalInfoField && Site.ExtraModel != null && !string.IsNullOrWhiteSpace(Site.ExtraModel.AdditionalInfo);
            }
        }

        public bool IsSiteStructureVisible
        {
            get
            {
                return App.ConfigurationService.Sites_ShowSiteStructure;
            }
        }

        public bool IsActionsMalfunctionVisible
        {
            get
            {
                return App.ConfigurationService.Sites_ShowActionsMalfunction;
            }
        }

        public bool IsMenuVisible => true;

        /// <summary>
        /// The setter raises no change notification itself. It resets the schedule panel through
        /// onLoadSchedule and rebuilds SectionsScheduleEntrys for the new selection.
        /// </summary>
        public object SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                _selectedItem = value;
                onLoadSchedule(value);
                updateSchedules();
            }
        }

        /// <summary>
        /// Returns a new collection on each read, holding the current Site or nothing;
        /// BuildSiteTree makes one root tree node from it.
        /// </summary>
        public ObservableCollection<SiteModel> Sites
        {
            get
            {
                if (Site != null)
                {
                    return new ObservableCollection<SiteModel>() { Site };
                }
                else
                    return new ObservableCollection<SiteModel>();
            }
        }

        public TreeViewItemModel SelectedTreeSite
        {
            get
            {
                return selectedTreeSite;
            }
            set
            {
                // SelectedItem is assigned before the field, so the schedule panel is refreshed
                // even when the same node is selected again.
                SelectedItem = value?.BindedObject;
                this.RaiseAndSetIfChanged(ref selectedTreeSite, value, nameof(SelectedTreeSite));
            }
        }

        public TreeViewItemModel SelectedTreeDevice
        {
            get
            {
                return selectedTreeDevice;
            }
            set
            {
                SelectedItem = value?.BindedObject; 
                this.RaiseAndSetIfChanged(ref selectedTreeDevice, value, nameof(SelectedTreeDevice));
            }
        }

        public TreeViewItemModel SelectedTreeSection
        {
            get
            {
                return selectedTreeSection;
            }
            set
            {
                SelectedItem = value?.BindedObject; 
                this.RaiseAndSetIfChanged(ref selectedTreeSection, value, nameof(SelectedTreeSection));
            }
        }

        public TreeViewItemModel SelectedTreeZone
        {
            get
            {
                return selectedTreeZone;
            }
            set
            {
                SelectedItem = value?.BindedObject;
                this.RaiseAndSetIfChanged(ref selectedTreeZone, value, nameof(SelectedTreeZone));
                
            }
        }

        public ObservableCollection<TreeViewItemModel> SitesTree
        {
            get { return sitesTree; }
            set { this.RaiseAndSetIfChanged(ref sitesTree, value, nameof(SitesTree)); }
        }

        public TreeViewItemModel clickedItem;
        /// <summary>
        /// clickedItem must be set before this call; the selection changes only if its bound object
        /// differs, and clickedItem is then cleared.
        /// </summary>
        public void ChangeSelection()
        {
            if (SelectedItem != clickedItem.BindedObject)
                SelectedItem = clickedItem.BindedObject;

            clickedItem = null;
        }

        List<KeyValueListItemModel> _UserTypes;
        public List<KeyValueListItemModel> UserTypes
        {
            get
            {
                return _UserTypes;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _UserTypes, value, nameof(UserTypes));
            }
        }

        private bool _DomainVisible;
        public bool DomainVisible
        {
            get
            {
                return _DomainVisible;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _DomainVisible, value, nameof(DomainVisible));
            }
        }

        private bool _DeviceVisible;
        public bool DeviceVisible
        {
            get
            {
                return _DeviceVisible;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _DeviceVisible, value, nameof(DeviceVisible));
            }
        }

        private bool _DelegatedVisible;
        public bool DelegatedVisible
        {
            get
            {
                return _DelegatedVisible;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _DelegatedVisible, value, nameof(DelegatedVisible));
            }
        }

        /// <summary>
        /// The four user filter flags below each rebuild Users in their setter, so setting three of
        /// them in InitCheckBoxes rebuilds the list three times.
        /// </summary>
        private bool _BDelegatedUsers = true;
        public bool BDelegatedUsers
        {
            get { return _BDelegatedUsers; }
            set
            {
                this.RaiseAndSetIfChanged(ref _BDelegatedUsers, value, nameof(BDelegatedUsers));
                CalculateUsers();
            }
        }

        private bool _DeviceUsers = true;
        public bool DeviceUsers
        {
            get { return _DeviceUsers; }
            set
            {
                this.RaiseAndSetIfChanged(ref _DeviceUsers, value, nameof(DeviceUsers));
                CalculateUsers();
            }
        }

        private bool _DomainUsers = false;
        public bool DomainUsers
        {
            get { return _DomainUsers; }
            set
            {
                this.RaiseAndSetIfChanged(ref _DomainUsers, value, nameof(DomainUsers));
                CalculateUsers();
            }
        }

        private bool _Responsibles = false;
        public bool Responsibles
        {
            get { return _Responsibles; }
            set
            {
                this.RaiseAndSetIfChanged(ref _Responsibles, value, nameof(Responsibles));
                CalculateUsers();
            }
        }

        /// <summary>
        /// Formatted owner phone; a missing extra model passes null to PhoneUtils.PhoneNumber.
        /// </summary>
        public string OwnerPhone => Utils.PhoneUtils.PhoneNumber(Site.ExtraModel?.OwnerPhone);

        /// <summary>
        /// True when the current role's domain is 0 or differs from the site's domain;
        /// LoadSiteUsers uses the same test with inverted branches.
        /// </summary>
        public bool IsDelegatedDomainUsersVisible => App.DataService.Roles.DomainId == 0 || !(App.DataService.Roles.DomainId == Site.DomainId);

        /// <summary>
        /// Source lists merged by CalculateUsers; they are filled by the Load methods and by the
        /// delegated-user replies.
        /// </summary>
        List<UserModel> siteDomainUsersList = new List<UserModel>();
        List<UserModel> delegatedDomainUsersList = new List<UserModel>();
        List<UserModel> deviceUsersList = new List<UserModel>();
        List<UserModel> responsiblesList = new List<UserModel>();

        /// <summary>
        /// Turns each responsible into a UserModel of type Responsible in the site's domain. Dashes
        /// are removed before parsing, so "123-45-67" becomes 1234567; a phone that still fails to
        /// parse stays 0.
        /// </summary>
        private void LoadResponsibles()
        {
            responsiblesList.Clear();
            if (Site.ExtraModel?.Responsibles != null)
            {
                foreach (var r in Site.ExtraModel.Responsibles)
                {
                    UserModel u = new UserModel();
                    u.Name = r.Name;
                    ulong phone = 0;
                    if (r.Phone != null)
                        ulong.TryParse(r.Phone.Replace("-", ""), out phone);
                    u.Phone = phone;
                    u.Contacts = r.Contacts;
                    u.DomainId = Site.DomainId;
                    u.SetType(UserModel.UType.Responsible);
                    responsiblesList.Add(u);
                }
            }
        }

        /// <summary>
        /// Collects the users of devices linked to the site through DataService.DeviceSites, taking
        /// each device id once and only devices in the site's domain. A phone that parses to a
        /// non-zero number goes to Phone; anything else is kept as text in ExtraPhoneStr.
        /// </summary>
        private void LoadDeviceUsers()
        {
            deviceUsersList.Clear();

            // Each null-conditional step makes deviceIds null when DeviceSites is null, which
            // makes the method return with the list cleared.
            var deviceIds = App.DataService.DeviceSites?.Where(t => (long)t.Site == Site?.Id)?.Select(t => t.DeviceId)?.Distinct()?.ToList();

            if (deviceIds == null)
                return;

            foreach (int deviceId in deviceIds)
            {
                var device = App.DataService.Devices.FirstOrDefault(t => t.Id == deviceId);
                if(device != null)
                {
                    if(device.DomainId == Site.DomainId)
                    {
                        foreach (var user in device.DeviceUsers)
                        {
                            ulong phone = 0;
                            if (user.Phone != null)
                                ulong.TryParse(user.Phone, out phone);

                            UserModel u = new UserModel()
                            {
                                Name = user.Name,
                                Contacts = user.Comment,
                                DomainId = device.DomainId
                            };

                            if (phone != 0)
                                u.Phone = phone;
                            else
                                u.ExtraPhoneStr = user.Phone;

                            u.Roles = 0;
                            u.SetType(UserModel.UType.Device);
                            deviceUsersList.Add(u);
                        } 
                    }
                }
            }
        }

        /// <summary>
        /// For the site's own domain, or domain 0, HozOrgan users of the site's domain fill
        /// siteDomainUsersList as type Domain. For any other domain, every HozOrgan user in the
        /// cache fills delegatedDomainUsersList as type Delegated. The other list is left as it
        /// was.
        /// </summary>
        private void LoadSiteUsers()
        {
            var users = App.CacheService.CacheController.GetUsers(null, null);

            if (App.DataService.Roles.DomainId == 0 || App.DataService.Roles.DomainId == Site.DomainId)
            {
                siteDomainUsersList =
                    users.Where(u => u.Roles.HasFlag(RolesEnum.HozOrgan) && u.DomainId == this.Site.DomainId).ToList();
                foreach (var user in siteDomainUsersList)
                    user.SetType(UserModel.UType.Domain);
            }
            else
            {
                delegatedDomainUsersList =
                     users.Where(u => u.Roles.HasFlag(RolesEnum.HozOrgan)).ToList();
                foreach (var user in delegatedDomainUsersList)
                    user.SetType(UserModel.UType.Delegated);
            }

            users = null;
        }

        /// <summary>
        /// Rebuilds Users in a fixed order: delegatedDomainUsersList when DomainUsers is set,
        /// siteDomainUsersList when BDelegatedUsers is set, then device users, then responsibles.
        /// Duplicates across lists are not removed. The constructor calls it once before any list
        /// is loaded, which leaves Users empty.
        /// </summary>
        public void CalculateUsers()
        {
            Users.Clear();

            if (DomainUsers) Users.AddRange(delegatedDomainUsersList);
            if (BDelegatedUsers) Users.AddRange(siteDomainUsersList);
            if (DeviceUsers) Users.AddRange(deviceUsersList);
            if (Responsibles) Users.AddRange(responsiblesList);

            this.RaisePropertyChanged(nameof(Users));
        }

        ObservableCollection<UserModel> _Users = new ObservableCollection<UserModel>();
        public ObservableCollection<UserModel> Users
        {
            get
            {
                return _Users;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _Users, value, nameof(Users));
            }
        }

        List<UserModel> _DelegatedUsers = new List<UserModel>();
        public List<UserModel> DelegatedUsers
        {
            get
            {
                return _DelegatedUsers;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _DelegatedUsers, value, nameof(DelegatedUsers));
            }
        }

        ObservableCollection<EventModel> _events;

        public ObservableCollection<EventModel> Events
        {
            get => _events;
            set
            {
                this.RaiseAndSetIfChanged(ref _events, value, nameof(Events));
            }
        }

        /// <summary>
        /// Handles additions to the global event collection only. Each new event from one of this
        /// site's devices is inserted at the top of Events, so the newest appears first; removals
        /// and resets are ignored.
        /// </summary>
        private void Events_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (var newItem in e.NewItems)
                {
                    if (newItem is EventModel ev)
                    {
                        if (Site.Devices.Any(t => t.Id == ev.DeviceId))
                        {
                            Events.Insert(0, ev);
                            this.RaisePropertyChanged(nameof(Events));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends one malfunction activity request per site device and keeps each request id for
        /// matching; a site with no devices sends nothing.
        /// </summary>
        public void AskMalfunctionActions()
        {
            var list = this.Site.Devices;

            if (list != null && list.Count > 0)
            {
                foreach (var d in list)
                {
                    var id = d.Id;

                    askMalfunctionsList.Add(App.RequestService.GetMalfunctionsActivities(id, null, null));
                }
            }
        }

        /// <summary>
        /// Sends one alarm actions request per site device and keeps each id in askList.
        /// </summary>
        public void AskActions()
        {
            var list = this.Site.Devices;

            if (list != null && list.Count > 0)
            {
                foreach (var d in list)
                {
                    var id = d.Id;

                    askList.Add(App.RequestService.AskActions(id));
                }
            }
        }

        /// <summary>
        /// Recomputed on every read: the global alarms that belong to any of the site's devices.
        /// </summary>
        public List<NewAlarmModel> alarms =>
            App.DataService.Alarms.Where(t => Site.Devices.Any(t2 => t2.Id == t.DeviceId)).ToList();

        /// <summary>
        /// Flattens the states of every matching alarm into one list, in alarm order.
        /// </summary>
        public List<AlarmState> Actions => alarms.SelectMany(a => a.States, (a, b) => b).ToList();

        /// <summary>
        /// Enables LoadImage and SaveCommand. It starts as false and is pushed to true when the
        /// images service delivers a web token.
        /// </summary>
        public Subject<bool> CanWork { get; set; }

        public string Status { get; set; }

        public ObservableCollection<Bitmap> ImageSource { get; set; }

        public ObservableCollection<Image> Images { get; set; }

        public ObservableCollection<string> Names { get; set; } = new ObservableCollection<string>();

        /// <summary>
        /// Load does nothing until this is set, which happens when a FILES reply returns result
        /// -11.
        /// </summary>
        private bool urlMode = false;

        /// <summary>
        /// Set to true in InitImages, so Load reads the site's Plans and not its Images.
        /// </summary>
        private bool _plans;

        private ObservableCollection<IdNameTypeEntryModel<Image>> imageFiles;

        public ObservableCollection<IdNameTypeEntryModel<Image>> ImageFiles
        {
            get => imageFiles;
            set => this.RaiseAndSetIfChanged(ref imageFiles, value, nameof(ImageFiles));
        }

        public IReactiveCommand LoadImage { get; set; }

        public IReactiveCommand NextCommand { get; set; }

        public IReactiveCommand PrevCommand { get; set; }

        public IReactiveCommand SaveCommand { get; set; }

        public string ImagesTitle => App.StringResourcesService["siteImages"] + " " + Site.Name;
        public string Name => getName();

        /// <summary>
        /// Returns the "no images" text when there are no images; otherwise it returns the name at
        /// the selected index, or an empty string when Names is empty or the index is -1.
        /// </summary>
        private string getName()
        {
            if (Images == null || Images?.Count == 0)
                return App.StringResourcesService["noImages"];
            else
            {
                string sss = "";
                if (Names != null && Names.Count > 0)
                    sss = _selectedImage == -1 ? "" : Names[SelectedImage];
                return sss;
            }
        }

        private bool isListValid(List<SiteImage> coll)
        {
            return !(coll == null || coll.Count == 0);
        }
        private string _token;

        private int _selectedImage;
        public int SelectedImage
        {
            get
            {
                return _selectedImage;
            }
            set
            {
                _selectedImage = value;
                this.RaisePropertyChanged(nameof(Position));
                this.RaisePropertyChanged(nameof(Name));
            }
        }

        public string Position => getPosition();

        /// <summary>
        /// Runs on the shell queue: enables the image commands, clears the status text and stores
        /// the token that Load passes to LoadFile.
        /// </summary>
        private void ImagesService_WebTokenReceived(string token)
        {
            App.ShellService.AddAction(() =>
            {
                CanWork.OnNext(true);
                Status = "";
                this.RaisePropertyChanged(nameof(Status));

                _token = token;
            });
        }

        private string getPosition()
        {
            if (this.Images.Count == 0)
                return "*/*";
            else
                return (SelectedImage + 1).ToString() + "/" + this.Images.Count.ToString();
        }

        /// <summary>
        /// Guards Load against re-entry; it is reset at the end of Load and by the FILES handler.
        /// </summary>
        private bool Loading;
        /// <summary>
        /// Clears Images through the shell queue, then loads each plan or image bitmap one at a
        /// time with the stored token. Each bitmap is added to Images and ImageSource on the UI
        /// side. The loop stops at the first entry without a URL, skipping the ones after it.
        /// </summary>
        public async Task Load()
        {
            if (Loading || !urlMode)
                return;

            Loading = true;

            App.ShellService.AddAction(() => { Images.Clear(); });

            List<SiteImage> images;
            if (_plans)
                images = Site?.ExtraModel?.Plans;
            else
                images = Site?.ExtraModel?.Images;

            if (images != null)
            {
                foreach (SiteImage image in images)
                {
                    string uid = image.URL;
                    if (uid == null)
                        break;

                     Bitmap imageBitmap = await App.ImagesService.LoadFile(Site.Id, uid, _token);
                     App.ShellService.AddAction(() =>
                                                {
                                                    Images.Add(new Image() { Source = imageBitmap });
                                                    ImageSource.Add(imageBitmap);

                                                    this.RaisePropertyChanged(nameof(Position));
                                                    this.RaisePropertyChanged(nameof(Images));
                                                });
                }
            }
            Loading = false;
        }

        /// <summary>
        /// Walks window, images control and carousel; if any of them is missing, nothing happens.
        /// </summary>
        public void Next()
        {
            (((UserControl as Window)?.FindControl<ImagesControl>("ImagesCtrl"))?.FindControl<Carousel>("carousel"))?.Next();
        }

        public void Prev()
        {
            (((UserControl as Window)?.FindControl<ImagesControl>("ImagesCtrl"))?.FindControl<Carousel>("carousel"))?.Previous();
        }

        /// <summary>
        /// Opens the named save dialog. When both tuple parts are present, it uploads with Item2
        /// and, on a non-null reply, registers the plan for the site with Item1 as the third
        /// argument; a null reply shows an error box.
        /// </summary>
        public async void Save()
        {
            NamedFileSaveDialog nfd = new NamedFileSaveDialog();
            Tuple<string, string> saveFileName = await nfd.ShowDialog<Tuple<string, string>>(UserControl as Window);


            if (saveFileName != null && saveFileName.Item1 != null && saveFileName.Item2 != null)
            {
                string resp = await App.ImagesService.SaveFile(saveFileName.Item2);
                if (resp != null)
                    App.ImagesService.AddPlanToSiteDB(Site.Id, resp, saveFileName.Item1);
                else
                    MB.Show(App.StringResourcesService["plansNotReceived"], App.StringResourcesService["error"],
                                   MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public bool canLoggingSiteCard { get; set; } = false;

        bool siteChemeExist = false;
        public bool SiteSchemeExist { get => siteChemeExist; set => this.RaiseAndSetIfChanged(ref siteChemeExist, value, nameof(SiteSchemeExist)); }

        bool siteLocationExist = false;
        public bool SiteLocationExist { get => siteLocationExist; set => this.RaiseAndSetIfChanged(ref siteLocationExist, value, nameof(SiteLocationExist)); }

        bool imagesInitialized = false;

        /// <summary>
        /// Parameterless constructor: only creates the event and schedule collections, with no
        /// service subscriptions and no Site.
        /// </summary>
        public CardWindowViewModel()
        {
            Events = new ObservableCollection<EventModel>();
            Entrys = new ObservableCollection<ScheduleEntry>();
        }

        /// <summary>
        /// Creates the CanWork subject before the commands that observe it, prepares the image
        /// collections, asks the images service for a token and listens for its arrival, with a
        /// status text shown until then.
        /// </summary>
        private void InitImages()
        {
            CanWork = new Subject<bool>();
            CanWork.OnNext(false);
            
            _plans = true;
            Images = new ObservableCollection<Image>();
            ImageSource = new ObservableCollection<Bitmap>();
            LoadImage = ReactiveCommand.Create<Task>(() => Load(), CanWork);
            NextCommand = ReactiveCommand.Create(Next);
            PrevCommand = ReactiveCommand.Create(Prev);
            SaveCommand = ReactiveCommand.Create(Save, CanWork);
            App.ImagesService.GetToken();
            App.ImagesService.WebTokenReceived += ImagesService_WebTokenReceived;
            Status = App.StringResourcesService["accessingFiles"];
        }

        /// <summary>
        /// Sets up a card for one site and window. The order of steps matters. Handlers are
        /// attached before LoadSchedules and the other requests are sent, so their replies are
        /// caught. The user lists are loaded before the final CalculateUsers call. InitCheckBoxes
        /// runs last and replaces the default filter flags with configured ones.
        /// </summary>
        public CardWindowViewModel(SiteModel site, CardWindow card)
        {
            App.LogService.Print("SiteCard: Start", canPrint: canLoggingSiteCard);

            // Attached before UserControl is set, so the map is placed once the window is
            // connected to this view model.
            UserControlChanged += CardWindowViewModel_UserControlChanged;

            this.Site = site;

            if (App.ConfigurationService.Sites_ShowLocation)
                this.SiteLocationExist = this.Site.Location != null;

            CalculateUsers();
            App.LogService.Print("SiteCard: UsersCalculated", canPrint: canLoggingSiteCard);

            // Starts with the events already in DataService that came from this site's devices;
            // later ones arrive through Events_CollectionChanged.
            Events = new ObservableCollection<EventModel>();

            foreach (EventModel ev in App.DataService.Events)
            {
                if (Site.Devices.Any(t => t.Id == ev.DeviceId))
                {
                    Events.Add(ev);
                }
            }

            App.LogService.Print("SiteCard: EventsLoaded", canPrint: canLoggingSiteCard);

            this.Entrys = new ObservableCollection<ScheduleEntry>();

            this.LoadShedule = ReactiveCommand.Create<object>(param => onLoadSchedule(param));
            App.ResponseService.BeforeResponseHandled += OnLoadSchedules;
            App.DataService.Events.CollectionChanged += Events_CollectionChanged;
            App.ResponseService.AfterResponseHandled += OnLoadActions;
            App.ConfigurationService.SavedConfiguration += ConfigurationService_SavedConfiguration;
            LoadSchedules();

            App.LogService.Print("SiteCard: EventsSybscriptions", canPrint: canLoggingSiteCard);

            InitImages();
            var ic = card.FindControl<ImagesControl>("ImagesCtrl");
            if (ic != null)
            {
                ic.AttachedToVisualTree += Card_Initialized;
            }

            App.LogService.Print("SiteCard Constructor: ImagesInitialised", canPrint: canLoggingSiteCard);

            AskActions();
            App.LogService.Print("SiteCard Constructor: AskActions", canPrint: canLoggingSiteCard);

            AskMalfunctionActions();
            App.LogService.Print("SiteCard Constructor: AskMalfunctionActions", canPrint: canLoggingSiteCard);

            this.AddCommand = ReactiveCommand.Create(AddSchedule);

            // For a delegated site, a domain 0 role asks for the site's delegates, and a role from
            // another domain asks for the delegated site users; the site's own domain asks for
            // neither.
            if (site.Delegated != 0)
            {
                if (App.DataService.Roles.DomainId == 0)
                    App.RequestService.GetSiteDelegates(Site.Id);
                else if(!(App.DataService.Roles.DomainId == Site.DomainId))
                    App.RequestService.GetDelegatedSiteUsers(Site.Id);
            }

            // Kept so that the SITE_PLAN_GET branch accepts only the reply to this request.
            sitePlanReqId = App.RequestService.GetSiteScheme(site.Id);

            App.LogService.Print("SiteCard Constructor: ctor finish", canPrint: canLoggingSiteCard);

            App.RequestService.GetFiles(Site.Id);

            CardNumber = this.Site.Id.ToString();

            LoadSiteUsers();
            LoadDeviceUsers();
            LoadResponsibles();
            CalculateUsers();

            SitesTree = new ObservableCollection<TreeViewItemModel>();
            BuildSiteTree();

            InitCheckBoxes();
        }

        /// <summary>
        /// Adds one tree root per entry of Sites, which here means at most the current site, and
        /// forwards its change events to the window.
        /// </summary>
        private void BuildSiteTree()
        {
            foreach(SiteModel s in Sites)
            {
                var itemModel = new TreeViewItemModel(s);
                itemModel.OnTreeItemsChanged += TreeItem_OnTreeItemsChanged;
                SitesTree.Add(itemModel);
            }
        }

        /// <summary>
        /// Lets the card's tree viewer adjust after items change, when the window and viewer exist.
        /// </summary>
        private void TreeItem_OnTreeItemsChanged(TreeItemsChangedEventArgs args)
        {
            var sc = UserControl as CardWindow;
            if (sc != null)
            {
                if(sc.treeViewer != null)
                    sc.treeViewer.AdjustAfterChange(args);
            }
        }

        /// <summary>
        /// DomainUsers is not set here, so it keeps its current value, which starts as false.
        /// </summary>
        public void InitCheckBoxes()
        {
            BDelegatedUsers = App.ConfigurationService.Sites_ShowDelegatedUsers;
            DeviceUsers = App.ConfigurationService.Sites_ShowDevices;
            Responsibles = App.ConfigurationService.Sites_ShowResponsibles;
        }

        /// <summary>
        /// Places a single-site map into the mapBorder control only when the site has a location
        /// and the location view is enabled.
        /// </summary>
        private void CardWindowViewModel_UserControlChanged(object sender, EventArgs e)
        {
            if (SiteLocationExist)
            {
                if ((UserControl as CardWindow)?.FindControl<Border>("mapBorder") is { } b)
                {
                    b.Child = MapControlView.MapView1Site(Site, true);
                }
            }
        }

        /// <summary>
        /// Only logs, and sets imagesInitialized the first time the images control attaches.
        /// </summary>
        private void Card_Initialized(object sender, EventArgs e)
        {
            App.LogService.Print("SiteCard: Card initialized", canPrint: canLoggingSiteCard);
            if (!imagesInitialized)
            {
                imagesInitialized = true;
                App.LogService.Print("SiteCard: Card Initialized load", canPrint: canLoggingSiteCard);
            }
        }

        /// <summary>
        /// Opens a non-modal schedule add window with a new, empty view model that holds no
        /// reference to this site.
        /// </summary>
        void AddSchedule()
        {
            ScheduleAddView window = new ScheduleAddView();
            ScheduleAddViewModel scheduleAddViewModel = new ScheduleAddViewModel();
            window.DataContext = scheduleAddViewModel;

            scheduleAddViewModel.UserControl = window;

            window.Show();
        }

        /// <summary>
        /// Handles replies after the response service processes them, picking branches by query
        /// name. Replies to another card's requests are filtered out by request id where ids are
        /// tracked.
        /// </summary>
        private void OnLoadActions(DozorEmptyResponseModel response, string packet)
        {
            switch (response.Query)
            {
                case "ALARMS_ACTIVITIES":
                    {
                        try
                        {
                            if (askList.Any(t => t == response.Id))
                            {
                                askList.RemoveAll(t => t == response.Id);

                                DozorResponseModel<AlarmStatesResponse> resp
                                    = JsonConvert.DeserializeObject<DozorResponseModel<AlarmStatesResponse>>(packet);

                                if (resp != null)
                                {
                                    if (resp.Data != null)
                                    {
                                        var device = App.DataService.Devices.FirstOrDefault(d => d.Id == resp.Data.DeviceId);
                                        string devName = "";
                                        if (device != null)
                                            devName = device.Name;

                                        // Each state is stamped with the device name, or an empty
                                        // string when the device is not in DataService.
                                        resp.Data.States.ForEach(sa => sa.Device = devName);

                                        SiteActions.AddRange(resp.Data.States);
                                        // Replaces SiteActions with a new sorted list instead of
                                        // sorting in place, so the raised notification carries the
                                        // merged, ordered data.
                                        SiteActions = SiteActions.OrderByDescending(s => s.Id).ToList();
                                    }

                                    App.ShellService.AddAction(() =>
                                    {
                                        this.RaisePropertyChanged(nameof(SiteActions));
                                    });
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            Console.WriteLine(exc);
                        }
                    }
                    break;
                // A positive result rebuilds ImageFiles, Images, ImageSource and Names on the UI
                // side in the same loop, so index i in each refers to the same file. The report
                // part relies on this when it reads ImageSource[0] and [1].
                case "FILES":
                    if (response.Result > 0)
                    {
                        List<FileModel> files = FileModel.ParseModels(packet);
                        App.ShellService.AddAction(() =>
                        {
                            this.ImageFiles = new ObservableCollection<IdNameTypeEntryModel<Image>>();
                            Images.Clear();
                            ImageSource.Clear();
                            Names.Clear();

                            foreach (FileModel f in files)
                            {
                                Bitmap img = App.ImagesService.GetBitmapFromFile(f);

                                Image nextImg = new Image()
                                {
                                    Source = img
                                };

                                this.ImageFiles.Add(new IdNameTypeEntryModel<Image>()
                                {
                                    Id = f.Id.ToString(),
                                    Name = f.FileName,
                                    Value = nextImg
                                });

                                this.Images.Add(nextImg);
                                this.ImageSource.Add(img);
                                this.Names.Add(f.FileName);
                            }

                            if (this.ImageFiles.Count > 0)
                                this.Status = App.StringResourcesService["imagesLoaded"];
                            else
                                this.Status = App.StringResourcesService["noImages"];

                            this.RaisePropertyChanged(nameof(Position));
                            this.RaisePropertyChanged(nameof(Images));
                            this.RaisePropertyChanged(nameof(Name));
                            Loading = false;
                        });
                    }
                    else if (response.Result == -11)
                    {
                        urlMode = true;
                        Load();
                    }
                    break;
                // A site update for this site reloads images; Load has an effect only in URL mode.
                case "SITE_UPD":
                    {
                        var resp = JsonConvert.DeserializeObject<DozorResponseModel<SiteModel>>(packet);
                        if (resp?.Data?.Id == Site.Id)
                        {
                            Load();
                        }
                    }
                    break;
                // Parses on the UI side and adds each user whose Id is not already in the
                // displayed Users list to siteDomainUsersList as type Domain, then rebuilds Users.
                case "DELEGATED_SITE_USERS":
                    if (response.Result >= 0)
                    {
                        App.ShellService.AddAction(new Action(() => 
                        { 
                            List<UserModel> users = UserModel.ParseModels(packet);

                            if (users != null && users.Count > 0)
                            {
                                foreach(UserModel user in users)
                                {
                                    if(!Users.Any(it => it.Id == user.Id))
                                    {
                                        user.SetType(UserModel.UType.Domain);
                                        siteDomainUsersList.Add(user);
                                    }
                                }
                                
                            }

                            CalculateUsers();
                        }));
                    }
                    break;
                // Takes three hops: parse on the shell queue, fetch cached users on the cache
                // controller's queue, then merge back on the shell queue. HozOrgan users from each
                // delegated domain are added to delegatedDomainUsersList unless their Id is
                // already present.
                case "SITE_DELEGATES":
                    if(response.Result >= Site.Id)
                    {
                        App.ShellService.AddAction(new Action(() =>{
                            var sites = SiteDelegateModel.ParseModels(packet);

                            App.CacheService.CacheController.AddAction(new Action(() =>
                            {
                                var users = App.CacheService.CacheController.GetUsers(null, null);

                                App.ShellService.AddAction(new Action(() =>
                                {
                                    foreach(var item in sites)
                                    {
                                        var operators = users.Where(it => 
                                            ((ulong)it.DomainId == (ulong)item.DelegatedDomainId) &&
                                            (it.Roles.HasFlag(RolesEnum.HozOrgan))).ToList();
                                        foreach(var oper in operators)
                                        {
                                            if(!delegatedDomainUsersList.Any(it => it.Id == oper.Id))
                                            {
                                                oper.SetType(UserModel.UType.Delegated);
                                                delegatedDomainUsersList.Add(oper);
                                            }
                                        }
                                    }

                                    CalculateUsers();
                                }));
                            }));
                        }));
                    }
                    break;
                // Accepts only the reply to this card's scheme request. A non-blank SVG is
                // rendered into schemeBorder, and the scheme tab is shown only if the
                // configuration enables it. Parse failures are logged.
                case "SITE_PLAN_GET":
                    if(response.Id == sitePlanReqId)
                    {
                        if(response.Result > 0)
                        {
                            App.ShellService.AddAction(new Action(() =>
                            {
                                try
                                {
                                    var data = SiteSchemeGetModel.ParseModel(packet);
                                    if (data != null && !string.IsNullOrWhiteSpace(data.SiteSchemeSvg))
                                    {
                                        if ((UserControl as CardWindow)?.FindControl<Border>("schemeBorder") is { } b)
                                            b.Child = SiteSchemeControl.CreateControl(Site, data, false);

                                        if(App.ConfigurationService.Sites_ShowSiteScheme)
                                            SiteSchemeExist = true;
                                    }
                                }
                                catch (Exception hh)
                                {
                                    App.LogService.Print(hh);
                                }                                
                            }));
                        }
                    }
                    break;
                // Same flow as the alarm branch, for malfunction items and without device name
                // stamping.
                case "MALFUNCTIONS_ACTIVITIES":
                    {
                        try
                        {
                            if (askMalfunctionsList.Any(m => m == response.Id))
                            {
                                askMalfunctionsList.RemoveAll(m => m == response.Id);

                                DozorResponseModel<MalfunctionStateResponse> resp
                                    = JsonConvert.DeserializeObject<DozorResponseModel<MalfunctionStateResponse>>(packet);

                                if (resp != null)
                                {
                                    if (resp.Data != null)
                                    {
                                        SiteMalfunctionActions.AddRange(resp.Data.Items);
                                        SiteMalfunctionActions = SiteMalfunctionActions.OrderByDescending(s => s.Id).ToList();
                                    }

                                    App.ShellService.AddAction(() =>
                                    {
                                        this.RaisePropertyChanged(nameof(SiteMalfunctionActions));
                                    });
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            Console.WriteLine(exc);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Shape of the ALARMS_ACTIVITIES data payload; the JSON names are mapped through
        /// JsonProperty.
        /// </summary>
        public class AlarmStatesResponse : ViewModelBase
        {
            [JsonProperty("device_id")]
            public int DeviceId { get; set; }
            [JsonProperty("roles")]
            public int Roles { get; set; }
            [JsonProperty("tmin")]
            public int Tmin { get; set; }
            [JsonProperty("tmax")]
            public int Tmax { get; set; }
            [JsonProperty("items")]
            public List<AlarmState> States { get; set; }
        }

        /// <summary>
        /// Shape of the MALFUNCTIONS_ACTIVITIES data payload.
        /// </summary>
        public class MalfunctionStateResponse : ViewModelBase
        {
            [JsonProperty("count")]
            public int Count { get; set; }

            [JsonProperty("items")]
            public List<MalfunctionStateModel> Items { get; set; }
        }

        /// <summary>
        /// Set by Print to mark a report as pending; ShedReportReady clears it when the report
        /// starts.
        /// </summary>
        bool reportFired = false;

        /// <summary>
        /// Each entry is (request id, section name, section individual number, device id, section
        /// id). The nullable type lets FirstOrDefault return null when no entry matches a reply.
        /// </summary>
        List<ValueTuple<uint, string, string, uint, uint>?> ScheduleWaitList = new List<ValueTuple<uint, string, string, uint, uint>?>();
        /// <summary>
        /// Each entry is (schedule entry, section name, section individual number, device id,
        /// section id); it feeds both the schedule panel and the GuardTime table.
        /// </summary>
        List<ValueTuple<ScheduleEntry, string, string, uint, uint>?> CardReportSchedules = new List<ValueTuple<ScheduleEntry, string, string, uint, uint>?>();
        
        bool _ShedReportReady = false;
        /// <summary>
        /// Setting true while a report is pending clears the pending flag first and then starts
        /// GenerateReportAsync without awaiting it, so the report is started at most once per
        /// Print.
        /// </summary>
        bool ShedReportReady 
        {
            get => _ShedReportReady;
            set
            {
                _ShedReportReady = value;
                if(value && reportFired)
                {
                    reportFired = false;
                    GenerateReportAsync();
                }
            } 
        }
        
        /// <summary>
        /// Detector codes kept in the report; FillZones compares them with the low byte of each
        /// zone's Detector, so 0x0105 counts as 5 and is kept.
        /// </summary>
        int[] zonesDetectorsToGet = new int[] 
        {
            0, 1, 2, 4, 5, 8, 9, 10, 11, 12, 14, 15, 16, 23, 26
        };

        /// <summary>
        /// Clears earlier results and sends one schedule periods request per section with a
        /// non-zero ScheduleId across all site devices.
        /// </summary>
        private void LoadSchedules(bool report = false)
        {
            CardReportSchedules.Clear();
            ScheduleWaitList.Clear();

            foreach(DeviceModel device in this.Site.Devices)
            {
                foreach(SectionModel sect in device.Sections)
                {
                    if (sect.ScheduleId != 0)
                        ScheduleWaitList.Add((App.RequestService.GetSchedulePeriods(sect.ScheduleId), sect.Name, sect.IndividualNumber, device.Id, sect.Id));
                }
            }

            // With no schedule to wait for, no reply would ever set ShedReportReady, so a
            // requested report is started here directly.
            if (ScheduleWaitList.Count == 0 & report)
            {
                GenerateReportAsync();
            }
        }

        /// <summary>
        /// Writes one GuardTime row per collected schedule entry: day type, "TimeStart - TimeEnd"
        /// and the section name.
        /// </summary>
        private void FillGuardTime(DataSet ds)
        {
            DataTable table = ds.Tables["GuardTime"];

            List<ValueTuple<string, uint>> sections = this.Site.Devices.SelectMany(t => t.Sections.Select(t2 => (t2.Name, t2.ScheduleId))).ToList();

            foreach (var st in CardReportSchedules)
            {
                DataRow row = table.NewRow();

                row["Period"] = st.Value.Item1.DayTypeName;
                row["Value"] = $"{st.Value.Item1.TimeStart} - {st.Value.Item1.TimeEnd}";
                row["Section"]  = st.Value.Item2;

                table.Rows.Add(row);
            }
        }

        /// <summary>
        /// Schema for the GuardTime table used by the report.
        /// </summary>
        private DataTable GenerateGuardTime()
        {
            DataTable table = new DataTable();

            table.TableName = "GuardTime";

            DataColumn typeColumn = GenerateColumn("Period", "System.String");
            DataColumn ValueColumn = GenerateColumn("Value", "System.String");
            DataColumn SectionColumn = GenerateColumn("Section", "System.String");

            table.Columns.Add(typeColumn);
            table.Columns.Add(ValueColumn);
            table.Columns.Add(SectionColumn);

            return table;
        }

        /// <summary>
        /// Takes up to five HozOrgan users and then up to three device-type users from the
        /// currently shown Users, so the rows follow the checkbox filters. Duplicates are not
        /// removed.
        /// </summary>
        private void FillHozOrgans(DataSet ds)
        {
            DataTable t = ds.Tables["HozOrgans"];

            List<UserModel> organs = this.Users.Where(t => t.Roles.HasFlag(RolesEnum.HozOrgan)).Take(5).ToList();
            List<UserModel> usersOrDevUsers = this.Users.Where(t => t.GetUType() == (int)UserModel.UType.Device).Take(3).ToList();

            organs.Add(usersOrDevUsers);

            foreach(UserModel user in organs)
            {
                DataRow row = t.NewRow();

                row["Name"] = user.Name;
                row["Phone"] = user.PhoneStr;
                row["Type"] = user.TypeStr;

                t.Rows.Add(row);
            }
        }

        /// <summary>
        /// Lists zones of every section on every device whose detector's low byte is in
        /// zonesDetectorsToGet. A zone with Id 100 in section 0 is named with the "opening"
        /// resource in place of its own name.
        /// </summary>
        private void FillZones(DataSet ds)
        {
            DataTable t = ds.Tables["Zones"];

            List<ZoneModel> zones = this.Site.Devices.SelectMany(t => t.Sections.SelectMany(t2 => t2.Zones)).Where(t3 => zonesDetectorsToGet.Any(det => det == (t3.Detector & 0xFF))).ToList();

            foreach(ZoneModel zone in zones)
            {
                DataRow row = t.NewRow();

                row["PN"] = zone.IndividualNumber;
                row["ZonePN"] = zone.Id;
                row["SectionPN"] = zone.Parent.Id;
                if(zone.Id == 100 && zone.Parent.Id == 0)
                    row["Name"] = App.StringResourcesService["opening"];
                else
                    row["Name"] = zone.Name;
                row["Detector"] = zone.DetectorStr;
                row["Section"] = zone.Parent.Name;

                t.Rows.Add(row);
            }
        }

        /// <summary>
        /// Asks for a target .html file named after the site. If the dialog throws, an error box is
        /// queued and nothing is written. On success the text is written, a confirmation is queued
        /// and the window is closed. Cancelling writes nothing.
        /// </summary>
        public async void SaveFileAsync(string text)
        {
            SaveFileDialog saveDialog = new SaveFileDialog();
            saveDialog.Filters.Add(new FileDialogFilter() { Name = "HTML report file (*.html)", Extensions = { "html" } });
            saveDialog.InitialFileName = App.StringResourcesService["site"] + "_" + this.Site.Name + ".html";

            string result = null;
            try
            {
                result = await saveDialog.ShowAsync(App.MainWindow);
            }
            catch
            {
#pragma warning disable 4014
                App.ShellService.AddAction(() =>
                {
                    MB.ShowAsync(App.StringResourcesService["cantSaveInWindows"], App.StringResourcesService["error"],
                                               MessageBoxButton.OK, MessageBoxImage.Error);
                });
#pragma warning restore 4014
            }

            if (result != null)
            {
                File.WriteAllText(result, text);
#pragma warning disable 4014
                App.ShellService.AddAction(() =>
                {
                    MB.ShowAsync(App.StringResourcesService["reportSaved"], App.StringResourcesService["successfully"],
                                                                                                    MessageBoxButton.OK, MessageBoxImage.Information);
                    (UserControl as Window)?.Close();
                });
#pragma warning restore 4014
            }
        }

        /// <summary>
        /// Detaches the five service handlers attached in the constructor and InitImages, so the
        /// shared services stop calling into a closed card.
        /// </summary>
        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= OnLoadActions;
            App.ConfigurationService.SavedConfiguration -= ConfigurationService_SavedConfiguration;
            App.ResponseService.BeforeResponseHandled -= OnLoadSchedules;
            App.DataService.Events.CollectionChanged -= Events_CollectionChanged;
            App.ImagesService.WebTokenReceived -= ImagesService_WebTokenReceived;
        }

        /// <summary>
        /// Returns the site's additional info, or an empty string when it is missing or blank.
        /// </summary>
        public string AdditionalInfo
        {
            get {
                string ai = "";
                if (Site.ExtraModel != null)
                {
                    if (!string.IsNullOrWhiteSpace(Site.ExtraModel.AdditionalInfo))
                        ai = Site.ExtraModel.AdditionalInfo;
                }

                return ai;
            }
        }

        public string Note
        {
            get { return Site.Note; }
        }

        public bool IsNoteVisible
        {
            get { return !string.IsNullOrWhiteSpace(Site.Note); }
        }

        /// <summary>
        /// After the configuration is saved, refreshes the structure visibility and reapplies the
        /// filter flags, which rebuilds Users.
        /// </summary>
        private void ConfigurationService_SavedConfiguration(object sender, string e)
        {
            this.RaisePropertyChanged(nameof(IsSiteStructureVisible));

            InitCheckBoxes();
        }

        public IReactiveCommand AddCommand { get; set; }

        /// <summary>
        /// Initial title, read from resources when the view model is created and replaced by
        /// onLoadSchedule.
        /// </summary>
        private string _title = App.StringResourcesService["guardSchedule"];
        public string SchedulesTitle
        {
            get
            {
                return _title;
            }
            set => this.RaiseAndSetIfChanged(ref _title, value, nameof(SchedulesTitle));
        }

        private ObservableCollection<ScheduleEntry> _entrys;
        public ObservableCollection<ScheduleEntry> Entrys
        {
            get
            {
                return _entrys;
            }
            set => this.RaiseAndSetIfChanged(ref _entrys, value, nameof(Entrys));
        }

        long requestId { get; set; }
        long actionsRequestId { get; set; }
        /// <summary>
        /// Zero until the constructor stores the scheme request id.
        /// </summary>
        uint sitePlanReqId = 0;

        /// <summary>
        /// Handles replies before general processing and acts only on SCHEDULE_PERIODS. A reply
        /// that is not a DozorEmptyResponseModel makes deresponse null, and the outer catch logs
        /// the resulting exception.
        /// </summary>
        private void OnLoadSchedules(object response, object packet)
        {
            try
            {
                var data = packet as string;
                DozorEmptyResponseModel deresponse = response as DozorEmptyResponseModel;

                switch (deresponse.Query)
                {
                    case "SCHEDULE_PERIODS":
                        try
                        {
                            // A reply whose id is not in ScheduleWaitList belongs to another
                            // request and is skipped.
                            var scheduleWait = ScheduleWaitList.FirstOrDefault(t => t.HasValue && t.Value.Item1 == deresponse.Id);

                            if (scheduleWait == null)
                                return;

                            ScheduleWaitList.Remove(scheduleWait);

                            // The readiness check is queued to the UI side and reads the list
                            // count when it runs, so the report starts only after the last pending
                            // request is removed.
                            App.ShellService.AddAction(new Action(() => 
                            { 
                                if (ScheduleWaitList.Count() == 0)
                                    ShedReportReady = true;

                            }));

                            DozorResponseModel<DozorDataItems<ScheduleEntry>> response2 = JsonConvert.DeserializeObject<DozorResponseModel<DozorDataItems<ScheduleEntry>>>(data);

                            if(response2 != null)
                            {
                                foreach(ScheduleEntry se in response2.Data.Items)
                                {
                                    // Each entry is tagged with the section name, individual
                                    // number, device id and section id, so it can be grouped per
                                    // section later.
                                    CardReportSchedules.Add((se, scheduleWait.Value.Item2, scheduleWait.Value.Item3, scheduleWait.Value.Item4, scheduleWait.Value.Item5));
                                }
                            }

                            App.ShellService.AddAction(new Action(() => 
                            { 
                                updateSchedules();
                            }));

                            // Assembled from the same reply but used nowhere after this point.
                            SectionScheduleEntrys section = new SectionScheduleEntrys()
                            {
                                PN = scheduleWait.Value.Item3,
                                Name = scheduleWait.Value.Item2,
                                Entrys = new List<ScheduleEntry>(response2.Data.Items)
                            };
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex);
                        }
                        break;

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Exception in {GetType().Name}.OnLoadSchedules: {ex}");
            }
        }

        public bool GridVisible
        {
            get
            {
                return _GridVisible;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _GridVisible, value, nameof(GridVisible));
            }
        }

        private bool _GridVisible = true;

        public ObservableCollection<SectionScheduleEntrys> SectionsScheduleEntrys
        {
            get { return _SectionsScheduleEntrys; }
            set { this.RaiseAndSetIfChanged(ref _SectionsScheduleEntrys, value, nameof(SectionsScheduleEntrys)); }
        }

        private ObservableCollection<SectionScheduleEntrys> _SectionsScheduleEntrys = new ObservableCollection<SectionScheduleEntrys>();

        /// <summary>
        /// Groups collected entries whose device id equals the section's parent id and whose
        /// section id matches; sections without entries add no group.
        /// </summary>
        private void updateSchedulesInSection(SectionModel section)
        {
            List<ScheduleEntry> gse = CardReportSchedules.Where(t => t.Value.Item4 == section.Parent.Id & t.Value.Item5 == section.Id).Select(t2 => t2.Value.Item1).ToList();
            if (gse.Count() == 0)
                return;

            SectionScheduleEntrys sec = new SectionScheduleEntrys();
            sec.Name = section.Name;
            sec.PN = section.IndividualNumber;
            sec.Entrys = gse;

            SectionsScheduleEntrys.Add(sec);
        }

        /// <summary>
        /// Rebuilds the per-section groups for the selection. A site covers all its devices with
        /// entries, null covers this card's site, a device covers its sections and a section covers
        /// only itself. A zone adds nothing.
        /// </summary>
        private void updateSchedules()
        {
            SectionsScheduleEntrys.Clear();

            if (SelectedItem is SiteModel site)
            {
                foreach (DeviceModel device in site.Devices)
                {
                    if (CardReportSchedules.All(t => t.Value.Item4 != device.Id))
                        continue;

                    foreach (SectionModel section in device.Sections)
                    {
                        updateSchedulesInSection(section);
                    }
                }
            }

            if (SelectedItem == null)
            {
                foreach (DeviceModel device in Site.Devices)
                {
                    if (CardReportSchedules.All(t => t.Value.Item4 != device.Id))
                        continue;

                    foreach (SectionModel section in device.Sections)
                    {
                        updateSchedulesInSection(section);
                    }
                }
            }

            if(SelectedItem is DeviceModel device2)
            {
                foreach(SectionModel section in device2.Sections)
                {
                    updateSchedulesInSection(section);
                }
            }

            if (SelectedItem is SectionModel section2)
            {
                updateSchedulesInSection(section2);
            }
        }

        SectionModel thisSection { get; set; }
        ZoneModel thisZone { get; set; }
        DeviceModel thisDevice { get; set; }

        /// <summary>
        /// Resets the schedule panel and sets its title and grid visibility by selection type. Only
        /// a section with a non-zero Id sets thisSection and shows the grid. A schedule request is
        /// sent only when the chosen zone or section has a non-zero schedule id.
        /// </summary>
        private void onLoadSchedule(object param)
        {
            try
            {
                thisDevice = null;
                thisSection = null;
                thisZone = null;
                SchedulesTitle = App.StringResourcesService["scheduleIsEmpty"];
                Entrys.Clear();

                if (param == null)
                    return;
                else if (param is SiteModel)
                {
                    SchedulesTitle = App.StringResourcesService["selectSectionNotSite"];
                    GridVisible = false;
                }
                else if (param is DeviceModel)
                {
                    SchedulesTitle = App.StringResourcesService["selectSectionNotDev"];
                    GridVisible = false;
                }
                else if (param is SectionModel section)
                {
                    if (section.Id == 0)
                    {
                        SchedulesTitle = App.StringResourcesService["selectSectionNotZeroSec"];
                        GridVisible = false;
                        return;
                    }

                    SchedulesTitle = App.StringResourcesService["sectionGuardSchedule"] + " " + section.Name;
                    this.thisSection = section;
                    this.thisDevice = section.Parent;
                    GridVisible = true;
                }
                else if (param is ZoneModel)
                {
                    GridVisible = false;
                    SchedulesTitle = App.StringResourcesService["selectSectionNotZone"];
                }

                uint id = 0;

                // thisZone takes priority when it is set; otherwise the section's ScheduleId is
                // used, or 0 when no section is selected.
                if (thisZone != null)
                    id = thisZone.SheduleId;
                else
                    id = thisSection != null ? thisSection.ScheduleId : 0;

                if (id != 0)
                {
                    requestId = App.RequestService.RequestSchedulePeriods((int)id);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Assigned in the constructor to a command that passes its parameter to onLoadSchedule.
        /// </summary>
        public ICommand LoadShedule;
    }
}
