/*
 * Acts as the view model behind the main window. After login, SetUIOnRoles turns the role bit
 * flags into boolean properties, and those booleans decide which panes InitDockControls opens,
 * which collections the global search walks and where a search hit is shown. Panes are hosted two
 * ways: as dockable panes created and looked up through the UIDockFactory in DockFactory, which is
 * built from App.UIService on first use, and as tab-based panels found by name (leftTab,
 * bottomTab, rightTab, topTab) on the window held in ui. Alarm and malfunction handler panes are
 * tracked by id, so an id never gets a second pane while the first is registered. The rest are
 * menu handlers that reopen a pane or show a modal dialog over App.MainWindow, plus the version
 * check, the colour style swap and the Ivideon token exchange.
 */
using System;
using Avalonia.Controls;
using ReactiveUI;
using System.Reactive;
using ArmCross.Services.ShellService;
using Avalonia.Threading;
using ArmCross.Models;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using System.Diagnostics;
using ArmCross.Utils.ErrorHandler;
using Dock.Model.Core;
using System.Collections.Generic;
using ArmCross.Services.UIService;
using ArmCross.Services.UIService.DockWrapper;
using ArmCross.Views.AlarmGuards;
using ArmCross.Views.CustomTreeView;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.ApplicationLifetimes;
using System.IO;
using Avalonia;
using ArmCross.Views;
using System.Collections.ObjectModel;
using Avalonia.Styling;
using ArmCross.Interfaces;
using ArmCross.Models.SearchItemModel;
using ArmCross.Views.MalfunctionsManager;
using ArmCross.Views.Reports;
using ArmCross.ViewModels.MalfunctionsManager;
using Avalonia.Input;
using ArmCross.Models.SiteSchemeGetModel;
using Avalonia.Layout;
using NetCoreAudio;
using ArmCross.ViewModels.SuperAdmin;
using ArmCross.Views.SuperAdmin;
using System.Net.Http;
using System.Net.Http.Json;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using ArmCross.Views.Common;
using ArmCross.ViewModels.Common;
using static ArmCross.Services.ImagesService.ImagesService;
using Newtonsoft.Json;
using System.Linq;
using System.Runtime.InteropServices;
using ArmCross.Services.LogService;
using Mapsui;

namespace ArmCross.ViewModels;

public class MainWindowViewModel : ViewModelBase, IScreen
{
    /// <summary>
    /// Window whose named TabControls the tab-panel helpers look up with FindControl, so it must be
    /// assigned before any of them run; if it is null those calls throw rather than return.
    /// </summary>
    public MainWindow? ui { get; set; }


    /// <summary>
    /// Backing field for IsHotkeyBarVisible, refreshed from App_HotkeysEnabled at construction and
    /// after every configuration save.
    /// </summary>
    private bool isHotkeyBarVisible;

    public RoutingState Router { get; }

    /// <summary>
    /// Only LogoutSessionCommand is assigned in this class (in the constructor); it routes to
    /// onLogoutSessionHandler.
    /// </summary>
    public IReactiveCommand? LogoutSessionCommand { get; private set; }
    public IReactiveCommand? AlarmMonitorCommand { get; private set; }
    public IReactiveCommand? TestCommand { get; private set; }


    /// <summary>
    /// Role flags start false and are only ever set to true in SetUIOnRoles, so a second call can
    /// add roles but never remove one.
    /// </summary>
    private bool isSuperAdmin = false;
    private bool isOrgAdmin = false;
    /// <summary>
    /// Unlike the role flags, this one starts from configuration and is rewritten by
    /// ConfigurationService_SavedConfiguration.
    /// </summary>
    private bool isEnabledMalfMonitor = App.ConfigurationService.Malfunction_UseMalfManager;
    private bool isDomainAdmin = false;
    private bool isOperatorBks = false;
    private bool isOrgLawyer = false;
    private bool isDomainLawyer = false;
    private bool isOperator = false;
    private bool isDutyOfficer = false;
    private bool isEngineer = false;
    private bool isGz = false;

    /// <summary>
    /// Alarm handler panes keyed by alarm id; CreateNewAlarmHandlerControl skips an id already
    /// present and CloseAlarmHandlerControl removes it, so one pane per alarm.
    /// </summary>
    private Dictionary<int,UserControl> alarmControlsStorage = new Dictionary<int, UserControl>();
    /// <summary>
    /// Malfunction handler panes keyed by malfunction id, kept the same way as the alarm storage
    /// but through the malfunction create and close methods.
    /// </summary>
    private Dictionary<uint, UserControl> malfunctionsControlsStorage = new Dictionary<uint, UserControl>();

    public MainWindowViewModel()
    {
        LogoutSessionCommand = ReactiveCommand.Create(onLogoutSessionHandler);
        Router = new RoutingState();
        IsHotkeyBarVisible = App.ConfigurationService.App_HotkeysEnabled;
        // Subscribing here is what lets a saved configuration toggle the hotkey bar and the
        // malfunction manager while the window is open.
        App.ConfigurationService.SavedConfiguration += ConfigurationService_SavedConfiguration;
        // Applies the configured colour style before the window first renders.
        SetAppColor();
    }

    /// <summary>
    /// Detaches from the configuration-saved event when the object is finalized.
    /// </summary>
    ~MainWindowViewModel()
    {
        App.ConfigurationService.SavedConfiguration -= ConfigurationService_SavedConfiguration;
    }
   


    /// <summary>
    /// Swaps the application colour theme by keeping one of the global styles held at positions 4
    /// through 8 and dropping the other four.
    /// </summary>
    public void SetAppColor()
    {
        if(Application.Current!=null)
        {
            Avalonia.Styling.Styles globalStyles = Application.Current.Styles;
            // App_Color picks a style among the five slots from index 4. Example: App_Color 2
            // gives index 6, so the style at index 6 is taken before anything is removed.
            int colorIndex = App.ConfigurationService.App_Color+4;
            IStyle newStyle = globalStyles[colorIndex];
            // Removing index 4 five times drops the original entries 4, 5, 6, 7 and 8 in turn,
            // because each removal shifts the next one down into position 4.
            for (int i = 0; i < 5; i++)
                globalStyles.Remove(globalStyles[4]);
            // The kept style goes back at the end of the list, so only the chosen colour remains
            // after the five removals.
            globalStyles.Add(newStyle);
        }
    }

    /// <summary>
    /// Runs on every configuration save and brings the visible UI in line with the new settings.
    /// </summary>
    private void ConfigurationService_SavedConfiguration(object? sender, string e)
    {
        IsHotkeyBarVisible = App.ConfigurationService.App_HotkeysEnabled;

        // ClientCreatorWizardItemVisible reads configuration directly and has no backing field, so
        // bindings must be told to re-read it.
        RaisePropertyChanged(nameof(ClientCreatorWizardItemVisible));

        // With the malfunction manager turned off, local malfunction data is cleared, every open
        // handler pane sends a cancel, and the manager pane is closed.
        if (!App.ConfigurationService.Malfunction_UseMalfManager)
        {
            App.DataService.Malfunctions.Clear();
            FindMalfunctionOnHandle();
            CloseDockControls<MalfunctionsManagerControl>();
        }
        else
        {
            // With the manager turned on, malfunctions are requested again and the manager pane is
            // closed and then recreated focused, so it starts with fresh state.
            App.RequestService.MalfunctionsRequest();
            CloseDockControls<MalfunctionsManagerControl>();
            if (App.ConfigurationService.Malfunction_UseMalfManager)
            {
                var response = CreateDockControl<MalfunctionsManagerControl, MalfunctionsManagerViewModel>(UIDockPlace.RightTop, App.StringResourcesService["malfunctionMonitor"], null, true);
            }
        }

        // Updated last so bindings see the new value only after the panes have been opened or
        // closed.
        IsEnabledMalfMonitor = App.ConfigurationService.Malfunction_UseMalfManager;
    }
    public bool IsSuperAdmin
    {
        get => isSuperAdmin;
        private set => this.RaiseAndSetIfChanged(ref isSuperAdmin, value);
    }

    public bool IsOrgAdmin
    {
        get => isOrgAdmin;
        set => this.RaiseAndSetIfChanged(ref isOrgAdmin, value);
    }
    public bool IsEnabledMalfMonitor
    {
        get => isEnabledMalfMonitor;
        set => this.RaiseAndSetIfChanged(ref isEnabledMalfMonitor, value);
    }
    public bool IsDomainAdmin
    {
        get => isDomainAdmin;
        set => this.RaiseAndSetIfChanged(ref isDomainAdmin, value);
    }
    public bool IsOperatorBks
    {
        get => isOperatorBks;
        set => this.RaiseAndSetIfChanged(ref isOperatorBks, value);
    }
    public bool IsOrgLawyer
    {
        get => isOrgLawyer;
        set => this.RaiseAndSetIfChanged(ref isOrgLawyer, value);
    }
    public bool IsDomainLawyer
    {
        get => isDomainLawyer;
        set => this.RaiseAndSetIfChanged(ref isDomainLawyer, value);
    }
    public bool IsOperator
    {
        get => isOperator;
        set => this.RaiseAndSetIfChanged(ref isOperator, value);
    }
    public bool IsDutyOfficer
    {
        get => isDutyOfficer;
        set => this.RaiseAndSetIfChanged(ref isDutyOfficer, value);
    }
    public bool IsEngineer
    {
        get => isEngineer;
        set => this.RaiseAndSetIfChanged(ref isEngineer, value);
    }
    public bool IsGZ
    {
        get => isGz;
        set => this.RaiseAndSetIfChanged(ref isGz, value);
    }

    /// <summary>
    /// Reports are hidden for users holding the SuperAdmin flag or the Trinket flag; every other
    /// role combination sees them.
    /// </summary>
    public bool IsReportsVisible
    {
        get => !App.DataService.Roles.Roles.HasFlag(RolesEnum.SuperAdmin) && !App.DataService.Roles.Roles.HasFlag(RolesEnum.Trinket);
    }

    /// <summary>
    /// Read straight from configuration on each get; kept current by the RaisePropertyChanged call
    /// in the configuration-saved handler.
    /// </summary>
    public bool ClientCreatorWizardItemVisible
    {
        get => App.ConfigurationService.App_UseClientCreatorWizard;
    }

    public bool IsHotkeyBarVisible
    {
        get => isHotkeyBarVisible;
        set => this.RaiseAndSetIfChanged(ref isHotkeyBarVisible, value);
    }
    /// <summary>
    /// Exposes the shared site collection from App.DataService itself, so changes made there show
    /// up in bound views without copying.
    /// </summary>
    public ObservableCollection<SiteModel> Elements
    {
        get
        {
            return App.DataService.Sites!;
        }
    }


    /// <summary>
    /// Entry point after login. It maps each RolesEnum bit to its boolean, then builds the status
    /// bar, opens the role's default panes and runs the version check, in that order.
    /// </summary>
    public void SetUIOnRoles(RolesModel model)
    {
        RolesEnum roles = model.Roles;

        // Each test masks one bit, so a user carrying several roles gets several flags. Example:
        // OrgAdmin | Lawyer sets both IsOrgAdmin and IsOrgLawyer.
        if ((roles & RolesEnum.SuperAdmin) == RolesEnum.SuperAdmin)
            IsSuperAdmin = true;
        if ((roles & RolesEnum.OrgAdmin) == RolesEnum.OrgAdmin)
            IsOrgAdmin = true;
        if ((roles & RolesEnum.DomainAdmin) == RolesEnum.DomainAdmin)
            IsDomainAdmin = true;
        if ((roles & RolesEnum.CrmAdmin) == RolesEnum.CrmAdmin)
            IsOperatorBks = true;
        if ((roles & RolesEnum.Lawyer) == RolesEnum.Lawyer)
            IsOrgLawyer = true;
        if ((roles & RolesEnum.LawyerDom) == RolesEnum.LawyerDom)
            IsDomainLawyer = true;
        if ((roles & RolesEnum.Operator) == RolesEnum.Operator)
            IsOperator = true;
        if ((roles & RolesEnum.Officer) == RolesEnum.Officer)
            IsDutyOfficer = true;
        // Either engineer bit counts as engineer, and either police squad or squad dispatcher
        // counts as GZ.
        if ((roles & RolesEnum.Engineer) == RolesEnum.Engineer || (roles & RolesEnum.NotDomainEngineer) == RolesEnum.NotDomainEngineer)
            IsEngineer = true;
        if ((roles & RolesEnum.PoliceSquad) == RolesEnum.PoliceSquad || (roles & RolesEnum.SquadDispatcher) == RolesEnum.SquadDispatcher)
            IsGZ = true;



        // InitTopToolPanel must run first because it creates statusBarVM, which Mute relies on.
        InitTopToolPanel();
        InitDockControls();
        CompareVersion();

    }
    /// <summary>
    /// Opens the site search as a modal dialog over the main window, linking the view model back to
    /// its window through UserControl.
    /// </summary>
    public void SearchSite()
    {

        SiteSearchWindow ssw = new SiteSearchWindow();
        var ssvm = new SiteSearchViewModel();
        ssw.DataContext = ssvm;
        ssvm.UserControl = ssw;
        ssw.ShowDialog(App.MainWindow);
    }
    
    /// <summary>
    /// Offers an update when the running version is below the server's Enabled_Version. It returns
    /// early when the server gives no version string.
    /// </summary>
    public async void CompareVersion()
    {
        var current = App.AppInfoService.Version;
        if (string.IsNullOrWhiteSpace(App.ServerOptionsService.Enabled_Version))
            return;
        // Version parses dotted numeric strings, so a malformed server value throws here; async
        // void means the exception is not passed back to SetUIOnRoles.
        var enable = new Version(App.ServerOptionsService.Enabled_Version);
        // Version compares its parts numerically. Example: 1.9.0 is below 1.10.0, even though
        // "1.9" would sort after "1.10" as text.
        if (current<enable)
        {
            string download_link = "";
            // Chooses the download link for the current platform: the Linux link, or the 64-bit or
            // 32-bit Windows link by the OS bitness.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                download_link = App.ServerOptionsService.Enabled_Linux;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (Environment.Is64BitOperatingSystem)
                    download_link = App.ServerOptionsService.Enabled_W64;
                else
                    download_link = App.ServerOptionsService.Enabled_W86;
            }
            // The prompt only appears when a link exists for this platform and the user has
            // App_ShowUpdate enabled.
            if(!string.IsNullOrWhiteSpace(download_link)&&App.ConfigurationService.App_ShowUpdate)
            {
                var message = App.StringResourcesService["currentVersion"] + current?.ToString()+"\n"+App.StringResourcesService["enableUpdate"] + enable?.ToString() + "\n" + App.StringResourcesService["qOpenLink"];
                var res = await MB.Show(message
                                , App.StringResourcesService["warning"]
                                , MessageBoxButton.YesNo
                                , MessageBoxImage.Question, App.MainWindow);
                if(res==MessageBoxResult.Yes)
                    Process.Start(new ProcessStartInfo(download_link) { UseShellExecute = true });
            }
            
        }
    }

    /// <summary>
    /// Opens one non-closable alarm handling pane next to the alarm manager; a second call for the
    /// same AlarmId does nothing while the first pane is still registered.
    /// </summary>
    public void CreateNewAlarmHandlerControl(NewAlarmModel alarm, UserControl alarmManagerControl, string header = null)
    {
        if(header==null)
            header = App.StringResourcesService["alarmHandling"];
        if(!alarmControlsStorage.ContainsKey(alarm.AlarmId))
        {
            var vm = new NewAlarmHandlingControlViewModel(alarm);
            var uc = new NewAlarmHandlingControl() { DataContext = vm };
            vm.UserControl = uc;

            // CanClose false keeps the user from closing the pane from its tab; closing goes
            // through CloseAlarmHandlerControl.
            var context = new UIDockContext()
            {
                CanClose = false,
            };
            // Registered before the pane is docked, so a repeated request for this id during
            // docking is already ignored.
            alarmControlsStorage.Add(alarm.AlarmId, uc);
            CreateDockControlNearParent<NewAlarmHandlingControl, NewAlarmHandlingControlViewModel>(uc, vm, header, alarmManagerControl, context,true);
        }
    }
    
    /// <summary>
    /// Closes and disposes the pane for one alarm id and drops it from the storage so the id can be
    /// opened again later.
    /// </summary>
    public void CloseAlarmHandlerControl(int alarmId)
    {
        var result = FindAlarmControlFromDocking(alarmId);
        if (result!=null)
        {
            (result.Item1.DataContext as DockItemWrapperViewModel).CanClose = true;
            // CanClose was set false when the pane was created, so the line above must flip it
            // before the factory will close it.
            DockFactory.CloseDockable(result.Item1.DataContext as DockItemWrapperViewModel);
            result.Item1.Dispose();
            alarmControlsStorage.Remove(alarmId);
        }
    }

    /// <summary>
    /// Scans the docked wrappers that hold NewAlarmHandlingControl and returns the first whose view
    /// model has this AlarmId and whose wrapper has a DataContext; null when none matches.
    /// </summary>
    public Tuple<DockItemWrapperView, NewAlarmHandlingControl> FindAlarmControlFromDocking(int alarmId)
    {
        var wrappers =  App.UIService.GetDockItemWrappers<NewAlarmHandlingControl>();
        foreach (var wrapper in wrappers)
        {
            var alarmControl = (wrapper.Content as NewAlarmHandlingControl)?.DataContext as NewAlarmHandlingControlViewModel;
            if (alarmControl?.AlarmId == alarmId && wrapper.DataContext != null)
                return new Tuple<DockItemWrapperView, NewAlarmHandlingControl>(wrapper, wrapper.Content as NewAlarmHandlingControl);
        }

        return null;
    }

    /// <summary>
    /// Looks for an existing docked pane of the given type; if none is found and a header is
    /// supplied, it creates one in LeftTop. With no header and no pane the result is null.
    /// </summary>
    public Tuple<ControlType, ViewModelType> FindDock<ControlType, ViewModelType>(bool focus = false, string header = null)
        where ControlType : UserControl, new()
        where ViewModelType : ViewModelBase, new()
    {
        var result = DockFactory.FindControl<ControlType, ViewModelType>(focus);
        if (result == null && header is not null)
            result = CreateDockControl<ControlType, ViewModelType>(UIDockPlace.LeftTop, header, null, focus);
        return result;
    }
    /// <summary>
    /// Finds or creates the pane, then asks its view model to select its first row when it
    /// implements ISelectFirst, then focuses the control.
    /// </summary>
    public void FindAndSelectFirst<ControlType, ViewModelType>(bool focus, string header = null)
        where ControlType : UserControl, new()
        where ViewModelType : ViewModelBase, new()
    {
        var tuple = FindDock<ControlType, ViewModelType>(focus, header);

        if (tuple.Item2 is ISelectFirst selectFirst)
        {
            selectFirst.SelectFirstItem();
        }

        if (tuple.Item1 != null)
            tuple.Item1.Focus();

    }

    /// <summary>
    /// Tries the tab panels in the order Bottom, Top, Left, Right and stops at the first one that
    /// selects and focuses a tab holding this alarm.
    /// </summary>
    public bool HasAlarmWindowAndOpen(int alarmId)
    {
        if (HasAlarmWindowAndOpenByLoc(alarmId, TabLocation.Bottom) == true)
            return true;
        if (HasAlarmWindowAndOpenByLoc(alarmId, TabLocation.Top) == true)
            return true;
        if (HasAlarmWindowAndOpenByLoc(alarmId, TabLocation.Left) == true)
            return true;
        if (HasAlarmWindowAndOpenByLoc(alarmId, TabLocation.Right) == true)
            return true;
        return false;

    }
    /// <summary>
    /// Any location other than Bottom or Right, Top included, resolves to leftTab here.
    /// </summary>
    private bool HasAlarmWindowAndOpenByLoc(int alarmId, TabLocation location)
    {
        string tabName = "leftTab";
        if (location == TabLocation.Bottom)
            tabName = "bottomTab";
        else
        if (location == TabLocation.Right)
            tabName = "rightTab";
        var tabs = ui.FindControl<TabControl>(tabName);
        if (tabs == null)
            return false;
        var listItems = tabs.Items;
        if (listItems == null)
            return false;
        // Keeps only tabs whose content is a NewAlarmHandlingControl, pairing each tab with that
        // control so the match below can read its view model.
        var list = listItems.Where(t => (t as ContentControl)?.Content is NewAlarmHandlingControl)?.Select(t2 => (Content: t2 as ContentControl, Alarm: (t2 as ContentControl).Content as NewAlarmHandlingControl)).ToList();
        // Matches on AlarmId from the control's view model; the tuple is a value type, so
        // FirstOrDefault yields null through the nullable result only when the list itself is
        // null.
        var findedItem = list?.FirstOrDefault(t3 => (t3.Alarm?.DataContext as NewAlarmHandlingControlViewModel)?.AlarmId == alarmId);
        if (findedItem == null)
            return false;
        // The tab must still be in the items to be selected; the control is focused only if the
        // tab content is a UserControl.
        int findedIndex = listItems.IndexOf(findedItem.Value.Content);
        if (findedIndex != -1)
        {
            tabs.SelectedItem = findedItem.Value.Content;
            var control = findedItem.Value.Content.Content as UserControl;
            if (control != null)
            {
                control.Focus();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Malfunction counterpart of CreateNewAlarmHandlerControl: one non-closable handler pane per
    /// malfunction Id, docked next to the malfunction manager.
    /// </summary>
    public void CreateMalfunctionHandlerControl(MalfunctionModel malfunction, UserControl malfunctionManagerControl, string header = null)
    {
        if (header == null)
            header = App.StringResourcesService["malfunctionHandling"];
        if (!malfunctionsControlsStorage.ContainsKey(malfunction.Id))
        {
            var vm = new MalfunctionHandlerViewModel(malfunction);
            var uc = new MalfunctionHandlerControl() { DataContext = vm };
            vm.UserControl = uc;

            var context = new UIDockContext()
            {
                CanClose = false,
            };
            malfunctionsControlsStorage.Add(malfunction.Id, uc);
            CreateDockControlNearParent<MalfunctionHandlerControl, MalfunctionHandlerViewModel>(uc, vm, header, malfunctionManagerControl, context,true);
        }
    }

    /// <summary>
    /// Closes the pane for one malfunction, also taking it out of its owner dock's visible list,
    /// then disposes it and frees the id for reuse.
    /// </summary>
    public void CloseMalfunctionHandlerControl(uint malfunctionId)
    {
        var result = FindMalfunctionControlFromDocking(malfunctionId);
        if (result != null)
        {
            (result.Item1.DataContext as DockItemWrapperViewModel).CanClose = true;
            DockFactory.CloseDockable(result.Item1.DataContext as DockItemWrapperViewModel);
            // The owner is read after CloseDockable; when it is an IDock the wrapper is also
            // removed from VisibleDockables.
            var parent = ((result.Item1.DataContext as DockItemWrapperViewModel).Owner as IDock);
            if(parent!=null)
            {
                parent.VisibleDockables.Remove(result.Item1.DataContext as DockItemWrapperViewModel);
            }
            
            result.Item1.Dispose();
            malfunctionsControlsStorage.Remove(malfunctionId);
        }
    }

    /// <summary>
    /// Returns the first docked handler pane whose malfunction Id equals the argument, or null.
    /// </summary>
    public Tuple<DockItemWrapperView, MalfunctionHandlerControl> FindMalfunctionControlFromDocking(uint malfunctionId)
    {
        var wrappers = App.UIService.GetDockItemWrappers<MalfunctionHandlerControl>();
        foreach (var wrapper in wrappers)
        {
            var malfunctionControl = (wrapper.Content as MalfunctionHandlerControl)?.DataContext as MalfunctionHandlerViewModel;
            if (malfunctionControl?.Malfunction.Id == malfunctionId)
                return new Tuple<DockItemWrapperView, MalfunctionHandlerControl>(wrapper, wrapper.Content as MalfunctionHandlerControl);
        }

        return null;
    }

    /// <summary>
    /// Sends a cancel close request for every open malfunction handler pane; used when the
    /// malfunction manager is switched off.
    /// </summary>
    public void FindMalfunctionOnHandle()
    {
        var wrappers = App.UIService.GetDockItemWrappers<MalfunctionHandlerControl>();
        foreach (var wrapper in wrappers)
        {
            var malfunctionControl = (wrapper.Content as MalfunctionHandlerControl)?.DataContext as MalfunctionHandlerViewModel;
            // Id is a uint, so this lifted comparison is true whenever the wrapper holds a
            // MalfunctionHandlerViewModel.
            if (malfunctionControl?.Malfunction.Id != null)
            {
                var malfunctionHandler = (wrapper.Content as MalfunctionHandlerControl).DataContext as MalfunctionHandlerViewModel;
                App.RequestService.MalfunctionClose(malfunctionHandler.Malfunction.Id, MalfunctionActionEnum.Cancel);
            }
        }
    }

    /// <summary>
    /// Builds the site scheme control through its own factory and docks it closable and focused at
    /// RightTop, with the site name filled into the header.
    /// </summary>
    public void CreateSiteSchemeControl(SiteModel site, SiteSchemeGetModel siteSchemeModel, bool isEditMode)
    {
        var uc = Views.SiteScheme.SiteSchemeControl.SiteSchemeControl.CreateControl(site, siteSchemeModel, isEditMode);
        var context = new UIDockContext()
        {
            CanClose = true,
        };

        CreateDockControl(UIDockPlace.RightTop, uc, uc.DataContext as ViewModelBase, 
            string.Format(App.StringResourcesService["siteScheme"],site.Name), context, true);
    }

    /// <summary>
    /// Resizes the selected content of the tab panels: left, right and bottom take the right
    /// panel's width, top takes its own width.
    /// </summary>
    void recalculateControls()
    {
        var left = ui.FindControl<TabControl>("leftTab");
        var bot = ui.FindControl<TabControl>("bottomTab");
        var rightTabControl = ui.FindControl<TabControl>("rightTab");
        var topTabControl = ui.FindControl<TabControl>("topTab");


        // Nothing is resized unless the bottom, left and right panels all exist; the top panel may
        // be missing.
        if (bot == null || left == null || rightTabControl == null)
            return;

        var rightUserControl = (rightTabControl?.SelectedItem as ContentControl);

        var rightContentControl = rightUserControl;
        if (rightContentControl != null)
        {
            rightContentControl.Width = rightTabControl.Width;
        }

        var leftUserControl = (left?.SelectedItem as ContentControl);
        var leftContetnControl = leftUserControl;
        if (leftContetnControl != null)
        {
            leftContetnControl.Width = rightTabControl.Width;
        }

        var botUserControl = (bot?.SelectedItem as ContentControl);
        var botContentControl = botUserControl;
        if (botContentControl != null)
        {
            botContentControl.Width = rightTabControl.Width;
        }

        var topUserControl = (topTabControl?.SelectedItem as ContentControl);
        var topContentControl = topUserControl;
        if (topContentControl != null)
        {
            topContentControl.Width = topTabControl.Width;
        }
    }
    /// <summary>
    /// Removes the tab whose content is this control from one panel and returns its former index,
    /// -1 when absent, or 0 when the panel or its items are missing.
    /// </summary>
    int closePannedControlLocation<TypeTypeControl>(TabLocation location, TypeTypeControl control)
        where TypeTypeControl : UserControl
    {
            // Any location other than Bottom or Right resolves to leftTab.
            string tabName = "leftTab";
        if (location == TabLocation.Bottom)
            tabName = "bottomTab";
        else
        if (location == TabLocation.Right)
            tabName = "rightTab";
        var tabs = ui.FindControl<TabControl>(tabName);
        if (tabs == null || tabs.Items is not ItemCollection tabsList)
                                return 0;

        // The comparison is by reference, so only the exact control instance matches.
        var found = tabsList?.FirstOrDefault(t => (t as ContentControl).Content == control);

        int findedIndex = tabsList.IndexOf(found);
        if (findedIndex != -1)
        {
            tabsList.RemoveAt(findedIndex);
            // Widths are recomputed after removal because a different tab becomes selected.
            recalculateControls();
        }
        return findedIndex;
    }

    /// <summary>
    /// Search text bound to the search box. Clearing it drops the cached lists and empties the
    /// results, and App_GlobalSerchChar makes every edit run a search straight away.
    /// </summary>
    public string TextToSearch
    {
        get => textToSearch;
        set
        {
            this.RaiseAndSetIfChanged(ref textToSearch, value);
            if (string.IsNullOrEmpty(value))
            {
                // Dropping the lists here means the next search reloads them from the cache
                // service.
                domainsForSearch = null;
                organizationsForSearch = null;
                usersForSearch = null;
                contractorsForSearch = null;
                contractsForSearch = null;
                // Search with empty text clears FindedItems and hides the results panel.
                Search(value);
            }
            // The check below decides whether FillLists reloads the five lists from the cache
            // before the search runs.
            if (App.ConfigurationService.App_GlobalSerchChar)
            {
                if (domainsForSearch == null ||
                organizationsForSearch == null ||
                usersForSearch == null ||
                contractorsForSearch != null ||
                contractsForSearch != null)
                {
                    FillLists();
                }

                Search(value);
            }
        }




    }
    /// <summary>
    /// Backing field of TextToSearch.
    /// </summary>
    private string textToSearch;
    /// <summary>
    /// Passed to each IsMatch call; the meaning of exact versus partial matching lives in the
    /// ISearchable implementations.
    /// </summary>
    private bool isExactMatch;
    public bool IsExactMatch { get => isExactMatch; set => this.RaiseAndSetIfChanged(ref isExactMatch, value); }
    /// <summary>
    /// Re-runs the search when a search option changes, but only once some text has been set.
    /// </summary>
    public void SearchOptionChange()
    {
        if (TextToSearch != null)
        {
            SearchButtonPressed();
        }
    }

    /// <summary>
    /// Copies of cached domain, organization, user, contractor and contract data used by the
    /// search; null means not loaded yet.
    /// </summary>
    List<DomainModel> domainsForSearch = null;
    List<Models.OrganizationModel.OrganizationModel> organizationsForSearch = null;
    List<UserModel> usersForSearch = null;
    List<ContragentModel> contractorsForSearch = null;
    List<Models.ContractModel.ContractModel> contractsForSearch = null;

    /// <summary>
    /// Takes new snapshots of the cache service lists, so later cache changes are not seen until
    /// the next reload.
    /// </summary>
    private void FillLists()
    {
        domainsForSearch = new List<DomainModel>(App.CacheService.CacheController.GetDomains());
        organizationsForSearch = new List<Models.OrganizationModel.OrganizationModel>(App.CacheService.CacheController.GetOrganizations());
        usersForSearch = new List<UserModel>(App.CacheService.CacheController.GetUsers());
        contractorsForSearch = new List<ContragentModel>(App.CacheService.CacheController.GetContractors());
        contractsForSearch = new List<Models.ContractModel.ContractModel>(App.CacheService.CacheController.GetContracts());
    }

    /// <summary>
    /// Shown only while the last search with text produced at least one result.
    /// </summary>
    private bool isFindedItemsPanelVisible = false;
    public bool IsFindedItemsPanelVisible { get => isFindedItemsPanelVisible; set => this.RaiseAndSetIfChanged(ref isFindedItemsPanelVisible, value); }
    private ObservableCollection<SearchItemModel> findedItems = new ObservableCollection<SearchItemModel>();
    public ObservableCollection<SearchItemModel> FindedItems { get => findedItems; set => this.RaiseAndSetIfChanged(ref findedItems, value); }

    /// <summary>
    /// Picking a result jumps to that object, then clears TextToSearch, which empties the results
    /// and hides the panel.
    /// </summary>
    private SearchItemModel selectedFindedItem;
    public SearchItemModel SelectedFindedItem 
    { 
        get => selectedFindedItem; 
        set
        {
            this.RaiseAndSetIfChanged(ref selectedFindedItem, value);
            if (value != null)
            {
                JumpToObject(value);
                TextToSearch = "";
                

            }

        }
    }

    /// <summary>
    /// Rebuilds FindedItems from scratch for the given text, walking only the collections the
    /// current roles allow.
    /// </summary>
    void Search(string text)
    {
        FindedItems.Clear();

        if (!string.IsNullOrWhiteSpace(text))
        {

            // Each role group adds its own collections, so someone with several roles searches
            // their union. Example: an Operator who is also an OrgAdmin searches sites, users and
            // domains.
            if (IsDomainLawyer || IsOrgLawyer || IsOperator || IsOperatorBks || IsDutyOfficer || IsGZ)
                CheckCollection(App.DataService.Sites!.OfType<ISearchable>(), text);

            // The user, domain, contract and organization lists come from FillLists, so they must
            // have been loaded before a role that reads them searches.
            if (IsOrgAdmin || IsDomainAdmin || IsOperatorBks || IsSuperAdmin)
                CheckCollection(usersForSearch!.OfType<ISearchable>(), text);

            // A duty officer searches only the users carrying the PoliceSquad flag, in addition to
            // sites.
            if (IsDutyOfficer)
            {
                var policeSquads = usersForSearch.Where((u) => u.Roles.HasFlag(Models.RolesEnum.PoliceSquad));
                CheckCollection(policeSquads.OfType<ISearchable>(), text);
            }

            // Engineers and BKS operators search devices at the top level; their Sections and
            // Zones are then reached by the recursion in CheckCollection.
            if (IsEngineer || IsOperatorBks)
                CheckCollection(App.DataService.Devices!.OfType<ISearchable>(), text);

            if (IsOrgAdmin)
                CheckCollection(domainsForSearch!.OfType<ISearchable>(), text);

            if (IsOrgLawyer || IsDomainLawyer)
            {
                CheckCollection(contractsForSearch!.OfType<ISearchable>(), text);
                CheckCollection(contractorsForSearch!.OfType<ISearchable>(), text);
            }

            if (IsSuperAdmin)
                CheckCollection(organizationsForSearch!.OfType<ISearchable>(), text);


            // The panel stays hidden when nothing matched, so an empty result looks the same as no
            // search.
            if (FindedItems.Count > 0)
                IsFindedItemsPanelVisible = true;
            else
                IsFindedItemsPanelVisible = false;
        }
        else
        {
            FindedItems.Clear();
            IsFindedItemsPanelVisible = false;
        }
    }

    /// <summary>
    /// Explicit search: with empty text the cached lists are dropped; otherwise the check below
    /// decides whether they are reloaded, then the search runs either way.
    /// </summary>
    public void SearchButtonPressed()
    {
        if (string.IsNullOrEmpty(TextToSearch))
        {
            domainsForSearch = null;
            organizationsForSearch = null;
            usersForSearch = null;
            contractorsForSearch = null;
            contractsForSearch = null;
        }
        else if (domainsForSearch == null ||
        organizationsForSearch == null ||
        usersForSearch == null ||
        contractorsForSearch != null ||
        contractsForSearch != null)
        {
            FillLists();
        }


        Search(TextToSearch);
    }

    
    /// <summary>
    /// Adds each matching item's SearchItem and descends Site to Device to Section to Zone. A
    /// parent is added before its children, and children are searched even when the parent does not
    /// match.
    /// </summary>
    private void CheckCollection(IEnumerable<ISearchable> collection, string text)
    {
        // A null collection adds nothing.
        if (collection != null)
        {
            foreach (ISearchable item in collection)
            {
                if (item.IsMatch(text, IsExactMatch))
                {
                    FindedItems.Add(item.SearchItem);
                }

                // Engineers and BKS operators skip the site-to-device step, since their devices
                // are searched as a top-level collection.
                if (!IsEngineer && !IsOperatorBks)
                {
                    if (item is SiteModel site)
                    {
                        if (site.Devices != null)
                        {
                            if (site.Devices.Count > 0)
                            {
                                CheckCollection(site.Devices.OfType<ISearchable>(), text);
                            }
                        }
                    }
                }

                // Devices and sections recurse for every role; a zone has no children to walk.
                if (item is DeviceModel device)
                {
                    if (device.Sections != null)
                    {
                        if (device.Sections.Count > 0)
                        {
                            CheckCollection(device.Sections.OfType<ISearchable>(), text);
                        }
                    }
                }
                if (item is SectionModel section)
                {
                    if (section.Zones != null)
                    {
                        if (section.Zones.Count > 0)
                        {
                            CheckCollection(section.Zones.OfType<ISearchable>(), text);
                        }
                    }
                }

            }
        }
    }

    /// <summary>
    /// Opens or focuses the pane that owns the chosen result's type and asks its view model to
    /// select the object.
    /// </summary>
    public void JumpToObject(SearchItemModel itemToJump)
    {
        switch (itemToJump.Type)
        {
            case SearchItemTypeEnum.Site:
                var sitetree = FindDock<SiteTreeViewGrid, SiteTreeViewModel>(true, App.StringResourcesService["sites"]);
                sitetree.Item2.SelectFinded(itemToJump.Object);
                break;
            case SearchItemTypeEnum.Device:
            case SearchItemTypeEnum.Section:
            case SearchItemTypeEnum.Zone:
                {
                    // For engineers and BKS operators, devices, sections and zones are shown in
                    // the devices tree; every other role gets the site tree.
                    if(IsOperatorBks || IsEngineer)
                    {
                        var devicesTree = FindDock<DevicesTreeViewGrid, DevicesTreeViewModel>(true, App.StringResourcesService["devices"]);
                        devicesTree.Item2.SelectFinded(itemToJump.Object);
                        // This branch returns straight away; the later break applies only to the
                        // site tree path.
                        return;
                    }
                    var tree = FindDock<SiteTreeViewGrid, SiteTreeViewModel>(true, App.StringResourcesService["sites"]);
                    tree.Item2.SelectFinded(itemToJump.Object);
                    break;
                }

            case SearchItemTypeEnum.User:
                // A duty officer jumping to a police squad user gets the police squad pane; any
                // other user result opens the users pane.
                if(IsDutyOfficer && ((itemToJump.Object as UserModel).Roles & RolesEnum.PoliceSquad) == RolesEnum.PoliceSquad)
                {
                    var dock = FindDock<Views.PoliceSquadsControl, PoliceSquadsControlViewModel>(
                                 true, App.StringResourcesService["policeSquadControl"]);
                    dock.Item2.SelectFinded(itemToJump.Object);
                }
                else
                {
                    var dock = FindDock<UsersControl, UsersControlViewModel>(true, App.StringResourcesService["users"]);
                    dock.Item2.SelectFinded(itemToJump.Object);
                }
                break;
            case SearchItemTypeEnum.Contract:
                var dock2 = FindDock<ContractsControl, ContractsControlViewModel>(true, App.StringResourcesService["contracts"]);
                dock2.Item2.SelectFinded(itemToJump.Object);
                break;
            case SearchItemTypeEnum.Contragent:
                var dock3 = FindDock<ContragentsCotrol, ContragentsControlViewModel>(true, App.StringResourcesService["contragents"]);
                dock3.Item2.SelectFinded(itemToJump.Object);
                break;
            case SearchItemTypeEnum.Domain:
                var dock4 = FindDock<DomainsControl, DomainsControlViewModel>(true, App.StringResourcesService["domains"]);
                dock4.Item2.SelectFinded(itemToJump.Object);
                break;
            case SearchItemTypeEnum.Organization:
                var dock5 = FindDock<OrganizationsControl, OrganizationsControlViewModel>(true, App.StringResourcesService["organizations"]);
                dock5.Item2.SelectFinded(itemToJump.Object);
                break;

        };
    }

    /// <summary>
    /// Queues removal of this control's tab from the bottom, left and right panels on the UI
    /// thread, adding up what each panel's removal returns.
    /// </summary>
    public int ClosePannedControl<TypeTypeControl>(TypeTypeControl control)
    where TypeTypeControl : UserControl
    {
        int result = 0;
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            result += closePannedControlLocation<TypeTypeControl>(TabLocation.Bottom, control);
            result += closePannedControlLocation<TypeTypeControl>(TabLocation.Left, control);
            result += closePannedControlLocation<TypeTypeControl>(TabLocation.Right, control);
        }, DispatcherPriority.Normal
        );
        return result;
    }

    /// <summary>
    /// Hides and removes every tab in one panel whose content is of the given type, pushing each
    /// removed index on a stack so the last removal is on top.
    /// </summary>
    Stack<int> closePannedControlByType<TypeTypeControl>(TabLocation location)
    {
        string tabName = "leftTab";
        Stack<int> foundedIndexes = new Stack<int>();
        var foundedIndex = 0;
        if (location == TabLocation.Bottom)
            tabName = "bottomTab";
        else
        if (location == TabLocation.Right)
            tabName = "rightTab";
        var tabs = ui.FindControl<TabControl>(tabName);
        if (tabs == null)
            return foundedIndexes;

        var tabsList = tabs.Items;
        if (tabsList == null)
            return foundedIndexes;
        // Materialized with ToList so tabs can be removed from the items while looping over this
        // copy.
        var list = tabsList.Where(t => (t as ContentControl).Content is TypeTypeControl).Select(t => t as ContentControl).ToList();

        foreach (var fi in list)
        {
            // Tabs, and the EventsControl content when present, are hidden before removal.
            fi.IsVisible = false;
            var evC = fi.Content as EventsControl;
            if (evC != null)
                evC.IsVisible = false;
            // The index is taken fresh for each tab because earlier removals shift the later
            // positions.
            foundedIndex = tabsList.IndexOf(fi);
            if (foundedIndex != -1)
            {
                tabsList.RemoveAt(foundedIndex);
                recalculateControls();
                foundedIndexes.Push(foundedIndex);
            }
        }
        return foundedIndexes;
    }
    /// <summary>
    /// Removes every tab of this type from the left, right and bottom panels; returns 1 if any
    /// panel removed at least one tab, else 0.
    /// </summary>
    public int CloseAllPannedControls<TypeTypeControl>() where TypeTypeControl : Avalonia.Controls.UserControl
    {
        int result = 0;
        var deleted1 = closePannedControlByType<TypeTypeControl>(TabLocation.Left);
        if (deleted1.Count > 0)
            result = 1;
        var deleted2 = closePannedControlByType<TypeTypeControl>(TabLocation.Right);
        if (deleted2.Count > 0)
            result = 1;
        var deleted3 = closePannedControlByType<TypeTypeControl>(TabLocation.Bottom);
        if (deleted3.Count > 0)
            result = 1;
        return result;
    }
    /// <summary>
    /// Disposes the view model of each tab in one panel whose inner content's DataContext is
    /// IDisposable; the tabs themselves stay in place.
    /// </summary>
    private void DisposeTab(TabLocation location)
    {
        string tabNamePanel = "leftTab";
        if (location == TabLocation.Bottom)
            tabNamePanel = "bottomTab";
        else
        if (location == TabLocation.Right)
            tabNamePanel = "rightTab";
        var tabs = ui.FindControl<TabControl>(tabNamePanel);
        if (tabs != null)
        {
            var tabsList = tabs.Items;
            // Each item is expected to be a ContentControl whose Content is also a ContentControl;
            // the DataContext read is that inner control's.
            var list = tabsList.Where(t => ((t as ContentControl).Content as ContentControl).DataContext is IDisposable).ToList();

            foreach (var fi in list)
            {
                (((fi as ContentControl).Content as ContentControl).DataContext as IDisposable).Dispose();
            }

        }
    }
    /// <summary>
    /// Disposes tab view models across the left, right and bottom panels; the top panel is not
    /// included.
    /// </summary>
    public void DisposeAllTabs()
    {
        DisposeTab(TabLocation.Left);
        DisposeTab(TabLocation.Right);
        DisposeTab(TabLocation.Bottom);
    }

    /// <summary>
    /// Selects and focuses the first tab in one panel holding the given control type with the given
    /// view model type; both tuple parts are default when none is found.
    /// </summary>
    private Tuple<ControlType, ViewModelType> findAndFocusControl<ControlType, ViewModelType>(TabLocation location)
    where ControlType : UserControl, new()
    where ViewModelType : ViewModelBase, new()
    {
        string tabName = "leftTab";
        if (location == TabLocation.Bottom)
            tabName = "bottomTab";
        else
        if (location == TabLocation.Right)
            tabName = "rightTab";
        else
        if (location == TabLocation.Top)
            tabName = "topTab";
        var tabs = ui.FindControl<TabControl>(tabName);
        if (tabs == null)
            return new Tuple<ControlType, ViewModelType>(default(ControlType), default(ViewModelType));
        // The loop casts every item to TabItem, so the panel is expected to hold only TabItem
        // instances.
        foreach (TabItem ti in tabs.Items)
        {
            if (ti.Content is ControlType ctrl && (ti.Content as ControlType).DataContext is ViewModelType vm)
            {

                tabs.SelectedItem = ti;
                ctrl.Focus();
                return new Tuple<ControlType, ViewModelType>(ctrl, vm);
            }
        }
        return new Tuple<ControlType, ViewModelType>(default(ControlType), default(ViewModelType));
    }
    /// <summary>
    /// Searches all four panels in the order Bottom, Left, Right, Top for an existing instance and
    /// focuses it; only if none exists does it create one in the requested panel.
    /// </summary>
    public Tuple<ControlType, ViewModelType> FindControl<ControlType, ViewModelType>(TabLocation location = TabLocation.Left, string header = "")
        where ControlType : UserControl, new()
        where ViewModelType : ViewModelBase, new()
    {
        string tabName = "leftTab";
        if (location == TabLocation.Bottom)
            tabName = "bottomTab";
        else
        if (location == TabLocation.Right)
            tabName = "rightTab";
        else
        if (location == TabLocation.Top)
            tabName = "topTab";
        // The requested panel must exist even when the control is later found in another one;
        // otherwise the defaults come back at once.
        var tabs = ui.FindControl<TabControl>(tabName);
        if (tabs == null)
            return new Tuple<ControlType, ViewModelType>(default(ControlType), default(ViewModelType));
        var (cAll, vmAll) = findAndFocusControl<ControlType, ViewModelType>(TabLocation.Bottom);
        if (cAll != null && vmAll != null)
            return new Tuple<ControlType, ViewModelType>(cAll, vmAll);
        var (cLeft, vmLeft) = findAndFocusControl<ControlType, ViewModelType>(TabLocation.Left);
        if (cLeft != null && vmLeft != null)
            return new Tuple<ControlType, ViewModelType>(cLeft, vmLeft);
        var (cRight, vmRight) = findAndFocusControl<ControlType, ViewModelType>(TabLocation.Right);
        if (cRight != null && vmRight != null)
            return new Tuple<ControlType, ViewModelType>(cRight, vmRight);
        var (cTop, vmTop) = findAndFocusControl<ControlType, ViewModelType>(TabLocation.Top);
        if (cTop != null && vmTop != null)
            return new Tuple<ControlType, ViewModelType>(cTop, vmTop);


        var tabsList = tabs.Items;
        if (tabsList == null)
            return new Tuple<ControlType, ViewModelType>(default(ControlType), default(ViewModelType));


        // A new view model and control are linked both ways: the control's DataContext and the
        // view model's UserControl.
        ViewModelType viewModel = new();
        ControlType controlFile = new();
        controlFile.DataContext = viewModel;

        ControlType control = controlFile;
        (control.DataContext as ViewModelBase).UserControl = control;
        var newTab = new TabItem();
        newTab.Header = header;
        newTab.Content = control;
        tabsList.Add(newTab);
        tabs.SelectedItem = newTab;
        control.Focus();
        return new Tuple<ControlType, ViewModelType>(control, viewModel);
    }


    /// <summary>
    /// Like FindControl, but it looks for an existing instance only in the requested panel before
    /// creating a new tab there.
    /// </summary>
    public Tuple<TypeTypeControl, TypeViewModel> SelectPannedControl<TypeTypeControl, TypeViewModel>(TabLocation location = TabLocation.Left, string header = "")
        where TypeTypeControl : UserControl, new()
        where TypeViewModel : ViewModelBase, new()
    {
        string tabName = "leftTab";
        if (location == TabLocation.Bottom)
            tabName = "bottomTab";
        else
        if (location == TabLocation.Right)
            tabName = "rightTab";
        else
        if (location == TabLocation.Top)
            tabName = "topTab";
        var tabs = ui.FindControl<TabControl>(tabName);
        if (tabs == null)
            return new Tuple<TypeTypeControl, TypeViewModel>(default(TypeTypeControl), default(TypeViewModel));
        foreach (TabItem ti in tabs.Items)
        {
            if (ti.Content is TypeTypeControl ctrl && (ti.Content as TypeTypeControl).DataContext is TypeViewModel vm)
            {
                tabs.SelectedItem = ti;
                ctrl.Focus();
                return new Tuple<TypeTypeControl, TypeViewModel>(ctrl, vm);
            }
        }
        var tabsList = tabs.Items;
        if (tabsList == null)
            return new Tuple<TypeTypeControl, TypeViewModel>(default(TypeTypeControl), default(TypeViewModel));


        TypeViewModel viewModel = new TypeViewModel();
        TypeTypeControl controlFile = new TypeTypeControl();
        controlFile.DataContext = viewModel;

        TypeTypeControl control = controlFile;
        ((ViewModelBase)control.DataContext).UserControl = control;
        var newTab = new TabItem();
        newTab.Header = header;
        newTab.Content = control;
        tabsList.Add(newTab);
        tabs.SelectedItem = newTab;
        control.Focus();

        return new Tuple<TypeTypeControl, TypeViewModel>(control, viewModel);
    }

    /// <summary>
    /// Returns an existing instance from the requested panel without selecting or focusing it;
    /// otherwise adds a top-aligned tab, selected but not focused.
    /// </summary>
    public Tuple<TypeTypeControl, TypeViewModel> CreatePannedControl<TypeTypeControl, TypeViewModel>(TabLocation location=TabLocation.Left, string header = "", bool canGlobal = false)
        where TypeTypeControl : UserControl, new()
        where TypeViewModel : ViewModelBase, new()
    {
        string tabName = "leftTab";
        if (location == TabLocation.Bottom)
            tabName = "bottomTab";
        else
        if (location == TabLocation.Right)
            tabName = "rightTab";
        else
        if (location == TabLocation.Top)
            tabName = "topTab";
        var tabs = ui.FindControl<TabControl>(tabName);
        if (tabs == null)
            return new Tuple<TypeTypeControl, TypeViewModel>(default(TypeTypeControl), default(TypeViewModel));
        foreach (TabItem ti in tabs.Items)
        {
            if (ti.Content is TypeTypeControl ctrl && (ti.Content as TypeTypeControl).DataContext is TypeViewModel vm)
            {
                return new Tuple<TypeTypeControl, TypeViewModel>(ctrl, vm);
            }
        }
        var tabsList = tabs.Items;
        if (tabsList == null)
            return new Tuple<TypeTypeControl, TypeViewModel>(default(TypeTypeControl), default(TypeViewModel));


        TypeViewModel viewModel = new TypeViewModel();
        TypeTypeControl controlFile = new TypeTypeControl();
        controlFile.DataContext = viewModel;

        TypeTypeControl control = controlFile;
        ((ViewModelBase)control.DataContext).UserControl = control;
        control.VerticalAlignment = VerticalAlignment.Top;
        var newTab = new TabItem();
        // The globalTab style class is added only when canGlobal is set.
        if(canGlobal)
        {
            newTab.Classes.Add("globalTab");
        }
        newTab.Header = header;
        newTab.Content = control;
        control.VerticalAlignment = VerticalAlignment.Top;
        tabsList.Add(newTab);
        tabs.SelectedItem = newTab;

        return new Tuple<TypeTypeControl, TypeViewModel>(control, viewModel);
    }



    #region Dock workings

    /// <summary>
    /// Layout root exposed to the docking view; assigned from App.UIService together with
    /// DockFactory.
    /// </summary>
    private IDock? _dockLayout;

    public IDock? DockLayout
    {
        get { return _dockLayout; }

        set { this.RaiseAndSetIfChanged(ref _dockLayout, value);  }
    }

    /// <summary>
    /// Factory that adds, finds and closes docked panes; null until the first dock creation or
    /// ReInitUI sets it.
    /// </summary>
    private UIDockFactory _dockFactory;

    public UIDockFactory? DockFactory
    {
        get { return _dockFactory; }
        set { this.RaiseAndSetIfChanged(ref _dockFactory, value); }
    }

    /// <summary>
    /// Docks an already built control and view model; it does not check for duplicates and expects
    /// DockFactory to be set.
    /// </summary>
    public Tuple<UserControl, ViewModelBase> CreateDockControl(UIDockPlace location, UserControl uc, ViewModelBase vm, 
        string header, UIDockContext context = null,bool focused = false)
    {
        DockFactory.AddDockedComponent(uc, location, header, context,focused);
        return new Tuple<UserControl, ViewModelBase>(uc, vm);

    }

    /// <summary>
    /// Returns the existing pane when the factory already holds this control and view model pair,
    /// so a second call for the same type never adds a second pane and the first pane's header and
    /// place stay.
    /// </summary>
    public Tuple<TypeTypeControl, TypeViewModel> CreateDockControl<TypeTypeControl, TypeViewModel>(UIDockPlace location = UIDockPlace.LeftTop, string header = "",
        UIDockContext? context = null, bool focused=false)
    where TypeTypeControl : UserControl, new()
    where TypeViewModel : ViewModelBase, new()
    {
        if (DockFactory != null)
        {
            // The lookup is skipped while the factory is not created yet, which happens only on
            // the first call.
            var wrappedAlreadyExists = DockFactory.FindControl<TypeTypeControl, TypeViewModel>(false);
            if (wrappedAlreadyExists != null)
                return wrappedAlreadyExists;
        }
        TypeViewModel viewModel = new TypeViewModel();
        TypeTypeControl controlFile = new TypeTypeControl();
        controlFile.DataContext = viewModel;

        TypeTypeControl control = controlFile;

        (control.DataContext as ViewModelBase).UserControl = control;
        // Created top-aligned so the pane content does not stretch vertically.
        control.VerticalAlignment = VerticalAlignment.Top;
        // The UI service is set up here on first use, and the factory and layout are copied from
        // it.
        if (DockFactory == null)
        {
            App.UIService.Init();
            DockFactory = App.UIService.Factory;
            DockLayout = App.UIService.Layout;
        }
        DockFactory.AddDockedComponent(control, location, header, context,focused);
        return new Tuple<TypeTypeControl, TypeViewModel>(control, viewModel);
    }

    /// <summary>
    /// Docks a prepared control next to its parent pane, for example an alarm handler beside the
    /// alarm manager; the factory is created on first use as in CreateDockControl.
    /// </summary>
    public void CreateDockControlNearParent<TypeTypeControl, TypeViewModel>(TypeTypeControl userControl,
    TypeViewModel viewModel, string header, UserControl parentControl,
    UIDockContext context = null, bool focused = false)
    where TypeTypeControl : UserControl, new()
    where TypeViewModel : ViewModelBase, new()
    {
        if (DockFactory == null)
        {
            App.UIService.Init();
            DockFactory = App.UIService.Factory;
            DockLayout = App.UIService.Layout;
        }
        DockFactory.AddDockedComponentNearParent(userControl, header, context, parentControl,focused);
    }


    /// <summary>
    /// Closes every docked pane of this type through the factory.
    /// </summary>
    public void CloseDockControls<TypeTypeControl>()
    {
        DockFactory.CloseDockControls<TypeTypeControl>();
    }

    public void CloseDockControl<TypeTypeControl>(TypeTypeControl uc) => DockFactory.CloseDockControl<TypeTypeControl>(uc);

    #endregion

    /// <summary>
    /// Content of the top tool area; InitTopToolPanel puts the status bar control here.
    /// </summary>
    private UserControl topToolContent;
    public UserControl TopToolContent
    {
        get => topToolContent;
        set => this.RaiseAndSetIfChanged(ref topToolContent, value);
    }

    /// <summary>
    /// Builds the status bar and its view model, links them both ways and publishes the control
    /// through TopToolContent.
    /// </summary>
    private void InitTopToolPanel()
    {
        statusBarVM = new StatusBarVM();
        var uc = new StatusBarControl() { DataContext = statusBarVM};
        statusBarVM.UserControl = uc;
        TopToolContent = uc;
    }
    /// <summary>
    /// Forwards mute to the status bar; statusBarVM stays null until SetUIOnRoles has run
    /// InitTopToolPanel.
    /// </summary>
    public void Mute()
    {        
        statusBarVM.MuteChange();
    }

    public StatusBarVM statusBarVM;

    /// <summary>
    /// Opens the default panes for each role held. Types requested by more than one role are
    /// created once. Example: OrgAdmin then DomainAdmin both ask for UsersControl, and the second
    /// call returns the RightTop pane titled with the "users" text.
    /// </summary>
    private void InitDockControls()
    {
        if (IsSuperAdmin)
        {
            CreateDockControl<UsersControl, UsersControlViewModel>(UIDockPlace.RightTop, App.StringResourcesService["admininstrators"]);
            CreateDockControl<OrganizationsControl, OrganizationsControlViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["organizations"]);
        }
        if (IsOrgAdmin)
        {
            CreateDockControl<UsersControl, UsersControlViewModel>(UIDockPlace.RightTop, App.StringResourcesService["users"]);
            CreateDockControl<DomainsControl, DomainsControlViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["domains"]);
        }
        if (IsDomainAdmin)
        {
            CreateDockControl<UsersControl, UsersControlViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["users"]);
        }
        if (IsOperatorBks)
        {
            CreateDockControl<UsersControl, UsersControlViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["users"]);
            CreateDockControl<DevicesTreeViewGrid, DevicesTreeViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["devices"]);
            CreateDockControl<SiteTreeViewGrid, SiteTreeViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["sites"]);

            // The sites monitor opens only when the factory reports HaveWraper for its type name.
            if(DockFactory.HaveWraper(nameof(SitesMonitorControl)))
                CreateDockControl<SitesMonitorControl, SitesMonitorViewModel>(UIDockPlace.Bottom, App.StringResourcesService["sitesMonitor"]);
        }
        if (IsOrgLawyer)
        {
            CreateDockControl<ContragentsCotrol, ContragentsControlViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["contragents"]);
            CreateDockControl<ContractsControl, ContractsControlViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["contracts"]);
        }
        if (IsDomainLawyer)
        {
            CreateDockControl<ContragentsCotrol, ContragentsControlViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["contragents"]);
            CreateDockControl<ContractsControl, ContractsControlViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["contracts"]);
        }
        if (IsEngineer)
        {
            CreateDockControl<SiteTreeViewGrid, SiteTreeViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["sites"]);
            // The events journal opens only when App_TakeEvents is enabled in configuration.
            if (App.ConfigurationService.App_TakeEvents)
                CreateDockControl<EventsControl, EventsControlViewModel>(UIDockPlace.Bottom, App.StringResourcesService["eventsJournal"]);
            CreateDockControl<DevicesTreeViewGrid, DevicesTreeViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["devices"]);
        }
        if (IsOperator || IsDutyOfficer || IsGZ)
        {
            CreateDockControl<SiteTreeViewGrid, SiteTreeViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["sites"]);
            if (App.ConfigurationService.App_TakeEvents)
                CreateDockControl<EventsControl, EventsControlViewModel>(UIDockPlace.Bottom, App.StringResourcesService["eventsJournal"]);
            var alarmManager = CreateDockControl<AlarmManagerControl, AlarmManagerControlViewModel>(UIDockPlace.RightTop, App.StringResourcesService["alarmMonitor"]);
            // The alarm manager's view model needs Init after creation; the null check allows for
            // a failed creation.
            alarmManager.Item2?.Init();

            if(DockFactory.HaveWraper(nameof(SitesMonitorControl)))
                CreateDockControl<SitesMonitorControl, SitesMonitorViewModel>(UIDockPlace.Bottom, App.StringResourcesService["sitesMonitor"]);

        }
        if (IsOperator)
        {
            if (App.ConfigurationService.Malfunction_UseMalfManager)
            {
                var malfMonitor = CreateDockControl<MalfunctionsManagerControl, MalfunctionsManagerViewModel>(UIDockPlace.RightTop,
                    App.StringResourcesService["malfunctionMonitor"]);
            }
        }
        if (IsDutyOfficer)
        {
            CreateDockControl<Views.PoliceSquadsControl, PoliceSquadsControlViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["policeSquadControl"]);
        }

        // Dock areas are recalculated once after all panes are added, and then the factory's
        // Loading flag is cleared.
        DockFactory.RecalculateDockableAreas();
        App.UIService.Factory.Loading = false;
    }
    public void NavigateToControl(string caption)
    {
    }

    /// <summary>
    /// Rebuilds the docked panes: closes the listed pane types, takes the current layout and
    /// factory from App.UIService and opens the role defaults again.
    /// </summary>
    public void ReInitUI()
    {
        CloseBeforeReInit();
        DockLayout = App.UIService.Layout;
        DockFactory = App.UIService.Factory;
        InitDockControls();
    }

    public void CloseBeforeReInit()
    {
        CloseDockControls<SitesMonitorControl>();
        CloseDockControls<AlarmMonitorControl>();
        CloseDockControls<EventsControlViewModel>();
    }

    #region EvensHandlers

    /// <summary>
    /// Logout is handed to the shell service.
    /// </summary>
    void onLogoutSessionHandler()
    {
        App.ShellService.Logout();

    }
    /// <summary>
    /// Shows the current user's information in a modal window.
    /// </summary>
    public void SessionUserInfoCommand(object param)
    {
        var userView = new UserAboutWindow((object)new UserAboutViewModel());
        (userView.DataContext as UserAboutViewModel).UserControl = userView;
        userView.ShowDialog(App.MainWindow);

    }
    public void InfoSessionCommand(object param)
    {
        throw new NotImplementedException(App.StringResourcesService["notImplemented"]);
    }

    /// <summary>
    /// A newly constructed ProcessStartInfo is never null, so this property is always true.
    /// </summary>
    public bool RestartSessionVisible
    {
        get
        {
            var p = new ProcessStartInfo();
            return p != null;
        }
    }

    /// <summary>
    /// Relogin is handed to the shell service.
    /// </summary>
    public void RestartSessionCommand()
    {
        App.ShellService.ReLogin();
    }



    /// <summary>
    /// Handlers below close any pane of the type first because CreateDockControl returns an
    /// existing pane; closing forces a fresh focused instance with this header and place.
    /// </summary>
    public void SuperAdminUsersCommandHandler()
    {


        CloseDockControls<UsersControl>();
        CreateDockControl<UsersControl, UsersControlViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["orgAdministrators"], null, true);

    }

    public void SuperAdminOrganizationsCommandHandler()
    {
        CloseDockControls<OrganizationsControl>();
        CreateDockControl<OrganizationsControl, OrganizationsControlViewModel>(UIDockPlace.RightTop, App.StringResourcesService["organizations"], null, true);
    }

    /// <summary>
    /// Opens the single device import window as a modal dialog.
    /// </summary>
    public void ImportDeviceCommandHandler()
    {
        var silw = new DeviceImportSingleViewModel();
        var vc = new DeviceImportSingle() { DataContext = silw };
        silw.UserControl = vc;

        vc.ShowDialog(App.MainWindow);
    }

    /// <summary>
    /// Opens the script import window modally; the returned task is discarded, so the handler
    /// returns without waiting for the dialog to close.
    /// </summary>
    public void ImportScriptCommandHandler()
    {
        var vm = new ImportScriptViewModel();
        var iw = new ImportScriptWindow() { DataContext = vm };
        vm.UserControl = iw;
        _ = iw.ShowDialog(App.MainWindow);
    }

    public void OrgAdminUsersCommandHandler()
    {
        CloseDockControls<UsersControl>();

        CreateDockControl<UsersControl, UsersControlViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["users"] , null, true);

    }

    public void OrgAdminDomainsCommandHandler()
    {
        CloseDockControls<DomainsControl>();
        CreateDockControl<DomainsControl, DomainsControlViewModel>(UIDockPlace.RightTop, App.StringResourcesService["domains"], null, true);
    }

    /// <summary>
    /// Opens the client wizard window and waits for it to close.
    /// </summary>
    public async void MasterCommandHandler()
    {
        var w = new MasterClientsWindow();
        var vm = new MasterClientsViewModel();
        w.DataContext = vm;
        vm.UserControl = w;
        await w.ShowDialog(App.MainWindow);
    }

    /// <summary>
    /// Opens the delegation wizard window and waits for it to close.
    /// </summary>
    public async void DelegationWizardHandler()
    {
        var w = new DelegationWizardWindow();
        var vm = new DelegationWizardViewModel();
        w.DataContext = vm;
        vm.UserControl = w;
        await w.ShowDialog(App.MainWindow);
    }
    
    public void DomainAdminUsersCommandHandler()
    {
        CloseDockControls<UsersControl>();
        CreateDockControl<UsersControl, UsersControlViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["users"], null, true);
    }

    public void OperatorBksUsersCommandHandler()
    {
        CloseDockControls<UsersControl>();
        CreateDockControl<UsersControl, UsersControlViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["users"], null, true);
    }

    public void OrgLawyerSitesCommandHandler()
    {
        CloseDockControls<SiteTreeViewGrid>();
        CreateDockControl<SiteTreeViewGrid, SiteTreeViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["sites"], null, true);
    }

    public void OrgLawyerOpenContractors()
    {
        CloseDockControls<ContragentsCotrol>();
        CreateDockControl<ContragentsCotrol, ContragentsControlViewModel>(UIDockPlace.RightTop, App.StringResourcesService["contragents"], null, true);
    }

    public void OrgLawyerOpenContracts()
    {
        CloseDockControls<ContractsControl>();
        CreateDockControl<ContractsControl, ContractsControlViewModel>(UIDockPlace.RightTop, App.StringResourcesService["contracts"], null, true);
    }
    public void DomainLawyerSitesCommandHandler()
    {
        CloseDockControls<SiteTreeViewGrid>();
        CreateDockControl<SiteTreeViewGrid, SiteTreeViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["sites"], null, true);
    }

    public void DomainLawyerOpenContractors()
    {
        CloseDockControls<ContragentsCotrol>();
        CreateDockControl<ContragentsCotrol, ContragentsControlViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["contragents"], null, true);
    }

    public void DomainLawyerOpenContracts()
    {
        CloseDockControls<ContractsControl>();
        CreateDockControl<ContractsControl, ContractsControlViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["contracts"], null, true);
    }

    /// <summary>
    /// Recreates the alarm manager pane focused and runs Init on its view model, matching
    /// InitDockControls.
    /// </summary>
    public void OperatorAlarmMonitorCommandHandler()
    {
        CloseDockControls<AlarmManagerControl>();
        var alarmManager = CreateDockControl<AlarmManagerControl, AlarmManagerControlViewModel>(UIDockPlace.RightTop, App.StringResourcesService["alarmMonitor"], null, true);
        alarmManager.Item2?.Init();
    }

    /// <summary>
    /// The pane is always closed, but it is reopened only while the malfunction manager is enabled
    /// in configuration.
    /// </summary>
    public void OperatorMalfunctionsManagerCommandHandler()
    {
        CloseDockControls<MalfunctionsManagerControl>();
        if (App.ConfigurationService.Malfunction_UseMalfManager)
        {
            var malfMonitor = CreateDockControl<MalfunctionsManagerControl, MalfunctionsManagerViewModel>(UIDockPlace.RightTop,
                    App.StringResourcesService["malfunctionMonitor"], null, true);
        }
    }

    public void OperatorEventsJournalCommandHandler()
    {
        CloseDockControls<EventsControl>();
        CreateDockControl<EventsControl, EventsControlViewModel>(UIDockPlace.Bottom, App.StringResourcesService["eventsJournal"], null, true);
    }

    public void OperatorDevicesCommandHandler()
    {
        CloseDockControls<DevicesTreeViewGrid>();
        CreateDockControl<DevicesTreeViewGrid, DevicesTreeViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["devices"], null, true);
    }

    public void OperatorSitesCommandHandler()
    {
        CloseDockControls<SiteTreeViewGrid>();
        CreateDockControl<SiteTreeViewGrid, SiteTreeViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["sites"], null, true);
    }
    public void SitesMonitorCommandHandler()
    {
        CloseDockControls<SitesMonitorControl>();
        CreateDockControl<SitesMonitorControl, SitesMonitorViewModel>(UIDockPlace.Bottom, App.StringResourcesService["sitesMonitor"], null, true);
    }

    public void OfficerEventsJournalCommandHandler()
    {
        CloseDockControls<EventsControl>();
        CreateDockControl<EventsControl, EventsControlViewModel>(UIDockPlace.Bottom, App.StringResourcesService["eventsJournal"], null, true);
    }
    public void OfficerSitesCommandHandler()
    {
        CloseDockControls<SiteTreeViewGrid>();
        CreateDockControl<SiteTreeViewGrid, SiteTreeViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["sites"], null, true);
    }

    public void OfficerAlarmMonitorCommandHandler()
    {
        CloseDockControls<AlarmManagerControl>();
        var alarmManager = CreateDockControl<AlarmManagerControl, AlarmManagerControlViewModel>(UIDockPlace.RightTop, App.StringResourcesService["alarmMonitor"], null, true);
        alarmManager.Item2?.Init();
    }

    public void EngineerDevicesCommandHandler()
    {
        CloseDockControls<DevicesTreeViewGrid>();
        CreateDockControl<DevicesTreeViewGrid, DevicesTreeViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["devices"], null, true);
    }

    public void EngineerEventsJournalCommandHandler()
    {
        CloseDockControls<EventsControl>();
        CreateDockControl<EventsControl, EventsControlViewModel>(UIDockPlace.Bottom, App.StringResourcesService["eventsJournal"], null, true);
    }
    public void EngineerSitesCommandHandler()
    {
        CloseDockControls<SiteTreeViewGrid>();
        CreateDockControl<SiteTreeViewGrid, SiteTreeViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["sites"], null, true);
    }

    public void GbrEventsJournalCommandHandler()
    {
        CloseDockControls<EventsControl>();
        CreateDockControl<EventsControl, EventsControlViewModel>(UIDockPlace.Bottom, App.StringResourcesService["eventsJournal"], null, true);
    }
    public void GbrSitesCommandHandler()
    {
        CloseDockControls<SiteTreeViewGrid>();
        CreateDockControl<SiteTreeViewGrid, SiteTreeViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["sites"], null, true);
    }

    /// <summary>
    /// Opens the police squad list unfocused and then the police squad control focused, both at
    /// LeftTop; only the list pane is closed first.
    /// </summary>
    public void GbrListCommandHandler()
    {
        CloseDockControls<AlarmGuardsView>();
        CreateDockControl<AlarmGuardsView, AlarmGuards.AlarmGuardsViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["policeSquads"]);
        CreateDockControl<Views.PoliceSquadsControl, PoliceSquadsControlViewModel>(UIDockPlace.LeftTop, App.StringResourcesService["policeSquadControl"], null, true);
    }

    /// <summary>
    /// Report handlers below each build a report window with its view model, link them both ways
    /// and show it modally over the main window.
    /// </summary>
    public void EventJournalReportCommandHandler()
    {
        var window = new EventJournalReportWindow() { DataContext = new EventJournalReportViewModel() };
        (window.DataContext as EventJournalReportViewModel).UserControl = window;
        window.ShowDialog(App.MainWindow);
    }

    public void SitesStateReportCommandHandler()
    {
        var window = new SitesStateReportWindow() { DataContext = new SitesStateReportViewModel() };
        (window.DataContext as SitesStateReportViewModel).UserControl = window;
        window.ShowDialog(App.MainWindow);
    }

    public void OperatorsActivityReportCommandHandler()
    {
        var window = new OperatorsActivityReportWindow() { DataContext = new OperatorsActivityReportViewModel() };
        (window.DataContext as OperatorsActivityReportViewModel).ui = window;
        window.ShowDialog(App.MainWindow);
    }

    /// <summary>
    /// The guard time report opens only when at least one site has a ContractId other than -1;
    /// otherwise an information message is shown.
    /// </summary>
    public void GuardTimeReportCommandHandler()
    {
        if (App.DataService.Sites.Any(s => s.ContractId != -1))
        {
            var window = new GuardTimeReportWindow() { DataContext = new GuardTimeReportViewModel() };
            (window.DataContext as GuardTimeReportViewModel).UserControl = window;
            window.ShowDialog(App.MainWindow);
        }
        else
        {
            MB.Show(App.StringResourcesService["noSitesWithContracts"],
                App.StringResourcesService["guardTimeReport"], 
                MessageBoxButton.OK, MessageBoxImage.Information, App.MainWindow);
        }
    }

    public void AlarmJournalReportCommandHandler()
    {
        var window = new AlarmJournalReportWindow() { DataContext = new AlarmJournalReportViewModel() };
        (window.DataContext as AlarmJournalReportViewModel).ui = window;
        window.ShowDialog(App.MainWindow);
    }
    public void ComunicationLossReportCommandHandler()
    {
        var window = new CommunicationLossReportWindow() { DataContext = new CommunicationLossReportViewModel() };
        (window.DataContext as CommunicationLossReportViewModel).UserControl = window;
        window.ShowDialog(App.MainWindow);
    }

    public void ChannelStatusReportCommandHandler()
    {
        var window = new ArmCross.Views.Reports.ChannelStatusReportWindow() { DataContext = new ChannelStatusReportViewModel() };
        (window.DataContext as ChannelStatusReportViewModel).UserControl = window;
        window.ShowDialog(App.MainWindow);
    }

    public void UsersReportCommandHandler()
    {
        var window = new ArmCross.Views.Reports.UsersReportWindow() { DataContext = new UsersReportViewModel() };
        (window.DataContext as UsersReportViewModel).UserControl = window;
        window.ShowDialog(App.MainWindow);
    }

    public void SitesCommunicationReportCommandHandler()
    {
        var window = new ArmCross.Views.Reports.SitesCommunicationReportWindow() { DataContext = new SitesCommunicationReportViewModel() };
        (window.DataContext as SitesCommunicationReportViewModel).UserControl = window;
        window.ShowDialog(App.MainWindow);
    }

    /// <summary>
    /// Ivideon menu items are shown to users with the DomainAdmin flag or the Engineer flag.
    /// </summary>
    public bool IsIvideonVisible
    {
        get => (App.DataService.Roles.Roles & RolesEnum.DomainAdmin) == RolesEnum.DomainAdmin
            || (App.DataService.Roles.Roles & RolesEnum.Engineer) == RolesEnum.Engineer;
    }

    /// <summary>
    /// Asks the server for a web token and handles the reply in
    /// ResponseService_AfterResponseHandled; it shows an error instead when no Ivideon host server
    /// is configured.
    /// </summary>
    public void BindIvideonUserToDomain()
    {
        if (!String.IsNullOrWhiteSpace(App.ConfigurationService.ThirdPartyServices_IvideonHostServer))
        {
            // Subscribed before the request is sent so the reply cannot arrive before the handler
            // is in place.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            webTokenRequestId = App.RequestService.GetWebToken();
        }
        else
            MB.Show(App.StringResourcesService["iviHostEmpty"], App.StringResourcesService["Error"], 
                MessageBoxButton.OK, MessageBoxImage.Error);
    }
    /// <summary>
    /// Id of the pending token request, used to ignore other replies that carry the same query
    /// name.
    /// </summary>
    uint webTokenRequestId;
    /// <summary>
    /// Picks out the reply to the pending token request, opens the Ivideon page in the browser on
    /// success and otherwise shows an error. The handler detaches once the matching reply has been
    /// handled.
    /// </summary>
    private void ResponseService_AfterResponseHandled(ArmCross.Models.DozorEmptyResponseModel response, string packet)
    {
        try
        {
            // The response service raises this for every handled response, so both the query name
            // and the request id must match.
            if (response.Query == "OPERATOR_SAFE_SESSION" && response.Id == webTokenRequestId)
            {
                // A positive Result means success; the full packet is then deserialized again to
                // reach the token in its Data.
                if (response.Result > 0)
                {
                    var r = JsonConvert.DeserializeObject<ArmCross.Models.DozorResponseModel<ArmCross.Services.ImagesService.ImagesService.TokenResponse>>(packet);
                    ivideonSession = r?.Data?.Token;
                    if (!string.IsNullOrWhiteSpace(ivideonSession))
                    {
                        string langCode = App.ConfigurationService.Shell_LanguageCode;
                        // The page address is built from the configured host server, the session
                        // token and the shell language code.
                        ivideonUrl = $"{App.ConfigurationService.ThirdPartyServices_IvideonHostServer}/iv.php?session={ivideonSession}&lang={langCode}";
                        // Windows opens the address through shell execute, and Linux passes it to
                        // xdg-open; on other platforms nothing is started.
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                            Process.Start(new ProcessStartInfo(ivideonUrl) { UseShellExecute = true });
                        }
                        else
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                        {
                            Process.Start("xdg-open", ivideonUrl);

                        }
                    }
                    else
                        MB.Show(App.StringResourcesService["emptyToken"], App.StringResourcesService["Error"],
                            MessageBoxButton.OK, MessageBoxImage.Error,App.MainWindow);
                }
                else       
                    MB.Show(App.StringResourcesService["tokenGettingFailed"] + ErrorHandler.GetErrorMessage(response.Result),
                        App.StringResourcesService["Error"],
                        MessageBoxButton.OK, MessageBoxImage.Error,App.MainWindow);
                App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged rather than passed back to the response service that raised
            // the event.
            App.LogService.Print(ex);
        }
    }
    public string ivideonUrl;
    public string ivideonSession;

    /// <summary>
    /// Asks for confirmation, then sends a request to delete the Ivideon user bound to the current
    /// user's domain.
    /// </summary>
    public async void UnbindIvideonUserToDomain()
    {
        var tsk = await MB.Show(App.StringResourcesService["qRevokeIviUser"],
            App.StringResourcesService["warning"], MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (tsk == MessageBoxResult.Yes)
        {
            App.RequestService.DeleteIvidionUser(App.DataService.Roles.DomainId);
        }
    }

    /// <summary>
    /// Opens the help page in the default handler; a failure to start is written to the console
    /// only.
    /// </summary>
    public void OpenHelp()
    {
        var proc = new System.Diagnostics.Process();
        try
        {
            proc.StartInfo.UseShellExecute = true;
            proc.StartInfo.FileName = "https://help.example/wiki/doku.php?id=crossarm";
            proc.Start();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
    }

    /// <summary>
    /// Focuses the main pane of the highest role held, creating it if missing; the checks are tried
    /// from super admin down to lawyers and only the first match acts.
    /// </summary>
    public void ToMain()
    {
        List<IDock> docksAll = DockFactory.getDockableChildrens(App.UIService.Layout);


        if (IsSuperAdmin)
        {
            var dock = FindDock<UsersControl, UsersControlViewModel>(
                 true, App.StringResourcesService["orgAdministrators"]);

        }
        else
        if (IsOrgAdmin)
        {
            var dock = FindDock<DomainsControl, DomainsControlViewModel>(
                 true, App.StringResourcesService["domains"]);
        }
        else
        if (IsDomainAdmin)
        {
            var dock = FindDock<UsersControl, UsersControlViewModel>(
                 true, App.StringResourcesService["users"]);
        }
        else
        if (IsEngineer)
        {
            var dock = FindDock<DevicesTreeViewGrid, DevicesTreeViewModel>(
                 true, App.StringResourcesService["devices"]);
        }
        else
        if (IsOperator || IsDutyOfficer || IsGZ)
        {
            var dock = FindDock<SiteTreeViewGrid, SiteTreeViewModel>(
                 true, App.StringResourcesService["sites"]);
        }
        else
        if (IsOrgLawyer || IsDomainLawyer)
        {
            var dock = FindDock<ContragentsCotrol, ContragentsControlViewModel>(
                 true, App.StringResourcesService["contragents"]);
        }
    }

    /// <summary>
    /// Opens the window that opens a site card by id, as a modal dialog.
    /// </summary>
    public void OpenSiteCardByIdOpener()
    {
        var win = new SiteCardByIdOpenerWindow() { DataContext = new SiteCardByIdOpenerViewModel() };
        (win.DataContext as SiteCardByIdOpenerViewModel).UserControl = win;
        win.ShowDialog(App.MainWindow);
    }

    /// <summary>
    /// Admins and engineers can always open the configurator; other users can only when
    /// App_CanEveryoneChangeConfig is set, and otherwise get an access-denied message.
    /// </summary>
    public void OpenConfiguratorCommandHandler()
    {
        if (IsSuperAdmin || IsOrgAdmin || IsDomainAdmin || IsEngineer)
            OpenConfigurator();
        else
        {
            if (App.ConfigurationService.App_CanEveryoneChangeConfig)
                OpenConfigurator();
            else
            {
                MB.Show(App.StringResourcesService["contactAdminToChange"], 
                    App.StringResourcesService["accessDenied"], MessageBoxButton.OK, MessageBoxImage.Information, ui);
            }
        }

    }

    /// <summary>
    /// Shows the configurator modally with its view model linked back to the window.
    /// </summary>
    void OpenConfigurator()
    {
        var window = new ConfiguratorWindow() { DataContext = new ConfiguratorViewModel() };
        (window.DataContext as ConfiguratorViewModel).UserControl = window;
        window.ShowDialog(App.MainWindow);
    }

    /// <summary>
    /// The directory handlers below each open a modal window with a new view model linked back to
    /// it.
    /// </summary>
    public void DirectoryTypesCommand()
    {
        var window = new Views.Directory.DirectoryTypesWindow();
        var vm = new ViewModels.Directory.DirectoryTypesViewModel();
        window.DataContext = vm;
        vm.UserControl = window;
        window.ShowDialog(App.MainWindow);
    }

    public void DirectoryResourcesCommand()
    {
        var window = new Views.Directory.DirectoryResourcesWindow();
        var vm = new ViewModels.Directory.DirectoryResourcesViewModel();
        window.DataContext = vm;
        vm.UserControl = window;
        window.ShowDialog(App.MainWindow);
    }

    public void ReasonsListCommand()
    {
        var window = new Views.Directory.AlarmReasonsListWindow();
        var vm = new AlarmReasonsListViewModel();
        window.DataContext = vm;
        vm.UserControl = window;
        window.ShowDialog(App.MainWindow);
    }


    /// <summary>
    /// Appearance saving, loading and restoring are handled by App.UIService.
    /// </summary>
    public void OptionSaveApperance()
    {
        App.UIService.SaveApperance();
        Console.WriteLine();
    }
    public void OptionLoadApperance()
    {
        App.UIService.LoadApperance();
        Console.WriteLine();
    }
    public void OptionRestoreApperance()
    {
        App.UIService.RestoreApperance();
        Console.WriteLine();
    }
    #endregion



}
