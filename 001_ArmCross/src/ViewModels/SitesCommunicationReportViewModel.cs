/*
 * Builds a report listing the sites the user has selected and filtered, and saves it as an HTML,
 * XLS or PDF file. The constructor fills the site list and the filter choices from the shared data
 * service, and the view then calls filter, search and selection methods to narrow FilteredSites.
 * RequestEvents starts a chain of event-journal requests, one site at a time or a single request
 * for all sites. The subscribed response handler records per-site times from each reply and sends
 * the next request, and once the queue is empty it schedules CreateReport. CreateReport builds an
 * HTML table and passes it to SaveFileAsync, which writes the file, opens its folder and closes
 * the window; Close and Dispose unsubscribe from the response service.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ArmCross.Models;
using ArmCross.Models.ContractModel;
using ArmCross.Models.SelectableItemModel;
using DynamicData;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.HtmlUtils;
using ArmCross.Services;
using ArmCross.Views.Reports;
using ArmCross.Utils.TimeUtils;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ArmCross.Models.SiteFilterModels;
using ArmCross.Models.ReportFileModel;

namespace ArmCross.ViewModels
{
    public class SitesCommunicationReportViewModel : ViewModelBase, IDisposable
    {
        private ObservableCollection<SelectableItemModel<SiteModel>> filteredSites;
        private ReportFileModel selectedFormat = null;
        private bool isSiteTypesFilterVisible = false;
        private bool isSiteCategoryFilterVisible = false;
        private bool isDeployFilterVisible = false;
        private bool isDistrictFilterVisible = false;
        private ObservableCollection<SiteFilterModel> siteTypesFilters = null;
        private ObservableCollection<SiteFilterModel> siteCategoryFilters = null;
        private ObservableCollection<SiteFilterModel> deployFilters = null;
        private ObservableCollection<SiteFilterModel> districtFilters = null;
        private ObservableCollection<SiteFilterModel> selectedFilters = null;
        private bool canCreateReport;
        private string searchString;
        /// <summary>
        /// Filled during the request chain with one entry per site id. The value is a time taken
        /// from that site's events, or null when CalculateLastEvent finds none to record.
        /// </summary>
        public Dictionary<int, DateTime?> siteDisarmDates = null;
        private DateTime _startDate;
        private DateTime endDate;
        /// <summary>
        /// Sites that pass the selected filters, before the search text is applied. Search narrows
        /// this set, so FilteredSites is always a subset of it once it exists.
        /// </summary>
        private ObservableCollection<SelectableItemModel<SiteModel>> onlyFilteredSites = null;
        /// <summary>
        /// Site id of the request now in flight, or -1 when one request covers all sites. The
        /// response handler uses it to decide how to attribute the parsed events.
        /// </summary>
        private int siteEventsRequest;
        /// <summary>
        /// Queue of site ids still to request. RequestEvents fills it, MakeRequest takes from the
        /// front, and an empty queue tells the response handler to build the report.
        /// </summary>
        private List<int> sitesToRequest = null;
        /// <summary>
        /// Id returned by the last request sent. Replies with any other id are ignored, so only the
        /// current request in the chain is processed.
        /// </summary>
        private uint reqid = 0;
        /// <summary>
        /// Separate from the StartDate property and its _startDate field. The constructor sets this
        /// to three months before construction, and it is used only as the start of the event
        /// request window.
        /// </summary>
        private DateTime startDate;
        /// <summary>
        /// Cache of contracts looked up while one report is built. CreateReport resets it to null
        /// afterwards, so the next report reads from the cache service again.
        /// </summary>
        public List<ContractModel> contractsForReport = null;
        public ObservableCollection<SelectableItemModel<SiteModel>> Sites { get; set; }
        /// <summary>
        /// The setter also raises SitesCount, because that property is computed from this
        /// collection and has no change notification of its own.
        /// </summary>
        public ObservableCollection<SelectableItemModel<SiteModel>> FilteredSites { get => filteredSites; set { this.RaiseAndSetIfChanged(ref filteredSites, value); this.RaisePropertyChanged(nameof(SitesCount)); } }
        public string SitesCount => FilteredSites.Count.ToString();
        public ObservableCollection<SelectableItemModel<SiteModel>> SelectedSites { get; set; }
        public ReportFileModel SelectedFormat
        {
            get => selectedFormat;
            set
            {
                this.RaiseAndSetIfChanged(ref selectedFormat, value);
            }
        }
        public bool IsSiteTypesFilterVisible
        {
            get => isSiteTypesFilterVisible;
            set
            {
                this.RaiseAndSetIfChanged(ref isSiteTypesFilterVisible, value);
            }
        }
        public bool IsSiteCategoryFilterVisible
        {
            get => isSiteCategoryFilterVisible;
            set
            {
                this.RaiseAndSetIfChanged(ref isSiteCategoryFilterVisible, value);
            }
        }
        public bool IsDeployFilterVisible
        {
            get => isDeployFilterVisible;
            set
            {
                this.RaiseAndSetIfChanged(ref isDeployFilterVisible, value);
            }
        }
        public bool IsDistrictFilterVisible
        {
            get => isDistrictFilterVisible;
            set
            {
                this.RaiseAndSetIfChanged(ref isDistrictFilterVisible, value);
            }
        }
        public ObservableCollection<SiteFilterModel> SiteTypesFilters
        {
            get => siteTypesFilters;
            set
            {
                this.RaiseAndSetIfChanged(ref siteTypesFilters, value);
            }
        }
        public ObservableCollection<SiteFilterModel> SiteCategoryFilters
        {
            get => siteCategoryFilters;
            set
            {
                this.RaiseAndSetIfChanged(ref siteCategoryFilters, value);
            }
        }
        public ObservableCollection<SiteFilterModel> DeployFilters
        {
            get => deployFilters;
            set
            {
                this.RaiseAndSetIfChanged(ref deployFilters, value);
            }
        }
        public ObservableCollection<SiteFilterModel> DistrictFilters
        {
            get => districtFilters;
            set
            {
                this.RaiseAndSetIfChanged(ref districtFilters, value);
            }
        }
        public ObservableCollection<SiteFilterModel> SelectedFilters
        {
            get => selectedFilters;
            set
            {
                this.RaiseAndSetIfChanged(ref selectedFilters, value);
            }
        }
        public bool CanCreateReport
        {
            get => canCreateReport;
            set
            {
                this.RaiseAndSetIfChanged(ref canCreateReport, value);
            }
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
        /// True only when every site is selected and no filter chip is active. Selecting every site
        /// while a filter is on still yields false.
        /// </summary>
        public bool AllSites => Sites.All(s => s.IsSelected) && SelectedFilters.Count == 0;

        private DateTime? LastAffectTime(SiteModel site)
        {
            ObservableCollection<EventModel> Affects = new();
            foreach (var device in site.Devices)
            {
                Affects.AddRange(device.Affects);
            }
            Affects = new ObservableCollection<EventModel>(Affects.OrderBy(Item => Item.Time));
            var Affect = Affects.LastOrDefault(Item => Item.Class < 5);
            if (Affect != null)
                return Affect.Time.UnixTimestampToDateTime();
            return null;
        }

        /// <summary>
        /// FormatString of the chosen entry is used as the file extension and as the save-dialog
        /// filter. The value "pdf" is the only one that changes how the file is written; the other
        /// two formats write the HTML text as it is.
        /// </summary>
        public ObservableCollection<ReportFileModel> Format { get; set; } = new ObservableCollection<ReportFileModel>(new List<ReportFileModel>()
        {
            new ReportFileModel(App.StringResourcesService["htmlFormat"], "html"),
            new ReportFileModel(App.StringResourcesService["xlsFormat"], "xls"),
            new ReportFileModel(App.StringResourcesService["pdfFormat"], "pdf"),
        });

        /// <summary>
        /// Each SelectableItemModel instance is added to both Sites and FilteredSites, so a
        /// selection change made through either list is seen in both. The type and category filters
        /// get one entry per distinct value found among the sites, in the order those values first
        /// appear.
        /// </summary>
        public SitesCommunicationReportViewModel()
        {
            // ==============FILTERS==============
            Sites = new ObservableCollection<SelectableItemModel<SiteModel>>();
            FilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();
            SiteTypesFilters = new ObservableCollection<SiteFilterModel>();
            SiteCategoryFilters = new ObservableCollection<SiteFilterModel>();
            DeployFilters = new ObservableCollection<SiteFilterModel>();
            DistrictFilters = new ObservableCollection<SiteFilterModel>();
            StartDate = DateTime.Today.AddDays(-1);
            // The EndDate setter moves this to one second before the next midnight, so the default
            // range runs from yesterday 00:00 to today 23:59:59.
            EndDate = DateTime.Today;
            SelectedFilters = new ObservableCollection<SiteFilterModel>();
            SelectedFormat = Format.FirstOrDefault();
            CanCreateReport = true;
            // The subscription must be removed through Dispose, which Close calls. Otherwise the
            // service keeps this instance alive and keeps calling its handler.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            foreach (var district in App.DataService.Districts)
            {
                if (district != null)
                    DistrictFilters.Add(new SiteFilterModel
                    {
                        Name = district.Name,
                        SiteFilterType = SiteFilterTypes.District,
                        Value = district.Id,
                    });
            }
            // Only one deploy filter exists. Its Value is not compared when filtering;
            // ChangeDeploySelection replaces its Name with the chosen date range.
            DeployFilters.Add(new SiteFilterModel
            {
                SiteFilterType = SiteFilterTypes.Deploy,
                Name = App.StringResourcesService["time"],
                Value = 1,
                IsSelected = false,
            });

            foreach (var site in App.DataService.Sites)
            {
                var selectableModel = new SelectableItemModel<SiteModel> { IsSelected = false, Item = site, IsVisible = true };

                Sites.Add(selectableModel);
                FilteredSites.Add(selectableModel);

                // Adds a type filter only the first time a type value appears. Ten sites of type 3
                // therefore give a single filter with Value 3.
                if (!SiteTypesFilters.Any(f => f.Value == site.Type))
                {
                    // Type 0 gets the empty-type label. Any other value takes the text of the
                    // first directory entry whose Id matches, whatever that entry's directory
                    // type, or falls back to the unknown label.
                    var name = site.Type == 0
                    ? App.StringResourcesService["emptyType"]
                    : App.DataService.Directories.FirstOrDefault(r => r.Id == site.Type)?.ToString() ?? App.StringResourcesService["unknownType"];
                    string filterName = name.ToString();
                    SiteTypesFilters.Add(new SiteFilterModel
                    {
                        SiteFilterType = SiteFilterTypes.SiteType,
                        Name = filterName,
                        Value = site.Type,
                        IsSelected = false,
                    });
                }

                if (!SiteCategoryFilters.Any(f => f.Value == site.Category))
                {
                    var name = site.Category == 0
                    ? App.StringResourcesService["emptyCategory"]
                    : App.DataService.Directories.FirstOrDefault(r => r.Id == site.Category)?.ToString() ?? App.StringResourcesService["unknownN"];
                    string filterName = name.ToString();
                    SiteCategoryFilters.Add(new SiteFilterModel
                    {
                        SiteFilterType = SiteFilterTypes.SiteCategory,
                        Name = filterName,
                        Value = site.Category,
                        IsSelected = false,
                    });
                }
            }

            // Fixes the request window start once, at construction. A window kept open for a long
            // time still requests from three months before it was opened.
            startDate = DateTime.Now;
            startDate = startDate.AddMonths(-3);
        }

        /// <summary>
        /// Records one entry in siteDisarmDates for siteId when events are missing or hold no
        /// Active 0 event (value null). It also records the time of the latest Active 0 event when
        /// there is no Active 1 event, or when that event is strictly later than the latest Active
        /// 1 event. When the latest Active 1 event is at or after the latest Active 0 event,
        /// nothing is added for the site.
        /// </summary>
        private void CalculateLastEvent(int siteId, List<EventModel> events)
        {
            if (events != null && events.Count > 0)
            {
                // OrderBy is stable, so among events with the same Time the one later in the list
                // wins in LastOrDefault.
                var sortedEvents = events.OrderBy(e => e.Time);
                var lastArmEvent = sortedEvents.LastOrDefault(e => e.Active == 0);
                var lastDisarmEvent = sortedEvents.LastOrDefault(e => e.Active == 1);
                // For example, a latest Active 0 event at time 200 and a latest Active 1 event at
                // time 150 store the first event's time. With the Active 1 event at 250 instead,
                // nothing is stored.
                if (lastArmEvent != null)
                {
                    if (lastDisarmEvent != null)
                    {
                        if (lastArmEvent.Time > lastDisarmEvent.Time)
                        {
                            var time = lastArmEvent.Time.UnixTimestampToDateTime();
                            siteDisarmDates.Add(siteId, time);
                        }
                    }
                    else
                    {
                        var time = lastArmEvent.Time.UnixTimestampToDateTime();
                        siteDisarmDates.Add(siteId, time);
                    }
                }
                else
                    siteDisarmDates.Add(siteId, null);
            }
            else
                siteDisarmDates.Add(siteId, null);
        }

        /// <summary>
        /// Drives the request chain. Each matching reply is processed, then the next request is
        /// sent, or CreateReport is queued through the shell service when the queue is empty.
        /// </summary>
        private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
        {
            switch (response.Query)
            {
                case "EVENTS_REPORT":
                    {
                        try
                        {
                            // Replies to other requests, including earlier ones in the chain, are
                            // skipped without sending anything.
                            if (reqid == response.Id)
                            {
                                // A Result of zero or less records nothing for the site, but the
                                // chain still moves on below.
                                if (response.Result > 0)
                                {
                                    var events = EventModel.ParseModels(packet);
                                    // For an all-sites request, each event is filed under every
                                    // site it lists, so one event can count for several sites.
                                    // Sites with no events in the reply get no entry. For a
                                    // single-site request, every parsed event belongs to that
                                    // site.
                                    if (siteEventsRequest == -1)
                                    {
                                        Dictionary<int, List<EventModel>> siteEvents = new();
                                        foreach (var ev in events)
                                            foreach (var site in ev.Sites)
                                                if (siteEvents.TryGetValue(site.Id, out var eventsForSite))
                                                {
                                                    eventsForSite.Add(ev);
                                                }
                                                else
                                                {
                                                    var evs = new List<EventModel>();
                                                    evs.Add(ev);
                                                    siteEvents.Add(site.Id, evs);
                                                }
                                        foreach (var siteEvent in siteEvents)
                                        {
                                            CalculateLastEvent(siteEvent.Key, siteEvent.Value);
                                        }
                                    }
                                    else
                                        CalculateLastEvent(siteEventsRequest, events);
                                }
                                // The queue was already shortened by MakeRequest, so an empty
                                // queue here means this was the last reply.
                                if (sitesToRequest.Count == 0)
                                {
                                    // Queued through the shell service rather than called
                                    // directly, so report building runs from the shell's action
                                    // queue and not inside this response callback.
                                    App.ShellService.AddAction(new Action(() =>
                                    {
                                        CreateReport();
                                    }));
                                }
                                else
                                    MakeRequest();
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception is only logged, and no further request or report
                            // follows from this reply.
                            App.LogService.Print(ex);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Takes the first queued site id, sends the request and removes that id. The id is stored
        /// in siteEventsRequest so the reply can be matched to its site.
        /// </summary>
        private void MakeRequest()
        {
            // The window runs from the constructor-set startDate to the current time. The other
            // numeric arguments are passed through as given.
            reqid = App.RequestService.EventJournalReportRequest(startDate.DateTimeToUnixTimestamp(true),
                DateTime.Now.DateTimeToUnixTimestamp(true),
                sitesToRequest.First(), 4, -1, -1, -1, -1);
            siteEventsRequest = sitesToRequest.First();
            sitesToRequest.RemoveAt(0);
        }

        public void HideAllFilters()
        {
            IsSiteTypesFilterVisible = false;
            IsSiteCategoryFilterVisible = false;
            IsDeployFilterVisible = false;
            IsDistrictFilterVisible = false;
        }

        /// <summary>
        /// The four Show methods share one pattern: they hide the other three panels and toggle
        /// their own, so at most one filter panel is open. Calling one twice closes it.
        /// </summary>
        public void ShowSiteTypesFilter()
        {
            IsDeployFilterVisible = false;
            IsSiteCategoryFilterVisible = false;
            IsDistrictFilterVisible = false;
            IsSiteTypesFilterVisible = !IsSiteTypesFilterVisible;
        }

        public void ShowDeployFilter()
        {
            IsSiteTypesFilterVisible = false;
            IsSiteCategoryFilterVisible = false;
            IsDistrictFilterVisible = false;
            IsDeployFilterVisible = !IsDeployFilterVisible;
        }

        public void ShowDistrictFilter()
        {
            IsSiteTypesFilterVisible = false;
            IsSiteCategoryFilterVisible = false;
            IsDeployFilterVisible = false;
            IsDistrictFilterVisible = !IsDistrictFilterVisible;
        }

        public void ShowSiteCategoryFilter()
        {
            IsDeployFilterVisible = false;
            IsDistrictFilterVisible = false;
            IsSiteTypesFilterVisible = false;
            IsSiteCategoryFilterVisible = !IsSiteCategoryFilterVisible;
        }

        /// <summary>
        /// Unselects the filter, removes its chip and reruns the filtering so the site list
        /// reflects the change at once.
        /// </summary>
        public void DeleteFilter(SiteFilterModel filter)
        {
            filter.IsSelected = false;
            SelectedFilters.Remove(filter);
            AcceptFilter();
        }

        /// <summary>
        /// Keeps SelectedFilters in step with the filter's IsSelected flag, which the view has
        /// already changed before this call.
        /// </summary>
        public void ChangeFilterSelection(SiteFilterModel filter)
        {
            if (filter.IsSelected)
                SelectedFilters.Add(filter);
            else
                SelectedFilters.Remove(filter);
            AcceptFilter();
        }

        /// <summary>
        /// Marks the deploy filter selected with the current date range as its label and reapplies
        /// the filters. The range is read from StartDate and EndDate when AcceptFilter runs, not
        /// stored in the filter.
        /// </summary>
        public void ChangeDeploySelection(SiteFilterModel filter)
        {
            // Moves a start that lies after the end back by one day only. A start at 00:00 one day
            // after the end date becomes the end date's 00:00 and the range is valid; a start two
            // or more days later stays after the end, and no site will match.
            if (StartDate > EndDate)
                StartDate = StartDate.AddDays(-1);
            // Label format, e.g. "05.03.24 - 06.03.24".
            filter.Name = $"{StartDate:dd.MM.yy} - {EndDate:dd.MM.yy}";
            filter.IsSelected = true;
            SelectedFilters.Add(filter);
            AcceptFilter();
        }

        public DateTime StartDate { get => _startDate; set => this.RaiseAndSetIfChanged(ref _startDate, value); }
        /// <summary>
        /// Each assignment adds one day and removes one second. Setting 00:00 of a day stores
        /// 23:59:59 of that same day, which makes the whole end day inclusive; assigning the stored
        /// value back would move it forward again.
        /// </summary>
        public DateTime EndDate { get => endDate; set { value = value.AddDays(1); value = value.AddSeconds(-1); this.RaiseAndSetIfChanged(ref endDate, value); } }

        /// <summary>
        /// A group with no selected filter does not restrict the list. Within a group a site must
        /// match any selected filter, and across groups it must pass every group, so selecting
        /// types 1 and 2 plus district 5 keeps sites of type 1 or 2 in district 5.
        /// </summary>
        public void AcceptFilter()
        {
            // A new collection is built on each call, so removing a filter can bring back sites
            // that an earlier filter had hidden.
            onlyFilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();
            foreach (var site in Sites)
            {
                var selected = true;
                if (SiteTypesFilters.Any(stf => stf.IsSelected))
                    if (!SiteTypesFilters.Any(stf => stf.Value == site.Item.Type && stf.IsSelected))
                        selected = false;
                if (selected)
                    if (SiteCategoryFilters.Any(scf => scf.IsSelected))
                        if (!SiteCategoryFilters.Any(scf => scf.Value == site.Item.Category && scf.IsSelected))
                            selected = false;
                if (selected)
                    if (DeployFilters.Any(cf => cf.IsSelected))
                    {
                        // DeployTime is a Unix timestamp converted with the shown flag. The site
                        // passes when that time lies within StartDate..EndDate inclusive.
                        var siteDeploy = TimeUtils.UnixTimestampToDateTime((long)site.Item.DeployTime, false);
                        if (!DeployFilters.Any(cf => siteDeploy >= StartDate && siteDeploy <= EndDate && cf.IsSelected))
                            selected = false;
                    }
                if (selected)
                    if (DistrictFilters.Any(cf => cf.IsSelected))
                        if (!DistrictFilters.Any(cf => cf.Value == site.Item.DistrictId && cf.IsSelected))
                            selected = false;
                if (selected)
                    onlyFilteredSites.Add(site);
            }
            // With search text present, Search narrows the new filter result and assigns
            // FilteredSites itself. Otherwise the filter result is shown as it is.
            if (!string.IsNullOrWhiteSpace(SearchString))
                Search(SearchString);
            else
                FilteredSites = onlyFilteredSites;
        }

        /// <summary>
        /// Rebuilds FilteredSites from onlyFilteredSites. A site is kept when its name contains the
        /// text, ignoring case, or its Id, or the Account of any of its devices, contains it. Empty
        /// or whitespace text restores the full filtered set.
        /// </summary>
        private void Search(string searchLine)
        {
            // When no filter has run yet, the current FilteredSites becomes the base set. Later
            // searches then work from that base and not from their own narrowed results.
            if (onlyFilteredSites == null)
            {
                onlyFilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();
                foreach (var site in FilteredSites)
                    onlyFilteredSites.Add(site);
            }
            // A fresh collection is assigned before items are added. The setter's SitesCount
            // notification therefore fires while the list is empty, which is why the count is
            // raised again at the end.
            FilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();
            if (string.IsNullOrWhiteSpace(searchLine))
            {
                foreach (var site in onlyFilteredSites)
                    FilteredSites.Add(site);
            }
            else
            {
                // Only the name is compared in lower case. Id and Account are compared as plain
                // digit strings, so "12" matches site 112 and device account 1205.
                var lowSearchLine = searchLine.ToLower();
                foreach (var site in onlyFilteredSites)
                    if (site.Item.Name.ToLower().Contains(lowSearchLine) ||
                        site.Item.Id.ToString().Contains(lowSearchLine) || (site.Item.Devices != null && site.Item.Devices.Count > 0
                        && site.Item.Devices.Any(d => d.Account.ToString().Contains(lowSearchLine))))
                        FilteredSites.Add(site);
            }
            // Refreshes the count after filling, since items added to the collection do not notify
            // the computed SitesCount.
            this.RaisePropertyChanged(nameof(SitesCount));
        }

        /// <summary>
        /// Starts the event-request chain for the selected visible sites. It shows a wait cursor
        /// and disables report creation until SaveFileAsync or an error path restores them.
        /// </summary>
        public void RequestEvents()
        {
            ((InputElement)UserControl).Cursor = new Cursor(StandardCursorType.Wait);
            // CanCreateReport stays false through the whole chain, so a second report cannot start
            // while replies are outstanding.
            CanCreateReport = false;
            SelectedSites = new ObservableCollection<SelectableItemModel<SiteModel>>(FilteredSites.Where(s => s.IsSelected));
            if (SelectedSites.Count != 0)
            {
                sitesToRequest = new List<int>();
                siteDisarmDates = new Dictionary<int, DateTime?>();
                // When the number of selected sites equals the total number of sites, a single
                // request with id -1 replaces per-site requests. The response handler then groups
                // that reply's events by site.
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
                // Sends only the first request; each reply triggers the next one.
                MakeRequest();
            }
            else
            {
                ((InputElement)UserControl).Cursor = new Cursor(StandardCursorType.Arrow);
                CanCreateReport = true;
                MessageBoxControl.MB.ShowAsync(App.StringResourcesService["selectAtLeastOneSite"], App.StringResourcesService["sitesCommunicationReport"],
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Returns the contract for id from the per-report cache, or loads it from the cache
        /// service and stores it. Negative ids and contracts the service does not return give false
        /// with contract null.
        /// </summary>
        private bool FindContract(int id, out ContractModel contract)
        {
            contract = null;
            if (id < 0)
                return false;
            else
            {
                // On the first lookup of a report the cache is created empty, so the lookup below
                // goes straight to the cache service.
                if (contractsForReport == null)
                    contractsForReport = new List<ContractModel>();
                else
                    contract = contractsForReport.FirstOrDefault(u => u.Id == id);
                if (contract == null)
                {
                    // The cast to uint is reached only for ids of zero or more, because negative
                    // ids returned false above.
                    contract = App.CacheService.CacheController.GetContract((uint)id);
                    if (contract != null)
                    {
                        contractsForReport.Add(contract);
                        return true;
                    }
                    else
                        return false;
                }
                else
                    return true;
            }
        }

        /// <summary>
        /// Rebuilds the selection from FilteredSites instead of reusing the set RequestEvents took.
        /// Selection changes made while the requests ran are therefore reflected in the report.
        /// </summary>
        public void CreateReport()
        {
            SelectedSites = new ObservableCollection<SelectableItemModel<SiteModel>>(FilteredSites.Where(s => s.IsSelected));
            if (SelectedSites.Count != 0)
            {
                var now = DateTime.Now;
                string html = "";
                var style = new HtmlStyle();
                style.ElementsStyles.Add("th", "background-color: lightgray; word-break: break-word; padding: 3pt;");
                style.ElementsStyles.Add("td", "padding: 3pt;");
                style.ElementsStyles.Add("caption", "margin-bottom: 10;");
                style.ClassesStyles.Add("total", "background-color: lightgray; font-weight: bold;");
                // The document is built as one string in order: head with styles, then the table,
                // then the closing tags.
                html += HtmlGenerator.InitHtml(App.StringResourcesService["sitesCommunicationReport"], style.GetHtmlStyle());
                var table = new HtmlTable { Border = 1, Caption = "<strong>" + string.Format(App.StringResourcesService["sitesCommunicationReportForDate"], now.ToString("G")) + "</strong>" };
                var row = new HtmlTableRow(true);
                row.Cells.Add(new HtmlTableCell(App.StringResourcesService["sequentialNumberShort"], false));
                row.Cells.Add(new HtmlTableCell(App.StringResourcesService["cnSlash"], false));
                row.Cells.Add(new HtmlTableCell(App.StringResourcesService["designation"], false));
                row.Cells.Add(new HtmlTableCell(App.StringResourcesService["siteType"], false));
                row.Cells.Add(new HtmlTableCell(App.StringResourcesService["byCat"], false));
                row.Cells.Add(new HtmlTableCell(App.StringResourcesService["contract"], false));
                row.Cells.Add(new HtmlTableCell(App.StringResourcesService["district"], false));
                row.Cells.Add(new HtmlTableCell(App.StringResourcesService["address"], false));
                row.Cells.Add(new HtmlTableCell(App.StringResourcesService["deploy"], false));
                table.Rows.Add(row);

                // Rows are numbered from 1 in the order of FilteredSites.
                var siteNum = 0;
                foreach (var site in SelectedSites)
                {
                    var data = new List<string>();
                    data.Add(++siteNum + "");
                    data.Add(site.Item.IndividualNumber);
                    data.Add(site.Item.Name);
                    // The type text comes from SiteType directory entries and the category text
                    // from entries whose CodeName starts with "site_categories". This lookup can
                    // differ from the filter labels, which take any directory entry with a
                    // matching Id.
                    data.Add(App.DataService.Directories?.Where(r => r.Type == DirectoryTypes.SiteType)?.FirstOrDefault(r => r.Id == site.Item.Type)?.Value ?? App.StringResourcesService["emptyType"]);
                    data.Add(App.DataService.Directories?.Where(r => r.CodeName.StartsWith("site_categories"))?.FirstOrDefault(r => r.Id == site.Item.Category)?.Value ?? App.StringResourcesService["emptyCategory"]);
                    // Fills the contract column with the contract number, or leaves it empty when
                    // FindContract finds nothing.
                    data.Add(FindContract(site.Item.ContractId, out var contract) ? contract.Number : "");
                    if (App.DataService.Districts != null && App.DataService.Districts.Count != 0)
                        data.Add(App.DataService.Districts.FirstOrDefault(d => d.Id == site.Item.DistrictId) is DistrictModel district ? district.Name : "");
                    else
                        data.Add("");
                    data.Add(site.Item.AddressText);
                    // A DeployTime of -1 leaves the deploy column empty.
                    data.Add(site.Item.DeployTime != -1 ? site.Item.DeployTimeStr : "");
                    table.AddRow(data, false);
                }
                // Clears the contract cache so the next report does not reuse contracts loaded for
                // this one.
                contractsForReport = null;
                // The totals row has a label cell built with 8, one fewer than the nine header
                // columns, and a cell holding the number of selected sites.
                table.AddRow(new List<HtmlTableCell>{
                    new HtmlTableCell(App.StringResourcesService["totlSites"], 8, "total"),
                    new HtmlTableCell(SelectedSites.Count.ToString(), false, 0, "total") });
                table.Style = "border-collapse: collapse; width: 100%;";
                html += table.GetHtmlTable();
                html += HtmlGenerator.CloseHtml();
                SaveFileAsync(html);
            }
            else
            {
                ((InputElement)UserControl).Cursor = new Cursor(StandardCursorType.Arrow);
                CanCreateReport = true;
                MessageBoxControl.MB.ShowAsync(App.StringResourcesService["selectAtLeastOneSite"], App.StringResourcesService["sitesCommunicationReport"],
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private string CalculateArms(List<SiteModel> sites)
        {
            return sites.Where(t => t.Affects.Any(t2 => t2.Class == 4 && t2.Active == 1)).Count().ToString();
        }

        private string CalculateDisarms(List<SiteModel> sites)
        {
            return sites.Where(t => t.Affects.All(t2 => t2.Class != 4 || t2.Active != 1)).Count().ToString();
        }

        private string CalculateAlarmed(List<SiteModel> sites)
        {
            return sites.Where(t => t.Affects.Any(t2 => (t2.Class == 0 || t2.Class == 1) && t2.Active == 1)).Count().ToString();
        }

        private string CalculateCrashed(List<SiteModel> sites)
        {
            return sites.Where(t => t.Affects.Any(t2 => t2.Class == 2 && t2.Active == 1)).Count().ToString();
        }

        public void CheckAllSites()
        {
            // The lambda assigns true and returns true, so All never stops early and visits every
            // visible site. Hidden sites keep their selection.
            FilteredSites.All(s => s.IsSelected = true);
        }

        public void UncheckAllSites()
        {
            foreach (var site in FilteredSites)
                site.IsSelected = false;
        }

        /// <summary>
        /// Runs on the shell's action queue. Every path through it restores the arrow cursor and
        /// CanCreateReport, and only a successful write closes the window.
        /// </summary>
        public void SaveFileAsync(string text)
        {
            App.ShellService.AddAction(new Action(async () =>
            {
                // Colons and slashes in the current time string are replaced with underscores so
                // they cannot act as path separators or invalid name characters.
                string initFileName = $"{App.StringResourcesService["sitesCommunicationReport"]}_{DateTime.Now.ToString().Replace(':', '_').Replace('/', '_')}.{SelectedFormat.FormatString}";
                string result;
                if (App.ConfigurationService.Report_ShowSaveDialog)
                {
                    var saveDialog = new SaveFileDialog
                    {
                        Title = App.StringResourcesService["sitesCommunicationReportSaving"],
                        InitialFileName = initFileName
                    };
                    saveDialog.Filters.Add(new FileDialogFilter
                    {
                        Name = SelectedFormat.FormatString + " report file (*." + SelectedFormat.FormatString + ")",
                        Extensions = { SelectedFormat.FormatString ?? "" }
                    });

                    try
                    {
                        // ShowAsync gives null when the user cancels, which is handled by the
                        // final else branch below. An exception here instead shows an error box
                        // and ends the action.
                        result = await saveDialog.ShowAsync(App.MainWindow);
                    }
                    catch
                    {
                        ((InputElement)UserControl).Cursor = new Cursor(StandardCursorType.Arrow);
                        CanCreateReport = true;
                        MessageBoxControl.MB.ShowAsync(App.StringResourcesService["cantSaveInWindows"], App.StringResourcesService["error"],
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {
                    // Without a dialog, the file goes into a folder named by the "reports" string
                    // resource, resolved against the process's current directory.
                    result = App.StringResourcesService["reports"] + "/";
                    result = Path.GetFullPath(result) + initFileName;
                }
                if (result != null)
                {
                    // The folder is the path with its file-name text removed, keeping the trailing
                    // separator. It is created when missing so the write below can succeed.
                    var folderPath = result.Replace(Path.GetFileName(result), "");
                    try
                    {
                        if (!System.IO.Directory.Exists(folderPath))
                            System.IO.Directory.CreateDirectory(folderPath);
                        // PDF output is converted from the HTML. The html and xls formats both
                        // write the same HTML text, only the extension differs.
                        if (SelectedFormat.FormatString == "pdf")
                            CreatePDF(result, text);
                        else
                            File.WriteAllText(result, text);
                    }
                    catch (Exception ex)
                    {
                        App.LogService.Print(ex);
                        ((InputElement)UserControl).Cursor = new Cursor(StandardCursorType.Arrow);
                        CanCreateReport = true;
                        MessageBoxControl.MB.ShowAsync(ex.Message, App.StringResourcesService["error"],
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    ((InputElement)UserControl).Cursor = new Cursor(StandardCursorType.Arrow);
                    CanCreateReport = true;
                    MessageBoxControl.MB.ShowAsync(App.StringResourcesService["reportSaved"], App.StringResourcesService["sitesCommunicationReport"],
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    // On Windows, Explorer opens with the new file selected. Elsewhere the folder
                    // is opened through the shell, and a failure there is only logged, since the
                    // file is already saved.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        var argument = " /select, " + result;
                        Process.Start("explorer.exe", argument);
                    }
                    else
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo(folderPath) { UseShellExecute = true });
                        }
                        catch (Exception ex)
                        {
                            App.LogService.Print(ex);
                        }
                    }
                    // Closing also unsubscribes from the response service through Dispose.
                    Close();
                }
                else
                {
                    ((InputElement)UserControl).Cursor = new Cursor(StandardCursorType.Arrow);
                    CanCreateReport = true;
                }
            }));
        }

        /// <summary>
        /// Converts the report HTML to a landscape colour PDF with a page counter in the header,
        /// then writes it to result, replacing any existing file.
        /// </summary>
        public void CreatePDF(string result, string text)
        {
            var converter = new WkHtmlToPdfDotNet.BasicConverter(new WkHtmlToPdfDotNet.PdfTools());
            var doc = new WkHtmlToPdfDotNet.HtmlToPdfDocument
            {
                GlobalSettings = {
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
                        WebSettings = { DefaultEncoding = "utf-8" },
                        HeaderSettings = { FontSize = 9, Right = "Page [page] of [toPage]", Line = true, Spacing = 2.812 }
                    }
                }
            };

            // Conversion runs synchronously, so a large report holds the shell action until it
            // finishes.
            byte[] pdf = converter.Convert(doc);
            converter.Dispose();
            File.WriteAllBytes(result, pdf);
        }

        /// <summary>
        /// Dispose runs first, so no further responses reach the handler while the window closes.
        /// The window is closed only when UserControl is a SitesCommunicationReportWindow.
        /// </summary>
        public void Close()
        {
            Dispose();
            (UserControl as SitesCommunicationReportWindow)?.Close();
        }

        /// <summary>
        /// Removes only the response subscription. Calling it more than once has no further effect
        /// beyond removing a handler that is no longer attached.
        /// </summary>
        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
    }
}
