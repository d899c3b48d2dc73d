/*
 * Keeps a filtered, scroll-windowed view of an event collection for an events list control.
 * SetUIHandler attaches the view and its vertical track bar, SetEvents attaches the source
 * collection, and the first SetEvents turns on classes 0 to 5 as default class filters. Every
 * filter command stores a FilterElement or clears it, then rebuilds FilteredEvents from AllEvents
 * through FilterItems, which applies seven filters in sequence so an event must pass each one.
 * CalculateScrollShowEvents then refills FeaturedEvents with the slice of FilteredEvents that the
 * track bar position points at. Events added to AllEvents later are tested one at a time by
 * FilterLastItem and pushed into the visible slice by CalculateAddShowEvent, while mode_update
 * keeps bulk rebuilds out of that per-item path.
 */
using ArmCross.Extentions.CollectionExtentions;
using ArmCross.Interfaces;
using ArmCross.Models;
using ArmCross.Services;
using ArmCross.Services.ClassesService.Models;
using ArmCross.Services.HotkeyService;
using ArmCross.ViewModels;
using ArmCross.Views.SiteCard;
using Avalonia;
using Avalonia.Media;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace ArmCross.Utils.CustomControls.EventsViewer;

/// <summary>
/// Also exposes an F9 hotkey through IHotkeyRoot that opens the site card of the selected event.
/// The view must be attached with SetUIHandler before the first SetEvents, because the default
/// class selection calls into the view.
/// </summary>
class EventsViewerViewModel : ViewModelBase, IHotkeyRoot
{
    #region ScrollBar

    /// <summary>
    /// Last value reported by the track bar. Filter changes and later SetEvents calls redraw the
    /// slice at this position instead of jumping to the top.
    /// </summary>
    double scrollValue = 0;
    /// <summary>
    /// False while FilterItems rebuilds FilteredEvents, so OnFilteredEventsChanged skips its
    /// per-item update; the whole slice is redrawn afterwards. Without it, each Add in the rebuild
    /// loop would shift FeaturedEvents.
    /// </summary>
    private bool mode_update = true;



    /// <summary>
    /// Set by the first UpdateUIHandler so the default class filters are applied once; later calls
    /// only redraw.
    /// </summary>
    private bool hasInit = false;

    public delegate void HotPointsUpdateHandler(List<HotPoint> updatedHotPoints);

    #endregion

    #region UI

    public string ClassesFilterImage { get; } = "icon_filter_classes16.png";
    public string DatetimeFilterImage { get; } = "icon_filter_datetime16.png";
    public string ControlFilterImage { get; } = "icon_filter_controlnumber16.png";
    public string OneFilterImage { get; } = "icon_filter_one16.png";
    public string TwoFilterImage { get; } = "icon_filter_two16.png";
    public string ThreeFilterImage { get; } = "icon_filter_three16.png";
    public string FourFilterImage { get; } = "icon_filter_four16.png";
    public string FiveFilterImage { get; } = "icon_filter_five16.png";
    public string SixFilterImage { get; } = "icon_filter_six16.png";
    public string SevenFilterImage { get; } = "icon_filter_seven16.png";
    public string EightFilterImage { get; } = "icon_filter_eight16.png";
    public string NineFilterImage { get; } = "icon_filter_nine16.png";

    /// <summary>
    /// Selected event classes by KeyId. An empty collection means no class filtering, so every
    /// class passes.
    /// </summary>
    public ObservableCollection<FilterElement> ClassFilters { get; private set; } = new ObservableCollection<FilterElement>();
    public ISolidColorBrush ClassButtonBorderBrush { get; private set; } = Brushes.Transparent;
    public Thickness ClassButtonBorderThickness { get; private set; } = new Thickness(2.5);

    public ISolidColorBrush ControlnumberButtonBorderBrush { get; set; } = Brushes.Transparent;
    public Thickness ControlnumberButtonBorderThickness { get; set; } = new Thickness(2.5);
    private string controlNumberField = "";

    public double StartHourValue { get; set; } = 0;
    public double StartMinValue { get; set; } = 0;
    public double StartSecValue { get; set; } = 0;

    public ISolidColorBrush DomainButtonBorderBrush { get; set; } = Brushes.Transparent;
    public Thickness DomainButtonBorderThickness { get; set; } = new Thickness(2.5);
    private string domainNameField = "";

    public ISolidColorBrush SiteButtonBorderBrush { get; set; } = Brushes.Transparent;
    public Thickness SiteButtonBorderThickness { get; set; } = new Thickness(2.5);
    private string siteNameField = "";

    public ISolidColorBrush DeviceButtonBorderBrush { get; set; } = Brushes.Transparent;
    public Thickness DeviceButtonBorderThickness { get; set; } = new Thickness(2.5);
    private string deviceField = "";

    public ISolidColorBrush SourceButtonBorderBrush { get; set; } = Brushes.Transparent;
    public Thickness SourceButtonBorderThickness { get; set; } = new Thickness(2.5);
    public List<string> SourceFilterItems { get; set; } = new List<string>();
    private string sourceFilterField = "";

    private List<string> DeviceTypeFilterItems { get; set; } = new List<string>();

    public ISolidColorBrush DeviceTypeButtonBorderBrush { get; set; } = Brushes.Transparent;
    public Thickness DeviceTypeButtonBorderThickness { get; set; } = new Thickness(2.5);
    private string deviceTypeField = "";

    #endregion

    List<FilterElement> filters;
    List<HotPoint> hotPoints;

    EventsViewer ui;

    /// <summary>
    /// Subscribes to the track bar. When events are already attached, it also rebuilds the filtered
    /// list, shows the top slice and collects the source and device-type choice lists from the
    /// events present at that moment.
    /// </summary>
    public void SetUIHandler(EventsViewer viewer)
    {
        ui = viewer;
        if (ui?.VerticalTrackBar != null) ui.VerticalTrackBar.TrackChanged += OnScrollChanged;
        if (AllEvents != null && AllEvents.Count > 0)
        {
            FilterItems();
            CalculateScrollShowEvents(0);

            initSourceFilterItems();
            initDeviceTypeFilterItems();
        }

        // Notifies FeaturedEvents unconditionally, including when no events are attached yet.
        this.RaisePropertyChanged(nameof(FeaturedEvents));

    }

    /// <summary>
    /// Swaps the source collection: the handler moves from the old collection to the new one, so
    /// only one collection feeds FilterLastItem. A null argument is ignored and keeps the current
    /// collection. The reference itself is stored, so later additions by its owner reach this view
    /// model through CollectionChanged.
    /// </summary>
    public void SetEvents(ref ObservableCollection<EventModel> events)
    {
        if (events == null) return;
        if (AllEvents != null) AllEvents.CollectionChanged -= OnApplicationEventsChanged;

        AllEvents = events;
        AllEvents.CollectionChanged += OnApplicationEventsChanged;

        UpdateUIHandler();
    }

    /// <summary>
    /// The first call runs the default class selection, which rebuilds FilteredEvents and redraws
    /// through ClassClickCommand. Later calls only redraw the slice at scrollValue from the
    /// existing FilteredEvents, without re-running the filters.
    /// </summary>
    public void UpdateUIHandler()
    {
        if (!hasInit)
        {
            InitUIHandler();
            hasInit = true;
        }
        else
        {
            CalculateScrollShowEvents(scrollValue);
        }
    }

    private void InitUIHandler()
    {
        // Each ClassClickCommand calls ui.clickClassButton, so ui must already be set or a
        // NullReferenceException is thrown.
        SelectStartClassFilters();
    }

    private EventModel _SelectedEvent;

    public EventModel? SelectedEvent
    {
        get => _SelectedEvent;
        set => this.RaiseAndSetIfChanged(ref _SelectedEvent, value);
    }

    /// <summary>
    /// CalculateScrollShowEvents treats track values as 0 to 100, with 99.5 and above pinned to the
    /// last page.
    /// </summary>
    private void OnScrollChanged(object sender, double value)
    {
        CalculateScrollShowEvents(value);

        scrollValue = value;
    }

    /// <summary>
    /// The AllEvents handler is attached by SetEvents. The App.NetService subscription lets a
    /// disconnect or reconnect detach the handlers.
    /// </summary>
    public EventsViewerViewModel()
    {
        FilteredEvents = new ObservableCollection<EventModel>();
        FeaturedEvents = new ObservableCollection<EventModel>();

        if (AllEvents != null) AllEvents.CollectionChanged += OnApplicationEventsChanged;
        FilteredEvents.CollectionChanged += OnFilteredEventsChanged;

        hotPoints = new List<HotPoint>();
        filters = new List<FilterElement>();

        App.NetService.ChangeNetStatus += NetService_ChangeNetStatus;
    }

    /// <summary>
    /// Disconnected, ReconectError and Reconnected all detach the AllEvents, FilteredEvents and
    /// track-bar handlers. SetEvents re-attaches only the AllEvents handler and SetUIHandler only
    /// the track-bar one, while the FilteredEvents handler is attached only in the constructor.
    /// After this runs, added events therefore reach FilteredEvents but not FeaturedEvents until a
    /// full redraw.
    /// </summary>
    private void NetService_ChangeNetStatus(Services.NetService.NetStatus status, string message = null)
    {
        if (status is Services.NetService.NetStatus.Disconnected or Services.NetService.NetStatus.ReconectError or Services.NetService.NetStatus.Reconnected)
        {
            AllEvents.CollectionChanged -= OnApplicationEventsChanged;
            FilteredEvents.CollectionChanged -= OnFilteredEventsChanged;
            if (ui?.VerticalTrackBar != null) ui.VerticalTrackBar.TrackChanged -= OnScrollChanged;
        }
    }

    /// <summary>
    /// Detaches the same three handlers as the network-status path when the object is collected.
    /// </summary>
    ~EventsViewerViewModel()
    {
        AllEvents.CollectionChanged -= OnApplicationEventsChanged;
        FilteredEvents.CollectionChanged -= OnFilteredEventsChanged;
        if (ui?.VerticalTrackBar != null) ui.VerticalTrackBar.TrackChanged -= OnScrollChanged;
    }

    /// <summary>
    /// The caller of SetEvents owns this collection. It is null until then, which makes FilterItems
    /// return false and SetUIHandler skip its rebuild.
    /// </summary>
    public ObservableCollection<EventModel> AllEvents { get; set; }

    private ObservableCollection<EventModel> filteredEvents;
    /// <summary>
    /// All events passing the current filters, in AllEvents order after a rebuild; FilterLastItem
    /// puts new items at the head or the tail.
    /// </summary>
    public ObservableCollection<EventModel> FilteredEvents
    {
        get => filteredEvents;
        set => this.RaiseAndSetIfChanged(ref filteredEvents, value);
    }

    private ObservableCollection<EventModel> featuredEvents;
    /// <summary>
    /// The slice of FilteredEvents currently shown, at most ui.VisibleItems rows after a scroll
    /// redraw.
    /// </summary>
    public ObservableCollection<EventModel> FeaturedEvents
    {
        get => featuredEvents;
        set => this.RaiseAndSetIfChanged(ref featuredEvents, value);
    }

    private bool isEventDateVisible;
    public bool IsEventDateVisible
    {
        get => isEventDateVisible;
        set => this.RaiseAndSetIfChanged(ref isEventDateVisible, value);
    }

    private bool isEventSourceVisible;
    public bool IsEventSourceVisible
    {
        get => isEventSourceVisible;
        set => this.RaiseAndSetIfChanged(ref isEventSourceVisible, value);
    }

    private bool isEventKeyVisible;
    public bool IsEventKeyVisible
    {
        get => isEventKeyVisible;
        set => this.RaiseAndSetIfChanged(ref isEventKeyVisible, value);
    }

    private string filterString;
    /// <summary>
    /// Every set runs GeneralFilter, including sets to the same value.
    /// </summary>
    public string FilterString
    {
        get => filterString;
        set
        {
            this.RaiseAndSetIfChanged(ref filterString, value);
            GeneralFilter();
        }
    }

    private void OnApplicationEventsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Only additions are handled; removals, moves, replacements and resets of AllEvents leave
        // FilteredEvents as it is until the next FilterItems rebuild. NewStartingIndex is the
        // insertion index, so Insert(0, ev) tests the new head event.
        if (e.Action == NotifyCollectionChangedAction.Add)
        {
            FilterLastItem(e.NewStartingIndex);
        }
    }

    /// <summary>
    /// Narrows FilteredEvents in place. An event stays when the text appears in its control number
    /// (case-sensitive) or, ignoring case, in its site, section, zone, address or domain name. It
    /// never adds events back, so shortening or clearing the text shows nothing more until a filter
    /// command rebuilds the list. Empty or whitespace text does nothing.
    /// </summary>
    private void GeneralFilter()
    {
        if (!string.IsNullOrWhiteSpace(filterString))
        {
            // Iterates over a ToList copy, because removing from the collection while enumerating
            // it directly would throw.
            foreach (var ev in FilteredEvents.ToList())
            {
                if (!(ev.ControlNumber.Contains(filterString) || ev.SiteName.ToLower().Contains(filterString.ToLower()) || ev.SectionName.ToLower().Contains(filterString.ToLower())
                    || ev.ZoneName.ToLower().Contains(filterString.ToLower()) || ev.SiteAddress.ToLower().Contains(filterString.ToLower()) || ev.DomainName.ToLower().Contains(filterString.ToLower())))
                    FilteredEvents.Remove(ev);
            }
            CalculateFilterEvents();
        }

    }

    /// <summary>
    /// Reacts to single additions from FilterLastItem. Bulk refills skip this because mode_update
    /// is false during FilterItems.
    /// </summary>
    private void OnFilteredEventsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
                if (mode_update) CalculateAddShowEvent(e.NewStartingIndex);
                break;
        }
    }

    /// <summary>
    /// Returns false and leaves FilteredEvents untouched when AllEvents is null or empty. Otherwise
    /// it refills FilteredEvents with every event and applies each active filter, so an event
    /// survives only if it passes all of them. A true hasAddFilter skips the refill and narrows the
    /// current contents instead. Callers redraw FeaturedEvents themselves through
    /// CalculateFilterEvents.
    /// </summary>
    private bool FilterItems(bool hasAddFilter = false)
    {
        if (AllEvents == null || AllEvents.Count == 0) return false;
        mode_update = false;
        if (!hasAddFilter)
        {
            FilteredEvents.Clear();
            foreach (var item in AllEvents)
                FilteredEvents.Add(item);
        }

        bool res = false;
        // The filters take the backing field by ref and change that same collection in place.
        res = filterByClasses(ref filteredEvents);
        res |= filterByControlNumber(ref filteredEvents);
        res |= filterByDomain(ref filteredEvents);
        res |= filterBySite(ref filteredEvents);
        res |= filterByDevice(ref filteredEvents);
        res |= filterBySource(ref filteredEvents);
        res |= filterByDeviceType(ref filteredEvents);

        mode_update = true;
        return res;
    }

    /// <summary>
    /// Tests one newly added AllEvents item against every filter with a logical AND. A passing item
    /// goes to the head of FilteredEvents when it was inserted at index 0 and the list is not
    /// empty; otherwise it is appended, whatever its index in AllEvents. Example:
    /// AllEvents.Insert(0, ev) with 30 filtered events puts ev at index 0, raising an Add there
    /// that CalculateAddShowEvent shows at the top.
    /// </summary>
    private bool FilterLastItem(int ind = 0)
    {
        var item = AllEvents[ind];
        if (item == null) return false;
        bool res = filterByClasses(item);
        res &= filterByControlNumber(item);
        res &= filterByDomain(item);
        res &= filterBySite(item);
        res &= filterByDevice(item);
        res &= filterBySource(item);
        res &= filterByDeviceType(item);
        if (res)
        {
            if (ind == 0 && FilteredEvents.Count > 0) FilteredEvents.Insert(ind, item);
            else FilteredEvents.Add(item);
        }
        return true;
    }

    /// <summary>
    /// Forwards the checkbox name of the clicked filter button to the view's HideFilterPanels; the
    /// commands below differ only in that name.
    /// </summary>
    private void hideAllFilterPanels(string filterName = "")
    {
        ui.HideFilterPanels(filterName);
    }

    public void ClassFilterCommand()
    {
        hideAllFilterPanels("classFilterCheckBox");
    }

    public void ControlnumberFilterCommand()
    {
        hideAllFilterPanels("controlnumberCheckBox");
    }

    public void DatetimeFilterCommand()
    {
        hideAllFilterPanels("datetimeCheckBox");
    }

    public void DomainFilterCommand()
    {
        hideAllFilterPanels("domainCheckBox");
    }

    public void ObjectsFilterCommand()
    {
        hideAllFilterPanels("objectCheckbox");
    }

    public void DeviceFilterCommand()
    {
        hideAllFilterPanels("deviceCheckbox");
    }

    public void ShowSiteCardCommand()
    {
        ShowSiteCard();
    }

    public void SourceFilterCommand()
    {
        hideAllFilterPanels("sourceCheckbox");
    }

    public void DevicetypeFilterCommand()
    {
        hideAllFilterPanels("devicetypeCheckbox");
    }


    /// <summary>
    /// par is not used; the view gets an empty name.
    /// </summary>
    public void CloseAllFilterPanesCommand(string par)
    {
        ui.HideFilterPanels("");
    }


    /// <summary>
    /// On an empty ClassFilters, each call adds its class; a class already present would be toggled
    /// off instead. Each call also rebuilds and redraws the list.
    /// </summary>
    private void SelectStartClassFilters()
    {
        ClassClickCommand("0");
        ClassClickCommand("1");
        ClassClickCommand("2");
        ClassClickCommand("3");
        ClassClickCommand("4");
        ClassClickCommand("5");
    }

    /// <summary>
    /// With no class selected nothing is removed. Otherwise RemoveAll gets a predicate matching
    /// events whose Class equals no selected KeyId.
    /// </summary>
    private bool filterByClasses(ref ObservableCollection<EventModel> source)
    {
        if (ClassFilters.Count > 0)
            source.RemoveAll((it) => !ClassFilters.Any((filter) => filter.KeyId == it.Class));
        return true;


    }

    /// <summary>
    /// Single-event form of the same rule, used for newly added events.
    /// </summary>
    private bool filterByClasses(EventModel ev)
    {

        if (ClassFilters.Count > 0)
        {
            if (ClassFilters.Any((filter) => filter.KeyId == ev.Class))
                return true;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Toggles one class: removes it from ClassFilters when present, adds it otherwise, then
    /// rebuilds. classVal must be a decimal integer or int.Parse throws. cline holds the count
    /// before the toggle, so the border changes only between none and some: clicking "3" with
    /// nothing selected gives 0 then 1 and a green border, and clicking "3" again clears it.
    /// </summary>
    public void ClassClickCommand(string classVal)
    {
        int classId = int.Parse(classVal);
        FilterElement clickedClass = ClassFilters.FirstOrDefault((it) => it.Type == typeof(ClassesModel) && it.KeyId == classId);
        var cline = ClassFilters.Count();
        // Runs before the toggle on every call, including the default selection.
        ui.clickClassButton(classId);

        if (clickedClass != null)
        {
            ClassFilters.Remove(clickedClass);

            FilterItems();
        }
        else
        {
            clickedClass = new FilterElement()
            {
                KeyId = classId,
                Type = typeof(ClassesModel)
            };

            ClassFilters.Add(clickedClass);
            FilterItems();
        }

        if (cline > 0 && ClassFilters.Count() == 0) checkClassButtonBorder();
        else if (cline == 0 && ClassFilters.Count() > 0) checkClassButtonBorder(true);

        CalculateFilterEvents();
    }

    /// <summary>
    /// Empties the selection, which disables class filtering, so every class passes after the
    /// rebuild.
    /// </summary>
    public void ClassCleanCommand(string tr)
    {
        ClassFilters.Clear();
        FilterItems();
        checkClassButtonBorder();
        ui.UncheckClassButtonFilters();
        CalculateFilterEvents();
    }

    /// <summary>
    /// Switches the border between transparent and Brushes.Green only when the state actually
    /// changes. PropertyChanged is raised by hand because these are plain auto-properties. The
    /// thickness stays 2.5 in both states.
    /// </summary>
    private void checkClassButtonBorder(bool isChecked = false)
    {
        var selectedBrush = Brushes.Green;

        if (isChecked && ClassButtonBorderBrush == Brushes.Transparent)
        {
            ClassButtonBorderBrush = selectedBrush;
            ClassButtonBorderThickness = new(2.5);

            this.RaisePropertyChanged(nameof(ClassButtonBorderBrush));
            this.RaisePropertyChanged(nameof(ClassButtonBorderThickness));

        }
        else if (ClassButtonBorderBrush == selectedBrush && !isChecked)
        {

            ClassButtonBorderBrush = Brushes.Transparent;
            ClassButtonBorderThickness = new(2.5);

            this.RaisePropertyChanged(nameof(ClassButtonBorderBrush));
            this.RaisePropertyChanged(nameof(ClassButtonBorderThickness));
        }
    }

    public FilterElement ControlNumberFilter { get; set; }

    /// <summary>
    /// Reads ControlNumberField, not the data argument. Non-empty text becomes the active filter
    /// and marks the button; empty text removes the filter and unmarks it. Either way the list is
    /// rebuilt from AllEvents and redrawn at the saved scroll position.
    /// </summary>
    public void FilterControlNumberCommand(string data)
    {

        if (!string.IsNullOrEmpty(ControlNumberField))
        {
            ControlNumberFilter = new FilterElement()
            {
                Data = ControlNumberField,
                Selector = ControlNumberField
            };

            FilterItems();
            checkControlnumberButtonBorder(true);
        }
        else
        {
            ControlNumberFilter = null;
            FilterItems();
            checkControlnumberButtonBorder();
        }
        CalculateFilterEvents();


    }

    /// <summary>
    /// Drops the filter and redraws before emptying the field; setting the field does not trigger
    /// filtering by itself.
    /// </summary>
    public void ControlnumberCleanCommand()
    {
        ControlNumberFilter = null;
        FilterItems();
        CalculateFilterEvents();
        ControlNumberField = "";
        checkControlnumberButtonBorder();
    }

    /// <summary>
    /// Same transparent and green switch as checkClassButtonBorder, for the control-number button.
    /// </summary>
    private void checkControlnumberButtonBorder(bool isChecked = false)
    {
        var selectedBrush = Brushes.Green;

        if (isChecked && ControlnumberButtonBorderBrush == Brushes.Transparent)
        {
            ControlnumberButtonBorderBrush = selectedBrush;
            ControlnumberButtonBorderThickness = new(2.5);

            this.RaisePropertyChanged(nameof(ControlnumberButtonBorderBrush));
            this.RaisePropertyChanged(nameof(ControlnumberButtonBorderThickness));

        }
        else if (ControlnumberButtonBorderBrush == selectedBrush && !isChecked)
        {

            ControlnumberButtonBorderBrush = Brushes.Transparent;
            ControlnumberButtonBorderThickness = new(2.5);

            this.RaisePropertyChanged(nameof(ControlnumberButtonBorderBrush));
            this.RaisePropertyChanged(nameof(ControlnumberButtonBorderThickness));
        }
    }

    public string ControlNumberField
    {
        get => controlNumberField;
        set => this.RaiseAndSetIfChanged(ref controlNumberField, value);
    }

    /// <summary>
    /// Control numbers must start with the filter text, compared case-sensitively: with "12",
    /// "1204" stays and "3120" is removed.
    /// </summary>
    private bool filterByControlNumber(ref ObservableCollection<EventModel> source)
    {
        if (ControlNumberFilter != null)
        {
            source.RemoveAll((it) => !it.ControlNumber.StartsWith((string)ControlNumberFilter.Data));
        }
        return true;
    }

    /// <summary>
    /// Single-event form of the prefix rule, used for additions.
    /// </summary>
    private bool filterByControlNumber(EventModel ev)
    {

        if (ControlNumberFilter != null)
        {
            if (ev.ControlNumber.StartsWith((string)ControlNumberFilter.Data)) return true;
            return false;
        }
        return true;
    }

    public FilterElement StartDateTimeFilter { get; private set; }

    public FilterElement DomainFilter { get; set; }

    public string DomainNameField
    {
        get => domainNameField;
        set => this.RaiseAndSetIfChanged(ref domainNameField, value);
    }

    /// <summary>
    /// Same set-or-clear, rebuild and redraw steps as FilterControlNumberCommand, driven by
    /// DomainNameField.
    /// </summary>
    public void FilterDomainCommand(string data)
    {
        if (!string.IsNullOrEmpty(DomainNameField))
        {
            DomainFilter = new FilterElement()
            {
                Data = DomainNameField,
                Selector = DomainNameField
            };
            FilterItems();
            checkDomainButtonBorder(true);
        }
        else
        {
            DomainFilter = null;
            FilterItems();
            checkDomainButtonBorder();
        }
        CalculateFilterEvents();


    }

    /// <summary>
    /// Clears the filter and redraws, then resets the field text and the button border.
    /// </summary>
    public void DomainFilterCleanCommand()
    {
        DomainFilter = null;
        FilterItems();
        CalculateFilterEvents();
        DomainNameField = "";
        checkDomainButtonBorder();
    }

    private void checkDomainButtonBorder(bool isChecked = false)
    {
        var selectedBrush = Brushes.Green;

        if (isChecked && DomainButtonBorderBrush == Brushes.Transparent)
        {
            DomainButtonBorderBrush = selectedBrush;
            DomainButtonBorderThickness = new(2.5);

            this.RaisePropertyChanged(nameof(DomainButtonBorderBrush));
            this.RaisePropertyChanged(nameof(DomainButtonBorderThickness));

        }
        else if (DomainButtonBorderBrush == selectedBrush && !isChecked)
        {

            DomainButtonBorderBrush = Brushes.Transparent;
            DomainButtonBorderThickness = new(2.5);

            this.RaisePropertyChanged(nameof(DomainButtonBorderBrush));
            this.RaisePropertyChanged(nameof(DomainButtonBorderThickness));
        }
    }

    /// <summary>
    /// Case-insensitive substring match on DomainName: filter "north" keeps "North-East".
    /// </summary>
    private bool filterByDomain(ref ObservableCollection<EventModel> source)
    {
        if (DomainFilter != null) source.RemoveAll((it) => !it.DomainName.ToLower().Contains(((string)DomainFilter.Data).ToLower()));
        return true;


    }

    private bool filterByDomain(EventModel ev)
    {
        if (DomainFilter != null)
        {
            if (ev.DomainName.ToLower().Contains(((string)DomainFilter.Data).ToLower())) return true;
            return false;
        }
        return true;
    }
    public FilterElement SiteFilter { get; set; }

    public string SiteNameField
    {
        get => siteNameField;
        set => this.RaiseAndSetIfChanged(ref siteNameField, value);
    }

    /// <summary>
    /// Same set-or-clear, rebuild and redraw steps, driven by SiteNameField.
    /// </summary>
    public void FilterSiteCommand(string data)
    {
        if (!string.IsNullOrEmpty(SiteNameField))
        {
            SiteFilter = new FilterElement()
            {
                Data = SiteNameField,
                Selector = SiteNameField
            };
            FilterItems();
            checkSiteButtonBorder(true);
        }
        else
        {
            SiteFilter = null;
            FilterItems();
            checkSiteButtonBorder();
        }
        CalculateFilterEvents();

    }

    public void SiteFilterCleanCommand()
    {
        SiteFilter = null;
        FilterItems();
        CalculateFilterEvents();
        SiteNameField = "";
        checkSiteButtonBorder();
    }

    private void checkSiteButtonBorder(bool isChecked = false)
    {
        var selectedBrush = Brushes.Green;

        if (isChecked && SiteButtonBorderBrush == Brushes.Transparent)
        {
            SiteButtonBorderBrush = selectedBrush;
            SiteButtonBorderThickness = new(2.5);

            this.RaisePropertyChanged(nameof(SiteButtonBorderBrush));
            this.RaisePropertyChanged(nameof(SiteButtonBorderThickness));

        }
        else if (SiteButtonBorderBrush == selectedBrush && !isChecked)
        {

            SiteButtonBorderBrush = Brushes.Transparent;
            SiteButtonBorderThickness = new(2.5);

            this.RaisePropertyChanged(nameof(SiteButtonBorderBrush));
            this.RaisePropertyChanged(nameof(SiteButtonBorderThickness));
        }
    }



    /// <summary>
    /// Case-insensitive substring match on SiteName.
    /// </summary>
    private bool filterBySite(ref ObservableCollection<EventModel> source)
    {
        if (SiteFilter != null) source.RemoveAll((it) => !it.SiteName.ToLower().Contains(((string)SiteFilter.Data).ToLower()));
        return true;
    }

    private bool filterBySite(EventModel ev)
    {
        if (SiteFilter == null) return true;
        if (ev.SiteName.ToLower().Contains(((string)SiteFilter.Data).ToLower())) return true;
        return false;
    }

    public FilterElement DeviceFilter { get; set; }

    public string DeviceField
    {
        get => deviceField;
        set => this.RaiseAndSetIfChanged(ref deviceField, value);
    }

    /// <summary>
    /// Same set-or-clear, rebuild and redraw steps, driven by DeviceField.
    /// </summary>
    public void FilterDeviceCommand(string data)
    {
        if (!string.IsNullOrEmpty(DeviceField))
        {
            DeviceFilter = new FilterElement()
            {
                Data = DeviceField,
                Selector = DeviceField
            };
            FilterItems();
            checkDeviceButtonBorder(true);
        }
        else
        {
            DeviceFilter = null;
            FilterItems();
            checkDeviceButtonBorder();
        }
        CalculateFilterEvents();


    }

    public void FilterDeviceClearCommand()
    {
        DeviceFilter = null;
        FilterItems();
        CalculateFilterEvents();
        DeviceField = "";
        checkDeviceButtonBorder();
    }

    private void checkDeviceButtonBorder(bool isChecked = false)
    {
        var selectedBrush = Brushes.Green;

        if (isChecked && DeviceButtonBorderBrush == Brushes.Transparent)
        {
            DeviceButtonBorderBrush = selectedBrush;
            DeviceButtonBorderThickness = new(2.5);

            this.RaisePropertyChanged(nameof(DeviceButtonBorderBrush));
            this.RaisePropertyChanged(nameof(DeviceButtonBorderThickness));

        }
        else if (DeviceButtonBorderBrush == selectedBrush && !isChecked)
        {

            DeviceButtonBorderBrush = Brushes.Transparent;
            DeviceButtonBorderThickness = new(2.5);

            this.RaisePropertyChanged(nameof(DeviceButtonBorderBrush));
            this.RaisePropertyChanged(nameof(DeviceButtonBorderThickness));
        }
    }

    /// <summary>
    /// Case-insensitive substring match on DeviceName.
    /// </summary>
    private bool filterByDevice(ref ObservableCollection<EventModel> source)
    {
        if (DeviceFilter != null) source.RemoveAll((it) => !it.DeviceName.ToLower().Contains(((string)DeviceFilter.Data).ToLower()));
        return true;
    }

    private bool filterByDevice(EventModel ev)
    {
        if (DeviceFilter == null) return true;
        if (ev.DeviceName.ToLower().Contains(((string)DeviceFilter.Data).ToLower())) return true;
        return false;
    }

    public FilterElement SourceFilter { get; set; }

    /// <summary>
    /// Appends one entry per distinct DetectorName, in order of first appearance in AllEvents, to
    /// the choices for the source filter.
    /// </summary>
    void initSourceFilterItems()
    {
        var groups = AllEvents.GroupBy(it => it.DetectorName);
        foreach (var group in groups)
        {
            SourceFilterItems.Add(group.Key);
        }
    }

    public string SourceFilterField
    {
        get => sourceFilterField;
        set => this.RaiseAndSetIfChanged(ref sourceFilterField, value);
    }

    /// <summary>
    /// Same set-or-clear, rebuild and redraw steps, driven by SourceFilterField.
    /// </summary>
    public void FilterSourceCommand(string data)
    {
        if (!string.IsNullOrEmpty(SourceFilterField))
        {
            SourceFilter = new FilterElement()
            {
                Data = SourceFilterField,
                Selector = SourceFilterField
            };
            FilterItems();
            checkSourceButtonBorder(true);
        }
        else
        {
            SourceFilter = null;
            FilterItems();
            checkSourceButtonBorder();
        }
        CalculateFilterEvents();

    }

    public void FilterSourceClearCommand()
    {
        SourceFilter = null;
        FilterItems();
        CalculateFilterEvents();
        SourceFilterField = "";
        checkSourceButtonBorder();
    }

    private void checkSourceButtonBorder(bool isChecked = false)
    {
        var selectedBrush = Brushes.Green;

        if (isChecked && SourceButtonBorderBrush == Brushes.Transparent)
        {
            SourceButtonBorderBrush = selectedBrush;
            SourceButtonBorderThickness = new(2.5);

            this.RaisePropertyChanged(nameof(SourceButtonBorderBrush));
            this.RaisePropertyChanged(nameof(SourceButtonBorderThickness));

        }
        else if (SourceButtonBorderBrush == selectedBrush && !isChecked)
        {

            SourceButtonBorderBrush = Brushes.Transparent;
            SourceButtonBorderThickness = new(2.5);

            this.RaisePropertyChanged(nameof(SourceButtonBorderBrush));
            this.RaisePropertyChanged(nameof(SourceButtonBorderThickness));
        }
    }

    /// <summary>
    /// Unlike the text filters, this one needs a whole-string match. DetectorName is compared with
    /// the current SourceFilterField text through string.CompareTo, which is culture-sensitive, and
    /// only a result of zero keeps the event.
    /// </summary>
    private bool filterBySource(ref ObservableCollection<EventModel> source)
    {
        if (SourceFilter != null) source.RemoveAll((it) => it.DetectorName.CompareTo(SourceFilterField) != 0);
        return true;
    }

    private bool filterBySource(EventModel ev)
    {
        if (SourceFilter == null) return true;
        if (ev.DetectorName.CompareTo(SourceFilterField) == 0) return true;
        return false;
    }

    /// <summary>
    /// Collects distinct DeviceTypeName values the same way, for the device-type choices.
    /// </summary>
    void initDeviceTypeFilterItems()
    {
        var groups = AllEvents.GroupBy(it => it.DeviceTypeName);
        foreach (var group in groups) DeviceTypeFilterItems.Add(group.Key);
    }

    /// <summary>
    /// Takes no argument, unlike the other filter commands; same set-or-clear, rebuild and redraw
    /// steps, driven by DeviceTypeField.
    /// </summary>
    public void FilterDeviceTypeCommand()
    {
        if (!string.IsNullOrEmpty(DeviceTypeField))
        {
            DeviceTypeFilter = new FilterElement()
            {
                Data = DeviceTypeField,
                Selector = DeviceTypeField
            };
            FilterItems();
            checkDeviceTypeButtonBorder(true);
        }
        else
        {
            DeviceTypeFilter = null;
            FilterItems();
            checkDeviceTypeButtonBorder();
        }
        CalculateFilterEvents();
    }

    public void FilterDeviceTypeClearCommand()
    {
        DeviceTypeFilter = null;
        FilterItems();
        CalculateFilterEvents();
        DeviceTypeField = "";
        checkDeviceTypeButtonBorder();
    }

    private void checkDeviceTypeButtonBorder(bool isChecked = false)
    {
        var selectedBrush = Brushes.Green;

        if (isChecked && DeviceTypeButtonBorderBrush == Brushes.Transparent)
        {
            DeviceTypeButtonBorderBrush = selectedBrush;
            DeviceTypeButtonBorderThickness = new(2.5);

            this.RaisePropertyChanged(nameof(DeviceTypeButtonBorderBrush));
            this.RaisePropertyChanged(nameof(DeviceTypeButtonBorderThickness));

        }
        else if (DeviceTypeButtonBorderBrush == selectedBrush && !isChecked)
        {

            DeviceTypeButtonBorderBrush = Brushes.Transparent;
            DeviceTypeButtonBorderThickness = new(2.5);

            this.RaisePropertyChanged(nameof(DeviceTypeButtonBorderBrush));
            this.RaisePropertyChanged(nameof(DeviceTypeButtonBorderThickness));
        }
    }

    #region DeviceType

    FilterElement DeviceTypeFilter { get; set; }

    string DeviceTypeField
    {
        get => deviceTypeField;
        set => this.RaiseAndSetIfChanged(ref deviceTypeField, value);
    }

    /// <summary>
    /// Case-insensitive substring match on DeviceTypeName.
    /// </summary>
    bool filterByDeviceType(ref ObservableCollection<EventModel> source)
    {
        if (DeviceTypeFilter != null) source.RemoveAll((it) => !it.DeviceTypeName.ToLower().Contains(((string)DeviceTypeFilter.Data).ToLower()));
        return true;


    }

    bool filterByDeviceType(EventModel ev)
    {
        if (DeviceTypeFilter == null) return true;
        if (ev.DeviceTypeName.ToLower().Contains(((string)DeviceTypeFilter.Data).ToLower())) return true;
        return false;
    }

    #endregion

    /// <summary>
    /// Updates the visible slice for one added event without a full redraw. ChangeValue gets
    /// VisibleItems as a percentage of the filtered count: 20 rows over 400 events gives 20 / 4 =
    /// 5. While the filtered list still fits, the new event is appended to FeaturedEvents.
    /// Otherwise the last shown row is dropped and the new event is placed at the top, whatever
    /// index it was added at.
    /// </summary>
    private void CalculateAddShowEvent(int index)
    {
        if (ui == null) return;
        var visibleItems = FilteredEvents.Count == 0 ? 0 : ui.VisibleItems / (FilteredEvents.Count / 100d);
        ui.VerticalTrackBar.ChangeValue = visibleItems;
        if (FilteredEvents.Count <= ui.VisibleItems)
        {
            var ev_added = FilteredEvents[index];
            FeaturedEvents.Add(ev_added);
        }
        else
        {
            var ev_added = FilteredEvents[index];
            FeaturedEvents.RemoveAt(FeaturedEvents.Count - 1);
            FeaturedEvents.Insert(0, ev_added);
        }
    }

    /// <summary>
    /// Rebuilds FeaturedEvents as a window of VisibleItems rows starting at an index derived from
    /// the 0 to 100 track position. Example with 20 rows and 200 events: the slider share is 20 / 2
    /// = 10, so position 50 gives round(200 / (100 + 10 * 1.5) * 50) = round(86.96) = 87, and rows
    /// 87 to 106 are shown.
    /// </summary>
    private void CalculateScrollShowEvents(double newScrollPosition)
    {
        try
        {
            var visibleItems = (int)Math.Round(ui.VisibleItems);
            double visibleItemsTrackSlider = FilteredEvents.Count == 0 ? 0 : visibleItems / (FilteredEvents.Count / 100d);
            ui.VerticalTrackBar.ChangeValue = visibleItemsTrackSlider;

            // The cap applies after ChangeValue is set, so with 20 rows over 10 events the track
            // bar still gets 200 while the start-index formula uses 100.
            if (visibleItemsTrackSlider > 100) visibleItemsTrackSlider = 100;

            FeaturedEvents.Clear();
            int trackPosition = (int)Math.Round(FilteredEvents.Count / (100 + visibleItemsTrackSlider * 1.5) * newScrollPosition, MidpointRounding.ToEven);
            // A position of 99.5 or more pins the window to the last page (index 180 in the
            // example above), so the final rows stay reachable despite rounding.
            if (newScrollPosition >= 99.5) trackPosition = FilteredEvents.Count - visibleItems;


            // Clamps so the window never runs past either end: with 10 events and 20 rows, 10 - 20
            // = -10 becomes 0 and all 10 are shown.
            if (trackPosition + visibleItems > FilteredEvents.Count) trackPosition = FilteredEvents.Count - visibleItems;
            if (trackPosition < 0) trackPosition = 0;

            int count = FilteredEvents.Count > visibleItems ? visibleItems : FilteredEvents.Count;
            for (int i = trackPosition; i < trackPosition + count; i++)
                FeaturedEvents.Add(FilteredEvents[i]);
        }
        catch (Exception ex)
        {

            // Any exception, such as a null ui before SetUIHandler, is logged with its stack
            // trace, and FeaturedEvents keeps whatever rows were added before it.
            App.LogService.Print("Exception: " + ex.StackTrace, tag: "EventsViever", canPrint: true);

        }
    }

    /// <summary>
    /// Redraws at the last track position, so filter changes keep the scroll place.
    /// </summary>
    private void CalculateFilterEvents()
    {
        CalculateScrollShowEvents(scrollValue);
    }

    /// <summary>
    /// An async void method: the dialog is awaited modally over App.MainWindow, and ShowSiteCard
    /// returns without waiting for it.
    /// </summary>
    private async void ShowCard(SiteModel site)
    {
        var scw = new CardWindow(site);
        await scw.ShowDialog(App.MainWindow);
    }

    /// <summary>
    /// Opens the card for the first site of the selected event; nothing happens when no event is
    /// selected or it has no sites.
    /// </summary>
    private void ShowSiteCard()
    {
        var ev = SelectedEvent;
        var site = ev?.Sites.FirstOrDefault();
        if (site != null) ShowCard(site);
    }
    /// <summary>
    /// Registers F9 without modifiers to open the site card. The caption comes from the string
    /// resources under "siteCard", and canExecute is null.
    /// </summary>
    public List<Services.HotkeyService.HotkeyEntry> GetHotkeys()
    {
        var entries = new List<Services.HotkeyService.HotkeyEntry>();

        entries.Add(new(
        	caption: App.StringResourcesService["siteCard"],
        	action: ShowSiteCard,
        	button: FButton.F9,
        	mod: FMod.None,
        	canExecute: null,
        	inUse: true
        ));
        
        return entries;
    }
}
