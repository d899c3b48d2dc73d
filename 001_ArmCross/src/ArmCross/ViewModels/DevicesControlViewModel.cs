/*
 * Backs a tree of devices, their sections and their zones. It holds the selection state, the
 * visibility flags and the actions behind the tree's context menu and hotkeys. Every selection
 * goes through SelectedItem, which clears and refills SelectedDevice, SelectedSection and
 * SelectedZone so that each action can read the level it needs. Most actions check the selection,
 * then IsOnline and NotArmed, and then either open a modal dialog over App.MainWindow or send a
 * request through App.RequestService. Replies come back through
 * ResponseService_AfterResponseHandled. SetUiEvents must run after ui is assigned, because the
 * context-menu hook, CollapseAll and the search expansion all use the tree it finds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using ArmCross.Models;
using ArmCross.Services.DataService;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Generators;
using ReactiveUI;
using ArmCross.Interfaces;
using ArmCross.Services;
using ArmCross.Services.HotkeyService;
using ArmCross.Services.UIService;
using System.Collections.ObjectModel;
using HotkeyService = ArmCross.Services.HotkeyService;

namespace ArmCross.ViewModels
{
    public class DevicesControlViewModel : ViewModelBase, IHotkeyRoot, IDisposable, ISearchableCollectionHolder, ISelectFirst
    {
        /// <summary>
        /// Holds whatever was last assigned to SelectedItem, which may be a device, section, zone
        /// or null. The typed selections below are derived from it by the SelectedItem setter and
        /// are not set independently of it.
        /// </summary>
        private object selectedItem;
        private DeviceModel selectedDevice;
        private SectionModel selectedSection;
        private ZoneModel selectedZone;
        private bool isContextMenuVisible;
        private bool isDeviceSelected;
        private bool isSectionSelected;
        private bool isZoneSelected;
        private bool isDeviceTimeoutVisible;
        /// <summary>
        /// Nothing in this class writes these ordering flags. Their IsOrderedBy wrappers below
        /// raise no change notification themselves, so bindings only see a new ordering after
        /// UpdateDevices raises the notifications.
        /// </summary>
        public bool isOrderedById;
        public bool isOrderedByIdDesc;
        public bool isOrderedByName;
        public bool isOrderedByNameDesc;
        public bool isOrderedByDevices;
        public bool isOrderedByDevicesDesc;
        public bool isOrderedBySites;
        public bool isOrderedBySitesDesc;
        public bool isOrderedByDomains;
        public bool isOrderedByDomainsDesc;

        public Timer timer; //Таймер, нужный для моргания выделения первой объявленной и четной повторной выборки одного устройства
        private int blinkCounter; //счетчик, нужный для количества миганий нечетное число=выбор, четное=отмена выбора
        private object tempSel; //Объект выбранного устройства, нужен, чтоб хранить объект, даже если пользователь уже выбрал другой объект
        private string switchTip;

        /// <summary>
        /// Returns the collection owned by App.DataService itself, so the tree, DevicesCount and
        /// every lookup in this class work on the same live list.
        /// </summary>
        public ObservableCollection<DeviceModel> Devices => App.DataService.Devices;

        /// <summary>
        /// Assigned only in SetUiEvents. The context-menu handler, CollapseAll, DoCollapse's
        /// callers and SelectFinded all dereference it, so they depend on SetUiEvents having run
        /// first.
        /// </summary>
        private Avalonia.Controls.TreeView tree;
        /// <summary>
        /// Device, and for a zone also the section, that owns the item passed to SelectFinded. The
        /// container-prepared handlers compare each new tree container against these to decide
        /// which node to expand.
        /// </summary>
        private DeviceModel devToExp;
        private SectionModel secToExp;
        /// <summary>
        /// TreeViewItem of the device expanded during a search for a zone. Section_Materialized is
        /// attached to it when the device's section containers do not exist yet.
        /// </summary>
        private TreeViewItem devCont;


        /// <summary>
        /// View that owns this model. SetUiEvents looks up the TreeView inside it, so it must be
        /// set before that call.
        /// </summary>
        public DevicesControl ui{get;set;}


        #region Selection
        public object SelectedItem
        {
            get => selectedItem;
            // The three typed selections are cleared first, so a previous zone or section never
            // lingers when a device or null is chosen. The typed setters then fill in parents. For
            // example, choosing a zone sets SelectedZone, whose setter also sets SelectedDevice
            // and SelectedSection to its owners, while only IsZoneSelected ends up true.
            set
            {
                SelectedDevice = null;
                SelectedSection = null;
                SelectedZone = null;
                // Any non-null selection enables the context menu, and null disables it, whatever
                // the item's type.
                IsContextMenuVisible = value != null;
                if (value is DeviceModel)
                {
                    IsDeviceSelected = true;
                    SelectedDevice = value as DeviceModel;
                }
                else
                    IsDeviceSelected = false;
                if (value is SectionModel)
                {
                    SelectedSection = value as SectionModel;
                    IsSectionSelected = true;
                }
                else
                    IsSectionSelected = false;
                if (value is ZoneModel)
                {
                    SelectedZone = value as ZoneModel;
                    IsZoneSelected = true;
                }
                else
                    IsZoneSelected = false;
                this.RaisePropertyChanged("IsManualRelay");
                // The backing field is stored only after the typed selections and flags are
                // updated. The properties raised after this line read SelectedItem itself, so they
                // must be notified after it holds the new value.
                this.RaiseAndSetIfChanged(ref selectedItem, value);
                this.RaisePropertyChanged("StopFireAlarmVisible");
                this.RaisePropertyChanged("IsSwitchVisible");
                this.RaisePropertyChanged("CanApplyUpdate");
                this.RaisePropertyChanged("IsDevice");
            }
        }

        /// <summary>
        /// Выделяет в дереве объект первым в списке
        /// </summary>
        public void SelectFirstItem()
        {
            // Devices must contain at least one entry, because Enumerable.First throws
            // InvalidOperationException on an empty sequence.
            SelectedItem = Devices.First();
        }

        public DeviceModel SelectedDevice
        {
            get => selectedDevice;
            set => this.RaiseAndSetIfChanged(ref selectedDevice, value);
        }
        public SectionModel SelectedSection
        {
            get => selectedSection;
            set
            {
                // A non-null section also selects the device whose Sections contain this exact
                // instance. Null leaves SelectedDevice untouched, which is why the SelectedItem
                // setter clears SelectedDevice itself before assigning a section.
                if (value != null)
                    SelectedDevice = Devices.FirstOrDefault(d => d.Sections.Any(s => s == value));
                this.RaiseAndSetIfChanged(ref selectedSection, value);
            }
        }
        public ZoneModel SelectedZone
        {
            get => selectedZone;
            set
            {
                // The owning device is found by searching every section's Childrens for this exact
                // zone instance. The section is then taken from that device's Childrens. Assigning
                // SelectedSection here also re-runs its own device lookup.
                if (value != null)
                {
                    SelectedDevice = Devices.FirstOrDefault(d =>
                        d.Sections.Any(s => s.Childrens.Any(z => z == value)));
                    SelectedSection = SelectedDevice
                        .Childrens.FirstOrDefault(s => s.Childrens.Any(z => z == value));
                    // SwitchTip is refreshed only when the zone has SwitchData; for a zone without
                    // it, the previous tip stays. With exactly one row holding one item, the tip
                    // is that item's ContentStr, which matches Switch sending that single item's
                    // value directly. In every other shape the generic control text is used.
                    if (value.SwitchData != null)
                    {
                        if (value.SwitchData.Rows.Count == 1 &&
                            value.SwitchData.Rows[0].Items.Count == 1)
                            SwitchTip = value.SwitchData.Rows[0].Items[0].ContentStr;
                        else
                            SwitchTip = App.StringResourcesService["control"];
                    }
                }
                    
                this.RaiseAndSetIfChanged(ref selectedZone, value);
            }
        }
        #endregion
        #region Visible
        public bool IsContextMenuVisible
        {
            get => isContextMenuVisible;
            set => this.RaiseAndSetIfChanged(ref isContextMenuVisible, value);
        }
        public bool IsDeviceSelected
        {
            get => isDeviceSelected;
            set => this.RaiseAndSetIfChanged(ref isDeviceSelected, value);
        }
        public bool IsSectionSelected
        {
            get => isSectionSelected;
            set => this.RaiseAndSetIfChanged(ref isSectionSelected, value);
        }
        public bool IsZoneSelected
        {
            get => isZoneSelected;
            set => this.RaiseAndSetIfChanged(ref isZoneSelected, value);
        }
        /// <summary>
        /// Created in the constructor from StopFireAlarm. Its visibility is driven separately by
        /// StopFireAlarmVisible.
        /// </summary>
        public IReactiveCommand StopFireAlarmCommand { get; private set; }
        /// <summary>
        /// Mirrors App_CanChangeTimeout from configuration. It is set in the constructor and again
        /// after every configuration save.
        /// </summary>
        public bool IsDeviceTimeoutVisible
        {
            get => isDeviceTimeoutVisible;
            set => this.RaiseAndSetIfChanged(ref isDeviceTimeoutVisible, value);
        }
        /// <summary>
        /// Computed from SelectedItem on each read. It is re-raised by the SelectedItem setter and
        /// after DEVICE_SCRIPT_ADD and DEVICE_SCRIPT_UPD replies, so the switch entry is
        /// re-evaluated when scripts change.
        /// </summary>
        public bool IsSwitchVisible =>
            SelectedItem is ZoneModel zm && zm.SwitchData != null;
        /// <summary>
        /// Read live from configuration. It is re-raised after a configuration save, so the Uarm
        /// entries appear or disappear without rebuilding the view.
        /// </summary>
        public bool IsUarmFunctionsVisible =>
            App.ConfigurationService.ThirdPartyServices_UarmSupport;

        /// <summary>
        /// Проверяет добавлено ли реле в зону.
        /// </summary>
        /// <returns></returns>
        public bool IsManualRelay => IsZoneSelected && SelectedZone != null 
                && SelectedZone.Detector == 23;
        #endregion

        /// <summary>
        /// Engineer or NotDomainEngineer is required in every case. OrgAdmin together with one of
        /// them is enough; without OrgAdmin, the Engineer_CanGetUpdate setting must also be on. For
        /// example, Engineer alone with that setting off gives false, and OrgAdmin alone gives
        /// false.
        /// </summary>
        public bool CanUpdateDevice => (App.DataService.Roles.Roles.HasFlag(RolesEnum.OrgAdmin)
                                        && (App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer)
                                            || App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer)))
                                       || ((App.DataService.Roles.Roles.HasFlag(RolesEnum.Engineer)
                                            || App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer))
                                           && App.ConfigurationService.Engineer_CanGetUpdate);

        /// <summary>
        /// 1. Проверяет есть ли выделенное устройство.
        /// 2. Проверяет события у выделенного устройства
        /// 2.1 Класс события = 8 (Разное)
        /// 2.2 Причина сброса = 7 (Доступно обновление прошивки)
        /// 2.3 Детектор = 8 (Контроллер)
        /// 2.4 Активно = Сработало
        /// 3. Проверяет установить ли обновление прошивки у выбранного устройства.
        /// </summary>
        /// <returns></returns>
        public bool CanApplyUpdate => ((SelectedDevice != null && SelectedDevice.Affects.Any(a => a.Class == 8 && a.Reason == 7 && a.Detector == 8 && a.Active == 1)) && CanUpdateDevice);

        /// <summary>
        /// True only while a device node is selected. Sections and zones fill SelectedDevice too,
        /// but they do not count here.
        /// </summary>
        public bool IsDevice => SelectedItem != null && SelectedItem is DeviceModel;

        public bool CanJumpToSite => SelectedItem is DeviceModel;
        /// <summary>
        /// Read-only wrappers over the public ordering fields. They change only when UpdateDevices
        /// raises their names.
        /// </summary>
        public bool IsOrderedById => this.isOrderedById;
        public bool IsOrderedByIdDesc => this.isOrderedByIdDesc;
        public bool IsOrderedByName => this.isOrderedByName;
        public bool IsOrderedByNameDesc => this.isOrderedByNameDesc;
        public bool IsOrderedByDevices => this.isOrderedByDevices;
        public bool IsOrderedByDevicesDesc => this.isOrderedByDevicesDesc;
        public bool IsOrderedBySites => this.isOrderedBySites;
        public bool IsOrderedBySitesDesc => this.isOrderedBySitesDesc;
        public bool IsOrderedByDomains => this.isOrderedByDomains;
        public bool IsOrderedByDomainsDesc => this.isOrderedByDomainsDesc;
        public int BlinkCounter
        {
            get => this.blinkCounter;
            set
            {
                // The counter drives a blink: even values clear the selection and odd values
                // restore tempSel. Tracing a search result: SelectFinded sets 20, so the selection
                // is cleared; 19 selects the item again, and so on down to 1, which selects it
                // once more. With 150 ms between steps the item flashes for about three seconds
                // and ends up selected.
                if (value > 0)
                { //проверка потому что вызывается и при первом выделении способом мигания, но мигать нельзя
                    if (value % 2 != 0) //Нечетное
                    {
                        SelectedItem = tempSel;
                    }
                    else //четное
                    {
                        SelectedItem = null;
                    }
                    // The timer has AutoReset off, so each Start schedules exactly one Elapsed.
                    // That Elapsed decrements this counter and re-enters the setter. The chain
                    // stops at 0, where Start is skipped.
                    timer.Start();
                }
                // The value is stored after the selection change. A decrement to 0 neither selects
                // nor clears anything, so the item selected at step 1 stays selected.
                this.RaiseAndSetIfChanged(ref this.blinkCounter, value);
            }
        }
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a pool thread here, because no
            // SynchronizingObject is set. The decrement, which changes SelectedItem, is therefore
            // handed to App.ShellService.AddAction, the same route the other event handlers use
            // for view updates.
            App.ShellService.AddAction(() => BlinkCounter--);
        }

        /// <summary>
        /// Обновляет список устройств
        /// </summary>
        public void UpdateDevices()
        {
            // Only raises notifications, without touching the collection. The ordering wrappers
            // and Devices are re-read by their bindings after the ordering fields or the device
            // list have changed.
            this.RaisePropertyChanged("IsOrderedById");
            this.RaisePropertyChanged("IsOrderedByIdDesc");
            this.RaisePropertyChanged("IsOrderedByName");
            this.RaisePropertyChanged("IsOrderedByNameDesc");
            this.RaisePropertyChanged("IsOrderedByDevices");
            this.RaisePropertyChanged("IsOrderedByDevicesDesc");
            this.RaisePropertyChanged("IsOrderedBySites");
            this.RaisePropertyChanged("IsOrderedBySitesDesc");
            this.RaisePropertyChanged("IsOrderedByDomains");
            this.RaisePropertyChanged("IsOrderedByDomainsDesc");
            this.RaisePropertyChanged("Devices");
        }

        public string SwitchTip
        {
            get => this.switchTip;
            set => this.RaiseAndSetIfChanged(ref this.switchTip, value);
        }

        /// <summary>
        /// Gives a one-pixel bottom border when horizontal lines are enabled in configuration, and
        /// no border otherwise. It is re-raised after a configuration save.
        /// </summary>
        public Thickness Thicknes => App.ConfigurationService.App_ShowHorizontalLinesForSitesAndDevices ? new Thickness(0,0,0,1) : new Thickness(0, 0, 0, 0);


        /// <summary>
        /// Событие для жесткого контрола для нажатия ПКМ.
        /// Выделяет объект, если тот был нажат по событию и его не было выделено, и открывает ПМ.
        /// </summary>
        public void SetUiEvents()
        {
            // Looks up the control named "Tree" inside ui. That control must exist and have a
            // ContextMenu, or the subscription on the next line fails.
            tree = ui.FindControl<TreeView>("Tree");
            // Hooking the menu's opening rather than a click selects the node under the pointer
            // first. The menu commands then act on the node that was right-clicked.
            tree.ContextMenu.Opening += ContextMenu_ContextMenuOpening;
        }

        private void ContextMenu_ContextMenuOpening(object sender, CancelEventArgs e)
        {
            // Walks the tree only when at least one container is realized. With an empty or
            // unbuilt tree the selection stays as it was.
            if (tree?.GetRealizedContainers()?.Count() > 0)
            {
                CheckChilderen(tree.GetRealizedContainers());
            }
        }

        private void CheckChilderen(IEnumerable<Control> list)
        {
            foreach (var item in list)
            {
                // The walk visits each parent before its children. When nested containers both
                // report IsPointerOver, the deepest one is assigned last and its item remains
                // selected.
                if (item.IsPointerOver)
                    tree.SelectedItem = item.DataContext;
                // Recurses only into containers that have realized children, so collapsed branches
                // with no generated containers are not visited.
                if ((item as ItemsControl).GetRealizedContainers() != null && (item as ItemsControl).GetRealizedContainers().Count() > 0)
                    CheckChilderen((item as ItemsControl).GetRealizedContainers());
            }

        }

        /// <summary>
        /// Formats the totalX resource with the device count. It is re-raised whenever the data
        /// service reports a device status change.
        /// </summary>
        public string DevicesCount => string.Format(App.StringResourcesService["totalX"], Devices.Count);
        public DevicesControlViewModel()
        {
            // These two subscriptions are removed in Dispose.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            App.ConfigurationService.SavedConfiguration += ConfigurationService_SavedConfiguration;
            StopFireAlarmCommand = ReactiveCommand.Create(StopFireAlarm);
            // Takes the initial value from configuration. ConfigurationService_SavedConfiguration
            // keeps it current afterwards.
            IsDeviceTimeoutVisible = App.ConfigurationService.App_CanChangeTimeout;
            App.DataService.OnDevicesStatusChangedHandler += DataService_OnDevicesStatusChangedHandler;
            // One-shot 150 ms timer that paces the blink steps of BlinkCounter. It is restarted by
            // the setter for every positive value.
            timer = new Timer(150) { AutoReset = false };
            timer.Elapsed += Timer_Elapsed;
        }

        private void DataService_OnDevicesStatusChangedHandler()
        {
            // Only the count label is refreshed. The notification goes through
            // App.ShellService.AddAction, like the other handlers that can be raised from outside
            // the view.
            App.ShellService.AddAction(() =>
            {
                this.RaisePropertyChanged(nameof(DevicesCount));
            });
        }

        public bool StopFireAlarmVisible
        {
            get
            {
                // Because && binds tighter than ||, this reads as (zone test) or (section test). A
                // zone qualifies when the low byte of its Detector is 1; for example, 0x0101 masks
                // to 1 and qualifies. A section qualifies when its Detector is exactly 3 or 4.
                return SelectedItem is ZoneModel zone && (zone.Detector & 0xff) == 1 ||
                       SelectedItem is SectionModel section && (section.Detector == 3 || section.Detector == 4);
            }
        }
        private void StopFireAlarm()
        {
            if (SelectedItem is SectionModel section)
            {
                DeviceModel device = section?.Parent;
                // Needs the section's parent device and at least one active affect with Class from
                // 0 to 3. If either is missing, the log line below is printed and no request is
                // sent.
                if (device != null && section.Affects.Any(item => item.Class >= 0 && item.Class <= 3))
                {
                    App.RequestService.CancelFire(device.Id, section.Id);
                }
                else
                {
                    App.LogService.Print("Something went wrong when trying to send a command to stop fire alarm in the section: Section or Device is null");
                }
            }
            else if (SelectedItem is ZoneModel zone)
            {
                // Both parents are taken through the Parent links rather than by searching
                // Devices. The request then carries device, section and zone ids, and it is sent
                // only when the zone has an affect with Class from 0 to 3.
                SectionModel sectionOfZone = zone?.Parent;
                DeviceModel deviceOfZone = sectionOfZone?.Parent;
                if (sectionOfZone != null && deviceOfZone != null &&
                    zone.Affects.Any(item => item.Class >= 0 && item.Class <= 3))
                {
                    App.RequestService.CancelFire(deviceOfZone.Id, sectionOfZone.Id, zone.Id);
                }
                else
                {
                    App.LogService.Print("Something went wrong when trying to send a command to stop fire alarm in the zone: Section,Device or Zone is null");
                }
            }
        }
        private void ConfigurationService_SavedConfiguration(object sender, string e)
        {
            // Re-reads or re-raises every value that depends on configuration, so a saved setting
            // takes effect in the open tree immediately.
            IsDeviceTimeoutVisible = App.ConfigurationService.App_CanChangeTimeout;
            this.RaisePropertyChanged(nameof(IsUarmFunctionsVisible));
            this.RaisePropertyChanged(nameof(CanUpdateDevice));
            this.RaisePropertyChanged(nameof(CanApplyUpdate));
            this.RaisePropertyChanged(nameof(Thicknes));
        }
        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            try
            {
                // Dispatches on the query name of each handled reply. Queries not listed here are
                // ignored.
                switch (response.Query)
                {
                    case "DEVICE_REVOKE_DOMAIN":
                        // A positive Result means success. Zero or negative results show the error
                        // text that ErrorHandler.GetErrorMessage returns for that code.
                        if (response.Result > 0)
                            App.ShellService.AddAction(() =>
                            {
                                MB.ShowAsync(App.StringResourcesService["deviceUnassignedFromDomain"],
                                    App.StringResourcesService["successfully"], MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                            });
                        else
                            App.ShellService.AddAction(() => MB.ShowAsync(
                                $"{App.StringResourcesService["deviceNotUnassignedFromDomain"]}. {App.StringResourcesService["error"]}: {ErrorHandler.GetErrorMessage(response.Result)}",
                                App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error));
                        break;
                    case "DEVICE_REVOKE_SITE":
                        if (response.Result > 0)
                            App.ShellService.AddAction(() => MB.ShowAsync(App.StringResourcesService["deviceUnassignedFromSite"],
                                       App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information));
                        else
                        {
                            App.ShellService.AddAction(() => MB.ShowAsync(
                            $"{App.StringResourcesService["deviceNotUnassignedFromSite"]}. {App.StringResourcesService["error"]}: {ErrorHandler.GetErrorMessage(response.Result)}",
                            App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error));
                        }
                        break;
                    case "VCMK_SET":
                        if (response.Result > 0)
                        {
                            App.ShellService.AddAction(() => MB.ShowAsync(
                            App.StringResourcesService["deviceAssignedToVcmkSuccess"],
                            App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information));
                        }
                        else
                        {
                            App.ShellService.AddAction(() => MB.ShowAsync(
                            App.StringResourcesService["deviceAssignedToVcmkFail"] + ": " + ErrorHandler.GetErrorMessage(response.Result),
                            App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error));
                        }
                        break;
                    case "VCMK_DEL":
                        if (response.Result > 0)
                        {
                            App.ShellService.AddAction(() => MB.ShowAsync(
                            App.StringResourcesService["deviceUnassignedFromVcmk"],
                            App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information));
                        }
                        else
                        {
                            App.ShellService.AddAction(() => MB.ShowAsync(
                            App.StringResourcesService["deviceNotUnassignedFromVcmk"] + ": " + ErrorHandler.GetErrorMessage(response.Result),
                            App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error));
                        }
                        break;
                    case "VCMK_GET":
                        if (response.Result > 0)
                        {
                            App.ShellService.AddAction(() => MB.ShowAsync(
                            App.StringResourcesService["deviceAssignedToVcmk"],
                            App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information));
                        }
                        else
                        {
                            // VCMK_GET treats Result 0 as a valid answer, meaning the device is
                            // not assigned, and shows it with the success caption. Only negative
                            // results are shown as a failed status request.
                            if (response.Result == 0)
                                App.ShellService.AddAction(() => MB.ShowAsync(
                                    App.StringResourcesService["deviceNotAssignedToVcmk"],
                                    App.StringResourcesService["successfully"], MessageBoxButton.OK,
                                    MessageBoxImage.Information));
                            else
                                App.ShellService.AddAction(() => MB.ShowAsync(App.StringResourcesService["VcmkStatusRequestFail"] + ": " + ErrorHandler.GetErrorMessage(response.Result),
                                                  App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error));
                        }
                        break;
                    case "VCMK_UPDATE":
                        if (response.Result > 0)
                        {
                            App.ShellService.AddAction(() => MB.ShowAsync(
                            App.StringResourcesService["VcmkUpdated"],
                            App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information));
                        }
                        else
                        {
                            App.ShellService.AddAction(() => MB.ShowAsync(
                            App.StringResourcesService["VcmkUpdateFail"] + ": " + ErrorHandler.GetErrorMessage(response.Result),
                            App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error));
                        }
                        break;
                    case "DEVICE_SCRIPT_UPD":
                    case "DEVICE_SCRIPT_ADD":
                        // Scripts can change a zone's switch data, so IsSwitchVisible is re-raised
                        // for the current selection.
                        App.ShellService.AddAction(() => this.RaisePropertyChanged(nameof(IsSwitchVisible)));
                        break;
                    case "EVENT":
                        // Unlike the other branches, these notifications are raised directly
                        // rather than through App.ShellService.AddAction. They let CanApplyUpdate
                        // re-check the selected device's affects after a new event arrives.
                        this.RaisePropertyChanged("CanUpdateDevice");
                        this.RaisePropertyChanged("CanApplyUpdate");
                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception thrown while building these reactions is logged here, so it never
                // propagates back into the response service.
                App.LogService.Print(e);
            }
        }
        public void AssignDevice()
        {
            // The new view model receives its window through ui. ShowDialog is not awaited, so
            // this method returns while the dialog is still open.
            AssignDeviceToDomainWindow window = new AssignDeviceToDomainWindow { DataContext = new AssignDeviceToDomainViewModel() };
            ((AssignDeviceToDomainViewModel)window.DataContext).ui=window;
            window.ShowDialog(App.MainWindow);
        }

        public async void RevokeDevice(DeviceModel device)
        {
            // The checks go in order: a selected device, then NotArmed, then a Yes answer to the
            // confirmation. Each earlier failure shows its own message and stops.
            if (SelectedDevice != null)
            {
                if (SelectedDevice.NotArmed)
                {
                    MessageBoxResult question = await MB.Show(App.StringResourcesService["qUnassignDeviceFromDomain"],
                        App.StringResourcesService["confirmation"], MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (question == MessageBoxResult.Yes)
                    {
                        // Users with the NotDomainEngineer role also send the device's DomainId.
                        // Other users send only the device id.
                        if (App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer))
                            App.RequestService.RevokeDeviceFromDomain(SelectedDevice.Id, SelectedDevice.DomainId);
                        else
                            App.RequestService.RevokeDeviceFromDomain(SelectedDevice.Id);
                    }
                }
                else
                    MB.ShowAsync(App.StringResourcesService["deviceArmed"],
                        App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
                MB.ShowAsync(App.StringResourcesService["selectDevice"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void AssignToSite()
        {
            AssignDeviceToSiteWindow window = new AssignDeviceToSiteWindow { DataContext = new AssignDeviceToSiteViewModel() };
            ((AssignDeviceToSiteViewModel)window.DataContext).ui = window;
            // The dialog opens even without a selection; a selected device is only pre-filled into
            // it.
            if (SelectedDevice != null)
                (window.DataContext as AssignDeviceToSiteViewModel).SelectedDevice = SelectedDevice;
            window.ShowDialog(App.MainWindow);
        }

        public void RevokeFromSite()
        {
            if (SelectedDevice != null)
            {
                if (SelectedDevice.NotArmed)
                {
                    // Counts the distinct sites among DeviceSites rows for this device. For
                    // example, rows (device 5, site A, section 1) and (device 5, site A, section
                    // 2) give one site, so Revoke runs directly. Rows with sites A and B open the
                    // chooser window instead.
                    if (App.DataService.DeviceSites.Where(ds => ds.DeviceId == SelectedDevice.Id)
                            .Select(d => d.Site).Distinct().Count() > 1)
                    {
                        RevokeDeviceFromSiteWindow window = new RevokeDeviceFromSiteWindow
                        { DataContext = new RevokeDeviceFromSiteViewModel(SelectedDevice) };
                        ((RevokeDeviceFromSiteViewModel)window.DataContext).ui = window;
                        window.ShowDialog(App.MainWindow);
                    }
                    else
                    {
                        Revoke(SelectedDevice);
                    }
                }
                else
                    MB.ShowAsync(App.StringResourcesService["deviceArmed"],
                        App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
                MB.ShowAsync(App.StringResourcesService["selectDevice"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private async void Revoke(DeviceModel dev)
        {
            // Uses the first entry of the device's own Sites list. A device with no site gets the
            // not-assigned message and no request is sent.
            var site = dev.Sites.FirstOrDefault();
            if (site != null)
            {
                MessageBoxResult result = await MB.Show(
                    string.Format(App.StringResourcesService["qUnassingDeviceFromSite"],
                        dev.Sites.FirstOrDefault().Name), App.StringResourcesService["confirmation"],
                    MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // Mirrors RevokeDevice: NotDomainEngineer users add the DomainId to the
                    // request.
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
                MB.ShowAsync(App.StringResourcesService["deviceNotAssingnedToSite"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void AddZone()//Добавить зону
        {
            // Checks NotArmed before IsOnline, unlike the section and zone actions. An armed
            // device that is also offline therefore reports that it is armed.
            if (SelectedDevice != null)
            {
                if (SelectedDevice.NotArmed)
                {
                    if (SelectedDevice.IsOnline)
                    {
                        InteractiveMasterWindow window = new InteractiveMasterWindow { DataContext = new InteractiveMasterViewModel(SelectedDevice) };
                        ((InteractiveMasterViewModel)window.DataContext).UserControl = window;
                        window.ShowDialog(App.MainWindow);
                    }
                    else
                        MB.ShowAsync(App.StringResourcesService["deviceOffline"],
                            App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                    MB.ShowAsync(App.StringResourcesService["deviceArmed"],
                        App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
                MB.ShowAsync(App.StringResourcesService["selectDevice"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void RenameZone()
        {
            if (SelectedZone != null)
            {
                // Finds the device that contains the selected zone by reference through Childrens.
                // The section lookup two steps below repeats the same search inside that device.
                var device = App.DataService.Devices.FirstOrDefault(d =>
                    d.Childrens.FirstOrDefault(s => s.Childrens.FirstOrDefault(z => z == SelectedZone) != null) != null);
                if (device.IsOnline)
                {
                    if (device.NotArmed)
                    {
                        var sec = device.Childrens.FirstOrDefault(s => s.Childrens.FirstOrDefault(z => z == SelectedZone) != null);
                        // The dialog gets the current name and delay of the zone so it can start
                        // from them, plus the ids needed to address the zone on the device.
                        EditZoneWindow window = new EditZoneWindow { DataContext = new EditZoneViewModel(device, sec.Id, SelectedZone.Id, SelectedZone.Name, SelectedZone.Delay) };
                        ((EditZoneViewModel)window.DataContext).ui = window;
                        window.ShowDialog(App.MainWindow);
                    }
                    else
                        MB.ShowAsync(App.StringResourcesService["deviceArmed"],
                            App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                    MB.ShowAsync(App.StringResourcesService["deviceOffline"],
                        App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
                MB.ShowAsync(App.StringResourcesService["selectZone"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void DeviceSearchCommand()
        {
            // Opens unconditionally; no selection or device state is needed for a search.
            DeviceSearchWindow window = new DeviceSearchWindow { DataContext = new DeviceSearchViewModel() };
            ((DeviceSearchViewModel)window.DataContext).UserControl=window;
            window.ShowDialog(App.MainWindow);
        }

        public void DeleteZone()
        {
            if (SelectedZone != null)
            {
                // Same lookup and checks as RenameZone. Only the ids are passed to the delete
                // dialog.
                var device = App.DataService.Devices.FirstOrDefault(d =>
                    d.Childrens.FirstOrDefault(s => s.Childrens.FirstOrDefault(z => z == SelectedZone) != null) != null);
                if (device.IsOnline)
                {
                    if (device.NotArmed)
                    {
                        var sec = device.Childrens.FirstOrDefault(s => s.Childrens.FirstOrDefault(z => z == SelectedZone) != null);
                        DeleteZoneWindow window = new DeleteZoneWindow { DataContext = new DeleteZoneViewModel(device, sec.Id, SelectedZone.Id) };
                        ((DeleteZoneViewModel)window.DataContext).UserControl=window;
                        window.ShowDialog(App.MainWindow);
                    }
                    else
                        MB.ShowAsync(App.StringResourcesService["deviceArmed"],
                            App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                    MB.ShowAsync(App.StringResourcesService["deviceOffline"],
                        App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
                MB.ShowAsync(App.StringResourcesService["selectZone"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void CreateSection()//Добавить раздел
        {
            if (SelectedDevice != null)
            {
                // Checks IsOnline before NotArmed, so an offline device reports that it is offline
                // even if it is also armed.
                if (SelectedDevice.IsOnline)
                {
                    if (SelectedDevice.NotArmed)
                    {
                        CreateSectionWindow window = new CreateSectionWindow { DataContext = new CreateSectionViewModel(SelectedDevice) };
                        ((CreateSectionViewModel)window.DataContext).UserControl=window;
                        window.ShowDialog(App.MainWindow);
                    }
                    else
                        MB.ShowAsync(App.StringResourcesService["deviceArmed"],
                            App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                    MB.ShowAsync(App.StringResourcesService["deviceOffline"],
                        App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
                MB.ShowAsync(App.StringResourcesService["selectDevice"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void RenameSection()
        {
            if (SelectedSection != null)
            {
                // Finds the owning device by comparing each device's Childrens to the selected
                // section instance. EditSectionViewModel receives the section object itself rather
                // than ids.
                var device = App.DataService.Devices.FirstOrDefault(d =>
                    d.Childrens.FirstOrDefault(s => s == SelectedSection) != null);
                if (device.IsOnline)
                {
                    if (device.NotArmed)
                    {
                        EditSectionWindow window = new EditSectionWindow { DataContext = new EditSectionViewModel(SelectedSection) };
                        ((EditSectionViewModel)window.DataContext).ui=window;
                        window.ShowDialog(App.MainWindow);
                    }
                    else
                        MB.ShowAsync(App.StringResourcesService["deviceArmed"],
                            App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                    MB.ShowAsync(App.StringResourcesService["deviceOffline"],
                        App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
                MB.ShowAsync(App.StringResourcesService["selectSection"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public async void DeleteSection()
        {
            if (SelectedSection != null)
            {
                var device = App.DataService.Devices.FirstOrDefault(d =>
                    d.Childrens.FirstOrDefault(s => s == SelectedSection) != null);
                if (device.IsOnline)
                {
                    if (device.NotArmed)
                    {
                        DeleteSectionWindow deleteSectionWindow = new DeleteSectionWindow { DataContext = new DeleteSectionViewModel(device, SelectedSection.Id) };
                        ((DeleteSectionViewModel)deleteSectionWindow.DataContext).UserControl=deleteSectionWindow;
                        // This dialog is awaited and returns a bool. Only a true result changes
                        // the selection afterwards.
                        bool sectionIsDeleted = await deleteSectionWindow.ShowDialog<bool>(App.MainWindow);
                        if (sectionIsDeleted)
                        {
                            // After a deletion the last remaining section of the device is
                            // selected. With none left, LastOrDefault yields null, which clears
                            // the selection through the SelectedItem setter.
                            SelectedItem = device.Sections.LastOrDefault();
                        }
                    }
                    else
                        MB.ShowAsync(App.StringResourcesService["deviceArmed"],
                            App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                    MB.ShowAsync(App.StringResourcesService["deviceOffline"],
                        App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
                MB.ShowAsync(App.StringResourcesService["selectSection"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        public void Ping()
        {
            if (SelectedDevice != null)
            {
                // Only IsOnline is checked; Ping is sent whether or not the device is armed.
                if (SelectedDevice.IsOnline)
                    App.RequestService.DeviceCommand(SelectedDevice.Id,
                        new PingCommand<EmptyArgument>(new EmptyArgument()));
                else
                    MB.ShowAsync(App.StringResourcesService["deviceOffline"],
                        App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
                MB.ShowAsync(App.StringResourcesService["selectDevice"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void Restart()
        {
            if (SelectedDevice != null)
            {
                // Same checks as Ping, and the same request path, but with a restart command.
                if (SelectedDevice.IsOnline)
                    App.RequestService.DeviceCommand(SelectedDevice.Id,
                        new RestartCommand<EmptyArgument>(new EmptyArgument()));
                else
                    MB.ShowAsync(App.StringResourcesService["deviceOffline"],
                        App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
                MB.ShowAsync(App.StringResourcesService["selectDevice"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void UpdateDevice()
        {
            if (SelectedDevice != null)
            {
                // No online or armed check is made here, and no result is handled in this method.
                App.RequestService.UpdateDevice(SelectedDevice.Id);
            }
            else
                MB.ShowAsync(App.StringResourcesService["selectDevice"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void UpdateDeviceApply()
        {
            if (SelectedDevice != null)
            {
                // Like UpdateDevice, this only needs a selection. Visibility in the menu is left
                // to CanApplyUpdate.
                App.RequestService.UpdateDeviceApply(SelectedDevice.Id);
            }
            else
                MB.ShowAsync(App.StringResourcesService["selectDevice"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void DeviceTimeout()
        {
            if (SelectedDevice != null)
            {
                if (SelectedDevice.IsOnline)
                {
                    // The editor gets only the device id. Being armed does not block it.
                    DeviceTimeoutEditorWindow deviceTimeoutEditorWindow = new DeviceTimeoutEditorWindow { DataContext = new DeviceTimeoutEditorViewModel(SelectedDevice.Id) };
                    ((DeviceTimeoutEditorViewModel)deviceTimeoutEditorWindow.DataContext).ui = deviceTimeoutEditorWindow;
                    deviceTimeoutEditorWindow.ShowDialog(App.MainWindow);
                }
                else
                    MB.ShowAsync(App.StringResourcesService["deviceOffline"],
                        App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
                MB.ShowAsync(App.StringResourcesService["selectDevice"],
                        App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void Arm()
        {
            if (SelectedDevice != null)
            {
                if (SelectedDevice.IsOnline)
                {
                    // A selected section is armed by its own id. A selected zone matches neither
                    // branch, so nothing is sent for it even though SelectedDevice is filled.
                    if (SelectedItem is SectionModel sec)
                    {
                        App.RequestService.DeviceCommand(SelectedDevice.Id,
                            new ArmCommand<SectionArgument<uint>>(new SectionArgument<uint>(SelectedSection.Id)));
                    }
                    else if (SelectedItem is DeviceModel)
                    {
                        // A device with Parted equal to 0 is armed as a whole with one command.
                        if (SelectedDevice.Parted == 0)
                            App.RequestService.DeviceCommand(SelectedDevice.Id,
                                new ArmCommand<EmptyArgument>(new EmptyArgument()));
                        else
                        {
                            // For a device with Parted not equal to 0, one arm command is sent per
                            // section listed for this device in DeviceSites, and -1 entries are
                            // skipped. For example, rows with sections 1, -1 and 3 produce two
                            // commands, for 1 and 3.
                            List<int> sends = new List<int>();
                            foreach (var ds in App.DataService.DeviceSites)
                            {
                                if (ds.DeviceId == SelectedDevice.Id)
                                {
                                    if (ds.Section != -1)
                                    { sends.Add(ds.Section); }
                                }
                            }
                            foreach (int val in sends)
                            {
                                App.RequestService.DeviceCommand(SelectedDevice.Id,
                                    new ArmCommand<SectionArgument<int>>(new SectionArgument<int>(val)));
                            }
                        }
                            
                    }
                }
                else
                    MB.ShowAsync(App.StringResourcesService["deviceOffline"],
                        App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
                MB.ShowAsync(App.StringResourcesService["selectDevice"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void Disarm()
        {
            if (SelectedDevice != null)
            {
                if (SelectedDevice.IsOnline)
                {
                    // Disarm follows the same section and device split as Arm but has no Parted
                    // branch. A selected device is always disarmed with a single command.
                    if (SelectedItem is SectionModel sec)
                    {
                        App.RequestService.DeviceCommand(SelectedDevice.Id,
                            new DisarmCommand<SectionArgument<uint>>(new SectionArgument<uint>(SelectedSection.Id)));
                    }
                    else if (SelectedItem is DeviceModel)
                    {
                        App.RequestService.DeviceCommand(SelectedDevice.Id,
                            new DisarmCommand<EmptyArgument>(new EmptyArgument()));
                    }
                }
                else
                    MB.ShowAsync(App.StringResourcesService["deviceOffline"],
                        App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
                MB.ShowAsync(App.StringResourcesService["selectDevice"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        public void OpenUSSDSender()
        {
            if (SelectedDevice != null)
            {
                if (SelectedDevice.IsOnline)
                {
                    EventModel lastEvent = null;
                    // Collects the active affects with Class 7, Reason 5 and Detector 21. Without
                    // any of them the USSD sender is refused with the cantSendUssd message.
                    List<EventModel> events = SelectedDevice.Affects
                        .Where(a => a.Class == 7
                                    && a.Reason == 5
                                    && a.Detector == 21
                                    && a.Active == 1)
                        .ToList();
                    if (events != null && events.Count > 0)
                    {
                        EventModel choosedEvent = events.First();
                        USSDSenderWindow window;
                        // With several matching events, the one with the latest Time decides which
                        // detector is searched for the SIM event: 28 when its Bearer is 1, and 29
                        // otherwise. With only one event, the first active Reason 6 affect with
                        // Detector 21, 28 or 29 is used instead.
                        if (events.Count > 1)
                        {
                            // A linear scan that keeps the event with the greatest Time. On equal
                            // times the earlier list entry stays chosen.
                            for (int i = 1; i < events.Count; i++)
                            {
                                if (events[i].Time > choosedEvent.Time)
                                {
                                    choosedEvent = events[i];
                                }
                            }

                            if (choosedEvent.JData.Bearer == 1) //2G
                                lastEvent = SelectedDevice.Affects.FirstOrDefault(a =>
                                    a.Class == 7 &&
                                    a.Reason == 6 &&
                                    a.Detector == 28 && a.Active == 1);
                            else //3G
                                lastEvent = SelectedDevice.Affects.FirstOrDefault(a =>
                                    a.Class == 7 &&
                                    a.Reason == 6 &&
                                    a.Detector == 29 && a.Active == 1);
                        }
                        else
                            lastEvent = SelectedDevice.Affects.FirstOrDefault(a =>
                                a.Class == 7 &&
                                a.Reason == 6 &&
                                (a.Detector == 21 ||
                                 a.Detector == 28 ||
                                 a.Detector == 29) && a.Active == 1);

                        if (lastEvent != null)
                        {
                            // Keeps at most the first five characters of the IMSI as written by
                            // ToString. For example, 123456789 gives "12345", while a value of
                            // five digits or fewer is passed unchanged.
                            string bind = lastEvent.JData.IMSI.ToString().Length > 5
                                ? lastEvent.JData.IMSI.ToString().Substring(0, 5)
                                : lastEvent.JData.IMSI.ToString();
                            window = new USSDSenderWindow { DataContext = new USSDSenderViewModel(SelectedDevice.Id, bind) };
                        }
                        else
                        {
                            // Without a matching SIM event the sender opens with only the device
                            // id, so no prefix is pre-filled.
                            window = new USSDSenderWindow { DataContext = new USSDSenderViewModel(SelectedDevice.Id) };
                        }
                        ((USSDSenderViewModel)window.DataContext).UserControl=window;
                        window.ShowDialog(App.MainWindow);
                    }
                    else
                        MB.ShowAsync(App.StringResourcesService["cantSendUssd"],
                            App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                    MB.ShowAsync(App.StringResourcesService["deviceOffline"],
                        App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
                MB.ShowAsync(App.StringResourcesService["selectDevice"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        public void DeviceUsers()
        {
            if (SelectedDevice != null)
            {
                if (SelectedDevice.IsOnline)
                {
                    // Requires an online device; its armed state does not matter here.
                    DeviceUsersWindow window = new DeviceUsersWindow() { DataContext = new DeviceUsersViewModel(SelectedDevice) };
                    ((DeviceUsersViewModel)window.DataContext).UserControl= window;
                    window.ShowDialog(App.MainWindow);
                }
                else
                    MB.ShowAsync(App.StringResourcesService["deviceOffline"],
                        App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
                MB.ShowAsync(App.StringResourcesService["selectDevice"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        public void Surgard()
        {
            // Acts only when a device node itself is selected. A section or zone selection does
            // nothing, and no message is shown.
            if (SelectedItem is DeviceModel devSelected)
            {
                var window = new SurgardWindow() { DataContext = new SurgardViewModel(devSelected.Id) };
                ((SurgardViewModel)window.DataContext).UserControl = window;
                window.ShowDialog(App.MainWindow);
            }
        }
        public void DeviceScripts()
        {
            if (SelectedDevice != null)
            {
                if (SelectedDevice.IsOnline)
                {
                    // The scripts window opens only if at least one zone on the device has
                    // Detector 13. Otherwise a warning with the needRelayToControlScripts text is
                    // shown.
                    if (SelectedDevice.Sections.Any(s => s.Zones.Any(z => z.Detector == 13)))
                    {
                        DeviceScriptsWindow window = new DeviceScriptsWindow { DataContext = new DeviceScriptsViewModel(SelectedDevice) };
                        ((DeviceScriptsViewModel)window.DataContext).UserControl = window;
                        window.ShowDialog(App.MainWindow);
                    }
                    else
                        MB.ShowAsync(App.StringResourcesService["needRelayToControlScripts"],
                            App.StringResourcesService["warning"], MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else
                    MB.ShowAsync(App.StringResourcesService["deviceOffline"],
                        App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
                MB.ShowAsync(App.StringResourcesService["selectDevice"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
    
        public void JumpToSite()
        {
            if (SelectedDevice != null)
            {
                // Jumps to the first site of the device. A device without sites, or with Sites
                // null, makes this method do nothing.
                SiteModel sel = SelectedDevice.Sites?.FirstOrDefault();
                if (sel != null)
                {
                    // Reuses the existing sites dock when FindDock returns one, and only changes
                    // its selection.
                    var obj = (App.MainWindow.DataContext as MainWindowViewModel).FindDock<SitesControl, SitesControlViewModel>(true);
                    if (obj != null)
                    {
                        SitesControl control = obj.Item1;
                        if (obj.Item2 is SitesControlViewModel contextModel)
                        {
                            contextModel.SelectedItem = sel;
                        }
                    }
                    else
                    {
                        // Without an existing dock, a new sites dock is created at the left-top
                        // place with the sites title, and the site is selected in it.
                        var newObject =
                            (App.MainWindow.DataContext as MainWindowViewModel).CreateDockControl<SitesControl,
                                SitesControlViewModel>(UIService.UIDockPlace.LeftTop,
                                App.StringResourcesService["sites"]);
                        newObject.Item2.SelectedItem = sel;
                    }
                    // Closes UserControl only when it is a Window. Otherwise it is left as it is.
                    Window window = UserControl as Window;
                    if (window != null)
                    {
                        window.Close();
                    }
                }
            }
        }
        public void Switch()
        {
            // SelectedItem and SelectedZone refer to the same zone here, because the SelectedItem
            // setter assigned both. The device and section are looked up again by reference
            // through Sections and Zones.
            if (SelectedItem is ZoneModel zone && zone.SwitchData != null)
            {
                DeviceModel selectedDevice = App.DataService.Devices.FirstOrDefault(d =>
                    d.Sections.FirstOrDefault(s => s.Zones.Any(z => z == SelectedZone)) != null);
                SectionModel selectedSection = selectedDevice.Sections.FirstOrDefault(s =>
                        s.Zones.Any(z => z == SelectedZone));
                // One row with one item means there is a single possible action. Its SwitchValue
                // is sent at once as a script execution command, and no window is shown.
                if (SelectedZone.SwitchData.Rows.Count == 1 && SelectedZone.SwitchData.Rows[0].Items.Count == 1)
                {
                    App.RequestService.DeviceCommand(selectedDevice.Id,
                        new ScriptExecutionCommand<ScriptExecutionArgument<uint, uint, byte>>(
                            new ScriptExecutionArgument<uint, uint, byte>(selectedSection.Id, SelectedZone.Id,
                                SelectedZone.SwitchData.Rows[0].Items[0].SwitchValue)));
                }
                else
                {
                    // Any other layout of SwitchData opens SwitchWindow, so the user can choose
                    // among the items.
                    SwitchWindow window = new SwitchWindow
                    {
                        DataContext = new SwitchViewModel(selectedDevice, selectedSection, SelectedZone)
                    };
                    ((SwitchViewModel)window.DataContext).UserControl = window;
                    window.ShowDialog(App.MainWindow);
                }
            }
        }
        public void SetRelay(int val)
        {
            if (SelectedZone != null)
            {
                // Relies on SelectedDevice and SelectedSection having been filled as the zone's
                // owners by the SelectedZone setter. val is passed through unchanged together with
                // a fixed 0.
                App.RequestService.Relay(SelectedDevice.Id, SelectedSection.Id, SelectedZone.Id, val, 0);
            }
        }
        public void UarmSet()
        {
            if (SelectedDevice != null)
            {
                // The Uarm requests need only a selected device and otherwise return silently. No
                // online or armed check is made.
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
        public List<HotkeyService.HotkeyEntry> GetHotkeys()
        {
            // Entries share function keys and differ by modifier. F2, F3, F4 and F6 mean create or
            // assign, Shift with the same key removes, and Alt with F4 or F6 edits.
            List<HotkeyService.HotkeyEntry> list = new List<HotkeyService.HotkeyEntry>();
            list.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["newDevice"], AssignDevice, HotkeyService.FButton.F2));
            list.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["assignToSite"], AssignToSite, HotkeyService.FButton.F3));
            list.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["createSection"], CreateSection, HotkeyService.FButton.F4));
            list.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["ping"], Ping, HotkeyService.FButton.F5));
            list.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["assignZone"], AddZone, HotkeyService.FButton.F6));
            list.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["editSection"], RenameSection, HotkeyService.FButton.F4, HotkeyService.FMod.Alt));
            list.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["editZone"], RenameZone, HotkeyService.FButton.F6, HotkeyService.FMod.Alt));
            // RevokeDevice takes a parameter, so it is wrapped in a lambda to fit the
            // parameterless hotkey action.
            list.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["deleteDevice"], () => { RevokeDevice(SelectedDevice); }, HotkeyService.FButton.F2, HotkeyService.FMod.Shift));
            list.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["unassignFromSite"], RevokeFromSite, HotkeyService.FButton.F3, HotkeyService.FMod.Shift));
            list.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["deleteSection"], DeleteSection, HotkeyService.FButton.F4, HotkeyService.FMod.Shift));
            list.Add(new HotkeyService.HotkeyEntry(App.StringResourcesService["deleteZone"], DeleteZone, HotkeyService.FButton.F6, HotkeyService.FMod.Shift));
            return list;
        }

        public void Dispose()
        {
            // Detaches the response and configuration handlers added in the constructor, so
            // replies no longer reach this model after it is disposed.
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
            App.ConfigurationService.SavedConfiguration -= ConfigurationService_SavedConfiguration;
        }

        public void CollapseAll()
        {
            // Needs tree, so it depends on SetUiEvents having run. Only realized containers are
            // visited.
            var treeCont= tree.GetRealizedContainers();
            if (treeCont.Count() > 0)
                DoCollapse(treeCont);
        }

        public void DoCollapse(IEnumerable<Control> container)
        {
            foreach (var treeItem in container)
            {
                var item = treeItem as TreeViewItem;
                if (item != null)
                {
                    // Children are collapsed before their parent. The whole realized branch ends
                    // up collapsed, so reopening a device later shows its sections closed.
                    if (item.GetRealizedContainers().Count() > 0)
                        DoCollapse(item.GetRealizedContainers());
                    (treeItem as TreeViewItem).IsExpanded = false;
                }
            }
        }

        public void SelectFinded(ISearchable finded)
        {
            // The item is selected immediately and also kept in tempSel. Blinking and the delayed
            // expansion use tempSel even if the selection changes meanwhile.
            SelectedItem = finded;
            tempSel = finded;
            if (tempSel is ZoneModel zone)
            {
                // For a zone, both the owning device and section are remembered, so the tree can
                // be expanded level by level. Entries with null Sections or Zones are skipped.
                devToExp = Devices.FirstOrDefault(d => d.Sections != null && d.Sections.Any(s => s.Zones != null && s.Zones.Contains(zone)));
                secToExp = devToExp.Sections.FirstOrDefault(s => s.Zones != null && s.Zones.Contains(zone));
            }
            else if (tempSel is SectionModel sec)
            {
                devToExp = Devices.FirstOrDefault(d => d.Sections != null && d.Sections.Contains(sec));
            }
            if (!(tempSel is DeviceModel))
            {
                // If the tree has no containers yet, expansion waits for ContainerPrepared.
                // Device_Materialized then expands the device as soon as its container appears.
                if (tree.GetRealizedContainers().Count() == 0)
                    tree.ContainerPrepared += Device_Materialized;
                else
                {
                    // With containers present, the device's container is fetched directly and
                    // expanded at once.
                    var devCont = tree.ContainerFromItem(devToExp);
                    ExpandDevice(devCont as TreeViewItem);
                }
            }
            else
                BlinkCounter = 20;
        }

        private void ExpandDevice(TreeViewItem treeItem)
        {
            // Expands the device node. A section needs nothing deeper and goes straight to the
            // blink, while a zone still needs its section expanded.
            treeItem.IsExpanded = true;
            if (tempSel is ZoneModel)
            {
                devCont = treeItem;
                // The device's section containers may not exist right after expansion. In that
                // case Section_Materialized finishes the job when they are prepared.
                if (devCont.GetRealizedContainers().Count() == 0)
                {
                    devCont.ContainerPrepared += Section_Materialized;
                }
                else
                {
                    // When section containers already exist, the zone's section is located in this
                    // device and expanded immediately.
                    var container = treeItem.ContainerFromItem(secToExp) as TreeViewItem;
                    ExpandSection(container);
                }
            }
            else
                BlinkCounter = 20;
        }
        private void ExpandSection(TreeViewItem container)
        {
            // Expanding the section makes the zone visible. The blink then starts from 20, as for
            // the other levels.
            container.IsExpanded = true;
            BlinkCounter = 20;
        }

        private void Device_Materialized(object sender, ContainerPreparedEventArgs e)
        {
            
            // Does nothing unless a search target is pending. Each prepared container is checked,
            // and only the one bound to devToExp triggers the expansion.
            if (tempSel != null)
            {
                var c = e.Container;
                {
                    if (c.DataContext == devToExp)
                    {
                        ExpandDevice(c as TreeViewItem);
                    }
                }
            }
        }
        private void Section_Materialized(object sender, ContainerPreparedEventArgs e)
        {
            if (tempSel != null)
            {
                var c = e.Container;
                {
                    // Matches the prepared section container by its DataContext against secToExp,
                    // then expands it and starts the blink.
                    if (c.DataContext == secToExp)
                    {
                        ExpandSection(c as TreeViewItem);
                    }
                }
            }
        }
    }
}
