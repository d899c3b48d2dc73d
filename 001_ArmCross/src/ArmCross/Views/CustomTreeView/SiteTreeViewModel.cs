/*
 * Backs a grid of sites that expand into devices, sections and zones, keeps one selection in step
 * across an untyped item, four typed per-level properties and four per-level tree-row properties,
 * and exposes role-gated commands for the selected node. Sites come from App.DataService.Sites and
 * are wrapped one-to-one in SitesTree, built in the constructor and kept in step by the
 * collection-changed handler. Commands send requests through App.RequestService and keep the
 * returned ids, and ResponseService_AfterResponseHandled matches incoming responses by query name
 * and id, queuing UI-bound changes through App.ShellService.AddAction. SetUiEvents must run after
 * UserControl is set, because CollapseAll, ScrollToSelected and the layout handlers use the grid
 * it looks up. A one-shot timer and BlinkCounter toggle the selection of one row to make it blink.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ArmCross.Interfaces;
using ArmCross.Models;
using ArmCross.Models.DeviceCommandsModels;
using ArmCross.Services.CacheService;
using static ArmCross.Services.DataService.DataService;
using ArmCross.Services.HotkeyService;
using ArmCross.Services.UIService;
using ArmCross.Utils;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.ViewModels;
using ArmCross.ViewModels.VideoMonitoring;
using ArmCross.Views;
using ArmCross.Views.Map;
using ArmCross.Views.SiteCard;
using ArmCross.Views.SiteScheme;
using ArmCross.Views.VideoMonitoring;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace ArmCross.Views.CustomTreeView
{
    public partial class SiteTreeViewModel : ViewModelBase, IHotkeyRoot, ISearchableCollectionHolder, ISelectFirst
    {
        /// <summary>
        /// Returns the data service's own collection instance, so adds and removes made there reach
        /// Sites_CollectionChanged through the subscription made in the constructor.
        /// </summary>
        public ObservableCollection<SiteModel> Sites => App.DataService.Sites;
        /// <summary>
        /// Holds one TreeViewItemModel wrapper per site, appended in the order sites are seen;
        /// BuildSiteTree fills it once and Sites_CollectionChanged mirrors later adds and removes.
        /// </summary>
        private ObservableCollection<TreeViewItemModel> sitesTree;
        public ObservableCollection<TreeViewItemModel> SitesTree { get => sitesTree; set => this.RaiseAndSetIfChanged(ref sitesTree, value); }
        /// <summary>
        /// Flipped by ChangeStatus to choose the second status line: true gives the delegated and
        /// alarm counts, false gives the trouble and unauthorized counts. FillStatus builds the
        /// true-style text but does not change this flag.
        /// </summary>
        public bool CommonStatus = true;

        #region properties
        /// <summary>
        /// Each command is created in the constructor around one private or public method of this
        /// class and only runs that method; the checks on the current selection live inside the
        /// methods.
        /// </summary>
        public IReactiveCommand AddSiteCommand { get; private set; }
        public IReactiveCommand EditSiteCommand { get; private set; }
        public IReactiveCommand DeleteSiteCommand { get; private set; }
        public IReactiveCommand SendManualAlarmCommand { get; private set; }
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
        public IReactiveCommand StickerCommand { get; private set; }
        private string sitesStatus;
        /// <summary>
        /// Multi-line summary built by FillStatus or ChangeStatus from counts over Sites; operators
        /// get only the first line.
        /// </summary>
        public string SitesStatus { get => sitesStatus; set => this.RaiseAndSetIfChanged(ref sitesStatus, value); }
        private string statusButtonTip;
        /// <summary>
        /// Tooltip for the button that calls ChangeStatus; it names the layout the next click
        /// switches to, set to btnLoss with the first layout and btnDelegated with the alternative
        /// one.
        /// </summary>
        public string StatusButtonTip { get => statusButtonTip; set => this.RaiseAndSetIfChanged(ref statusButtonTip, value); }

        /// <summary>
        /// Both flags are read from the current role flags on every access; nothing in this class
        /// raises change notifications for them.
        /// </summary>
        public bool IsChangeStatusVisible => !App.DataService.Roles.Roles.HasFlag(RolesEnum.Operator);
        public bool IsOperator => App.DataService.Roles.Roles.HasFlag(RolesEnum.Operator);

        /// <summary>
        /// For zones only the low eight bits of Detector are compared with 1, so Detector 257 (257
        /// &amp; 255 = 1) shows the item and Detector 2 does not. Sections match on the Fire or
        /// FireDoubleRun values of SectionDetector. Raised again on each SelectedItem change.
        /// </summary>
        public bool StopFireAlarmVisible => (SelectedItem is ZoneModel zone && (zone.Detector & 255) == 1)
                                            || (SelectedItem is SectionModel section && (section.Detector == (uint)SectionDetector.Fire || section.Detector == (uint)SectionDetector.FireDoubleRun));

        private bool _DelegationGetVisible;
        /// <summary>
        /// Turned on in the SelectedItem setter only when a site is selected and the user has the
        /// LawyerDom role; any non-site selection turns it off.
        /// </summary>
        public bool DelegationGetVisible { get => _DelegationGetVisible; set => this.RaiseAndSetIfChanged(ref _DelegationGetVisible, value); }

        private bool _DelegationSetVisible;
        /// <summary>
        /// Set once in the constructor from the LawyerDom role and not changed afterwards in this
        /// class.
        /// </summary>
        public bool DelegationSetVisible { get => _DelegationSetVisible; set => this.RaiseAndSetIfChanged(ref _DelegationSetVisible, value); }

        private bool isSchemesVisible;
        /// <summary>
        /// Both are set once in the constructor, true for the Engineer or NotDomainEngineer roles.
        /// </summary>
        public bool IsSchemesVisible { get => isSchemesVisible; set => this.RaiseAndSetIfChanged(ref isSchemesVisible, value); }

        private bool isSchedulesVisible;
        public bool IsSchedulesVisible { get => isSchedulesVisible; set => this.RaiseAndSetIfChanged(ref isSchedulesVisible, value); }

        private bool isArmableSelected;
        /// <summary>
        /// Set in the SelectedItem setter: false only when a zone is selected, true for sites,
        /// devices, sections and also for null.
        /// </summary>
        public bool IsArmableSelected { get => isArmableSelected; set => this.RaiseAndSetIfChanged(ref isArmableSelected, value); }

        private bool isOrderedById;
        public bool IsOrderedById { get => isOrderedById; set => this.RaiseAndSetIfChanged(ref isOrderedById, value); }

        private bool isOrderedByIdDesc;
        public bool IsOrderedByIdDesc { get => isOrderedByIdDesc; set => this.RaiseAndSetIfChanged(ref isOrderedByIdDesc, value); }

        private bool isOrderedByName;
        public bool IsOrderedByName { get => isOrderedByName; set => this.RaiseAndSetIfChanged(ref isOrderedByName, value); }

        private bool isOrderedByNameDesc;
        public bool IsOrderedByNameDesc { get => isOrderedByNameDesc; set => this.RaiseAndSetIfChanged(ref isOrderedByNameDesc, value); }

        private bool isSiteVisible;
        /// <summary>
        /// Backed by the field isSiteVisible; the SelectedItem setter sets it to true exactly when
        /// the new value is a SiteModel.
        /// </summary>
        public bool IsSiteSelected { get => isSiteVisible; set => this.RaiseAndSetIfChanged(ref isSiteVisible, value); }
        /// <summary>
        /// Computed on each read from IsLawyer and IsSiteSelected.
        /// </summary>
        public bool IsSiteSelectedContext => IsLawyer && IsSiteSelected;
        public bool IsSiteWithDevice
        {
            get
            {
                // True only for the HozOrgan or NotDomainEngineer roles with a selected site whose
                // Devices list exists and holds at least one device; a site with a null Devices
                // list gives false.
                if ((App.DataService.Roles.Roles.HasFlag(RolesEnum.HozOrgan) || App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer)) && SelectedItem != null && SelectedItem is SiteModel site && site.Devices != null)
                {
                    return (site.Devices.Count > 0);
                }
                return false;
            }
        }
        /// <summary>
        /// Because IsArmableSelected is true for every non-zone selection, including none, the menu
        /// shows for sites, devices and sections; for a zone it depends on the fire, relay and
        /// camera flags.
        /// </summary>
        public bool IsContextMenuVisible => IsArmableSelected || IsSiteSelected || StopFireAlarmVisible || OnVisible || OffVisible || CanBindCamera || CanRevokeCamera;
        /// <summary>
        /// Zone-only variant that ignores the armable, site and camera flags.
        /// </summary>
        public bool IsContextMenuVisibleForZone => StopFireAlarmVisible || OnVisible || OffVisible;
        public bool CanJumpToDevice => App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer) || App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer);
        /// <summary>
        /// Needs a lawyer role, a selected site and a ContractId other than -1; JumpToContract
        /// additionally skips ids below zero.
        /// </summary>
        public bool CanJumpToContract => (App.DataService.Roles.Roles.HasFlag(RolesEnum.LawyerDom) || App.DataService.Roles.Roles.HasFlag(RolesEnum.Lawyer))
                                      && SelectedItem is SiteModel && SelectedSite.ContractId != -1;
        /// <summary>
        /// Only zones with Detector 13 qualify, the same test Switch applies before opening its
        /// window; it is re-raised on selection and after device script responses.
        /// </summary>
        public bool IsSwitchVisible => SelectedItem is ZoneModel && (SelectedItem as ZoneModel).Detector == 13;
        /// <summary>
        /// The device-level items (ping, Surgard, reload, USSD) each need a DeviceModel selection
        /// plus a role; reload also needs the Engineer_CanReload configuration setting.
        /// </summary>
        public bool IsPingVisible => SelectedItem != null && SelectedItem is DeviceModel && (App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer) || App.DataService.Roles.Roles.HasFlag(RolesEnum.HozOrgan));
        public bool IsSurgardVisible => SelectedItem != null && SelectedItem is DeviceModel && (App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer));
        public bool IsReloadVisible => SelectedItem != null && SelectedItem is DeviceModel && (App.DataService.Roles.Roles.HasFlag(RolesEnum.HozOrgan) && App.ConfigurationService.Engineer_CanReload);
        public bool IsUSSDVisible => SelectedItem != null && SelectedItem is DeviceModel && (App.DataService.Roles.Roles.HasFlag(RolesEnum.HozOrgan));
        /// <summary>
        /// Set once in the constructor when the user has Lawyer or LawyerDom.
        /// </summary>
        public bool IsLawyer { get; set; }

        /// <summary>
        /// Reads the backing field directly; only zones with Detector 23 qualify, which is the same
        /// test Relay applies before sending anything.
        /// </summary>
        public bool OffVisible => (selectedItem is ZoneModel zone && zone.Detector == 23);
        /// <summary>
        /// Mirrors OffVisible so the on and off relay items always appear together.
        /// </summary>
        public bool OnVisible => OffVisible;

        /// <summary>
        /// Public field so other code can read it; the property below is the bound path.
        /// </summary>
        public TreeViewItemModel selectedTreeItem;
        public TreeViewItemModel SelectedTreeItem
        {
            get => selectedTreeItem;
            // value must not be null, since BindedObject is read before anything else;
            // SelectedItem and all its side effects run before this property's own change
            // notification.
            set
            {
                SelectedItem = value.BindedObject;
                this.RaiseAndSetIfChanged(ref selectedTreeItem, value);
            }
        }

        private object selectedItem;
        /// <summary>
        /// Central selection point: every typed and tree setter ends up here. It writes the typed
        /// backing fields directly, because the typed property setters themselves assign
        /// SelectedItem and would recurse.
        /// </summary>
        public object SelectedItem
        {
            get => selectedItem;
            set
            {
                // Site selection turns the site flag on and, for LawyerDom users, the
                // delegation-code item; any other value, including null, turns both off.
                if (value is SiteModel)
                {
                    IsSiteSelected = true;
                    if (App.DataService.Roles.Roles.HasFlag(RolesEnum.LawyerDom))
                    {
                        DelegationGetVisible = true;
                    }
                }
                else
                {
                    IsSiteSelected = false;
                    DelegationGetVisible = false;

                }
                if (value is ZoneModel)
                    IsArmableSelected = false;
                else IsArmableSelected = true;

                // A null value clears all four typed fields, so nothing below reads a stale
                // ancestor.
                if (value == null)
                {
                    selectedSite = null;
                    selectedDevice = null;
                    selectedSection = null;
                    selectedZone = null;
                }
                else
                {
                    // Each branch derives the ancestors by walking Parent links upward. For zone Z
                    // in section S of device D: selectedZone = Z, selectedSection = S,
                    // selectedDevice = D and selectedSite = D.Parent. Sections and zones need a
                    // complete Parent chain here.
                    if (value is SiteModel)
                    {
                        selectedSite = value as SiteModel;
                        selectedDevice = null;
                        selectedSection = null;
                        selectedZone = null;
                    }
                    if (value is DeviceModel)
                    {
                        selectedDevice = value as DeviceModel;
                        selectedSite = selectedDevice.Parent;
                        selectedSection = null;
                        selectedZone = null;
                    }
                    if (value is SectionModel)
                    {
                        selectedSection = value as SectionModel;
                        selectedDevice = selectedSection.Parent;
                        selectedSite = selectedDevice.Parent;
                        selectedZone = null;
                    }
                    if (value is ZoneModel)
                    {
                        selectedZone = value as ZoneModel;
                        selectedSection = selectedZone.Parent;
                        selectedDevice = selectedSection.Parent;
                        selectedSite = selectedDevice.Parent;
                    }
                }
                // The change notification for SelectedItem itself fires only when the reference
                // differs, but the raises that follow run every time, so bound visibility flags
                // refresh even when the same node is chosen again.
                this.RaiseAndSetIfChanged(ref selectedItem, value);
                this.RaisePropertyChanged(nameof(OffVisible));
                this.RaisePropertyChanged(nameof(OnVisible));
                this.RaisePropertyChanged(nameof(IsSiteWithDevice));
                this.RaisePropertyChanged(nameof(IsSwitchVisible));
                this.RaisePropertyChanged(nameof(StopFireAlarmVisible));
                this.RaisePropertyChanged(nameof(IsPingVisible));
                this.RaisePropertyChanged(nameof(IsReloadVisible));
                this.RaisePropertyChanged(nameof(IsUSSDVisible));
                this.RaisePropertyChanged(nameof(IsSurgardVisible));
                this.RaisePropertyChanged(nameof(CanJumpToContract));
                this.RaisePropertyChanged(nameof(CanBindCamera));
                this.RaisePropertyChanged(nameof(CanRevokeCamera));
                this.RaisePropertyChanged(nameof(CanWatchStream));
                // Runs last so the typed fields are checked against the collections and their
                // notifications fire after SelectedItem has been stored.
                UpdateSelection();
            }
        }
        private object currentSelection;

        /// <summary>
        /// Prunes the typed selection from the top down, clearing a lower level when its parent is
        /// null or no longer contains it. With site X and device D selected but D gone from
        /// X.Devices, the device, section and zone are cleared while X stays. The device check only
        /// runs when a section is selected too; with a device but no section, only the zone is
        /// cleared.
        /// </summary>
        private void UpdateSelection()
        {
            if (SelectedSite != null)
            {
                if (SelectedDevice != null)
                {
                    if (SelectedSection != null)
                    {
                        if (!SelectedSite.Devices.Any(d => d == SelectedDevice))
                        {
                            selectedDevice = null;
                            selectedSection = null;
                            selectedZone = null;
                        }
                        else if (!SelectedDevice.Sections.Any(s => s == SelectedSection))
                        {
                            selectedSection = null;
                            selectedZone = null;
                        }
                        else if (!SelectedSection.Zones.Any(z => z == SelectedZone))
                            selectedZone = null;
                    }
                    else
                        selectedZone = null;
                }
                else
                {
                    selectedSection = null;
                    selectedZone = null;
                }
            }
            else
            {
                selectedDevice = null;
                selectedSection = null;
                selectedZone = null;
            }
            // All four are raised unconditionally, because the code above and the SelectedItem
            // setter write the fields directly without notifying.
            this.RaisePropertyChanged(nameof(SelectedSite));
            this.RaisePropertyChanged(nameof(SelectedDevice));
            this.RaisePropertyChanged(nameof(SelectedSection));
            this.RaisePropertyChanged(nameof(SelectedZone));
        }

        /// <summary>
        /// Public per-level fields that ChangeSelection and the tree setters write directly, so
        /// clearing the other levels does not run their setters and recurse.
        /// </summary>
        public TreeViewItemModel selectedTreeSite;
        public TreeViewItemModel selectedTreeDevice;
        public TreeViewItemModel selectedTreeSection;
        public TreeViewItemModel selectedTreeZone;
        /// <summary>
        /// Each per-level setter clears the other three levels only when the click being handled,
        /// clickedItem, is on a row of its own level. This drops the highlight in the other nested
        /// grids, and programmatic sets made while clickedItem is null leave them alone.
        /// </summary>
        public TreeViewItemModel SelectedTreeSite
        {
            get => selectedTreeSite;
            set
            {
                // clickedItem is a public field assigned outside this class and reset to null by
                // ChangeSelection, so this block applies only between a click and that reset.
                if (clickedItem?.BindedObject is SiteModel)
                {
                    selectedTreeZone = null;
                    selectedTreeSection = null;
                    selectedTreeDevice = null;
                    this.RaisePropertyChanged(nameof(SelectedTreeZone));
                    this.RaisePropertyChanged(nameof(SelectedTreeSection));
                    this.RaisePropertyChanged(nameof(SelectedTreeDevice));
                }
                this.RaiseAndSetIfChanged(ref selectedTreeSite, value);
                // A null value or a non-site BindedObject gives a null SelectedSite, which routes
                // null into SelectedItem and clears the whole typed selection.
                SelectedSite = value?.BindedObject as SiteModel;
            }
        }
        public TreeViewItemModel SelectedTreeDevice
        {
            get => selectedTreeDevice;
            set
            {
                // Same pattern as SelectedTreeSite for the device level.
                if (clickedItem?.BindedObject is DeviceModel)
                {
                    selectedTreeSite = null;
                    selectedTreeZone = null;
                    selectedTreeSection = null;
                    this.RaisePropertyChanged(nameof(SelectedTreeSite));
                    this.RaisePropertyChanged(nameof(SelectedTreeZone));
                    this.RaisePropertyChanged(nameof(SelectedTreeSection));
                }
                this.RaiseAndSetIfChanged(ref selectedTreeDevice, value);
                SelectedDevice = value?.BindedObject as DeviceModel;
            }
        }
        public TreeViewItemModel SelectedTreeSection
        {
            get => selectedTreeSection;
            set
            {
                // Same pattern for the section level.
                if (clickedItem?.BindedObject is SectionModel)
                {
                    selectedTreeSite = null;
                    selectedTreeZone = null;
                    selectedTreeDevice = null;
                    this.RaisePropertyChanged(nameof(SelectedTreeSite));
                    this.RaisePropertyChanged(nameof(SelectedTreeZone));
                    this.RaisePropertyChanged(nameof(SelectedTreeDevice));
                }
                this.RaiseAndSetIfChanged(ref selectedTreeSection, value);
                SelectedSection = value?.BindedObject as SectionModel;
            }
        }
        public TreeViewItemModel SelectedTreeZone
        {
            get => selectedTreeZone;
            set
            {
                // Same pattern for the zone level.
                if (clickedItem?.BindedObject is ZoneModel)
                {
                    selectedTreeSite = null;
                    selectedTreeDevice = null;
                    selectedTreeSection = null;
                    this.RaisePropertyChanged(nameof(SelectedTreeSite));
                    this.RaisePropertyChanged(nameof(SelectedTreeDevice));
                    this.RaisePropertyChanged(nameof(SelectedTreeSection));
                }
                this.RaiseAndSetIfChanged(ref selectedTreeZone, value);
                SelectedZone = value?.BindedObject as ZoneModel;
            }
        }
        /// <summary>
        /// Typed selection fields, written directly by the SelectedItem setter and by
        /// UpdateSelection; only the properties below raise notifications for them.
        /// </summary>
        private SiteModel selectedSite;
        private DeviceModel selectedDevice;
        private SectionModel selectedSection;
        private ZoneModel selectedZone;
        public SiteModel SelectedSite
        {
            get => selectedSite;
            set
            {
                // Routing the site through SelectedItem clears the device, section and zone
                // fields, because a site selection has no lower levels.
                this.RaiseAndSetIfChanged(ref selectedSite, value);
                SelectedItem = value;
                UpdateSelection();
            }
        }
        public DeviceModel SelectedDevice
        {
            get => selectedDevice;
            set
            {
                // Finds the first site whose Devices contains this device. SelectedItem then
                // assigns selectedSite again from the device's Parent, so that link decides the
                // final value.
                if (value != null)
                    selectedSite = Sites.FirstOrDefault(s => s.Devices.Any(d => d == value));
                this.RaiseAndSetIfChanged(ref selectedDevice, value);
                SelectedItem = value;
                UpdateSelection();
            }
        }
        public SectionModel SelectedSection
        {
            get => selectedSection;
            set
            {
                if (value != null)
                {
                    // Finds the owning site and device by searching children rather than Parent
                    // links; if no site matches, selectedDevice keeps its previous value until
                    // SelectedItem recomputes it from the section's Parent.
                    selectedSite = Sites.FirstOrDefault(s => s.Devices.Any(d => d.Childrens.Any(se => se == value)));
                    if (SelectedSite != null)
                        selectedDevice = selectedSite.Childrens.FirstOrDefault(d => d.Childrens.Any(se => se == value));
                }
                this.RaiseAndSetIfChanged(ref selectedSection, value);
                SelectedItem = value;
                UpdateSelection();
            }
        }
        public ZoneModel SelectedZone
        {
            get => selectedZone;
            set
            {
                if (value != null)
                {
                    // Walks site, device and section to locate the zone's ancestors by reference;
                    // the SelectedItem call below then recomputes them from the Parent chain.
                    selectedSite = Sites.FirstOrDefault(s => s.Devices.Any(d => d.Childrens.Any(se => se.Childrens.Any(z => z == value))));
                    if (SelectedSite != null)
                        selectedDevice = selectedSite.Childrens.FirstOrDefault(d => d.Childrens.Any(se => se.Childrens.Any(z => z == value)));
                    if (SelectedDevice != null)
                        selectedSection
                        = selectedSection = SelectedDevice.Childrens.FirstOrDefault
                        (s => s.Childrens.Any(z => z == value));
                    // Builds the switch tooltip. A single row with a single item uses that item's
                    // ContentStr, for example one row holding one item gives its text; two rows,
                    // or one row with two items, fall back to the localized control string. A zone
                    // without SwitchData keeps the previous tooltip.
                    if (value.SwitchData != null)
                    {
                        if (value.SwitchData.Rows.Count == 1 && value.SwitchData.Rows[0].Items.Count == 1)
                            SwitchTooltip = value.SwitchData.Rows[0].Items[0].ContentStr;
                        else
                            SwitchTooltip = App.StringResourcesService["control"];
                    }
                }
                this.RaiseAndSetIfChanged(ref selectedZone, value);
                SelectedItem = value;
                UpdateSelection();
            }
        }

        private string switchTooltip;
        public string SwitchTooltip { get => switchTooltip; set => this.RaiseAndSetIfChanged(ref switchTooltip, value); }

        /// <summary>
        /// Remaining blink steps; zero means no blink is running.
        /// </summary>
        private int blinkCounter;

        /// <summary>
        /// Each positive set toggles the selection of tempTreeItemSel at its own level, odd
        /// selecting and even clearing, and restarts the 150 ms one-shot timer whose handler
        /// decrements the counter. Starting at 20 runs 20 steps of about 150 ms, roughly 3 s, and
        /// step 1 is odd, so the row ends up selected. Setting 0 does not restart the timer and
        /// ends the blink. tempTreeItemSel must be non-null while the counter is positive.
        /// </summary>
        public int BlinkCounter
        {
            get => blinkCounter;
            set
            {
                if (value > 0)
                {
                    // The level is chosen from the type of BindedObject so that only the matching
                    // per-level grid changes its selection.
                    if (value % 2 != 0)
                    {
                        if (tempTreeItemSel.BindedObject is SiteModel)
                            SelectedTreeSite = tempTreeItemSel;
                        else if (tempTreeItemSel.BindedObject is DeviceModel)
                            SelectedTreeDevice = tempTreeItemSel;
                        else if (tempTreeItemSel.BindedObject is SectionModel)
                            SelectedTreeSection = tempTreeItemSel;
                        else if (tempTreeItemSel.BindedObject is ZoneModel)
                            SelectedTreeZone = tempTreeItemSel;
                    }
                    else
                    {
                        if (tempTreeItemSel.BindedObject is SiteModel)
                            SelectedTreeSite = null;
                        else if (tempTreeItemSel.BindedObject is DeviceModel)
                            SelectedTreeDevice = null;
                        else if (tempTreeItemSel.BindedObject is SectionModel)
                            SelectedTreeSection = null;
                        else if (tempTreeItemSel.BindedObject is ZoneModel)
                            SelectedTreeZone = null;
                    }
                    // AutoReset is false, so the timer fires once per Start; this restart is what
                    // chains the steps.
                    timer.Start();
                }
                this.RaiseAndSetIfChanged(ref blinkCounter, value);
            }
        }
        object tempSel;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why Timer_Elapsed
        /// queues its work instead of setting BlinkCounter directly.
        /// </summary>
        public Timer timer;
        /// <summary>
        /// Row being blinked; Tree_LayoutUpdated also scrolls it into view before starting the
        /// blink.
        /// </summary>
        TreeViewItemModel tempTreeItemSel;

        /// <summary>
        /// Zone selection plus the DomainAdmin or Engineer role, and a CameraId that is null, empty
        /// or whitespace. CanRevokeCamera uses the same tests with the CameraId check reversed, so
        /// for a permitted zone exactly one of the two is true.
        /// </summary>
        public bool CanBindCamera => SelectedItem != null && SelectedItem is ZoneModel
                                     && (App.DataService.Roles.Roles.HasFlag(RolesEnum.DomainAdmin)
                                         || App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer))
                                     && string.IsNullOrWhiteSpace((SelectedItem as ZoneModel).CameraId);

        public bool CanRevokeCamera => SelectedItem != null && SelectedItem is ZoneModel
                                       && (App.DataService.Roles.Roles.HasFlag(RolesEnum.DomainAdmin)
                                           || App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer))
                                       && !string.IsNullOrWhiteSpace((SelectedItem as ZoneModel).CameraId);

        /// <summary>
        /// Also true when the selected device's sites carry an RTSP link with Link0 set, even when
        /// the selection is a device; OpenStream itself acts only on zones.
        /// </summary>
        public bool CanWatchStream => CanRevokeCamera || CheckRTSP(SelectedDevice) != null;
        /// <summary>
        /// Id of the latest camera-unbind request; IV_DEL_RELATION responses with any other id are
        /// ignored, so only the most recent request gets a message.
        /// </summary>
        private uint revokeCameraCommandId;

        private int armCommandRes;

        /// <summary>
        /// Filled from the command service callback for a pending arm request. Results 1 and 6
        /// queue a fresh SitesStatus notification; the status text itself is not rebuilt here.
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
                        this.RaisePropertyChanged(nameof(SitesStatus));
                    });
                }
            }
        }
        private int disarmCommandRes;
        /// <summary>
        /// Same handling as ArmCommandRes for disarm requests.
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
                        this.RaisePropertyChanged(nameof(SitesStatus));
                    });
                }
            }
        }

        /// <summary>
        /// Ids of the latest site-scheme and panic requests; a newer request replaces the stored
        /// id, so earlier responses stop matching.
        /// </summary>
        private uint sitePlanReqId;
        private uint panicRequstId;

        /// <summary>
        /// Main grid found by SetUiEvents; CollapseAll, ScrollToSelected and the layout handlers
        /// dereference it.
        /// </summary>
        private DataGrid tree;
        /// <summary>
        /// Row wrapper under the pointer, assigned outside this class before the grid changes
        /// selection; ChangeSelection reads it, so it must be set when that runs.
        /// </summary>
        public TreeViewItemModel clickedItem;
        #endregion

        /// <summary>
        /// Creates the commands, sets the role-based flags once, subscribes to app-wide events,
        /// then builds the tree and the first status text. SitesTree is created before
        /// BuildSiteTree because that method only appends to it.
        /// </summary>
        public SiteTreeViewModel()
        {
            AddSiteCommand = ReactiveCommand.Create(AddSite);
            EditSiteCommand = ReactiveCommand.Create(EditSite);
            DeleteSiteCommand = ReactiveCommand.Create(DeleteSite);
            SendManualAlarmCommand = ReactiveCommand.Create(SendManualAlarm);
            ViewSiteCommand = ReactiveCommand.Create(ViewSite);
            SiteCardCommand = ReactiveCommand.Create(ViewSiteCard);
            SiteMapCommand = ReactiveCommand.Create(ViewSiteMap);
            ImagesCommand = ReactiveCommand.Create(ViewImages);
            ArmCommand = ReactiveCommand.Create(Arm);
            DisarmCommand = ReactiveCommand.Create(Disarm);
            // Create<Task> makes the returned Task the command's result, so the command finishes
            // when Schedules first yields rather than when the dialog closes.
            SchedulesCommand = ReactiveCommand.Create<Task>(Schedules);
            DelegationGetCommand = ReactiveCommand.Create(DelegationGet);
            DelegationSetCommand = ReactiveCommand.Create(DelegationSet);
            DelegationManagerCommand = ReactiveCommand.Create(DelegationManager);

            RelayOnCommand = ReactiveCommand.Create(RelayOn);
            RelayOffCommand = ReactiveCommand.Create(RelayOff);
            StopFireAlarmCommand = ReactiveCommand.Create(StopFireAlarm);
            BindCameraCommand = ReactiveCommand.Create(BindCamera);
            RevokeCameraCommand = ReactiveCommand.Create(RevokeCamera);
            OpenStreamCommand = ReactiveCommand.Create(OpenStream);
            StickerCommand = ReactiveCommand.Create(ChangeSticker);
            IsLawyer = App.DataService.Roles.Roles.HasFlag(RolesEnum.Lawyer) || App.DataService.Roles.Roles.HasFlag(RolesEnum.LawyerDom);
            DelegationSetVisible = App.DataService.Roles.Roles.HasFlag(RolesEnum.LawyerDom);
            IsSchemesVisible = IsSchedulesVisible = App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer) || App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer);

            //подписка на событие при приёме и обработке ответа
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            // подписка на событие изменения общего состояния
            App.DataService.OnSitesStatusChanged += DataService_OnSitesStatusChanged;
            Sites.CollectionChanged += Sites_CollectionChanged;
            // One-shot 150 ms timer; each BlinkCounter step starts it again, and the short
            // interval sets the blink rate.
            timer = new Timer(150)
            {
                AutoReset = false
            };
            timer.Elapsed += Timer_Elapsed;
            SitesTree = new ObservableCollection<TreeViewItemModel>();
            BuildSiteTree();
            FillStatus();
        }
        /// <summary>
        /// Mirrors only Remove and Add on SitesTree; other actions leave the wrappers as they are
        /// but still notify and refresh the status counts. Added sites are appended at the end
        /// whatever their index in Sites.
        /// </summary>
        private void Sites_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
            {
                foreach (SiteModel deletedSite in e.OldItems)
                {
                   // Wrappers are matched to removed sites by reference through BindedObject.
                   var item = SitesTree.FirstOrDefault(s => s.BindedObject == deletedSite);
                    // Detached before removal so a removed wrapper no longer calls back into the
                    // grid through TreeItem_OnTreeItemsChanged.
                    item.OnTreeItemsChanged -= TreeItem_OnTreeItemsChanged;
                    SitesTree.Remove(item);
                   
                }
            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                foreach (SiteModel deletedSite in e.NewItems)
                {
                    // The loop variable holds added sites; each gets a new wrapper wired the same
                    // way as in BuildSiteTree.
                    TreeViewItemModel item = new TreeViewItemModel(deletedSite);
                    item.OnTreeItemsChanged += TreeItem_OnTreeItemsChanged;
                    SitesTree.Add(item);
                }
            }
            // Raised explicitly because the collection instance is unchanged and only its contents
            // moved.
            this.RaisePropertyChanged(nameof(SitesTree));
            FillStatus();
        }
        /// <summary>
        /// First throws on an empty Sites list, so this needs at least one site; the item goes
        /// through SelectedItem, so all typed fields and flags update.
        /// </summary>
        public void SelectFirstItem()
        {
            SelectedItem = Sites.First();
        }
        /// <summary>
        /// Runs once from the constructor on an empty SitesTree and subscribes each wrapper so tree
        /// changes reach the view.
        /// </summary>
        private void BuildSiteTree()
        {
            foreach (SiteModel site in Sites)
            {
                TreeViewItemModel item = new TreeViewItemModel(site);
                item.OnTreeItemsChanged += TreeItem_OnTreeItemsChanged;
                SitesTree.Add(item);
            }
        }

        /// <summary>
        /// Forwards to the view, so UserControl must already be a SiteTreeViewGrid when any wrapper
        /// raises this event.
        /// </summary>
        private void TreeItem_OnTreeItemsChanged(TreeItemsChangedEventArgs args)
        {
            (UserControl as SiteTreeViewGrid).AdjustAfterChange(args);
        }

        /// <summary>
        /// Queues the decrement through App.ShellService.AddAction, so BlinkCounter's setter and
        /// the selection changes it makes run there rather than on the timer's thread.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            App.ShellService.AddAction(() => BlinkCounter--);
        }

        /// <summary>
        /// Toggles between two layouts of the status text. A site is counted once however many
        /// class 4 affects it has. With 10 sites, 3 having a class 4 affect and 2 of those
        /// DelegatedHere, the first line is formatted with 10 and 3, and the second with the
        /// delegated count and 2.
        /// </summary>
        public void ChangeStatus()
        {
            CommonStatus = !CommonStatus;
            if (CommonStatus == true)
            {
                int delSitesWrkAlarms = Sites.Where(site => site.Affects.Where(affect => affect.Class == 4).Count() > 0 && site.DelegatedHere).Count();

                int wrkAlarms = Sites.Where(site => site.Affects.Where(affect => affect.Class == 4).Count() > 0).Count();
                int delegated;

                // A non-zero DomainId counts sites marked DelegatedHere; DomainId 0 counts sites
                // whose Delegated value is non-zero.
                if (App.DataService.Roles.DomainId != 0)
                    delegated = Sites.Where(s => s.DelegatedHere).Count();
                else
                    delegated = Sites.Where(s => s.Delegated != 0).Count();

                string str = string.Format(App.StringResourcesService["siteStatesFirstLine"], Sites.Count, wrkAlarms);
                // Operators see only the first line in both layouts.
                if (!App.DataService.Roles.Roles.HasFlag(RolesEnum.Operator))
                    str += "\n" + string.Format(App.StringResourcesService["siteStatesSecondLine"], delegated, delSitesWrkAlarms);

                SitesStatus = str;
                StatusButtonTip = App.StringResourcesService["btnLoss"];
            }
            else
            {
                // In this branch the alarm count covers all sites, so it matches the first
                // layout's total; troubles are active affects of class 0 or 1 and unauthorized
                // ones are active class 2 affects, each site counted once.
                int delSitesWrkAlarms = Sites.Where(site => site.Affects.Where(affect => affect.Class == 4).Count() > 0).Count();
                int delSitesTroubles = Sites.Where(t => t.Affects.Any(t2 => (t2.Class == 0 || t2.Class == 1) && t2.Active == 1)).Count();
                int delSitesUnauth = Sites.Where(t => t.Affects.Any(t2 => t2.Class == 2 && t2.Active == 1)).Count();

                string str = string.Format(App.StringResourcesService["siteStatesFirstLine"], Sites.Count, delSitesWrkAlarms);
                if (!App.DataService.Roles.Roles.HasFlag(RolesEnum.Operator))
                    str += "\n" + string.Format(App.StringResourcesService["siteStatesSecondAlternative"], delSitesTroubles, delSitesUnauth);

                SitesStatus = str;

                StatusButtonTip = App.StringResourcesService["btnDelegated"];
            }

            // RaiseAndSetIfChanged above notifies only on a changed string; this queued raise
            // makes the binding reread SitesStatus even when the text is unchanged.
            App.ShellService.AddAction(() => this.RaisePropertyChanged(nameof(SitesStatus)));
        }
        /// <summary>
        /// Builds the same text as the true branch of ChangeStatus and resets the tip to btnLoss.
        /// It leaves CommonStatus as it is, so the next ChangeStatus still picks its layout from
        /// that flag.
        /// </summary>
        public void FillStatus()
        {
            int wrkAlarms = Sites.Where(site => site.Affects.Where(affect => affect.Class == 4).Count() > 0).Count();
            int delegated, delSitesWrkAlarms = Sites.Where(site => site.Affects.Where(affect => affect.Class == 4).Count() > 0 && site.DelegatedHere).Count();

            if (App.DataService.Roles.DomainId != 0)
                delegated = Sites.Where(s => s.DelegatedHere).Count();
            else
                delegated = Sites.Where(s => s.Delegated != 0).Count();

            string str = string.Format(App.StringResourcesService["siteStatesFirstLine"], Sites.Count, wrkAlarms);
            if (!App.DataService.Roles.Roles.HasFlag(RolesEnum.Operator))
                str += "\n" + string.Format(App.StringResourcesService["siteStatesSecondLine"], delegated, delSitesWrkAlarms);

            SitesStatus = str;
            StatusButtonTip = App.StringResourcesService["btnLoss"];
        }

        /// <summary>
        /// Opens the search dialog owned by the main window; the view and view model reference each
        /// other before it is shown, and the dialog task is not awaited.
        /// </summary>
        public void SiteSearchCommand()
        {
            SiteSearchWindow siteSearchWindow = new SiteSearchWindow();
            SiteSearchViewModel siteSearchWindowViewModel = new SiteSearchViewModel();
            siteSearchWindow.DataContext = siteSearchWindowViewModel;
            siteSearchWindowViewModel.UserControl = siteSearchWindow;
            siteSearchWindow.ShowDialog(App.MainWindow);
        }
        private void DataService_OnSitesStatusChanged()
        {
            // Queues the recount instead of running FillStatus inline, in line with the other
            // handlers here.
            App.ShellService.AddAction(FillStatus);
        }
        /// <summary>
        /// Dispatches on the response's query name. Each case filters by its stored request id
        /// where one exists, and work touching UI-bound state is queued through
        /// App.ShellService.AddAction.
        /// </summary>
        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            switch (response.Query)
            {
                case "SITE_PLAN_GET":
                    // Needs the id of the latest scheme request and a positive result. The queued
                    // action uses SelectedItem when it runs, so the scheme goes to whichever site
                    // is selected then; parse failures are logged.
                    if (response.Id == sitePlanReqId && response.Result > 0)
                    {
                        App.ShellService.AddAction(() =>
                        {
                            try
                            {
                                var model = Models.SiteSchemeGetModel.SiteSchemeGetModel.ParseModel(packet);
                                if (model != null && !string.IsNullOrWhiteSpace(model.SiteSchemeSvg))
                                {
                                    (App.MainWindow as MainWindow).ViewModel.CreateSiteSchemeControl(SelectedItem as SiteModel, model, true);
                                }
                            }
                            catch (Exception e)
                            {
                                App.LogService.Print(e);
                            }
                        });
                    }
                    break;

                case "COMMAND_SET":
                    try
                    {
                        // Each pending id is matched once and then removed, whether or not the
                        // result was non-negative. A non-negative Result is passed to
                        // CommandService.GetCommandResult, whose callback stores its Result in
                        // ArmCommandRes or DisarmCommandRes.
                        if (armCommandsIds.Contains(response.Id))
                        {
                            if (response.Result >= 0)
                            {
                                App.CommandService.GetCommandResult(response.Result, t => ArmCommandRes = t.Result);
                            }
                            armCommandsIds.Remove(response.Id);
                        }
                        if (disarmCommandsIds.Contains(response.Id))
                        {
                            if (response.Result >= 0)
                            {
                                App.CommandService.GetCommandResult(response.Result, t => DisarmCommandRes = t.Result);
                            }
                            disarmCommandsIds.Remove(response.Id);
                        }
                    }
                    catch (Exception e)
                    {
                        App.LogService.Print(e);
                    }
                    break;

                case "DEVICE_SCRIPT_UPD":
                case "DEVICE_SCRIPT_ADD":
                    // A script added to or changed on a device can change zone data that
                    // IsSwitchVisible reads, so the flag is re-raised.
                    App.ShellService.AddAction(() => this.RaisePropertyChanged(nameof(IsSwitchVisible)));
                    break;

                case "IV_BIND_CAM":
                    // No request-id filter: any successful bind response updates CameraId on the
                    // matching zone in every site that holds the device. The FirstOrDefault chain
                    // needs the section and zone to exist. The camera flags are re-raised whatever
                    // the result.
                    App.ShellService.AddAction(() =>
                    {
                        if (response.Result >= 0)
                        {
                            var bindedCam = Models.CameraModel.CameraRelationModel.ParseModel(packet);
                            var sites = Sites.Where(s => s.Devices.Any(d => d.Id == bindedCam.DeviceId));
                            foreach (var site in sites)
                            {
                                var zone = site.Devices.FirstOrDefault(d => d.Id == bindedCam.DeviceId)
                                                       .Sections.FirstOrDefault(s => s.Id == bindedCam.SectionId)
                                                       .Zones.FirstOrDefault(z => z.Id == bindedCam.ZoneId);
                                zone.CameraId = bindedCam.CameraId;
                            }
                        }
                        this.RaisePropertyChanged(nameof(CanBindCamera));
                        this.RaisePropertyChanged(nameof(CanRevokeCamera));
                        this.RaisePropertyChanged(nameof(CanWatchStream));
                    });
                    break;

                case "IV_DEL_RELATION":
                    // Handles only the latest unbind request. Success clears CameraId on the
                    // matching zone in every site that holds the device and shows a confirmation;
                    // a negative result shows the text from ErrorHandler.GetErrorMessage.
                    if (response.Id == revokeCameraCommandId)
                    {
                        if (response.Result >= 0)
                        {
                            App.ShellService.AddAction(() =>
                            {
                                var cameraDeleteRelation = Models.CameraModel.CameraDeleteRelationModel.ParseModel(packet);
                                var sites = App.DataService.Sites.Where(s => s.Devices.Any(d => d.Id == cameraDeleteRelation.DeviceId));

                                foreach (var site in sites)
                                {
                                    var zone = site.Devices.FirstOrDefault(d => d.Id == cameraDeleteRelation.DeviceId)
                                                           .Sections.FirstOrDefault(s => s.Id == cameraDeleteRelation.SectionId)
                                                           .Zones.FirstOrDefault(z => z.Id == cameraDeleteRelation.ZoneId);
                                    zone.CameraId = null;
                                }

                                MessageBoxControl.MB.Show("Камера отвязана", "Успех", MessageBoxButton.OK, MessageBoxImage.Information);
                                this.RaisePropertyChanged(nameof(CanBindCamera));
                                this.RaisePropertyChanged(nameof(CanRevokeCamera));
                                this.RaisePropertyChanged(nameof(CanWatchStream));
                            });
                        }
                        else
                        {
                            App.ShellService.AddAction(() =>
                                MessageBoxControl.MB.Show("При попытке отвязать камеру произошла " +
                                                          " ошибка: " +
                                                          ErrorHandler.GetErrorMessage(response.Result),
                                    "Успех", MessageBoxButton.OK, MessageBoxImage.Information));
                        }
                    }
                    break;

                case "SEND_PANIC":
                    // Result -51 gets the dedicated noZoneForAlarm text, any other negative result
                    // the generic alarm error with the ErrorHandler text, and non-negative results
                    // show nothing.
                    if (response.Id == panicRequstId)
                    {
                        if (response.Result == -51)
                        {
                            App.ShellService.AddAction(() => MessageBoxControl.MB.Show(App.StringResourcesService["noZoneForAlarm"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information));
                        }
                        else if (response.Result < 0)
                        {
                            App.ShellService.AddAction(() =>
                                MessageBoxControl.MB.Show(App.StringResourcesService["alarmSendError"] + ": " +
                                                          ErrorHandler.GetErrorMessage(response.Result),
                                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information));
                        }
                    }
                    break;
                case "EVENT":
                    {
                        // Parsed for every EVENT; only one combination of Class 5, Reason 1,
                        // Active 2 and Detector 19 leads to any action.
                        EventModel model = EventModel.ParseModel(packet);

                        // The event's DeviceId is cast to ulong before comparing with the device
                        // Id.
                        bool IsEventDevice(DeviceModel d) => d.Id == (ulong)model.DeviceId;

                        bool HasEventDevice(SiteModel s) => s.Devices.Any(IsEventDevice);

                        if (model.Class == 5 && model.Reason == 1 && model.Active == 2 && model.Detector == 19)
                        {
                            // For each site holding the event's device, the first active class 4
                            // affect is removed and SiteDisarmLogic is run. Each foreach iteration
                            // has its own site variable, so every queued action works on its own
                            // site.
                            IEnumerable<SiteModel> sites = Sites.Where(HasEventDevice);
                            foreach (SiteModel site in sites)
                            {
                                App.ShellService.AddAction(() =>
                                {
                                    site?.Affects?.Remove(site.Affects.FirstOrDefault(a => a.Class == 4 && a.Active == 1));
                                    site?.SiteDisarmLogic();
                                });
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Ids come from the zone's Parent chain and the domain from SelectedDevice; the window is
        /// non-modal and the zone object is handed to its view model.
        /// </summary>
        private void BindCamera()
        {
            if (SelectedItem != null && SelectedItem is ZoneModel)
            {
                uint zoneId = (SelectedItem as ZoneModel).Id;
                uint sectionId = (SelectedItem as ZoneModel).Parent.Id;
                uint deviceId = (SelectedItem as ZoneModel).Parent.Parent.Id;
                CamerasViewModel vm = new CamerasViewModel(deviceId, sectionId, zoneId, SelectedDevice.DomainId);
                vm.Zone = SelectedItem as ZoneModel;
                CamerasWindow view = new CamerasWindow();
                vm.UserControl = view;
                view.DataContext = vm;
                view.Show();
            }
        }

        /// <summary>
        /// After the user confirms, the returned request id is stored so the IV_DEL_RELATION
        /// response can be recognised and reported.
        /// </summary>
        private async void RevokeCamera()
        {
            if (SelectedItem != null && SelectedItem is ZoneModel && !string.IsNullOrWhiteSpace((SelectedItem as ZoneModel).CameraId))
            {
                if (await MessageBoxControl.MB.Show("Вы действительно хотите отвязать камеру от зоны " + (SelectedItem as ZoneModel).Name + "?", "Отвязать камеру?",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    uint zoneId = (SelectedItem as ZoneModel).Id;
                    uint secId = (SelectedItem as ZoneModel).Parent.Id;
                    uint devId = (SelectedItem as ZoneModel).Parent.Parent.Id;
                    revokeCameraCommandId = App.RequestService.DeleteRelation(devId, secId, zoneId);
                }
            }
        }

        /// <summary>
        /// Picks the stream source. An RTSP link on the device's sites takes precedence; the zone's
        /// CameraId is used only when no such link exists. With a link, one player opens per
        /// non-empty slot on a fixed 2x2 layout: slot 0 at (0,0), 1 at (850,0), 2 at (0,500), 3 at
        /// (850,500).
        /// </summary>
        private void OpenStream()
        {
            if (selectedItem != null && SelectedItem is ZoneModel zone)
            {
                RtspLink rtspLink = CheckRTSP(SelectedDevice);
                if (!string.IsNullOrWhiteSpace(zone.CameraId) && rtspLink == null)
                {
                    StreamPlayerViewModel vm = new StreamPlayerViewModel(zone.CameraId, SelectedDevice.DomainId, null);
                    StreamPlayerWindow view = new StreamPlayerWindow();
                    vm.UserControl = view;
                    view.DataContext = vm;
                    view.Show();
                }
                else if (rtspLink != null)
                {
                    // Slots are listed in fixed order so the index matches the slot number used
                    // for placement.
                    ObservableCollection<string> links = new ObservableCollection<string> { rtspLink.Link0, rtspLink.Link1, rtspLink.Link2, rtspLink.Link3 };
                    int index = 0;
                    foreach (string link in links)
                    {
                        if (!string.IsNullOrWhiteSpace(link))
                        {
                            Avalonia.PixelPoint position;
                            switch (index)
                            {
                                case 0:
                                    position = new Avalonia.PixelPoint(0, 0);
                                    break;
                                case 1:
                                    position = new Avalonia.PixelPoint(850, 0);
                                    break;
                                case 2:
                                    position = new Avalonia.PixelPoint(0, 500);
                                    break;
                                case 3:
                                    position = new Avalonia.PixelPoint(850, 500);
                                    break;
                                default:
                                    position = new Avalonia.PixelPoint(0, 0);
                                    break;
                            }
                            StreamPlayerViewModel vm = new StreamPlayerViewModel(zone.CameraId, SelectedDevice.DomainId, link);
                            StreamPlayerWindow view = new StreamPlayerWindow();
                            vm.UserControl = view;
                            view.DataContext = vm;
                            view.WindowStartupLocation = WindowStartupLocation.Manual;
                            view.Position = position;
                            view.Show();
                        }
                        // Incremented for empty slots too, so placement follows the slot: with
                        // only Link0 and Link2 set, windows open at (0,0) and (0,500).
                        index++;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the link set of the first site of the device whose RtspLink has a non-blank
        /// Link0; sites with only Link1 to Link3 filled are skipped. A null device or a null Sites
        /// list gives null.
        /// </summary>
        public RtspLink CheckRTSP(DeviceModel device)
        {
            if (device?.Sites != null)
            {
                foreach (SiteModel site in device.Sites)
                {
                    if (site.ExtraModel?.RtspLink != null && !string.IsNullOrWhiteSpace(site.ExtraModel?.RtspLink?.Link0))
                        return site.ExtraModel.RtspLink;
                }
            }
            return null;
        }

        /// <summary>
        /// Sends a fire cancel only when the node has at least one affect whose Class lies in 0 to
        /// 3 inclusive. Classes {4, 2} qualify through the 2, while {4, 5} only log a message. A
        /// section is cancelled with zone id 0, and a zone with its own id.
        /// </summary>
        private void StopFireAlarm()
        {
            if (SelectedItem is SectionModel section)
            {
                if (section is SectionModel &&
                    section.Parent is DeviceModel &&
                    section.Affects.Any(item => !(item.Class < 0 || item.Class > 3)))
                {
                    App.RequestService.CancelFire(section.Parent.Id, section.Id, 0);
                }
                else
                {
                    App.LogService.Print("Something went wrong when trying to send a command to clear the malfunction in the section: Section or Device is null");
                }
            }
            else if (SelectedItem is ZoneModel zone)
            {
                if (
                    zone?.Parent is SectionModel &&
                    zone.Parent?.Parent is DeviceModel &&
                    zone is ZoneModel &&
                    zone.Affects.Any(item => !(item.Class < 0 || item.Class > 3)))
                {
                    App.RequestService.CancelFire(zone.Parent.Parent.Id, zone.Parent.Id, zone.Id);
                }
                else
                {
                    App.LogService.Print("Something went wrong when trying to send a command to clear the fault in the zone: Section,Device or Zone is null");
                }
            }
        }

        /// <summary>
        /// Opens a modal window for the selected device's Id; other selections do nothing, and the
        /// dialog task is not awaited.
        /// </summary>
        public void Surgard()
        {
            if (SelectedItem is DeviceModel d)
            {
                SurgardWindow window = new SurgardWindow();
                SurgardViewModel vm = new SurgardViewModel(d.Id);
                window.DataContext = vm;
                vm.UserControl = window;

                window.ShowDialog(App.MainWindow);

            }
        }

        /// <summary>
        /// Needs a selected site, otherwise shows an error and returns; the window is non-modal.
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
        /// Works without any selection.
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
        /// Same site check as DelegationGet before opening the manager window.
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
        /// Works only for sections. ScheduleId 0 is passed as null, so the manager opens with no
        /// schedule, and the method awaits the modal dialog.
        /// </summary>
        private async Task Schedules()
        {
            if (SelectedItem is SectionModel section)
            {

                uint sectionId = section.Id;
                uint deviceId = section.Parent.Id;
                uint? scheduleId = section.ScheduleId == 0 ? null : (uint?)section.ScheduleId;

                var view = new ScheduleManager();
                var vm = new ScheduleManagerViewModel(deviceId, sectionId, view, scheduleId);
                view.DataContext = vm;
                vm.UserControl = view;

                await view.ShowDialog(App.MainWindow);
            }
            else
            {
                MessageBoxControl.MB.Show(App.StringResourcesService["needSelectSection"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                return;

            }
        }

        /// <summary>
        /// When Sites_SiteSchemeOnTab is off, opens the scheme in its own window; when on, only
        /// sends a request, and the SITE_PLAN_GET branch of the response handler builds the tab
        /// once the reply matches sitePlanReqId.
        /// </summary>
        public void OpenSiteScheme()
        {
            if (!App.ConfigurationService.Sites_SiteSchemeOnTab)
            {
                if (SelectedItem != null && SelectedItem is SiteModel)
                {
                    SiteSchemeWindow window = new SiteSchemeWindow
                    {
                        DataContext = new SiteSchemeViewModel(this.SelectedSite, null)
                    };
                    (window.DataContext as SiteSchemeViewModel).UserControl = window;
                    window.Show();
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
        /// Same site check as DelegationGet; the view model gets the site and true.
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
        /// AddSite, EditSite and ViewSite all use the same creator window: no site for a new one,
        /// the selected site with true for EditSite and with false for ViewSite.
        /// </summary>
        private void AddSite()
        {
            SiteCreatorWindow window = new SiteCreatorWindow() { DataContext = new SiteCreatorViewModel() };
            (window.DataContext as SiteCreatorViewModel).UserControl = window;
            window.ShowDialog(App.MainWindow);
        }

        /// <summary>
        /// Passes the site's Id and current Note; does nothing without a selected site.
        /// </summary>
        private void ChangeSticker()
        {
            if (SelectedSite != null)
            {
                SiteStickerWindow window = new SiteStickerWindow() { DataContext = new SiteStickerViewModel(SelectedSite.Id, SelectedSite.Note) };
                (window.DataContext as SiteStickerViewModel).UserControl = window;
                window.ShowDialog(App.MainWindow);
            }
        }

        private void EditSite()
        {
            if (SelectedSite != null)
            {
                SiteCreatorWindow window = new SiteCreatorWindow() { DataContext = new SiteCreatorViewModel(SelectedSite, true) };
                (window.DataContext as SiteCreatorViewModel).UserControl = window;
                window.ShowDialog(App.MainWindow);
            }
        }
        private void ViewSite()
        {
            if (SelectedSite != null)
            {
                SiteCreatorWindow window = new SiteCreatorWindow { DataContext = new SiteCreatorViewModel(SelectedSite, false) };
                (window.DataContext as SiteCreatorViewModel).UserControl = window;
                window.ShowDialog(App.MainWindow);
            }
        }
        /// <summary>
        /// Shows the all-sites map; the method has no awaits.
        /// </summary>
        public async void ViewSiteMap() => MapWindow.MapViewAllSites().Show();
        /// <summary>
        /// Asks for a point on the map, writes its latitude and longitude into a clone of the
        /// selected site, creating a Location when the clone has none, and sends that clone with
        /// SetSite. A null point leaves everything as it was.
        /// </summary>
        public async void ViewSiteMap2()
        {
            if (SelectedSite != null)
            {
                var newPoint = await MapWindow.RequestPointLatLon(SelectedSite);
                if (newPoint != null)
                {
                    var SelectedSiteClone = (SelectedSite.Clone() as SiteModel);
                    if (SelectedSiteClone.Location == null)
                    {
                        SelectedSiteClone.Location = new LocationModel();
                    }
                    SelectedSiteClone.Location.Lat = newPoint.Value.Item1;
                    SelectedSiteClone.Location.Lon = newPoint.Value.Item2;
                    App.RequestService.SetSite(SelectedSiteClone);
                }
            }
        }
        /// <summary>
        /// Non-modal card owned by the main window; double-tapping a site row also lands here.
        /// </summary>
        public void ViewSiteCard()
        {
            if (SelectedSite != null)
            {
                CardWindow window = new CardWindow(SelectedSite);
                window.Show(App.MainWindow);
            }
        }
        /// <summary>
        /// Deletion is allowed only when every device is NotArmed. All is true for an empty list,
        /// so a site with no devices passes, while a null Devices list goes to the deviceArmed
        /// error; the request is sent only after a Yes.
        /// </summary>
        private async void DeleteSite()
        {
            if (SelectedSite != null)
            {
                if (SelectedSite.Devices != null && SelectedSite.Devices.All(d => d.NotArmed))
                {
                    if (await MessageBoxControl.MB.Show(string.Format(App.StringResourcesService["qDeleteSite"], selectedSite.Name), App.StringResourcesService["confirmation"], MessageBoxButton.YesNo,
                                      MessageBoxImage.Question) == MessageBoxResult.Yes)
                        App.RequestService.DeleteSite(SelectedSite);
                }
                else
                    MessageBoxControl.MB.Show(App.StringResourcesService["deviceArmed"], App.StringResourcesService["error"], MessageBoxButton.OK,
                   MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// The panic goes to the first device of the site only, and its request id is stored so
        /// SEND_PANIC responses can be matched.
        /// </summary>
        public void SendManualAlarm()
        {
            if (
                SelectedSite != null
                && SelectedSite.Devices != null
                && SelectedSite.Devices.Count > 0
            )
            {
                panicRequstId = App.RequestService.SendPanic(
                    SelectedSite.Devices.First().Id);
            }
        }
        /// <summary>
        /// Runs only for zones with Detector 23, the same test as OffVisible; value 1 comes from
        /// RelayOn and 0 from RelayOff. The error box is owned by the view's window when there is
        /// one.
        /// </summary>
        private async void Relay(int value)
        {
            uint deviceId = 0;
            uint sectionId = 0;
            uint zoneId = 0;
            SectionModel section = null;
            DeviceModel device = null;
            if (!(SelectedItem is ZoneModel _zone) || _zone.Detector != 23)
            {
                await MessageBoxControl.MB.Show(App.StringResourcesService["canControlOnlyManualRelay"], App.StringResourcesService["error"], MessageBoxButton.OK,
                    MessageBoxImage.Error, UserControl as Window);
                return;
            }
            ZoneModel zone = (SelectedItem as ZoneModel);
            if (zone.Parent is SectionModel _section)
            {
                section = _section;
            }
            if (section.Parent is DeviceModel _device)
            {
                device = _device;
            }
            // Ids are sent only when the zone, its parent section and that section's parent device
            // are all found.
            if (section != null && zone != null && device != null)
            {
                zoneId = zone.Id;
                sectionId = section.Id;
                deviceId = device.Id;
                App.RequestService.Relay(deviceId, sectionId, zoneId, value, 0);
            }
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
        /// Pending request ids; Arm and Disarm add one per command sent, and the COMMAND_SET
        /// handler removes each when its response arrives.
        /// </summary>
        List<uint> armCommandsIds = new List<uint>();
        List<uint> disarmCommandsIds = new List<uint>();

        /// <summary>
        /// Sends arm commands for the selected site, device or section; zones and null do nothing.
        /// Devices with Parted 0 get one whole-device command; parted devices get one per section
        /// found in DeviceSites. For device 7 with rows (section 1, site X), (section 2, site X),
        /// (section 3, site Y) and (section -1, site X), arming site X sends sections 1 and 2.
        /// </summary>
        private void Arm()
        {
            if (SelectedItem is SiteModel)
            {
                var site = SelectedItem as SiteModel;
                foreach (var dev in site.Devices)
                {
                    if (dev.Parted == 0)
                        armCommandsIds.Add(App.RequestService.DeviceCommand(dev.Id, new DeviceCommandArmUnparted()));
                    else
                    {
                        List<int> sectionsIds = new List<int>();
                        foreach (var i in App.DataService.DeviceSites)
                        {
                            // At site level the rows are limited to this site, with i.Site cast to
                            // long to compare with site.Id; section -1 rows are skipped.
                            if (i.DeviceId == dev.Id && i.Section != -1 && (long)i.Site == site.Id)
                                sectionsIds.Add(i.Section);
                        }
                        foreach (var id in sectionsIds)
                        {
                            armCommandsIds.Add(App.RequestService.DeviceCommand(dev.Id, new DeviceCommandArmPart(id)));
                        }
                    }
                }
            }
            else if (SelectedItem is DeviceModel)
            {
                var device = SelectedItem as DeviceModel;
                if (device.Parted == 0)
                    armCommandsIds.Add(App.RequestService.DeviceCommand(device.Id, new DeviceCommandArmUnparted()));
                else
                {
                    List<int> sectionsIds = new List<int>();
                    foreach (var i in App.DataService.DeviceSites)
                    {
                        // At device level the site filter is dropped, so every listed section of
                        // the device is armed, 1, 2 and 3 in the example above.
                        if (i.DeviceId == device.Id && i.Section != -1)
                            sectionsIds.Add(i.Section);
                    }
                    foreach (var id in sectionsIds)
                    {
                        armCommandsIds.Add(App.RequestService.DeviceCommand(device.Id, new DeviceCommandArmPart(id)));
                    }
                }
            }
            else if (SelectedItem is SectionModel)
            {
                // A section arms just itself on its parent device, parted or not.
                var dev = (SelectedItem as SectionModel).Parent;
                armCommandsIds.Add(App.RequestService.DeviceCommand(dev.Id, new DeviceCommandArmPart((SelectedItem as SectionModel).Id)));
            }
        }
        /// <summary>
        /// Same selection rules and section lookup as Arm, sending disarm commands and storing
        /// their ids in disarmCommandsIds.
        /// </summary>
        private void Disarm()
        {
            if (SelectedItem is SiteModel)
            {
                var site = SelectedItem as SiteModel;
                foreach (var dev in site.Devices)
                {
                    if (dev.Parted == 0)
                        disarmCommandsIds.Add(App.RequestService.DeviceCommand(dev.Id, new DeviceCommandDisarmUnparted()));
                    else
                    {
                        List<int> sectionsIds = new List<int>();
                        foreach (var i in App.DataService.DeviceSites)
                        {
                            if (i.DeviceId == dev.Id && i.Section != -1 && (long)i.Site == site.Id)
                                sectionsIds.Add(i.Section);
                        }
                        foreach (var id in sectionsIds)
                        {
                            disarmCommandsIds.Add(App.RequestService.DeviceCommand(dev.Id, new DeviceCommandDisarmPart(id)));
                        }
                    }
                }
            }
            else if (SelectedItem is DeviceModel)
            {
                var device = SelectedItem as DeviceModel;
                if (device.Parted == 0)
                    disarmCommandsIds.Add(App.RequestService.DeviceCommand(device.Id, new DeviceCommandDisarmUnparted()));
                else
                {
                    List<int> sectionsIds = new List<int>();
                    foreach (var i in App.DataService.DeviceSites)
                    {
                        if (i.DeviceId == device.Id && i.Section != -1)
                            sectionsIds.Add(i.Section);
                    }
                    foreach (var id in sectionsIds)
                    {
                        disarmCommandsIds.Add(App.RequestService.DeviceCommand(device.Id, new DeviceCommandDisarmPart(id)));
                    }
                }
            }
            else if (SelectedItem is SectionModel)
            {
                var dev = (SelectedItem as SectionModel).Parent;
                disarmCommandsIds.Add(
                    App.RequestService.DeviceCommand(dev.Id, new DeviceCommandDisarmPart((SelectedItem as SectionModel).Id))
                    );
            }
        }

        /// <summary>
        /// Shows the site's first device in the devices dock: an existing dock found by FindDock is
        /// reused, otherwise one is created at LeftTop, and the device is matched there by Id.
        /// Afterwards the view's window is closed if it is hosted in one; a docked view gives null
        /// and stays.
        /// </summary>
        public void JumpToDevice()
        {
            if (SelectedSite != null)
            {
                var device = SelectedSite.Devices?.FirstOrDefault();
                if (device != null)
                {
                    var devicesTree = (App.MainWindow.DataContext as MainWindowViewModel).FindDock<DevicesTreeViewGrid, DevicesTreeViewModel>(true);
                    if (devicesTree != null)
                    {
                        var devicesTreeGrid = devicesTree.Item1;
                        var devicesTreeModel = devicesTree.Item2;
                        if (devicesTreeModel != null)
                        {
                            var dev = devicesTreeModel.Devices.FirstOrDefault(d => d.Id == device.Id);
                            devicesTreeModel.SelectFinded(dev);
                        }
                    }
                    else
                    {
                        var newDevTree =
                            (App.MainWindow.DataContext as MainWindowViewModel)
                            .CreateDockControl<DevicesTreeViewGrid, DevicesTreeViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["device"]);
                        var dev = newDevTree.Item2.Devices.FirstOrDefault(d => d.Id == device.Id);
                        newDevTree.Item2.SelectFinded(dev);
                    }

                    (UserControl as Window)?.Close();
                }
            }
        }
        /// <summary>
        /// Negative ContractId skips the cache lookup. The contract is selected in an existing
        /// contracts dock or in a new one created at LeftTop; nothing happens when the cache
        /// returns null.
        /// </summary>
        public void JumpToContract()
        {
            if (SelectedSite != null)
            {
                var contract = SelectedSite.ContractId >= 0
                    ? App.CacheService.CacheController.GetContract((uint)SelectedSite.ContractId)
                    : null;
                if (contract != null)
                {
                    var contractsTree = (App.MainWindow.DataContext as MainWindowViewModel).FindDock<ContractsControl, ContractsControlViewModel>(true);
                    if (contractsTree != null)
                    {
                        var devicesTreeGrid = contractsTree.Item1;
                        var devicesTreeModel = contractsTree.Item2;
                        if (devicesTreeModel != null)
                        {
                            contractsTree.Item2.SelectFinded(contract);
                        }
                    }
                    else
                    {
                        var newContractsTree =
                             (App.MainWindow.DataContext as MainWindowViewModel).CreateDockControl<ContractsControl, ContractsControlViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["contracts"]);
                        newContractsTree.Item2.SelectFinded(contract);
                    }
                }
            }
        }
        /// <summary>
        /// Pings only online devices; offline devices and non-device selections get message boxes
        /// through ShowAsync, which are not awaited.
        /// </summary>
        public void Ping()
        {
            if (SelectedItem != null && SelectedItem is DeviceModel)
            {
                if ((SelectedItem as DeviceModel).IsOnline)
                    App.RequestService.DeviceCommand((SelectedItem as DeviceModel).Id, new DeviceCommandPing());
                else
                    MessageBoxControl.MB.ShowAsync(App.StringResourcesService["deviceOffline"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
                MessageBoxControl.MB.ShowAsync(App.StringResourcesService["selectDevice"], App.StringResourcesService["error"], MessageBoxButton.OK,
               MessageBoxImage.Error);
        }
        /// <summary>
        /// Same checks as Ping before sending a restart command.
        /// </summary>
        public void Restart()
        {
            if (SelectedItem != null && SelectedItem is DeviceModel device)
            {
                if (device.IsOnline)
                    App.RequestService.DeviceCommand(device.Id, new DeviceCommandRestart());
                else
                    MessageBoxControl.MB.Show(App.StringResourcesService["deviceOffline"], App.StringResourcesService["error"], MessageBoxButton.OK,
                        MessageBoxImage.Information);
            }
            else
                MessageBoxControl.MB.Show(App.StringResourcesService["selectDevice"], App.StringResourcesService["error"], MessageBoxButton.OK,
               MessageBoxImage.Error);
        }
        /// <summary>
        /// Opens the USSD sender for an online device and passes an IMSI prefix when one is found.
        /// With no active affect of Class 7, Reason 5, Detector 21 it shows cantSendUssd. With
        /// several it uses the newest one's Bearer to pick a Reason 6 affect with Detector 28 or
        /// 29; with one it accepts Detector 21, 28 or 29.
        /// </summary>
        public void OpenUSSDSender()
        {
            if (SelectedItem != null && SelectedItem is DeviceModel device)
            {
                if (device.IsOnline)
                {
                    EventModel gsmReg4g = null;
                    var straff = device.Affects.Where(a => a.Class == 7 && a.Reason == 5 && a.Detector == 21 && a.Active == 1).ToList();
                    if (straff != null && straff.Count > 0)
                    {
                        var gsm = straff.First();
                        if (straff.Count > 1)
                        {
                            // Keeps the affect with the strictly greatest Time; on equal times the
                            // earlier entry in the list stays.
                            for (int i = 1; i < straff.Count; i++)
                            {
                                if (straff[i].Time > gsm.Time)
                                {
                                    gsm = straff[i];
                                }
                            }
                            if (gsm.JData.Bearer==1)
                                gsmReg4g = device.Affects.FirstOrDefault(a => a.Class == 7 && a.Reason == 6 && a.Detector == 28 && a.Active == 1);
                            else
                                gsmReg4g = device.Affects.FirstOrDefault(a => a.Class == 7 && a.Reason == 6 && a.Detector == 29 && a.Active == 1);
                        }
                        else
                            gsmReg4g = device.Affects.FirstOrDefault(a => a.Class == 7 && a.Reason == 6 && (a.Detector==21 || a.Detector==28 || a.Detector==29) && a.Active == 1);
                        if (gsmReg4g != null)
                        {
                            // Takes the first five characters of the IMSI text and passes shorter
                            // values whole: 123456789 becomes "12345" and 1234 stays "1234".
                            var imsiOp = gsmReg4g.JData.IMSI.ToString().Length > 5 ? gsmReg4g.JData.IMSI.ToString().Substring(0, 5) : gsmReg4g.JData.IMSI.ToString();
                            USSDSenderWindow window = new USSDSenderWindow { DataContext = new USSDSenderViewModel(device.Id, imsiOp) };
                            (window.DataContext as USSDSenderViewModel).UserControl = window;
                            window.ShowDialog(App.MainWindow);
                        }
                        else
                        {
                            // Without a matching registration affect the sender opens with only
                            // the device id.
                            USSDSenderWindow window = new USSDSenderWindow { DataContext = new USSDSenderViewModel(device.Id) };
                            (window.DataContext as USSDSenderViewModel).UserControl = window;
                            window.ShowDialog(App.MainWindow);
                        }
                    }
                    else
                        MessageBoxControl.MB.Show(App.StringResourcesService["cantSendUssd"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                    MessageBoxControl.MB.Show(App.StringResourcesService["deviceOffline"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
                MessageBoxControl.MB.Show(App.StringResourcesService["selectDevice"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        /// <summary>
        /// Works only for zones with Detector 13. Site, device and section are found by searching
        /// Sites for the zone by reference rather than through Parent links, so the zone must
        /// belong to a loaded site.
        /// </summary>
        public void Switch()
        {
            if (SelectedItem is ZoneModel && (SelectedItem as ZoneModel).Detector == 13)
            {
                SiteModel site = Sites.FirstOrDefault(s => s.Devices.Any(d => d.Sections.Any(a => a.Zones.Any(z => z == SelectedZone))));
                DeviceModel device = site.Devices.FirstOrDefault(d => d.Sections.FirstOrDefault(s => s.Zones.Any(z => z == SelectedZone)) != null);
                SectionModel section = device.Sections.FirstOrDefault(s => s.Zones.Any(z => z == SelectedZone));
                SwitchWindow window = new SwitchWindow() { DataContext = new SwitchViewModel(device, section, SelectedZone) };
                (window.DataContext as SwitchViewModel).UserControl = window;
                window.ShowDialog(App.MainWindow);
            }
        }

        /// <summary>
        /// Must run after UserControl is assigned and holds a DataGrid named MainDataGrid; tree is
        /// null until then.
        /// </summary>
        public void SetUiEvents()
        {
            tree = UserControl.FindControl<DataGrid>("MainDataGrid");
            tree.DoubleTapped += Tree_DoubleTapped;
        }

        private void Tree_DoubleTapped(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Double-tapping a site row opens its card; rows of other levels are ignored.
            if (SelectedItem != null && SelectedItem is SiteModel)
            {
                ViewSiteCard();
            }
        }

        /// <summary>
        /// Called after a click with clickedItem set, which it dereferences. When the clicked
        /// object differs from SelectedItem, that object goes through SelectedItem and the
        /// per-level tree fields of the other levels are cleared and raised. clickedItem is reset
        /// in every case, so later programmatic tree sets leave the other levels alone.
        /// </summary>
        public void ChangeSelection()
        {
            if (SelectedItem != clickedItem.BindedObject)
            {
                SelectedItem = clickedItem.BindedObject;
                if (SelectedItem is SiteModel)

                {
                    selectedTreeDevice = null;
                    selectedTreeSection = null;
                    selectedTreeZone = null;
                    this.RaisePropertyChanged(nameof(SelectedTreeDevice));
                    this.RaisePropertyChanged(nameof(SelectedTreeSection));
                    this.RaisePropertyChanged(nameof(SelectedTreeZone));
                }
                if (SelectedItem is DeviceModel)
                {
                    selectedTreeSite = null;
                    selectedTreeSection = null;
                    selectedTreeZone = null;
                    this.RaisePropertyChanged(nameof(SelectedTreeSection));
                    this.RaisePropertyChanged(nameof(SelectedTreeZone));
                    this.RaisePropertyChanged(nameof(SelectedTreeSite));
                }
                if (SelectedItem is SectionModel)

                {
                    selectedTreeSite = null;
                    selectedTreeDevice = null;
                    selectedTreeZone = null;
                    this.RaisePropertyChanged(nameof(SelectedTreeDevice));
                    this.RaisePropertyChanged(nameof(SelectedTreeSite));
                    this.RaisePropertyChanged(nameof(SelectedTreeZone));
                }
                if (SelectedItem is ZoneModel)
                {
                    selectedTreeSite = null;
                    selectedTreeDevice = null;
                    selectedTreeSection = null;
                    this.RaisePropertyChanged(nameof(SelectedTreeDevice));
                    this.RaisePropertyChanged(nameof(SelectedTreeSite));
                    this.RaisePropertyChanged(nameof(SelectedTreeSection));
                }
            }
            clickedItem = null;
        }

        /// <summary>
        /// F2 alone creates a site, Alt+F2 edits and Shift+F2 deletes; arm, disarm, ping, search
        /// and card get F3 to F6 and F9. The handlers are the same methods the commands use, so the
        /// same selection checks apply.
        /// </summary>
        public List<HotkeyEntry> GetHotkeys()
        {
            var Hotkeys = new List<HotkeyEntry>();
            Hotkeys.Add(new HotkeyEntry(App.StringResourcesService["createSite"], AddSite, FButton.F2, FMod.None));
            Hotkeys.Add(new HotkeyEntry(App.StringResourcesService["editSite"], EditSite, FButton.F2, FMod.Alt));
            Hotkeys.Add(new HotkeyEntry(App.StringResourcesService["deleteSite"], DeleteSite, FButton.F2, FMod.Shift));
            Hotkeys.Add(new HotkeyEntry(App.StringResourcesService["makeArm"], Arm, FButton.F3, FMod.None));
            Hotkeys.Add(new HotkeyEntry(App.StringResourcesService["makeDisarm"], Disarm, FButton.F4, FMod.None));
            Hotkeys.Add(new HotkeyEntry(App.StringResourcesService["ping"], Ping, FButton.F5, FMod.None));
            Hotkeys.Add(new HotkeyEntry(App.StringResourcesService["search"], SiteSearchCommand, FButton.F6, FMod.None));
            Hotkeys.Add(new HotkeyEntry(App.StringResourcesService["card"], ViewSiteCard, FButton.F9, FMod.None));


            return Hotkeys;
        }

        /// <summary>
        /// Collapses every expanded row in the main grid and, recursively, in the nested grids.
        /// </summary>
        public void CollapseAll()
        {
            var rows = GetRowsPresenter(tree).GetVisualChildren().AsEnumerable<Avalonia.Visual>();
            if (rows.Count() > 0)
                DoCollapse(rows);
        }

        /// <summary>
        /// Follows a fixed template path: the grid's first visual child, the last Grid among that
        /// child's children, then the first DataGridRowsPresenter inside that Grid. It returns null
        /// when a step is missing.
        /// </summary>
        private DataGridRowsPresenter GetRowsPresenter(DataGrid dataGrid)
        {
            var border = dataGrid.GetVisualChildren().GetEnumerator();
            border.MoveNext();

            var borderContent = border.Current;

            if (borderContent == null)
                return null;

            var scroll = borderContent.GetVisualChildren().GetEnumerator();
            Grid grid = null;
            while (scroll.MoveNext())
            {
                // The loop keeps overwriting, so when several Grid children exist the last one
                // wins.
                if (scroll.Current is Grid grid2)
                    grid = grid2;
            }
            if (grid == null)
                return null;

            var rows = grid.GetVisualChildren().GetEnumerator();
            while (rows.MoveNext())
            {
                if (rows.Current is DataGridRowsPresenter drp)
                    return drp;
            }
            return null;
        }

        /// <summary>
        /// The nested grid is the first DataGrid among the children of the StackPanel in the row's
        /// details.
        /// </summary>
        private DataGrid GetDataGridFromRow(DataGridRow row)
        {
            var detailsPanel = GetDetailsPanel(row);
            if (detailsPanel != null)
            {
                var detailsPanelEnumerator = detailsPanel.GetVisualChildren().GetEnumerator();
                while (detailsPanelEnumerator.MoveNext())
                {
                    if (detailsPanelEnumerator.Current is DataGrid)
                        return detailsPanelEnumerator.Current as DataGrid;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns the first StackPanel child of the details presenter, or null.
        /// </summary>
        private StackPanel GetDetailsPanel(DataGridRow row)
        {
            var detailsPresenter = GetDetailsPresenter(row);
            if (detailsPresenter != null)
            {
                foreach (var i in detailsPresenter.Children)
                {
                    if (i is StackPanel)
                        return i as StackPanel;
                }
            }
            return null;
        }
        /// <summary>
        /// Path: the row's first visual child, that child's first child, then the first
        /// DataGridDetailsPresenter among its children. First throws if the middle element has no
        /// children.
        /// </summary>
        private DataGridDetailsPresenter GetDetailsPresenter(DataGridRow row)
        {
            var border = row.GetVisualChildren().GetEnumerator();
            border.MoveNext();

            Avalonia.Visual borderContent = border.Current.GetVisualChildren().First();

            var content = borderContent.GetVisualChildren().GetEnumerator();
            while (content.MoveNext())
            {
                if (content.Current is DataGridDetailsPresenter)
                    return content.Current as DataGridDetailsPresenter;

            }
            return null;
        }

        /// <summary>
        /// Looks in each cell of the row for an Expander, either as the cell's Content or as a
        /// visual child of a Border that is the Content; the first one found is returned. Every
        /// child of the presenter is treated as a DataGridCell.
        /// </summary>
        private Expander GetExpanderOfRow(DataGridRow row)
        {
            var cellsPresenter = GetCellsPresrnter(row);
            if (cellsPresenter != null)
            {
                var cellsPresenterEnumerator = cellsPresenter.GetVisualChildren().GetEnumerator();
                if (cellsPresenterEnumerator != null)
                {
                    while (cellsPresenterEnumerator.MoveNext())
                    {
                        if (((cellsPresenterEnumerator.Current as DataGridCell).Content as Border) is Border border)
                        {
                            var borderChildren = border.GetVisualChildren().GetEnumerator();
                            while (borderChildren.MoveNext())
                            {
                                if (borderChildren.Current is Expander expander)
                                    return expander;
                            }
                        }

                        if ((cellsPresenterEnumerator.Current as DataGridCell).Content is Expander primaryExpander)
                            return primaryExpander;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same template path as GetDetailsPresenter, stopping at the first DataGridCellsPresenter.
        /// </summary>
        private DataGridCellsPresenter GetCellsPresrnter(DataGridRow row)
        {
            var border = row.GetVisualChildren().GetEnumerator();
            border.MoveNext();

            Avalonia.Visual borderContent = border.Current.GetVisualChildren().First();

            var content = borderContent.GetVisualChildren().GetEnumerator();
            while (content.MoveNext())
            {
                if (content.Current is DataGridCellsPresenter)
                    return content.Current as DataGridCellsPresenter;

            }
            return null;
        }
        /// <summary>
        /// Depth-first pass over the given rows: each row's expander is closed, and a row with
        /// visible details first has its nested grid collapsed. Only then is ShowHideDetails
        /// called, which hides the details since they are visible, while the nested rows are still
        /// reachable through the details panel.
        /// </summary>
        public void DoCollapse(IEnumerable<Avalonia.Visual> rows)
        {
            foreach (DataGridRow row in rows)
            {
                var expander = GetExpanderOfRow(row);
                if (expander != null)
                {
                    if (expander.IsExpanded)
                        expander.IsExpanded = false;
                }

                if (row.AreDetailsVisible)
                {
                    var device = GetDataGridFromRow(row);
                    if (device != null)
                    {
                        DoCollapse(GetRowsPresenter(device).GetVisualChildren().AsEnumerable<Avalonia.Visual>());
                        (row.DataContext as IDetailed).ShowHideDetails();
                    }
                }
            }
        }
        /// <summary>
        /// Scrolls the main grid to the owning site row for any selection, because rows of lower
        /// levels live in nested grids.
        /// </summary>
        public void ScrollToSelected()
        {
            if (SelectedItem != null)
            {
                tree.ScrollIntoView(SelectedSite, tree.Columns[0]);
            }
        }

        /// <summary>
        /// Depth-first, pre-order search by reference comparison of BindedObject with the item. For
        /// a site with device D whose section holds zone Z, searching Z returns the zone's wrapper
        /// after the site and D fail; a miss gives null.
        /// </summary>
        private TreeViewItemModel GetTreeViewItemModel(IEnumerable<TreeViewItemModel> branch, ISearchable item)
        {
            TreeViewItemModel result = null;
            foreach (TreeViewItemModel subItem in branch)
            {
                if (subItem.BindedObject as ISearchable == item)
                    result = subItem;
                else
                {
                    if (subItem.Children != null && subItem.Children.Count > 0)
                        result = GetTreeViewItemModel(subItem.Children, item);
                    else
                        result = null;
                }
                if (result != null)
                    return result;
            }
            return result;
        }

        /// <summary>
        /// One-shot handler: scrolls to the blink target, starts a 20-step blink only when none is
        /// running, and detaches in finally so it runs once even if scrolling throws.
        /// </summary>
        private void Tree_LayoutUpdated(object sender, EventArgs e)
        {
            try
            {
                tree.ScrollIntoView(tempTreeItemSel, tree.Columns.FirstOrDefault());
                if (BlinkCounter == 0)
                    BlinkCounter = 20;
            }
            catch (Exception exc)
            {
                App.LogService.Print(exc);
            }
            finally
            {
                tree.LayoutUpdated -= Tree_LayoutUpdated;
            }
        }

        /// <summary>
        /// Detaches before expanding, so the expansion's own layout passes do not call this again.
        /// </summary>
        private void TempRow_LayoutUpdated(object sender, EventArgs e)
        {
            tempRow.LayoutUpdated -= TempRow_LayoutUpdated;
            ExpandSite(tempRow);
        }

        /// <summary>
        /// Queues a scroll only when the item is the last site or a child or grandchild of it. The
        /// last site is scrolled to directly, its descendants through ScrollIntoView with null.
        /// Exceptions, such as Last on an empty SitesTree, are logged.
        /// </summary>
        public void ValidateLastItem(TreeViewItemModel treeView)
        {
            if (treeView != null)
            {
                try
                {
                    TreeViewItemModel matchedItem = SitesTree.Last();

                    if (matchedItem == treeView)
                    {
                        App.ShellService.AddAction(() => tree.ScrollIntoView(matchedItem, tree.Columns.FirstOrDefault()));
                    }
                    else
                    {
                        if (matchedItem == treeView.Parent || matchedItem == treeView.Parent.Parent)
                        {
                            App.ShellService.AddAction(() =>
                            {
                                tree.ScrollIntoView(null, tree.Columns.FirstOrDefault());
                            });
                        }
                    }
                }
                catch (Exception e)
                {
                    App.LogService.Print(e);
                }
            }
        }

        /// <summary>
        /// Row being expanded in the current step of the staged expansion; the layout handlers find
        /// it and then pass it on.
        /// </summary>
        DataGridRow tempRow;

        /// <summary>
        /// Targets and nested grids for the staged expansion; each stage runs from a LayoutUpdated
        /// handler so the next nested grid exists before it is searched.
        /// </summary>
        TreeViewItemModel siteToExp;
        TreeViewItemModel devToExp;
        TreeViewItemModel secToExp;
        DataGrid devicesGrid;
        DataGrid sectionsGrid;
        DataGrid zonesGrid;

        /// <summary>
        /// Keeps the site row in view and starts a 20-step blink when none is running; exceptions
        /// are logged and the handler is detached in finally.
        /// </summary>
        private void DevicesGrid_LayoutUpdated(object sender, EventArgs e)
        {
            try
            {
                tree.ScrollIntoView(siteToExp, tree.Columns.FirstOrDefault());
                if (BlinkCounter == 0)
                    BlinkCounter = 20;
            }
            catch (Exception exc)
            {
                App.LogService.Print(exc);
            }
            finally
            {
                sectionsGrid.LayoutUpdated -= DevicesGrid_LayoutUpdated;
            }
        }

        /// <summary>
        /// Runs once after layout. It makes sure the target device's details are shown, scrolls the
        /// site row into view again, finds the device's row in devicesGrid by DataContext and
        /// passes it to ExpandDevice, then detaches from tree.
        /// </summary>
        private void DevicesGrid_LayoutUpdatedToExpandDevice(object sender, EventArgs e)
        {
            tree.ScrollIntoView(siteToExp, tree.Columns.FirstOrDefault());
            if (!devToExp.DetailsVisible)
                devToExp.ShowHideDetails();
            tree.ScrollIntoView(siteToExp, tree.Columns.FirstOrDefault());
            Avalonia.Controls.Primitives.DataGridRowsPresenter rowsPresenter = GetRowsPresenter(devicesGrid);
            bool p(Avalonia.Controls.Control r) => (r as DataGridRow).DataContext == devToExp;

            tempRow = rowsPresenter.Children.FirstOrDefault(p) as DataGridRow;
            ExpandDevice(tempRow);
            tree.LayoutUpdated -= DevicesGrid_LayoutUpdatedToExpandDevice;

        }

        /// <summary>
        /// Same scroll-and-blink handling as the devices stage, detached from sectionsGrid in
        /// finally.
        /// </summary>
        private void SectionsGrid_LayoutUpdated(object sender, EventArgs e)
        {
            try
            {
                tree.ScrollIntoView(siteToExp, tree.Columns.FirstOrDefault());
                if (BlinkCounter == 0)
                    BlinkCounter = 20;
            }
            catch (Exception exc)
            {
                App.LogService.Print(exc);
            }
            finally
            {
                sectionsGrid.LayoutUpdated -= SectionsGrid_LayoutUpdated;
            }
        }

        /// <summary>
        /// Section stage of the expansion: it shows the target section's details, finds its row in
        /// sectionsGrid by DataContext, expands it with ExpandSection and detaches from tree.
        /// </summary>
        private void SectionsGrid_LayoutUpdatedToExpandSection(object sender, EventArgs e)
        {
            tree.ScrollIntoView(siteToExp, tree.Columns.FirstOrDefault());
            if (!secToExp.DetailsVisible)
                secToExp.ShowHideDetails();

            Avalonia.Controls.Primitives.DataGridRowsPresenter sectionsRowsPresenter = GetRowsPresenter(sectionsGrid);
            bool p(Avalonia.Controls.Control r) => (r as DataGridRow).DataContext == secToExp;

            tempRow = sectionsRowsPresenter.Children.FirstOrDefault(p) as DataGridRow;
            ExpandSection(tempRow);
            tree.LayoutUpdated -= SectionsGrid_LayoutUpdatedToExpandSection;

        }

        /// <summary>
        /// Final stage: keeps the site in view and starts the blink if idle, then detaches from
        /// zonesGrid whatever happened.
        /// </summary>
        private void ZonesGrid_LayoutUpdated(object sender, EventArgs e)
        {
            try
            {
                tree.ScrollIntoView(siteToExp, tree.Columns.FirstOrDefault());
                if (BlinkCounter == 0)
                    BlinkCounter = 20;
            }
            catch (Exception exc)
            {
                App.LogService.Print(exc);
            }
            finally
            {
                zonesGrid.LayoutUpdated -= ZonesGrid_LayoutUpdated;
            }
        }
    }
}
