/*
 * Backs the sites state report window: it lists every site from App.DataService, lets the user
 * narrow the list by type, category, deploy date range, district and free text, and produces a
 * report for the ticked sites. RequestEvents queues the site ids, or -1 when every site is ticked.
 * MakeRequest sends one event journal request at a time. ResponseService_AfterResponseHandled
 * matches each reply by reqid, fills siteDisarmDates through CalculateLastEvent, and then either
 * sends the next request or queues CreateReport. CreateReport builds an HTML table, and
 * SaveFileAsync writes it as HTML text or PDF and then calls Close, which detaches the response
 * handler.
 */
using System.Reactive.Disposables;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ReactiveUI;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using ArmCross.Models;
using System.Collections.Generic;
using ArmCross.Services;
using ArmCross.Utils;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.HtmlUtils;
using ArmCross.Utils.TimeUtils;
using ArmCross.Models.SelectableItemModel;
using System.Diagnostics;
using DynamicData;
using ArmCross.Views;
using ArmCross.Views.Reports;
using ArmCross.Models.SiteFilterModels;
using ArmCross.Models.ReportFileModel;
using ArmCross.Models.ContractModel;

namespace ArmCross.ViewModels
{
	public class SitesStateReportViewModel : ViewModelBase, IDisposable
	{
		/// <summary>
		/// Collection bound to the view; AcceptFilter and Search replace it with a new instance
		/// rather than editing it in place.
		/// </summary>
		private ObservableCollection<SelectableItemModel<SiteModel>> filteredSites;
		private ReportFileModel selectedFormat;

		private bool isSiteTypesFilterVisible;
		private bool isSiteCategoryFilterVisible;
		private bool isDeployFilterVisible;
		private bool isDistrictFilterVisible;
		private ObservableCollection<SiteFilterModel> siteTypesFilters;
		private ObservableCollection<SiteFilterModel> siteCategoryFilters;
		private ObservableCollection<SiteFilterModel> deployFilters;
		private ObservableCollection<SiteFilterModel> districtFilters;
		private ObservableCollection<SiteFilterModel> selectedFilters;

		private bool canCreateReport;
		private string searchString;
		/// <summary>
		/// Keyed by site id and recreated by each RequestEvents call, so it only holds results of
		/// the current request chain; a key may be added only once per chain because Dictionary.Add
		/// throws on an existing key.
		/// </summary>
		public Dictionary<int, DateTime?> siteDisarmDates;
		/// <summary>
		/// Start of the deploy date filter; unrelated to the startDate field below, which bounds
		/// the event journal request.
		/// </summary>
		private DateTime _startDate;
		private DateTime endDate;
		/// <summary>
		/// Sites that pass the attribute filters before text search; Search narrows this set into
		/// FilteredSites.
		/// </summary>
		private ObservableCollection<SelectableItemModel<SiteModel>> onlyFilteredSites;

		public ObservableCollection<SelectableItemModel<SiteModel>> Sites { get; set; }
		public ObservableCollection<SelectableItemModel<SiteModel>> FilteredSites
		{
			get => filteredSites;
			set
			{
				// SitesCount is raised here as well because it reads the count of whichever
				// collection is currently assigned.
				this.RaiseAndSetIfChanged(ref filteredSites, value);
				this.RaisePropertyChanged(nameof(SitesCount));
			}
		}
		public string SitesCount => FilteredSites.Count.ToString();

		/// <summary>
		/// Snapshot of the ticked sites taken in RequestEvents; CreateReport reads it later, after
		/// all replies arrive.
		/// </summary>
		public ObservableCollection<SelectableItemModel<SiteModel>> SelectedSites { get; set; }
		public ReportFileModel SelectedFormat
		{
			get => selectedFormat;
			set => this.RaiseAndSetIfChanged(ref selectedFormat, value);
		}

		public bool IsSiteTypesFilterVisible
		{
			get => isSiteTypesFilterVisible;
			set => this.RaiseAndSetIfChanged(ref isSiteTypesFilterVisible, value);
		}
		public bool IsSiteCategoryFilterVisible
		{
			get => isSiteCategoryFilterVisible;
			set => this.RaiseAndSetIfChanged(ref isSiteCategoryFilterVisible, value);
		}
		public bool IsDeployFilterVisible
		{
			get => isDeployFilterVisible;
			set => this.RaiseAndSetIfChanged(ref isDeployFilterVisible, value);
		}
		public bool IsDistrictFilterVisible
		{
			get => isDistrictFilterVisible;
			set => this.RaiseAndSetIfChanged(ref isDistrictFilterVisible, value);
		}
		public ObservableCollection<SiteFilterModel> SiteTypesFilters
		{
			get => siteTypesFilters;
			set => this.RaiseAndSetIfChanged(ref siteTypesFilters, value);
		}
		public ObservableCollection<SiteFilterModel> SiteCategoryFilters
		{
			get => siteCategoryFilters;
			set => this.RaiseAndSetIfChanged(ref siteCategoryFilters, value);
		}
		public ObservableCollection<SiteFilterModel> DeployFilters
		{
			get => deployFilters;
			set => this.RaiseAndSetIfChanged(ref deployFilters, value);
		}
		public ObservableCollection<SiteFilterModel> DistrictFilters
		{
			get => districtFilters;
			set => this.RaiseAndSetIfChanged(ref districtFilters, value);
		}
		public ObservableCollection<SiteFilterModel> SelectedFilters
		{
			get => selectedFilters;
			set => this.RaiseAndSetIfChanged(ref selectedFilters, value);
		}

		public bool CanCreateReport
		{
			get => canCreateReport;
			set => this.RaiseAndSetIfChanged(ref canCreateReport, value);
		}
		public string SearchString
		{
			get => searchString;
			set
			{
				this.RaiseAndSetIfChanged(ref searchString, value);
				Search(value);
			}
		}
		/// <summary>
		/// True only when every site is ticked and no filter chip is active; a single unticked site
		/// or any entry in SelectedFilters makes it false.
		/// </summary>
		public bool AllSites
		{
			get => Sites.All(s => s.IsSelected) 
				&& SelectedFilters.Count == 0;
		}

		/// <summary>
		/// Collects the Affects of every device, sorts them by Time and takes the last one with
		/// Class below 5, i.e. the newest such event. Example: times 100 (class 2), 300 (class 7),
		/// 200 (class 4) sort to 100, 200, 300, and the result is the time 200 converted from Unix
		/// time. Returns null when the site has no devices or no event qualifies.
		/// </summary>
		private DateTime? LastAffectTime(SiteModel site)
		{
			ObservableCollection<EventModel> affects = new ObservableCollection<EventModel>();
			foreach (DeviceModel device in site.Devices ?? Enumerable.Empty<DeviceModel>())
			{
				affects.AddRange(device.Affects);
			}

			affects = new ObservableCollection<EventModel>(affects.OrderBy(Item => Item.Time));
			EventModel last = affects.LastOrDefault(Item => Item.Class < 5);
			if (last != null)
			{
				return TimeUtils.UnixTimestampToDateTime(last.Time);
			}
			else return null;
		}

		/// <summary>
		/// Entries of the format choice; the first one (html) becomes the default in the
		/// constructor.
		/// </summary>
		public ObservableCollection<ReportFileModel> Format { get; set; } = new ObservableCollection<ReportFileModel>(new List<ReportFileModel>()
			{
				new ReportFileModel(
					App.StringResourcesService["htmlFormat"],
					"html"),
				new ReportFileModel(
					App.StringResourcesService["xlsFormat"],
					"xls"),
				new ReportFileModel(
					App.StringResourcesService["pdfFormat"],
					"pdf")
			});

		public SitesStateReportViewModel()
		{
			Sites = new ObservableCollection<SelectableItemModel<SiteModel>>();
			FilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();
			SiteTypesFilters = new ObservableCollection<SiteFilterModel>();
			SiteCategoryFilters = new ObservableCollection<SiteFilterModel>();
			DeployFilters = new ObservableCollection<SiteFilterModel>();
			DistrictFilters = new ObservableCollection<SiteFilterModel>();
			// The deploy filter defaults to yesterday through the end of today, because the
			// EndDate setter moves the value to the last second of its day.
			StartDate = DateTime.Today.AddDays(-1);
			EndDate = DateTime.Today;
			SelectedFilters = new ObservableCollection<SiteFilterModel>();

			SelectedFormat = Format.FirstOrDefault();
			CanCreateReport = true;

			// The handler stays attached to the application-wide service until Dispose runs, so
			// each window instance must end through Close or Dispose.
			App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;

			foreach (DistrictModel district in App.DataService.Districts)
			{
                if (district != null)
                {
					DistrictFilters.Add(new SiteFilterModel
					{
						Name = district.Name,
						SiteFilterType = SiteFilterTypes.District,
						Value = district.Id
					});
				}
			}

			// A single deploy entry stands for the whole date range; its Name is rewritten with
			// the chosen dates in ChangeDeploySelection.
			DeployFilters.Add(new SiteFilterModel
			{
				SiteFilterType = SiteFilterTypes.Deploy,
				Name = App.StringResourcesService["time"],
				Value = 1,
				IsSelected = false
			});

			foreach (SiteModel site in App.DataService.Sites)
			{
				// The same wrapper instance goes into both Sites and FilteredSites, so ticking a
				// site in the filtered view also ticks it in Sites.
				SelectableItemModel <SiteModel> addedElement = new SelectableItemModel<SiteModel>()
				{
					IsSelected = false,
					Item = site,
					IsVisible = true
				};
				Sites.Add(addedElement);
				FilteredSites.Add(addedElement);		
				// One type filter per distinct Type value; type 0 gets the empty-type caption, and
				// an id not found in Directories gets the unknown-type caption.
				if (!SiteTypesFilters.Any(f => f.Value == site.Type))
				{
					var name = (site.Type == 0) ? App.StringResourcesService["emptyType"] :
						(App.DataService.Directories.FirstOrDefault(r => r.Id == site.Type)?.ToString() ?? App.StringResourcesService["unknownType"]);

					SiteTypesFilters.Add(new SiteFilterModel
					{
						SiteFilterType = SiteFilterTypes.SiteType,
						Name = name.ToString(),
						Value = site.Type,
						IsSelected = false
					});
				}

				// Category filters are built the same way, one per distinct Category value seen
				// across all sites.
				if (!SiteCategoryFilters.Any(f => f.Value == site.Category))
				{
					var name = (site.Category == 0) ? App.StringResourcesService["emptyCategory"] :
					(App.DataService.Directories.FirstOrDefault(r => r.Id == site.Category)?.ToString() ?? App.StringResourcesService["unknownN"]);
					SiteCategoryFilters.Add(new SiteFilterModel
					{
						SiteFilterType = SiteFilterTypes.SiteCategory,
						Name = name.ToString(),
						Value = site.Category,
						IsSelected = false
					});
				}
			}

			// The event journal window used by MakeRequest starts three months before the window
			// was created.
			startDate = DateTime.Now;
			startDate = startDate.AddMonths(-3);
		}

		/// <summary>
		/// Records a time for the site only when the newest event with Active 0 is later than the
		/// newest with Active 1, or when no Active 1 event exists. A null is stored when there is
		/// no Active 0 event or no events at all. When both exist and the Active 1 event is later
		/// or equal, no key is added. Example: Active 0 at time 500 and Active 1 at time 400 stores
		/// the time 500; swapping the two times stores nothing.
		/// </summary>
		private void CalculateLastEvent(int siteId, List<EventModel> events)
		{
			if (events != null && events.Count > 0)
			{
				var affects = events.OrderBy(e => e.Time);

				EventModel armedLast = affects.LastOrDefault(e => e.Active == 0);
				EventModel disarmLast = affects.LastOrDefault(e => e.Active == 1);

				if (armedLast != null)
				{
					if (disarmLast != null)
					{
						// если последнее снятие позже последней постановки     
						if (armedLast.Time > disarmLast.Time)
						{
							DateTime disarmTime = TimeUtils.UnixTimestampToDateTime(armedLast.Time);
							siteDisarmDates.Add(siteId, disarmTime);
						}
					}
					// если не было ни одного снятия
					else
					{
						DateTime disarmTime = TimeUtils.UnixTimestampToDateTime(armedLast.Time);
						siteDisarmDates.Add(siteId, disarmTime);
					}
				}
				else
				{
					siteDisarmDates.Add(siteId, null);
				}
			}
			else
            {
				siteDisarmDates.Add(siteId, null);
			}
		}

		/// <summary>
		/// Reacts only to EVENTS_REPORT replies whose Id equals the last reqid; replies to other
		/// queries or to older requests are ignored. Exceptions are logged, and no further request
		/// or report follows for that chain.
		/// </summary>
		private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
		{
			switch (response.Query)
			{
				case "EVENTS_REPORT":
					{
						try
						{
							if (reqid == response.Id)
							{
								// A Result of zero or less adds no dates but still moves the chain
								// on below.
								if (response.Result > 0)
								{
									List<EventModel> events = EventModel.ParseModels(packet);
									// Если запрашивалось событий по всем активным объектам
									if (siteEventsRequest == -1)
									{
										Dictionary<int, List<EventModel>> sitesEvents = new Dictionary<int, List<EventModel>>();
										foreach (var ev in events)
										{
											foreach (var site in ev.Sites)
											{
												if(sitesEvents.TryGetValue(site.Id, out List<EventModel> eventsList))
                                                {
													eventsList.Add(ev);
                                                }
												else
                                                {
													sitesEvents.Add(site.Id, new List<EventModel>() { ev });
												}
											}
										}
										foreach (var se in sitesEvents)
										{
											CalculateLastEvent(se.Key, se.Value);
										}
									}
									else
									{
										CalculateLastEvent(siteEventsRequest, events);
									}
								}
								// MakeRequest removes each id as it is sent, so an empty queue
								// means this was the last reply; the report is handed to
								// ShellService.AddAction rather than being built inside the
								// handler.
								if (sitesToRequest.Count == 0)
								{
									App.ShellService.AddAction(() => CreateReport());
								}
								else MakeRequest();
							}
						}
						catch (Exception e)
						{
							App.LogService.Print(e);
						}
						break;
					}
				default:
					{
						break;
					}
			}
		}
		/// <summary>
		/// State of the request chain: the id whose reply is pending, the ids still to send, and
		/// the id of the request in flight.
		/// </summary>
		private int siteEventsRequest;
		private List<int> sitesToRequest;
		private uint reqid;
		private DateTime startDate;
		/// <summary>
		/// Requires a non-empty queue because First throws otherwise. Only one request is
		/// outstanding at a time; a new call overwrites reqid, so a reply to an earlier request no
		/// longer matches. The window runs from startDate to the current time.
		/// </summary>
		void MakeRequest()
		{
			reqid = App.RequestService.EventJournalReportRequest(TimeUtils.DateTimeToUnixTimestamp(startDate, true),
						TimeUtils.DateTimeToUnixTimestamp(DateTime.Now, true), sitesToRequest.First(), 4);
			siteEventsRequest = sitesToRequest.First();
			sitesToRequest.RemoveAt(0);
		}

		/// <summary>
		///  Скрытие фильтров
		/// </summary>
		public void HideAllFilters()
        {
			// Closes every filter panel.
			IsSiteTypesFilterVisible = false;
			IsSiteCategoryFilterVisible = false;
			IsDeployFilterVisible = false;
			IsDistrictFilterVisible = false;
		}
		/// <summary>
		/// Отображение/скрытие фильтра по классификации объекта
		/// </summary>
		public void ShowSiteTypesFilter()
        {
			IsDeployFilterVisible = false;
			IsSiteCategoryFilterVisible = false;
			IsDistrictFilterVisible = false;
			// The other three panels are cleared first so at most one filter panel is open;
			// toggling lets the same button close it again.
			IsSiteTypesFilterVisible = !IsSiteTypesFilterVisible;
		}
		/// <summary>
		/// Отображение/скрытие фильтра по дате установки
		/// </summary>
		public void ShowDeployFilter()
		{
			IsSiteTypesFilterVisible = false;
			IsSiteCategoryFilterVisible = false;
			IsDistrictFilterVisible = false;
			IsDeployFilterVisible = !IsDeployFilterVisible;
		}
		/// <summary>
		/// Отображение/скрытие фильтра по району
		/// </summary>
		public void ShowDistrictFilter()
		{
			IsSiteTypesFilterVisible = false;
			IsSiteCategoryFilterVisible = false;
			IsDeployFilterVisible = false;
			IsDistrictFilterVisible = !IsDistrictFilterVisible;
		}
		/// <summary>
		/// Отображение/скрытие фильтра по виду охраны
		/// </summary>
		public void ShowSiteCategoryFilter()
		{
			IsDeployFilterVisible = false;
			IsDistrictFilterVisible = false;
			IsSiteTypesFilterVisible = false;
			IsSiteCategoryFilterVisible = !IsSiteCategoryFilterVisible;
		}

		/// <summary>
		/// Удаление фильтра
		/// </summary>
		/// <param name="filter">Удаляемый фильтр</param>
		public void DeleteFilter(SiteFilterModel filter)
		{
			// IsSelected must be cleared before AcceptFilter, because AcceptFilter reads the flags
			// on the filter lists, not SelectedFilters.
			filter.IsSelected = false;
			SelectedFilters.Remove(filter);
			AcceptFilter();
		}
		/// <summary>
		/// Выбор фильтра для типов и категории
		/// </summary>
		/// <param name="filter">Фильтр</param>
		public void ChangeFilterSelection(SiteFilterModel filter)
		{
			// Assumes the binding has already flipped IsSelected; the chip list follows that flag.
			if (filter.IsSelected)
				SelectedFilters.Add(filter);
			else SelectedFilters.Remove(filter);
			AcceptFilter();
		}

		/// <summary>
		/// Добавление даты установки в фильтр
		/// </summary>
		/// <param name="filter">Фильтр</param>
		public void ChangeDeploySelection(SiteFilterModel filter)
        {
			// Only one day is subtracted, once. Example: end of a day at 23:59:59 with a start at
			// 00:00 of the following day becomes 00:00 of the end day, so that single day is
			// matched.
			if (StartDate > EndDate)
				StartDate = StartDate.AddDays(-1);

			// EndDate holds 23:59:59 of its day, so the formatted range shows the chosen end day
			// itself.
			filter.Name = $"{StartDate:dd.MM.yy} - {EndDate:dd.MM.yy}";
			filter.IsSelected = true;

			SelectedFilters.Add(filter);
			AcceptFilter();
		}

		public DateTime StartDate
		{
			get => _startDate;
			set => this.RaiseAndSetIfChanged(ref _startDate, value);
		}
		public DateTime EndDate
		{
			get => endDate;
			set
			{
				// Stores the last second of the given day: a midnight value D 00:00:00 becomes D
				// 23:59:59, so the inclusive comparison in AcceptFilter covers the whole day.
				// Values are expected at midnight; a value of 14:00 would become 13:59:59 of the
				// next day.
				value = value.AddDays(1);
				value = value.AddSeconds(-1);
				this.RaiseAndSetIfChanged(ref endDate, value);
			}
		}

		/// <summary>
		/// Применение фильтра
		/// </summary>
		public void AcceptFilter()
		{
			// Filter groups combine with AND, and values inside one group combine with OR; a group
			// with nothing selected does not restrict. Example: types A and B ticked plus district
			// D ticked keeps a site of type B in district D and drops a type A site in another
			// district.
			onlyFilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();
			foreach (var site in Sites)
			{
				bool add = true;

				if (SiteTypesFilters.Any(stf => stf.IsSelected))
				{
					if (!SiteTypesFilters.Any(stf => stf.Value == site.Item.Type && stf.IsSelected))
						add = false;
				}

                if (add)
                {
					if (SiteCategoryFilters.Any(scf => scf.IsSelected))
					{
						if (!SiteCategoryFilters.Any(scf => scf.Value == site.Item.Category && scf.IsSelected))
							add = false;
					}
				}
				if (add)
				{
					if (DeployFilters.Any(cf => cf.IsSelected))
					{
						var siteDeploy = TimeUtils.UnixTimestampToDateTime(site.Item.DeployTime, false);

						// The range check does not depend on the filter entry; Any only confirms
						// that the single deploy entry is selected.
						if (!DeployFilters.Any(cf => siteDeploy >= StartDate && siteDeploy <= EndDate && cf.IsSelected))
							add = false;
					}
                }
				if (add)
				{
					if (DistrictFilters.Any(cf => cf.IsSelected))
					{
						if (!DistrictFilters.Any(cf => cf.Value == site.Item.DistrictId && cf.IsSelected))
							add = false;
					}
				}
				if (add)
				{
					onlyFilteredSites.Add(site);
				}
			}
			// A pending search text is reapplied to the new filter result so narrowing by filter
			// does not discard the search.
			if(!string.IsNullOrWhiteSpace(SearchString))
				Search(SearchString);
			else FilteredSites = onlyFilteredSites;
		}

		/// <summary>
		/// Фильтрация объектов в соотвествии с поисковой строкой. 
		/// </summary>
		/// <param name="searchLine">Поисковая строка</param>
		private void Search(string searchLine)
		{
			// Before any AcceptFilter call there is no filter result, so the current FilteredSites
			// is copied as the base set.
			if (onlyFilteredSites == null)
            {
				onlyFilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();
				foreach (var t in FilteredSites)
				{
					onlyFilteredSites.Add(t);
				}
			}
			// A fresh collection is assigned before items are added, so the setter reports the
			// count while it is still empty; the final RaisePropertyChanged reports the real
			// count.
			FilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();
			if (string.IsNullOrWhiteSpace(searchLine))
			{
				foreach (var fs in onlyFilteredSites)
				{
					FilteredSites.Add(fs);
				}
			}
			else
			{
				// Matching is case-insensitive on the name and a substring match on the site id
				// and on any device account. Example: "12" matches site id 3120 or a device with
				// account 512.
				string lowSearchLine = searchLine.ToLower();
				foreach (var fs in onlyFilteredSites)
				{
					if (fs.Item.Name.ToLower().Contains(lowSearchLine) || fs.Item.Id.ToString().Contains(lowSearchLine)
						|| (fs.Item.Devices != null && fs.Item.Devices.Count > 0 && fs.Item.Devices.Any(d => d.Account.ToString().Contains(lowSearchLine))))
					{
						FilteredSites.Add(fs);
					}
				}
			}
			this.RaisePropertyChanged(nameof(SitesCount));
		}

		/// <summary>
		/// Builds the status cell. A site with no device link holding a non-zero DeviceId shows
		/// only the no-devices text. Otherwise, each site-level affect with Class below 5 adds a
		/// line: class 4 with Active 1 adds the armed caption and others add their Description. The
		/// disarmed caption is appended when no class 4 Active 1 affect exists. Example: a class 4
		/// Active 1 affect followed by a class 1 affect with description X gives the armed caption,
		/// then ", \n", then X.
		/// </summary>
		private string SiteStates(SiteModel site)
		{
			string sss = "";
			List<string> stateStrings = new List<string>();

			ObservableCollection<EventModel> affects = site.Affects;

			//Добавление «нет устройств» и прекращение дальнейшего поиска событий		
			if (!App.DataService.DeviceSites.Any(ds => (long)ds.Site == site.Id && ds.DeviceId != 0))
            {
				stateStrings.Add(App.StringResourcesService["noDevices"]);
			}
			else
            {
				foreach (var af in affects)
				{
					//Проверка на непоставленность на охрану по классу события
					if (af.Class < 5)
					{
						if (af.Class == 4 && af.Active == 1)
							// отображение "поставлен" (так как на основании сохраненных данных невозможно однозначно определить актуальное состояния)
							stateStrings.Add(App.StringResourcesService["armed"]);
						else
							stateStrings.Add(af.Description);
					}
				}
				// отображается "снят", только если на объекте нет включенных ОЗО
				var arms = affects.FirstOrDefault(Item => Item.Class == 4 && Item.Active == 1);
				if (arms == null)
					stateStrings.Add(App.StringResourcesService["disarmed"]);
			}

			for (int i = 0; i < stateStrings.Count; i++)
			{
				sss += stateStrings[i];
				if (i != stateStrings.Count - 1)
					sss += ", \n";
			}
			return sss;
		}

		public void RequestEvents()
		{
			(UserControl as InputElement).Cursor = new Cursor(StandardCursorType.Wait);
			CanCreateReport = false;
			// Only ticked sites still visible after filtering and search are reported.
			SelectedSites = new ObservableCollection<SelectableItemModel<SiteModel>>(from s in FilteredSites where s.IsSelected select s);
			if (SelectedSites.Count != 0)
            {
				sitesToRequest = new List<int>();
				siteDisarmDates = new Dictionary<int, DateTime?>();
				// FilteredSites holds a subset of the same instances as Sites, so equal counts
				// mean every site is ticked and one request with -1 covers them all.
				if (SelectedSites.Count == Sites.Count)
				{
					sitesToRequest.Add(-1);
				}
				else
				{
					foreach (var site in SelectedSites)
					{
						sitesToRequest.Add(site.Item.Id);
					}
				}
				MakeRequest();
			}
            else
			{
				(UserControl as InputElement).Cursor = new Cursor(StandardCursorType.Arrow);
				CanCreateReport = true;
				MessageBoxControl.MB.ShowAsync(App.StringResourcesService["selectAtLeastOneSite"], App.StringResourcesService["sitesStateReport"],
					MessageBoxButton.OK, MessageBoxImage.Information);
			}		
		}

		// Used for performance
		public List<ContractModel> contractsForReport;
		/// <summary>
		/// Caches contracts for one report run. A negative id returns false without a lookup. The
		/// first call only creates the list. A contract found through CacheController is added to
		/// the list, while a miss is not cached and is looked up again the next time. CreateReport
		/// sets the list to null when the rows are done.
		/// </summary>
		bool FindContract(int id, out ContractModel contract)
		{
			contract = null;

			if (id < 0) return false;

			if (contractsForReport == null)
            {
				contractsForReport = new List<ContractModel>();
			}
			else
            {
				contract = contractsForReport.FirstOrDefault(u => u.Id == id);
			}

			if (contract == null)
			{
				contract = App.CacheService.CacheController.GetContract((uint)id);
				if (contract != null)
				{
					contractsForReport.Add(contract);
					return true;
				}
				else return false;
			}
			else return true;
		}

		public void CreateReport()
		{
			if (SelectedSites.Count != 0)
			{				
				DateTime now = DateTime.Now;
				// Started by the response handler once the request chain finishes, so
				// siteDisarmDates is complete for the selected sites when this runs.
				string html = "";
			
				HtmlStyle style = new HtmlStyle();
				style.ElementsStyles.Add("th", "background-color: lightgray; word-break: break-word; padding: 3pt;");
				style.ElementsStyles.Add("td", "padding: 3pt;");
				style.ElementsStyles.Add("caption", "margin-bottom: 10;");
				style.ClassesStyles.Add("total", "background-color: lightgray; font-weight: bold;");
				html += HtmlGenerator.InitHtml(App.StringResourcesService["sitesStateReport"], style.GetHtmlStyle());

				HtmlTable table = new HtmlTable
				{
					Border = 1,
					Caption = "<strong>" + String.Format(App.StringResourcesService["sitesStateReportForDate"], now.ToString("G")) + "</strong>",
				};
				// Nine header columns; every data row below adds cells in the same order.
				HtmlTableRow row0 = new HtmlTableRow(true);
				row0.Cells.Add(new HtmlTableCell(App.StringResourcesService["sequentialNumberShort"]));
				row0.Cells.Add(new HtmlTableCell(App.StringResourcesService["siteId"]));
				row0.Cells.Add(new HtmlTableCell(App.StringResourcesService["lastChangeDateTime"]));
				row0.Cells.Add(new HtmlTableCell(App.StringResourcesService["contract"]));
				row0.Cells.Add(new HtmlTableCell(App.StringResourcesService["designation"]));
				row0.Cells.Add(new HtmlTableCell(App.StringResourcesService["address"]));
				row0.Cells.Add(new HtmlTableCell(App.StringResourcesService["status"]));
				row0.Cells.Add(new HtmlTableCell(App.StringResourcesService["district"]));
				row0.Cells.Add(new HtmlTableCell(App.StringResourcesService["deploy"]));

				table.Rows.Add(row0);
				int counter = 0;

				foreach (var site in SelectedSites)
				{
					List<string> cells = new List<string>();
					cells.Add((++counter).ToString());
					cells.Add(site.Item.Id.ToString());

					//Вычисление времени последнего изменения ОИХ
					DateTime? oizLast = null;
					bool actualEvents = false;
					// Varible shows whether the site has already been armed
					bool disarmExists = false;
					// Three cases: without devices, any stored entry is taken even if null; if any
					// device has NotArmed false, stored dates are ignored; otherwise only a
					// non-null stored date counts.
					if (site.Item.Devices == null || (site.Item.Devices != null && site.Item.Devices.Count == 0))
					{
                        // Если устройств нет, то последние данные о постановке/снятии берем из стобца siteDisarmDates (если нет записи, то записей о снятии\постановке не было)
                        if (siteDisarmDates.TryGetValue(site.Item.Id, out DateTime? disarmTime))
                        {
							oizLast = disarmTime;
							disarmExists = true;
						}
					}
                    else if (site.Item.Devices.Any(d => d.NotArmed == false))
					{
						oizLast = null;
						actualEvents = true;
					}
					else
					{
						if (siteDisarmDates.TryGetValue(site.Item.Id, out DateTime? disarmTime))
						{
							if (disarmTime != null)
							{
								oizLast = disarmTime;
								disarmExists = true;
							}
						}
					}

					//Вычисление времени последнего изменения всех ОИХ
					DateTime? allLast = LastAffectTime(site.Item);

					// Picks the cell text. Example: all devices NotArmed, stored time 500 and
					// affect time 300 show 500. A site without devices and without a stored date
					// shows the more-than-three-months text, matching the three-month request
					// window. A device with NotArmed false and no class below 5 affect falls
					// through to the has-not-changed text.
					if (!actualEvents && disarmExists && oizLast != null && allLast != null)
					{
						// Если последнее снятие позже последней постановки
						if (oizLast > allLast)
							cells.Add(oizLast.Value.ToString("G"));
						else cells.Add(allLast.Value.ToString("G"));
					}
					else if ((!actualEvents || disarmExists) && allLast == null && oizLast == null)
					{
						cells.Add(App.StringResourcesService["moreThanTreeMonthsEarlier"]);
					}
					else if ((actualEvents || !disarmExists) && allLast != null)
						cells.Add(allLast.Value.ToString("G"));
					else if (oizLast != null)
						cells.Add(oizLast.Value.ToString("G"));
					else
						cells.Add(App.StringResourcesService["hasNotChanged"]);

					// An empty cell when the contract id is negative or the contract is not found.
					cells.Add(FindContract(site.Item.ContractId, out ContractModel contract) ? contract.Number : "");
					cells.Add(site.Item.Name);
					cells.Add(site.Item.AddressText);
					cells.Add(SiteStates(site.Item));
					if (App.DataService.Districts != null && App.DataService.Districts.Count != 0)
					{
						DistrictModel district = App.DataService.Districts.FirstOrDefault(d => d.Id == site.Item.DistrictId);
						cells.Add(district != null ? district.Name : "");
					}
					else
                    {
						cells.Add("");
					}				
					// DeployTime -1 leaves the deploy cell empty.
					cells.Add(site.Item.DeployTime != -1 ? site.Item.DeployTimeStr : "");

					table.AddRow(cells);
				}

				// The contract cache lasts for one report only, so a later report reads contracts
				// afresh.
				contractsForReport = null;

				table.AddRow(new List<HtmlTableCell>()
				{
					new HtmlTableCell(App.StringResourcesService["totlSites"], 8, "total"),
					new HtmlTableCell(SelectedSites.Count.ToString(), false, 0, "total"),
				});
				// The armed and disarmed counts are complements, so together they equal the
				// selected site count; the alarm and accident counts can overlap them and each
				// other.
				table.AddRow(new List<HtmlTableCell>()
				{
					new HtmlTableCell(App.StringResourcesService["totlOnGuard"], 8, "total"),
					new HtmlTableCell(CalculateArms(SelectedSites.Select(s => s.Item).ToList()), false, 0, "total"),
				});
				table.AddRow(new List<HtmlTableCell>()
				{
					new HtmlTableCell(App.StringResourcesService["totlOnUnguard"], 8, "total"),
					new HtmlTableCell(CalculateDisarms(SelectedSites.Select(s => s.Item).ToList()), false, 0, "total"),
				});
				table.AddRow(new List<HtmlTableCell>()
				{
					new HtmlTableCell(App.StringResourcesService["totlInAlarm"], 8, "total"),
					new HtmlTableCell(CalculateAlarmed(SelectedSites.Select(s => s.Item).ToList()), false, 0, "total"),
				});
				table.AddRow(new List<HtmlTableCell>()
				{
					new HtmlTableCell(App.StringResourcesService["totlInAccident"], 8, "total"),
					new HtmlTableCell(CalculateCrashed(SelectedSites.Select(s => s.Item).ToList()), false, 0, "total"),
				});

				table.Style = "border-collapse: collapse; width: 100%;";
				html += table.GetHtmlTable();
				html += HtmlGenerator.CloseHtml();
				// The same HTML text feeds every format; SaveFileAsync converts it only for pdf.
				SaveFileAsync(html);
			}
            else
			{
				(UserControl as InputElement).Cursor = new Cursor(StandardCursorType.Arrow);
				CanCreateReport = true;
				MessageBoxControl.MB.ShowAsync(App.StringResourcesService["selectAtLeastOneSite"], App.StringResourcesService["sitesStateReport"],
					MessageBoxButton.OK, MessageBoxImage.Information);
			}
		}

		private string CalculateArms(List<SiteModel> sites)
		{
			// Counts sites with at least one class 4 affect that has Active 1.
			return sites.Where(t => t.Affects.Any(t2 => t2.Class == 4 && t2.Active == 1)).Count().ToString();
		}

		private string CalculateDisarms(List<SiteModel> sites)
		{
			// Counts sites with no class 4 Active 1 affect, including sites with no affects at
			// all.
			return sites.Where(t => t.Affects.All(t2 => !(t2.Class == 4 && t2.Active == 1))).Count().ToString();
		}

		private string CalculateAlarmed(List<SiteModel> sites)
		{
			// Counts sites with an active affect of class 0 or 1.
			return sites.Where(t => t.Affects.Any(t2 => (t2.Class == 0 || t2.Class == 1) && t2.Active == 1)).Count().ToString();
		}

		private string CalculateCrashed(List<SiteModel> sites)
		{
			// Counts sites with an active class 2 affect.
			return sites.Where(t => t.Affects.Any(t2 => t2.Class == 2 && t2.Active == 1)).Count().ToString();
		}

		public void CheckAllSites()
		{
			// All is used as a loop: the assignment yields true, so every visible item is visited
			// and ticked; hidden sites keep their state.
			FilteredSites.All(s => s.IsSelected = true);
		}
		public void UncheckAllSites()
		{
			foreach (var ss in FilteredSites)
				ss.IsSelected = false;
		}

		public void SaveFileAsync(string text)
		{
			// The work is queued through ShellService. The file name is the report caption plus
			// the current time with ':' and '/' replaced, then the chosen extension.
			App.ShellService.AddAction(async () =>
			{
				string initFileName = $"{App.StringResourcesService["sitesStateReport"]}_{DateTime.Now.ToString().Replace(':', '_').Replace('/', '_')}.{SelectedFormat.FormatString}";
				string result;
				if (App.ConfigurationService.Report_ShowSaveDialog)
				{
					var saveDialog = new SaveFileDialog() { Title = App.StringResourcesService["sitesStateReportSaving"] };
					saveDialog.InitialFileName = initFileName;
					saveDialog.Filters.Add(new FileDialogFilter() { Name = SelectedFormat.FormatString + " report file (*." + SelectedFormat.FormatString + ")", Extensions = { SelectedFormat.FormatString ?? "" } });
					
					result = null;
					try
					{
						// If the dialog throws, the error is shown and result stays null, so the
						// cursor is reset again in the final else branch.
						result = await saveDialog.ShowAsync(App.MainWindow);
					}
					catch
					{
						(UserControl as InputElement).Cursor = new Cursor(StandardCursorType.Arrow);
						CanCreateReport = true;
						MessageBoxControl.MB.ShowAsync(App.StringResourcesService["cantSaveInWindows"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
					}					
				} 
				else
				{
					// Without a dialog, the file goes to a folder named by the reports resource,
					// resolved against the current directory.
					result = $"{App.StringResourcesService["reports"]}/";
					result = Path.GetFullPath(result) + initFileName;
				}
				if (result != null)
				{
					// Strips the file name text from the full path to get the folder, which is
					// created when missing.
					var folderPath = result.Replace(Path.GetFileName(result), "");
					try
					{
						if (!System.IO.Directory.Exists(folderPath))
							System.IO.Directory.CreateDirectory(folderPath);

						// Only pdf is converted; html and xls both receive the HTML text
						// unchanged.
						if (SelectedFormat.FormatString == "pdf")
							CreatePDF(result, text);
						else File.WriteAllText(result, text);
					}
					catch (Exception ex)
					{
						App.LogService.Print(ex);
						(UserControl as InputElement).Cursor = new Cursor(StandardCursorType.Arrow);
						CanCreateReport = true;
						MessageBoxControl.MB.ShowAsync(ex.Message, App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
						// On failure the window stays open so the user can retry.
						return;
					}
					
					(UserControl as InputElement).Cursor = new Cursor(StandardCursorType.Arrow);
					CanCreateReport = true;
					MessageBoxControl.MB.ShowAsync(App.StringResourcesService["reportSaved"],
						App.StringResourcesService["sitesStateReport"], MessageBoxButton.OK, MessageBoxImage.Information);

					if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
					{
						// Windows Explorer's /select switch opens the folder with the new file
						// highlighted; other platforms only try to open the folder, and failures
						// there are logged.
						var arg = " /select, \"" + result + "\"";
						Process.Start("explorer.exe", arg);
					}
					else
					{
						try
						{
							Process.Start(folderPath);
						}
						catch (Exception ex)
						{
							App.LogService.Print(ex);
						}
					}
					// Close runs only after a successful write; a cancelled dialog just restores
					// the cursor and the button.
					Close();
				}
				else
				{
					(UserControl as InputElement).Cursor = new Cursor(StandardCursorType.Arrow);
					CanCreateReport = true;
				}
			});
		}

		public void CreatePDF(string result, string text)
		{
			// Renders the HTML as a colour landscape A4Plus PDF; wkhtmltopdf fills [page] and
			// [toPage] in the header with the current page and the page count.
			var converter = new WkHtmlToPdfDotNet.BasicConverter(new WkHtmlToPdfDotNet.PdfTools());
			var doc = new
				WkHtmlToPdfDotNet.HtmlToPdfDocument()
			{
				GlobalSettings =
					{
						ColorMode = WkHtmlToPdfDotNet.ColorMode.Color,
						Orientation = WkHtmlToPdfDotNet.Orientation.Landscape,
						PaperSize = WkHtmlToPdfDotNet.PaperKind.A4Plus,
					},
				Objects =
					{
						new WkHtmlToPdfDotNet.ObjectSettings
						{
							PagesCount = true,
							HtmlContent = text,
							WebSettings =
								{
									DefaultEncoding = "utf-8"
								},
							HeaderSettings =
								{
									FontSize = 9,
									Right = "Page [page] of [toPage]",
									Line = true,
									Spacing = 2.812
								}
						}
					}
			};
			var pdf = converter.Convert(doc);
			// The converter is disposed before the bytes are written; only the returned array is
			// used afterwards.
			converter.Dispose();
			File.WriteAllBytes(result, pdf);
		}

		public void Close()
		{
			// The handler is detached before the window closes, so replies arriving later are no
			// longer handled.
			Dispose();
			if (UserControl != null)
				(UserControl as SitesStateReportWindow).Close();
		}

		public void Dispose()
		{
			// Only detaches the response handler; the filter and site collections are left as they
			// are.
			App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
		}
	}
}
