/*
 * Implements a scrolling event journal control that runs either as the main journal or in site
 * card mode. Events come in through AllEvents and pass a chain of class, control number, domain,
 * site, device, source, device type and overall text filters into FilteredEvents. A slice of
 * FilteredEvents sized to the grid height is then copied into FeaturedEvents, which the grid
 * displays. The track bar value, used as a percentage, and the mouse wheel choose where that slice
 * starts. Filter panels are CheckBoxes kept in a dictionary so that opening one closes the rest,
 * and each panel's border turns green while its filter is active.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using ArmCross.Models;
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using ArmCross.Utils.CustomControls.VerticalTrackBar;
using static ArmCross.Utils.CustomControls.EventsViewer.EventsViewer;
using Avalonia.Data;
using System.Reactive;
using Avalonia.Markup;
using Avalonia.Markup.Xaml;
using Avalonia.Collections;
using Avalonia.Data.Converters; 
using ArmCross.Extentions.CollectionExtentions;
using ArmCross.ViewModels;
using ArmCross.Services.ClassesService.Models;
using ArmCross.Interfaces;
using ArmCross.Services;
using ArmCross.Services.HotkeyService;
using ArmCross.Views.SiteCard;

namespace ArmCross.Utils.CustomControls.EventsViewer
{
    public partial class EventsViewer : UserControl, ICustomFocus
    {        
        private Canvas canvas;
        private StackPanel filtersStackPanel;
        private StackPanel filtersCardStackPanel;

        /// <summary>
        /// Holds the "shown X, total Y" text built from string resources. The getter returns an
        /// empty string while the field is null.
        /// </summary>
        public static readonly DirectProperty<EventsViewer, string> CountProperty =
            AvaloniaProperty.RegisterDirect<EventsViewer, string>("EventsCount", o => o.EventsCount, (o, v) => o.EventsCount = v);

        private string eventsCount;

        /// <summary>
        /// Assigning a non-null collection through the Events setter starts InitEvents, which hooks
        /// the collection and runs the first filtering.
        /// </summary>
        public static readonly DirectProperty<EventsViewer, ObservableCollection<EventModel>> EventsProperty =
            AvaloniaProperty.RegisterDirect<EventsViewer, ObservableCollection<EventModel>>("Events", o => o.Events, (o, v) => o.Events = v);

        public static readonly StyledProperty<bool> SiteCardModeProperty =
            AvaloniaProperty.Register<EventsViewer, bool>(nameof(SiteCardMode));

        /// <summary>
        /// A class handler catches every SiteCardMode change, including ones set from XAML or
        /// styles that skip the CLR setter, and swaps the filter panels and grid through
        /// OnSiteCardModePropertyChanged.
        /// </summary>
        static EventsViewer()
        {
            SiteCardModeProperty.Changed.AddClassHandler<EventsViewer>((x, e) => x.OnSiteCardModePropertyChanged(e));
        }

        private string lang;

        /// <summary>
        /// Filter panel toggles keyed by their XAML names. InitFilterMainButtons fills this once,
        /// and HideFilterPanels, HideFilterPanel, CheckFilter and FiltersVisibilityAdapting all
        /// look entries up by these exact keys.
        /// </summary>
        private Dictionary<string, CheckBox> checkboxes = new Dictionary<string, CheckBox>();
        /// <summary>
        /// Class toggle buttons keyed by class id 0 to 12. The same id becomes a
        /// FilterElement.KeyId and is compared with EventModel.Class in filterByClasses.
        /// </summary>
        private Dictionary<int, Button> classButtons = new Dictionary<int, Button>();

        /// <summary>
        /// Points at whichever of the two grids is visible for the current SiteCardMode.
        /// OnGridLayoutUpdated measures it to size the window of events.
        /// </summary>
        public DataGrid eventsTable { get; set; }
        private DataGrid eventsTableEvents { get; set; }
        private DataGrid eventsTableSiteCard { get; set; }

        private List<FilterElement> filters;
        private List<HotPoint> hotPoints;
		private bool hasGridInitialized = false;

        private EventModel _selectedEvent = null;

        /// <summary>
        /// FilteredEvents holds every event that passes the filters. FeaturedEvents holds only the
        /// rows currently shown, rebuilt from FilteredEvents by CalculateScrollShowEvents.
        /// </summary>
        private ObservableCollection<EventModel> filteredEvents;
        private ObservableCollection<EventModel> featuredEvents;

        private bool isEventDateVisible;
        private bool isEventSourceVisible;
        private bool isEventKeyVisible;
        private bool SelectedDataGrid = false;
        /// <summary>
        /// Tells InitEvents and the finalizer whether OnApplicationEventsChanged is attached to
        /// AllEvents and so must be detached first.
        /// </summary>
        private bool EventsInited = false;
        /// <summary>
        /// Guards InitFilters from running twice. A second run would add duplicate keys to
        /// checkboxes and classButtons, and Dictionary.Add throws on a repeated key.
        /// </summary>
        private bool filtersInited = false;

        /// <summary>
        /// These are assigned by the Init*Filter methods. The border setters check them for null
        /// because the border properties can be set before initialization.
        /// </summary>
        private CheckBox classFilter_checkBox;
        private CheckBox controlnumber_checkBox;
        private CheckBox domainFilter_checkBox;
        private CheckBox siteFilter_checkBox;
        private CheckBox deviceFilter_checkBox;
        private CheckBox sourceFilter_checkBox;
        private CheckBox devicetypeFilter_checkBox;

        public delegate void HotPointsUpdateHandler(List<HotPoint> updatedHotPoints);

        public string EventsCount
        {
            get { return eventsCount ?? ""; }
            set { SetAndRaise(CountProperty, ref eventsCount, value); }
        }

        public ObservableCollection<EventModel> Events
        {
            get { return _events; }
            set
            {
                SetAndRaise(EventsProperty, ref _events, value);
                if (value != null) InitEvents();
            }
        }

        /// <summary>
        /// Starts at 25 and is then recomputed from the grid height by OnGridLayoutUpdated. It may
        /// be fractional, and CalculateScrollShowEvents rounds it to a whole number of rows.
        /// </summary>
        public double VisibleItems { get; private set; } = 25;

        public ArmCross.Utils.CustomControls.VerticalTrackBar.VerticalTrackBar VerticalTrackBar { get; set; }


        /// <summary>
        /// Class ids that SetClassFilters turns into active class filters. SelectStartClassFilters
        /// resets it to ids 0 through 5.
        /// </summary>
        public List<int> classFiltersToSet = new List<int>();

        ObservableCollection<EventModel> _events = null;

        /// <summary>
        /// The last track bar value. It is reused whenever events are refiltered or added, so the
        /// shown window stays where the user scrolled.
        /// </summary>
        public double scrollValue = 0;

        /// <summary>
        /// Kept false while FilterItems rebuilds FilteredEvents in bulk, so OnFilteredEventsChanged
        /// ignores those adds instead of shifting the window for each one.
        /// </summary>
        private bool mode_update = true;

        /// <summary>
        /// While false, the next UpdateUIHandler call only seeds the default class ids. InitFilters
        /// also sets it to true.
        /// </summary>
        bool hasInit = false;

        #region Filters
        /// <summary>
        /// Active class filters. An empty collection means no class restriction, because both
        /// filterByClasses overloads then pass every event.
        /// </summary>
        public ObservableCollection<FilterElement> ClassFilters { get; private set; } = new ObservableCollection<FilterElement>();

        // class filter uncheck image
        public string ClassesFilterImage { get; } = "icon_filter_classes16.png";

        // datetime filter uncheck image
        public string DatetimeFilterImage { get; } = "icon_filter_datetime16.png";

        // control filter uncheck image
        public string ControlFilterImage { get; } = "icon_filter_controlnumber16.png";

        // 1-9 filter uncheck images
        public string OneFilterImage { get; } = "icon_filter_one16.png";
        public string TwoFilterImage { get; } = "icon_filter_two16.png";
        public string ThreeFilterImage { get; } = "icon_filter_three16.png";
        public string FourFilterImage { get; } = "icon_filter_four16.png";
        public string FiveFilterImage { get; } = "icon_filter_five16.png";
        public string SixFilterImage { get; } = "icon_filter_six16.png";
        public string SevenFilterImage { get; } = "icon_filter_seven16.png";
        public string EightFilterImage { get; } = "icon_filter_eight16.png";
        public string NineFilterImage { get; } = "icon_filter_nine16.png";


        // border of class and datetime filter container
        private ISolidColorBrush classButtonBorderBrush = Brushes.Gray;
        private Thickness classButtonBorderThickness = new Thickness(2.5);

        /// <summary>
        /// Two-way mirror of the class panel checkbox border. The observable subscribed in
        /// InitClassFilter or InitCardClassFilter copies the checkbox's brush here, and this setter
        /// pushes a new brush back onto the checkbox.
        /// </summary>
        public ISolidColorBrush ClassButtonBorderBrush
        {
            get { return classButtonBorderBrush; }
            private set
            {
                classButtonBorderBrush = value;
                if (classFilter_checkBox != null) classFilter_checkBox.BorderBrush = value;
            }
        }
        public Thickness ClassButtonBorderThickness
        {
            get { return classButtonBorderThickness; }
            private set
            {
                classButtonBorderThickness = value;
                if (classFilter_checkBox != null) classFilter_checkBox.BorderThickness = value;
            }
        }             
        // border of class and datetime filter container end
        

        // border of control filter container
        private ISolidColorBrush controlnumberButtonBorderBrush = Brushes.Gray;
        /// <summary>
        /// Starts as a zero Thickness. InitControlNumberFilter then sets 2.5 on the checkbox, and
        /// the border observable copies that value back here.
        /// </summary>
        private Thickness controlnumberButtonBorderThickness;

        public ISolidColorBrush ControlnumberButtonBorderBrush
        {
            get { return controlnumberButtonBorderBrush; }
            set
            {
                controlnumberButtonBorderBrush = value;
                if (controlnumber_checkBox != null) controlnumber_checkBox.BorderBrush = value;
            }
        }
		public Thickness ControlnumberButtonBorderThickness
		{
			get { return controlnumberButtonBorderThickness; }
			set
			{
				controlnumberButtonBorderThickness = value;
				if (controlnumber_checkBox != null) controlnumber_checkBox.BorderThickness = value;
			}
		}

        private string controlNumberField = "";
        /// <summary>
        /// Mirrors the control number TextBox. The text observable from InitControlNumberFilter
        /// writes typed text here, and this setter writes programmatic values back into the box.
        /// Get needs the XAML to be loaded, otherwise it throws.
        /// </summary>
        public string ControlNumberField
        {
            get => controlNumberField;
            set
            {
                controlNumberField = value;
                this.Get<TextBox>("controlNumberField").Text = value;
            }
        }

        public double StartHourValue { get; set; } = 0;
        public double StartMinValue { get; set; } = 0;
        public double StartSecValue { get; set; } = 0;
        /// <summary>
        /// Null means the filter is off. When set, Data holds the prefix that filterByControlNumber
        /// tests against EventModel.ControlNumber. DomainFilter, SiteFilter, DeviceFilter,
        /// SourceFilter and DeviceTypeFilter below follow the same null-means-off rule.
        /// </summary>
        public FilterElement ControlNumberFilter { get; set; }
        public FilterElement StartDateTimeFilter { get; private set; }
        // border of control filter container end


        // border of domain(Object) filter container
        private ISolidColorBrush domainfilterBorderBrush = Brushes.Gray;
        private Thickness domainButtonBorderThickness = new Thickness(2.5);

        public ISolidColorBrush DomainButtonBorderBrush
        {
            get { return domainfilterBorderBrush; }
            set
            {
                domainfilterBorderBrush = value;
                if (domainFilter_checkBox != null) domainFilter_checkBox.BorderBrush = value;
            }
        }
        public Thickness DomainButtonBorderThickness
        {
            get { return domainButtonBorderThickness; }
            set
            {
                domainButtonBorderThickness = value;
                if (domainFilter_checkBox != null) domainFilter_checkBox.BorderThickness = value;
            }
        }

        private string domainNameField = "";
        public string DomainNameField
        {
            get => domainNameField;
            set
            {
                domainNameField = value;
                this.Get<TextBox>("domainNameField").Text = value;
            }
        }
        public FilterElement DomainFilter { get; set; } = null;
        // border of domain(Object) filter container 


        // border of site filter container
        private ISolidColorBrush siteButtonBorderBrush = Brushes.Gray;
        private Thickness siteButtonBorderThickness = new Thickness(2.5);

        public ISolidColorBrush SiteButtonBorderBrush
        {
            get { return siteButtonBorderBrush; }
            set
            {
                siteButtonBorderBrush = value;
                if (siteFilter_checkBox != null) siteFilter_checkBox.BorderBrush = value;
            }
        }
        public Thickness SiteButtonBorderThickness
        {
            get { return siteButtonBorderThickness; }
            set
            {
                siteButtonBorderThickness = value;
                if (siteFilter_checkBox != null) siteFilter_checkBox.BorderThickness = value;
            }
        }

        private string siteNameField = "";
        public string SiteNameField
        {
            get => siteNameField;
            set
            {
                siteNameField = value;
                this.Get<TextBox>("siteNameField").Text = value;
            }
        }
        public FilterElement SiteFilter { get; set; } = null;
        // border of site filter container


        // border of device filter container
        private ISolidColorBrush deviceButtonBorderBrush = Brushes.Gray;
        private Thickness deviceButtonBorderThickness = new Thickness(2.5);

        public ISolidColorBrush DeviceButtonBorderBrush
        {
            get { return deviceButtonBorderBrush; }
            set
            {
                deviceButtonBorderBrush = value;
                if (deviceFilter_checkBox != null) deviceFilter_checkBox.BorderBrush = value;
            }
        }
        public Thickness DeviceButtonBorderThickness
        {
            get { return deviceButtonBorderThickness; }
            set
            {
                deviceButtonBorderThickness = value;
                if (deviceFilter_checkBox != null) deviceFilter_checkBox.BorderThickness = value;
            }
        }

        private string deviceField = "";
        public string DeviceField
        {
            get => deviceField;
            set
            {
                deviceField = value;
                this.Get<TextBox>("deviceField").Text = value;
            }
        }
        public FilterElement DeviceFilter { get; set; } = null;
        // border of device filter container 


        // border of source filter container
        private ISolidColorBrush sourceButtonBorderBrush = Brushes.Gray;
        private Thickness sourceButtonBorderThickness = new Thickness(2.5);

        public ISolidColorBrush SourceButtonBorderBrush
        {
            get { return sourceButtonBorderBrush; }
            set
            {
                sourceButtonBorderBrush = value;
                if (sourceFilter_checkBox != null) sourceFilter_checkBox.BorderBrush = value;
            }
        }
        public Thickness SourceButtonBorderThickness
        {
            get { return sourceButtonBorderThickness; }
            set
            {
                sourceButtonBorderThickness = value;
                if (sourceFilter_checkBox != null) sourceFilter_checkBox.BorderThickness = value;
            }
        }

        /// <summary>
        /// Combo box items for the source filter, filled once by initSourceFilterItems with the
        /// distinct DetectorName values found in AllEvents at that moment.
        /// </summary>
        public List<string> SourceFilterItems { get; set; } = new List<string>();
        private string sourceFilterField = "";
        /// <summary>
        /// Two-way link with the source combo box: the SelectedItem observable writes here, and
        /// this setter selects the value in the combo box. filterBySource compares against this
        /// live value.
        /// </summary>
        public string SourceFilterField
        {
            get => sourceFilterField;
            set
            {
                sourceFilterField = value;
                this.Get<ComboBox>("filterComboBox").SelectedItem = value;
            }
        }
        public FilterElement SourceFilter { get; set; } = null;
        // border of source filter container


        // border of deviceType filter container
        private ISolidColorBrush deviceTypeButtonBorderBrush = Brushes.Gray;
        private Thickness devicetypeButtonBorderThickness = new Thickness(2.5);

        public ISolidColorBrush DeviceTypeButtonBorderBrush
        {
            get { return deviceTypeButtonBorderBrush; }
            set
            {
                deviceTypeButtonBorderBrush = value;
                if (devicetypeFilter_checkBox != null) devicetypeFilter_checkBox.BorderBrush = value;
            }
        }
        public Thickness DeviceTypeButtonBorderThickness
        {
            get { return devicetypeButtonBorderThickness; }
            set
            {
                devicetypeButtonBorderThickness = value;
                if (devicetypeFilter_checkBox != null) devicetypeFilter_checkBox.BorderThickness = value;
            }
        }
        /// <summary>
        /// Combo items for the device type filter, filled by initDeviceTypeFilterItems. It appends
        /// on each call and never clears.
        /// </summary>
        List<string> DeviceTypeFilterItems { get; set; } = new List<string>();

        private string deviceTypeField = "";
        private string DeviceTypeField
        {
            get => deviceTypeField;
            set
            {
                deviceTypeField = value;
                this.Get<ComboBox>("devicetypeFilterComboBox").SelectedItem = value;
            }
        }
        private FilterElement DeviceTypeFilter { get; set; } = null;
        // border of deviceType filter container


        // border of overallfilter container
        private string overallFilterString;
        // border of overallfilter container
        #endregion

        public EventsViewer()
        {
            // The collections are created before the XAML loads, so selectDataGrid can bind
            // FeaturedEvents as ItemsSource right after InitializeComponent.
            FilteredEvents = new ObservableCollection<EventModel>();
            FeaturedEvents = new ObservableCollection<EventModel>();
            hotPoints = new List<HotPoint>();

            // The constructor subscribes to the App services directly. OnAttachedToVisualTree
            // removes each handler before adding it again, so an instance keeps a single
            // subscription per service.
            App.NetService.ChangeNetStatus += NetService_ChangeNetStatus;            

            InitializeComponent();
            // Must come after InitializeComponent. FindControl returns null for an unknown name,
            // and the next line would then throw, so the XAML must define verticalTrackBar.
            VerticalTrackBar = this.FindControl<ArmCross.Utils.CustomControls.VerticalTrackBar.VerticalTrackBar>("verticalTrackBar");
            VerticalTrackBar.TrackChanged += OnScrollChanged;

            App.ConfigurationService.SavedConfiguration += ConfigurationService_SavedConfiguration;

            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;

            lang = App.ConfigurationService.Shell_LanguageCode;

            canvas = this.FindControl<Canvas>("canvasField");

            // Both calls need the grids from the loaded XAML. SetColumnsVisibility indexes grid
            // columns directly.
            selectDataGrid();
            SetColumnsVisibility();
        }

		/// <summary>
		/// Only subscribed in journal mode. Once the shell reports its UI is built, the pending
		/// classFiltersToSet are applied and the view is refiltered.
		/// </summary>
		private void ShellService_UIConstructed(object sender, EventArgs e)
		{
            SetClassFilters();
		}

		/// <summary>
		/// Обработка ответов от сервера
		/// </summary>
		private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
		{
			// Only three query names are handled. Any other response is ignored here.
			switch (response.Query)
			{
				case "EVENTS_DEVICE":
					{
						// The work is handed to App.ShellService.AddAction, which recomputes the
						// window at the saved scroll position and refreshes the shown and total
						// counts.
						App.ShellService.AddAction(() =>
						{
							CalculateFilterEvents();
							EventsCount = string.Format(App.StringResourcesService["shownX"], FilteredEvents.Count) + ", " + string.Format(App.StringResourcesService["totalX"], AllEvents.Count);
						});


					}
					break;
                    
				case "DEVICE_SITE_RMV":
					{
                        // Runs a full rebuild of FilteredEvents from AllEvents, then recomputes
                        // the shown window.
                        App.ShellService.AddAction(() =>{

						    FilterItems();
						    CalculateFilterEvents();
                            
                        });

					}
					break;
				case "EVENT":
					{
						// When App_TakeEvents is off, the count text is not refreshed. New events
						// still reach FilteredEvents through the AllEvents CollectionChanged
						// handler.
						if(!App.ConfigurationService.App_TakeEvents) return;
						App.ShellService.AddAction(() => EventsCount = string.Format(App.StringResourcesService["shownX"], FilteredEvents.Count) + ", " + string.Format(App.StringResourcesService["totalX"], AllEvents.Count));

					}
					break;
			}
		}

	

		private void InitializeComponent() => AvaloniaXamlLoader.Load(this);


        ~EventsViewer ()
        {
			// Mirrors the subscriptions made in the constructor and InitEvents. The AllEvents
			// handler is only removed once EventsInited shows it was attached.
			if (EventsInited) AllEvents.CollectionChanged -= OnApplicationEventsChanged;			
			FilteredEvents.CollectionChanged -= OnFilteredEventsChanged;			
			if (VerticalTrackBar != null) VerticalTrackBar.TrackChanged -= OnScrollChanged;			
			
			App.NetService.ChangeNetStatus -= NetService_ChangeNetStatus;			
			App.ConfigurationService.SavedConfiguration -= ConfigurationService_SavedConfiguration;			
        }

		/// <summary>
		/// Each handler is removed and then added, so repeated attach and detach cycles never stack
		/// duplicate subscriptions. UIConstructed is only needed in journal mode, because card mode
		/// applies class filters immediately.
		/// </summary>
		protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
		{
			base.OnAttachedToVisualTree(e);
			App.NetService.ChangeNetStatus -= NetService_ChangeNetStatus;
			App.NetService.ChangeNetStatus += NetService_ChangeNetStatus;
			App.ConfigurationService.SavedConfiguration -= ConfigurationService_SavedConfiguration;
			App.ConfigurationService.SavedConfiguration += ConfigurationService_SavedConfiguration;
			App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
			App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
			if (!SiteCardMode)
			{
				App.ShellService.UIConstructed -= ShellService_UIConstructed;
				App.ShellService.UIConstructed += ShellService_UIConstructed;
			}
		}

		/// <summary>
		/// Drops only the App service subscriptions. The collection and track bar handlers stay
		/// attached while the control is out of the visual tree.
		/// </summary>
		protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
		{
			base.OnDetachedFromVisualTree(e);
			App.NetService.ChangeNetStatus -= NetService_ChangeNetStatus;
			App.ConfigurationService.SavedConfiguration -= ConfigurationService_SavedConfiguration;
			App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
			App.ShellService.UIConstructed -= ShellService_UIConstructed;
		}

		/// <summary>
		/// Moves the CollectionChanged hook from the previous AllEvents to the new collection,
		/// builds the filter UI on the first call, and filters and shows the events already
		/// present.
		/// </summary>
		private void InitEvents()
		{
			if (EventsInited)
			{
                AllEvents.CollectionChanged -= OnApplicationEventsChanged;	
			}

            // AllEvents is the same instance as Events, so later additions to the bound collection
            // arrive through OnApplicationEventsChanged.
            AllEvents = Events;
			
			if (AllEvents != null) AllEvents.CollectionChanged += OnApplicationEventsChanged;
			
			FilteredEvents.CollectionChanged += OnFilteredEventsChanged;						
			
			// InitFilters is only reached from here after AllEvents has been set to a non-null
			// collection. initSourceFilterItems and initDeviceTypeFilterItems need that, because
			// they call GroupBy on AllEvents.
			if (!filtersInited) InitFilters();

			// For an empty collection nothing is filtered yet. FilteredEvents then fills one event
			// at a time as events are added.
			if (AllEvents != null && AllEvents.Count > 0)
			{
				FilterItems();
				CalculateScrollShowEvents(scrollValue);
				initDeviceTypeFilterItems();

                if (eventsTable != null) eventsTable.ItemsSource = FeaturedEvents;
			}


            EventsInited = true;            
		}

		private void Grid_Initialized(object sender, EventArgs e)
		{
			if (!hasGridInitialized)
			{
				hasGridInitialized = true;
			}
		}

        /// <summary>
        /// After settings are saved, column visibility and the filter mode are reapplied. A change
        /// to Global or Separated also clears the filters that mode hides.
        /// </summary>
        private void ConfigurationService_SavedConfiguration(object sender, string e)
        {
            SetColumnsVisibility();
            FiltersVisibilityAdapting();
        }

        /// <summary>
        /// Коллекция всех событий, подгружается из App
        /// </summary>
        public ObservableCollection<EventModel> AllEvents { get; set; }
        public ObservableCollection<EventModel> FilteredEvents { get => filteredEvents; set => filteredEvents = value; }
        public ObservableCollection<EventModel> FeaturedEvents { get => featuredEvents; 
            set { 
                featuredEvents = value; 
            } }

        public bool IsEventDateVisible { get => isEventDateVisible; set => isEventDateVisible = value; }
        public bool IsEventSourceVisible { get => isEventSourceVisible; set => isEventSourceVisible = value; }
        public bool IsEventKeyVisible { get => isEventKeyVisible; set => isEventKeyVisible = value; }
        

		#region Filters
		/// <summary>
		/// Инициализация фильтров
		/// </summary>
		private void InitFilters()
        {
            // Order matters here. InitFilterMainButtons must fill checkboxes before
            // FiltersVisibilityAdapting looks up keys in it, and each Init*Filter wires its own
            // panel's controls by name.
            filters = new List<FilterElement>();

            SetVisibleFilters();
            InitFilterMainButtons();
            // In card mode only the card class filter toggle exists in checkboxes. The other
            // Init*Filter calls still look up their named controls with Get, which throws on a
            // missing name, so those controls must exist in the XAML in both modes.
            if (!SiteCardMode) InitClassFilter(); 
            else InitCardClassFilter();
            InitControlNumberFilter();
            InitDomainFilter();
            InitSiteFilter();
            InitDeviceFilter();
            InitSourceFilter();
            InitDeviceTypeFilter();
            InitOverallFilter();

            FiltersVisibilityAdapting();

            filtersInited = true;
            hasInit = true;
        }

        /// <summary>
        /// Unchecks every registered panel toggle except the one named, which closes all other
        /// dropdown panels. With the default empty name, every panel closes.
        /// </summary>
        public void HideFilterPanels(string skipFilterName = "")
        {
            foreach (var checkbox in checkboxes)
            {
                if (checkbox.Key != skipFilterName) checkbox.Value.IsChecked = false;
            }
        }

        /// <summary>
        /// An unknown or empty name is ignored because of the ContainsKey check.
        /// </summary>
        public void HideFilterPanel(string filterName = "")
        {
            if (checkboxes.ContainsKey(filterName)) checkboxes[filterName].IsChecked = false;
        }

        /// <summary>
        /// Инициализация кнопок открытия отдельных фильтров
        /// </summary>
        private void InitFilterMainButtons()
        {
            if (!SiteCardMode)
            {
                // Each toggle is a CheckBox, which Avalonia derives from Button, so the casts
                // below can attach a Command. Clicking a toggle both flips it and runs its
                // command, and the command closes every other panel.
                checkboxes.Add("classFilterCheckBox", this.Get<CheckBox>("classFilterCheckBox"));
                checkboxes.Add("controlnumberCheckBox", this.Get<CheckBox>("controlnumberCheckBox"));
                checkboxes.Add("datetimeCheckBox", this.Get<CheckBox>("datetimeCheckBox"));
                checkboxes.Add("domainCheckBox", this.Get<CheckBox>("domainCheckBox"));
                checkboxes.Add("objectCheckbox", this.Get<CheckBox>("objectCheckbox"));
                checkboxes.Add("deviceCheckbox", this.Get<CheckBox>("deviceCheckbox"));
                checkboxes.Add("sourceCheckbox", this.Get<CheckBox>("sourceCheckbox"));
                checkboxes.Add("devicetypeCheckbox", this.Get<CheckBox>("devicetypeCheckbox"));
                
                ((Button)checkboxes["classFilterCheckBox"]).Command = ReactiveCommand.Create(ClassFilterCommand);
                ((Button)checkboxes["controlnumberCheckBox"]).Command = ReactiveCommand.Create(ControlnumberFilterCommand);
                ((Button)checkboxes["datetimeCheckBox"]).Command = ReactiveCommand.Create(DatetimeFilterCommand);
                ((Button)checkboxes["domainCheckBox"]).Command = ReactiveCommand.Create(DomainFilterCommand);
                ((Button)checkboxes["objectCheckbox"]).Command = ReactiveCommand.Create(ObjectsFilterCommand);
                ((Button)checkboxes["deviceCheckbox"]).Command = ReactiveCommand.Create(DeviceFilterCommand);
                ((Button)checkboxes["sourceCheckbox"]).Command = ReactiveCommand.Create(SourceFilterCommand);
                ((Button)checkboxes["devicetypeCheckbox"]).Command = ReactiveCommand.Create(DevicetypeFilterCommand);
            }
            else
            {
                // Card mode registers a single toggle, so all later lookups by journal keys are
                // guarded by !SiteCardMode.
                checkboxes.Add("classFilterCardCheckBox", this.Get<CheckBox>("classFilterCardCheckBox"));
                ((Button)checkboxes["classFilterCardCheckBox"]).Command = ReactiveCommand.Create(ClassFilterCommand);
            }
        }

        /// <summary>
        /// Applies App.ConfigurationService.EventJournal_FilteringMethod. Global clears the
        /// separate filters and shows only the overall text box, Separated clears the overall text
        /// and shows only the separate toggles, and Combined shows both sets without clearing any
        /// filter.
        /// </summary>
        private void FiltersVisibilityAdapting()
        {
            var OverallFilterTextBox = this.Get<TextBox>("OverallFilterTextBox");
            var OverallFilterClearButton = this.Get<Button>("OverallFilterClearButton");
            var OverallFilterButton = this.Get<Button>("OverallFilterButton");


            switch (App.ConfigurationService.EventJournal_FilteringMethod)
            {
                case EventsViewerFilteringMethod.Global:
                    // Each clear command runs its own FilterItems and window recomputation, so
                    // switching to Global refilters six times in a row.
                    ControlnumberCleanCommand();
                    DomainFilterCleanCommand();
                    SiteFilterCleanCommand();
                    FilterDeviceClearCommand();
                    FilterSourceClearCommand();
                    FilterDeviceTypeClearCommand();
                    if (!SiteCardMode)
                    {
                        checkboxes["controlnumberCheckBox"].IsVisible = false;
                        checkboxes["domainCheckBox"].IsVisible = false;
                        checkboxes["objectCheckbox"].IsVisible = false;
                        checkboxes["deviceCheckbox"].IsVisible = false;
                        checkboxes["sourceCheckbox"].IsVisible = false;
                        checkboxes["devicetypeCheckbox"].IsVisible = false;
                        OverallFilterTextBox.IsVisible = true;
                        OverallFilterClearButton.IsVisible = true;
                        OverallFilterButton.IsVisible = true;
                    }
                    break;
                case EventsViewerFilteringMethod.Separated:
                    OverallFilterClearCommand();
                    if (!SiteCardMode)
                    {
                        checkboxes["controlnumberCheckBox"].IsVisible = true;
                        checkboxes["domainCheckBox"].IsVisible = true;
                        checkboxes["objectCheckbox"].IsVisible = true;
                        checkboxes["deviceCheckbox"].IsVisible = true;
                        checkboxes["sourceCheckbox"].IsVisible = true;
                        checkboxes["devicetypeCheckbox"].IsVisible = true;
                        OverallFilterTextBox.IsVisible = false;
                        OverallFilterClearButton.IsVisible = false;
                        OverallFilterButton.IsVisible = false;
                    }
                    break;
                case EventsViewerFilteringMethod.Combined:
                    if (!SiteCardMode)
                    {
                        checkboxes["controlnumberCheckBox"].IsVisible = true;
                        checkboxes["domainCheckBox"].IsVisible = true;
                        checkboxes["objectCheckbox"].IsVisible = true;
                        checkboxes["deviceCheckbox"].IsVisible = true;
                        checkboxes["sourceCheckbox"].IsVisible = true;
                        checkboxes["devicetypeCheckbox"].IsVisible = true;
                        OverallFilterTextBox.IsVisible = true;
                        OverallFilterClearButton.IsVisible = true;
                        OverallFilterButton.IsVisible = true;
                    }
                    break;
            }
        }

        private void OnSiteCardModePropertyChanged(AvaloniaPropertyChangedEventArgs e)
        {
            // Swaps the visible filter panel and the visible grid. The filter wiring done by
            // InitFilters is not redone for the new mode.
            SetVisibleFilters();
            selectDataGrid();
        }


        private void SetVisibleFilters()
        {
            // FindControl can return null here, for example before the XAML is loaded, so both
            // panels are looked up lazily and only toggled once found.
            if (filtersStackPanel == null)
                filtersStackPanel = this.FindControl<StackPanel>("filtersStackPanel");
            if (filtersStackPanel != null)
                filtersStackPanel.IsVisible = !SiteCardMode;

            if (filtersCardStackPanel == null)
                filtersCardStackPanel = this.FindControl<StackPanel>("filtersCardStackPanel");
            if (filtersCardStackPanel != null)
                filtersCardStackPanel.IsVisible = SiteCardMode;
        }

        public bool SiteCardMode
        {
            get { return GetValue(SiteCardModeProperty); }
            set 
            { 
                // The side effects below only run through this CLR setter. In journal mode it
                // waits for UIConstructed before applying class filters; in card mode it applies
                // them at once.
                SetValue(SiteCardModeProperty, value);
                if (!value)
                {
                    App.ShellService.UIConstructed -= ShellService_UIConstructed;
                    App.ShellService.UIConstructed += ShellService_UIConstructed;
                }
                else SetClassFilters();
            }
        }
        #endregion

        /// <summary>
        /// Columns are addressed by fixed positions, so eventsGrid needs at least 14 columns and
        /// eventsGridSiteCard at least 11. Reordering columns in the XAML means updating these
        /// indexes.
        /// </summary>
        private void SetColumnsVisibility()
        {
            if (eventsTableSiteCard == null)
                eventsTableSiteCard = this.FindControl<DataGrid>("eventsGridSiteCard");

            if (eventsTableEvents == null)
                eventsTableEvents = this.FindControl<DataGrid>("eventsGrid");
            
            // Index 13 follows EventJournal_ShowEventKey while index 12 follows
            // EventJournal_ShowEventId. These setting names and column positions must stay paired
            // this way.
            var ColumnEventId = eventsTableEvents.Columns[13];
            if (ColumnEventId != null) ColumnEventId.IsVisible = App.ConfigurationService.EventJournal_ShowEventKey;

            var ColumnObjectAddress = eventsTableEvents.Columns[5];
            if (ColumnObjectAddress != null) ColumnObjectAddress.IsVisible = App.ConfigurationService.EventJournal_ShowAddress;

            var ColumnDeviceName = eventsTableEvents.Columns[6];
            if (ColumnDeviceName != null) ColumnDeviceName.IsVisible = App.ConfigurationService.EventJournal_ShowEventDeviceName;

            var ColumnEventDate = eventsTableEvents.Columns[1];
            if (ColumnEventDate != null) ColumnEventDate.IsVisible = App.ConfigurationService.EventJournal_ShowEventDate;

            // The card grid has its own layout. For example, the source column is 10 in the
            // journal grid but 8 in the card grid.
            var ColumnEventDateSiteCard = eventsTableSiteCard.Columns[1];
            if (ColumnEventDateSiteCard != null) ColumnEventDateSiteCard.IsVisible = App.ConfigurationService.EventJournal_ShowEventDate;

            var ColumnEventSource = eventsTableEvents.Columns[10];
            if (ColumnEventSource != null) ColumnEventSource.IsVisible = App.ConfigurationService.EventJournal_ShowEventSource;

            var ColumnEventSourceSiteCard = eventsTableSiteCard.Columns[8];
            if (ColumnEventSourceSiteCard != null) ColumnEventSourceSiteCard.IsVisible = App.ConfigurationService.EventJournal_ShowEventSource;

            var ColumnObjectDomain = eventsTableEvents.Columns[3];
            if (ColumnObjectDomain != null) ColumnObjectDomain.IsVisible = App.ConfigurationService.EventJournal_ShowEventDomain;

            var ColumnObjectDomainSiteCard = eventsTableSiteCard.Columns[3];
            if (ColumnObjectDomainSiteCard != null) ColumnObjectDomainSiteCard.IsVisible = App.ConfigurationService.EventJournal_ShowEventDomain;

            var ColumnEventDevice = eventsTableEvents.Columns[11];
            if (ColumnEventDevice != null) ColumnEventDevice.IsVisible = App.ConfigurationService.EventJournal_ShowEventDevice;

            var ColumnEventDeviceSiteCard = eventsTableSiteCard.Columns[9];
            if (ColumnEventDeviceSiteCard != null) ColumnEventDeviceSiteCard.IsVisible = App.ConfigurationService.EventJournal_ShowEventDevice;

            var ColumnEventKey = eventsTableEvents.Columns[12];
            if (ColumnEventKey != null) ColumnEventKey.IsVisible = App.ConfigurationService.EventJournal_ShowEventId;

            var ColumnEventKeySiteCard = eventsTableSiteCard.Columns[10];
            if (ColumnEventKeySiteCard != null) ColumnEventKeySiteCard.IsVisible = App.ConfigurationService.EventJournal_ShowEventId;
        }

        #region Overall Filter

        private void OverallFilterTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the overall text box applies the filter even when App_GlobalSerchChar is
            // off and live filtering is disabled.
            if (e.Key == Key.Enter)
            {
                OverallFilterCommand();
            }
        }

        /// <summary>
        /// Setting this writes the value into the text box, whose observable calls this setter
        /// again through SetOverallFilterString.
        /// </summary>
        public string OverallFilterString
        {
            get { return overallFilterString; }
            set
            {
                overallFilterString = value;
                this.Get<TextBox>("OverallFilterTextBox").Text = value;
                // With App_GlobalSerchChar on, every change, including each typed character,
                // refilters and recomputes the window.
                if (App.ConfigurationService.App_GlobalSerchChar) OverallFilterCommand();
            }
        }

        private void SetOverallFilterString(string value) => OverallFilterString = value;

        public void OverallFilterCommand()
        {
            FilterItems();
            CalculateFilterEvents();
        }
        public void OverallFilterClearCommand()
        {
            // With live filtering on, clearing the string already refilters inside the setter, and
            // the lines below then refilter once more.
            OverallFilterString = null;
            FilterItems();
            CalculateFilterEvents();
        }

        /// <summary>
        /// Keeps events in which any of six fields contains the trimmed term. ControlNumber is
        /// matched case-sensitively and the other fields in lower case. For example, a term of
        /// "Main " becomes "main" and keeps an event whose SiteName is "Main Street".
        /// </summary>
        private bool OverallFilter(ref ObservableCollection<EventModel> source)
        {
            if (!string.IsNullOrWhiteSpace(OverallFilterString)) source.RemoveAll(ev =>
                 !ev.ControlNumber.Contains(overallFilterString.Trim()) &&
                 !ev.SiteName.ToLower().Contains(overallFilterString.ToLower().Trim()) &&
                 !ev.SectionName.ToLower().Contains(overallFilterString.ToLower().Trim()) &&
                 !ev.ZoneName.ToLower().Contains(overallFilterString.ToLower().Trim()) &&
                 !ev.SiteAddress.ToLower().Contains(overallFilterString.ToLower().Trim()) &&
                 !ev.DomainName.ToLower().Contains(overallFilterString.ToLower().Trim()));
            // Always true, like every other filter overload in the chain.
            return true;
        }

        /// <summary>
        /// Single-event form of the same test, used for newly arrived events. A null or whitespace
        /// term lets every event pass.
        /// </summary>
        private bool OverallFilter(EventModel ev)
        {
            if ((string.IsNullOrWhiteSpace(OverallFilterString) ||
                 ev.ControlNumber.Contains(overallFilterString.Trim()) ||
                 ev.SiteName.ToLower().Contains(overallFilterString.ToLower().Trim()) ||
                 ev.SectionName.ToLower().Contains(overallFilterString.ToLower().Trim()) ||
                 ev.ZoneName.ToLower().Contains(overallFilterString.ToLower().Trim()) ||
                 ev.SiteAddress.ToLower().Contains(overallFilterString.ToLower().Trim()) ||
                 ev.DomainName.ToLower().Contains(overallFilterString.ToLower().Trim()))) return true;
                return false;
        }

        #endregion

        private void OnMouseWhellScrolling(object sender, PointerWheelEventArgs e)
        {
            // A positive wheel delta steps the track bar toward the top. A zero or negative delta
            // steps it toward the bottom.
            if (e.Delta.Y > 0)
            {
                VerticalTrackBar.TopStep();
            }
            else
            {
                VerticalTrackBar.BottomStep();
            }
        }

        /// <summary>
        /// Вотчер для отображения выделенных контролов
        /// </summary>
        /// <param name="name">Имя контрола (в checkboxes)</param>
        /// <param name="value">Состояние</param>
        public void CheckFilter(string name, bool value)
        {
            // Unknown names are ignored. True gives the toggle a 2-wide Azure border, and false
            // hides it with a Transparent brush and zero thickness. Through the border observables
            // these values also land in the matching ...ButtonBorderBrush property, and the
            // check...ButtonBorder methods only switch between gray and green, so they leave an
            // Azure or Transparent border as it is.
            if (checkboxes.ContainsKey(name))
            {
                var checkbox = checkboxes[name];

                if (value)
                {
                    checkbox.BorderBrush = Brushes.Azure;
                    checkbox.BorderThickness = new Thickness(2);
                }
                else
                {
                    checkbox.BorderBrush = Brushes.Transparent;
                    checkbox.BorderThickness = new Thickness(0);
                }
            }
        }

		
		/// <summary>
		/// Derives the row capacity from the grid height by subtracting 21 and dividing by 23. For
		/// example, a height of 481 gives (481 − 21) / 23 = 20.
		/// </summary>
		private void OnGridLayoutUpdated (object sender, EventArgs e)
		{		
			double t = eventsTable.Bounds.Height - 21.0;		
			double v = 23;							
				
			double x = t / v;
			
			// The window is only rebuilt when capacity grows by more than one row. For example,
			// going from 20 to 29.5 rebuilds it, while a shrink or a small change just stores the
			// new value.
			if (x - VisibleItems > 1)
			{
				VisibleItems = x;
				UpdateUIHandler();
			} else VisibleItems = x;			
		}


		/// <summary>
		/// Always uses the journal grid eventsGrid, even in card mode. If the grid has at least one
		/// item and nothing is selected, it selects the first item and then takes keyboard focus.
		/// </summary>
		void ICustomFocus.CustomFocus()
		{
			App.ShellService.AddAction(() =>
			{
				var grid = this.FindControl<DataGrid>("eventsGrid");

				var items = grid.ItemsSource;
				if (items == null) return;
				
				var en = items.GetEnumerator();
				if (en.MoveNext())
				{
					var item = en.Current;
					if(item != null && grid.SelectedItem == null) grid.SelectedItem = item;
					
					grid.Focus();
				}
			});			
		}
		
		/// <summary>
		/// Swaps the hooked source collection without running FilterItems. FilteredEvents keeps its
		/// current contents until the next refilter or added event, and UpdateUIHandler only
		/// redraws the window.
		/// </summary>
		public void SetEvents(ref ObservableCollection<EventModel> events)
		{
			if (events == null) return; 
			if (Events != null) Events.CollectionChanged -= OnApplicationEventsChanged;						

			if (AllEvents != null) AllEvents.CollectionChanged -= OnApplicationEventsChanged;
			AllEvents = events;
			AllEvents.CollectionChanged += OnApplicationEventsChanged;

			UpdateUIHandler();
		}
		
		/// <summary>
		/// The first call (hasInit false) only seeds the default class ids. Later calls rebuild the
		/// shown window at the saved scroll position.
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
			SelectStartClassFilters();
		}
		
		public EventModel SelectedEvent
		{
			get
			{
				return _selectedEvent;
			}
			set
			{
				_selectedEvent = value;
			}
		}


		/// <summary>
		/// Перерасчет отображаемых данных при событии скрола
		/// </summary>
		private void OnScrollChanged(object sender, double value)
		{
			// The new value drives the recomputation directly, then is stored so later refilters
			// reuse it.
			CalculateScrollShowEvents(value);
			scrollValue = value;
		}

		private void NetService_ChangeNetStatus(Services.NetService.NetStatus status, string message = null)
		{
			// On a status at or below Disconnected, or on Reconnected, the control stops listening
			// to AllEvents, FilteredEvents and the track bar. InitEvents later hooks AllEvents and
			// FilteredEvents again.
			if (status <= Services.NetService.NetStatus.Disconnected || status == Services.NetService.NetStatus.Reconnected)
			{
				if (AllEvents != null) AllEvents.CollectionChanged -= OnApplicationEventsChanged;
				FilteredEvents.CollectionChanged -= OnFilteredEventsChanged;
				if (VerticalTrackBar != null) VerticalTrackBar.TrackChanged -= OnScrollChanged;				
			}
		}

		/// <summary>
		/// Обработка события изменения коллекции тревог
		/// </summary>
		private void OnApplicationEventsChanged(object sender, NotifyCollectionChangedEventArgs e)
		{			
			// Only additions are handled. Each new event is tested and routed into FilteredEvents;
			// removals, replacements and resets of AllEvents are not reflected here.
			if (e.Action == NotifyCollectionChangedAction.Add)
			{				
				FilterLastItem(e.NewStartingIndex);
			}
		}

		/// <summary>
		/// Обработка события изменения отображаемой коллекции тревог, тригерит отображниие тревог
		/// </summary>
		private void OnFilteredEventsChanged(object sender, NotifyCollectionChangedEventArgs e)
		{			
			// When mode_update is true, each event that reaches FilteredEvents outside a bulk
			// rebuild updates the shown window.
			if (e.Action == NotifyCollectionChangedAction.Add && mode_update)
			{
				CalculateAddShowEvent(e.NewStartingIndex);
			}
		}

		/// <summary>
		/// Метод применяющий фильтры к событиям
		/// </summary>
		private bool FilterItems(bool hasAddFilter = false)
		{
			// mode_update stays false for the whole rebuild so the many Clear and Add
			// notifications do not move the window. It is set back to true on both return paths.
			mode_update = false;
			if (AllEvents == null || AllEvents.Count == 0)
			{
				// With no events the result is simply emptied, and false tells the caller nothing
				// was filtered.
				if (FilteredEvents == null) FilteredEvents = new ObservableCollection<EventModel>();
				FilteredEvents.Clear();

				mode_update = true;
				return false;
			}
			else
			{
				var collection = FilteredEvents;
				// With hasAddFilter true, the filters narrow the current FilteredEvents instead of
				// starting again from all events.
				if (!hasAddFilter)
				{
					FilteredEvents.Clear();
					
					foreach (var ev in AllEvents) FilteredEvents.Add(ev);
				}

				bool hasChanged = false;

				// Each filter removes non-matching events in place from the backing field behind
				// FilteredEvents. Every filter overload shown returns true, so the method returns
				// true whenever AllEvents is non-empty.
				hasChanged = filterByClasses(ref filteredEvents);
				hasChanged |= filterByControlNumber(ref filteredEvents);
				hasChanged |= filterByDomain(ref filteredEvents);
				hasChanged |= filterBySite(ref filteredEvents);
				hasChanged |= filterByDevice(ref filteredEvents);
				hasChanged |= filterBySource(ref filteredEvents);
				hasChanged |= filterByDeviceType(ref filteredEvents);
				hasChanged |= OverallFilter(ref filteredEvents);

				mode_update = true;
				EventsCount = string.Format(App.StringResourcesService["shownX"], FilteredEvents.Count) + ", " + string.Format(App.StringResourcesService["totalX"], AllEvents.Count);

				return hasChanged;
			}
		}

		/// <summary>
		/// Runs the single-event filters on the event just added at position ind of AllEvents. All
		/// of them must pass for the event to enter FilteredEvents.
		/// </summary>
		private bool FilterLastItem(int ind = 0)
		{
			var ev = AllEvents[ind];
			if (ev == null) return false;
			
			var filtered = filterByClasses(ev);
			filtered &= filterByControlNumber(ev);
			filtered &= filterByDomain(ev);
			filtered &= filterBySite(ev);
			filtered &= filterByDevice(ev);
			filtered &= filterBySource(ev);
			filtered &= filterByDeviceType(ev);
			filtered &= OverallFilter(ev);

			if (filtered)
			{
				// An event added at the front of AllEvents also goes to the front of
				// FilteredEvents. Otherwise it is appended, which also covers an empty
				// FilteredEvents.
				if (ind == 0 && FilteredEvents.Count > 0) FilteredEvents.Insert(ind, ev);                
				else FilteredEvents.Add(ev);
			}			

			// Alert sounds depend only on Class, Active and Reason plus the configuration
			// switches. They play whether or not the event passed the filters.
			if (ev.Class == 3 && ev.Active == 1 && App.ConfigurationService.Alarm_UseWarningSound) App.SoundService.PlaySound(Services.SoundService.SoundType.WarningSound, Services.SoundService.PlayingType.Once);
			if (ev.Class == 4)
			{
				if (ev.Active == 0 && App.ConfigurationService.Alarm_UseDisarmSound) App.SoundService.PlaySound(Services.SoundService.SoundType.DisarmSound, Services.SoundService.PlayingType.Once);
				if (ev.Active == 1 && App.ConfigurationService.Alarm_UseArmSound) App.SoundService.PlaySound(Services.SoundService.SoundType.ArmSound, Services.SoundService.PlayingType.Once);
			}

			// The NotReady sound is stopped before it is played again, so a new matching event
			// restarts it instead of overlapping it.
			if (App.ConfigurationService.Alarm_UseNotReadySound && ev.Class == 5 && ev.Reason == 26 &&
				ev.Active == 2)
			{
				App.SoundService.StopSound(Services.SoundService.SoundType.NotReady);
				App.SoundService.PlaySound(Services.SoundService.SoundType.NotReady, Services.SoundService.PlayingType.Once);
			}

			// Returns true even when the event was filtered out or no sound was played.
			return true;
		}

		/// <summary>
		/// Скрытие закрытия всех фильтров кроме одного (если название не проставлено - закрыются все)
		/// </summary>
		private void hideAllFilterPanels(string filterName = "")
        {
			HideFilterPanels(filterName);
        }

        /// <summary>
        /// Команда закрытия всех панелей фильтров
        /// </summary>
        public void ClassFilterCommand()
        {
			// Keeps only the toggle that belongs to the current mode's class panel, since each
			// mode registers a different key.
			if (!SiteCardMode) hideAllFilterPanels("classFilterCheckBox");
			else hideAllFilterPanels("classFilterCardCheckBox");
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
        /// Команда на закрытие всех выпадающих панелей фильтров
        /// </summary>
        public void CloseAllFilterPanesCommand()
        {
			// An empty name matches no key, so every panel toggle is unchecked.
			HideFilterPanels("");
		}
                
		/// <summary>
		/// Инициализация фильтра классов
		/// </summary>
		private void InitClassFilter()
        {
            // Wires the journal class panel: thirteen class toggles, a clean button, a close
            // button and the panel toggle's border mirror. At the end the default class ids are
            // seeded.
            var cleanButton = this.Get<Button>("classFilter_cleanButton");
            var closeButton = this.Get<Button>("classFilter_closeButton");

            classFilter_checkBox = this.Get<CheckBox>("classFilterCheckBox");

            // Ids run from 0 to 12 without gaps. UncheckClassButtonFilters relies on that when it
            // indexes by loop counter.
            classButtons.Add(0, this.Get<Button>("classFilter_alarmButton"));
            classButtons.Add(1, this.Get<Button>("classFilter_sabotageButton"));
            classButtons.Add(2, this.Get<Button>("classFilter_malfunctionButton"));
            classButtons.Add(3, this.Get<Button>("classFilter_attentionButton"));
            classButtons.Add(4, this.Get<Button>("classFilter_armButton"));
            classButtons.Add(5, this.Get<Button>("classFilter_controlButton"));
            classButtons.Add(6, this.Get<Button>("classFilter_powerButton"));
            classButtons.Add(7, this.Get<Button>("classFilter_linkButton"));
            classButtons.Add(8, this.Get<Button>("classFilter_infoButton"));
            classButtons.Add(9, this.Get<Button>("classFilter_debugButton"));
            classButtons.Add(10, this.Get<Button>("classFilter_telemetryButton"));
            classButtons.Add(11, this.Get<Button>("classFilter_geoButton"));
			classButtons.Add(12, this.Get<Button>("classFilter_innerButton"));


			// Each lambda passes its own constant id, so every button toggles exactly one class.
			classButtons[0].Command = ReactiveCommand.Create(() => ClassClickCommand(0));
            classButtons[1].Command = ReactiveCommand.Create(() => ClassClickCommand(1));
            classButtons[2].Command = ReactiveCommand.Create(() => ClassClickCommand(2));
            classButtons[3].Command = ReactiveCommand.Create(() => ClassClickCommand(3));
            classButtons[4].Command = ReactiveCommand.Create(() => ClassClickCommand(4));
            classButtons[5].Command = ReactiveCommand.Create(() => ClassClickCommand(5));
            classButtons[6].Command = ReactiveCommand.Create(() => ClassClickCommand(6));
            classButtons[7].Command = ReactiveCommand.Create(() => ClassClickCommand(7));
            classButtons[8].Command = ReactiveCommand.Create(() => ClassClickCommand(8));
            classButtons[9].Command = ReactiveCommand.Create(() => ClassClickCommand(9));
            classButtons[10].Command = ReactiveCommand.Create(() => ClassClickCommand(10));
            classButtons[11].Command = ReactiveCommand.Create(() => ClassClickCommand(11));
            classButtons[12].Command = ReactiveCommand.Create(() => ClassClickCommand(12));

            if (classFilter_checkBox != null)
            {
                // Links the toggle's border to ClassButtonBorderBrush and
                // ClassButtonBorderThickness in both directions. The gray 2.5 set next flows back
                // into the properties, which gives checkClassButtonBorder its starting gray state.
                classFilter_checkBox.GetObservable(CheckBox.BorderBrushProperty).Subscribe(v => ClassButtonBorderBrush = (ISolidColorBrush)v);
                classFilter_checkBox.GetObservable(CheckBox.BorderThicknessProperty).Subscribe(v => ClassButtonBorderThickness = v);                
                classFilter_checkBox.BorderBrush = Brushes.Gray;
                classFilter_checkBox.BorderThickness = new Thickness(2.5);
            }

            cleanButton.Command = ReactiveCommand.Create(ClassCleanCommand);
            closeButton.Command = ReactiveCommand.Create(CloseAllFilterPanesCommand);

            // This only fills classFiltersToSet. The filters are applied later by SetClassFilters
            // once the shell raises UIConstructed.
            SelectStartClassFilters();
        }
		
		/// <summary>
		/// Инициализация фильтра классов
		/// </summary>
		private void InitCardClassFilter()
		{
			// Card mode version of InitClassFilter, using the controls with the Card suffix.
			var cleanButton = this.Get<Button>("classFilter_cleanCardButton");
			var closeButton = this.Get<Button>("classFilter_closeCardButton");

			classFilter_checkBox = this.Get<CheckBox>("classFilterCardCheckBox");

			classButtons.Add(0, this.Get<Button>("classFilter_alarmCardButton"));
			classButtons.Add(1, this.Get<Button>("classFilter_sabotageCardButton"));
			classButtons.Add(2, this.Get<Button>("classFilter_malfunctionCardButton"));
			classButtons.Add(3, this.Get<Button>("classFilter_attentionCardButton"));
			classButtons.Add(4, this.Get<Button>("classFilter_armCardButton"));
			classButtons.Add(5, this.Get<Button>("classFilter_controlCardButton"));
			classButtons.Add(6, this.Get<Button>("classFilter_powerCardButton"));
			classButtons.Add(7, this.Get<Button>("classFilter_linkCardButton"));
			classButtons.Add(8, this.Get<Button>("classFilter_infoCardButton"));
			classButtons.Add(9, this.Get<Button>("classFilter_debugCardButton"));
			classButtons.Add(10, this.Get<Button>("classFilter_telemetryCardButton"));
			classButtons.Add(11, this.Get<Button>("classFilter_geoCardButton"));
			classButtons.Add(12, this.Get<Button>("classFilter_innerCardButton"));


			classButtons[0].Command = ReactiveCommand.Create(() => ClassClickCommand(0));
			classButtons[1].Command = ReactiveCommand.Create(() => ClassClickCommand(1));
			classButtons[2].Command = ReactiveCommand.Create(() => ClassClickCommand(2));
			classButtons[3].Command = ReactiveCommand.Create(() => ClassClickCommand(3));
			classButtons[4].Command = ReactiveCommand.Create(() => ClassClickCommand(4));
			classButtons[5].Command = ReactiveCommand.Create(() => ClassClickCommand(5));
			classButtons[6].Command = ReactiveCommand.Create(() => ClassClickCommand(6));
			classButtons[7].Command = ReactiveCommand.Create(() => ClassClickCommand(7));
			classButtons[8].Command = ReactiveCommand.Create(() => ClassClickCommand(8));
			classButtons[9].Command = ReactiveCommand.Create(() => ClassClickCommand(9));
			classButtons[10].Command = ReactiveCommand.Create(() => ClassClickCommand(10));
			classButtons[11].Command = ReactiveCommand.Create(() => ClassClickCommand(11));
			classButtons[12].Command = ReactiveCommand.Create(() => ClassClickCommand(12));

			if (classFilter_checkBox != null)
			{
				classFilter_checkBox.GetObservable(CheckBox.BorderBrushProperty).Subscribe(v => ClassButtonBorderBrush = (ISolidColorBrush)v);
				classFilter_checkBox.GetObservable(CheckBox.BorderThicknessProperty).Subscribe(v => ClassButtonBorderThickness = v);
				classFilter_checkBox.BorderBrush = Brushes.Gray;
				classFilter_checkBox.BorderThickness = new Thickness(2.5);
			}

			cleanButton.Command = ReactiveCommand.Create(ClassCleanCommand);
			closeButton.Command = ReactiveCommand.Create(CloseAllFilterPanesCommand);

			SelectStartClassFilters();
			
			// Card mode has no UIConstructed wait, so the seeded ids are applied immediately.
			SetClassFilters();
		}


        /// <summary>
        /// Жизненный цилк фильтра классов
        /// </summary>
        /// <param name="numberButton"></param>
        public void clickClassButton(int numberButton)
        {
			// An unknown id is ignored. Gray marks a selected class.
			var button = classButtons.ContainsKey(numberButton) ? classButtons[numberButton] : null;
			
            if (button != null)
            {
                // The condition reduces to "background is not Gray". Any other background,
                // including null or White, becomes Gray, and Gray becomes White.
                if (button.Background == null || Equals(button.Background, Brushes.White) ||
                    !Equals(button.Background, Brushes.Gray))
                    button.Background = Brushes.Gray;
                else
                    button.Background = Brushes.White;
            }
        }
        /// <summary>
        /// Resets every class button to White, the unselected look, without touching ClassFilters.
        /// </summary>
        public void UncheckClassButtonFilters()
        {
			var gray = new SolidColorBrush((uint)Convert.ToInt32("ffaaaaaa", 16));
			
            for (int i = 0; i < classButtons.Count; i++)
            {
                // Indexes by loop counter, which assumes keys 0 to Count − 1 are all present.
                var button = classButtons[i];
                button.Background = Brushes.White;
            }
        }
        
		/// <summary>
		/// For each pending id, it toggles the matching button and appends a class FilterElement.
		/// It then marks the panel border green if any class filter is active and rebuilds the
		/// filtered view.
		/// </summary>
		public void SetClassFilters()
		{
			foreach (var class_id in classFiltersToSet)
			{
				clickClassButton(class_id);
				var filter = new FilterElement()
				{
					KeyId = class_id,
					Type = typeof(ClassesModel)
				};

				ClassFilters.Add(filter);
			}
			// After six default ids, the count is 6, so the border switches from gray to green.
			if (ClassFilters.Count() > 0) checkClassButtonBorder(true);
			
			FilterItems();
			CalculateFilterEvents();
		}

        /// <summary>
        /// Заполнение фильтра классов
        /// </summary>

        public void SelectStartClassFilters()
        {
			// Replaces any pending ids with 0 through 5 inclusive, six classes in all.
			classFiltersToSet.Clear();
			
            // Тревоги
            for (int i = 0; i <= 5; i++)
            {
				classFiltersToSet.Add(i);
            }
        }

        /// <summary>
        /// Drops events whose Class matches no active class filter. With no class filters, nothing
        /// is removed.
        /// </summary>
        private bool filterByClasses(ref ObservableCollection<EventModel> source)
        {
            if (ClassFilters.Count > 0)
            {
                source.RemoveAll(it => !ClassFilters.Any(filter => filter.KeyId == it.Class));
            }
            return true;
        }

        private bool filterByClasses(EventModel ev)
        {
            if (ClassFilters.Count > 0)
            {
                if (ClassFilters.Any(filter => filter.KeyId == ev.Class)) return true;					
				return false;
            } else return true;
        }

        /// <summary>
        /// Жизненный цикл кнопок фильтра классов
        /// </summary>

        public void ClassClickCommand(int classNumber)
        {
            // Toggles a class: an existing filter for the id is removed, otherwise a new one is
            // added. The button look flips in step through clickClassButton.
            var classId = classNumber;
            FilterElement filterElement = ClassFilters.FirstOrDefault(it => it.Type == typeof(ClassesModel) &&
                                                                            it.KeyId == classId);

            var lastCount = ClassFilters.Count();
            clickClassButton(classId);
            
            if (filterElement != null)
            {
                ClassFilters.Remove(filterElement);
                FilterItems();               
            }
            else
            {                    
                filterElement =  new FilterElement()
                {
                    KeyId = classId,
                    Type = typeof(ClassesModel)
                };
                ClassFilters.Add(filterElement);
                FilterItems();
            }

            // The border only changes on the empty to non-empty transition or back. For example,
            // going from no classes to class 2 gives lastCount 0 and a count of 1, which turns the
            // border green.
            if (lastCount > 0 && ClassFilters.Count() == 0) checkClassButtonBorder(false);
            else if(lastCount == 0 && ClassFilters.Count() > 0) checkClassButtonBorder(true);
			
			CalculateFilterEvents();
        }

        /// <summary>
        /// Clears every class filter, resets the button colors and the border, and rebuilds the
        /// view.
        /// </summary>
        public void ClassCleanCommand()
        {
            ClassFilters.Clear();
            FilterItems();
            checkClassButtonBorder(false);
            UncheckClassButtonFilters();
            CalculateFilterEvents();
        }

        /// <summary>
        /// Compares by reference with the static Brushes.Gray and Brushes.Green instances. It only
        /// switches from gray to green or from green to gray; any other current brush is left
        /// unchanged.
        /// </summary>
        private void checkClassButtonBorder(bool isChecked = false)
        {
            var green = Brushes.Green;
            if (isChecked && ClassButtonBorderBrush == Brushes.Gray)
            {
                ClassButtonBorderBrush = green;
                ClassButtonBorderThickness = new Thickness(2.5);
            }
            else if (ClassButtonBorderBrush == green && !isChecked)
            {
                ClassButtonBorderBrush = Brushes.Gray;
                ClassButtonBorderThickness = new Thickness(2.5);
            }
        }

        private void Controlnumber_filterButton_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                FilterControlNumberCommand();
        }

        /// <summary>
        /// Инициализация фильтра контрольных номеров
        /// </summary>
        private void InitControlNumberFilter()
        {
            // Wires the control number panel buttons and its border mirror. The text box
            // observable keeps ControlNumberField in step with typing.
            var closeButton = this.Get<Button>("controlnumber_closeButton");
            var filterButton = this.Get<Button>("controlnumber_filterButton");
            var cleanButton = this.Get<Button>("controlnumber_cleanButton");
            var ctrlNumberField = this.Get<TextBox>("controlNumberField");

            controlnumber_checkBox = this.Get<CheckBox>("controlnumberCheckBox");

            closeButton.Command = ReactiveCommand.Create(CloseAllFilterPanesCommand);
            filterButton.Command = ReactiveCommand.Create(FilterControlNumberCommand);
            cleanButton.Command = ReactiveCommand.Create(ControlnumberCleanCommand);

            if (controlnumber_checkBox != null)
            {
                controlnumber_checkBox.GetObservable(CheckBox.BorderBrushProperty).Subscribe(v => ControlnumberButtonBorderBrush = (ISolidColorBrush)v);
                controlnumber_checkBox.GetObservable(CheckBox.BorderThicknessProperty).Subscribe(v => ControlnumberButtonBorderThickness = v);
                controlnumber_checkBox.BorderBrush = Brushes.Gray;
                controlnumber_checkBox.BorderThickness = new Thickness(2.5);
            }
            ctrlNumberField.GetObservable(TextBox.TextProperty).Subscribe(v => ControlNumberField = v);
        }

        public void FilterControlNumberCommand()
        {
            // An empty field turns the filter off rather than matching every number.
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
                checkControlnumberButtonBorder(false);
            }
            CalculateFilterEvents();
        }

        /// <summary>
        /// Refilters first and clears the text field afterwards. The field change itself does not
        /// refilter, because the filter is already null.
        /// </summary>
        public void ControlnumberCleanCommand()
        {
            ControlNumberFilter = null;
            FilterItems();
            CalculateFilterEvents();
            ControlNumberField = "";
            checkControlnumberButtonBorder(false);
        }

        private void checkControlnumberButtonBorder(bool isChecked = false)
        {
            var green = Brushes.Green;
            if (isChecked && ControlnumberButtonBorderBrush == Brushes.Gray)
            {
                ControlnumberButtonBorderBrush = green;
                ControlnumberButtonBorderThickness = new Thickness(2.5);
            }
            else if (ControlnumberButtonBorderBrush == green && !isChecked)
            {
                ControlnumberButtonBorderBrush = Brushes.Gray;
                ControlnumberButtonBorderThickness = new Thickness(2.5);
            }
        }

        /// <summary>
        /// Keeps events whose ControlNumber starts with the stored text. The match is
        /// case-sensitive; for example, "12" keeps "1234" but drops "0123".
        /// </summary>
        private bool filterByControlNumber(ref ObservableCollection<EventModel> source)
        {
            if (ControlNumberFilter != null)
            {
                source.RemoveAll(it => !it.ControlNumber.StartsWith((string)ControlNumberFilter.Data));
            }
            return true;
        }

        private bool filterByControlNumber(EventModel ev)
        {
            if (ControlNumberFilter != null)
            {
                if (ev.ControlNumber.StartsWith((string)ControlNumberFilter.Data)) return true;
				return false;
            } else return true;
        }

        /// <summary>
        /// Инициализация фильтра выбора даты
        /// </summary>
        private void InitDatetimeFilter()
        {            
        }

        /// <summary>
        /// Same wiring pattern as the control number filter, for the domain name text box and
        /// buttons.
        /// </summary>
        private void InitDomainFilter()
        {
            var closeButton = this.Get<Button>("domainfilter_closeButton");
            var filterButton = this.Get<Button>("domainFilterBtn");
            var cleanButton = this.Get<Button>("domainClearBtn");
            var textField = this.Get<TextBox>("domainNameField");

            domainFilter_checkBox = this.Get<CheckBox>("domainCheckBox");

            closeButton.Command = ReactiveCommand.Create(CloseAllFilterPanesCommand);
            filterButton.Command = ReactiveCommand.Create(FilterDomainCommand);
            cleanButton.Command = ReactiveCommand.Create(DomainFilterCleanCommand);
            if (domainFilter_checkBox != null)
            {
                domainFilter_checkBox.GetObservable(CheckBox.BorderBrushProperty).Subscribe(v => DomainButtonBorderBrush = (ISolidColorBrush)v);
                domainFilter_checkBox.GetObservable(CheckBox.BorderThicknessProperty).Subscribe(v => DomainButtonBorderThickness = v);
                domainFilter_checkBox.BorderBrush = Brushes.Gray;
                domainFilter_checkBox.BorderThickness = new Thickness(2.5);
            }
            textField.GetObservable(TextBox.TextProperty).Subscribe(v => DomainNameField = v);
        }

        /// <summary>
        /// The text that is current when the command runs is captured into DomainFilter.Data, so
        /// later typing has no effect until the filter is run again.
        /// </summary>
        public void FilterDomainCommand()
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
                checkDomainButtonBorder(false);
            }
            CalculateFilterEvents();
        }

        public void DomainFilterCleanCommand()
        {
            DomainFilter = null;
            FilterItems();
            CalculateFilterEvents();
            DomainNameField = "";
            checkDomainButtonBorder(false);
        }

        private void checkDomainButtonBorder(bool isChecked = false)
        {
            var green = Brushes.Green;
            if (isChecked && DomainButtonBorderBrush == Brushes.Gray)
            {
                DomainButtonBorderBrush = green;
                DomainButtonBorderThickness = new Thickness(2.5);
            }
            else if (DomainButtonBorderBrush == green && !isChecked)
            {
                DomainButtonBorderBrush = Brushes.Gray;
                DomainButtonBorderThickness = new Thickness(2.5);
            }
        }

        private void DomainFilterBtn_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                FilterDomainCommand();
        }

        /// <summary>
        /// Case-insensitive substring match on DomainName. For example, "nor" keeps "North".
        /// </summary>
        private bool filterByDomain(ref ObservableCollection<EventModel> source)
        {
            if (DomainFilter != null)
                source.RemoveAll(it => !it.DomainName.ToLower().Contains(((string)DomainFilter.Data).ToLower()));
            return true;
        }

        private bool filterByDomain(EventModel ev)
        {
            if (DomainFilter != null)
            {
                if (ev.DomainName.ToLower().Contains(((string)DomainFilter.Data).ToLower())) return true;
				return false;
            } else return true;
        }

        /// <summary>
        /// Same wiring pattern, applied to the object (site) name field and its buttons.
        /// </summary>
        private void InitSiteFilter()
        {
            var cleanButton = this.Get<Button>("objectClearBtn");
            var filterButton = this.Get<Button>("objectFilterBtn");
            var closeButton = this.Get<Button>("objectCloseBtn");
            var textField = this.Get<TextBox>("siteNameField");

            siteFilter_checkBox = this.Get<CheckBox>("objectCheckbox");

            cleanButton.Command = ReactiveCommand.Create(SiteFilterCleanCommand);
            filterButton.Command = ReactiveCommand.Create(FilterSiteCommand);
            closeButton.Command = ReactiveCommand.Create(CloseAllFilterPanesCommand);

            if (siteFilter_checkBox != null)
            {
                siteFilter_checkBox.GetObservable(CheckBox.BorderBrushProperty).Subscribe(v => SiteButtonBorderBrush = (ISolidColorBrush)v);
                siteFilter_checkBox.GetObservable(CheckBox.BorderThicknessProperty).Subscribe(v => SiteButtonBorderThickness = v);
                siteFilter_checkBox.BorderBrush = Brushes.Gray;
                siteFilter_checkBox.BorderThickness = new Thickness(2.5);
            }

            textField.GetObservable(TextBox.TextProperty).Subscribe(v => SiteNameField = v);
        }

        public void FilterSiteCommand()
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
                checkSiteButtonBorder(false);
            }
            CalculateFilterEvents();
        }

        public void SiteFilterCleanCommand()
        {
            SiteFilter = null;
            FilterItems();
            CalculateFilterEvents();
            SiteNameField = "";
            checkSiteButtonBorder(false);
        }

        private void checkSiteButtonBorder(bool isChecked = false)
        {
            var green = Brushes.Green;
            if (isChecked && SiteButtonBorderBrush == Brushes.Gray)
            {
                SiteButtonBorderBrush = green;
                SiteButtonBorderThickness = new Thickness(2.5);
            }
            else if (SiteButtonBorderBrush == green && !isChecked)
            {
                SiteButtonBorderBrush = Brushes.Gray;
                SiteButtonBorderThickness = new Thickness(2.5);
            }
        }

        private void ObjectFilterBtn_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                FilterSiteCommand();
        }

        /// <summary>
        /// Case-insensitive substring match on SiteName.
        /// </summary>
        private bool filterBySite(ref ObservableCollection<EventModel> source)
        {
            if (SiteFilter != null)
                source.RemoveAll(it => !it.SiteName.ToLower().Contains(((string)SiteFilter.Data).ToLower()));
            return true;
        }

        private bool filterBySite(EventModel ev)
        {
            if (SiteFilter != null)
            {
                if (ev.SiteName.ToLower().Contains(((string)SiteFilter.Data).ToLower())) return true;
				return false;
            } else return true;
        }



        /// <summary>
        /// Same wiring pattern, applied to the device name field and its buttons.
        /// </summary>
        public void InitDeviceFilter()
        {
            var closeButton = this.Get<Button>("deviceFilterCloseButton");
            var filterButton = this.Get<Button>("deviceFilterBtn");
            var cleanButton = this.Get<Button>("deviceClearBtn");
            var textField = this.Get<TextBox>("deviceField");

            deviceFilter_checkBox = this.Get<CheckBox>("deviceCheckbox");

            closeButton.Command = ReactiveCommand.Create(CloseAllFilterPanesCommand);
            cleanButton.Command = ReactiveCommand.Create(FilterDeviceClearCommand);
            filterButton.Command = ReactiveCommand.Create(FilterDeviceCommand);
            if (deviceFilter_checkBox != null)
            {
                deviceFilter_checkBox.GetObservable(CheckBox.BorderBrushProperty).Subscribe(v => DeviceButtonBorderBrush = (ISolidColorBrush)v);
                deviceFilter_checkBox.GetObservable(CheckBox.BorderThicknessProperty).Subscribe(v => DeviceButtonBorderThickness = v);
                deviceFilter_checkBox.BorderBrush = Brushes.Gray;
                deviceFilter_checkBox.BorderThickness = new Thickness(2.5);
            }
            textField.GetObservable(TextBox.TextProperty).Subscribe(v => DeviceField = v);
        }

        public void FilterDeviceCommand()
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
                checkDeviceButtonBorder(false);
            }
            CalculateFilterEvents();
        }

        public void FilterDeviceClearCommand()
        {
            DeviceFilter = null;
            FilterItems();
            CalculateFilterEvents();
            DeviceField = "";
            checkDeviceButtonBorder(false);
        }

        private void checkDeviceButtonBorder(bool isChecked = false)
        {
            var green = Brushes.Green;
            if (isChecked && DeviceButtonBorderBrush == Brushes.Gray)
            {
                DeviceButtonBorderBrush = green;
                DeviceButtonBorderThickness = new Thickness(2.5);
            }
            else if (DeviceButtonBorderBrush == green && !isChecked)
            {
                DeviceButtonBorderBrush = Brushes.Gray;
                DeviceButtonBorderThickness = new Thickness(2.5);
            }
        }

        /// <summary>
        /// Case-insensitive substring match on DeviceName.
        /// </summary>
        private bool filterByDevice(ref ObservableCollection<EventModel> source)
        {
            if (DeviceFilter != null)
                source.RemoveAll(it => !it.DeviceName.ToLower().Contains(((string)DeviceFilter.Data).ToLower()));
            return true;
        }

        private bool filterByDevice(EventModel ev)
        {
            if (DeviceFilter != null)
            {
                if (ev.DeviceName.ToLower().Contains(((string)DeviceFilter.Data).ToLower())) return true;
				return false;
            } else return true;
        }

        private void DeviceFilterBtn_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                FilterDeviceCommand();
        }

        /// <summary>
        /// The source filter chooses from a combo box instead of free text. Its items are the
        /// detector names in AllEvents at the time of initialization.
        /// </summary>
        public void InitSourceFilter()
        {
            var closeButton = this.Get<Button>("sourceFilterCloseButton");
            var cleanButton = this.Get<Button>("sourceClearBtn");
            var filterButton = this.Get<Button>("sourceFilterBtn");
            var cBox = this.Get<ComboBox>("filterComboBox"); 
            
            sourceFilter_checkBox = this.Get<CheckBox>("sourceCheckbox");

            closeButton.Command = ReactiveCommand.Create(CloseAllFilterPanesCommand);
            cleanButton.Command = ReactiveCommand.Create(FilterSourceClearCommand);
            filterButton.Command = ReactiveCommand.Create(FilterSourceCommand);

            if (sourceFilter_checkBox != null)
            {
                sourceFilter_checkBox.GetObservable(CheckBox.BorderBrushProperty).Subscribe(v => SourceButtonBorderBrush = (ISolidColorBrush)v);
                sourceFilter_checkBox.GetObservable(CheckBox.BorderThicknessProperty).Subscribe(v => SourceButtonBorderThickness = v);
                sourceFilter_checkBox.BorderBrush = Brushes.Gray;
                sourceFilter_checkBox.BorderThickness = new Thickness(2.5);
            }

            initSourceFilterItems();
            cBox.ItemsSource = SourceFilterItems;
            cBox.GetObservable(SelectingItemsControl.SelectedItemProperty).Subscribe(v => SourceFilterField = (string)v);
        }

        private void initSourceFilterItems()
        {

            // GroupBy yields each distinct DetectorName once, in order of first appearance.
            var filterSource = AllEvents.GroupBy(it => it.DetectorName);

            foreach (var some in filterSource)
            {
                SourceFilterItems.Add(some.Key);
            }
        }

        public void FilterSourceCommand()
        {
            // The choice is stored in Data, but filterBySource compares against the live
            // SourceFilterField instead.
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
                checkSourceButtonBorder(false);
            }
            CalculateFilterEvents();
        }

        public void FilterSourceClearCommand()
        {
            SourceFilter = null;
            FilterItems();
            CalculateFilterEvents();
            SourceFilterField = "";
            checkSourceButtonBorder(false);
        }

        private void checkSourceButtonBorder(bool isChecked = false)
        {
            var green = Brushes.Green;
            if (isChecked && SourceButtonBorderBrush == Brushes.Gray)
            {
                SourceButtonBorderBrush = green;
                SourceButtonBorderThickness = new Thickness(2.5);
            }
            else if (SourceButtonBorderBrush == green && !isChecked)
            {
                SourceButtonBorderBrush = Brushes.Gray;
                SourceButtonBorderThickness = new Thickness(2.5);
            }
        }

        /// <summary>
        /// Exact match: events are kept only when DetectorName compares equal, via CompareTo, to
        /// the current combo selection.
        /// </summary>
        private bool filterBySource(ref ObservableCollection<EventModel> source)
        {
            if (SourceFilter != null)
                source.RemoveAll(it => it.DetectorName.CompareTo(SourceFilterField) != 0);
            return true;
        }

        private bool filterBySource(EventModel ev)
        {
            if (SourceFilter == null || ev.DetectorName.CompareTo(SourceFilterField) == 0) return true;
			return false;
        }

        /// <summary>
        /// Инициализация фильтра типов оборудования
        /// </summary>
        private void InitDeviceTypeFilter()
        {
            // Wires the device type combo box, its buttons and its border mirror, mirroring
            // InitSourceFilter.
            var closeButton = this.Get<Button>("closeDevicetypeFilterButton");
            var filterButton = this.Get<Button>("devicetypeFilterBtn");
            var cleanButton = this.Get<Button>("devicetypeClearBtn");
            var cBox = this.Get<ComboBox>("devicetypeFilterComboBox");

            devicetypeFilter_checkBox = this.Get<CheckBox>("devicetypeCheckbox");

            closeButton.Command = ReactiveCommand.Create(CloseAllFilterPanesCommand);
            filterButton.Command = ReactiveCommand.Create(FilterDeviceTypeCommand);
            cleanButton.Command = ReactiveCommand.Create(FilterDeviceTypeClearCommand);
            if (devicetypeFilter_checkBox != null)
            {
                devicetypeFilter_checkBox.GetObservable(CheckBox.BorderBrushProperty).Subscribe(v => DeviceTypeButtonBorderBrush = (ISolidColorBrush)v);
                devicetypeFilter_checkBox.GetObservable(CheckBox.BorderThicknessProperty).Subscribe(v => DeviceTypeButtonBorderThickness = v);
                devicetypeFilter_checkBox.BorderBrush = Brushes.Gray;
                devicetypeFilter_checkBox.BorderThickness = new Thickness(2.5);
            }

            initDeviceTypeFilterItems();
            cBox.ItemsSource = DeviceTypeFilterItems;
            cBox.GetObservable(SelectingItemsControl.SelectedItemProperty).Subscribe(v => DeviceTypeField = (string)v);
        }

        private void initDeviceTypeFilterItems()
        {
            var filterDeviceType = AllEvents.GroupBy(it => it.DeviceTypeName);

            // Appends one entry per distinct DeviceTypeName. InitEvents calls this again when
            // events are present, which adds those names once more.
            foreach (var some in filterDeviceType) DeviceTypeFilterItems.Add(some.Key);
        }        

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
                checkDeviceTypeButtonBorder(false);
            }
            CalculateFilterEvents();
        }

        public void FilterDeviceTypeClearCommand()
        {
            DeviceTypeFilter = null;
            FilterItems();
            CalculateFilterEvents();
            DeviceTypeField = "";
            checkDeviceTypeButtonBorder(false);
        }

        private void checkDeviceTypeButtonBorder(bool isChecked = false)
        {
            var green = Brushes.Green;
            if (isChecked && DeviceTypeButtonBorderBrush == Brushes.Gray)
            {
                DeviceTypeButtonBorderBrush = green;
                DeviceTypeButtonBorderThickness = new Thickness(2.5);
            }
            else if (DeviceTypeButtonBorderBrush == green && !isChecked)
            {
                DeviceTypeButtonBorderBrush = Brushes.Gray;
                DeviceTypeButtonBorderThickness = new Thickness(2.5);
            }
        }

        private bool filterByDeviceType(ref ObservableCollection<EventModel> source)
        {
            // Case-insensitive substring match on DeviceTypeName against the stored combo
            // selection.
            if (DeviceTypeFilter != null)
                source.RemoveAll(it => !it.DeviceTypeName.ToLower().Contains(((string)DeviceTypeFilter.Data).ToLower()));
            return true;
        }

        private bool filterByDeviceType(EventModel ev)
        {
            if (DeviceTypeFilter != null)
            {
                if (ev.DeviceTypeName.ToLower().Contains(((string)DeviceTypeFilter.Data).ToLower())) return true;
				return false;
            } else return true;
        }

        /// <summary>
        /// Reacts to a single event added to FilteredEvents at index, which is the front or the
        /// end.
        /// </summary>
        private void CalculateAddShowEvent(int index)
        {
            // The visible share as a percentage. For example, 25 visible rows and 50 filtered
            // events give 25 / 0.5 = 50.
            double newItemPos = FilteredEvents.Count == 0 ? 0 : (VisibleItems / (FilteredEvents.Count / 100d));

            VerticalTrackBar.ChangeValue = newItemPos;
            
            // While everything fits, the new event is appended to the shown rows. Otherwise the
            // last shown row is dropped and the new one goes on top. CalculateScrollShowEvents
            // then rebuilds FeaturedEvents at the saved scroll position.
            if (FilteredEvents.Count <= VisibleItems)
            {
                var item = FilteredEvents[index];
                FeaturedEvents.Add(item);
                CalculateScrollShowEvents(scrollValue);
            }
            else
            {
                var item = FilteredEvents[index];
                FeaturedEvents.RemoveAt(FeaturedEvents.Count - 1);
                FeaturedEvents.Insert(0, item);
                CalculateScrollShowEvents(scrollValue);
            }
        }

        /// <summary>
        /// Copies a slice of FilteredEvents into FeaturedEvents. The slice is v rows, or fewer when
        /// fewer events exist, and starts at a position derived from the scroll percentage.
        /// </summary>
        public void CalculateScrollShowEvents(double newScrollPosition)
        {
            try
            {
                int v = (int)Math.Round(VisibleItems);
                double newItemPos = FilteredEvents.Count == 0 ? 0 : (v / (FilteredEvents.Count / 100d));
                // The track bar receives the unclamped share before the clamp below, so it can
                // exceed 100 when there are fewer events than rows.
                VerticalTrackBar.ChangeValue = newItemPos;

                if (newItemPos > 100) newItemPos = 100;
                
                FeaturedEvents.Clear();

                // For example, 200 events and v = 25 give a share of 12.5. At scroll 50, start =
                // 200 / (100 + 18.75) × 50 ≈ 84.2, so rows 84 to 108 are shown.
                var start = (FilteredEvents.Count)/(100+newItemPos*1.5)*newScrollPosition;
                int index = (int)Math.Round(start, MidpointRounding.ToEven);

                // At 99.5 or above, the slice is pinned to the last v events. For example, with
                // 200 events and v = 25, it starts at 175.
                if(newScrollPosition >= 99.5) index = FilteredEvents.Count - v;

                // These two clamps keep the slice inside the list. For example, with 10 events and
                // v = 25, index becomes −15 and then 0, and num is 10.
                if (index + v > FilteredEvents.Count) index = FilteredEvents.Count - v;

                if (index < 0) index = 0;
                                
                int num = FilteredEvents.Count > v ? v : FilteredEvents.Count;

                for (var i = index; i < index + num; i++)
                    FeaturedEvents.Add(FilteredEvents[i]);                
            }
            catch (Exception e)
            {
                // Any failure while building the slice is logged with its stack trace and
                // swallowed, which leaves FeaturedEvents partly filled or empty.
                App.LogService.Print("Exception: " + e.StackTrace, "EventsViever", true);
            }
        }

        private void CalculateFilterEvents()
        {
            // Recomputes the shown window at the saved scroll position after a filter change.
            CalculateScrollShowEvents(scrollValue);
        }

        private void ShowCard(SiteModel site)
        {
            // Opens a separate card window for the site each time it is called.
            CardWindow card = new CardWindow(site);
            card.Show();
        }

        private void ShowSiteCard()
        {
            // Uses the first site of the selected event. Nothing happens when no event is selected
            // or the event has no sites.
            var site = SelectedEvent?.Sites.FirstOrDefault();

            if (site != null)
                ShowCard(site);             
        }       

        public List<HotkeyEntry> GetHotkeys()
        {
            var list = new List<HotkeyEntry>();
            // Registers one hotkey: F9 opens the card of the selected event's site.
            list.Add(new HotkeyEntry("Карточка объекта", ShowSiteCard, FButton.F9));
            return list;
        }
    }
}
