/*
 * Builds a report of communication-loss periods (LAN, GSM and offline) for chosen sites over a
 * date window and saves it as an HTML, XLS or PDF file. The constructor loads sites and filter
 * options from App.DataService, and filter and search calls narrow FilteredSites, which is the
 * list the user ticks. Apply queues one event-journal request per site and loss type, and
 * ResponseService_AfterResponseHandled collects each reply and sends the next request until none
 * remain. It then runs CreateReport, which pairs start and end events into periods, renders an
 * HTML table with per-device and overall statistics and bar diagrams, and hands the HTML to
 * SaveFileAsync. Saving closes the window, and Dispose unsubscribes from the response event.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ArmCross.Models;
using ArmCross.Models.ReportFileModel;
using ArmCross.Models.SelectableItemModel;
using ArmCross.Models.SiteFilterModels;
using ArmCross.Services;
using ArmCross.Views.Reports;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.HtmlUtils;
using ArmCross.Utils.TimeUtils;
using ArmCross.Views;
using FastReport.Export.PdfSimple;
using FastReport;
using FastReport.Export.Html;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Cursor = Avalonia.Input.Cursor;
using Avalonia.VisualTree;
using ArmCross.Utils.ErrorHandler;
using Avalonia.Animation;
using DynamicData;
using WkHtmlToPdfDotNet;

namespace ArmCross.ViewModels
{
    /// <summary>
    /// The view model subscribes to App.ResponseService in its constructor, so Close or Dispose
    /// must run to detach the handler when the window goes away.
    /// </summary>
    public class CommunicationLossReportViewModel : ViewModelBase, IDisposable
    {
        #region Переменные
        /// <summary>
        /// Backing field for FilteredSites; the whole collection is replaced, not edited, whenever
        /// filters or search change.
        /// </summary>
        private ObservableCollection<SelectableItemModel<SiteModel>> filteredSites;
        /// <summary>
        /// Holds every site from App.DataService wrapped with a selection flag, built once in the
        /// constructor; filtering never removes items from it.
        /// </summary>
        public ObservableCollection<SelectableItemModel<SiteModel>> Sites { get; set; }
        /// <summary>
        /// Replacing the collection also raises SitesCount, because the count label binds to a
        /// value computed from the current collection instance.
        /// </summary>
        public ObservableCollection<SelectableItemModel<SiteModel>> FilteredSites { get => filteredSites; set { this.RaiseAndSetIfChanged(ref filteredSites, value); this.RaisePropertyChanged(nameof(SitesCount)); } }
        public String SitesCount => FilteredSites.Count.ToString();
        public ObservableCollection<SelectableItemModel<SiteModel>> SelectedSites { get; set; }
        /// <summary>
        /// The three export choices; the file extension comes from the second argument, and the
        /// constructor selects the first entry (HTML) by default.
        /// </summary>
        public ObservableCollection<ReportFileModel> Format { get; set; } = new ObservableCollection<ReportFileModel>(
           new List<ReportFileModel>() { new ReportFileModel(App.StringResourcesService[StringResources.HTML_FORMAT], "html"),
                new ReportFileModel(App.StringResourcesService[StringResources.XLS_FORMAT], "xls"), new ReportFileModel(App.StringResourcesService[StringResources.PDF_FORMAT], "pdf")});

        private ReportFileModel selectedFormat;
        public ReportFileModel SelectedFormat
        {
            get => selectedFormat;
            set => this.RaiseAndSetIfChanged(ref selectedFormat, value);
        }

        private DateTime startDate;
        public DateTime StartDate { get => startDate; set => this.RaiseAndSetIfChanged(ref startDate, value); }

        private DateTime endDate;
        /// <summary>
        /// Every assignment moves the value forward by one day minus one second, so a midnight date
        /// becomes 23:59:59 of that same day and the window covers the whole last day.
        /// </summary>
        public DateTime EndDate { get => endDate; set { value = value.AddDays(1); value = value.AddSeconds(-1); this.RaiseAndSetIfChanged(ref endDate, value); } }

        /// <summary>
        /// The three event collections are recreated in Apply for each run and filled by the
        /// response handler as replies arrive.
        /// </summary>
        public ObservableCollection<EventModel> LanLossEventsForReport { get; set; }
        public ObservableCollection<EventModel> GsmLossEventsForReport { get; set; }
        public ObservableCollection<EventModel> OfflineEventsForReport { get; set; }
        /// <summary>
        /// Maps each loss type to the same collection instance as the matching property, so
        /// CreateReport can walk all three types in a single loop.
        /// </summary>
        private Dictionary<LossType, ObservableCollection<EventModel>> Losses { get; set; }


        private bool isSiteTypesFilterVisible;
        public bool IsSiteTypesFilterVisible { get => isSiteTypesFilterVisible; set => this.RaiseAndSetIfChanged(ref isSiteTypesFilterVisible, value); }

        private bool isSiteCategoryFilterVisible;
        public bool IsSiteCategoryFilterVisible { get => isSiteCategoryFilterVisible; set => this.RaiseAndSetIfChanged(ref isSiteCategoryFilterVisible, value); }

        private bool isDeployFilterVisible;
        public bool IsDeployFilterVisible { get => isDeployFilterVisible; set => this.RaiseAndSetIfChanged(ref isDeployFilterVisible, value); }

        private bool isDistrictFilterVisible;
        public bool IsDistrictFilterVisible { get => isDistrictFilterVisible; set => this.RaiseAndSetIfChanged(ref isDistrictFilterVisible, value); }

        private ObservableCollection<SiteFilterModel> siteTypesFilters;
        public ObservableCollection<SiteFilterModel> SiteTypesFilters { get => siteTypesFilters; set => this.RaiseAndSetIfChanged(ref siteTypesFilters, value); }

        private ObservableCollection<SiteFilterModel> siteCategoryFilters;
        public ObservableCollection<SiteFilterModel> SiteCategoryFilters { get => siteCategoryFilters; set => this.RaiseAndSetIfChanged(ref siteCategoryFilters, value); }

        private ObservableCollection<SiteFilterModel> deployFilters;
        public ObservableCollection<SiteFilterModel> DeployFilters { get => deployFilters; set => this.RaiseAndSetIfChanged(ref deployFilters, value); }

        private ObservableCollection<SiteFilterModel> districtFilters;
        public ObservableCollection<SiteFilterModel> DistrictFilters { get => districtFilters; set => this.RaiseAndSetIfChanged(ref districtFilters, value); }

        /// <summary>
        /// Holds the filter chips the user has turned on; DeleteFilter and ChangeFilterSelection
        /// keep it in step with each filter's IsSelected flag.
        /// </summary>
        private ObservableCollection<SiteFilterModel> selectedFilters;
        public ObservableCollection<SiteFilterModel> SelectedFilters { get => selectedFilters; set => this.RaiseAndSetIfChanged(ref selectedFilters, value); }

        /// <summary>
        /// When true, the rows of each device in the report are sorted by loss type instead of by
        /// start time.
        /// </summary>
        private bool orderByType = false;
        public bool OrderByType { get => orderByType; set => this.RaiseAndSetIfChanged(ref orderByType, value); }

        /// <summary>
        /// Set to false while requests and report building run, and back to true on every error or
        /// cancel path so the user can try again.
        /// </summary>
        private bool canCreateReport;
        public bool CanCreateReport { get => canCreateReport; set => this.RaiseAndSetIfChanged(ref canCreateReport, value); }

        private string searchString;
        public string SearchString
        {
            get => searchString;
            // Each keystroke reruns Search on the current filter result, so search always narrows
            // the filtered list and never the full site list.
            set
            {
                this.RaiseAndSetIfChanged(ref searchString, value);
                Search(value);
            }
        }

        private DateTime _startDateDeploy;
        public DateTime StartDateDeploy { get => _startDateDeploy; set => this.RaiseAndSetIfChanged(ref _startDateDeploy, value); }

        private DateTime endDateDeploy;
        /// <summary>
        /// Same end-of-day shift as EndDate: a midnight value becomes 23:59:59 of that day, so the
        /// deploy range includes the whole last day.
        /// </summary>
        public DateTime EndDateDeploy { get => endDateDeploy; set { value = value.AddDays(1); value = value.AddSeconds(-1); this.RaiseAndSetIfChanged(ref endDateDeploy, value); } }

        /// <summary>
        /// True only when every site is ticked and no filter chip is active.
        /// </summary>
        public bool AllSites { get => Sites.All(s => s.IsSelected) && SelectedFilters.Count == 0; }
        /// <summary>
        /// The result of the last AcceptFilter run before search is applied; Search reads it as its
        /// source list.
        /// </summary>
        private ObservableCollection<SelectableItemModel<SiteModel>> onlyFilteredSites;
        /// <summary>
        /// Id of the request in flight; replies with any other id are ignored, and it becomes null
        /// once MakeNextRequest finds nothing left to ask for.
        /// </summary>
        private uint? reqId;
        /// <summary>
        /// Queues of site ids still to request for each loss type; MakeNextRequest takes from the
        /// front, LAN first, then GSM, then offline.
        /// </summary>
        private List<int> sitesToRequestLan;
        private List<int> sitesToRequestGsm;
        private List<int> sitesToRequestOffline;
        /// <summary>
        /// Records which loss type the request in flight belongs to, so the response handler knows
        /// which collection receives the parsed events.
        /// </summary>
        private LossType currentLossEvents;
        /// <summary>
        /// Periods built by CreateReport, each tied to a site, a device and a loss type.
        /// </summary>
        private List<ComunicationLossPeriod> lossPeriods;
        /// <summary>
        /// Added to an event's Localtime for LAN and GSM events before that time is converted as a
        /// Unix timestamp; offline events use Time as is.
        /// </summary>
        private const int XPR_TIMEZERO = 978307200;
        #endregion

        #region Инициализация
        /// <summary>
        /// Fills Sites and FilteredSites with the same wrapper objects, so ticking an item in the
        /// filtered view also ticks it in Sites, and builds the filter option lists from the data.
        /// </summary>
        public CommunicationLossReportViewModel()
        {
            App.LogService.Print("Creating", StringResources.COMMUNICATION_LOSS_REPORT_VIEW_MODEL);

            Sites = new ObservableCollection<SelectableItemModel<SiteModel>>();
            FilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();
            SiteTypesFilters = new ObservableCollection<SiteFilterModel>();
            SiteCategoryFilters = new ObservableCollection<SiteFilterModel>();
            DeployFilters = new ObservableCollection<SiteFilterModel>();
            DistrictFilters = new ObservableCollection<SiteFilterModel>();
            // The deploy range defaults to the start of yesterday through the end of today, after
            // the EndDateDeploy setter shift.
            StartDateDeploy = DateTime.Today.AddDays(-1);
            EndDateDeploy = DateTime.Today;
            SelectedFilters = new ObservableCollection<SiteFilterModel>();
            SelectedFormat = Format.FirstOrDefault();

            // From here on every handled response reaches this instance until Dispose detaches the
            // handler.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;

            foreach (var district in App.DataService.Districts)
            {
                // Null entries in the district list are skipped; each remaining district becomes a
                // filter keyed by its Id.
                if (district != null)
                    DistrictFilters.Add(new SiteFilterModel() { Name = district.Name, SiteFilterType = SiteFilterTypes.District, Value = district.Id });
            }

            // A single deploy filter is created; its Value is not used by AcceptFilter, which
            // checks the deploy date range whenever this filter is selected.
            DeployFilters.Add(new SiteFilterModel() { SiteFilterType = SiteFilterTypes.Deploy, Name = App.StringResourcesService[StringResources.TIME], Value = 1, IsSelected = false });

            foreach (var site in App.DataService.Sites)
            {
                SelectableItemModel<SiteModel> selectableSite = new SelectableItemModel<SiteModel>() { IsSelected = false, Item = site, IsVisible = true, Label = site.Name };
                Sites.Add(selectableSite);
                FilteredSites.Add(selectableSite);

                // Only one filter is created per distinct type value, so sites that share a type
                // share one filter entry.
                if (!SiteTypesFilters.Any(f => f.Value == site.Type))
                {
                    // Value 0 gets the empty-type label; other values take the matching directory
                    // entry's text, and the unknown-type label is used when no entry matches.
                    string filterName = (site.Type == 0 ? App.StringResourcesService[StringResources.EMPTY_TYPE]
                                          : App.DataService.Directories.FirstOrDefault(r => r.Id == site.Type)?.ToString())
                                        ?? App.StringResourcesService[StringResources.UNKNOWN_TYPE];
                    SiteTypesFilters.Add(new SiteFilterModel() { SiteFilterType = SiteFilterTypes.SiteType, Name = filterName.ToString(), Value = site.Type, IsSelected = false });
                }

                if (!SiteCategoryFilters.Any(f => f.Value == site.Category))
                {
                    // Same naming rule as for types: 0 gets the empty-category label, an unmatched
                    // id gets the unknown label.
                    string filterName = (site.Category == 0 ? App.StringResourcesService[StringResources.EMPTY_CATEGORY]
                                          : App.DataService.Directories.FirstOrDefault(r => r.Id == site.Category)?.ToString())
                                        ?? App.StringResourcesService[StringResources.UNKNOWN_N];
                    SiteCategoryFilters.Add(new SiteFilterModel() { SiteFilterType = SiteFilterTypes.SiteCategory, Name = filterName.ToString(), Value = site.Category, IsSelected = false });
                }
            }

            // The report window defaults to the start of yesterday through 23:59:59 today, because
            // the EndDate setter shifts midnight to the end of the day.
            StartDate = DateTime.Today.AddDays(-1);
            EndDate = DateTime.Today;
            CanCreateReport = true;
            App.LogService.Print("Created", StringResources.COMMUNICATION_LOSS_REPORT_VIEW_MODEL);

        }
        #endregion Инициализация

        #region Методы

        #region Обработка события
        /// <summary>
        /// Drives the request chain: each accepted reply stores its events, then fires the next
        /// request, and when no request remains it queues CreateReport on the shell.
        /// </summary>
        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            switch (response.Query)
            {
                case StringResources.EVENTS_REPORT:
                    try
                    {
                        // Replies to other requests or other windows carry a different id and fall
                        // through untouched.
                        if (response.Id == reqId)
                        {
                            if (response.Result > 0)
                            {
                                // A positive result with no events still advances the chain, so a
                                // site with no losses does not stall the sequence.
                                var events = EventModel.ParseModels(packet);
                                if (events != null && events.Count > 0)
                                {
                                    // currentLossEvents still names the type of this reply here,
                                    // because MakeNextRequest, which overwrites it, runs only
                                    // after the events are stored.
                                    switch (currentLossEvents)
                                    {
                                        case LossType.LAN:
                                            LanLossEventsForReport.AddRange(events);
                                            break;
                                        case LossType.GSM:
                                            GsmLossEventsForReport.AddRange(events);
                                            break;
                                        case LossType.OFFLINE:
                                            OfflineEventsForReport.AddRange(events);
                                            break;
                                    }
                                }

                                // The returned id replaces reqId, so only the reply to this new
                                // request is accepted next.
                                reqId = MakeNextRequest();
                                if (reqId == null)
                                {
                                    // CreateReport is queued through App.ShellService rather than
                                    // called directly.
                                    App.ShellService.AddAction(() => CreateReport());
                                }
                            }
                            else
                            {
                                ((InputElement)UserControl).Cursor = new Cursor(StandardCursorType.Arrow);
                                // A zero or negative result stops the chain: the cursor is
                                // restored, the button is re-enabled and the error text built from
                                // the result code is logged and shown.
                                CanCreateReport = true;
                                App.ShellService.AddAction(() =>
                                {
                                    string error = $"{App.StringResourcesService[StringResources.ERROR_WHILE_RECEIVING_EVENTS]}. {App.StringResourcesService[StringResources.ERROR]}: {ErrorHandler.GetErrorMessage(response.Result)}";
                                    App.LogService.Print(error, StringResources.COMMUNICATION_LOSS_REPORT_VIEW_MODEL);
                                    MB.Show(error, App.StringResourcesService[StringResources.ERROR], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as CommunicationLossReportWindow);
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception while parsing or storing also stops the chain and
                        // re-enables report creation; the exception is only logged.
                        App.ShellService.AddAction(() => ((InputElement)UserControl).Cursor = new Cursor(StandardCursorType.Arrow));
                        CanCreateReport = true;
                        App.LogService.Print(ex);
                    }
                    break;
            }
        }
        #endregion

        #region Фильтры
        /// <summary>
        /// Closes every filter popup at once.
        /// </summary>
        public void HideAllFilters()
        {
            IsSiteTypesFilterVisible = false;
            IsSiteCategoryFilterVisible = false;
            IsDeployFilterVisible = false;
            IsDistrictFilterVisible = false;
        }

        /// <summary>
        /// The four Show methods follow one pattern: close the other three popups and toggle this
        /// one, so at most one popup is open at a time.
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
        /// Removing a chip unticks its filter first, so AcceptFilter, which reads the IsSelected
        /// flags, no longer applies it.
        /// </summary>
        public void DeleteFilter(SiteFilterModel filter)
        {
            filter.IsSelected = false;
            SelectedFilters.Remove(filter);
            AcceptFilter();
        }

        /// <summary>
        /// Called after the filter's IsSelected flag has already changed; the chip list follows
        /// that flag and the site list is rebuilt.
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
        /// Renames the deploy filter to show the chosen range, marks it selected, adds it as a chip
        /// and reapplies the filters.
        /// </summary>
        public void ChangeDeploySelection(SiteFilterModel filter)
        {

            // When the start is after the end, the start moves back only one day, so a larger
            // inversion is still left inverted.
            if (StartDateDeploy > EndDateDeploy)
                StartDateDeploy = StartDateDeploy.AddDays(-1);

            // The chip label shows the range as day.month.two-digit-year for both ends.
            filter.Name = $"{StartDateDeploy:dd.MM.yy} - {EndDateDeploy:dd.MM.yy}";
            filter.IsSelected = true;
            SelectedFilters.Add(filter);
            AcceptFilter();
        }

        /// <summary>
        /// Rebuilds onlyFilteredSites from all Sites. Within one filter group any selected value
        /// matches (OR), across groups every group with a selection must match (AND), and a group
        /// with nothing selected does not restrict. For example, with types A and B and district D
        /// selected, a site passes only if its type is A or B and its district is D.
        /// </summary>
        public void AcceptFilter()
        {
            onlyFilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();

            foreach (var site in Sites)
            {
                bool add = true;

                // The outer Any check makes an unused group pass all sites, instead of rejecting
                // every site because no selected filter matches.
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
                        // DeployTime is read as a Unix timestamp; the false argument selects one
                        // of the conversion modes of the UnixTimestampToDateTime helper.
                        var siteDeploy = ((long)site.Item.DeployTime).UnixTimestampToDateTime(false);
                        // The range check uses StartDateDeploy and EndDateDeploy for every
                        // selected deploy filter, so the filter's own Value plays no part.
                        if (!DeployFilters.Any(cf => siteDeploy >= StartDateDeploy && siteDeploy <= EndDateDeploy && cf.IsSelected))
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
                    onlyFilteredSites.Add(site);
            }

            // With search text present, Search applies it to the new filter result; otherwise the
            // filter result is shown directly.
            if (!string.IsNullOrWhiteSpace(SearchString))
                Search(SearchString);
            else
                FilteredSites = onlyFilteredSites;
        }

        #endregion

        #region Вкл/выкл всех объектов
        public void CheckAllSites()
        {
            // All runs the assignment on each item in turn, and since the assignment evaluates to
            // true it never stops early, so every visible site is ticked.
            FilteredSites.All(s => s.IsSelected = true);
        }

        public void UncheckAllSites()
        {
            // Only sites currently visible are unticked; sites hidden by filters or search keep
            // their state.
            foreach (var site in FilteredSites)
                site.IsSelected = false;
        }
        #endregion

        #region Поиск объекта
        /// <summary>
        /// Rebuilds FilteredSites from onlyFilteredSites, keeping items whose name (ignoring case),
        /// numeric id or any device account contains the text. For example, searching "12" matches
        /// a site with Id 312 and a site whose device account is 1205.
        /// </summary>
        private void Search(string searchLine)
        {
            // Before any filter has run there is no filter result yet, so the current visible list
            // is copied as the source.
            if (onlyFilteredSites == null)
            {
                onlyFilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();
                foreach (var item in FilteredSites)
                    onlyFilteredSites.Add(item);
            }
            // A new collection is assigned before filling, so the setter raises change
            // notifications once and the old list instance is left intact.
            FilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();
            if (string.IsNullOrWhiteSpace(searchLine))
            {
                foreach (var item in onlyFilteredSites)
                    FilteredSites.Add(item);
            }
            else
            {
                // Only the name is lowercased before matching; id and account digits have no case,
                // so lowering the search text is enough for them.
                string lowSearchLine = searchLine.ToLower();
                foreach (var item in onlyFilteredSites)
                {
                    if (item.Item.Name.ToLower().Contains(lowSearchLine) ||
                        item.Item.Id.ToString().Contains(lowSearchLine) ||
                        (item.Item.Devices != null && item.Item.Devices.Count > 0 && item.Item.Devices.Any(d => d.Account.ToString().Contains(lowSearchLine))))
                        FilteredSites.Add(item);
                }
            }

            // Raised again after filling, because the setter fired while the new collection was
            // still empty.
            this.RaisePropertyChanged(nameof(SitesCount));
        }
        #endregion

        #region Подготовка отчета
        /// <summary>
        /// Starts a report run: it resets the event collections and request queues for the ticked
        /// sites and sends the first request. The rest of the work continues in the response
        /// handler.
        /// </summary>
        public async void Apply()
        {
            App.LogService.Print("Starting event requests", StringResources.COMMUNICATION_LOSS_REPORT);
            ((InputElement)UserControl).Cursor = new Cursor(StandardCursorType.Wait);
            // Disables report creation so a second run cannot start while replies for this one are
            // still arriving.
            CanCreateReport = false;

            // The query is evaluated again at each use, so it always reflects the current tick
            // state of FilteredSites.
            var selectedSites = FilteredSites.Where(fs => fs.IsSelected == true);

            if (selectedSites.Count() > 0)
            {
                LanLossEventsForReport = new ObservableCollection<EventModel>();
                GsmLossEventsForReport = new ObservableCollection<EventModel>();
                OfflineEventsForReport = new ObservableCollection<EventModel>();
                Losses = new Dictionary<LossType, ObservableCollection<EventModel>>();
                Losses.Add(LossType.LAN, LanLossEventsForReport);
                Losses.Add(LossType.GSM, GsmLossEventsForReport);
                Losses.Add(LossType.OFFLINE, OfflineEventsForReport);

                sitesToRequestLan = new List<int>();
                sitesToRequestGsm = new List<int>();
                sitesToRequestOffline = new List<int>();
                // With only some sites ticked, each loss type gets one request per site; with
                // every site ticked, each type gets a single request with -1 in place of a site
                // id. For example, two ticked sites out of ten give six requests, while all ten
                // ticked give three.
                if (selectedSites.Count() < Sites.Count)
                {
                    foreach (var site in selectedSites)
                    {
                        sitesToRequestLan.Add(site.Item.Id);
                        sitesToRequestGsm.Add(site.Item.Id);
                        sitesToRequestOffline.Add(site.Item.Id);
                    }
                }
                else
                {
                    sitesToRequestLan.Add(-1);
                    sitesToRequestGsm.Add(-1);
                    sitesToRequestOffline.Add(-1);
                }

                // Only the first request is sent here; each reply triggers the next one.
                reqId = MakeNextRequest();
            }
            else
            {
                ((InputElement)UserControl).Cursor = new Cursor(StandardCursorType.Arrow);
                CanCreateReport = true;
                App.LogService.Print("No sites selected", StringResources.COMMUNICATION_LOSS_REPORT);
                // The message box result is ignored; it is awaited only to show the warning.
                _ = await MB.Show(App.StringResourcesService[StringResources.SELECT_AT_LEAST_ONE_SITE],
                App.StringResourcesService[StringResources.COMMUNICATION_LOSS_REPORT],
                MessageBoxButton.OK, MessageBoxImage.Exclamation, UserControl as CommunicationLossReportWindow);
            }
        }

        /// <summary>
        /// Takes the next site id from the first non-empty queue, in the order LAN, GSM, offline,
        /// sets currentLossEvents to match, and sends one event-journal request with type-specific
        /// numeric arguments. Returns the request id, or null when all three queues are empty.
        /// </summary>
        private uint? MakeNextRequest()
        {
            int start = 0, count = 0, id = -1;
            int site;
            // The null-conditional checks let this run before Apply has ever created the queues,
            // returning null in that case.
            if (sitesToRequestLan?.Count > 0)
            {
                site = sitesToRequestLan.First();
                sitesToRequestLan.Remove(site);
                start = 7;
                count = 1;
                id = 22;
                currentLossEvents = LossType.LAN;
            }
            else if (sitesToRequestGsm?.Count > 0)
            {
                site = sitesToRequestGsm.First();
                sitesToRequestGsm.Remove(site);
                start = 7;
                count = 1;
                id = 21;
                currentLossEvents = LossType.GSM;
            }
            else if (sitesToRequestOffline?.Count > 0)
            {
                site = sitesToRequestOffline.First();
                sitesToRequestOffline.Remove(site);
                start = 2;
                count = 3;
                id = 8;
                currentLossEvents = LossType.OFFLINE;
            }
            else
                return null;

            // The same window, StartDate to EndDate, is used for every request; -1 is passed for
            // the last two arguments.
            return App.RequestService.EventJournalReportRequest(StartDate.DateTimeToUnixTimestamp(true), EndDate.DateTimeToUnixTimestamp(true), site, start, count, id, -1, -1);
        }

        /// <summary>
        /// Turns the collected events into loss periods, sorts them, and renders an HTML table,
        /// then passes it to SaveFileAsync. Periods are built per selected site and loss type,
        /// while the rows and statistics are grouped per site and device. Any exception restores
        /// the cursor, re-enables creation and shows a build error.
        /// </summary>
        private void CreateReport()
        {
            App.LogService.Print("Start creating report", StringResources.COMMUNICATION_LOSS_REPORT);
            try
            {
                lossPeriods = new List<ComunicationLossPeriod>();

                // Evaluated against FilteredSites now, so the report covers the sites ticked and
                // visible when this runs.
                var selectedSites = FilteredSites.Where(fs => fs.IsSelected == true);
                foreach (var site in selectedSites)
                {
                    foreach (var item in Losses)
                    {
                        // Events of one type for this site are sorted by Time then Id, and pairing
                        // runs over all of them together, whichever device they carry.
                        var sitesLosses = ((ObservableCollection<EventModel>)item.Value).Where(e => e.Sites.Any(s => s == site.Item)).OrderBy(e => e.Time).ThenBy(e => e.Id).ToList();
                        if (sitesLosses.Count > 0)
                        {
                            ComunicationLossPeriod elp = null;
                            // An end event (Active 0) at the head has no start in the window, so
                            // the loss is taken to run from StartDate to that event. For example,
                            // events at t=10 (0), t=20 (1), t=35 (0) and t=50 (1) give periods
                            // StartDate to 10, 20 to 35, and 50 to the window end.
                            if (sitesLosses.First().Active == 0)
                            {
                                elp = new ComunicationLossPeriod() { StartOfLoss = StartDate, EndOfLoss = (item.Key == LossType.OFFLINE ? sitesLosses.First().Time : (sitesLosses.First().Localtime + XPR_TIMEZERO)).UnixTimestampToDateTime(), SiteName = site.Item.Name, SiteId = site.Item.Id, DeviceId = sitesLosses.First().DeviceId, LossType = item.Key, DeviceIndNum = sitesLosses.First().DeviceAccount.ToString() };
                                elp.DurationOfLoss = elp.EndOfLoss - elp.StartOfLoss;
                                lossPeriods.Add(elp);
                                elp = null;
                                sitesLosses.RemoveAt(0);
                            }

                            foreach (var device in sitesLosses)
                            {
                                // A start event opens a period; if another start comes before an
                                // end, the new one replaces the open period and the earlier one is
                                // dropped.
                                if (device.Active == 1)
                                {
                                    elp = new ComunicationLossPeriod() { StartOfLoss = (item.Key == LossType.OFFLINE ? device.Time : (device.Localtime + XPR_TIMEZERO)).UnixTimestampToDateTime(), LossType = item.Key, SiteId = site.Item.Id, DeviceId = device.DeviceId, DeviceIndNum = device.DeviceAccount.ToString(), SiteName = site.Item.Name };
                                }
                                else if (device.Active == 0)
                                {
                                    // An end event with no open period is ignored.
                                    if (elp != null)
                                    {
                                        elp.EndOfLoss = (item.Key == LossType.OFFLINE ? device.Time : (device.Localtime + XPR_TIMEZERO)).UnixTimestampToDateTime();
                                        elp.DurationOfLoss = elp.EndOfLoss - elp.StartOfLoss;
                                        lossPeriods.Add(elp);
                                        elp = null;
                                    }
                                }
                            }
                            // A period still open after the last event is closed at the window
                            // end, or at the current time if the window has not ended yet, and
                            // marked Continuous so the diagram draws no gap after it.
                            if (elp != null)
                            {
                                if (DateTime.Now > EndDate)
                                    elp.EndOfLoss = EndDate;
                                else
                                    elp.EndOfLoss = DateTime.Now;
                                elp.DurationOfLoss = elp.EndOfLoss - elp.StartOfLoss;
                                elp.Continuous = true;
                                lossPeriods.Add(elp);
                                elp = null;
                            }
                        }
                    }
                }

                // Sorting by start then end gives every later grouping, and each diagram, its
                // periods in chronological order.
                lossPeriods = lossPeriods.OrderBy(lp => lp.StartOfLoss).ThenBy(lp => lp.EndOfLoss).ToList();

                string htmlReport = "";
                // Style rules for the table, the total rows and the diagram bars; the class names
                // here must match those used by the cells and by CreateDiagram.
                HtmlStyle style = new HtmlStyle();
                style.ElementsStyles.Add("th", "background-color: lightgray; word-break: break-word; padding: 3pt;");
                style.ElementsStyles.Add("td", "padding: 3pt;");
                style.ElementsStyles.Add("caption", "margin-bottom: 10;");
                style.ClassesStyles.Add("total", "background-color: lightgray; font-weight: bold;");
                style.ClassesStyles.Add("total-center", "background-color: lightgray; font-weight: bold; text-align: center; font-size: 22;");
                style.ClassesStyles.Add("site_header", "background-color: lightgray; font-weight: bold; text-align: center;");
                style.ClassesStyles.Add("diagram", "font-weight: bold; word-break: break-all; line-height: 1.4;");
                style.ClassesStyles.Add("diagram-inside", "display:flex;border-radius: 5px;height: 6;overflow: hidden;");
                style.ClassesStyles.Add("diagram-outside", "padding: 1px;border: 1px solid lightgray;border-radius: 5px;");
                style.ElementsStyles.Add("mark", "background-color: lightgray;");
                htmlReport += HtmlGenerator.InitHtml(App.StringResourcesService[StringResources.COMMUNICATION_LOSS_REPORT], style.GetHtmlStyle());
                // The caption shows the report title and the window, with each end as a short date
                // plus short time.
                HtmlTable table = new HtmlTable($"<strong>{App.StringResourcesService[StringResources.COMMUNICATION_LOSS_REPORT]} {string.Format(App.StringResourcesService[StringResources.FROM_DATE_TO_DATE], StartDate.ToShortDateString() + " " + StartDate.ToShortTimeString(), EndDate.ToShortDateString() + " " + EndDate.ToShortTimeString())}</strong>", 1);
                HtmlTableRow headerRow = new HtmlTableRow(true);
                headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService[StringResources.SEQUENTIAL_NUMBER_SHORT], false, 0, ""));
                headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService[StringResources.SITE], false, 0, ""));
                headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService[StringResources.DEVICE_CN_SLASH], false, 0, ""));
                headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService[StringResources.LOSS_START_TIME], false, 0, ""));
                headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService[StringResources.LOSS_END_TIME], false, 0, ""));
                headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService[StringResources.LOSS_DURATION], false, 0, ""));
                headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService[StringResources.LOSS_TYPE], false, 0, ""));
                table.Rows.Add(headerRow);
                // Totals across every site and device; lossTotalCount also serves as the running
                // row number.
                int shortLossTotalCount = 0, longLossTotalCount = 0, lossTotalCount = 0;

                int shortLossCount = 0, longLossCount = 0;
                // Counts per loss type across all periods, used as divisors for the overall
                // averages.
                int lanLossTypeLossesCount = lossPeriods.Where(lp => lp.LossType == LossType.LAN).Count(), gsmLossTypeLossesCount = lossPeriods.Where(lp => lp.LossType == LossType.GSM).Count(), offlineLossTypeLossesCount = lossPeriods.Where(lp => lp.LossType == LossType.OFFLINE).Count();
                double lanLossAvgPeriod = 0, gsmLossAvgPeriod = 0, offlineLossAvgPeriod = 0;
                double lanLossPeriod = 0, gsmLossPeriod = 0, offlineLossPeriod = 0;

                // For each site, one block of rows is written per device that has at least one
                // period; sites or devices without periods produce no rows.
                foreach (var site in selectedSites)
                {
                    var siteLossPeriods = lossPeriods.Where(slp => slp.SiteId == site.Item.Id);
                    var uniqueDids = siteLossPeriods.Select(l => l.DeviceId).Distinct();
                    foreach (int dev in uniqueDids)
                    {
                        shortLossCount = 0;
                        longLossCount = 0;
                        offlineLossPeriod = 0;
                        gsmLossPeriod = 0;
                        lanLossPeriod = 0;
                        // The query is deferred, so the OrderBy below and the later counts all
                        // work on the same set of this device's periods.
                        var tv = siteLossPeriods.Where(lp => lp.SiteId == site.Item.Id && lp.DeviceId == dev);
                        var deviceIndNum = tv.First().DeviceIndNum;
                        table.AddRow(new List<HtmlTableCell>() { new HtmlTableCell(site.Item.Name + " - " + deviceIndNum, 7, "site_header") });
                        if (OrderByType)
                            tv = tv.OrderBy(lp => lp.LossType);
                        foreach (var lp in tv)
                        {
                            HtmlTableRow row;
                            // Losses of ten minutes or less count as short, longer ones as long;
                            // minutes are also summed per loss type for the averages.
                            if (lp.DurationOfLoss != null)
                            {
                                if (lp.DurationOfLoss.Value.TotalMinutes <= 10) shortLossCount++;
                                else longLossCount++;
                                switch (lp.LossType)
                                {
                                    case LossType.LAN:
                                        lanLossPeriod += lp.DurationOfLoss.Value.TotalMinutes;
                                        break;
                                    case LossType.GSM:
                                        gsmLossPeriod += lp.DurationOfLoss.Value.TotalMinutes;
                                        break;
                                    case LossType.OFFLINE:
                                        offlineLossPeriod += lp.DurationOfLoss.Value.TotalMinutes;
                                        break;
                                }
                            }
                            else
                            {
                                // With no stored duration, the end is taken as the window end (or
                                // now if earlier) when a start exists, else the stored end, and
                                // the start falls back to StartDate.
                                var duration = ((lp.StartOfLoss != null) ? ((DateTime.Now > EndDate) ? EndDate : DateTime.Now) : lp.EndOfLoss.Value) - ((lp.StartOfLoss != null) ? lp.StartOfLoss.Value : StartDate);
                                switch (lp.LossType)
                                {
                                    case LossType.LAN:
                                        lanLossPeriod += duration.TotalMinutes;
                                        break;
                                    case LossType.GSM:
                                        gsmLossPeriod += duration.TotalMinutes;
                                        break;
                                    case LossType.OFFLINE:
                                        offlineLossPeriod += duration.TotalMinutes;
                                        break;
                                }
                                if (duration.TotalMinutes <= 10) shortLossCount++;
                                else longLossCount++;
                            }
                            row = new HtmlTableRow();
                            // The row number runs across the whole table and is not reset per
                            // device.
                            row.Cells.Add(new HtmlTableCell((++lossTotalCount).ToString(), false, 0, ""));
                            row.Cells.Add(new HtmlTableCell(lp.SiteName, false, 0, ""));
                            row.Cells.Add(new HtmlTableCell(lp.DeviceIndNum, false, 0, ""));
                            row.Cells.Add(new HtmlTableCell(lp.StartOfLossStr, false, 0, ""));
                            row.Cells.Add(new HtmlTableCell(lp.EndOfLossStr, false, 0, ""));
                            row.Cells.Add(new HtmlTableCell(lp.DurationStr, false, 0, ""));
                            row.Cells.Add(new HtmlTableCell(lp.LossType.ToString(), false, 0, ""));
                            table.Rows.Add(row);
                        }
                        shortLossTotalCount += shortLossCount;
                        longLossTotalCount += longLossCount;

                        // The overall sums take the device's raw minute totals before the
                        // per-device division below, so the overall average is total minutes
                        // divided by the overall count of that type.
                        lanLossAvgPeriod += lanLossPeriod;
                        gsmLossAvgPeriod += gsmLossPeriod;
                        offlineLossAvgPeriod += offlineLossPeriod;

                        var lanLossesDevicesCount = tv.Where(lp => lp.LossType == LossType.LAN).Count();
                        var gsmLossesDevicesCount = tv.Where(lp => lp.LossType == LossType.GSM).Count();
                        var offlineLossesDevicesCount = tv.Where(lp => lp.LossType == LossType.OFFLINE).Count();

                        // Per-device average: summed minutes divided by that device's count of
                        // that type. For example, LAN losses of 5 and 15 minutes give 10 minutes;
                        // a type with no losses stays at 0.
                        if (lanLossesDevicesCount != 0)
                            lanLossPeriod = lanLossPeriod / lanLossesDevicesCount;
                        if (gsmLossesDevicesCount != 0)
                            gsmLossPeriod = gsmLossPeriod / gsmLossesDevicesCount;
                        if (offlineLossesDevicesCount != 0)
                            offlineLossPeriod = offlineLossPeriod / offlineLossesDevicesCount;

                        TimeSpan lanLossAvgD = TimeSpan.FromMinutes(lanLossPeriod);
                        TimeSpan gsmLossAvgD = TimeSpan.FromMinutes(gsmLossPeriod);
                        TimeSpan offlineLossAvgD = TimeSpan.FromMinutes(offlineLossPeriod);
                        // Each device gets six summary rows; the label cell spans six columns and
                        // the value sits in the seventh, matching the seven header columns.
                        table.AddRow(new List<HtmlTableCell>() { new HtmlTableCell($"{App.StringResourcesService[StringResources.NUMBER_OF_SHORT_LOSSES]} ({site.Item.Name} - {deviceIndNum})", 6, "total"), new HtmlTableCell($"{shortLossCount} шт.", false, 0, "total") });
                        table.AddRow(new List<HtmlTableCell>() { new HtmlTableCell($"{App.StringResourcesService[StringResources.NUMBER_OF_LONG_LOSSES]} ({site.Item.Name} - {deviceIndNum})", 6, "total"), new HtmlTableCell($"{longLossCount} шт.", false, 0, "total") });
                        table.AddRow(new List<HtmlTableCell>() { new HtmlTableCell($"{App.StringResourcesService[StringResources.NUMBER_OF_LOSSES]} ({site.Item.Name} - {deviceIndNum})", 6, "total"), new HtmlTableCell($"{tv.Count()} шт.", false, 0, "total") });
                        table.AddRow(new List<HtmlTableCell>() { new HtmlTableCell($"{App.StringResourcesService[StringResources.AVERAGE_DURATION_LAN_LOSSES]} ({site.Item.Name} - {deviceIndNum})", 6, "total"), new HtmlTableCell(GetTimeFormat(lanLossAvgD), false, 0, "total") });
                        table.AddRow(new List<HtmlTableCell>() { new HtmlTableCell($"{App.StringResourcesService[StringResources.AVERAGE_DURATION_GSM_LOSSES]} ({site.Item.Name} - {deviceIndNum})", 6, "total"), new HtmlTableCell(GetTimeFormat(gsmLossAvgD), false, 0, "total") });
                        table.AddRow(new List<HtmlTableCell>() { new HtmlTableCell($"{App.StringResourcesService[StringResources.AVERAGE_DURATION_OFFLINE_LOSSES]} ({site.Item.Name} - {deviceIndNum})", 6, "total"), new HtmlTableCell(GetTimeFormat(offlineLossAvgD), false, 0, "total") });

                        // Each diagram gets only this device's periods of one type, still in the
                        // chronological order set by the earlier sort.
                        var siteLanLossPeriods = lossPeriods.Where(lp => lp.LossType == LossType.LAN && lp.SiteId == site.Item.Id && lp.DeviceId == dev);
                        var siteGsmLossPeriods = lossPeriods.Where(lp => lp.LossType == LossType.GSM && lp.SiteId == site.Item.Id && lp.DeviceId == dev);
                        var siteOfflineLossPeriods = lossPeriods.Where(lp => lp.LossType == LossType.OFFLINE && lp.SiteId == site.Item.Id && lp.DeviceId == dev);



                        table.AddRow(new List<HtmlTableCell>() { new HtmlTableCell(App.StringResourcesService[StringResources.LAN_LOSS_DIAGRAM], 2, "total"), new HtmlTableCell(CreateDiagram(siteLanLossPeriods), 5, "diagram") });
                        table.AddRow(new List<HtmlTableCell>() { new HtmlTableCell(App.StringResourcesService[StringResources.GSM_LOSS_DIAGRAM], 2, "total"), new HtmlTableCell(CreateDiagram(siteGsmLossPeriods), 5, "diagram") });
                        table.AddRow(new List<HtmlTableCell>() { new HtmlTableCell(App.StringResourcesService[StringResources.OFFLINE_LOSS_DIAGRAM], 2, "total"), new HtmlTableCell(CreateDiagram(siteOfflineLossPeriods), 5, "diagram") });
                    }
                }
                // The overall section is written only when more than one site is ticked; a
                // single-site report ends with that site's per-device rows.
                if (selectedSites != null && selectedSites.Count() > 1)
                {
                    // A type with no periods keeps an average of 0 instead of dividing by zero.
                    if (lanLossTypeLossesCount != 0)
                        lanLossAvgPeriod = lanLossAvgPeriod / lanLossTypeLossesCount;
                    if (gsmLossTypeLossesCount != 0)
                        gsmLossAvgPeriod = gsmLossAvgPeriod / gsmLossTypeLossesCount;
                    if (offlineLossTypeLossesCount != 0)
                        offlineLossAvgPeriod = offlineLossAvgPeriod / offlineLossTypeLossesCount;

                    TimeSpan lanLossAvgTotalD = TimeSpan.FromMinutes(lanLossAvgPeriod);
                    TimeSpan gsmLossAvgTotalD = TimeSpan.FromMinutes(gsmLossAvgPeriod);
                    TimeSpan offlineLossAvgTotalD = TimeSpan.FromMinutes(offlineLossAvgPeriod);

                    table.AddRow(new List<HtmlTableCell>() { new HtmlTableCell(App.StringResourcesService[StringResources.TOTAL_CAPITAL], 7, "total-center") });
                    table.AddRow(new List<HtmlTableCell>() { new HtmlTableCell(App.StringResourcesService[StringResources.TOTAL_NUMBER_OF_SHORT_LOSSES], 6, "total"), new HtmlTableCell($"{shortLossTotalCount} шт.", false, 0, "total") });
                    table.AddRow(new List<HtmlTableCell>() { new HtmlTableCell(App.StringResourcesService[StringResources.TOTAL_NUMBER_OF_LONG_LOSSES], 6, "total"), new HtmlTableCell($"{longLossTotalCount} шт.", false, 0, "total") });
                    table.AddRow(new List<HtmlTableCell>() { new HtmlTableCell(App.StringResourcesService[StringResources.NUMBER_OF_LOSSES], 6, "total"), new HtmlTableCell($"{lossTotalCount} шт.", false, 0, "total") });
                    table.AddRow(new List<HtmlTableCell>() { new HtmlTableCell(App.StringResourcesService[StringResources.AVERAGE_DURATION_ALL_LAN_LOSSES], 6, "total"), new HtmlTableCell(GetTimeFormat(lanLossAvgTotalD), false, 0, "total") });
                    table.AddRow(new List<HtmlTableCell>() { new HtmlTableCell(App.StringResourcesService[StringResources.AVERAGE_DURATION_ALL_GSM_LOSSES], 6, "total"), new HtmlTableCell(GetTimeFormat(gsmLossAvgTotalD), false, 0, "total") });
                    table.AddRow(new List<HtmlTableCell>() { new HtmlTableCell(App.StringResourcesService[StringResources.AVERAGE_DURATION_ALL_OFFLINE_LOSSES], 6, "total"), new HtmlTableCell(GetTimeFormat(offlineLossAvgTotalD), false, 0, "total") });
                }
                // Collapsed borders at full width keep the seven columns aligned across header,
                // data and total rows.
                table.Style = "border-collapse: collapse; width: 100%;";
                htmlReport += table.GetHtmlTable();
                htmlReport += HtmlGenerator.CloseHtml();

                ((InputElement)UserControl).Cursor = new Cursor(StandardCursorType.Arrow);

                // The cursor is restored before saving, since SaveFileAsync may open a dialog;
                // CanCreateReport is only reset there if saving fails or is cancelled.
                SaveFileAsync(htmlReport);

            }
            catch (Exception ex)
            {
                ((InputElement)UserControl).Cursor = new Cursor(StandardCursorType.Arrow);
                CanCreateReport = true;
                App.LogService.Print(ex);
                MB.Show(App.StringResourcesService[StringResources.ERROR_WHILE_BUILDING_REPORT],
                    App.StringResourcesService[StringResources.COMMUNICATION_LOSS_REPORT],
                    MessageBoxButton.OK, MessageBoxImage.Error, UserControl as CommunicationLossReportWindow);
            }
        }

        /// <summary>
        /// Formats a duration as whole hours, then the minute and second parts, leaving out any
        /// part that is zero. Days fold into the hours, so 26 hours 5 minutes gives "26 h 5 min"
        /// using the resource suffixes, 90.5 minutes gives "1 h 30 min 30 s", and a zero span gives
        /// an empty string.
        /// </summary>
        private string GetTimeFormat(TimeSpan ts)
        {
            string res = "";
            // TotalHours is floored so the hour figure is whole while the minutes and seconds come
            // from their own components.
            if (Math.Floor(ts.TotalHours) > 0)
                res += $"{Math.Floor(ts.TotalHours)} {App.StringResourcesService[StringResources.HOURS_SHORT]}";
            if (ts.Minutes > 0)
            {
                if (res != "")
                    res += " ";
                res += $"{ts.Minutes} {App.StringResourcesService[StringResources.MINUTES_SHORT]}";
            }
            if (ts.Seconds > 0)
            {
                if (res != "")
                    res += " ";
                res += $"{ts.Seconds} {App.StringResourcesService[StringResources.SECONDS_SHORT]}";
            }
            return res;
        }

        /// <summary>
        /// Draws a horizontal bar for the window: white spans for time without loss, red spans for
        /// losses, each width a percentage of the window length. For example, in a 1440-minute
        /// window a loss starting 360 minutes after StartDate and lasting 72 minutes gives a 25%
        /// white span followed by a 5% red one.
        /// </summary>
        private string CreateDiagram(IEnumerable<ComunicationLossPeriod> collection)
        {
            ComunicationLossPeriod prevPeriod = null;
            // The window runs from StartDate to EndDate, or to now if EndDate is still in the
            // future, so a current-day report scales to the time elapsed so far.
            double durationPeriods = (((EndDate > DateTime.Now) ? DateTime.Now : EndDate) - StartDate).TotalMinutes;
            string rows = "<div class=\"diagram-outside\"><div class=\"diagram-inside\">";
            foreach (var period in collection)
            {
                if (prevPeriod == null)
                {
                    // A leading white span is drawn only when the first loss starts after
                    // StartDate; a loss carried over from before the window starts the bar in red.
                    if (period.StartOfLoss > StartDate)
                    {
                        TimeSpan periodTime = period.StartOfLoss.Value - StartDate;
                        double percent = periodTime.TotalMinutes * 100 / durationPeriods;
                        // Tiny spans are raised to a minimum width (0.07% for the first pair,
                        // 0.09% after) so that short gaps and losses stay visible.
                        percent = percent < 0.07 ? 0.07 : percent;
                        // The en-GB culture forces a dot as the decimal separator, which CSS needs
                        // in width values whatever the machine's locale.
                        rows += $"<span style=\"width:{percent.ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB"))}%;background:white;\"></span>";
                    }

                    double colorPercent = period.DurationOfLoss.Value.TotalMinutes * 100 / durationPeriods;
                    colorPercent = colorPercent < 0.07 ? 0.07 : colorPercent;
                    rows += $"<span style=\"width:{colorPercent.ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB"))}%;background:red;\"></span>";
                    prevPeriod = period;
                }
                else
                {
                    // The gap is measured from the end of the previous loss to the start of this
                    // one.
                    TimeSpan periodTime = period.StartOfLoss.Value - prevPeriod.EndOfLoss.Value;

                    double percent = periodTime.TotalMinutes * 100 / durationPeriods;
                    percent = percent < 0.09 ? 0.09 : percent;
                    rows += $"<span style=\"width:{percent.ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB"))}%;background:white;\"></span>";

                    percent = period.DurationOfLoss.Value.TotalMinutes * 100 / durationPeriods;
                    percent = percent < 0.09 ? 0.09 : percent;
                    rows += $"<span style=\"width:{percent.ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB"))}%;background:red;\"></span>";
                    prevPeriod = period;
                }
            }
            if (prevPeriod != null)
            {
                // A closing white span fills the time after the last loss, unless that loss was
                // still open at the window end (Continuous) or already reaches it.
                if ((EndDate > DateTime.Now ? DateTime.Now : EndDate) > prevPeriod.EndOfLoss && !prevPeriod.Continuous)
                {
                    TimeSpan periodTime = (EndDate > DateTime.Now ? DateTime.Now : EndDate) - prevPeriod.EndOfLoss.Value;

                    double percent = periodTime.TotalMinutes * 100 / durationPeriods;
                    percent = percent < 0.09 ? 0.09 : percent;
                    rows += $"<span style=\"width:{percent.ToString(System.Globalization.CultureInfo.CreateSpecificCulture("en-GB"))}%;background:white;\"></span>";
                }
                rows += "</div></div>";
            }
            return rows;
        }

        /// <summary>
        /// Returns str with the character appended count times; a count of zero or less returns str
        /// unchanged.
        /// </summary>
        private string AddSymbolNTimes(string str, char _char, int count)
        {

            for (int i = 0; i < count; i++)
            {
                str += _char;
            }
            return str;

        }
        #endregion

        #region Сохранение отчета
        /// <summary>
        /// Chooses a target path, either from a save dialog or from the reports folder, writes the
        /// report as PDF or as raw HTML text, shows a success message, reveals the file, and closes
        /// the window. When no path is chosen or writing fails, report creation is re-enabled and
        /// the window stays open.
        /// </summary>
        public async void SaveFileAsync(string text)
        {
            // The file name joins the report title and the current time, with colons and slashes
            // turned into underscores so the name is valid on common file systems.
            string initFileName = $"{App.StringResourcesService[StringResources.COMMUNICATION_LOSS_REPORT]}_{DateTime.Now.ToString().Replace(':', '_').Replace('/', '_')}.{SelectedFormat.FormatString}";

            string result;

            // The configuration decides whether the user picks the path or the file goes straight
            // into the reports folder.
            if (App.ConfigurationService.Report_ShowSaveDialog)
            {
                SaveFileDialog saveDialog = new SaveFileDialog();

                saveDialog.Title = App.StringResourcesService[StringResources.COMMUNICATION_LOSS_REPORT_SAVE];
                saveDialog.InitialFileName = initFileName;
                saveDialog.Filters.Add(new FileDialogFilter()
                {
                    Name = SelectedFormat.FormatString + " report file (*." + SelectedFormat.FormatString + ")",
                    Extensions = { SelectedFormat.FormatString ?? "" }
                });
                result = null;
                // If the dialog throws, an error box is shown and result stays null, which leads
                // to the cancel path below; a dialog closed without a choice also yields null.
                try { result = await saveDialog.ShowAsync(App.MainWindow); }
                catch { MB.ShowAsync(App.StringResourcesService[StringResources.CANT_SAVE_IN_WINDOWS], App.StringResourcesService[StringResources.ERROR], MessageBoxButton.OK, MessageBoxImage.Error); }

            }
            else
            {
                // The reports folder name comes from string resources and is resolved against the
                // process's current directory.
                result = App.StringResourcesService[StringResources.REPORTS] + Path.DirectorySeparatorChar;
                result = Path.GetFullPath(result) + initFileName;
            }


            // Null means no path was chosen, so nothing is written and the button is re-enabled.
            if (result != null)
            {
                // The folder is derived by removing the file name from the full path.
                string folderPath = result.Replace(Path.GetFileName(result), "");
                try
                {
                    if (!System.IO.Directory.Exists(folderPath))
                        System.IO.Directory.CreateDirectory(folderPath);

                    // PDF is rendered from the HTML; every other format, XLS included, writes the
                    // HTML text as is.
                    if (SelectedFormat.FormatString == "pdf")
                        CreatePDF(result, text);
                    else
                        File.WriteAllText(result, text);
                }
                catch (Exception ex)
                {
                    App.LogService.Print(ex);
                    CanCreateReport = true;
                    MB.ShowAsync(ex.Message, App.StringResourcesService[StringResources.ERROR], MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                MB.ShowAsync(App.StringResourcesService[StringResources.REPORT_SAVED],
                         App.StringResourcesService[StringResources.SUCCESSFULLY],
                         MessageBoxButton.OK, MessageBoxImage.Information);

                // On Windows, Explorer opens with the saved file selected; elsewhere the folder
                // itself is passed to Process.Start.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) // Win
                {
                    string argument = "/select, \"" + result + "\"";
                    Process.Start("explorer.exe", argument);
                }
                else
                {
                    try
                    {
                        // Failure to open the folder is only logged, so the success path still
                        // closes the window.
                        Process.Start(folderPath);
                    }
                    catch (Exception ex)
                    {
                        App.LogService.Print(ex);
                    }

                }

                // Closing also disposes, detaching the response handler.
                Close();
            }
            else
                CanCreateReport = true;
        }
        /// <summary>
        /// Converts the report HTML to a PDF with the wkhtmltopdf wrapper, in color, landscape on
        /// A4Plus paper, and writes it to the given path.
        /// </summary>
        public void CreatePDF(string result, string text)
        {
            var converter = new BasicConverter(new WkHtmlToPdfDotNet.PdfTools());
            HtmlToPdfDocument doc = new HtmlToPdfDocument()
            {
                GlobalSettings = {
                    ColorMode = WkHtmlToPdfDotNet.ColorMode.Color,
                    Orientation = WkHtmlToPdfDotNet.Orientation.Landscape,
                    PaperSize = WkHtmlToPdfDotNet.PaperKind.A4Plus,
                },
                Objects = {
                    new ObjectSettings() {
                        // The header shows page numbers through wkhtmltopdf's [page] and [toPage]
                        // placeholders, which the renderer fills in, with a separator line under
                        // it.
                        PagesCount = true,
                        HtmlContent = text,
                        WebSettings = { DefaultEncoding = "utf-8" },
                        HeaderSettings = { FontSize = 9, Right = "Page [page] of [toPage]", Line = true, Spacing = 2.812}
                    }
                }
            };

            // The whole PDF is produced in memory as a byte array before anything is written to
            // disk.
            var pdf = converter.Convert(doc);


            // The converter is released before the file is written; any error from here propagates
            // to SaveFileAsync's catch.
            converter.Dispose();
            File.WriteAllBytes(result, pdf);
        }
        #endregion Сохранение отчета

        #region Освобождение ресурсов
        /// <summary>
        /// Detaches the response handler first, then closes the bound window if one is attached.
        /// </summary>
        public void Close()
        {
            App.LogService.Print("Closing", StringResources.COMMUNICATION_LOSS_REPORT);
            Dispose();
            if (UserControl != null)
                (UserControl as CommunicationLossReportWindow).Close();
        }

        /// <summary>
        /// Unsubscribing stops this instance from reacting to later responses and drops the
        /// ResponseService's reference to it.
        /// </summary>
        public void Dispose()
        {
            App.LogService.Print("Dispose", StringResources.COMMUNICATION_LOSS_REPORT);
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }

        /// <summary>
        /// Only logs; the response-event detach happens in Dispose, not here.
        /// </summary>
        ~CommunicationLossReportViewModel()
        {
            App.LogService.Print("Destroyed", StringResources.COMMUNICATION_LOSS_REPORT);
        }

        #endregion Освобождение ресурсов
        #endregion Методы
    }
}
