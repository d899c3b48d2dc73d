/*
 * Drives a device, section and zone tree: it mirrors the data service's device collection,
 * optionally narrowed by a name filter, into root TreeViewItemModel items, and it spreads one
 * selection across SelectedItem, the typed Selected* properties and the three tree-row selections,
 * with UpdateSelection dropping a section or zone that no longer belongs to the selected device.
 * Command methods check the selection and the device's online and armed state before opening a
 * modal window or sending a request, and server replies come back through
 * ResponseService_AfterResponseHandled. SelectFinded uses one-shot LayoutUpdated handlers on the
 * cached grid to open a target's parents, scroll to it and make it blink.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Collections.ObjectModel;
using ReactiveUI;

using ArmCross.Models;
using ArmCross.Interfaces;
using ArmCross.Utils;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Services.HotkeyService;
using ArmCross.ViewModels;
using ArmCross.Utils.ErrorHandler;

using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Controls.Primitives;
using ArmCross.Services.DataService;
using ArmCross.Services;
using ArmCross.Services.UIService;
using HotkeyService = ArmCross.Services.HotkeyService;

namespace ArmCross.Views.CustomTreeView
{
    public partial class DevicesTreeViewModel : ViewModelBase, IHotkeyRoot, IDisposable, ISearchableCollectionHolder, ISelectFirst
    {
        /// <summary>
        /// Re-reads App.DataService.Devices on every access, so this is the live shared collection;
        /// with no filter, Devices refers to this same instance.
        /// </summary>
        private ObservableCollection<DeviceModel> _notFilteredDevices
        {
            get { return App.DataService.Devices; }            
        }

        /// <summary>
        /// Only FilterText writes this field. Assigning it does not change the list; the list
        /// changes only when Filter() runs.
        /// </summary>
        private string _filterText;

        /// <summary>
        /// Setting a new value only raises the change; Filter must be called to apply it.
        /// </summary>
        public string FilterText
        {
            get { return _filterText; }
            set { this.RaiseAndSetIfChanged(ref _filterText, value); }
        }

        /// <summary>
        /// Rebuilds the root tree from a filtered view of the devices. Order matters: Devices is
        /// reassigned first because BuildDeviceTree reads it, and old root items lose their
        /// OnTreeItemsChanged handler before Clear so discarded items stop calling into the view.
        /// Devices is a plain auto property, so its change and the count text are raised by hand at
        /// the end.
        /// </summary>
        public void Filter()
        {
            // An empty or null filter restores the shared collection itself. Otherwise a new
            // snapshot holds the devices whose Name contains the text under string.Contains'
            // ordinal, case-sensitive match: "ab" keeps "Lab-1" but not "AB-2". The snapshot is a
            // separate collection built once from a list.
            Devices = string.IsNullOrEmpty(_filterText) ? _notFilteredDevices : new ObservableCollection<DeviceModel>(_notFilteredDevices.Where(t => t.Name.Contains(_filterText)).ToList());
            // Unhooks each discarded root item; without this, the cleared items would keep
            // forwarding tree changes to the view's AdjustAfterChange.
            foreach (TreeViewItemModel oldItem in DevicesTree)
                oldItem.OnTreeItemsChanged -= TreeItem_OnTreeItemsChanged;
            DevicesTree.Clear();
            BuildDeviceTree();
            RaisePropertyChanged(nameof(Devices));
            RaisePropertyChanged(nameof(DevicesCount));
        }

        /// <summary>
        /// Holds either the shared device collection or a filtered snapshot of it. DevicesCount,
        /// SelectFirstItem, the owner lookups in SelectedSection and SelectedZone, and the reboot
        /// lookup for EVENT packets all read this property.
        /// </summary>
        public ObservableCollection<DeviceModel> Devices { get; set; }

        ObservableCollection<TreeViewItemModel> devicesTree;
        /// <summary>
        /// Root tree items, one per device in Devices, in the order they were built or added.
        /// BuildDeviceTree, Filter and Devices_CollectionChanged keep it in step with the devices.
        /// </summary>
        public ObservableCollection<TreeViewItemModel> DevicesTree
        {
            get { return devicesTree; }
            set { this.RaiseAndSetIfChanged(ref devicesTree, value); }
        }

        /// <summary>
        /// Backing field for the device-level row selection. ChangeSelection and the other two
        /// tree-selection setters write it directly, which clears it without running this setter.
        /// </summary>
        public TreeViewItemModel selectedTreeDevice;
        public TreeViewItemModel SelectedTreeDevice
        {
            get { return selectedTreeDevice; }
            // When the latest click landed on a device row, the section and zone rows are cleared
            // through their fields. Their setters do not run, so SelectedSection and SelectedZone
            // are not touched from here; only change notifications are raised.
            set
            {
                if(clickedItem?.BindedObject is DeviceModel)
                {
                    selectedTreeZone = null;
                    selectedTreeSection = null;
                    RaisePropertyChanged(nameof(SelectedTreeZone));
                    RaisePropertyChanged(nameof(SelectedTreeSection));
                }                
                this.RaiseAndSetIfChanged(ref selectedTreeDevice, value);
                // Feeds the bound model into SelectedDevice, which updates SelectedItem and
                // re-checks the selection. A null row, or a row bound to something other than a
                // device, sets SelectedDevice to null.
                SelectedDevice = value?.BindedObject as DeviceModel;
            }
        }

        public TreeViewItemModel selectedTreeSection;
        /// <summary>
        /// Same pattern as SelectedTreeDevice at the section level: a click on a section clears the
        /// device and zone rows, and the bound SectionModel, or null, goes to SelectedSection.
        /// </summary>
        public TreeViewItemModel SelectedTreeSection
        {
            get { return selectedTreeSection; }
            set
            {
                if (clickedItem?.BindedObject is SectionModel)
                {
                    selectedTreeDevice = null;
                    selectedTreeZone = null;
                    RaisePropertyChanged(nameof(SelectedTreeZone));
                    RaisePropertyChanged(nameof(SelectedTreeDevice));
                }
                this.RaiseAndSetIfChanged(ref selectedTreeSection, value);
                SelectedSection = value?.BindedObject as SectionModel;
            }
        }

        public TreeViewItemModel selectedTreeZone;
        /// <summary>
        /// Zone-level counterpart: a click on a zone clears the device and section rows, and the
        /// bound ZoneModel, or null, goes to SelectedZone, which also refreshes SwitchTip.
        /// </summary>
        public TreeViewItemModel SelectedTreeZone
        {
            get { return selectedTreeZone; }
            set
            {
                if (clickedItem?.BindedObject is ZoneModel)
                {
                    selectedTreeSection = null;
                    selectedTreeDevice = null;
                    RaisePropertyChanged(nameof(SelectedTreeSection));
                    RaisePropertyChanged(nameof(SelectedTreeDevice));
                }
                this.RaiseAndSetIfChanged(ref selectedTreeZone, value);
                SelectedZone = value?.BindedObject as ZoneModel;
            }
        }

        /// <summary>
        /// The single selected object (a device, section, zone or null) from which the three typed
        /// selections are derived.
        /// </summary>
        private object selectedItem;
        public object SelectedItem
        {
            get { return selectedItem; }
            // The setter writes the typed backing fields rather than their properties, because
            // those properties assign SelectedItem themselves and would recurse. Ancestors come
            // from the Parent links: selecting zone Z in section S of device D leaves selectedZone
            // = Z, selectedSection = S and selectedDevice = D, while selecting D clears the
            // section and zone. An object of any other type leaves the typed fields as they were.
            set
            {                
                if (value == null)
                {
                    selectedDevice = null;
                    selectedSection = null;
                    selectedZone = null;
                }
                else
                {
                    if (value is DeviceModel)
                    {
                        selectedDevice = value as DeviceModel;
                        selectedSection = null;
                        // Choosing a device also clears the section-level row field, with no
                        // notification raised here.
                        selectedTreeSection = null;
                        selectedZone = null;
                    }

                    if (value is SectionModel)
                    {
                        selectedSection = value as SectionModel;
                        selectedDevice = selectedSection.Parent;
                        selectedZone = null;
                    }

                    if (value is ZoneModel)
                    {
                        selectedZone = value as ZoneModel;
                        selectedSection = selectedZone.Parent;
                        selectedDevice = selectedSection.Parent;
                    }
                }
                // The typed fields are already updated when this raises, so handlers reacting to
                // SelectedItem see a consistent device, section and zone.
                this.RaiseAndSetIfChanged(ref selectedItem, value);

                // These computed flags hold no state of their own and read SelectedItem or
                // SelectedDevice, so each is re-raised here to refresh bound menus and buttons.
                RaisePropertyChanged(nameof(IsDevice));
                RaisePropertyChanged(nameof(IsSection));
                RaisePropertyChanged(nameof(IsZone));
                RaisePropertyChanged(nameof(IsSwitchVisible));
                RaisePropertyChanged(nameof(IsUarmFunctionsVisible));
                RaisePropertyChanged(nameof(IsManualRelay));
                RaisePropertyChanged(nameof(CanJumpToSite));
                RaisePropertyChanged(nameof(DeviceAssignedToSite));
                RaisePropertyChanged(nameof(CanApplyUpdate));
                // Re-validates the hierarchy and raises the three typed properties, whose fields
                // were changed silently above.
                UpdateSelection();
            }
        }

        /// <summary>
        /// Selects the first device through SelectedItem so the typed fields and flags follow.
        /// Enumerable.First throws InvalidOperationException when Devices is empty.
        /// </summary>
        public void SelectFirstItem()
        {
            SelectedItem = Devices.First();
        }

        /// <summary>
        /// Enforces the hierarchy: a zone stays selected only with a section and a device, and each
        /// must belong to its parent. Example: with device D selected and a section S still set
        /// from another device, S is not in D.Sections, so both the section and the zone are
        /// cleared. If S belongs to D but the zone is not in S.Zones, only the zone is cleared.
        /// Notifications are raised whether or not anything changed.
        /// </summary>
        private void UpdateSelection()
        {
            if (SelectedDevice != null)
            {
                if (SelectedSection != null)
                {
                    // Membership is checked by reference (==) against the device's Sections here,
                    // and against the section's Zones below.
                    if (!SelectedDevice.Sections.Any(s => s == SelectedSection))
                    {
                        selectedSection = null;
                        selectedZone = null;
                    }
                    else
                    if (!SelectedSection.Zones.Any(z => z == SelectedZone))
                        selectedZone = null;
                }
                else
                    selectedZone = null;
            }
            else
            {
                // With no device there can be no valid section or zone.
                selectedSection = null;
                selectedZone = null;
            }
            RaisePropertyChanged(nameof(SelectedDevice));
            RaisePropertyChanged(nameof(SelectedSection));
            RaisePropertyChanged(nameof(SelectedZone));
        }

        /// <summary>
        /// Backing field for SelectedDevice. SelectedItem, UpdateSelection and the section and zone
        /// setters also write it directly.
        /// </summary>
        DeviceModel selectedDevice;
        public DeviceModel SelectedDevice
        {
            get { return selectedDevice; }
            // Order: the field is stored first. SelectedItem then re-derives the section and zone,
            // clearing them for a device and clearing all three for null. Last, UpdateSelection
            // raises the typed properties. The SelectedItem setter writes only fields, so this
            // does not loop.
            set
            {
                this.RaiseAndSetIfChanged(ref selectedDevice, value);
                SelectedItem = value;
                UpdateSelection();
            }
        }

        SectionModel selectedSection;
        public SectionModel SelectedSection
        {
            get { return selectedSection; }
            set
            {
                // The owning device is looked up among the shown Devices before the section is
                // stored. The SelectedItem assignment that follows then sets the device again from
                // the section's Parent. A null value skips the lookup, and SelectedItem = null
                // clears everything.
                if (value != null)
                    selectedDevice = Devices.FirstOrDefault(d => d.Sections.Any(s => s == value));
                this.RaiseAndSetIfChanged(ref selectedSection, value);                                
                SelectedItem = value;
                UpdateSelection();
            }
        }

        ZoneModel selectedZone;
        /// <summary>
        /// Setting a zone first finds its device among the shown Devices by scanning each section's
        /// Childrens, then finds its section in that device's Childrens. SwitchTip is updated next,
        /// and SelectedItem then re-derives the ancestors from the Parent links.
        /// </summary>
        public ZoneModel SelectedZone
        {
            get { return selectedZone; }
            set
            {
                if(value != null)
                {
                    selectedDevice = Devices.FirstOrDefault(d => d.Sections.Any(s => s.Childrens.Any(z => z == value)));
                    if (SelectedDevice != null)
                        selectedSection = SelectedDevice.Childrens.FirstOrDefault(s => s.Childrens.Any(z => z == value));

                    // SwitchTip keeps its previous text when the zone has no SwitchData.
                    if(value.SwitchData != null)
                    {
                        // Exactly one row holding exactly one item shows that item's ContentStr as
                        // the tip. Anything else, such as two rows or one row with three items,
                        // shows the localized "control" text. Rows[0] is only indexed after Count
                        // == 1 is checked, so an empty Rows list goes to the else branch.
                        if (value.SwitchData.Rows.Count == 1 && value.SwitchData.Rows[0].Items.Count == 1)
                            SwitchTip = value.SwitchData.Rows[0].Items[0].ContentStr;
                        else
                            SwitchTip = App.StringResourcesService["control"];
                    }
                    
                }
                this.RaiseAndSetIfChanged(ref selectedZone, value);
                SelectedItem = value;
                UpdateSelection();
            }
        }

        bool isContextMenuVisible;
        public bool IsContextMenuVisible
        {
            get { return isContextMenuVisible; }
            set { this.RaiseAndSetIfChanged(ref isContextMenuVisible, value); }
        }

        bool isDeviceSelected;
        public bool IsDeviceSelected
        {
            get { return isDeviceSelected; }
            set { this.RaiseAndSetIfChanged(ref isDeviceSelected, value); }
        }

        bool isSectionSelected;
        public bool IsSectionSelected
        {
            get { return isSectionSelected; }
            set { this.RaiseAndSetIfChanged(ref isSectionSelected, value); }
        }

        /// <summary>
        /// IsManualRelay reads this flag rather than SelectedItem, so the manual relay state holds
        /// only while this flag is true.
        /// </summary>
        bool isZoneSelected;
        public bool IsZoneSelected
        {
            get { return isZoneSelected; }
            set { this.RaiseAndSetIfChanged(ref isZoneSelected, value); }
        }

        /// <summary>
        /// Mirrors ConfigurationService.App_CanChangeTimeout; it is set in the constructor and
        /// again whenever the configuration is saved.
        /// </summary>
        bool isDeviceTimeoutVisible;
        public bool IsDeviceTimeoutVisible
        {
            get { return isDeviceTimeoutVisible; }
            set { this.RaiseAndSetIfChanged(ref isDeviceTimeoutVisible, value); }
        }

        /// <summary>
        /// Only a zone or section selection can show the stop-fire action. A zone qualifies when
        /// the low 8 bits of Detector equal 1, so 1 and 257 (0x101) pass while 2 does not. A
        /// section qualifies when Detector equals SectionDetector.Fire or
        /// SectionDetector.FireDoubleRun. Devices never qualify.
        /// </summary>
        public bool StopFireAlarmVisible
        {
            get { return (SelectedItem is ZoneModel && ((SelectedItem as ZoneModel).Detector & 255) == 1) || (SelectedItem is SectionModel && ((SelectedItem as SectionModel).Detector == (uint)SectionDetector.Fire || (SelectedItem as SectionModel).Detector == (uint)SectionDetector.FireDoubleRun)); }
        }

        /// <summary>
        /// Shown for a zone whose Detector is 13, the same value that Switch and DeviceScripts test
        /// for.
        /// </summary>
        public bool IsSwitchVisible
        {
            get { return SelectedItem is ZoneModel && (SelectedItem as ZoneModel).Detector == 13; }
        }

        /// <summary>
        /// Needs both a device selection and ThirdPartyServices_UarmSupport in the configuration;
        /// it is re-raised when either one changes.
        /// </summary>
        public bool IsUarmFunctionsVisible
        {
            get { return IsDevice && App.ConfigurationService.ThirdPartyServices_UarmSupport; }
        }

        /// <summary>
        /// Needs the IsZoneSelected flag, a selected zone, and a zone Detector of 23.
        /// </summary>
        public bool IsManualRelay
        {
            get { return IsZoneSelected && SelectedZone != null && SelectedZone.Detector == 23; }
        }

        /// <summary>
        /// Two routes grant updates. The first is OrgAdmin together with Engineer or
        /// NotDomainEngineer, regardless of configuration. The second is Engineer or
        /// NotDomainEngineer when Engineer_CanGetUpdate is enabled. Example: OrgAdmin alone gives
        /// false; Engineer with Engineer_CanGetUpdate off gives false, and with it on gives true.
        /// Roles are tested with Enum.HasFlag, so extra roles do not hurt.
        /// </summary>
        public bool CanUpdateDevice
        {
            get
            {
                return (App.DataService.Roles.Roles.HasFlag(RolesEnum.OrgAdmin) && (App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer) || App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer))) ||
                    ((App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer) || App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer)) && App.ConfigurationService.Engineer_CanGetUpdate);
            }
        }

        /// <summary>
        /// True only when a device is selected, it carries an active affect with Class 8, Reason 7,
        /// Detector 8 and Active 1, and CanUpdateDevice holds. It is re-raised on selection, on
        /// configuration save and after each EVENT response.
        /// </summary>
        public bool CanApplyUpdate
        {
            get 
            {
                return
                    SelectedDevice != null &&
                    SelectedDevice.Affects.Any(a => a.Class == 8 && a.Reason == 7 && a.Detector == 8 && a.Active == 1)
                    &&
                    CanUpdateDevice;
            }
        }

        /// <summary>
        /// The type test already rules out null; the same holds for IsSection and IsZone.
        /// </summary>
        public bool IsDevice
        {
            get
            {
                return SelectedItem != null && SelectedItem is DeviceModel;
            }
        }

        /// <summary>
        /// Arming applies to devices and sections; Arm and Disarm send nothing for a zone
        /// selection.
        /// </summary>
        public bool CanArm
        {
            get
            {
                return IsDevice || IsSection;
            }
        }

        public bool IsSection
        {
            get
            {
                return SelectedItem != null && SelectedItem is SectionModel;
            }
        }

        public bool IsZone
        {
            get
            {
                return SelectedItem != null && SelectedItem is ZoneModel;
            }
        }

        /// <summary>
        /// Uses the same test as IsDevice; JumpToSite itself also needs the device to have a site.
        /// </summary>
        public bool CanJumpToSite
        {
            get
            {
                return SelectedItem is DeviceModel;
            }
        }

        /// <summary>
        /// Reads SelectedDevice, which the SelectedItem setter has set to the same device whenever
        /// IsDevice is true. It is re-raised after successful site assign and revoke responses.
        /// </summary>
        public bool DeviceAssignedToSite
        {
            get 
            {
                return IsDevice && SelectedDevice.Sites.Count > 0;
            }
        }

        string switchTip;
        public string SwitchTip
        {
            get { return switchTip; }
            set { this.RaiseAndSetIfChanged(ref switchTip, value); }
        }

        /// <summary>
        /// Counts Devices, so under a filter it reports only the matching devices. The "totalX"
        /// resource supplies the format, with the count as argument 0. It is re-raised after Filter
        /// and whenever the data service reports a device status change.
        /// </summary>
        public string DevicesCount
        {
            get { return string.Format(App.StringResourcesService["totalX"], Devices.Count); }
        }

        double indNumDevColWidth;
        /// <summary>
        /// Setting the device column width cascades: the section column becomes 14 narrower, and
        /// the zone column is 9 wider than the section column. Example: 60 gives sections 46 and
        /// zones 55, which is 5 narrower than devices.
        /// </summary>
        public double IndNumDevColWidth
        {
            get { return indNumDevColWidth; }
            set { this.RaiseAndSetIfChanged(ref indNumDevColWidth, value); IndNumSecColWidth = value - 14; }
        }

        double indNumSecColWidth;
        public double IndNumSecColWidth
        {
            get { return indNumSecColWidth; }
            set { this.RaiseAndSetIfChanged(ref indNumSecColWidth, value); IndNumZonColWidth = value + 9; }
        }

        double indNumZonColWidth;
        public double IndNumZonColWidth
        {
            get { return indNumZonColWidth; }
            set { this.RaiseAndSetIfChanged(ref indNumZonColWidth, value); }
        }

        /// <summary>
        /// One-shot 150 ms timer (AutoReset is false). Each positive BlinkCounter value restarts
        /// it, and each tick lowers the counter by one.
        /// </summary>
        public System.Timers.Timer timer;
        int blinkCounter;
        /// <summary>
        /// Blinks the row in tempTreeItemSel. On each positive value the row is selected when the
        /// value is odd and deselected when it is even, then the timer restarts. Starting at 20
        /// gives 20 toggles about 150 ms apart, roughly 3 seconds, ending on 1 (selected). At 0
        /// nothing toggles and the timer is not restarted, so the blink stops with the row
        /// selected. tempTreeItemSel must be set, as SelectFinded does, before any positive value
        /// arrives.
        /// </summary>
        public int BlinkCounter
        {
            get { return blinkCounter; }
            set
            {
                if (value > 0)
                {
                    if(value%2 != 0)
                    {
                        // These assignments go through the SelectedTree* setters, whose
                        // clear-other-rows branch runs only when clickedItem holds a matching
                        // object, and from there into the typed Selected* properties.
                        if (tempTreeItemSel.BindedObject is DeviceModel)
                            SelectedTreeDevice = tempTreeItemSel;
                        else if (tempTreeItemSel.BindedObject is SectionModel)
                            SelectedTreeSection = tempTreeItemSel;
                        else if (tempTreeItemSel.BindedObject is ZoneModel)
                            SelectedTreeZone = tempTreeItemSel;
                    }                       
                    else
                    {
                        if (tempTreeItemSel.BindedObject is DeviceModel)
                            SelectedTreeDevice = null;
                        else if (tempTreeItemSel.BindedObject is SectionModel)
                            SelectedTreeSection = null;
                        else if (tempTreeItemSel.BindedObject is ZoneModel)
                            SelectedTreeZone = null;
                    }                        

                    timer.Start();
                }
                this.RaiseAndSetIfChanged(ref blinkCounter, value);
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread when no SynchronizingObject
        /// is set. The decrement, and the selection change it triggers, is therefore queued to the
        /// UI thread through ShellService.AddAction.
        /// </summary>
        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            App.ShellService.AddAction(() => BlinkCounter--);
        }

        /// <summary>
        /// Constructor order matters: Devices points at the shared collection before its
        /// CollectionChanged handler is attached and before BuildDeviceTree reads it, and the timer
        /// and an empty DevicesTree exist before the first build. Response, configuration-saved and
        /// device-status handlers are attached to the App services here; Dispose detaches the
        /// response handler.
        /// </summary>
        public DevicesTreeViewModel() : base()
        {            
            Devices = _notFilteredDevices;

            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            App.ConfigurationService.SavedConfiguration += ConfigurationService_SavedConfiguration;

            IsDeviceTimeoutVisible = App.ConfigurationService.App_CanChangeTimeout;
            App.DataService.OnDevicesStatusChangedHandler += DataService_OnDevicesStatusChangedHandler;
            // Attached to the shared collection, which is the instance Devices holds at this
            // moment.
            Devices.CollectionChanged += Devices_CollectionChanged;

            timer = new System.Timers.Timer(150) { AutoReset = false };
            timer.Elapsed += Timer_Elapsed;

            DevicesTree = new ObservableCollection<TreeViewItemModel>();
            BuildDeviceTree();
        }

        /// <summary>
        /// Mirrors additions and removals in the device collection onto the root tree items. A
        /// removed device loses its root item and that item's OnTreeItemsChanged handler. An added
        /// device gets a new root item appended at the end, whatever its index in the collection.
        /// Other actions, such as Reset, Move or Replace, are not mirrored.
        /// </summary>
        private void Devices_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if(e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (DeviceModel deletedDev in e.OldItems)
                {
                    TreeViewItemModel item = DevicesTree.FirstOrDefault(s => s.BindedObject == deletedDev);
                    if (item != null)
                        item.OnTreeItemsChanged -= TreeItem_OnTreeItemsChanged;

                    // When no root item matched, item is null, and
                    // ObservableCollection.Remove(null) finds nothing and returns false.
                    DevicesTree.Remove(item);                    
                }
            }
            else if(e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (DeviceModel newDev in e.NewItems)
                {
                    TreeViewItemModel item = new TreeViewItemModel(newDev);
                    item.OnTreeItemsChanged += TreeItem_OnTreeItemsChanged;
                    DevicesTree.Add(item);
                }
            }
             // DevicesTree is still the same instance, so this notification is raised explicitly
             // after every collection change, including actions that were not mirrored.
             RaisePropertyChanged(nameof(DevicesTree));
        }

        /// <summary>
        /// Appends one root item per device in Devices without clearing first. Callers start from
        /// an empty DevicesTree (the constructor) or clear it beforehand (Filter).
        /// </summary>
        private void BuildDeviceTree()
        {
            foreach (var device in Devices)
            {
                TreeViewItemModel devItem = new TreeViewItemModel(device);
                devItem.OnTreeItemsChanged += TreeItem_OnTreeItemsChanged;
                DevicesTree.Add(devItem);
            }
        }

        /// <summary>
        /// Forwards a root item's change notice to the view's AdjustAfterChange. UserControl must
        /// be a DevicesTreeViewGrid by the time any item raises the event.
        /// </summary>
        private void TreeItem_OnTreeItemsChanged(TreeItemsChangedEventArgs args)
        {
            (UserControl as DevicesTreeViewGrid).AdjustAfterChange(args);
        }

        /// <summary>
        /// Sends a cancel-fire request for the selected section or zone, and does nothing for a
        /// device or an empty selection. The request goes out only when the parents resolve and the
        /// section or zone carries an affect whose Class is between 0 and 3 inclusive. For example,
        /// an affect of Class 2 sends it, while affects of only Class 5 just write the log line.
        /// </summary>
        public void StopFireAlarm()
        {
            SectionModel? section = SelectedItem as SectionModel;
            if(section != null)
            {
                DeviceModel? dev = section?.Parent;
                // A section without a Parent, or without a matching affect, takes the logging
                // branch.
                if (section != null && dev != null && section.Affects.Any(item => item.Class >= 0 && item.Class <= 3))
                {
                    App.RequestService.CancelFire(dev.Id, section.Id);
                }
                else
                {
                    App.LogService.Print($"Something went wrong when trying to send a command to stop fire alarm in the section: Section or Device is null");
                }
            }
            else
            {
                ZoneModel? zone = SelectedItem as ZoneModel;
                if(zone != null)
                {
                    // The section and device come from the Parent chain, so a zone whose Parent is
                    // null ends in the logging branch.
                    SectionModel? sec = zone?.Parent;
                    DeviceModel? dev = sec?.Parent;
                    if (sec != null && dev != null && zone != null && zone.Affects.Any(item => item.Class >= 0 && item.Class <= 3))
                    {
                        // The zone request carries all three ids, device first.
                        App.RequestService.CancelFire(dev.Id, sec.Id, zone.Id);
                    }
                    else
                    {
                        App.LogService.Print($"Something went wrong when trying to send a command to stop fire alarm in the zone: Section,Device or Zone is null");
                    }
                }
            }
        }

        /// <summary>
        /// Status changes can alter what DevicesCount shows, so it is re-raised.
        /// </summary>
        private void DataService_OnDevicesStatusChangedHandler()
        {
            RaisePropertyChanged(nameof(DevicesCount));
        }

        /// <summary>
        /// Re-reads the configuration-dependent flags after a save; the same notifications
        /// re-evaluate the role checks in CanUpdateDevice and CanApplyUpdate.
        /// </summary>
        private void ConfigurationService_SavedConfiguration(object? sender, string e)
        {
            IsDeviceTimeoutVisible = App.ConfigurationService.App_CanChangeTimeout;
            RaisePropertyChanged(nameof(IsUarmFunctionsVisible));
            RaisePropertyChanged(nameof(CanUpdateDevice));
            RaisePropertyChanged(nameof(CanApplyUpdate));
        }

        /// <summary>
        /// Reacts to server replies by their Query name. A Result above 0 counts as success here
        /// and anything else as failure, with ErrorHandler.GetErrorMessage turning the code into
        /// text. Message boxes and most refreshes are queued through ShellService.AddAction so they
        /// run on the UI thread. Any exception, including a packet that EventModel.ParseModel
        /// cannot parse, is logged and not passed back to the response service.
        /// </summary>
        private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
        {
            try
            {
                switch (response.Query)
                {
                    // Outcome of a domain revoke: it only informs the user, and the device list is
                    // not changed here.
                    case "DEVICE_REVOKE_DOMAIN":
                        if (response.Result > 0)
                            App.ShellService.AddAction(() =>
                            {
                                MB.Show(App.StringResourcesService["deviceUnassignedFromDomain"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information, null);
                            });
                        else
                            App.ShellService.AddAction(() => MB.Show($"{App.StringResourcesService["deviceNotUnassignedFromDomain"]}. {App.StringResourcesService["error"]}: {ErrorHandler.GetErrorMessage(response.Result)}", App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null));
                        break;

                    // Outcome of a site revoke; on success, DeviceAssignedToSite is re-evaluated
                    // after the message box call inside the same queued action.
                    case "DEVICE_REVOKE_SITE":
                        if (response.Result > 0)
                            App.ShellService.AddAction(() =>
                            {
                                MB.Show(App.StringResourcesService["deviceUnassignedFromSite"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information, null);
                                RaisePropertyChanged(nameof(DeviceAssignedToSite));
                            });
                        else
                            App.ShellService.AddAction(() => MB.Show($"{App.StringResourcesService["deviceNotUnassignedFromSite"]}. {App.StringResourcesService["error"]}: {ErrorHandler.GetErrorMessage(response.Result)}", App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null));
                        break;
                    // Only success is handled here: DeviceAssignedToSite is refreshed, no message
                    // is shown, and a failed result does nothing.
                    case "DEVICE_ASSIGN_SITE":
                        if (response.Result > 0)
                            App.ShellService.AddAction(() => RaisePropertyChanged(nameof(DeviceAssignedToSite)));
                        break;

                    // VCMK_SET, VCMK_DEL and VCMK_UPDATE follow the same success/failure pattern,
                    // appending the error text after a colon.
                    case "VCMK_SET":
                        if (response.Result > 0)
                            App.ShellService.AddAction(() => MB.Show(App.StringResourcesService["deviceAssignedToVcmkSuccess"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information, null));
                        else
                            App.ShellService.AddAction(() => MB.Show(App.StringResourcesService["deviceAssignedToVcmkFail"] + ": " + ErrorHandler.GetErrorMessage(response.Result), App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null));
                        break;
                    case "VCMK_DEL":
                        if (response.Result > 0)
                            App.ShellService.AddAction(() => MB.Show(App.StringResourcesService["deviceUnassignedFromVcmk"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information, null));
                        else
                            App.ShellService.AddAction(() => MB.Show(App.StringResourcesService["deviceNotUnassignedFromVcmk"] + ": " + ErrorHandler.GetErrorMessage(response.Result), App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null));
                        break;
                    // Three outcomes: a positive Result reports the device as assigned, 0 reports
                    // it as not assigned (both are informational), and a negative value reports a
                    // failed status request.
                    case "VCMK_GET":
                        if (response.Result > 0)
                            App.ShellService.AddAction(() => MB.Show(App.StringResourcesService["deviceAssignedToVcmk"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information, null));
                        else if(response.Result == 0) 
                            App.ShellService.AddAction(() => MB.Show(App.StringResourcesService["deviceNotAssignedToVcmk"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information, null));
                        else
                            App.ShellService.AddAction(() => MB.Show(App.StringResourcesService["VcmkStatusRequestFail"] + ": " + ErrorHandler.GetErrorMessage(response.Result), App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null));
                        break;
                    case "VCMK_UPDATE":
                        if (response.Result > 0)
                            App.ShellService.AddAction(() => MB.Show(App.StringResourcesService["VcmkUpdated"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information, null));
                        else
                            App.ShellService.AddAction(() => MB.Show(App.StringResourcesService["VcmkUpdateFail"] + ": " + ErrorHandler.GetErrorMessage(response.Result), App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null));
                        break;
                    // A script change can affect which zones show a switch, so IsSwitchVisible is
                    // re-evaluated on the UI thread.
                    case "DEVICE_SCRIPT_UPD":
                    case "DEVICE_SCRIPT_ADD":
                        App.ShellService.AddAction(() => RaisePropertyChanged(nameof(IsSwitchVisible)));
                        break;
                    // Every EVENT packet refreshes the update flags. One specific event (Class 5,
                    // Reason 1, Active 2, Detector 19) makes the matching device run AfterReboot
                    // on the UI thread. CanUpdateDevice is raised directly on the calling thread
                    // rather than queued.
                    case "EVENT":
                        RaisePropertyChanged(nameof(CanUpdateDevice));
                        // once AffectService has put the event's state on the device (it queues that on the UI thread as well)
                        App.ShellService.AddAction(() => RaisePropertyChanged(nameof(CanApplyUpdate)));
                        EventModel model = EventModel.ParseModel(packet);
                        if(model.Class == 5 && model.Reason == 1 && model.Active == 2 && model.Detector == 19)
                        {
                            // The device is looked up in Devices, so under an active filter only a
                            // shown device is found.
                            DeviceModel dev = Devices.FirstOrDefault(d => d.Id == model.DeviceId);
                            if (dev != null)
                                App.ShellService.AddAction(() => dev.AfterReboot());
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                App.LogService.Print(ex);
            }
        }

        /// <summary>
        /// Opens the assign-device dialog modally over the main window and hands the window to its
        /// view model through ui. ShowDialog's task is not awaited, so the method returns at once.
        /// </summary>
        public void AssignDevice()
        {
            AssignDeviceToDomainWindow window = new AssignDeviceToDomainWindow {DataContext = new AssignDeviceToDomainViewModel()};
            (window.DataContext as AssignDeviceToDomainViewModel).ui = window;
            window.ShowDialog(App.MainWindow);
        }

        /// <summary>
        /// Needs a selected device whose NotArmed is exactly true, then asks for confirmation.
        /// After Yes, the domain revoke request is sent, and for a NotDomainEngineer it also
        /// carries the device's DomainId. The outcome arrives later as a DEVICE_REVOKE_DOMAIN
        /// response. Each failed check shows its own error box instead.
        /// </summary>
        public async void RevokeDevice(DeviceModel? device)
        {
            if (SelectedDevice != null)
            {
                if (SelectedDevice.NotArmed == true)
                {
                    MessageBoxResult question = await MB.Show(App.StringResourcesService["qUnassignDeviceFromDomain"], App.StringResourcesService["confirmation"], MessageBoxButton.YesNo, MessageBoxImage.Question, null);
                    if (question == MessageBoxResult.Yes)
                    {
                        if(App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer))
                            App.RequestService.RevokeDeviceFromDomain(SelectedDevice.Id, SelectedDevice.DomainId);
                        else
                            App.RequestService.RevokeDeviceFromDomain(SelectedDevice.Id);
                    }
                        
                }
                else
                    await MB.Show(App.StringResourcesService["deviceArmed"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
            }
            else
                await MB.Show(App.StringResourcesService["selectDevice"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
        }

        /// <summary>
        /// Opens the assign-to-site dialog, pre-filling its device when one is selected; without a
        /// selection the dialog opens empty.
        /// </summary>
        public void AssignToSite()
        {
            AssignDeviceToSiteWindow window = new AssignDeviceToSiteWindow { DataContext = new AssignDeviceToSiteViewModel() };
            (window.DataContext as AssignDeviceToSiteViewModel).ui = window;
            if(SelectedDevice != null)
                (window.DataContext as AssignDeviceToSiteViewModel).SelectedDevice = SelectedDevice;
            window.ShowDialog(App.MainWindow);            
        }

        /// <summary>
        /// Needs a selected, disarmed device. When DeviceSites links it to more than one distinct
        /// site, a window lets the user choose. Otherwise Revoke handles the single site, or
        /// reports that none is assigned. Example: rows for sites A, A and B count as 2 and open
        /// the window, while rows A and A count as 1 and go to Revoke. The message boxes here are
        /// not awaited.
        /// </summary>
        public void RevokeFromSite()
        {
            if (SelectedDevice != null)
            {
                if (SelectedDevice.NotArmed == true)
                {
                    if (App.DataService.DeviceSites.Where(ds => ds.DeviceId == SelectedDevice.Id).Select(d => d.Site).Distinct().Count() > 1)
                    {
                        RevokeDeviceFromSiteWindow revokeFromSiteWindow = new RevokeDeviceFromSiteWindow() { DataContext = new RevokeDeviceFromSiteViewModel(SelectedDevice) };
                        (revokeFromSiteWindow.DataContext as RevokeDeviceFromSiteViewModel).ui = revokeFromSiteWindow;
                        revokeFromSiteWindow.ShowDialog(App.MainWindow);
                    }                        
                    else
                    {
                        Revoke(SelectedDevice);
                    }
                }
                else
                    MB.Show(App.StringResourcesService["deviceArmed"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);

            }
            else
                MB.Show(App.StringResourcesService["selectDevice"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
        }

        /// <summary>
        /// Set by Revoke to the DataService.Sites entry that has the same Id as the site being
        /// revoked.
        /// </summary>
        SiteModel siteRevokeFrom;

        /// <summary>
        /// Revokes the device from the first entry in its Sites list, after a Yes/No confirmation
        /// that names that site. A device with no sites gets an error message instead. For
        /// NotDomainEngineer users the request also carries the device's DomainId.
        /// </summary>
        private async void Revoke(DeviceModel dev)
        {
            SiteModel? siteInDeviceRevokeFrom = dev.Sites.FirstOrDefault();

            if (siteInDeviceRevokeFrom != null)
            {
                MessageBoxResult result = await MB.Show(string.Format(App.StringResourcesService["qUnassingDeviceFromSite"], dev.Sites.FirstOrDefault().Name), App.StringResourcesService["confirmation"], MessageBoxButton.YesNo, MessageBoxImage.Question, null);
                if (result == MessageBoxResult.Yes)
                {
                    siteRevokeFrom = App.DataService.Sites.FirstOrDefault(s => s.Id == siteInDeviceRevokeFrom.Id);
                    if (App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer))
                    {
                        App.RequestService.RevokeDeviceFromSite(dev.Id, dev.Sites.FirstOrDefault().Id, dev.DomainId);
                    }
                    else
                    {
                        App.RequestService.RevokeDeviceFromSite(dev.Id, dev.Sites.FirstOrDefault().Id);
                    }
                }
            }
            else
                await MB.Show(App.StringResourcesService["deviceNotAssingnedToSite"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
        }

        /// <summary>
        /// Checks in order: a selected device, NotArmed exactly true, then IsOnline exactly true.
        /// The first failing check chooses the message, and only when all pass does the zone wizard
        /// open for the device.
        /// </summary>
        public void AddZone()
        {
            if (SelectedDevice != null)
            {
                if (SelectedDevice.NotArmed == true)
                {
                    if (SelectedDevice.IsOnline == true)
                    {
                        InteractiveMasterWindow window = new InteractiveMasterWindow { DataContext = new InteractiveMasterViewModel(SelectedDevice) };
                        (window.DataContext as InteractiveMasterViewModel).UserControl = window;
                        window.ShowDialog(App.MainWindow);
                    }
                    else
                        MB.Show(App.StringResourcesService["deviceOffline"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information, null);
                }
                else
                    MB.Show(App.StringResourcesService["deviceArmed"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);               
            }
            else
                MB.Show(App.StringResourcesService["selectDevice"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
        }

        /// <summary>
        /// Finds the device owning the selected zone by scanning all data service devices, not just
        /// the shown ones, and then finds that zone's section. The device must be online and then
        /// disarmed, checked in that order, before the edit dialog opens with the zone's current
        /// name and delay.
        /// </summary>
        public void RenameZone()
        {
            if (SelectedZone != null)
            {
                DeviceModel deviceWithZone = App.DataService.Devices.FirstOrDefault(d => d.Childrens.FirstOrDefault(s => s.Childrens.FirstOrDefault(z => z == SelectedZone) != null) != null);
                if (deviceWithZone.IsOnline == true)
                {
                    if (deviceWithZone.NotArmed == true)
                    {
                        SectionModel sec = deviceWithZone.Childrens.FirstOrDefault(s => s.Childrens.FirstOrDefault(z => z == SelectedZone) != null);
                        EditZoneWindow window = new EditZoneWindow { DataContext = new EditZoneViewModel(deviceWithZone, sec.Id, SelectedZone.Id, SelectedZone.Name, SelectedZone.Delay) };
                        (window.DataContext as EditZoneViewModel).ui = window;
                        window.ShowDialog(App.MainWindow);
                    }
                    else
                        MB.Show(App.StringResourcesService["deviceArmed"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
                }
                else
                    MB.Show(App.StringResourcesService["deviceOffline"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information, null);
            }
            else
                MB.Show(App.StringResourcesService["selectZone"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
        }

        /// <summary>
        /// Opens the device search dialog; no selection is needed.
        /// </summary>
        public void DeviceSearchCommand()
        {
            DeviceSearchWindow window = new DeviceSearchWindow { DataContext = new DeviceSearchViewModel() };
            (window.DataContext as DeviceSearchViewModel).UserControl = window;
            window.ShowDialog(App.MainWindow);
        }

        /// <summary>
        /// Uses the same lookup and the same online-then-disarmed checks as RenameZone, then opens
        /// the delete dialog with the section and zone ids.
        /// </summary>
        public void DeleteZone()
        {
            if (SelectedZone != null)
            {
                DeviceModel deviceWithZone = App.DataService.Devices.FirstOrDefault(d => d.Childrens.FirstOrDefault(s => s.Childrens.FirstOrDefault(z => z == SelectedZone) != null) != null);
                if (deviceWithZone.IsOnline == true)
                {
                    if (deviceWithZone.NotArmed == true)
                    {
                        SectionModel sec = deviceWithZone.Childrens.FirstOrDefault(s => s.Childrens.FirstOrDefault(z => z == SelectedZone) != null);                        
                        DeleteZoneWindow window = new DeleteZoneWindow { DataContext = new DeleteZoneViewModel(deviceWithZone, sec.Id, SelectedZone.Id) };
                        (window.DataContext as DeleteZoneViewModel).UserControl = window;
                        window.ShowDialog(App.MainWindow);
                    }
                    else
                        MB.Show(App.StringResourcesService["deviceArmed"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
                }
                else
                    MB.Show(App.StringResourcesService["deviceOffline"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information, null);
            }
            else
                MB.Show(App.StringResourcesService["selectZone"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
        }

        /// <summary>
        /// Opens the create-section dialog for the selected device once it is online and disarmed,
        /// checked in that order.
        /// </summary>
        public void CreateSection()
        {
            if (SelectedDevice != null)
            {
                if (SelectedDevice.IsOnline == true)
                {
                    if (SelectedDevice.NotArmed == true)
                    {
                        CreateSectionWindow window = new CreateSectionWindow { DataContext = new CreateSectionViewModel(SelectedDevice) };
                        (window.DataContext as CreateSectionViewModel).UserControl = window;
                        window.ShowDialog(App.MainWindow);
                    }
                    else
                        MB.Show(App.StringResourcesService["deviceArmed"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
                }
                else
                    MB.Show(App.StringResourcesService["deviceOffline"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information, null);
            }
            else
                MB.Show(App.StringResourcesService["selectDevice"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);

        }

        /// <summary>
        /// Resolves the owning device by a reference match of SelectedSection among every data
        /// service device's Childrens. It then checks online and disarmed and opens the edit dialog
        /// for the section.
        /// </summary>
        public void RenameSection()
        {
            if (SelectedSection != null)
            {
                DeviceModel deviceWithSection = App.DataService.Devices.FirstOrDefault(d => d.Childrens.FirstOrDefault(s => s == SelectedSection) != null);
                if (deviceWithSection.IsOnline == true)
                {
                    if (deviceWithSection.NotArmed == true)
                    {
                        EditSectionWindow window = new EditSectionWindow { DataContext = new EditSectionViewModel(SelectedSection) };
                        (window.DataContext as EditSectionViewModel).ui = window;
                        window.ShowDialog(App.MainWindow);
                    }
                    else
                        MB.Show(App.StringResourcesService["deviceArmed"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
                }
                else
                    MB.Show(App.StringResourcesService["deviceOffline"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information, null);
            }
            else
                MB.Show(App.StringResourcesService["selectSection"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
        }

        /// <summary>
        /// Uses the same resolution and checks as RenameSection; the delete dialog gets the device
        /// and the section id.
        /// </summary>
        public void DeleteSection()
        {
            if (SelectedSection != null)
            {
                DeviceModel deviceWithSection = App.DataService.Devices.FirstOrDefault(d => d.Childrens.FirstOrDefault(s => s == SelectedSection) != null);
                if (deviceWithSection.IsOnline == true)
                {
                    if(deviceWithSection.NotArmed == true)
                    {
                        DeleteSectionWindow window = new DeleteSectionWindow { DataContext = new DeleteSectionViewModel(deviceWithSection, SelectedSection.Id) };
                        (window.DataContext as DeleteSectionViewModel).UserControl = window;
                        window.ShowDialog(App.MainWindow);
                    }
                    else
                        MB.Show(App.StringResourcesService["deviceArmed"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);                    
                }
                else
                    MB.Show(App.StringResourcesService["deviceOffline"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information, null);
            }
            else
                MB.Show(App.StringResourcesService["selectSection"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
        }

        /// <summary>
        /// Sends a ping command with an empty argument to the selected device when it is online;
        /// the armed state is not checked.
        /// </summary>
        public void Ping()
        {
            if (SelectedDevice != null)
            {
                if (SelectedDevice.IsOnline == true)
                    App.RequestService.DeviceCommand(SelectedDevice.Id, new PingCommand<EmptyArgument>(new EmptyArgument()));
                else
                    MB.Show(App.StringResourcesService["deviceOffline"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information, null);
            }
            else
                MB.Show(App.StringResourcesService["selectDevice"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
        }

        /// <summary>
        /// Uses the same guards as Ping but sends a restart command.
        /// </summary>
        public void Restart()
        {
            if (SelectedDevice != null)
            {
                if (SelectedDevice.IsOnline == true)
                    App.RequestService.DeviceCommand(SelectedDevice.Id, new RestartCommand<EmptyArgument>(new EmptyArgument()));
                else
                    MB.Show(App.StringResourcesService["deviceOffline"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information, null);
            }
            else
                MB.Show(App.StringResourcesService["selectDevice"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
        }

        /// <summary>
        /// Refuses to request an update when any site of the selected device has an active affect
        /// with Class 4 and Active 1. A device whose Sites list is null or empty is updated without
        /// that check. Example: sites A (no such affect) and B (Class 4, Active 1) show
        /// "unableUpdate", while a device with no sites goes straight to the request.
        /// </summary>
        public void UpdateDevice()
        {
            if (SelectedDevice?.Sites != null && SelectedDevice.Sites.Count != 0)
            {
                List<SiteModel> sites = SelectedDevice.Sites;
                if (sites.Any(s => s.Affects.Any(a => a.Class == 4 && a.Active == 1)))
                {
                    MB.Show(App.StringResourcesService["unableUpdate"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
                }
                else if (SelectedDevice != null)
                {
                    App.RequestService.UpdateDevice(SelectedDevice.Id);
                }
            }
            else if (SelectedDevice != null)
            {
                App.RequestService.UpdateDevice(SelectedDevice.Id);
            }
            else
                MB.Show(App.StringResourcesService["selectDevice"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
        }

        /// <summary>
        /// Applies the same site guard as UpdateDevice before asking the device to apply an update.
        /// </summary>
        public void UpdateDeviceApply()
        {
            if (SelectedDevice?.Sites != null && SelectedDevice.Sites.Count != 0)
            {
                List<SiteModel> sites = SelectedDevice.Sites;
                if (sites.Any(s => s.Affects.Any(a => a.Class == 4 && a.Active == 1)))
                {
                    MB.Show(App.StringResourcesService["unableUpdate"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
                }
                else if (SelectedDevice != null)
                {
                    App.RequestService.UpdateDeviceApply(SelectedDevice.Id);
                }
            }
            else if (SelectedDevice != null)
            {
                App.RequestService.UpdateDeviceApply(SelectedDevice.Id);
            }
            else
                MB.Show(App.StringResourcesService["selectDevice"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
        }

        /// <summary>
        /// Opens the timeout editor for the selected device's id once the device is online.
        /// </summary>
        public void DeviceTimeout()
        {
            if(SelectedDevice != null)
            {
                if(SelectedDevice.IsOnline == true)
                {
                    DeviceTimeoutEditorWindow window = new DeviceTimeoutEditorWindow { DataContext = new DeviceTimeoutEditorViewModel(SelectedDevice.Id) };
                    (window.DataContext as DeviceTimeoutEditorViewModel).ui = window;
                    window.ShowDialog(App.MainWindow);
                }
                else
                    MB.Show(App.StringResourcesService["deviceOffline"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information, null);
            }
            else
                MB.Show(App.StringResourcesService["selectDevice"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
        }

        /// <summary>
        /// Arms the selected section by its id (a uint argument) or the selected device; a zone
        /// selection sends nothing. A device with Parted equal to 0 is armed as a whole. Otherwise
        /// one command with an int argument goes out per DeviceSites row for this device whose
        /// Section is not -1, in DeviceSites order. Example: rows (device 7, section 1), (device 7,
        /// section -1) and (device 7, section 3) send commands for sections 1 and 3.
        /// </summary>
        public void Arm()
        {
            if (SelectedDevice != null)
            {
                if (SelectedDevice.IsOnline == true)
                {
                    if (SelectedItem is SectionModel)
                    {
                        App.RequestService.DeviceCommand(SelectedDevice.Id, new ArmCommand<NumericArgument<uint>>(new NumericArgument<uint>(SelectedSection.Id)));
                    }
                    else if (SelectedItem is DeviceModel)
                    {
                        if (SelectedDevice.Parted == 0)
                        {
                            App.RequestService.DeviceCommand(SelectedDevice.Id, new ArmCommand<EmptyArgument>(new EmptyArgument()));
                        }
                        else
                        {
                            List<int> sections = new List<int>();
                            foreach (var ds in App.DataService.DeviceSites)
                            {
                                if (ds.DeviceId == SelectedDevice.Id && ds.Section != -1)
                                {
                                    sections.Add(ds.Section);
                                }
                            }
                            foreach (int section in sections)
                            {
                                App.RequestService.DeviceCommand(SelectedDevice.Id, new ArmCommand<NumericArgument<int>>(new NumericArgument<int>(section)));
                            }
                        }
                    }
                }
                else
                    MB.Show(App.StringResourcesService["deviceOffline"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information, null);
            }
            else
                MB.Show(App.StringResourcesService["selectDevice"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
        }

        /// <summary>
        /// Disarms the selected section by id, or the whole device with an empty argument. Unlike
        /// Arm there is no Parted split, and a zone selection sends nothing.
        /// </summary>
        public void Disarm()
        {
            if (SelectedDevice != null)
            {
                if (SelectedDevice.IsOnline == true)
                {
                    if (SelectedItem is SectionModel)
                    {
                        App.RequestService.DeviceCommand(SelectedDevice.Id, new DisarmCommand<NumericArgument<uint>>(new NumericArgument<uint>(SelectedSection.Id)));
                    }
                    else if (SelectedItem is DeviceModel)
                    {
                        App.RequestService.DeviceCommand(SelectedDevice.Id, new DisarmCommand<EmptyArgument>(new EmptyArgument()));
                    }
                }
                else
                    MB.Show(App.StringResourcesService["deviceOffline"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information, null);
            }
            else
                MB.Show(App.StringResourcesService["selectDevice"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
        }

        /// <summary>
        /// Opens the USSD sender only for an online device with at least one active affect matching
        /// Class 7, Reason 5, Detector 21 and Active 1; otherwise it shows "cantSendUssd". An
        /// active Class 7, Reason 6 affect, when found, supplies an IMSI prefix to the dialog.
        /// </summary>
        public void OpenUSSDSender()
        {
            if(SelectedDevice != null)
            {
                if(SelectedDevice.IsOnline == true)
                {                    
                    EventModel? IMSIEvent = null;
                    List<EventModel> requestFinishedEvents = SelectedDevice.Affects.Where(a => a.Class == 7 && a.Reason == 5 && a.Detector == 21 && a.Active == 1).ToList();
                    if(requestFinishedEvents != null && requestFinishedEvents.Count > 0)
                    {
                        EventModel requestFinishedEvent = requestFinishedEvents.First();
                        USSDSenderWindow window;
                        // With several matches, the one with the latest Time wins; a strictly
                        // later time is required, so among equal times the first one stays. That
                        // event's JData.Bearer picks Detector 28 for the IMSI affect when it is 1,
                        // and 29 otherwise. With a single match, any of Detectors 21, 28 or 29 is
                        // accepted.
                        if(requestFinishedEvents.Count > 1)
                        {
                            for(int i = 1; i < requestFinishedEvents.Count; i ++)
                            {
                                if(requestFinishedEvents[i].Time > requestFinishedEvent.Time)
                                {
                                    requestFinishedEvent = requestFinishedEvents[i];
                                }
                            }

                            if (requestFinishedEvent.JData.Bearer == 1)
                                IMSIEvent = SelectedDevice.Affects.FirstOrDefault(a => a.Class == 7 && a.Reason == 6 && a.Detector == 28 && a.Active == 1);
                            else
                                IMSIEvent = SelectedDevice.Affects.FirstOrDefault(a => a.Class == 7 && a.Reason == 6 && a.Detector == 29 && a.Active == 1);
                        }
                        else
                            IMSIEvent = SelectedDevice.Affects.FirstOrDefault(a => a.Class == 7 && a.Reason == 6 && (a.Detector == 21 || a.Detector == 28 || a.Detector == 29) && a.Active == 1);

                        if (IMSIEvent != null)
                        {
                            // Keeps at most the first 5 characters of the IMSI's string form:
                            // "1234567" becomes "12345", while "123" is passed whole.
                            string IMSI = IMSIEvent.JData.IMSI.ToString().Length > 5 ? IMSIEvent.JData.IMSI.ToString().Substring(0, 5) : IMSIEvent.JData.IMSI.ToString();
                            window = new USSDSenderWindow { DataContext = new USSDSenderViewModel(SelectedDevice.Id, IMSI) };                            
                        }
                        else
                        {
                            // Without an IMSI affect, the dialog is opened with only the device
                            // id.
                            window = new USSDSenderWindow { DataContext = new USSDSenderViewModel(SelectedDevice.Id) };
                        }
                        (window.DataContext as USSDSenderViewModel).UserControl = window;
                        window.ShowDialog(App.MainWindow);                        
                    }
                    else
                    {
                        MB.Show(App.StringResourcesService["cantSendUssd"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
                    }
                    
                }
                else
                    MB.Show(App.StringResourcesService["deviceOffline"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information, null);
            }
            else
                MB.Show(App.StringResourcesService["selectDevice"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
        }

        /// <summary>
        /// Opens the device users dialog for the selected device once it is online.
        /// </summary>
        public void DeviceUsers()
        {
            if (SelectedDevice != null)
            {
                if (SelectedDevice.IsOnline == true)
                {
                    DeviceUsersWindow window = new DeviceUsersWindow { DataContext = new DeviceUsersViewModel(SelectedDevice) };
                    (window.DataContext as DeviceUsersViewModel).UserControl = window;
                    window.ShowDialog(App.MainWindow);
                }
                else
                    MB.Show(App.StringResourcesService["deviceOffline"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information, null);
            }
            else
                MB.Show(App.StringResourcesService["selectDevice"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
        }

        /// <summary>
        /// Opens the Surgard dialog for the selected device's id. Any other selection does nothing,
        /// and no online or armed check is made.
        /// </summary>
        public void Surgard()
        {
            if (SelectedItem is DeviceModel device)
            {
                SurgardWindow window = new SurgardWindow { DataContext = new SurgardViewModel(device.Id) };
                (window.DataContext as SurgardViewModel).UserControl = window;
                window.ShowDialog(App.MainWindow);
            }
        }

        /// <summary>
        /// The scripts dialog needs at least one zone with Detector 13 somewhere in the device's
        /// sections; without one, a warning says a relay is required.
        /// </summary>
        public void DeviceScripts()
        {
            if (SelectedDevice != null)
            {
                if (SelectedDevice.IsOnline == true)
                {
                    if(SelectedDevice.Sections.Any(s => s.Zones.Any(z => z.Detector == 13)))
                    {
                        DeviceScriptsWindow window = new DeviceScriptsWindow { DataContext = new DeviceScriptsViewModel(SelectedDevice) };
                        (window.DataContext as DeviceScriptsViewModel).UserControl = window;
                        window.ShowDialog(App.MainWindow);
                    }                        
                    else
                        MB.Show(App.StringResourcesService["needRelayToControlScripts"], App.StringResourcesService["warning"], MessageBoxButton.OK, MessageBoxImage.Warning, null);
                }
                else
                    MB.Show(App.StringResourcesService["deviceOffline"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information, null);
            }
            else
                MB.Show(App.StringResourcesService["selectDevice"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null);
        }

        /// <summary>
        /// Shows the device's first site in the site tree. If a site tree dock already exists, that
        /// dock selects the site; otherwise a new dock is created at the left top with the "sites"
        /// title and selects it there. A device without sites does nothing. When this view is
        /// hosted in its own Window, that window is closed afterwards; a docked view stays open.
        /// </summary>
        public void JumpToSite()
        {
            if (SelectedDevice != null)
            {
                SiteModel? site = SelectedDevice.Sites?.FirstOrDefault();
                if (site != null)
                {
                    Tuple<SiteTreeViewGrid, SiteTreeViewModel> findedDock = (App.MainWindow.DataContext as MainWindowViewModel).FindDock<SiteTreeViewGrid, SiteTreeViewModel>();
                    if (findedDock != null)
                    {
                        SiteTreeViewGrid siteTreeViewGrid = findedDock.Item1;
                        SiteTreeViewModel siteTreeViewModel = findedDock.Item2;

                        if (siteTreeViewModel != null)
                        {
                            siteTreeViewModel.SelectFinded(site);
                        }
                    }
                    else
                    {
                        Tuple<SiteTreeViewGrid, SiteTreeViewModel> newDockControlAndModel = (App.MainWindow.DataContext as MainWindowViewModel).CreateDockControl<SiteTreeViewGrid, SiteTreeViewModel>(UIService.UIDockPlace.LeftTop, App.StringResourcesService["sites"]);
                        newDockControlAndModel.Item2.SelectFinded(site);
                    }

                    Window? window = UserControl as Window;
                    if (window != null)
                        window.Close();
                }
            }
        }
        /// <summary>
        /// For a zone with Detector 13, finds its device and section among all data service devices
        /// by reference and opens the switch dialog for all three.
        /// </summary>
        public void Switch()
        {
            if(SelectedItem is ZoneModel && (SelectedItem as ZoneModel).Detector == 13)
            {
                DeviceModel dev = App.DataService.Devices.FirstOrDefault(d => d.Sections.FirstOrDefault(s => s.Zones.Any(z => z == SelectedZone)) != null);
                SectionModel sec = dev.Sections.FirstOrDefault(s => s.Zones.Any(z => z == SelectedZone));
                SwitchWindow window = new SwitchWindow { DataContext = new SwitchViewModel(dev, sec, SelectedZone) };
                (window.DataContext as SwitchViewModel).UserControl = window;
                window.ShowDialog(App.MainWindow);
            }
        }

        /// <summary>
        /// Sends the relay value for the selected zone, with 0 as the last argument.
        /// SelectedSection and SelectedDevice are set whenever a zone is, because UpdateSelection
        /// clears the zone otherwise.
        /// </summary>
        public void SetRelay(int val)
        {
            if (SelectedZone != null)
            {
                App.RequestService.Relay(SelectedDevice.Id, SelectedSection.Id, SelectedZone.Id, val, 0);
            }
        }

        #region Uarm_Special_Functions

        /// <summary>
        /// Each of the four Uarm methods sends one request for the selected device and does nothing
        /// without a selection.
        /// </summary>
        public void UarmSet()
        {
            if (SelectedDevice != null)
            {
                App.RequestService.SetUarm(SelectedDevice.Id);
            }
        }

        public void UarmDel()
        {
            if (SelectedDevice != null)
            {
                App.RequestService.DelUarm(SelectedDevice.Id);
            }
        }

        public void UarmGet()
        {
            if (SelectedDevice != null)
            {
                App.RequestService.GetUarm(SelectedDevice.Id);
            }
        }

        public void UarmUpdate()
        {
            if (SelectedDevice != null)
            {
                App.RequestService.UpdUarm(SelectedDevice.Id);
            }
        }

        #endregion

        /// <summary>
        /// Builds a new hotkey list on each call. The keys follow a pattern: F2 for devices, F3 for
        /// sites, F4 for sections and F6 for zones, with no modifier to create or assign, Alt to
        /// edit, and Shift to delete or unassign; F5 pings. RevokeDevice takes an argument, so it
        /// is wrapped in a lambda.
        /// </summary>
        public List<HotkeyService.HotkeyEntry> GetHotkeys()
        {
            List<HotkeyService.HotkeyEntry> hotkeys = new List<HotkeyService.HotkeyEntry>();                      
            hotkeys.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["newDevice"], AssignDevice, HotkeyService.FButton.F2, HotkeyService.FMod.None, null));
            hotkeys.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["assignToSite"], AssignToSite, HotkeyService.FButton.F3, HotkeyService.FMod.None, null));
            hotkeys.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["createSection"], CreateSection, HotkeyService.FButton.F4));
            hotkeys.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["ping"], Ping, HotkeyService.FButton.F5));
            hotkeys.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["assignZone"], AddZone, HotkeyService.FButton.F6));
            hotkeys.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["editSection"], RenameSection, HotkeyService.FButton.F4, HotkeyService.FMod.Alt));
            hotkeys.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["editZone"], RenameZone, HotkeyService.FButton.F6, HotkeyService.FMod.Alt));
            hotkeys.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["deleteDevice"], () => { RevokeDevice(SelectedDevice); }, HotkeyService.FButton.F2, HotkeyService.FMod.Shift));
            hotkeys.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["unassignFromSite"], RevokeFromSite, HotkeyService.FButton.F3, HotkeyService.FMod.Shift));
            hotkeys.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["deleteSection"], DeleteSection, HotkeyService.FButton.F4, HotkeyService.FMod.Shift));
            hotkeys.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["deleteZone"], DeleteZone, HotkeyService.FButton.F6, HotkeyService.FMod.Shift));
            return hotkeys;
        }

        /// <summary>
        /// Detaches the response handler from App.ResponseService.
        /// </summary>
        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }

        #region Methods for UI        
        /// <summary>
        /// Collapses every expanded row in the main grid, including nested ones. tree must already
        /// be set by SetUiEvents.
        /// </summary>
        public void CollapseAll()
        {
            IEnumerable<Visual> rows = GetRowsPresenter(tree).GetVisualChildren().AsEnumerable();
            if (rows.Count() > 0)
                DoCollapse(rows);
        }

        /// <summary>
        /// Works only on rows that exist as controls under a rows presenter. For each row it closes
        /// the expander. When the row's details are open, it first collapses the nested grid's rows
        /// recursively and then hides the row's own details, so a device's sections close before
        /// the device row itself.
        /// </summary>
        public void DoCollapse(IEnumerable<Visual> rows)
        {
            foreach (DataGridRow row in rows)
            {
                Expander exp = GetExpanderOfRow(row);
                if (exp != null)
                {
                    if (exp.IsExpanded == true)
                        exp.IsExpanded = false;
                }
                // ShowHideDetails is reached only while details are visible, and only after the
                // nested DataGrid was found.
                if (row.AreDetailsVisible == true)
                {
                    DataGrid grid = GetDataGridFromRow(row);
                    if (grid != null)
                    {
                        DoCollapse(GetRowsPresenter(grid).GetVisualChildren().AsEnumerable());
                        (row.DataContext as IDetailed).ShowHideDetails();
                    }
                }
            }
        }

        DataGrid tree;
        /// <summary>
        /// Caches the DataGrid named "MainDataGrid" from the view. CollapseAll, ScrollToSelected,
        /// SelectFinded and the layout handlers all use this field, so this must run once the
        /// view's controls exist.
        /// </summary>
        public void SetUiEvents()
        {
            this.tree = ((Control)UserControl).FindControl<DataGrid>("MainDataGrid");
        }
        /// <summary>
        /// Set by the view to the row just clicked. The SelectedTree* setters consult it, and
        /// ChangeSelection resets it.
        /// </summary>
        public TreeViewItemModel clickedItem;
        /// <summary>
        /// Applies a click: if the clicked row's object differs from SelectedItem, it becomes the
        /// selection, and the rows of the other two levels are cleared through their fields with
        /// notifications. clickedItem must be set before the call. Resetting it to null afterwards
        /// keeps the clear-other-rows branches in the SelectedTree* setters off until the next
        /// click, so programmatic row changes such as the blink leave the other levels alone.
        /// </summary>
        public void ChangeSelection()
        {
            
            if (SelectedItem != clickedItem.BindedObject)
            {
                SelectedItem = clickedItem.BindedObject;
                
                if (SelectedItem is DeviceModel)
                {
                    selectedTreeSection = null;
                    selectedTreeZone = null;
                    RaisePropertyChanged(nameof(SelectedTreeSection));
                    RaisePropertyChanged(nameof(SelectedTreeZone));
                }
                if (SelectedItem is SectionModel)
                {
                    selectedTreeDevice = null;
                    selectedTreeZone = null;
                    RaisePropertyChanged(nameof(SelectedTreeDevice));
                    RaisePropertyChanged(nameof(SelectedTreeZone));
                }
                if (SelectedItem is ZoneModel)
                {
                    selectedTreeDevice = null;
                    selectedTreeSection = null;
                    RaisePropertyChanged(nameof(SelectedTreeDevice));
                    RaisePropertyChanged(nameof(SelectedTreeSection));
                }
            }
            clickedItem = null;
            
        }

        /// <summary>
        /// Reaches a row's nested grid: first the details presenter, then its first StackPanel
        /// child, then the first DataGrid among that panel's visual children. It returns null as
        /// soon as a step is missing, for example before the details have been laid out.
        /// </summary>
        private DataGrid GetDataGridFromRow(DataGridRow row)
        {
            StackPanel detailsPanel = GetDetailsPanel(row);
            if (detailsPanel != null)
            {
                foreach (var child in detailsPanel.GetVisualChildren())
                {
                    if (child is DataGrid)
                        return (child as DataGrid);
                }
            }
            return null;
        }

        private StackPanel GetDetailsPanel(DataGridRow row)
        {
            DataGridDetailsPresenter detailsPresenter = GetDetailsPresenter(row);
            if (detailsPresenter != null)
            {
                foreach (var child in detailsPresenter.Children)
                {
                    if (child is StackPanel)
                        return (child as StackPanel);
                }
            }
            return null;
        }

        /// <summary>
        /// Takes the row's first visual child, steps into its Child when it is a Border, and
        /// returns the first DataGridDetailsPresenter among the resulting element's visual
        /// children, or null.
        /// </summary>
        private DataGridDetailsPresenter GetDetailsPresenter(DataGridRow row)
        {
            IEnumerator<Visual> enumer = row.GetVisualChildren().GetEnumerator();
            enumer.MoveNext();

            Visual mainGrid = (enumer.Current as Border)?.Child ?? enumer.Current;

            IEnumerator<Visual> childrens = mainGrid.GetVisualChildren().GetEnumerator();

            while (childrens.MoveNext())
            {
                if (childrens.Current is DataGridDetailsPresenter)
                    return childrens.Current as DataGridDetailsPresenter;
            }
            return null;
        }

        /// <summary>
        /// Walks from the DataGrid to its first visual child, then to the last Grid among that
        /// child's children (each match overwrites the previous one), then to the
        /// DataGridRowsPresenter inside that Grid. Returns null when the grid has no visual child
        /// yet, or when no such Grid or presenter exists.
        /// </summary>
        private DataGridRowsPresenter GetRowsPresenter(DataGrid mainGrid)
        {
            IEnumerator<Visual> enumer = mainGrid.GetVisualChildren().GetEnumerator();
            enumer.MoveNext();

            Visual mainDataGridChildren = enumer.Current;

            if (mainDataGridChildren == null) return null;

            IEnumerator<Visual> children = mainDataGridChildren.GetVisualChildren().GetEnumerator();

            Grid grid = null;

            while (children.MoveNext())
            {
                if (children.Current is Grid)
                    grid = children.Current as Grid;
            }

            if (grid == null) return null;

            IEnumerator<Visual> childrenOfGrid = grid.GetVisualChildren().GetEnumerator();

            while (childrenOfGrid.MoveNext())
            {
                if (childrenOfGrid.Current is DataGridRowsPresenter)
                    return childrenOfGrid.Current as DataGridRowsPresenter;
            }

            return null;
        }

        /// <summary>
        /// Searches the row's cells for an Expander, either as a cell's Content directly or as a
        /// visual child of a Border that is the Content. Returns the first one found, or null.
        /// Every child of the cells presenter is treated as a DataGridCell.
        /// </summary>
        private Expander GetExpanderOfRow(DataGridRow row)
        {
            DataGridCellsPresenter cellsPresenter = GetCellsPresrnter(row);
            if (cellsPresenter != null)
            {
                IEnumerator<Visual> enumer = cellsPresenter.GetVisualChildren().GetEnumerator();
                if (enumer != null)
                {
                    while (enumer.MoveNext())
                    {
                        Border brdr = (enumer.Current as DataGridCell).Content as Border;
                        if (brdr != null)
                        {
                            IEnumerator<Visual> childs = brdr.GetVisualChildren().GetEnumerator();
                            while (childs.MoveNext())
                            {
                                if (childs.Current is Expander)
                                    return (childs.Current as Expander);
                            }
                        }

                        if ((enumer.Current as DataGridCell).Content is Expander)
                            return (enumer.Current as DataGridCell).Content as Expander;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Starts the same way as GetDetailsPresenter (first child, unwrapped from a Border) but
        /// returns the DataGridCellsPresenter instead.
        /// </summary>
        private DataGridCellsPresenter GetCellsPresrnter(DataGridRow row)
        {
            IEnumerator<Visual> enumer = row.GetVisualChildren().GetEnumerator();
            enumer.MoveNext();

            Visual mainGridChildren = (enumer.Current as Border)?.Child ?? enumer.Current;

            IEnumerator<Visual> childrenOfMain = mainGridChildren.GetVisualChildren().GetEnumerator();
            while (childrenOfMain.MoveNext())
            {
                if (childrenOfMain.Current is DataGridCellsPresenter)
                {
                    return childrenOfMain.Current as DataGridCellsPresenter;
                }
            }
            return null;
        }

        /// <summary>
        /// Scrolls the selected device into view in the first column, even when a section or zone
        /// is the selected item; nothing happens without a selection.
        /// </summary>
        public void ScrollToSelected()
        {            
            if(selectedItem != null)
            {
                tree.ScrollIntoView(selectedDevice, tree.Columns[0]);
            }
        }

        /// <summary>
        /// Depth-first, pre-order search for the tree item whose BindedObject is the given object,
        /// compared as ISearchable references. Example: searching for zone Z under device D and
        /// section S checks D, descends into D's children, finds that S does not match, descends
        /// into S and returns Z's item. Returns null when nothing matches, for instance for an
        /// object whose device the filter removed from DevicesTree.
        /// </summary>
        private TreeViewItemModel? GetTreeViewItemModel(IEnumerable<TreeViewItemModel?> branch, ISearchable item)
        {
            TreeViewItemModel? finded = null;
            foreach(var i in branch)
            {
                if (i.BindedObject as ISearchable == item)
                    finded = i;
                else if (i.Children != null && i.Children.Count > 0)
                    finded = GetTreeViewItemModel(i.Children, item);
                else
                    finded = null;

                // Returning on the first hit stops the loop; otherwise finded is overwritten by
                // the next sibling, so only a match can leave the loop early.
                if (finded != null)
                    return finded;
            }
            return finded;
        }

        /// <summary>
        /// Row whose nested grid is being awaited; the expand-device step sets it, and
        /// TempRow_LayoutUpdated examines it again.
        /// </summary>
        private DataGridRow tempRow;

        #region mainGrid_LayoutUpdated

        /// <summary>
        /// Tree item of the object passed to SelectFinded, and the row that blinks.
        /// </summary>
        private TreeViewItemModel tempTreeItemSel;

        /// <summary>
        /// Object passed to the most recent SelectFinded call.
        /// </summary>
        private object tempSel;

        /// <summary>
        /// One-shot retry: after the row's next layout pass its nested sections grid may exist, so
        /// ExpandDevice runs again. The handler is removed first, so each subscription fires once.
        /// </summary>
        private void TempRow_LayoutUpdated(object sender, EventArgs e)
        {
            tempRow.LayoutUpdated -= TempRow_LayoutUpdated;
            ExpandDevice(tempRow);
        }

        /// <summary>
        /// Last step when the target is a device row: scroll it into view and start a 20-step blink
        /// unless one is already running (BlinkCounter is not 0). The handler is removed in
        /// finally, so it runs once even if scrolling throws.
        /// </summary>
        private void Tree_LayoutUpdated(object sender, EventArgs e)
        {            
            try
            {                
                tree.ScrollIntoView(tempTreeItemSel, tree.Columns.FirstOrDefault());
                if (BlinkCounter == 0)
                    BlinkCounter = 20;
            }
            catch (Exception ex)
            {
                App.LogService.Print(ex);
            }
            finally
            {
                tree.LayoutUpdated -= Tree_LayoutUpdated;
            }            
        }

        /// <summary>
        /// Last step for a zone target, run after the zones grid's layout: scrolls to the device
        /// row, starts the blink unless one is running, then removes itself.
        /// </summary>
        private void ZonesGrid_LayoutUpdated(object sender, EventArgs e)
        {
            try
            {
                tree.ScrollIntoView(devToExp, tree.Columns.FirstOrDefault());
                if (BlinkCounter == 0)
                    BlinkCounter = 20;
            }
            catch(Exception ex)
            {
                App.LogService.Print(ex);
            }
            finally
            {
                zonesGrid.LayoutUpdated -= ZonesGrid_LayoutUpdated;
            }
        }        

        #endregion
        
        #region List TreeView is ZoneModel        

        /// <summary>
        /// Root device item above the search target; for a device target it is the target itself.
        /// </summary>
        TreeViewItemModel devToExp;
        /// <summary>
        /// Parent section of a zone target, and null for device and section targets. ExpandDevice
        /// uses this to tell a section target from a zone target.
        /// </summary>
        TreeViewItemModel secToExp;

        /// <summary>
        /// Second step for section and zone targets: brings the device row into view and opens its
        /// details if they are closed. It scrolls again because the row grew, then finds the row
        /// among the rows present as controls and passes it to ExpandDevice. If the row is not
        /// found, ExpandDevice receives null, the chain stops and no blink starts.
        /// </summary>
        private void Tree_LayoutUpdatedToExpandDevice(object sender, EventArgs e)
        {
            tree.ScrollIntoView(devToExp, tree.Columns.FirstOrDefault());
            if (!devToExp.DetailsVisible)
                devToExp.ShowHideDetails();
            tree.ScrollIntoView(devToExp, tree.Columns.FirstOrDefault());
            DataGridRowsPresenter presenter = GetRowsPresenter(tree);
            tempRow = presenter.Children.FirstOrDefault(r => (r as DataGridRow).DataContext == devToExp) as DataGridRow;                                        
            ExpandDevice(tempRow);
            tree.LayoutUpdated -= Tree_LayoutUpdatedToExpandDevice;
        }       

        /// <summary>
        /// Nested grid under the target's device row.
        /// </summary>
        DataGrid sectionsGrid;

        /// <summary>
        /// Last step for a section target, run after the sections grid's layout: scrolls to the
        /// device row, starts the blink and removes itself.
        /// </summary>
        private void SectionsGrid_LayoutUpdated(object sender, EventArgs e)
        {
            try
            {
                tree.ScrollIntoView(devToExp, tree.Columns.FirstOrDefault());
                if (BlinkCounter == 0)
                    BlinkCounter = 20;
            }
            catch(Exception ex) 
            { 
                App.LogService.Print(ex);
            }
            finally
            {
                sectionsGrid.LayoutUpdated -= SectionsGrid_LayoutUpdated;
            }
        }

        /// <summary>
        /// Step for a zone target, attached to the main grid's LayoutUpdated: opens the section's
        /// details if they are closed, finds the section's row in the sections grid and passes it
        /// to ExpandSection. Details are only opened when hidden, so repeated runs of this handler
        /// do not close them again.
        /// </summary>
        private void SectionsGrid_LayoutUpdatedToExpandSection(object sender, EventArgs e)
        {
            tree.ScrollIntoView(devToExp, tree.Columns.FirstOrDefault());
            if (!secToExp.DetailsVisible)
                secToExp.ShowHideDetails();
            DataGridRowsPresenter presenter = GetRowsPresenter(sectionsGrid);
            tempRow = presenter.Children.FirstOrDefault(r => (r as DataGridRow).DataContext == secToExp) as DataGridRow;
            ExpandSection(tempRow);
            tree.LayoutUpdated -= SectionsGrid_LayoutUpdatedToExpandSection;
        }

        /// <summary>
        /// Nested grid under the target's section row.
        /// </summary>
        DataGrid zonesGrid;

        /// <summary>
        /// Entry point for revealing a found object. It returns without changes when the object has
        /// no item in DevicesTree. Otherwise it selects the object, finds the root device item and,
        /// for zone targets only, the section, then arms the first layout handler. A device target
        /// only needs a scroll and a blink; other targets start the expand chain. Example chain for
        /// zone Z in section S of device D: open D, find the sections grid, open S, find the zones
        /// grid, scroll to D and blink Z's row.
        /// </summary>
        public void SelectFinded(ISearchable finded)
        {
            tempSel = finded;
            tempTreeItemSel = GetTreeViewItemModel(DevicesTree, finded);
            if (tempTreeItemSel == null)
                return;
            SelectedItem = finded;
            devToExp = tempTreeItemSel;
            // Climbs the Parent links to the root item; BuildDeviceTree and
            // Devices_CollectionChanged create root items only for devices.
            while (devToExp.Parent != null)
                devToExp = devToExp.Parent;
            secToExp = tempTreeItemSel.BindedObject is ZoneModel ? tempTreeItemSel.Parent : null;
            if (tempTreeItemSel == devToExp)
                tree.LayoutUpdated += Tree_LayoutUpdated;
            else
                tree.LayoutUpdated += Tree_LayoutUpdatedToExpandDevice;
            tree.ScrollIntoView(devToExp, tree.Columns.FirstOrDefault());
            // InvalidateMeasure schedules a new layout pass, which raises LayoutUpdated and starts
            // the chain even if scrolling changed nothing.
            tree.InvalidateMeasure();
        }

        /// <summary>
        /// Decides the next step once a device row is known. If the nested grid is not there yet,
        /// it waits for the row's layout and retries. A section target (secToExp null) finishes on
        /// the sections grid's layout. A zone target goes on to open its section on the main grid's
        /// next layout. A null row ends the chain.
        /// </summary>
        private void ExpandDevice(DataGridRow row)
        {
            sectionsGrid = row == null ? null : GetDataGridFromRow(row);
            if (sectionsGrid == null)
            {
                if (row != null)
                    row.LayoutUpdated += TempRow_LayoutUpdated;
            }
            else if (secToExp == null)
                sectionsGrid.LayoutUpdated += SectionsGrid_LayoutUpdated;
            else
                tree.LayoutUpdated += SectionsGrid_LayoutUpdatedToExpandSection;
        }

        /// <summary>
        /// For a zone target: when the section row's zones grid is not available yet, it waits for
        /// another main-grid layout and repeats the section step; otherwise it finishes on the
        /// zones grid's layout. A null row also takes the retry path.
        /// </summary>
        private void ExpandSection(DataGridRow row)
        {
            zonesGrid = row == null ? null : GetDataGridFromRow(row);
            if (zonesGrid == null)
                tree.LayoutUpdated += SectionsGrid_LayoutUpdatedToExpandSection;
            else
                zonesGrid.LayoutUpdated += ZonesGrid_LayoutUpdated;
        }

        #endregion

        /// <summary>
        /// Scrolls the tree when the given item is the last root item (to that item) or a direct
        /// child of it (ScrollIntoView with null); both are queued on the UI thread. Any other item
        /// is ignored. An empty DevicesTree makes Last throw InvalidOperationException, which is
        /// logged like any other exception here.
        /// </summary>
        public void ValidateLastItem(TreeViewItemModel treeView)
        {
            if (treeView != null)
            {
                try
                {
                    TreeViewItemModel matchedItem = DevicesTree.Last();
                    if (matchedItem == treeView)
                    {
                        App.ShellService.AddAction(() => tree.ScrollIntoView(matchedItem, tree.Columns.FirstOrDefault()));
                        return;
                    }
                    else if (matchedItem == treeView.Parent)
                    {
                        App.ShellService.AddAction(() => tree.ScrollIntoView(null, tree.Columns.FirstOrDefault()));
                    }
                }
                catch (Exception ex)
                {
                    App.LogService.Print(ex);
                }
            }
        }


        #endregion
    }
}
