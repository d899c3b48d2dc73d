/*
 * Builds a report of guarded time and cost for each scheduled section of the sites the user ticks,
 * and saves it as an html, xls or pdf file. The constructor loads every site that has a contract,
 * along with type, category, district and deploy filters; AcceptFilter and Search narrow Sites
 * into FilteredSites. Apply queues one schedule request per schedule id and one event request per
 * site, and sends only the first. ResponseService_AfterResponseHandled matches each reply by id
 * and sends the next request, schedules first and events after. When both queues are empty,
 * CalculateReportData fills Costs, CreateReport builds the HTML and SaveFileAsync writes the file.
 */
using ArmCross.Models;
using ArmCross.Models.ContractModel;
using ArmCross.Models.ReportFileModel;
using ArmCross.Models.ScheduleEntryModel;
using static ArmCross.Models.ScheduleEntryModel.ScheduleEntryModel;
using ArmCross.Models.SelectableItemModel;
using ArmCross.Models.SiteFilterModels;
using ArmCross.Services.ResponseService;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Utils.HtmlUtils;
using ArmCross.Utils.TimeUtils;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DynamicData;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Text;

namespace ArmCross.ViewModels
{
    /// <summary>
    /// The instance subscribes to App.ResponseService in its constructor and stays subscribed until
    /// Dispose runs, so every window must end through Close or Dispose.
    /// </summary>
    public class GuardTimeReportViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Holds every site with a contract, in App.DataService order. AcceptFilter always starts
        /// from this full list, and FilteredSites is the narrowed view the user ticks in.
        /// </summary>
        public ObservableCollection<SelectableItemModel<SiteModel>> Sites { get; set; }
        private ObservableCollection<SelectableItemModel<SiteModel>> filteredSites;
        public ObservableCollection<SelectableItemModel<SiteModel>> FilteredSites
        {
            // SitesCount has no backing field of its own, so a change is announced here each time
            // a new FilteredSites collection is assigned.
            get => filteredSites; set { this.RaiseAndSetIfChanged(ref filteredSites, value); this.RaisePropertyChanged("SitesCount"); }
        }
        public string SitesCount { get => FilteredSites.Count.ToString(); }
        /// <summary>
        /// Rebuilt by Apply from the ticked shown sites. CreateReport reads it later for the title
        /// and the site address lines.
        /// </summary>
        public ObservableCollection<SelectableItemModel<SiteModel>> SelectedSites { get; set; }
        /// <summary>
        /// Each entry pairs a display name with the extension string that SaveFileAsync uses for
        /// the file name, the dialog filter and the choice of the pdf branch.
        /// </summary>
        public ObservableCollection<ReportFileModel> Format { get; set; } = new ObservableCollection<ReportFileModel>(
            new List<ReportFileModel>(){
                new ReportFileModel(App.StringResourcesService["htmlFormat"], "html"),
                new ReportFileModel(App.StringResourcesService["xlsFormat"], "xls"),
                new ReportFileModel(App.StringResourcesService["pdfFormat"], "pdf")
            }
        );
        private ReportFileModel selectedFormat;
        public ReportFileModel SelectedFormat { get => selectedFormat; set => this.RaiseAndSetIfChanged(ref selectedFormat, value); }
        private DateTime startDate;
        public DateTime StartDate
        {
            get => startDate; 
            set => this.RaiseAndSetIfChanged(ref startDate, value);
        }
        private DateTime endDate;
        /// <summary>
        /// Stores the end of the given day: one day is added and one second taken off, so a value
        /// at 00:00 becomes 23:59:59 of the same day. The shift applies on every assignment, so
        /// writing back a value read from EndDate moves it forward by almost another day.
        /// </summary>
        public DateTime EndDate { 
            get => endDate;
            set {
                value = value.AddDays(1);
                value = value.AddSeconds(-1);
                this.RaiseAndSetIfChanged(ref endDate, value);
            }
        }
        /// <summary>
        /// One entry per scheduled section of the selected sites. Apply creates the entries,
        /// CalculateReportData sets their hours and prices, and CreateReport prints one table row
        /// for each.
        /// </summary>
        public ObservableCollection<GuardCostEntryModel> Costs { get; set; }
        /// <summary>
        /// Keyed by section object. Sections that share a schedule id each get their own
        /// collection, all built from the one reply for that id.
        /// </summary>
        public Dictionary<SectionModel, ObservableCollection<ScheduleEntry>> Schedules { get; set; }
        /// <summary>
        /// Accumulates the journal events of every requested site, appended reply by reply.
        /// CalculateTimeOfFacts picks out one site's events from it.
        /// </summary>
        public ObservableCollection<EventModel> Events { get; set; }

        /// <summary>
        /// These four visibility flags drive the filter panels. The Show methods below keep at most
        /// one of them true.
        /// </summary>
        private bool isSiteTypesFilterVisible;
        public bool IsSiteTypesFilterVisible
        {
            get => isSiteTypesFilterVisible;
            set => this.RaiseAndSetIfChanged(ref isSiteTypesFilterVisible, value);
        }
        private bool isSiteCategoryFilterVisible;
        public bool IsSiteCategoryFilterVisible
        {
            get => isSiteCategoryFilterVisible;
            set => this.RaiseAndSetIfChanged(ref isSiteCategoryFilterVisible, value);
        }
        private bool isDeployFilterVisible;
        public bool IsDeployFilterVisible
        {
            get => isDeployFilterVisible;
            set => this.RaiseAndSetIfChanged(ref isDeployFilterVisible, value);
        }
        private bool isDistrictFilterVisible;
        public bool IsDistrictFilterVisible
        {
            get => isDistrictFilterVisible;
            set => this.RaiseAndSetIfChanged(ref isDistrictFilterVisible, value);
        }
        private ObservableCollection<SiteFilterModel> siteTypesFilters;
        public ObservableCollection<SiteFilterModel> SiteTypesFilters
        {
            get => siteTypesFilters;
            set => this.RaiseAndSetIfChanged(ref siteTypesFilters, value);
        }
        private ObservableCollection<SiteFilterModel> siteCategoryFilters;
        public ObservableCollection<SiteFilterModel> SiteCategoryFilters
        {
            get => siteCategoryFilters;
            set => this.RaiseAndSetIfChanged(ref siteCategoryFilters, value);
        }
        private ObservableCollection<SiteFilterModel> deployFilters;
        public ObservableCollection<SiteFilterModel> DeployFilters
        {
            get => deployFilters;
            set => this.RaiseAndSetIfChanged(ref deployFilters, value);
        }
        private ObservableCollection<SiteFilterModel> districtFilters;
        public ObservableCollection<SiteFilterModel> DistrictFilters
        {
            get => districtFilters;
            set => this.RaiseAndSetIfChanged(ref districtFilters, value);
        }
        /// <summary>
        /// Collects the chosen filters of all four groups. AllSites and DeleteFilter use it, while
        /// AcceptFilter reads the IsSelected flags on the group lists themselves.
        /// </summary>
        private ObservableCollection<SiteFilterModel> selectedFilters;
        public ObservableCollection<SiteFilterModel> SelectedFilters
        {
            get => selectedFilters;
            set => this.RaiseAndSetIfChanged(ref selectedFilters, value);
        }
        private string searchString;
        public string SearchString
        {
            get => searchString;
            set
            {
                this.RaiseAndSetIfChanged(ref searchString, value);
                // Search runs only after the field is stored, so a later AcceptFilter, which
                // checks SearchString, also sees the new text.
                Search(value);
            }
        }
        private bool canCreateReport;
        public bool CanCreateReport
        {
            get => canCreateReport;
            set => this.RaiseAndSetIfChanged(ref canCreateReport, value);
        }
        /// <summary>
        /// Checks Sites, not FilteredSites, so a site hidden by a filter that is still unticked
        /// makes this false. An empty Sites with no chosen filter gives true.
        /// </summary>
        public bool AllSites { get => Sites.All(s => s.IsSelected) && SelectedFilters.Count == 0; }

        public GuardTimeReportViewModel()
        {
            Sites = new ObservableCollection<SelectableItemModel<SiteModel>>();
            FilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();
            SiteTypesFilters = new ObservableCollection<SiteFilterModel>();
            SiteCategoryFilters = new ObservableCollection<SiteFilterModel>();
            DeployFilters = new ObservableCollection<SiteFilterModel>();
            DistrictFilters = new ObservableCollection<SiteFilterModel>();
            // The EndDateDeploy setter stretches today to 23:59:59, so the default deploy range
            // runs from yesterday 00:00 to the end of today.
            StartDateDeploy = DateTime.Today.AddDays(-1);
            EndDateDeploy = DateTime.Today;
            SelectedFilters = new ObservableCollection<SiteFilterModel>();
            Costs = new ObservableCollection<GuardCostEntryModel>();
            Schedules = new Dictionary<SectionModel, ObservableCollection<ScheduleEntry>>();
            eventsRequests = new Dictionary<uint, SiteModel>();
            Events = new ObservableCollection<EventModel>();

            // The first entry, html, becomes the default format.
            SelectedFormat = Format.FirstOrDefault();
            CanCreateReport = true;

            // Null districts are skipped. Each remaining district becomes a filter whose Value is
            // the district Id, which AcceptFilter compares with DistrictId.
            foreach (var district in App.DataService.Districts)
            {
                if (district != null)
                    DistrictFilters.Add(new SiteFilterModel() { Name = district.Name, SiteFilterType = SiteFilterTypes.District, Value = district.Id });
            }

            // This is the only deploy entry. ChangeDeploySelection replaces its Name with the
            // chosen date range, and AcceptFilter never compares its Value.
            DeployFilters.Add(new SiteFilterModel() { 
                SiteFilterType = SiteFilterTypes.Deploy, 
                Name = App.StringResourcesService["time"],
                Value = 1,
                IsSelected = false
            });

            foreach (SiteModel site in App.DataService.Sites)
            {
                // Sites whose ContractId is -1 enter no list here, so they can't be picked or
                // counted in any filter.
                if (site.ContractId != -1)
                {
                    SelectableItemModel<SiteModel> siteItem = new SelectableItemModel<SiteModel>()
                    {
                        IsSelected = false,
                        Item = site,
                        IsVisible = true
                    };

                    // The same item object goes into both collections, so ticking it in the shown
                    // list also ticks it in Sites.
                    Sites.Add(siteItem);
                    FilteredSites.Add(siteItem);

                    // Creates one type filter per distinct Type value, and the first site with
                    // that value decides its name. Type 0 is named emptyType, and a value with no
                    // matching Directories entry is named unknownType.
                    if (!SiteTypesFilters.Any(f => f.Value == site.Type))
                    {
                        string type = site.Type == 0 ? App.StringResourcesService["emptyType"] : App.DataService.Directories.FirstOrDefault(r => r.Id == site.Type)?.ToString() ?? App.StringResourcesService["unknownType"];
                        SiteTypesFilters.Add(new SiteFilterModel()
                        {
                            SiteFilterType = SiteFilterTypes.SiteType,
                            Name = type,
                            Value = site.Type,
                            IsSelected = false
                        });
                    }
                    // Uses the same de-duplication for categories: 0 gives emptyCategory, and an
                    // unmatched value gives unknownN.
                    if (!SiteCategoryFilters.Any(f => f.Value == site.Category))
                    {
                        string category = site.Category == 0 ? App.StringResourcesService["emptyCategory"] : App.DataService.Directories.FirstOrDefault(r => r.Id == site.Category)?.ToString() ?? App.StringResourcesService["unknownN"];
                        SiteCategoryFilters.Add(new SiteFilterModel()
                        {
                            SiteFilterType = SiteFilterTypes.SiteCategory,
                            Name = category,
                            Value = site.Category,
                            IsSelected = false
                        });
                    }
                }
            }
            // While this handler is attached, every reply handled by App.ResponseService reaches
            // this instance, including replies after the window has gone, unless Dispose removes
            // it.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            // StartDate becomes midnight seven days ago, and the EndDate setter turns today into
            // 23:59:59 today, so the default period spans eight calendar days.
            StartDate = DateTime.Today.AddDays(-7);
            EndDate = DateTime.Today;
        }

        /// <summary>
        /// Closes all four filter panels at once.
        /// </summary>
        public void HideAllFilters()
        {
            IsSiteTypesFilterVisible = false;
            IsSiteCategoryFilterVisible = false;
            IsDeployFilterVisible = false;
            IsDistrictFilterVisible = false;
        }

        /// <summary>
        /// Closes the other three panels before toggling this one, so at most one panel is open. A
        /// second call on the same panel closes it.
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
        /// Clears the flag before re-filtering, because AcceptFilter decides by IsSelected on the
        /// group lists, not by membership in SelectedFilters.
        /// </summary>
        public void DeleteFilter(SiteFilterModel filter)
        {
            filter.IsSelected = false;
            SelectedFilters.Remove(filter);
            AcceptFilter();
        }
        /// <summary>
        /// Expects IsSelected to have been changed already by the caller. The method only mirrors
        /// that state into SelectedFilters and then re-filters.
        /// </summary>
        public void ChangeFilterSelection(SiteFilterModel filter)
        {
            if (filter.IsSelected)
            {
                SelectedFilters.Add(filter);
            }
            else 
            { 
                SelectedFilters.Remove(filter);
            }
            AcceptFilter();
        }
        public void ChangeDeploySelection(SiteFilterModel filter)
        {
            // When the start lies after the end, the start moves back by one day only. For
            // example, 00:00 on the day after the end's day becomes 00:00 on the end's own day,
            // which is inside the range.
            if (StartDateDeploy > EndDateDeploy)
            {
                StartDateDeploy = StartDateDeploy.AddDays(-1);
            }
            // The chip name becomes the two range dates in dd.MM.yy form, joined by " - ".
            filter.Name = $"{StartDateDeploy:dd.MM.yy} - {EndDateDeploy:dd.MM.yy}";
            filter.IsSelected = true;
            SelectedFilters.Add(filter);
            AcceptFilter();
        }

        private DateTime _startDateDeploy;

        /// <summary>
        /// Stored exactly as given, unlike EndDateDeploy, whose setter stretches it to the end of
        /// its day.
        /// </summary>
        public DateTime StartDateDeploy
        {
            get => _startDateDeploy;
            set => this.RaiseAndSetIfChanged(ref _startDateDeploy, value);
        }

        private DateTime endDateDeploy;
        public DateTime EndDateDeploy
        {
            get => endDateDeploy;
            // Applies the same end-of-day shift as EndDate: 00:00 becomes 23:59:59 of that day, on
            // every assignment.
            set
            {
                value = value.AddDays(1);
                value = value.AddSeconds(-1);
                this.RaiseAndSetIfChanged(ref endDateDeploy, value);
            }
        }
        /// <summary>
        /// Holds the result of the last AcceptFilter and is null until the first call. Search
        /// always narrows from this set, so clearing the search text brings back the full filter
        /// result.
        /// </summary>
        private ObservableCollection<SelectableItemModel<SiteModel>> onlyFilteredSites;
        /// <summary>
        /// Within one group a site passes if it matches any selected filter. Across groups, every
        /// group with a selection must pass, and a group with nothing selected lets every site
        /// through. For example, types A and B plus district X keeps sites of type A or B that lie
        /// in X.
        /// </summary>
        public void AcceptFilter()
        {
            onlyFilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();
            foreach (var site in Sites)
            {
                bool isNeeded = true;

                // Each later group is tested only while isNeeded is still true, so the first group
                // a site fails ends its checks.
                if (SiteTypesFilters.Any(stf => stf.IsSelected))
                {
                    if (!SiteTypesFilters.Any(stf => stf.Value == site.Item.Type && stf.IsSelected))
                    {
                        isNeeded = false;
                    }
                }

                if (isNeeded)
                {
                    if (SiteCategoryFilters.Any(scf => scf.IsSelected))
                    {
                        if (!SiteCategoryFilters.Any(scf => scf.Value == site.Item.Category && scf.IsSelected))
                        {
                            isNeeded = false;
                        }
                    }
                }


                if (isNeeded)
                {
                    if (DeployFilters.Any(cf => cf.IsSelected))
                    {
                        // DeployTime is converted from Unix seconds and compared with the shared
                        // StartDateDeploy–EndDateDeploy range. With the single deploy entry
                        // selected, a site passes only if it was deployed inside that range.
                        DateTime siteDeploy = TimeUtils.UnixTimestampToDateTime(
                            (long)site.Item.DeployTime, false);
                        if (!DeployFilters.Any(
                            cf => siteDeploy >= StartDateDeploy && siteDeploy <= EndDateDeploy && cf.IsSelected))
                        {
                            isNeeded = false;
                        }
                    }
                }

                if (isNeeded)
                {
                    if (DistrictFilters.Any(cf => cf.IsSelected))
                    {
                        if (!DistrictFilters.Any(
                            cf => cf.Value == site.Item.DistrictId && cf.IsSelected))
                        {
                            isNeeded = false;
                        }
                    }
                }

                if (isNeeded)
                {
                    onlyFilteredSites.Add(site);
                }

            }
            // With search text present, Search builds FilteredSites from onlyFilteredSites.
            // Without it, the filter result is shown directly.
            if(!string.IsNullOrWhiteSpace(SearchString)) Search(SearchString);
            else FilteredSites = onlyFilteredSites;
        }
        /// <summary>
        /// The assignment inside All evaluates to true for each item, so All walks the whole list
        /// and ticks every shown site. Sites hidden by a filter or search keep their previous
        /// state.
        /// </summary>
        public void CheckAllSites()
        {
            FilteredSites.All(s => s.IsSelected = true);
        }
        /// <summary>
        /// Unticks only the shown sites. Hidden sites that were ticked stay ticked.
        /// </summary>
        public void UncheckAllSites()
        {
            foreach(var site in FilteredSites)
            {
                site.IsSelected = false;
            }
        }
        private void Search(string searchLine)
        {
            // A search typed before any AcceptFilter takes the current FilteredSites as its base,
            // so later searches still have a set to narrow from.
            if (onlyFilteredSites == null)
            {
                onlyFilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();
                foreach (var site in FilteredSites)
                    onlyFilteredSites.Add(site);
            }

            // Assigns a new collection instead of clearing the old one, so the setter announces
            // the swap to bound views.
            FilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();

            if (string.IsNullOrWhiteSpace(searchLine))
            {
                foreach (SelectableItemModel<SiteModel> site in onlyFilteredSites)
                {
                    FilteredSites.Add(site);
                }
            }
            else
            {
                // A site matches if its lowered name, its Id text or any device Account text
                // contains the lowered search text. For example, "12" matches Id 4123 or account
                // 1200.
                string lowSearchLine = searchLine.ToLower();
                foreach (SelectableItemModel<SiteModel> site in onlyFilteredSites)
                {
                    if (site.Item.Name.ToLower().Contains(lowSearchLine) || site.Item.Id.ToString().Contains(lowSearchLine) || (site.Item.Devices != null && site.Item.Devices.Count > 0 && site.Item.Devices.Any(d => d.Account.ToString().Contains(lowSearchLine))))
                    {
                        FilteredSites.Add(site);
                    }
                }
            }
            // Raised again because the FilteredSites setter fired while the new collection was
            // still empty, so the count shown then was zero.
            this.RaisePropertyChanged("SitesCount");
        }
        private Dictionary<uint, SiteModel> eventsRequests;
        /// <summary>
        /// Each flag records that its queue has drained. Apply resets both, and CalculateReportData
        /// runs only once both are true.
        /// </summary>
        private bool isEventsLoaded = false;
        private bool isSchedulesLoaded = false;



        /// <summary>
        /// A reply is handled only if its Query matches and its Id equals the id of the last
        /// request of that kind. Replies with any other id are ignored, so each kind has one
        /// request in flight, and each handled reply sends the next queued one.
        /// </summary>
        private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
        {
            switch (response.Query)
            {
                case "EVENTS_REPORT":
                    try
                    {
                        if (siteEventsReqId == response.Id)
                        {
                            // A Result above zero counts as success. Any other value is turned
                            // into text by ErrorHandler for the message.
                            if (response.Result > 0)
                            {
                                // Keeps only events with Class 4, sorted by Time, so each site's
                                // block in Events is in time order.
                                List<EventModel> histories = EventModel.ParseModels(packet);
                                if (histories != null && histories.Count > 0)
                                {
                                    //Sorting by time
                                    histories = histories
                                        .Where(i => i.Class == 4)
                                        .OrderBy(i => i.Time)
                                        .ToList();

                                    // ProcessingEvents gets the list by ref and may replace it.
                                    // The list it leaves behind is what gets appended to Events.
                                    App.ClassesService.ProcessingEvents(ref histories);

                                    Events.AddRange(histories);
                                }
                            }
                            else
                            {
                                // On failure the cursor and the create button are restored and a
                                // message is queued. The code then still falls through to the
                                // queue check, so remaining sites are requested and the report can
                                // still be calculated.
                                string siteName = siteEventsRequest.Name;
                                App.ShellService.AddAction(new Action(() =>
                                {
                                    UserControl.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Arrow);
                                    CanCreateReport = true;
                                    MB.Show($"{String.Format(App.StringResourcesService["failedToGetEventsFor"], siteName)}. {App.StringResourcesService["error"]}: {ErrorHandler.GetErrorMessage(response.Result)}", App.StringResourcesService["error"], Utils.CustomControls.MessageBoxControl.MessageBoxButton.OK, Utils.CustomControls.MessageBoxControl.MessageBoxImage.Error, UserControl as Views.Reports.GuardTimeReportWindow);
                                }));
                            }

                            // The event chain starts only after isSchedulesLoaded has been set, so
                            // in a run started by Apply this branch finds schedules done and
                            // calculates.
                            if (sitesEventsToRequest.Count == 0)
                            {
                                isEventsLoaded = true;

                                if (isSchedulesLoaded)
                                {
                                    CalculateReportData();
                                }
                            }
                            else
                            {
                                MakeSiteEventsRequest();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is only logged, and no next request is sent from this
                        // reply.
                        App.LogService.Print(ex);
                    }
                    break;
                case "SCHEDULE_PERIODS":
                    try
                    {
                        if (scheduleReqId == response.Id)
                        {
                            if (response.Result > 0)
                            {
                                // Every cost whose section uses the requested schedule id gets its
                                // own copy of the parsed entries. An empty result leaves those
                                // sections with no entry in Schedules.
                                var elements = ScheduleEntry.ParseModels(packet);
                                if (elements.Count > 0)
                                    foreach (var cost in Costs.Where(c => (c.Target as SectionModel).ScheduleId == scheduleRequest.Item1))
                                        Schedules[cost.Target as SectionModel] = new ObservableCollection<ScheduleEntry>(elements);
                            }
                            else
                            {
                                // A failed schedule reply is written only to the console, naming
                                // the site and section stored when the request was sent. The queue
                                // then continues.
                                string sectionName = scheduleRequest.Item2.Item2.Name;
                                string siteName = scheduleRequest.Item2.Item1.Name;
                                Console.WriteLine($"{String.Format(App.StringResourcesService["failedToGetSchedulesFor"], sectionName, siteName)}. {App.StringResourcesService["error"]}: {ErrorHandler.GetErrorMessage(response.Result)}");
                            }

                            if (schedulesToRequest.Count == 0)
                            {
                                // If no schedule arrived at all, the run ends here with a message,
                                // and no event request is sent.
                                if (Schedules.Count == 0)
                                {
                                    App.ShellService.AddAction(new Action(() =>
                                    {
                                        UserControl.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Arrow);
                                        CanCreateReport = true;
                                        MB.Show(App.StringResourcesService["noSchedules"], App.StringResourcesService["guardTimeReport"], Utils.CustomControls.MessageBoxControl.MessageBoxButton.OK, Utils.CustomControls.MessageBoxControl.MessageBoxImage.Information, UserControl as Views.Reports.GuardTimeReportWindow);
                                    }));
                                }
                                else
                                {
                                    isSchedulesLoaded = true;

                                    if (isEventsLoaded)
                                    {
                                        CalculateReportData();
                                    }
                                    else
                                    {
                                        // This is where the event chain starts, once the last
                                        // schedule reply has been handled.
                                        MakeSiteEventsRequest();
                                    }
                                }
                            }
                            else
                            {
                                MakeScheduleRequest();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged, and no next request is sent from this reply.
                        App.LogService.Print(ex);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Requires at least one queued site. The id and the site are recorded before the site is
        /// removed, so the reply can be matched and its failure message can name the site.
        /// StartDate and EndDate are sent as Unix timestamps.
        /// </summary>
        private void MakeSiteEventsRequest()
        {
            siteEventsReqId = App.RequestService.EventJournalReportRequest(TimeUtils.DateTimeToUnixTimestamp(StartDate, false), TimeUtils.DateTimeToUnixTimestamp(EndDate, false), sitesEventsToRequest.First().Id, 4, -1, -1, -1, -1);
            siteEventsRequest = sitesEventsToRequest.First();
            sitesEventsToRequest.RemoveAt(0);
        }
        /// <summary>
        /// Takes whichever entry the dictionary yields first. The schedule id and its site–section
        /// pair are kept for matching the reply and for the failure text.
        /// </summary>
        private void MakeScheduleRequest()
        {
            scheduleReqId = App.RequestService.GetSchedulePeriods(schedulesToRequest.First().Key);
            scheduleRequest = new Tuple<uint, Tuple<SiteModel, SectionModel>>(schedulesToRequest.First().Key, schedulesToRequest.First().Value);
            schedulesToRequest.Remove(schedulesToRequest.First().Key);
        }
        /// <summary>
        /// Apply fills these two queues, and each handled reply removes one entry. scheduleRequest
        /// and siteEventsRequest hold the entry currently in flight.
        /// </summary>
        List<SiteModel> sitesEventsToRequest;
        Dictionary<uint, Tuple<SiteModel, SectionModel>> schedulesToRequest;
        Tuple<uint, Tuple<SiteModel, SectionModel>> scheduleRequest;
        SiteModel siteEventsRequest;
        private uint siteEventsReqId = 0;
        private uint scheduleReqId = 0;
        public void Apply()
        {
            UserControl.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Wait);
            CanCreateReport = false;
            isEventsLoaded = false;
            isSchedulesLoaded = false;
            Costs.Clear();
            sitesEventsToRequest = new List<SiteModel>();
            schedulesToRequest = new Dictionary<uint, Tuple<SiteModel, SectionModel>>();

            // Only ticked sites among the shown ones are used, so a ticked site hidden by a filter
            // or search is left out of the report.
            SelectedSites = new ObservableCollection<SelectableItemModel<SiteModel>>(FilteredSites.Where(s => s.IsSelected));
            Schedules = new Dictionary<SectionModel, ObservableCollection<ScheduleEntry>>();
            Events = new ObservableCollection<EventModel>();
            eventsRequests = new Dictionary<uint, SiteModel>();

            if (SelectedSites != null && SelectedSites.Count > 0)
            {
                foreach (SelectableItemModel<SiteModel> site in SelectedSites)
                {
                    ContractModel contract;
                    // A site whose contract can't be found is logged and gets no event request and
                    // no cost rows.
                    if (FindContract(site.Item.ContractId, out contract))
                    {
                        // The site is queued for events even when none of its sections ends up
                        // with a schedule.
                        sitesEventsToRequest.Add(site.Item);

                        List<SectionModel> sections = new List<SectionModel>();
                        // Gathers the sections of every device of the site into one list.
                        sections = site.Item.Devices.SelectMany(device => device.Sections, (device, section) => section).ToList();

                        foreach (var section in sections)
                        {
                            // Sections with Id 0 or ScheduleId 0 produce no row and no schedule
                            // request.
                            if (section.Id == 0)
                                continue;
                            if (section.ScheduleId == 0) continue;

                            // The price and tariff come from the site's contract, so all sections
                            // of one site share them.
                            Costs.Add(new GuardCostEntryModel()
                            {
                                SectionId = section.Id,
                                SectionName = section.Name,
                                Target = section,
                                HourCost = contract.StandartCost.Value,
                                TariffType = (GuardCostEntryModel.TariffTypeEnum)contract.TariffType.Value
                            });
                            // Each schedule id is requested once. The first site and section that
                            // use it are kept for the failure message.
                            if (!schedulesToRequest.ContainsKey(section.ScheduleId))
                                schedulesToRequest.Add(section.ScheduleId, new Tuple<SiteModel, SectionModel>(site.Item, section));
                        }
                    }
                    else
                        App.LogService.Print($"Error, contract {site.Item.ContractId} don't found");
                }
                // When no selected site has a scheduled section, a message is shown and no request
                // goes out.
                if (Costs.Count == 0)
                {
                    UserControl.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Arrow);
                    CanCreateReport = true;
                    MB.Show(App.StringResourcesService["noSectionsWithSchedule"], App.StringResourcesService["guardTimeReport"], Utils.CustomControls.MessageBoxControl.MessageBoxButton.OK, Utils.CustomControls.MessageBoxControl.MessageBoxImage.Information, UserControl as Views.Reports.GuardTimeReportWindow);
                }
                else
                {
                    MakeScheduleRequest();
                }
            }
            else
            {
                UserControl.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Arrow);
                CanCreateReport = true;
                MB.Show(App.StringResourcesService["selectSites"], App.StringResourcesService["guardTimeReport"], Utils.CustomControls.MessageBoxControl.MessageBoxButton.OK, Utils.CustomControls.MessageBoxControl.MessageBoxImage.Information, UserControl as Views.Reports.GuardTimeReportWindow);
            }
        }




        /// <summary>
        /// Caches the contracts looked up during one report run. CreateReport sets it to null at
        /// the end, so the next run reads contracts from App.CacheService again.
        /// </summary>
        public List<ContractModel> contractsForReport;
        /// <summary>
        /// Find contract in cash
        /// </summary>
        /// <param name="uint: id"></param>
        /// <param name="out ContractModel: contract"></param>
        /// <returns>true - if found contract</returns>
        private bool FindContract(int id, out ContractModel contract)
        {
            // A negative id returns false at once. The first call only creates the list; after
            // that the list is searched first. A miss goes to App.CacheService.CacheController,
            // and a contract found there is added so later calls for the same id use the list.
            contract = null;
            if (id < 0)
                return false;
            if (contractsForReport == null)
                contractsForReport = new List<ContractModel>();
            else
                contract = contractsForReport.FirstOrDefault(u => u.Id == (uint)id);
            if (contract == null)
            {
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

        /// <summary>
        /// Builds the whole report as one HTML string: styles, a title naming the sites, an info
        /// table of site lines and the period, the cost table and the creation time. The string is
        /// then passed to SaveFileAsync.
        /// </summary>
        private void CreateReport()
        {
            string text = "";
            HtmlStyle htmlStyle = new HtmlStyle();
            htmlStyle.ElementsStyles.Add("th", "background-color: lightgray; word-break: break-word; padding: 3pt;");
            htmlStyle.ElementsStyles.Add("td", "padding: 3pt;");
            htmlStyle.ClassesStyles.Add("foot", "background-color: lightgray; font-weight: bold;");
            text += HtmlGenerator.InitHtml(App.StringResourcesService["guardTimeReport"], htmlStyle.GetHtmlStyle());

            //Добавление заголовка
            string siteIds = "";
            // Produces "Id - Name" entries joined by ", ", for example "7 - A, 9 - B".
            for (int i = 0; i < SelectedSites.Count; i++)
            {
                siteIds += $"{SelectedSites[i].Item.Id} - {SelectedSites[i].Item.Name}";
                if (i != SelectedSites.Count - 1)
                    siteIds += ", ";
            }
            string header = $"<strong>" + String.Format(App.StringResourcesService["guardTimeAReportndCostFor"], siteIds) +
                $"</strong>";
            text += HtmlGenerator.AddLine(header, "text-align: center;");

            //Добавление атрибутов
            HtmlTable infoTable = new HtmlTable()
            {
                Border = 0,
                Style = "margin-bottom: 10;"
            };
            infoTable.Rows = new List<HtmlTableRow>();
            string siteAddress = "<strong>";
            for (int i = 0; i < SelectedSites.Count; i++)
            {
                ContractModel contract;
                // Each site gets one line of Id, name, contract number and address text. The
                // number is left empty when no contract is found.
                siteAddress += $"<br>" + $"{SelectedSites[i].Item.Id}, {SelectedSites[i].Item.Name}, {(FindContract(SelectedSites[i].Item.ContractId, out contract) ? contract.Number : "")}, {SelectedSites[i].Item.AddressText}";
                if (i != SelectedSites.Count - 1)
                    header += "; ";
            }
            // The contract cache is dropped after its last lookup in this run.
            contractsForReport = null;
            siteAddress += "</strong>";
            HtmlTableCell firstCell = new HtmlTableCell(siteAddress, false, 0);
            HtmlTableCell secondCell = new HtmlTableCell($"<strong>{App.StringResourcesService["period"]}: {String.Format(App.StringResourcesService["fromDateToDate"], StartDate.ToString("G"), EndDate.ToString("G"))}<strong>", false, 0);
            secondCell.Style = "text-align: right;";
            infoTable.Rows.Add(new HtmlTableRow());
            infoTable.Rows[0].Cells.Add(firstCell);
            infoTable.Rows[0].Cells.Add(secondCell);
            infoTable.Style = "width: 100%; margin-bottom: 10;";
            text += infoTable.GetHtmlTable();

            //Таблица с расходами
            HtmlTable costTable = new HtmlTable()
            {
                Border = 1,
            };
            // This array is indexed by (int)TariffType, so enum value 0 must mean hourly and 1
            // must mean fixed.
            string[] tariffs = { App.StringResourcesService["hourly"], App.StringResourcesService["fixed"] };
            HtmlTableRow header2Row = new HtmlTableRow(true);
            header2Row.Cells.Add(new HtmlTableCell(App.StringResourcesService["sequentialNumberShort"], false, 0));
            header2Row.Cells.Add(new HtmlTableCell(App.StringResourcesService["sectionId"], false, 0));
            header2Row.Cells.Add(new HtmlTableCell(App.StringResourcesService["sectionName"], false, 0));
            header2Row.Cells.Add(new HtmlTableCell(App.StringResourcesService["guardTimeByContract"], false, 0));
            header2Row.Cells.Add(new HtmlTableCell(App.StringResourcesService["actualGuardTime"], false, 0));
            header2Row.Cells.Add(new HtmlTableCell(App.StringResourcesService["exceedingGuardTime"], false, 0));
            header2Row.Cells.Add(new HtmlTableCell(App.StringResourcesService["rate"], false, 0));
            header2Row.Cells.Add(new HtmlTableCell(App.StringResourcesService["contractGuardTimeCost"], false, 0));
            header2Row.Cells.Add(new HtmlTableCell(App.StringResourcesService["actualGuardTimeCost"], false, 0));
            header2Row.Cells.Add(new HtmlTableCell(App.StringResourcesService["actualAndContractCostDiff"], false, 0));
            costTable.Rows.Add(header2Row);
            // Running totals for the footer, summed from the unrounded row values.
            double contractTimeTotal = 0, totalRealTime = 0, totalGuardTimeOverflow = 0, totalContractCost = 0, totalRealCost = 0, totalCostDiff = 0;
            int label = 0;
            foreach (GuardCostEntryModel c in Costs)
            {
                List<string> cells = new List<string>();
                // Row numbers start at 1.
                cells.Add((++label).ToString());
                cells.Add(c.SectionId.ToString());
                cells.Add(c.SectionName);
                cells.Add(c.ContractTime.ToString());
                cells.Add(c.RealTime.ToString());
                cells.Add(c.GuardTimeOverflow.ToString());
                // The rate cell holds the tariff name and HourCost on separate lines.
                cells.Add($"{tariffs[(int)c.TariffType]}\n{c.HourCost}");
                cells.Add(c.ContractCost.ToString());
                cells.Add(Math.Round(c.RealCost, 2).ToString());
                cells.Add(c.CostDiff.ToString());

                contractTimeTotal += c.ContractTime;
                totalRealTime += c.RealTime;
                totalGuardTimeOverflow += c.GuardTimeOverflow;
                totalContractCost += c.ContractCost;
                totalRealCost += c.RealCost;
                totalCostDiff += c.CostDiff;

                costTable.AddRow(cells, false);
            }
            // The footer places labels where the first columns are, then the totals rounded to two
            // decimals.
            List<HtmlTableCell> cost_footer = new List<HtmlTableCell>();
            cost_footer.Add(new HtmlTableCell(App.StringResourcesService["totalForSiteColon"], 2, "foot"));
            cost_footer.Add(new HtmlTableCell(App.StringResourcesService["totalGuardTime"], false, 0, "foot"));
            cost_footer.Add(new HtmlTableCell(Math.Round(contractTimeTotal, 2).ToString(), false, 0, "foot"));
            cost_footer.Add(new HtmlTableCell(Math.Round(totalRealTime, 2).ToString(), false, 0, "foot"));
            cost_footer.Add(new HtmlTableCell(Math.Round(totalGuardTimeOverflow, 2).ToString(), false, 0, "foot"));
            cost_footer.Add(new HtmlTableCell(App.StringResourcesService["totalGuardCost"], false, 0, "foot"));
            cost_footer.Add(new HtmlTableCell(Math.Round(Math.Round(totalContractCost, 2), 2).ToString(), false, 0, "foot"));
            cost_footer.Add(new HtmlTableCell(Math.Round(Math.Round(totalRealCost, 2), 2).ToString(), false, 0, "foot"));
            cost_footer.Add(new HtmlTableCell(Math.Round(Math.Round(totalCostDiff, 2), 2).ToString(), false, 0, "foot"));
            costTable.AddRow(cost_footer);

            costTable.Style = "border-collapse: collapse; width: 100%;";
            text += costTable.GetHtmlTable();


            // The creation time is local time in "G" format, taken when the HTML is built.
            text += HtmlGenerator.AddLine($"<strong>{App.StringResourcesService["reportCreateDate"]}: {System.DateTime.Now.ToString("G")}</strong>");

            text += HtmlGenerator.CloseHtml();

            SaveFileAsync(text);
        }
        /// <summary>
        /// Runs only after schedules and events are both loaded. Minutes become whole hours rounded
        /// up: 125 minutes gives 125/60 = 2 with remainder 5, so 3 hours.
        /// </summary>
        private void CalculateReportData()
        {
            foreach (GuardCostEntryModel model in Costs)
            {
                // The site id passed in is the Id two Parent levels above the section.
                int realTim = CalculateTimeOfFacts((model.Target as SectionModel).Parent.Parent.Id, model.Target as SectionModel, StartDate, EndDate);
                int roundRealTime = realTim / 60;
                if (realTim % 60 != 0) roundRealTime++;
                model.RealTime = roundRealTime;
            }

            foreach (GuardCostEntryModel cost in Costs)
            {
                int contractTime = CalculateTimeOfContract(cost.Target as SectionModel, StartDate, EndDate);
                int roundContractTime = contractTime / 60;
                if (contractTime % 60 != 0) roundContractTime++;
                cost.ContractTime = roundContractTime;

                // The hour tariff multiplies hours by HourCost: a contract of 5 h, a real time of
                // 3 h and a rate of 150 give 750 and 450, a difference of -300. Any other tariff
                // uses HourCost as a flat amount for both, so the difference is 0.
                if (cost.TariffType == GuardCostEntryModel.TariffTypeEnum.Hour)
                {
                    cost.ContractCost = cost.ContractTime * cost.HourCost;
                    cost.RealCost = cost.RealTime * cost.HourCost;
                }
                else
                {
                    cost.ContractCost = cost.HourCost;
                    cost.RealCost = cost.HourCost;
                }
                // Overflow is never negative: real 3 and contract 5 give 0, while real 7 and
                // contract 5 give 2.
                cost.GuardTimeOverflow = cost.RealTime - cost.ContractTime > 0 ? cost.RealTime - cost.ContractTime : 0;
                cost.CostDiff = cost.RealCost - cost.ContractCost;
            }
            CreateReport();
        }
        /// <summary>
        /// Считает время, когда объект был под охраной
        /// </summary>
        /// <param name="siteId"></param>
        /// <param name="section"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns>время под охраной в минутах</returns>
        private int CalculateTimeOfFacts(int siteId, SectionModel section, DateTime startTime, DateTime endTime)
        {
            // Works in minutes. Events whose SectionId is 0 count for every section of the site.
            int totalTime = 0;
            int lastAdd = 0;
            DateTime prevDateTime = DateTime.Now;
            // Keeps only this site's events inside the period, in their order in Events.
            List<EventModel> histories = Events.Where(e => e.Sites.Any(s => s.Id == siteId) && TimeUtils.UnixTimestampToDateTime(e.Time) >= startTime && TimeUtils.UnixTimestampToDateTime(e.Time) <= endTime).ToList();
            // With no events, the whole period counts: the default period of midnight seven days
            // ago to 23:59:59 today gives 11519 minutes, which rounds up to 192 hours.
            if (histories.Count == 0)
            {
                totalTime +=(int)(endTime - startTime).TotalMinutes;
                return totalTime;
            }

            // i runs over all of the site's events, including ones skipped for another section, so
            // the first and last tests refer to positions in the whole list.
            for (int i = 0; i < histories.Count; i++)
            {
                var history = histories[i];
                // Events that belong to a different section are skipped for this section.
                if (history.SectionId != 0 && history.SectionId != section.Id)
                    continue;

                // An Active 0 event in first position counts the time from the period start up to
                // that event.
                if (history.Active == 0 && i == 0)
                {
                    totalTime += (int)(TimeUtils.UnixTimestampToDateTime(history.Time) - startTime).TotalMinutes;
                    lastAdd = 0;
                    continue;
                }

                // An Active 1 event in last position counts up to the period end.
                if (i == histories.Count - 1 && history.Active == 1)
                {
                    totalTime += (int)(endTime - TimeUtils.UnixTimestampToDateTime(history.Time)).TotalMinutes;
                }
                else if (history.Active == 1)
                {
                    // An Active 1 event elsewhere only records its time. A later 1 before any 0
                    // replaces the recorded time.
                    lastAdd = 1;
                    prevDateTime = TimeUtils.UnixTimestampToDateTime(history.Time);
                    continue;
                }
                else if (lastAdd == 1)
                {
                    // An Active 0 event after a recorded 1 adds the span between them: a 1 at
                    // 10:00 and a 0 at 12:30 add 150 minutes. A 0 with no recorded 1 adds nothing.
                    lastAdd = 0;
                    totalTime += (int)(TimeUtils.UnixTimestampToDateTime(history.Time) - prevDateTime).TotalMinutes;
                    continue;
                }
            }
            return totalTime;
        }
        /// <summary>
        /// Returns as soon as the work is queued through App.ShellService.AddAction. Every path
        /// inside restores the cursor and CanCreateReport, and only a successful write also closes
        /// the window.
        /// </summary>
        public void SaveFileAsync(string text)
        {
            App.ShellService.AddAction(new Action(async () =>
            {
                // The title is followed by the current time with ':' and '/' replaced by '_', then
                // the format extension.
                string initFileName = $"{App.StringResourcesService["guardTimeReport"]} {DateTime.Now.ToString().Replace(':', '_').Replace('/', '_')}.{SelectedFormat.FormatString}";
                string result;
                // The configuration decides between asking for a path and saving straight to a
                // fixed folder.
                if (App.ConfigurationService.Report_ShowSaveDialog)
                {
                    var saveDialog = new SaveFileDialog();
                    saveDialog.Title = App.StringResourcesService["guardTimeReportSaving"];
                    saveDialog.InitialFileName = initFileName;
                    saveDialog.Filters.Add(new FileDialogFilter()
                    {
                        Name = SelectedFormat.FormatString + " report file (*." + SelectedFormat.FormatString + ")",
                        Extensions = { SelectedFormat.FormatString ?? "" }
                    });
                    //Save the file
                    result = null;
                    // An exception from the dialog shows an error and leaves result null, which
                    // leads to the branch that only restores the UI.
                    try
                    {
                        result = await saveDialog.ShowAsync(App.MainWindow);
                    }
                    catch
                    {
                        UserControl.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Arrow);
                        CanCreateReport = true;
                        await MB.Show(App.StringResourcesService["cantSaveInWindows"], App.StringResourcesService["error"], Utils.CustomControls.MessageBoxControl.MessageBoxButton.OK, Utils.CustomControls.MessageBoxControl.MessageBoxImage.Error, UserControl as Views.Reports.GuardTimeReportWindow);
                    }
                }
                else
                {
                    // Without a dialog, the file goes into a folder named by the "reports" string,
                    // resolved against the current directory.
                    result = App.StringResourcesService["reports"] + "/";
                    result = Path.GetFullPath(result) + initFileName;
                }


                if (result != null)
                {
                    // The folder is found by removing the file name text from the full path, and
                    // it is created if missing.
                    string folderPath = result.Replace(Path.GetFileName(result), "");
                    try
                    {
                        if (!System.IO.Directory.Exists(folderPath))
                            System.IO.Directory.CreateDirectory(folderPath);

                        // Only pdf is converted. Html and xls both receive the HTML text as
                        // written.
                        if (SelectedFormat.FormatString == "pdf")
                        {
                            CreatePDF(result, text);
                        }
                        else
                        {
                            File.WriteAllText(result, text);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed write or conversion is logged and shown, and the window stays
                        // open for another try.
                        App.LogService.Print(ex);
                        UserControl.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Arrow);
                        CanCreateReport = true;
                        await MB.Show(ex.Message, App.StringResourcesService["error"], Utils.CustomControls.MessageBoxControl.MessageBoxButton.OK, Utils.CustomControls.MessageBoxControl.MessageBoxImage.Error, UserControl as Views.Reports.GuardTimeReportWindow);
                        return;
                    }

                    UserControl.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Arrow);
                    CanCreateReport = true;
                    await MB.Show(App.StringResourcesService["reportSaved"], App.StringResourcesService["guardTimeReportSaving"], Utils.CustomControls.MessageBoxControl.MessageBoxButton.OK, Utils.CustomControls.MessageBoxControl.MessageBoxImage.Information, UserControl as Views.Reports.GuardTimeReportWindow);
                    //Открывает папку, куда был сохранен отчет, и выделяет его
                    if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                    {
                        // Explorer receives /select with the quoted path.
                        string browserParam = " /select, \"" + result + "\"";
                        System.Diagnostics.Process.Start("explorer.exe", browserParam);
                    }
                    else
                    {
                        try
                        {
                            // On other platforms the folder is passed to Process.Start, and a
                            // failure here is only logged.
                            System.Diagnostics.Process.Start(folderPath);
                        }
                        catch (Exception ex)
                        {
                            App.LogService.Print(ex);
                        }
                    }
                    // Close unhooks the response handler and closes the window after a successful
                    // save.
                    Close();
                }
                else
                {
                    // A null result, from a failed dialog, restores the cursor and the create
                    // button without writing anything.
                    UserControl.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Arrow);
                    CanCreateReport = true;
                }
            }));
        }
        public void CreatePDF(string result, string text)
        {
            // Uses WkHtmlToPdfDotNet to render the HTML string. An exception here propagates to
            // the catch in SaveFileAsync, which shows it.
            var converter = new WkHtmlToPdfDotNet.BasicConverter(new WkHtmlToPdfDotNet.PdfTools());

            var doc = new WkHtmlToPdfDotNet.HtmlToPdfDocument()
            {
                GlobalSettings = {
                    ColorMode = WkHtmlToPdfDotNet.ColorMode.Color,
                    Orientation = WkHtmlToPdfDotNet.Orientation.Landscape,
                    PaperSize = WkHtmlToPdfDotNet.PaperKind.A4Plus
                },
                Objects = {
                    new WkHtmlToPdfDotNet.ObjectSettings() {
                        PagesCount = true,
                        HtmlContent = text,
                        WebSettings = { DefaultEncoding = "utf-8" },
                        HeaderSettings = { FontSize = 9, Right = "Page [page] of [toPage]", Line = true, Spacing = 2.812 }
                    }
                }
            };

            // The whole pdf is built in memory, and the converter is disposed before the bytes are
            // written.
            var pdf = converter.Convert(doc);
            converter.Dispose();
            File.WriteAllBytes(result, pdf);
        }

        /// <summary>
        /// Считает время, когда объект был под охраной по договору
        /// </summary>
        /// <param name="section"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns>время под охраной в минутах</returns>
        private int CalculateTimeOfContract(SectionModel section, DateTime startTime, DateTime endTime)
        {
            // Each day slice of the period adds the total length of the merged schedule entries
            // for its weekday. A slice's own times only pick the weekday, so a partial first or
            // last day still counts each entry in full.
            int totalTime = 0;

            List<DayWrap> usedDayWraps = CalculateDayWraps(startTime, endTime);

            // A section with no schedules contributes 0 minutes.
            var schedules = Schedules.ContainsKey(section) ? Schedules[section] : null;
            foreach (DayWrap dw in usedDayWraps)
            {
                if (schedules == null || schedules.Count == 0)
                {
                    break;
                }

                List<ScheduleEntry> WeekDays = CalculateIntersectSchedules(dw, schedules);

                foreach (ScheduleEntry item in WeekDays)
                {
                    // Each entry's length in minutes is truncated to an int before it is added.
                    double s = (item.TimeEnd.DateTime - item.TimeStart.DateTime).TotalMinutes;
                    totalTime += (int)(s);
                }
            }

            return totalTime;
        }
        private List<DayWrap> CalculateDayWraps(DateTime startTime, DateTime endTime)
        {
            // The first slice runs from startTime to 23:59 that day, or to endTime on the same
            // day. Middle slices run from 00:00 to 23:59, and the last slice ends at endTime. The
            // default period therefore yields eight slices.
            List<DayWrap> usedDayWraps = new List<DayWrap>();
            DateTime tempTime = startTime;
            // The do loop runs at least once, so a start at or after the end still gives one
            // slice.
            do
            {
                if (tempTime == startTime)
                {
                    DateTime endOfStartDay = startTime.Year == endTime.Year && startTime.Month == endTime.Month && startTime.Day == endTime.Day ? endTime : startTime.Date.AddDays(1).AddMinutes(-1);
                    usedDayWraps.Add(new DayWrap(startTime, endOfStartDay));
                    tempTime = startTime.Date.AddDays(1);
                }
                else if (tempTime.Year == endTime.Year && tempTime.Month == endTime.Month && tempTime.Day == endTime.Day)
                {
                    usedDayWraps.Add(new DayWrap(tempTime, endTime));
                    tempTime = tempTime.AddHours(24);
                }
                else
                {
                    usedDayWraps.Add(new DayWrap(tempTime, new DateTime(tempTime.Year, tempTime.Month, tempTime.Day, 23, 59, 0)));
                    tempTime = tempTime.AddHours(24);
                }
            }
            while (tempTime < endTime);
            return usedDayWraps;
        }
        private List<ScheduleEntry> CalculateIntersectSchedules(DayWrap day, ObservableCollection<ScheduleEntry> schedules)
        {
            // Sorting a copy by start time leaves the shared collection in Schedules unordered.
            List<ScheduleEntry> sortedSchedules = new List<ScheduleEntry>(schedules.ToList().OrderBy(s => s.TimeStart.DateTime));
            if (sortedSchedules == null || sortedSchedules.Count == 0)
            {
                return new List<ScheduleEntry>();
            }
            List<ScheduleEntry> intersects = new List<ScheduleEntry>();

            foreach (ScheduleEntry schedule in sortedSchedules)
            {
                // Maps DayOfWeek so Sunday (0) becomes 6 and Monday (1) becomes 0, matching
                // SelectedDays numbered Monday 0 to Sunday 6.
                int day_int = (int)day.TimeStart.DayOfWeek > 0 ? (int)day.TimeStart.DayOfWeek - 1 : 6;
                if (!schedule.SelectedDays.Contains(day_int))
                {
                    continue;
                }

                if (intersects.Count == 0)
                {
                    intersects.Add(schedule);
                }
                else
                {
                    // With entries sorted by start, an entry starting inside a kept interval
                    // either extends it, so 08:00–12:00 plus 11:00–14:00 gives 08:00–14:00, or is
                    // dropped when it ends earlier. An entry starting after every kept interval is
                    // added.
                    ScheduleEntry it = intersects.FirstOrDefault(Item => Item.TimeStart.DateTime <= schedule.TimeStart.DateTime && Item.TimeEnd.DateTime >= schedule.TimeStart.DateTime);
                    if (it != null)
                    {
                        if (it.TimeEnd.DateTime < schedule.TimeEnd.DateTime)
                        {
                            // The merged entry keeps Day and DayType from the earlier entry.
                            ScheduleEntry etm = new ScheduleEntry(it.TimeStart.DateTime, schedule.TimeEnd.DateTime) { Day = it.Day, DayType = it.DayType };
                            intersects.Remove(it);
                            intersects.Add(etm);
                        }
                    }
                    else
                    {
                        intersects.Add(schedule);
                    }
                }
            }
            return intersects;
        }

        public void Close()
        {
            // Unhooks the response handler before closing. A null UserControl only skips closing
            // the window.
            Dispose();
            if(UserControl != null) (UserControl as Views.Reports.GuardTimeReportWindow).Close();
        }
        public void Dispose()
        {
            // Removing a handler that is no longer attached does nothing, so a second Dispose call
            // is harmless.
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
    }
}
