/*
 * Drives the sites tree panel. It exposes the shared site collection from App.DataService and
 * tracks the selected tree item, which may be a site, device, section or zone. From that item and
 * the user's roles it decides which commands and menu entries show. Commands either open windows
 * for the selection or send requests through App.RequestService, and the request ids for arm,
 * disarm, camera revoke and site-scheme fetches are stored so that replies from
 * App.ResponseService.AfterResponseHandled can be matched and applied. SetUiEvents must run after
 * ui is set, because the context-menu, collapse and search-reveal code use the tree it finds.
 * SelectFinded reveals an item by expanding its site, device and section in turn, then flashes it
 * through BlinkCounter and a 150 ms one-shot timer.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ArmCross.Models;
using ArmCross.Models.ContractModel;
using ArmCross.ViewModels.VideoMonitoring;
using ArmCross.Views;
using ArmCross.Views.VideoMonitoring;
using FastReport;
using FastReport.Utils;
using ReactiveUI;
using ArmCross.Interfaces;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Views.CustomTreeView;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reactive;
using System.Threading.Tasks;
using System.Timers;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Models.CameraModel;
using ArmCross.Services.UIService;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ArmCross.Models.SiteSchemeGetModel;
using ArmCross.Views.Map;
using System.Reactive.Linq;
using System.Threading;
using Avalonia;
using ArmCross.Services.DataService;
using ArmCross.Services.RequestService;
using ArmCross.Services.HotkeyService;
using ArmCross.Services.ShellService;
using ArmCross.Views.SiteCard;
using ArmCross.Views.SiteScheme;
using ArmCross.Services.CacheService;
using Avalonia.Controls.Generators;
using Mapsui;
using Mapsui.Geometries;

namespace ArmCross.ViewModels
{
    /// <summary>
    /// Besides its own commands, the class serves the hotkey system (GetHotkeys), search
    /// (SelectFinded) and first-item selection (SelectFirstItem). It holds handlers on three
    /// long-lived App services until Dispose is called.
    /// </summary>
    public class SitesControlViewModel : ViewModelBase, IHotkeyRoot, ISearchableCollectionHolder, ISelectFirst, IDisposable
    {
        /// <summary>
        /// Becomes true only when a site is selected and the user has the LawyerDom role. Selecting
        /// anything that is not a site sets it back to false.
        /// </summary>
        bool _DelegationGetVisible;
        bool _DelegationSetVisible;
        /// <summary>
        /// Both flags are set once in the constructor from the Engineer and NotDomainEngineer roles
        /// and are not changed elsewhere in this class.
        /// </summary>
        bool isSchemesVisible;
        bool isSchedulesVisible;
        /// <summary>
        /// Returns the same collection instance as App.DataService.Sites, so additions and removals
        /// made by the data service appear in the tree without this class copying anything.
        /// </summary>
        public ObservableCollection<SiteModel> Sites => App.DataService.Sites;
        
        /// <summary>
        /// Must be assigned before SetUiEvents is called, because SetUiEvents looks up the "Tree"
        /// control inside it.
        /// </summary>
        public SitesControl ui { get; set; }

        public IReactiveCommand AddSiteCommand { get; private set; }
        public IReactiveCommand EditSiteCommand { get; private set; }
        public IReactiveCommand DeleteSiteCommand { get; private set; }
        public IReactiveCommand ViewSiteCommand { get; private set; }
        public IReactiveCommand SiteCardCommand { get; private set; }
        public IReactiveCommand SiteMapCommand { get; private set; }
        public IReactiveCommand ImagesCommand { get; private set; }
        public IReactiveCommand ArmCommand { get; private set; }
        public IReactiveCommand DisarmCommand { get; private set; }
        public IReactiveCommand SchedulesCommand { get; private set; }
        public IReactiveCommand DelegationGetCommand { get; private set; }
        public IReactiveCommand DelegationSetCommand { get; private set; }
        public IReactiveCommand DelegationManagerCommand { get; private set; }
        public IReactiveCommand RelayOnCommand { get; private set; }
        public IReactiveCommand RelayOffCommand { get; private set; }
        public IReactiveCommand StopFireAlarmCommand { get; private set; }
        public IReactiveCommand BindCameraCommand { get; private set; }
        public IReactiveCommand RevokeCameraCommand { get; private set; }
        public IReactiveCommand OpenStreamCommand { get; private set; }
        

        /// <summary>
        /// Requires Sites to hold at least one element, because Enumerable.First throws
        /// InvalidOperationException on an empty sequence.
        /// </summary>
        public void SelectFirstItem()
        {
            SelectedItem = Sites.First();
        }
        
        /// <summary>
        /// The value is computed on every read. The SelectedItem setter raises a change for it, so
        /// bindings re-read it whenever the selection changes.
        /// </summary>
        public bool StopFireAlarmVisible
        {
            get
            {
                // For a zone, only the low byte of Detector is tested. For example, Detector
                // 0x0101 masks to 1 and makes the entry visible, while 0x0102 masks to 2 and does
                // not.
                var visible = SelectedItem is ZoneModel
                    && (((ZoneModel)SelectedItem).Detector & 0xFF) == 1;
                // The section test runs only when the zone test has failed. A section qualifies
                // when its Detector equals either the Fire or the FireDoubleRun value of
                // SectionDetector.
                visible =visible ?true
                    : SelectedItem is SectionModel
                      && (((SectionModel)SelectedItem).Detector == (uint)SectionDetector.Fire || ((SectionModel)SelectedItem).Detector == (uint)SectionDetector.FireDoubleRun);

                return visible;
            }
        }
        
        /// <summary>
        /// Builds one or two lines from string resources. It is recomputed on every read and is
        /// refreshed through OnSitesStatusChanged and through arm or disarm results.
        /// </summary>
        public string SitesStatus
        {
            get
            {
                // Counts sites, not affects: a site with three affects of Class 4 adds 1. For
                // example, 10 sites of which 3 have such an affect give a first line formatted
                // with 10 and 3.
                var alarmCount = Sites.Count(site => site.Affects.Count(affect => affect.Class == 4) > 0);
                var mysitesCount = Sites.Count(site => site.DelegatedHere && site.Affects.Count(affect => affect.Class == 4) > 0);
                // With a non-zero DomainId, the sites delegated here are counted. Otherwise the
                // count is of sites whose Delegated field is non-zero.
                var delegationCount = App.DataService.Roles.DomainId != 0
                    ? Sites.Count(s => s.DelegatedHere)
                    : Sites.Count(s => s.Delegated != 0);
                string res = string.Format(App.StringResourcesService["siteStatesFirstLine"], Sites.Count, alarmCount);
                // Operators see only the first line. Every other role also gets the second line,
                // which is built from the delegation count and the same alarm count.
                if (!App.DataService.Roles.Roles.HasFlag(RolesEnum.Operator))
                    res += "\n" + string.Format(App.StringResourcesService["siteStatesSecondLine"], delegationCount, alarmCount);
                return res;
            }
        }

        /// <summary>
        /// The four visibility flags below use RaiseAndSetIfChanged, so a binding is notified only
        /// when the value actually changes.
        /// </summary>
        public bool DelegationGetVisible
        {
            get => _DelegationGetVisible;
            set => this.RaiseAndSetIfChanged(ref _DelegationGetVisible, value);
        }

        public bool DelegationSetVisible
        {
            get => _DelegationSetVisible;
            set => this.RaiseAndSetIfChanged(ref _DelegationSetVisible, value);
        }

        public bool IsSchemesVisible
        {
            get => isSchemesVisible;
            set => this.RaiseAndSetIfChanged(ref isSchemesVisible, value);
        }

        public bool IsSchedulesVisible
        {
            get => isSchedulesVisible;
            set => this.RaiseAndSetIfChanged(ref isSchedulesVisible, value);
        }
        
        /// <summary>
        /// Set by the SelectedItem setter: false for a zone and true for any other value, including
        /// null.
        /// </summary>
        bool isArmableSelected;
        public bool IsArmableSelected
        {
            get => isArmableSelected;
            set => this.RaiseAndSetIfChanged(ref isArmableSelected, value);
        }
        
        
        /// <summary>
        /// These four ordering flags only store and notify their values here; nothing in this class
        /// reads them.
        /// </summary>
        bool isOrderedById;
        public bool IsOrderedById
        {
            get => isOrderedById;
            set => this.RaiseAndSetIfChanged(ref isOrderedById, value);
        }
        
        bool isOrderedByIdDesc;
        public bool IsOrderedByIdDesc
        {
            get => isOrderedByIdDesc;
            set => this.RaiseAndSetIfChanged(ref isOrderedByIdDesc, value);
        }
        
        bool isOrderedByName;
        public bool IsOrderedByName
        {
            get => isOrderedByName;
            set => this.RaiseAndSetIfChanged(ref isOrderedByName, value);
        }
        
        bool isOrderedByNameDesc;
        public bool IsOrderedByNameDesc
        {
            get => isOrderedByNameDesc;
            set => this.RaiseAndSetIfChanged(ref isOrderedByNameDesc, value);
        }


        private object selectedItem;
        /// <summary>
        /// Raises a change for Sites even though the same collection instance is returned, which
        /// makes bindings on Sites re-read it, for example after a site's own data has changed.
        /// </summary>
        public void UpdateSites()
        {
            this.RaisePropertyChanged("Sites");
        }

        /// <summary>
        /// Gives a one-pixel bottom border between rows when the configuration option is on, and
        /// none otherwise. ConfigurationService_SavedConfiguration re-raises it after the
        /// configuration is saved.
        /// </summary>
        public Thickness Thicknes
        {
            get
            {
                if (App.ConfigurationService.App_ShowHorizontalLinesForSitesAndDevices)
                    return new Thickness(0, 0, 0, 1);
                return new Thickness(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// Depends only on roles, not on the selection, so its value does not change with
        /// SelectedItem.
        /// </summary>
        public bool CanJumpToDevice =>
            App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer)
            || App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer);

        /// <summary>
        /// Requires a lawyer role and a selected site. A ContractId of -1 hides the jump, which
        /// keeps JumpToContract from being offered without a contract id to look up.
        /// </summary>
        public bool CanJumpToContract =>
            (App.DataService.Roles.Roles.HasFlag(RolesEnum.LawyerDom)
             || App.DataService.Roles.Roles.HasFlag(RolesEnum.Lawyer))
            && SelectedItem is SiteModel
            && !(SelectedSite.ContractId == -1);


        /// <summary>
        /// Visible only for zones that carry switch data. DEVICE_SCRIPT_ADD and DEVICE_SCRIPT_UPD
        /// replies re-raise it.
        /// </summary>
        public bool IsSwitchVisible => SelectedItem is ZoneModel && (SelectedItem as ZoneModel).SwitchData != null;
        /// <summary>
        /// Ping and Reload split device users by the HozOrgan role: HozOrgan users get Reload only,
        /// and users who are neither Operator nor HozOrgan get Ping only.
        /// </summary>
        public bool IsPingVisible =>
            SelectedItem != null && SelectedItem is DeviceModel && !App.DataService.Roles.Roles.HasFlag(RolesEnum.Operator) && !App.DataService.Roles.Roles.HasFlag(RolesEnum.HozOrgan);
        public bool IsReloadVisible =>
            SelectedItem != null && SelectedItem is DeviceModel && App.DataService.Roles.Roles.HasFlag(RolesEnum.HozOrgan);

        public bool IsLawyer { get; set; }

        /// <summary>
        /// The setter updates the dependent state first and then stores the value. Listeners of
        /// SelectedItem therefore already find IsSiteSelected, SelectedSite, SelectedZone and
        /// IsArmableSelected updated when they are notified.
        /// </summary>
        public object SelectedItem
        {
            get => selectedItem;
            set
            {
                // SelectedSite is not cleared when a device, section, zone or null is selected.
                // Site-based commands such as DelegationGet, EditSite or ViewSiteCard keep acting
                // on the last site that was chosen.
                if (value is SiteModel)
                {
                    IsSiteSelected = true;
                    SelectedSite = value as SiteModel;
                    // DelegationGetVisible is only ever switched on here. A site selected by a
                    // user without the LawyerDom role leaves the flag as it was, and the flag was
                    // cleared when the previous non-site item was selected.
                    if (App.DataService.Roles.Roles.HasFlag(RolesEnum.LawyerDom))
                    {
                        DelegationGetVisible = true;
                    }
                }
                else
                {
                    // A null value, which BlinkCounter sets on every even step, also lands here
                    // and clears the site flags for the duration of that blink step.
                    IsSiteSelected = false;
                    DelegationGetVisible = false;
                    if (value is ZoneModel)
                        SelectedZone = value as ZoneModel;
                }

                // Zones are the only selection treated as not armable; Arm and Disarm have no zone
                // branch either.
                if (value is ZoneModel)
                    IsArmableSelected = false;
                else
                    IsArmableSelected = true;
                
                // These derived properties have no setters of their own, so they are raised by
                // hand here. A property that depends on SelectedItem but is not listed will not
                // refresh on a selection change.
                this.RaiseAndSetIfChanged(ref selectedItem, value);
                this.RaisePropertyChanged("OffVisible");
                this.RaisePropertyChanged("OnVisible");
                this.RaisePropertyChanged("IsSwitchVisible");
                this.RaisePropertyChanged("StopFireAlarmVisible");
                this.RaisePropertyChanged("IsPingVisible");
                this.RaisePropertyChanged("IsReloadVisible");
                this.RaisePropertyChanged("CanJumpToContract");
                this.RaisePropertyChanged("CanBindCamera");
                this.RaisePropertyChanged("CanRevokeCamera");
                this.RaisePropertyChanged("CanWatchStream");
            }
        }
        
        /// <summary>
        /// Opens the search window modally over the main window. The call is not awaited, so the
        /// method returns while the dialog is still open.
        /// </summary>
        public void SiteSearchCommand()
        {
            SiteSearchWindow ssw = new SiteSearchWindow();
            SiteSearchViewModel ssvm = new SiteSearchViewModel();
            ssw.DataContext = ssvm;
            ssvm.UserControl = ssw;
            ssw.ShowDialog(App.MainWindow);
        }

        private string switchTooltip;
        public string SwitchTooltip
        {
            get => switchTooltip;
            set => this.RaiseAndSetIfChanged(ref switchTooltip, value);
        }

        /// <summary>
        /// The setter is only reached with a ZoneModel from the SelectedItem setter, so value is
        /// never null there. When SwitchData is null, SwitchTooltip keeps the text of the
        /// previously selected zone.
        /// </summary>
        private ZoneModel selectedZone;
        public ZoneModel SelectedZone
        {
            get => selectedZone;
            set
            {
                this.RaiseAndSetIfChanged(ref selectedZone, value);
                if (value.SwitchData != null)
                {
                    // This matches the test in Switch: with exactly one row holding one item, the
                    // tooltip shows that item's text and Switch sends its value directly; any
                    // other layout shows the "control" resource and Switch opens SwitchWindow
                    // instead.
                    if (value.SwitchData.Rows.Count == 1 && value.SwitchData.Rows[0].Items.Count == 1)
                        SwitchTooltip = value.SwitchData.Rows[0].Items[0].ContentStr;
                    else SwitchTooltip = App.StringResourcesService["control"];
                }
                
            }
        }


        private SiteModel selectedSite;
        /// <summary>
        /// Holds the last SiteModel passed to SelectedItem. Most site commands read it rather than
        /// SelectedItem.
        /// </summary>
        public SiteModel SelectedSite
        {
            get => selectedSite;
            set => this.RaiseAndSetIfChanged(ref selectedSite, value);
        }

        bool isSiteVisible;
        /// <summary>
        /// The property name and its field name differ; the value is set only by the SelectedItem
        /// setter.
        /// </summary>
        public bool IsSiteSelected
        {
            get => isSiteVisible;
            set => this.RaiseAndSetIfChanged(ref isSiteVisible, value);
        }

        /// <summary>
        /// No change notification is raised for this property. ContextMenu_ContextMenuOpening reads
        /// it directly each time the menu opens, so it always sees the current selection.
        /// </summary>
        public bool IsContextMenuVisible => IsArmableSelected || IsSiteSelected || StopFireAlarmVisible ||
                                            OnVisible || OffVisible || CanBindCamera || CanRevokeCamera;

        /// <summary>
        /// Bind and revoke need the same roles and a zone selection. They differ only in whether
        /// the zone's CameraId is blank, so for any given zone at most one of them is true.
        /// </summary>
        public bool CanBindCamera => SelectedItem != null && SelectedItem is ZoneModel
                                     && (App.DataService.Roles.Roles.HasFlag(RolesEnum.DomainAdmin) ||
                                         App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer))
                                     && string.IsNullOrWhiteSpace((SelectedItem as ZoneModel).CameraId);

        public bool CanRevokeCamera => SelectedItem != null && SelectedItem is ZoneModel
                                                            && (App.DataService.Roles.Roles.HasFlag(RolesEnum.DomainAdmin) ||
                                                                App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer))
                                                            && !string.IsNullOrWhiteSpace((SelectedItem as ZoneModel)
                                                                .CameraId);

        /// <summary>
        /// Watching a stream requires exactly what revoking does: a zone with a camera and the
        /// DomainAdmin or Engineer role.
        /// </summary>
        public bool CanWatchStream => CanRevokeCamera;

        /// <summary>
        /// A one-shot 150 ms timer. Each time it elapses, BlinkCounter is decremented, and the
        /// BlinkCounter setter restarts the timer while the counter is still above zero.
        /// </summary>
        public System.Timers.Timer timer;
        /// <summary>
        /// This field together with tempSel drives the blink. Odd counter values show tempSel and
        /// even values show nothing.
        /// </summary>
        int blinkCounter;
        /// <summary>
        /// The item being revealed by SelectFinded. The expand handlers check it, and odd blink
        /// steps restore it as the selection.
        /// </summary>
        object tempSel;

        /// <summary>
        /// Starting from 20, the setter runs 20 steps 150 ms apart: 20 selects null, 19 selects
        /// tempSel, and so on, until 1 selects tempSel. Setting 0 does not restart the timer and
        /// leaves tempSel selected, which takes about three seconds and ten flashes.
        /// </summary>
        public int BlinkCounter
        {
            get => blinkCounter;
            set
            {
                // The selection change and the timer restart happen before the new counter value
                // is stored. Values of 0 or below only store the value.
                if (value > 0)
                {
                    if (value % 2 != 0)
                    {
                        SelectedItem = tempSel;
                    }
                    else
                    {
                        SelectedItem = null;
                    }

                    timer.Start();
                }

                this.RaiseAndSetIfChanged(ref blinkCounter, value);
            }
          }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a pool thread. The decrement is handed to
        /// App.ShellService.AddAction rather than being run on that callback thread, because the
        /// decrement changes SelectedItem, which is bound to the view.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            App.ShellService.AddAction(() => BlinkCounter--);
        }

        /// <summary>
        /// These lists hold the request ids returned by DeviceCommand for arm and disarm commands.
        /// COMMAND_SET replies are matched against them, and each id is removed once its reply has
        /// been handled.
        /// </summary>
        private List<uint> armCommandsIds = new List<uint>();
        private List<uint> disarmCommandsIds = new List<uint>();

        /// <summary>
        /// Each command wraps a private method. Role-dependent flags are computed once here, so a
        /// change of roles later on does not update IsLawyer, DelegationSetVisible,
        /// IsSchemesVisible or IsSchedulesVisible.
        /// </summary>
        public SitesControlViewModel()
        {
            AddSiteCommand = ReactiveCommand.Create(AddSite);
            EditSiteCommand = ReactiveCommand.Create(EditSite);
            DeleteSiteCommand = ReactiveCommand.Create(DeleteSite);
            ViewSiteCommand = ReactiveCommand.Create(ViewSite);
            SiteCardCommand = ReactiveCommand.Create(ViewSiteCard);
            SiteMapCommand = ReactiveCommand.Create(ViewSiteMap);
            ImagesCommand = ReactiveCommand.Create(ViewImages);


            ArmCommand = ReactiveCommand.Create(Arm);
            DisarmCommand = ReactiveCommand.Create(Disarm);
            SchedulesCommand = ReactiveCommand.Create(Schedules);
            DelegationGetCommand = ReactiveCommand.Create(DelegationGet);
            DelegationSetCommand = ReactiveCommand.Create(DelegationSet);
            DelegationManagerCommand = ReactiveCommand.Create(DelegationManager);

            RelayOnCommand = ReactiveCommand.Create(RelayOn);
            RelayOffCommand = ReactiveCommand.Create(RelayOff);

            StopFireAlarmCommand = ReactiveCommand.Create(StopFireAlarm);

            BindCameraCommand = ReactiveCommand.Create(BindCamera);
            RevokeCameraCommand = ReactiveCommand.Create(RevokeCamera);
            OpenStreamCommand = ReactiveCommand.Create(OpenStream);
            IsLawyer = App.DataService.Roles.Roles.HasFlag(RolesEnum.Lawyer) ||
                       App.DataService.Roles.Roles.HasFlag(RolesEnum.LawyerDom);


            DelegationSetVisible = App.DataService.Roles.Roles.HasFlag(RolesEnum.LawyerDom);
            IsSchemesVisible = IsSchedulesVisible = App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer) ||
                                                    App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer);
            // The three service subscriptions below are removed again in Dispose. Until then the
            // services keep this instance reachable and keep calling its handlers.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            App.ConfigurationService.SavedConfiguration += ConfigurationService_SavedConfiguration;

            App.DataService.OnSitesStatusChanged += DataService_OnSitesStatusChanged;

            // AutoReset is false, so each Elapsed event needs an explicit Start. The BlinkCounter
            // setter supplies that Start while the counter stays above zero.
            timer = new System.Timers.Timer(150) {AutoReset = false};
            timer.Elapsed += Timer_Elapsed;

        }

        /// <summary>
        /// Re-raises SitesStatus so the summary text is rebuilt from the current Sites collection.
        /// </summary>
        private void DataService_OnSitesStatusChanged()
        {
            this.RaisePropertyChanged("SitesStatus");
        }

        /// <summary>
        /// The configuration value is read inside Thicknes itself, so raising the property is
        /// enough to apply a changed row-separator setting.
        /// </summary>
        private void ConfigurationService_SavedConfiguration(object sender, string e)
        {
            this.RaisePropertyChanged(nameof(Thicknes));
        }

        /// <summary>
        /// Called for every handled response with its parsed header and the raw packet. Branches
        /// that change bound state or show UI do so inside App.ShellService.AddAction.
        /// </summary>
        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            switch (response.Query)
            {
                case "SITE_PLAN_GET":
                    // The reply is used only if it answers the last scheme request made by
                    // OpenSiteScheme and has a positive Result. The scheme is attached to whatever
                    // SiteModel is selected when the reply is processed.
                    if (response.Id == sitePlanReqId && response.Result > 0)
                    {
                        // Parse failures and errors while creating the control are logged inside
                        // the queued action and are not passed on to the response service.
                        App.ShellService.AddAction(() =>
                        {
                            try
                            {
                                SiteSchemeGetModel model = SiteSchemeGetModel.ParseModel(packet);
                                // A null model or a blank SVG string opens nothing.
                                if (model != null && !string.IsNullOrWhiteSpace(model.SiteSchemeSvg))
                                {
                                    (App.MainWindow as Views.MainWindow).ViewModel.CreateSiteSchemeControl(
                                        SelectedItem as SiteModel, model, true);
                                }
                            }
                            catch (Exception ex)
                            {
                                App.LogService.Print(ex);
                            }
                        });
                    }

                    break;

                // Both lists are checked for the reply's id. A negative Result skips the follow-up
                // lookup, but the id is still removed, so every tracked reply is consumed exactly
                // once.
                case "COMMAND_SET":
                    try
                    {
                        if (armCommandsIds.Contains(response.Id))
                        {
                            // A non-negative Result is passed to GetCommandResult, whose callback
                            // stores the outcome in ArmCommandRes; the ArmCommandRes setter then
                            // decides whether to refresh SitesStatus.
                            if (!(response.Result < 0))
                            {
                                App.CommandService.GetCommandResult(response.Result,
                                    t => ArmCommandRes = t.Result);
                            }

                            armCommandsIds.Remove(response.Id);
                        }

                        if (disarmCommandsIds.Contains(response.Id))
                        {
                            if (!(response.Result < 0))
                            {
                                App.CommandService.GetCommandResult(response.Result,
                                    t => DisarmCommandRes = t.Result);
                            }

                            disarmCommandsIds.Remove(response.Id);
                        }
                        
                        
                        
                    }
                    catch (Exception e)
                    {
                        App.LogService.Print(e);
                    }
                    break;
                
                // Adding or updating a device script can change a zone's SwitchData, which is why
                // switch visibility is re-evaluated here.
                case "DEVICE_SCRIPT_UPD":
                case "DEVICE_SCRIPT_ADD":
                    App.ShellService.AddAction(() => this.RaisePropertyChanged("IsSwitchVisible"));
                    break;

                // Unlike IV_DEL_RELATION, this reply is not matched to a request id. Any
                // successful bind reply updates every loaded site that contains the device.
                case "IV_BIND_CAM":
                    App.ShellService.AddAction(() =>
                    {
                        if (!(response.Result < 0))
                        {
                            CameraRelationModel bindedCam = CameraRelationModel.ParseModel(packet);
                            var bindedSites =
                                Sites.Where(s =>
                                    s.Devices.Any(d => d.Id == bindedCam.DeviceId));
                            
                            foreach (var site in bindedSites)
                            {
                                // The zone is found by walking device, then section, then zone by
                                // id. Several sites can share a device, so the same device,
                                // section and zone ids are looked up in every one of those sites.
                                var zone = site.Devices
                                    .FirstOrDefault(d => d.Id == bindedCam.DeviceId).Sections
                                    .FirstOrDefault(s => s.Id == bindedCam.SectionId).Zones
                                    .FirstOrDefault(z => z.Id == bindedCam.ZoneId);
                                zone.CameraId = bindedCam.CameraId;
                            }
                        }

                        // These are raised whether or not the bind succeeded, so the menu state is
                        // re-evaluated after any bind reply.
                        this.RaisePropertyChanged("CanBindCamera");
                        this.RaisePropertyChanged("CanRevokeCamera");
                        this.RaisePropertyChanged("CanWatchStream");
                    });
                    break;

                case "IV_DEL_RELATION":
                    // Only the reply to the revoke request started by RevokeCamera is handled. The
                    // id is kept in a single field, which RevokeCamera overwrites on each request.
                    if (response.Id == revokeCameraCommandId)
                    {
                        if (!(response.Result < 0))
                        {
                            App.ShellService.AddAction(() =>
                            {
                                // On success, CameraId is cleared on the matching zone in every
                                // site containing the device, a confirmation box is shown, and the
                                // camera-related flags are raised so that Bind becomes available
                                // again.
                                var cameraDeleteRelation = CameraDeleteRelationModel.ParseModel(packet);
                                var boundSites =
                                    App.DataService.Sites.Where(s =>
                                        s.Devices.Any(d => d.Id == cameraDeleteRelation.DeviceId));
                            
                                foreach (var site in boundSites)
                                {
                                    site.Devices
                                        .FirstOrDefault(d => d.Id == cameraDeleteRelation.DeviceId).Sections
                                        .FirstOrDefault(s => s.Id == cameraDeleteRelation.SectionId).Zones
                                        .FirstOrDefault(z => z.Id == cameraDeleteRelation.ZoneId).CameraId = null;
                                }
                        
                                MessageBoxControl.MB.Show("Камера отвязана", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                                this.RaisePropertyChanged("CanBindCamera");
                                this.RaisePropertyChanged("CanRevokeCamera");
                                this.RaisePropertyChanged("CanWatchStream");
                            });
                        }
                        else
                        {
                            // A negative Result is turned into readable text by
                            // ErrorHandler.GetErrorMessage and shown in a message box.
                            App.ShellService.AddAction(() =>
                            {
                                MessageBoxControl.MB.Show($"При попытке отвязать камеру произошла  ошибка: {ErrorHandler.GetErrorMessage(response.Result)}", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                            });
                        }
                    }

                    break;
                // Raising Sites makes bindings re-read the collection after a contract update.
                case "CONTRACT_UPD":
                    App.ShellService.AddAction(() => this.RaisePropertyChanged("Sites"));
                    break;
            }
        }

        int armCommandRes;

        /// <summary>
        /// Set from the GetCommandResult callback. Only the values 1 and 6 queue a SitesStatus
        /// refresh; any other value is stored and notified but causes no refresh.
        /// </summary>
        public int ArmCommandRes
        {
            get => armCommandRes;
            set
            {
                this.RaiseAndSetIfChanged(ref armCommandRes, value);
                if (value == 1 || value == 6)
                {
                    App.ShellService.AddAction(() =>
                    {
                        this.RaisePropertyChanged("SitesStatus");
                    });
                }
            }
        }

        int disarmCommandRes;

        /// <summary>
        /// Mirrors ArmCommandRes for disarm commands, with the same values 1 and 6 triggering the
        /// SitesStatus refresh.
        /// </summary>
        public int DisarmCommandRes
        {
            get => disarmCommandRes;
            set
            {
                this.RaiseAndSetIfChanged(ref disarmCommandRes, value);
                if (value == 1 || value == 6)
                {
                    App.ShellService.AddAction(() =>
                    {
                        this.RaisePropertyChanged("SitesStatus");
                    });
                }
            }
        }


        /// <summary>
        /// Reads the zone's ids through Parent (the section) and Parent.Parent (the device) and
        /// opens CamerasWindow without a modal owner. The bind reply is applied in the IV_BIND_CAM
        /// branch of ResponseService_AfterResponseHandled.
        /// </summary>
        private void BindCamera()
        {
            if (SelectedItem != null && SelectedItem is ZoneModel)
            {
                uint zoneId = (SelectedItem as ZoneModel).Id;
                uint sectionId = (SelectedItem as ZoneModel).Parent.Id;
                uint deviceId = (SelectedItem as ZoneModel).Parent.Parent.Id;
                // The zone object is passed along with its ids, and the user's DomainId is passed
                // as well.
                var vm = new CamerasViewModel(deviceId, sectionId, zoneId, App.DataService.Roles.DomainId) { Zone = SelectedItem as ZoneModel };
                var view = new CamerasWindow();
                vm.UserControl = view;
                view.DataContext = vm;
                view.Show();
            }
        }


        private uint revokeCameraCommandId;

        /// <summary>
        /// Runs as async void behind a Yes/No box. Nothing is sent unless the answer is Yes, and
        /// the zone's CameraId is cleared only later, when the matching IV_DEL_RELATION reply
        /// arrives.
        /// </summary>
        private async void RevokeCamera()
        {
            if (SelectedItem != null && SelectedItem is ZoneModel && !string.IsNullOrWhiteSpace((SelectedItem as ZoneModel).CameraId))
            {
                var res = await MessageBoxControl.MB.Show($"Вы действительно хотите отвязать камеру от зоны {(SelectedItem as ZoneModel).Name}?",
                     "Отвязать камеру?", MessageBoxButton.YesNo, MessageBoxImage.Question); if (res == MessageBoxResult.Yes)
                {
                    uint zoneId = (SelectedItem as ZoneModel).Id;
                    uint secId = (SelectedItem as ZoneModel).Parent.Id;
                    uint devId = (SelectedItem as ZoneModel).Parent.Parent.Id;
                    // The returned request id is stored so that the response handler can recognise
                    // the reply to this request.
                    revokeCameraCommandId = App.RequestService.DeleteRelation(devId, secId, zoneId);
                }
            }
        }

        /// <summary>
        /// Opens a non-modal stream player for the zone's CameraId and the user's DomainId.
        /// Selections without a camera do nothing.
        /// </summary>
        private void OpenStream()
        {
            if (selectedItem is ZoneModel && !string.IsNullOrWhiteSpace((selectedItem as ZoneModel)?.CameraId))
            {
                var vm = new StreamPlayerViewModel((selectedItem as ZoneModel).CameraId,
                    App.DataService.Roles.DomainId);
                var view = new StreamPlayerWindow();
                vm.UserControl = view;
                view.DataContext = vm;
                view.Show();
            }
        }

        private void StopFireAlarm()
        {
            // - Сброс тревоги ето 
            if (SelectedItem is SectionModel)
            {
                SectionModel section = SelectedItem as SectionModel;
                DeviceModel device = section?.Parent;
                // The command is sent only when the item has at least one affect whose Class lies
                // between 0 and 3 inclusive. Otherwise the else branch logs a message and nothing
                // is sent.
                if (section != null && device != null &&
                    section.Affects.Any(item => item.Class >= 0 && item.Class <= 3))
                {
                    App.RequestService.CancelFire(device.Id, section.Id,
                        0);
                }
                else
                {
                    App.LogService.Print(
                        "Something went wrong when trying to send a command to clear the malfunction in the section: Section or Device is null");
                }
            }
            else if (SelectedItem is ZoneModel)
            {
                SectionModel section = (SelectedItem as ZoneModel)?.Parent;
                DeviceModel device = section?.Parent;
                ZoneModel zone = (SelectedItem as ZoneModel);
                if (section != null && device != null && zone != null &&
                    zone.Affects.Any(item => item.Class >= 0 && item.Class <= 3))
                {
                    App.RequestService.CancelFire(device.Id, section.Id, zone.Id);
                }
                else
                {
                    App.LogService.Print(
                        "Something went wrong when trying to send a command to clear the fault in the zone: Section,Device or Zone is null");
                }
            }
        }


        /// <summary>
        /// Opens the delegation-code window non-modally for SelectedSite. Because SelectedSite
        /// survives the selection of non-site items, it may be a site chosen earlier.
        /// </summary>
        private void DelegationGet()
        {
           

            if (SelectedSite == null)
            {
                MessageBoxControl.MB.Show(App.StringResourcesService["needSelectSite"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            DelegationCodeGetViewModel vm = new DelegationCodeGetViewModel(SelectedSite);
            DelegationCodeGetWindow view = new DelegationCodeGetWindow();
            vm.UserControl = view;
            view.DataContext = vm;
            view.Show();
        }

        /// <summary>
        /// Needs no selection; it opens the accept-delegation window on its own.
        /// </summary>
        private void DelegationSet()
        {
            AcceptDelegationViewModel vm = new AcceptDelegationViewModel();
            AcceptDelegationWindow view = new AcceptDelegationWindow();
            vm.UserControl = view;
            view.DataContext = vm;
            view.Show();
        }

        /// <summary>
        /// Same guard as DelegationGet: an error box when no site has ever been selected, and
        /// otherwise a non-modal manager window for SelectedSite.
        /// </summary>
        private void DelegationManager()
        {
            if (SelectedSite == null)
            {
                MessageBoxControl.MB.Show(App.StringResourcesService["needSelectSite"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            DelegateManagerViewModel vm = new DelegateManagerViewModel(SelectedSite);
            DelegateManagerWindow view = new DelegateManagerWindow();
            vm.UserControl = view;
            view.DataContext = vm;
            view.Show();
        }

        /// <summary>
        /// Works only for sections. Any other selection, including devices and sites, shows the
        /// "needSelectSection" error.
        /// </summary>
        private async Task Schedules()
        {
            // The selection is copied into a local first, so the ids passed on are all taken from
            // the same item.
            object currentItem = SelectedItem;
            if (currentItem is SectionModel section)
            {
                uint sectionId = section.Id;
                uint deviceId = section.Parent.Id;
                // A ScheduleId of 0 is passed as null and any other value is passed unchanged. For
                // example, 0 becomes null and 7 stays 7.
                uint? scheduleId = section.ScheduleId == 0 ? null : (uint?)section.ScheduleId;
                ScheduleManager view = new ScheduleManager();
                ScheduleManagerViewModel vm = new ScheduleManagerViewModel(deviceId, sectionId,
                    view, scheduleId);
                view.DataContext = vm;
                vm.UserControl = view;
                // The schedule manager is modal to the main window, and the returned Task
                // completes when it is closed.
                await view.ShowDialog(App.MainWindow);
            }
            else
            {
                MessageBoxControl.MB.Show(App.StringResourcesService["needSelectSection"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        /// <summary>
        /// Set by OpenSiteScheme and compared with SITE_PLAN_GET reply ids. Each new request
        /// replaces it, so only the reply to the most recent request is used.
        /// </summary>
        uint sitePlanReqId;

        /// <summary>
        /// With Sites_SiteSchemeOnTab off, a SiteSchemeWindow opens at once for SelectedSite. With
        /// it on, only a request is sent here, and the tab is created when
        /// ResponseService_AfterResponseHandled receives the SITE_PLAN_GET reply.
        /// </summary>
        private void OpenSiteScheme()
        {
            if (!App.ConfigurationService.Sites_SiteSchemeOnTab)
            {
                if (SelectedItem != null && SelectedItem is SiteModel)
                {
                    SiteSchemeWindow view = new SiteSchemeWindow() {DataContext = new SiteSchemeViewModel(SelectedSite)};
                    (view.DataContext as SiteSchemeViewModel).UserControl = view;
                    view.Show();
                }
            }
            else
            {
                if (SelectedItem != null && SelectedItem is SiteModel)
                {
                    sitePlanReqId = App.RequestService.GetSiteScheme((SelectedItem as SiteModel).Id);
                }
            }
        }

        /// <summary>
        /// Shows an error box when no site has ever been selected. Otherwise it opens the image
        /// viewer for SelectedSite, with true as the second constructor argument.
        /// </summary>
        private void ViewImages()
        {
            if (SelectedSite == null)
            {
                MessageBoxControl.MB.Show(App.StringResourcesService["needSelectSite"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            ImageViewerVIewModel vm = new ImageViewerVIewModel(SelectedSite, true);
            ImageViewer view = new ImageViewer();
            vm.UserControl = view;
            view.DataContext = vm;
            view.Show();
        }

        /// <summary>
        /// The creator window is shown modally over the main window, but the call is not awaited,
        /// so the method returns immediately.
        /// </summary>
        private void AddSite()
        {
            SiteCreatorWindow scw = new SiteCreatorWindow {DataContext = new SiteCreatorViewModel()};
            (scw.DataContext as SiteCreatorViewModel).UserControl = scw;
            scw.ShowDialog(App.MainWindow);
        }

        /// <summary>
        /// EditSite and ViewSite differ only in the second SiteCreatorViewModel argument: true here
        /// and false in ViewSite. Both do nothing without a SelectedSite.
        /// </summary>
        private void EditSite()
        {
            if (SelectedSite != null)
            {
                SiteCreatorWindow scw = new SiteCreatorWindow() {DataContext = new SiteCreatorViewModel(SelectedSite, true)};
                (scw.DataContext as SiteCreatorViewModel).UserControl = scw;
                scw.ShowDialog(App.MainWindow);
            }
        }

        private void ViewSite()
        {
            if (SelectedSite != null)
            {
                SiteCreatorWindow scw = new SiteCreatorWindow() {DataContext = new SiteCreatorViewModel(SelectedSite, false)};
                (scw.DataContext as SiteCreatorViewModel).UserControl = scw;
                scw.ShowDialog(App.MainWindow);
            }
        }

        /// <summary>
        /// Ignores the selection and shows the map of all sites. No await is used, so the method
        /// runs synchronously.
        /// </summary>
        public async void ViewSiteMap()
        {
                MapWindow.MapViewAllSites().Show();
        }

        /// <summary>
        /// Awaits a point chosen for SelectedSite. If none is returned, nothing is sent; otherwise
        /// the coordinates go to the server on a clone of the site through SetSite.
        /// </summary>
        public async void ViewSiteMap2()
        {
            if (SelectedSite != null)
            {
                (double lat, double lon)? newPoint = await MapWindow.RequestPointLatLon(SelectedSite);

                {
                    if (newPoint.HasValue)
                    {
                        SiteModel SelectedSiteClone = SelectedSite.Clone() as SiteModel;

                        // A site without a Location gets a new one, so that Lat and Lon can be
                        // assigned below.
                        if (SelectedSiteClone.Location == null)
                        {
                            SelectedSiteClone.Location = new();
                        }

                        SelectedSiteClone.Location.Lat = newPoint.Value.lat;
                        SelectedSiteClone.Location.Lon = newPoint.Value.lon;

                        App.RequestService.SetSite(SelectedSiteClone);
                    }
                }
            }
        }

        /// <summary>
        /// Opens a non-modal card window for SelectedSite. It is also reached by double-tapping the
        /// tree and by the F9 hotkey.
        /// </summary>
        public void ViewSiteCard()
        {

            if (SelectedSite != null)
            {
                CardWindow cw = new CardWindow(SelectedSite);
                cw.Show();
            }
        }

        /// <summary>
        /// Deletes only after a Yes to a confirmation that names the site. The removal from Sites
        /// is left to whatever later updates the data service.
        /// </summary>
        private async void DeleteSite()
        {
            if (SelectedSite != null)
            {
                if (await MessageBoxControl.MB.Show(string.Format(App.StringResourcesService["qDeleteSite"], SelectedSite.Name), App.StringResourcesService["confirmation"],
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    App.RequestService.DeleteSite(SelectedSite);
            }
        }

        /// <summary>
        /// Both relay entries share one test: the selection must be a zone whose Detector is 23.
        /// Relay checks the same condition again before sending.
        /// </summary>
        public bool OffVisible => selectedItem is ZoneModel && (selectedItem as ZoneModel).Detector == 23;
        public bool OnVisible => OffVisible;

        /// <summary>
        /// Sends value 1 for RelayOn and 0 for RelayOff, together with the zone, section and device
        /// ids. A selection that is not a zone with Detector 23 shows an error box owned by this
        /// control's window, if it is one.
        /// </summary>
        private async void Relay(int value)
        {
            uint deviceId = 0;
            uint sectionId = 0;
            uint zoneId = 0;
            SectionModel? section = null;
            DeviceModel? device = null;

            if (!(SelectedItem is ZoneModel _zone && _zone.Detector == 23))
            {
                await MessageBoxControl.MB.Show(App.StringResourcesService["canControlOnlyManualRelay"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error,
                    UserControl as Window);
                return;
            }

            var zone = SelectedItem as ZoneModel;
            // The section and the device are taken from the Parent links of the zone and of the
            // section. If either link has an unexpected type, the method returns before sending.
            if (zone.Parent is SectionModel _section)
            {
                section = _section;
            }

            if (section.Parent is DeviceModel _device)
            {
                device = _device;
            }

            if (!(section != null && zone != null) || device == null)

                return;

            zoneId = zone.Id;
            sectionId = section.Id;
            deviceId = device.Id;

            App.RequestService.Relay(deviceId, sectionId, zoneId, value, 0);
        }

        private void RelayOn()
        {
            Relay(1);
        }

        private void RelayOff()
        {
            Relay(0);
        }

        /// <summary>
        /// Each command sent records its request id in armCommandsIds so that the COMMAND_SET reply
        /// can be matched. A zone selection sends nothing.
        /// </summary>
        private void Arm()
        {
            if (SelectedItem is SiteModel)
            {
                SiteModel site = SelectedItem as SiteModel;
                foreach (var device in site.Devices)
                {
                    // When Parted is 0, one SGRD_ARM is sent for the whole device. Any other value
                    // arms section by section, using the section numbers listed in
                    // App.DataService.DeviceSites.
                    if (device.Parted == 0)
                        armCommandsIds.Add(App.RequestService.DeviceCommand(device.Id, new SGRD_ARM()));
                    else
                    {
                        var sectionsIds = new List<int>();

                        foreach (var devSite in App.DataService.DeviceSites)
                        {
                            // From a site, only DeviceSites rows for this device and this site
                            // with a Section other than -1 are used. For example, rows (device 5,
                            // section 1, site 10), (5, 2, 11) and (5, -1, 10) arm only section 1
                            // when site 10 is selected.
                            if (devSite.DeviceId != device.Id || devSite.Section == -1 || (long)devSite.Site != site.Id) continue;
                            sectionsIds.Add(devSite.Section);
                        }

                        foreach (var sectionId in sectionsIds)
                        {
                            armCommandsIds.Add(App.RequestService.DeviceCommand(device.Id, new SGRD_ARM(sectionId)));
                        }
                    }
                }
            }
            else if (SelectedItem is DeviceModel)
            {
                DeviceModel device = SelectedItem as DeviceModel;

                if (device.Parted == 0)
                    armCommandsIds.Add(App.RequestService.DeviceCommand(device.Id, new SGRD_ARM()));
                else
                {
                    var sectionsIds = new List<int>();

                    foreach (var devSite in App.DataService.DeviceSites)
                    {
                        // From a device, there is no site filter: with the rows above, selecting
                        // device 5 arms sections 1 and 2. Duplicate rows send duplicate commands.
                        if (devSite.DeviceId != device.Id || devSite.Section == -1) continue;
                        sectionsIds.Add(devSite.Section);
                    }

                    foreach (var sectionId in sectionsIds)
                    {
                        armCommandsIds.Add(App.RequestService.DeviceCommand(device.Id, new SGRD_ARM(sectionId)));
                    }
                }
            }
            else if (SelectedItem is SectionModel)
            {
                // A section is armed directly through its parent device, without consulting
                // DeviceSites or the Parted value.
                DeviceModel device = (SelectedItem as SectionModel).Parent;

                armCommandsIds.Add(App.RequestService.DeviceCommand(device.Id,
                    new SGRD_ARM((SelectedItem as SectionModel).Id)));
            }
        }

        /// <summary>
        /// Mirrors Arm in every branch, sending SGRD_DISARM instead and recording the ids in
        /// disarmCommandsIds.
        /// </summary>
        private void Disarm()
        {
            if (SelectedItem is SiteModel)
            {
                SiteModel site = SelectedItem as SiteModel;
                foreach (var device in site.Devices)
                {
                    if (device.Parted == 0)
                        disarmCommandsIds.Add(App.RequestService.DeviceCommand(device.Id, new SGRD_DISARM()));
                    else
                    {
                        var sectionsIds = new List<int>();

                        foreach (var devSite in App.DataService.DeviceSites)
                        {
                            if (devSite.DeviceId != device.Id || devSite.Section == -1 || (long)devSite.Site != site.Id) continue;
                            sectionsIds.Add(devSite.Section);
                        }

                        foreach (var sectionId in sectionsIds)
                        {
                            disarmCommandsIds.Add( App.RequestService.DeviceCommand(device.Id, new SGRD_DISARM(sectionId)));
                        }
                    }
                }
            }
            else if (SelectedItem is DeviceModel)
            {
                DeviceModel device = SelectedItem as DeviceModel;

                if (device.Parted == 0)
                    disarmCommandsIds.Add(App.RequestService.DeviceCommand(device.Id, new SGRD_DISARM()));
                else
                {
                    var sectionsIds = new List<int>();

                    foreach (var devSite in App.DataService.DeviceSites)
                    {
                        if (devSite.DeviceId != device.Id || devSite.Section == -1) continue;
                        sectionsIds.Add(devSite.Section);
                    }

                    foreach (var sectionId in sectionsIds)
                    {
                        disarmCommandsIds.Add(App.RequestService.DeviceCommand(device.Id, new SGRD_DISARM(sectionId)));
                    }
                }
            }
            else if (SelectedItem is SectionModel)
            {
                DeviceModel device = (SelectedItem as SectionModel).Parent;
                disarmCommandsIds.Add(App.RequestService.DeviceCommand(device.Id,
                    new SGRD_DISARM((SelectedItem as SectionModel).Id)));
            }
        }

        /// <summary>
        /// Jumps to the first device of SelectedSite in the devices tree dock, creating the dock in
        /// the left-top place when none is found. It then closes this control's window, if it is
        /// one.
        /// </summary>
        public void JumpToDevice()
        {
            if (SelectedSite != null)
            {
                // Only the first device is used. A site with no devices, or with a null Devices
                // list, makes the jump do nothing.
                var device = SelectedSite.Devices?.FirstOrDefault();
                if (device != null)
                {
                    var result = (App.MainWindow.DataContext as MainWindowViewModel).FindDock<DevicesTreeViewGrid, DevicesTreeViewModel>();
                    if (result != null)
                    {
                        (DevicesTreeViewGrid deviceTree, DevicesTreeViewModel deviceVm) = result;
                        if (deviceVm != null)
                        {
                            // The device is matched by Id in the dock's own Devices list. If no
                            // match is found, the dock's selection becomes null.
                            var foundedDevice = deviceVm.Devices.FirstOrDefault(d => d.Id == device.Id);
                            deviceVm.SelectedItem = foundedDevice;
                        }
                    }
                    else
                    {
                        var created = (App.MainWindow.DataContext as MainWindowViewModel).CreateDockControl<DevicesTreeViewGrid, DevicesTreeViewModel>(UIService.UIDockPlace.LeftTop, App.StringResourcesService["device"], null,true);
                        var foundedDevice = created.Item2.Devices.FirstOrDefault(d => d.Id == device.Id);
                        created.Item2.SelectedItem = foundedDevice;
                    }

                    if (UserControl is Window selfWindow)
                    {
                        selfWindow.Close();
                    }
                }
            }
        }
        
        /// <summary>
        /// Looks up the site's contract in the cache, casting ContractId to uint, and selects it in
        /// the contracts dock, which is created if missing. CanJumpToContract keeps the ContractId
        /// -1 case from being offered, and a cache miss does nothing.
        /// </summary>
        public void JumpToContract()
        {
            if (SelectedSite != null)
            {
                ContractModel contract = App.CacheService.CacheController.GetContract((uint)SelectedSite.ContractId);
                if (contract != null)
                {
                    var result = (App.MainWindow.DataContext as MainWindowViewModel).FindDock<ContractsControl, ContractsControlViewModel>();
                    if(result != null)
                    {
                        (ContractsControl contractControl, ContractsControlViewModel contractVm) = result;
                        if (contractVm != null)
                        {
                            contractVm.SelectFinded(contract);
                        }
                    }
                    else
                    {
                        var created = (App.MainWindow.DataContext as MainWindowViewModel).CreateDockControl<ContractsControl, ContractsControlViewModel>(UIService.UIDockPlace.LeftTop, App.StringResourcesService["contracts"], null,true);
                        created.Item2.SelectFinded(contract);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the window modally for a selected device, passing only its Id. Any other selection
        /// does nothing.
        /// </summary>
        public void Surgard()
        {
            if (SelectedItem != null && SelectedItem is DeviceModel device)
            {
                SurgardWindow sw = new SurgardWindow() {DataContext = new SurgardViewModel(device.Id)};
                (sw.DataContext as SurgardViewModel).UserControl = sw;
                sw.ShowDialog(App.MainWindow);
            }
        }

        /// <summary>
        /// An online device is sent DEVICE_DOCTOR. An offline device, or a selection that is not a
        /// device, only gets a message box.
        /// </summary>
        public void Ping()
        {
            if (SelectedItem != null && SelectedItem is DeviceModel)
            {
                if ((SelectedItem as DeviceModel).IsOnline)
                    App.RequestService.DeviceCommand((SelectedItem as DeviceModel).Id, new DEVICE_DOCTOR());
                else
                    MessageBoxControl.MB.ShowAsync(App.StringResourcesService["deviceOffline"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else MessageBoxControl.MB.ShowAsync(App.StringResourcesService["selectDevice"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Same checks as Ping, but it sends SYSTEM_RESTART and uses Show instead of ShowAsync for
        /// the messages.
        /// </summary>
        public void Restart()
        {
            if (SelectedItem != null && SelectedItem is DeviceModel device)
            {
                if (device.IsOnline)
                    App.RequestService.DeviceCommand(device.Id, new SYSTEM_RESTART());
                else
                    MessageBoxControl.MB.Show(App.StringResourcesService["deviceOffline"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else MessageBoxControl.MB.Show(App.StringResourcesService["selectDevice"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Locates the site, device and section that hold SelectedZone by comparing references, not
        /// ids, so the zone must be the same instance as the one inside Sites.
        /// </summary>
        private void Switch()
        {
            if (SelectedZone != null && SelectedZone.SwitchData != null)
            {
                var site = Sites.FirstOrDefault(s => s.Devices.Any(d => d.Sections.Any(a => a.Zones.Any(z => z == SelectedZone))));
                var dev = site.Devices.FirstOrDefault(d => d.Sections.FirstOrDefault(s => s.Zones.Any(z => z == SelectedZone)) != null);
                var sec = dev.Sections.FirstOrDefault(s => s.Zones.Any(z => z == SelectedZone));
                
                // A single row with a single item sends that item's SwitchValue at once as
                // DEVICE_SCRIPT. Any other layout lets the user choose in a modal SwitchWindow.
                if (SelectedZone.SwitchData.Rows.Count == 1 && SelectedZone.SwitchData.Rows[0].Items.Count == 1)
                {
                    App.RequestService.DeviceCommand(dev.Id,
                        new DEVICE_SCRIPT(sec.Id, SelectedZone.Id, SelectedZone.SwitchData.Rows[0].Items[0].SwitchValue));
                }
                else
                {
                    SwitchWindow sw = new SwitchWindow() {DataContext = new SwitchViewModel(dev, sec, SelectedZone)};
                    (sw.DataContext as SwitchViewModel).UserControl = sw;
                    sw.ShowDialog(App.MainWindow);
                }
            }
        }

        private void Video()
        {
        }

        /// <summary>
        /// Assigned by SetUiEvents. The context-menu, collapse and search-reveal methods all use it
        /// and need SetUiEvents to have run first.
        /// </summary>
        TreeView tree;

        /// <summary>
        /// Needs a TreeView named "Tree" inside ui, and that tree must have a ContextMenu, because
        /// the Opening handler is attached to it directly.
        /// </summary>
        public void SetUiEvents()
        {
			tree = ui.FindControl<TreeView>("Tree");
			tree.ContextMenu.Opening += ContextMenu_ContextMenuOpening;

			tree.DoubleTapped += OnGridDoubleTapped;
        }

        /// <summary>
        /// Before deciding whether to show the menu, it selects the row under the pointer. The
        /// IsContextMenuVisible check then applies to that row, and the menu is cancelled when it
        /// would have no entries.
        /// </summary>
        void ContextMenu_ContextMenuOpening(object sender, CancelEventArgs e)
        {
             if (tree?.GetRealizedContainers() != null &&
                tree?.GetRealizedContainers()?.Count() > 0)
            {
                CheckChilderen(tree.GetRealizedContainers());
            }

            if (!IsContextMenuVisible)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Descends only into containers under the pointer. A parent row reports IsPointerOver
        /// while the pointer is over one of its children, so it is selected first, and each deeper
        /// match then replaces it until the deepest row under the pointer remains selected.
        /// </summary>
        private void CheckChilderen(IEnumerable<Control> list)
        {
            foreach (var item in list)
            {
                if (item.IsPointerOver)
                    tree.SelectedItem = item.DataContext;
                else continue;
                // The cast assumes every realized container is an ItemsControl, which holds for
                // TreeViewItem.
                if ((item as ItemsControl).GetRealizedContainers() != null &&
                    (item as ItemsControl).GetRealizedContainers().Count() > 0)
                    CheckChilderen((item as ItemsControl).GetRealizedContainers());
            }
        }

        /// <summary>
        /// F2 alone, with Alt and with Shift maps to create, edit and delete. Arm, disarm, ping,
        /// search and card use F3, F4, F5, F6 and F9 without modifiers.
        /// </summary>
        public List<HotkeyEntry> GetHotkeys()
        {
            List<HotkeyEntry> hotkeys = new List<HotkeyEntry>();
            hotkeys.Add(new HotkeyEntry(App.StringResourcesService["createSite"], AddSite, FButton.F2, FMod.None));
            hotkeys.Add(new HotkeyEntry(App.StringResourcesService["editSite"], EditSite, FButton.F2, FMod.Alt));
            hotkeys.Add(new HotkeyEntry(App.StringResourcesService["deleteSite"], DeleteSite, FButton.F2, FMod.Shift));
            
            hotkeys.Add(new HotkeyEntry(App.StringResourcesService["makeArm"], Arm, FButton.F3, FMod.None));
            hotkeys.Add(new HotkeyEntry(App.StringResourcesService["makeDisarm"], Disarm, FButton.F4, FMod.None));
            
            hotkeys.Add(new HotkeyEntry(App.StringResourcesService["ping"], Ping, FButton.F5, FMod.None));

            hotkeys.Add(new HotkeyEntry(App.StringResourcesService["search"], SiteSearchCommand, FButton.F6, FMod.None));
            hotkeys.Add(new HotkeyEntry(App.StringResourcesService["card"], ViewSiteCard, FButton.F9, FMod.None));
            
            return hotkeys;
        }
        
        /// <summary>
        /// Collapses only containers that are realized at the moment. Items whose containers do not
        /// exist yet are left as they are.
        /// </summary>
        public void CollapseAll()
        {
            ItemsControl itemsControl = tree as ItemsControl;
            var containers = itemsControl.GetRealizedContainers();
            if (containers.Count() > 0)
                DoCollapse(containers);
        }

        /// <summary>
        /// Children are collapsed before their parent, while their containers are still realized.
        /// </summary>
        public void DoCollapse(IEnumerable<Control> container)
        {
            foreach (var item in container)
            {
                TreeViewItem child = item as TreeViewItem;
                if (child != null)
                {
                    if (child.GetRealizedContainers().Count() > 0)
                        DoCollapse(child.GetRealizedContainers());
                    (item as TreeViewItem).IsExpanded = false;
                }
            }
        }

        /// <summary>
        /// These fields carry the ancestor chain of the item being revealed and the containers
        /// found so far between SelectFinded and the container-prepared handlers.
        /// </summary>
        SiteModel siteToExp;
        DeviceModel devToExp;
        SectionModel secToExp;
        TreeViewItem siteCont;
        TreeViewItem devCont;

        /// <summary>
        /// Selects the item, then finds its site, device and section by list membership. It expands
        /// them in order, either at once or from ContainerPrepared when the containers do not exist
        /// yet, and ends with BlinkCounter = 20. A site is not expanded; it only blinks.
        /// </summary>
        public void SelectFinded(ISearchable finded)
        {
            SelectedItem = finded;
            tempSel = finded;
            // The ancestors are looked up with Contains, so the item must be an instance held in
            // one of the sites' lists.
            if (tempSel is ZoneModel zone)
            {
                siteToExp = Sites.FirstOrDefault(s => s.Devices != null
                                                      && s.Devices.Any(d => d.Sections != null
                                                                            && d.Sections.Any(a => a.Zones != null
                                                                                                   && a.Zones.Contains(zone))));
                devToExp = siteToExp.Devices.FirstOrDefault(d => d.Sections != null
                                                                 && d.Sections.Any(s => s.Zones != null
                                                                                        && s.Zones.Contains(zone)));
                secToExp = devToExp.Sections.FirstOrDefault(s => s.Zones != null
                                                                 && s.Zones.Contains(zone));
            }
            else if (tempSel is SectionModel sec)
            {
                siteToExp = Sites.FirstOrDefault(s => s.Devices != null
                                                      && s.Devices.Any(d => d.Sections != null
                                                                            && d.Sections.Contains(sec)));
                devToExp = siteToExp.Devices.FirstOrDefault(d => d.Sections != null
                                                                 && d.Sections.Contains(sec));
            }
            else if (tempSel is DeviceModel dev)
            {
                siteToExp = Sites.FirstOrDefault(s => s.Devices != null
                                                      && s.Devices.Contains(dev));
            }

            if (!(tempSel is SiteModel))
            {
                // An empty tree has no containers yet. Expansion then waits for the site's
                // container to be prepared and continues from Site_Materialized.
                if (tree.GetRealizedContainers().Count() == 0)
                {
                    tree.ContainerPrepared += Site_Materialized;
                }
                else
                {
                    // With containers present, the site's container is fetched directly and the
                    // expansion chain starts from it.
                    var parentContainer = tree.ContainerFromItem(siteToExp);

                    ExpandSite(parentContainer as TreeViewItem);
                }
            }
            else BlinkCounter = 20;
        }
        
        /// <summary>
        /// Fires for every prepared container. Only the container whose DataContext is the target
        /// site starts the expansion; all others are ignored.
        /// </summary>
        private void Site_Materialized(object sender, ContainerPreparedEventArgs e)
        {
            if (tempSel != null)
            {
                var container = e.Container;
                {
                    if (container.DataContext == siteToExp)
                    {
                        ExpandSite(container as TreeViewItem);
                    }
                }
            }
        }

        /// <summary>
        /// Works like Site_Materialized one level down, matching the target device.
        /// </summary>
        private void Device_Materialized(object sender, ContainerPreparedEventArgs e)
        {
            if (tempSel != null)
            {
                var container = e.Container;
                {
                    if (container.DataContext == devToExp)
                    {
                        ExpandDevice(container as TreeViewItem);
                    }
                }
            }
        }

        /// <summary>
        /// Works like Site_Materialized two levels down, matching the target section.
        /// </summary>
        private void Section_Materialized(object sender, ContainerPreparedEventArgs e)
        {
            if (tempSel != null)
            {
                var container = e.Container;
                {
                    if (container.DataContext == secToExp)
                    {
                        ExpandSection(container as TreeViewItem);
                    }
                }
            }
        }

        /// <summary>
        /// Expands the site. A deeper target continues to the device, either at once or when the
        /// site's child containers are prepared; a device target is already visible and starts the
        /// blink here.
        /// </summary>
        private void ExpandSite(TreeViewItem treeItem)
        {
            treeItem.IsExpanded = true;
            if (tempSel is ZoneModel || tempSel is SectionModel)
            {
                siteCont = treeItem;
                
                if (siteCont.GetRealizedContainers().Count() == 0)
                {
                    siteCont.ContainerPrepared += Device_Materialized;
                }
                else
                {
                    TreeViewItem child = treeItem.ContainerFromItem(devToExp) as TreeViewItem;
                    ExpandDevice(child);
                }
            }
            else BlinkCounter = 20;
        }

        /// <summary>
        /// Expands the device. Only a zone target goes on to its section; a section target is
        /// already visible and blinks here.
        /// </summary>
        private void ExpandDevice( TreeViewItem treeItem)
        {
            treeItem.IsExpanded = true;
            if (tempSel is ZoneModel)
            {
                devCont = treeItem;
                if (devCont.GetRealizedContainers().Count() == 0)
                {
                    devCont.ContainerPrepared += Section_Materialized;
                }
                else
                {
                    TreeViewItem child = treeItem.ContainerFromItem(secToExp) as TreeViewItem;
                    ExpandSection(child);
                }
            }
            else BlinkCounter = 20;
        }

        /// <summary>
        /// A double-tap anywhere on the tree opens the card for SelectedSite, even when a device,
        /// section or zone row was tapped.
        /// </summary>
        private void OnGridDoubleTapped(object sender, RoutedEventArgs e)
        {
            ViewSiteCard();
        }

        /// <summary>
        /// Last step of the reveal chain: the section is expanded so the zone row is visible, and
        /// then the 20-step blink starts.
        /// </summary>
        private void ExpandSection(TreeViewItem container)
        {
            container.IsExpanded = true;
            BlinkCounter = 20;
        }

        /// <summary>
        /// Removes the same three handlers that the constructor attached. Without this, the
        /// services would keep calling into this instance after its view is gone.
        /// </summary>
        public void Dispose()
        {
            App.ConfigurationService.SavedConfiguration -= ConfigurationService_SavedConfiguration;
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
            App.DataService.OnSitesStatusChanged -= DataService_OnSitesStatusChanged;
        }
    }
}
