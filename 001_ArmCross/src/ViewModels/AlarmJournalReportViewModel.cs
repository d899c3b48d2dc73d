/*
 * Builds an alarm journal report from a server response and saves it as a file. The view model
 * holds every site with its selection flag, filter chips (type, category, deploy date, district),
 * a text search and the report options. Apply sends a REPORT_ALARMS request and keeps its id. The
 * response handler, subscribed in the constructor, accepts only the matching id, parses the packet
 * and calls CreateReport. CreateReport renders an HTML table whose columns follow the Add* flags
 * and hands it to SaveFileAsync, which writes HTML text or a PDF and then closes the window.
 * CanApply drives the wait cursor while a request is pending, and Dispose removes the response
 * subscription.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using ArmCross.Models;
using ArmCross.Models.ReportFileModel;
using ArmCross.Models.SelectableItemModel;
using ArmCross.Models.SiteFilterModels;
using ArmCross.Services.ClassesService.Models;
using ArmCross.Services.ResponseService;
using ArmCross.Utils;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Utils.HtmlUtils;
using ArmCross.Utils.TimeUtils;
using ArmCross.Views;
using ReactiveUI;
using System.Collections.Generic;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using ArmCross.Models.AlarmReportModel;
using ArmCross.Models.AlarmReasonModel;
using ArmCross.Views.Reports;
using WkHtmlToPdfDotNet;
using WkHtmlToPdfDotNet.Contracts;

namespace ArmCross.ViewModels
{
    internal class AlarmJournalReportViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Cache of users resolved by FindUser. It is created on the first lookup and grows as new
        /// ids are found, so each user is fetched from the cache controller once per view model.
        /// </summary>
        public List<UserModel> usersForDecode;

        /// <summary>
        /// Id returned by GetReportAlarms in Apply. The response handler drops REPORT_ALARMS
        /// responses with any other id, so only the latest request produces a report.
        /// </summary>
        private uint requestId;
        /// <summary>
        /// Last parsed report response. The handler sets it just before calling CreateReport, which
        /// reads its Items.
        /// </summary>
        private AlarmReportModel alarmReportData;
        /// <summary>
        /// Close-reason lookup table built in the constructor: AlarmActions constants first, then
        /// data-service reasons prefixed with the closingColon text. Lookups by Id use
        /// FirstOrDefault, so if an id appears in both sources the constant entry wins.
        /// </summary>
        private List<AlarmReasonModel> alarmCloseReasons;

        /// <summary>
        /// Report window, set from outside after construction. It owns the message boxes and the
        /// save dialog and receives the cursor changes; while it is null, CanApply only stores its
        /// value.
        /// </summary>
        public AlarmJournalReportWindow ui { get; set; }
        /// <summary>
        /// Every site from the data service, each wrapped once. Filtering and search build new
        /// collections that reference these same wrappers, so a checkbox ticked in any view changes
        /// the one shared IsSelected flag.
        /// </summary>
        public ObservableCollection<SelectableItemModel<SiteModel>> Sites { get; set; }
        private ObservableCollection<SelectableItemModel<SiteModel>> filteredSites;
        /// <summary>
        /// Sites currently shown. Filtering and search replace the whole collection instead of
        /// editing it, so the setter also raises SitesCount, which is read from the new instance.
        /// </summary>
        public ObservableCollection<SelectableItemModel<SiteModel>> FilteredSites
        {
            get => filteredSites;
            set
            {
                this.RaiseAndSetIfChanged(ref filteredSites, value);
                this.RaisePropertyChanged(nameof(SitesCount));
            }
        }
        public ObservableCollection<SelectableItemModel<SiteModel>> SelectedSites { get; set; }
        public string SitesCount => FilteredSites.Count.ToString();
        /// <summary>
        /// Output choices. The constructor selects the first entry (html). FormatString becomes the
        /// file extension, and only "pdf" takes the conversion branch in SaveFileAsync.
        /// </summary>
        public ObservableCollection<ReportFileModel> Format { get; set; } = new()
        {
            new ReportFileModel (App.StringResourcesService["htmlFormat"], "html"),
            new ReportFileModel (App.StringResourcesService["xlsFormat"], "xls"),
            new ReportFileModel (App.StringResourcesService["pdfFormat"], "pdf")
        };
        private ReportFileModel selectedFormat;
        public ReportFileModel SelectedFormat
        {
            get => selectedFormat;
            set => this.RaiseAndSetIfChanged(ref selectedFormat, value);
        }
        /// <summary>
        /// The position of the selected text in this list is sent as the delegation type, so the
        /// order defines the values 0, 1 and 2.
        /// </summary>
        public List<string> DelegationOptions { get; set; } = new List<string>()
        {
            App.StringResourcesService["allSites"], App.StringResourcesService["delegatedSites"], App.StringResourcesService["domainSites"]
        };
        private string selectedDelegationMode;
        public string SelectedDelegationMode
        {
            get => selectedDelegationMode;
            set => this.RaiseAndSetIfChanged(ref selectedDelegationMode, value);
        }
        private bool onlyWithPS;
        public bool OnlyWithPS
        {
            get => onlyWithPS;
            set => this.RaiseAndSetIfChanged(ref onlyWithPS, value);
        }
        private bool addSiteId;
        public bool AddSiteId
        {
            get => addSiteId;
            set => this.RaiseAndSetIfChanged(ref addSiteId, value);
        }
        private bool addAddress;
        public bool AddAddress
        {
            get => addAddress;
            set => this.RaiseAndSetIfChanged(ref addAddress, value);
        }
        private bool addGZComingTime;
        public bool AddGZComingTime
        {
            get => addGZComingTime;
            set => this.RaiseAndSetIfChanged(ref addGZComingTime, value);
        }
        private bool addDCReport;
        public bool AddDCReport
        {
            get => addDCReport;
            set => this.RaiseAndSetIfChanged(ref addDCReport, value);
        }
        private bool addComment;
        public bool AddComment
        {
            get => addComment;
            set => this.RaiseAndSetIfChanged(ref addComment, value);
        }
        private bool addGZContact;
        public bool AddGZContact
        {
            get => addGZContact;
            set => this.RaiseAndSetIfChanged(ref addGZContact, value);
        }
        private bool addCloseTime;
        public bool AddCloseTime
        {
            get => addCloseTime;
            set => this.RaiseAndSetIfChanged(ref addCloseTime, value);
        }
        /// <summary>
        /// Each assignment re-runs Search right away, so every edit of the text narrows the
        /// chip-filtered list again from scratch.
        /// </summary>
        private string? searchString;
        public string? SearchString
        {
            get => searchString;
            set
            {
                this.RaiseAndSetIfChanged(ref searchString, value);
                Search(value);
            }
        }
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
        private ObservableCollection<SiteFilterModel>? siteTypesFilters;
        public ObservableCollection<SiteFilterModel>? SiteTypesFilters
        {
            get => siteTypesFilters;
            set => this.RaiseAndSetIfChanged(ref siteTypesFilters, value);
        }
        private ObservableCollection<SiteFilterModel>? siteCategoryFilters;
        public ObservableCollection<SiteFilterModel>? SiteCategoryFilters
        {
            get => siteCategoryFilters;
            set => this.RaiseAndSetIfChanged(ref siteCategoryFilters, value);
        }
        private ObservableCollection<SiteFilterModel>? deployFilters;
        public ObservableCollection<SiteFilterModel>? DeployFilters
        {
            get => deployFilters;
            set => this.RaiseAndSetIfChanged(ref deployFilters, value);
        }
        private ObservableCollection<SiteFilterModel>? districtFilters;
        public ObservableCollection<SiteFilterModel>? DistrictFilters
        {
            get => districtFilters;
            set => this.RaiseAndSetIfChanged(ref districtFilters, value);
        }
        private ObservableCollection<SiteFilterModel> selectedFilters;
        public ObservableCollection<SiteFilterModel> SelectedFilters
        {
            get => selectedFilters;
            set => this.RaiseAndSetIfChanged(ref selectedFilters, value);
        }
        private DateTime startDate;
        public DateTime StartDate
        {
            get => startDate;
            set => this.RaiseAndSetIfChanged(ref startDate, value);
        }
        private DateTime endDate;
        public DateTime EndDate
        {
            get => endDate;
            // Stores the last second of the given day: a midnight value becomes 23:59:59 of that
            // day. The shift is applied to whatever is assigned, so callers must pass a date at
            // midnight, or the end moves into the following day.
            set
            {
                value = value.AddDays(1);
                value = value.AddSeconds(-1);
                this.RaiseAndSetIfChanged(ref endDate, value);
            }
        }
        public bool AllSites
        {
            get => Sites.All(s => s.IsSelected) && SelectedFilters.Count == 0; //Если выбраны все сайты и нет фильтров, то ВСЕ
        }
        private bool canApply = false;
        public bool CanApply
        {
            get => canApply;
            // The cursor change goes through the shell service's action queue rather than running
            // in the caller. The stored value still changes at once, so bindings see it before the
            // cursor updates.
            set
            {
                if (ui != null)
                {
                    App.ShellService!.AddAction(new Action(() =>
                    {
                        if (value)
                            ui.Cursor = new Cursor(StandardCursorType.Arrow);
                        else
                            ui.Cursor = new Cursor(StandardCursorType.Wait);
                    }));
                }
                this.RaiseAndSetIfChanged(ref canApply, value);
            }
        }

        /// <summary>
        /// Order matters here: the collections must exist before they are filled, and the data
        /// service must already hold Districts, Sites and Directories. The AlarmActions constant
        /// must exist in the classes service. ui is still null during construction, so setting
        /// CanApply at the end changes no cursor.
        /// </summary>
        public AlarmJournalReportViewModel()
        {
            Sites = new ObservableCollection<SelectableItemModel<SiteModel>>();
            FilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();
            SiteTypesFilters = new ObservableCollection<SiteFilterModel>();
            SiteCategoryFilters = new ObservableCollection<SiteFilterModel>();
            DeployFilters = new ObservableCollection<SiteFilterModel>();
            DistrictFilters = new ObservableCollection<SiteFilterModel>();
            // Passes through the EndDateDeploy setter, so the deploy range defaults to yesterday
            // 00:00 through today 23:59:59.
            StartDateDeploy = DateTime.Today.AddDays(-1);
            EndDateDeploy = DateTime.Today;
            SelectedFilters = new ObservableCollection<SiteFilterModel>();
            SelectedFormat = Format.FirstOrDefault();
            // One district chip per non-null district. Its Value is the district Id, which
            // AcceptFilter compares with each site's DistrictId.
            foreach (DistrictModel d in App.DataService!.Districts)
                if (d != null)
                    DistrictFilters.Add(new SiteFilterModel()
                    {
                        Name = d.Name,
                        SiteFilterType = SiteFilterTypes.District,
                        Value = d.Id,
                    });
            // The deploy category has this single chip. Its Value is not read by the filter;
            // ChangeDeploySelection later replaces its Name with the chosen date range.
            DeployFilters!.Add(new SiteFilterModel()
            {
                SiteFilterType = SiteFilterTypes.Deploy,
                Name = App.StringResourcesService["time"],
                Value = 1,
                IsSelected = false
            });
            // Each wrapper goes into both Sites and FilteredSites as the same object, so every
            // site starts visible and unchecked.
            foreach (SiteModel site in App.DataService.Sites!)
            {
                SelectableItemModel<SiteModel> itemModel = new SelectableItemModel<SiteModel>()
                {
                    IsSelected = false,
                    Item = site,
                    IsVisible = true
                };
                Sites.Add(itemModel);
                FilteredSites.Add(itemModel);
                // Chips are added only for distinct type values. For example, sites with types 5,
                // 5 and 0 yield two chips: "emptyType" for 0, and the directory entry for Id 5 (or
                // "unknownType" if the directory has no Id 5).
                if (!SiteTypesFilters.Any(f => f.Value == site.Type))
                {
                    string name;
                    if (site.Type == 0)
                        name = App.StringResourcesService["emptyType"];
                    else
                        name = App.DataService.Directories.FirstOrDefault(r => r.Id == site.Type)?.ToString() ?? App.StringResourcesService["unknownType"];
                    SiteTypesFilters.Add(new SiteFilterModel()
                    {
                        SiteFilterType = SiteFilterTypes.SiteType,
                        Name = name,
                        Value = site.Type,
                        IsSelected = false
                    });
                }
                // Same deduplication for categories. Category 0 gets the emptyCategory label, and
                // a category missing from the directory gets unknownN.
                if (!SiteCategoryFilters.Any(f => f.Value == site.Category))
                {
                    string name;
                    if (site.Category == 0)
                        name = App.StringResourcesService["emptyCategory"];
                    else
                        name = App.DataService.Directories.FirstOrDefault(r => r.Id == site.Category)?.ToString() ?? App.StringResourcesService["unknownN"];
                    SiteCategoryFilters.Add(new SiteFilterModel()
                    {
                        SiteFilterType = SiteFilterTypes.SiteCategory,
                        Name = name,
                        Value = site.Category,
                        IsSelected = false
                    });
                }
            }
            // The close-reason column is included by default; the other optional columns start
            // off.
            AddDCReport = true;
            ConstModel actionsConst = App.ClassesService!.Classes!.Const.GetConst("AlarmActions");
            alarmCloseReasons = new List<AlarmReasonModel>();
            foreach (ConstKeyValue kvp in actionsConst.Values)
            {
                alarmCloseReasons.Add(new AlarmReasonModel() { Id = kvp.Key, Description = kvp.Value });
            }
            // Data-service reasons come after the constants, so their Ids only matter when the
            // constants lack them.
            if (App.DataService.Reasons != null && App.DataService.Reasons.Count > 0)
            {
                foreach (AlarmReasonModel r in App.DataService.Reasons)
                {
                    alarmCloseReasons.Add(new AlarmReasonModel() { Id = r.Id, Description = App.StringResourcesService["closingColon"] + r.Description });
                }
            }

            // Stays subscribed until Dispose runs, so the handler keeps running for as long as the
            // view model is not disposed.
            App.ResponseService!.AfterResponseHandled += ResponseService_AfterResponseHandled;
            SelectedDelegationMode = DelegationOptions[0];
            // The default period runs from yesterday 00:00 to today 23:59:59, because the EndDate
            // setter extends the value.
            StartDate = DateTime.Today.AddDays(-1);
            EndDate = DateTime.Today;
            CanApply = true;
        }

        public void HideAllFilters()
        {
            IsSiteTypesFilterVisible = false;
            IsSiteCategoryFilterVisible = false;
            IsDeployFilterVisible = false;
            IsDistrictFilterVisible = false;
        }
        /// <summary>
        /// Only one filter popup is open at a time: the other three are closed, and this one
        /// toggles, so a second click hides it.
        /// </summary>
        public void ShowSiteTypesFilter()
        {
            IsDeployFilterVisible = false;
            IsDistrictFilterVisible = false;
            IsSiteCategoryFilterVisible = false;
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
        /// IsSelected is cleared before AcceptFilter runs, because AcceptFilter reads the flags on
        /// the filter lists, not SelectedFilters.
        /// </summary>
        public void DeleteFilter(SiteFilterModel filter)
        {
            filter.IsSelected = false;
            SelectedFilters.Remove(filter);
            AcceptFilter();
        }
        /// <summary>
        /// Expects the caller to have toggled IsSelected already. The chip list then follows the
        /// flag: each call with the flag set adds the filter once more.
        /// </summary>
        public void ChangeFilterSelection(SiteFilterModel filter)
        {
            if (filter.IsSelected)
                SelectedFilters.Add(filter);
            else
                SelectedFilters.Remove(filter);
            AcceptFilter();
        }

        private DateTime _startDateDeploy;
        public DateTime StartDateDeploy
        {
            get => _startDateDeploy;
            set => this.RaiseAndSetIfChanged(ref _startDateDeploy, value);
        }
        /// <summary>
        /// Upper bound of the deploy-date filter, stored as the end of the chosen day by the setter
        /// below.
        /// </summary>
        private DateTime endDateDeploy;
        public DateTime EndDateDeploy
        {
            get => endDateDeploy;
            set
            {
                value = value.AddDays(1);
                value = value.AddSeconds(-1);
                this.RaiseAndSetIfChanged(ref endDateDeploy, value);
            }
        }
        /// <summary>
        /// If the start is later than the end, the start moves back one day only. For example, a
        /// start at midnight of D+1 against an end at D 23:59:59 becomes D 00:00. A larger gap is
        /// left as is.
        /// </summary>
        public void ChangeDeploySelection(SiteFilterModel filter)
        {
            if (StartDateDeploy > EndDateDeploy)
                StartDateDeploy = StartDateDeploy.AddDays(-1);

            // The chip shows the range as "dd.MM.yy - dd.MM.yy" and is added to SelectedFilters
            // whether or not it is already present.
            filter.Name = $"{StartDateDeploy:dd.MM.yy} - {EndDateDeploy:dd.MM.yy}";
            filter.IsSelected = true;
            SelectedFilters.Add(filter);
            AcceptFilter();
        }

        /// <summary>
        /// Result of the chip filters before the text search. Search narrows this list and never
        /// the full Sites. It stays null until AcceptFilter or the first Search fills it.
        /// </summary>
        private ObservableCollection<SelectableItemModel<SiteModel>> onlyFilteredSites;
        /// <summary>
        /// Chips within one category are OR-ed and the categories are AND-ed; a category with no
        /// selected chip does not restrict. For example, with types 5 and 7 and district 2
        /// selected, a type-7 site in district 2 stays, while a type-7 site in district 3 is
        /// dropped.
        /// </summary>
        public void AcceptFilter()
        {
            onlyFilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();
            foreach (SelectableItemModel<SiteModel>? site in Sites)
            {
                bool visible = true;
                if (SiteTypesFilters!.Any(stf => stf.IsSelected))
                {
                    if (!SiteTypesFilters!.Any(stf => stf.Value == site.Item.Type && stf.IsSelected))
                        visible = false;
                }
                if (visible)
                {
                    if (SiteCategoryFilters!.Any(scf => scf.IsSelected))
                    {
                        if (!SiteCategoryFilters!.Any(scf => scf.Value == site.Item.Category && scf.IsSelected))
                            visible = false;
                    }
                }
                if (visible)
                {
                    if (DeployFilters!.Any(cf => cf.IsSelected))
                    {
                        // DeployTime is a Unix timestamp. The check below only tests whether it
                        // falls inside StartDateDeploy..EndDateDeploy while any deploy chip is
                        // selected; the chip's own Value plays no part.
                        var siteDeploy = TimeUtils.UnixTimestampToDateTime((long)site.Item.DeployTime, false);
                        if (!DeployFilters!.Any(cf => siteDeploy >= StartDateDeploy && siteDeploy <= EndDateDeploy && cf.IsSelected))
                            visible =
                            false;
                    }
                }
                if (visible)
                {
                    if (DistrictFilters!.Any(cf => cf.IsSelected))
                    {
                        if (!DistrictFilters!.Any(cf => cf.Value == site.Item.DistrictId && cf.IsSelected))
                            visible =
                            false;
                    }
                }
                if (visible)
                    onlyFilteredSites.Add(site);
            }
            // When search text is present, it is applied again on top of the new chip result, so
            // the visible list reflects both.
            if (!string.IsNullOrWhiteSpace(SearchString))
                Search(SearchString);
            else
                FilteredSites = onlyFilteredSites;
        }

        /// <summary>
        /// The lambda assigns and then yields true, so All never stops early and every visible site
        /// is checked. Sites hidden by filters or search keep their current flag.
        /// </summary>
        public void CheckAllSites()
        {
            FilteredSites.All(s => s.IsSelected = true);
        }

        /// <summary>
        /// Clears only the visible sites; hidden sites that were checked stay checked and still
        /// count in CreateReport if they become visible again.
        /// </summary>
        public void UncheckAllSites()
        {
            foreach (SelectableItemModel<SiteModel> site in FilteredSites)
            {
                site.IsSelected = false;
            }
        }

        /// <summary>
        /// If no chip filter has run yet, the current FilteredSites becomes the base list. Matching
        /// is case-insensitive on the site name and a substring test on the site Id and device
        /// Account digits. For example, "12" matches Id 3120 or account 512.
        /// </summary>
        private void Search(string searchLine)
        {
            if (onlyFilteredSites == null)
            {
                onlyFilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();
                foreach (SelectableItemModel<SiteModel> site in FilteredSites)
                {
                    onlyFilteredSites.Add(site);
                }
            }
            // Assigning an empty collection raises SitesCount as 0; the final raise after the loop
            // publishes the real count.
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
                string lowSearchLine = searchLine.ToLower();
                foreach (SelectableItemModel<SiteModel> site in onlyFilteredSites)
                {
                    if (site.Item.Name.ToLower().Contains(lowSearchLine) ||
                                        site.Item.Id.ToString().Contains(lowSearchLine) ||
                                        (site.Item.Devices != null && site.Item.Devices.Count > 0 && site.Item.Devices.Any(d => d.Account.ToString().Contains(lowSearchLine))))
                        FilteredSites.Add(site);
                }
            }
            this.RaisePropertyChanged(nameof(SitesCount));
        }

        /// <summary>
        /// Handles every response the service processes. Anything other than REPORT_ALARMS, or a
        /// response with a stale id, returns without effect. A positive Result means success; any
        /// other value shows its error text and re-enables Apply.
        /// </summary>
        private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
        {
            string q = response.Query;
            if (q != "REPORT_ALARMS")
                return;
            try
            {
                if (response.Id == requestId)
                {
                    if (response.Result > 0)
                    {
                        try
                        {
                            // A null parse result leaves the window waiting, because only
                            // CreateReport and the error paths set CanApply back.
                            alarmReportData = AlarmReportModel.ParseModel(packet);
                            if (alarmReportData != null)
                                CreateReport();
                        }
                        catch (Exception ex)
                        {
                            App.LogService!.Print(App.StringResourcesService["errorWhileParsingReport"] + ": " + ex.Message);
                            // The message box and the re-enable are queued on the shell's action
                            // queue instead of running in this handler.
                            App.ShellService!.AddAction(new Action(() =>
                            {
                                MB.Show(App.StringResourcesService["errorWhileParsingReport"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, ui);
                                CanApply = true;
                            }));
                        }
                    }
                    else
                    {
                        App.ShellService!.AddAction(new Action(() =>
                        {
                            MB.Show($"{App.StringResourcesService["failedToGetEvents"]}. {App.StringResourcesService["error"]}: {response.Result.GetErrorMessage()}", App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, ui);
                            CanApply = true;
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                App.LogService!.Print(ex);
            }
        }
        /// <summary>
        /// Disables Apply until a response path re-enables it. Each bound is shifted from local
        /// time to UTC by its own offset. For example, at UTC+3 a local start of 00:00 becomes
        /// 21:00 of the previous day.
        /// </summary>
        public void Apply()
        {
            CanApply = false;
            int delegationTypeInt = DelegationOptions.IndexOf(SelectedDelegationMode);

            var timeZone = TimeZoneInfo.Local;
            requestId = App.RequestService!.GetReportAlarms(
                StartDate.AddMinutes(timeZone.GetUtcOffset(StartDate).TotalMinutes * (-1)),
                EndDate.AddMinutes(timeZone.GetUtcOffset(EndDate).TotalMinutes * (-1)),
                -1,
                -1,
                delegationTypeInt, 
                -1);
        }
        /// <summary>
        /// Looks in usersForDecode first, then asks the cache controller. Negative ids skip the
        /// controller and give null. Only users that are found are cached, so a missing id is
        /// looked up again on every call. Returns whether a user was found.
        /// </summary>
        private bool FindUser(int id, out UserModel user)
        {
			user = null;
			if (usersForDecode == null)
				usersForDecode = new List<UserModel>();
			else
                user = usersForDecode.FirstOrDefault(u => u.Id == id);

			if (user == null)
			{
				user = id >= 0 ? App.CacheService!.CacheController!.GetUser((uint)id) : null;
                if (user != null)
                {
                    usersForDecode.Add(user);
                    return true;
                }
				return false;
            }
            return true;
        }
        /// <summary>
        /// Keeps alarms with at least one site that is both visible in FilteredSites and checked,
        /// so a checked site hidden by a filter or search adds nothing. The result is sorted by
        /// AlarmId.
        /// </summary>
        private void CreateReport()
        {
            List<NewAlarmModel> alarms;
            alarms = alarmReportData.Items
                .Where(a => a.Sites.Any(s => FilteredSites.Any(fs => fs.Item.Id == s.Id && fs.IsSelected)))
                .OrderBy(it => it.AlarmId)
                .ToList();
            // Keeps only alarms whose history contains a ProcessedByPoliceTroop state anywhere.
            if (OnlyWithPS)
            {
                alarms = alarms
                    .Where(a => a.States.Any(it => it.State == ReviewProcessingState.ProcessedByPoliceTroop))
                    .ToList();
            }

            // With no alarms left, only an information box is shown and no file is written.
            if (alarms.Count == 0)
                App.ShellService!.AddAction(new Action(() =>
                {
                    MB.Show(App.StringResourcesService["listEmpy"], App.StringResourcesService["noData"], MessageBoxButton.OK, MessageBoxImage.Information, ui);
                    CanApply = true;
                }));
            else
            {
                var htmlReport = "";

                // Styles shared by all table cells and captions in the document.
                HtmlStyle htmlClass = new HtmlStyle();
                htmlClass.ElementsStyles.Add("th", "background-color: lightgray; word-break: break-word; padding: 3pt;");
                htmlClass.ElementsStyles.Add("td", "padding: 3pt;");
                htmlClass.ElementsStyles.Add("caption", "margin-bottom: 10;");
                htmlReport += HtmlGenerator.InitHtml(App.StringResourcesService["alarmReport"], htmlClass.GetHtmlStyle());
                htmlReport += HtmlGenerator.AddLine("<strong>" + App.StringResourcesService["alarmReportTitle"] + "</strong>", style: "text-align: center;");

                // Borderless heading row: the creation time on the left and the requested period
                // on the right.
                HtmlTable titleTable = new HtmlTable()
                {
                    Border = 0
                };
                titleTable.Rows = new List<HtmlTableRow>();
                HtmlTableCell reportCreationDate = new HtmlTableCell($"<strong>{App.StringResourcesService["reportCreationDate"]}: {DateTime.Now.ToString("G")}</strong>", false);
                HtmlTableCell reportPeriod = new HtmlTableCell($"<strong>{App.StringResourcesService["period"]}: {string.Format(App.StringResourcesService["fromDateToDate"], StartDate.ToString("G"), EndDate.ToString("G"))}</strong>", false);
                reportPeriod.Style = "text-align: right;";
                titleTable.Rows.Add(new HtmlTableRow());
                titleTable.Rows[0].Cells.Add(reportCreationDate);
                titleTable.Rows[0].Cells.Add(reportPeriod);
                titleTable.Style = "width: 100%; margin-bottom: 10;";
                htmlReport += titleTable.GetHtmlTable();

                // The header order must match the row order assembled further down, flag for flag,
                // or the cells shift under the wrong headings.
                HtmlTable htmlTable = new HtmlTable() { Border = 1 };
                HtmlTableRow headerRow = new HtmlTableRow(true);
                headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["sequentialNumberShort"], false));
                if (AddSiteId)
                    headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["siteId"], false));
                headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["controlNumberShort"], false));
                headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["admissionDateTime"], false));
                headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["designation"], false));
                headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["message"], false));
                if (AddAddress)
                    headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["address"], false));
                headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["stateTime"], false));
                headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["operatorFullName"], false));
                headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["transmissionTimeToPS"], false));
                headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["psArriveTime"], false));
                if (AddGZComingTime)
                    headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["psArriveDuration"], false));
                headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["psReport"], false));
                headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["psName"], false));
                if (AddDCReport)
                    headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["alarmReason"], false));
                if (AddComment)
                    headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["comment"], false));
                headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["conclusion"], false));
                if (AddGZContact)
                    headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["psContacts"], false));
                if (AddCloseTime)
                    headerRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["closingDateTime"], false));
                htmlTable.Rows.Add(headerRow);

                // Numbers the rows from 1; its final value is the total printed under the table.
                int counter = 0;
                foreach (NewAlarmModel alarm in alarms)
                {
                    List<string> row = new List<string>();
                    string sitesIds = "";
                    // Ids of every data-service site that owns the alarm's device, joined with ",
                    // ".
                    IEnumerable<int> ids =
                        from site in App.DataService!.Sites
                        where site.Devices.Any(it => it.Id == alarm.DeviceId)
                        select site.Id;
                    foreach (int id in ids)
                    {
                        if (sitesIds.Length > 0)
                            sitesIds += ", ";
                        sitesIds += id;
                    }

                    // For each EventStarter site, writes "siteId-account", then "-section" if the
                    // device has that section, then "-zone" if the section has that zone; the
                    // entries are joined by ";\n". For example, site 14, account 203, section 2,
                    // zone 5 gives "14-203-2-5". Without EventStarter sites, the alarm's
                    // ControlNumber is used.
                    StringBuilder controlNumberBuilder = new StringBuilder();
                    if (alarm.EventStarter != null && alarm.EventStarter.Sites != null && alarm.EventStarter.Sites.Count > 0)
                    {
                        foreach (SiteModel s in alarm.EventStarter.Sites)
                        {
                            if (controlNumberBuilder.Length > 0)
                                controlNumberBuilder.Append(";\n");

                            controlNumberBuilder.Append(s.Id);

                            DeviceModel d = s.Devices.FirstOrDefault(s => s.Id == alarm.DeviceId);
                            controlNumberBuilder.Append($"-{d.Account}");

                            var section = d.Sections.FirstOrDefault(s => s.Id == alarm.EventStarter.SectionId);
                            if (section != null)
                            {
                                controlNumberBuilder.Append($"-{alarm.EventStarter.SectionId}");

                                var zone = section.Zones.FirstOrDefault(z => z.Id == alarm.EventStarter.ZoneId);
                                if (zone != null)
                                {
                                    controlNumberBuilder.Append($"-{zone.Id}");
                                }
                            }

                        }
                    }
                    else
                    {
                        controlNumberBuilder.Append(alarm.ControlNumber);
                    }
                    string controlNumber = controlNumberBuilder.ToString();
                    string admissionTime = "";
                    admissionTime = alarm.CreateTime.ToString();
                    string sites = "";
                    string sitesAddress = "";
                    // Same site set as the ids above. Names are always joined; empty addresses are
                    // skipped without adding a separator.
                    List<SiteModel> sitesList = (
                        from site in App.DataService!.Sites
                        where site.Devices.Any(it => it.Id == alarm.DeviceId)
                        select site).ToList();

                    foreach (SiteModel site in sitesList)
                    {
                        if (sites.Length > 0)
                            sites += ", ";
                        if (sitesAddress.Length > 0 && site.AddressText.Length > 0)
                            sitesAddress += ", ";
                        sites += site.Name;
                        if (site.AddressText.Length > 0)
                            sitesAddress += site.AddressText;
                    }

                    string assignTime = "";
                    // Time of the first InProcessingByOperator state, or empty if the operator
                    // never took the alarm.
                    IEnumerable<AlarmState> takeStateList = from it in alarm.States where it.State == ReviewProcessingState.InProcessingByOperator select it;
                    if (takeStateList != null && takeStateList.Any())
                    {
                        assignTime = takeStateList.FirstOrDefault().Time.ToString();
                    }

                    string eventDescription = "";
                    if (alarm.EventStarter?.Description?.Length > 0)
                        eventDescription = alarm.EventStarter.Description;
                    var alarmTaker = "";

                    // Names the operator of the last take state only when a later state follows it
                    // and that state is not another take by the same user. If the take is the
                    // final state, the cell stays empty.
                    if (alarm.States.Any(it => it.State == ReviewProcessingState.InProcessingByOperator))
                    {
                        AlarmState lastTakeState = alarm.States.LastOrDefault(it => it.State == ReviewProcessingState.InProcessingByOperator);
                        var lastTakeStateIndex = alarm.States.IndexOf(lastTakeState);
                        if (alarm.States.Count > lastTakeStateIndex + 1)
                        {
                            AlarmState nextState = alarm.States[lastTakeStateIndex + 1];
                            if (nextState.State != ReviewProcessingState.InProcessingByOperator
                                || nextState.ManagedUserName != lastTakeState.ManagedUserName)
                                alarmTaker = lastTakeState.ManagedUserName;
                            else
                                alarmTaker = "";
                        }
                    }

                    // Time of the last hand-over to the police troop, or the "no" text.
                    string duty = "";
                    if (alarm.States.Any(it => it.State == ReviewProcessingState.ForwerdedToPoliceTroop))
                        duty = alarm.States.LastOrDefault(it => it.State == ReviewProcessingState.ForwerdedToPoliceTroop).Time.ToString();
                    else
                        duty = App.StringResourcesService["no"];

                    string policeFound = "";
                    if (alarm.States.Any(it => it.State == ReviewProcessingState.ProcessedByPoliceTroop))
                        policeFound = alarm.States.LastOrDefault(it => it.State == ReviewProcessingState.ProcessedByPoliceTroop).Time.ToString();
                    else
                        policeFound = App.StringResourcesService["no"];
                    // Filled only for processed alarms: first processed time minus first forwarded
                    // time, as a TimeSpan string. For example, 10:05 minus 10:00 gives "00:05:00".
                    // Without a forwarded state it shows unknownN.
                    string policeTransitTime = "";
                    if (alarm.States.Any(it => it.State == ReviewProcessingState.ProcessedByPoliceTroop))
                    {
                        AlarmState forwardedState = alarm.States.FirstOrDefault(it => it.State == ReviewProcessingState.ForwerdedToPoliceTroop);
                        AlarmState processedState = alarm.States.FirstOrDefault(it => it.State == ReviewProcessingState.ProcessedByPoliceTroop);
                        if (forwardedState != null && processedState != null)
                        {
                            policeTransitTime = (processedState.Time - forwardedState.Time).ToString();
                        }
                        else
                        {
                            policeTransitTime = App.StringResourcesService["unknownN"];
                        }
                    }
                    // Description of the reason on the first ReturnedToOfficer state, from
                    // alarmCloseReasons. A reason of 0 leaves the cell empty, and the AlarmActions
                    // constant is only checked for presence.
                    string psState = "";
                    if (alarm.States.Any(it => it.State == ReviewProcessingState.ReturnedToOfficer))
                    {
                        psState = "";
                        AlarmState state = alarm.States.First(it => it.State == ReviewProcessingState.ReturnedToOfficer);
                        if (state.Reason > 0)
                        {
                            ConstModel Actions = App.ClassesService!.Classes.Const.GetConst("AlarmActions");
                            if (Actions != null)
                                psState = alarmCloseReasons.FirstOrDefault(v => v.Id == (int)state.Reason).Description;
                        }
                    }
                    // Takes the first troop or dispatcher state. For a dispatcher state, the user
                    // is the ToPass of the first forwarded state; otherwise it is the state's
                    // ManagedUser. If the user is not found, name and phones stay empty; with no
                    // such state, a fixed word is written.
                    string who = "";
                    string phones = "";
                    if (alarm.States.Any(it => it.State == ReviewProcessingState.ProcessingByPoliceTroop ||
                        it.State == ReviewProcessingState.ProcessingBySquadDispatcher ||
                        it.State == ReviewProcessingState.ProcessedByPoliceTroop))
                    {
                        AlarmState managState = alarm.States.FirstOrDefault(it => it.State == ReviewProcessingState.ProcessingByPoliceTroop ||
                        it.State == ReviewProcessingState.ProcessingBySquadDispatcher ||
                        it.State == ReviewProcessingState.ProcessedByPoliceTroop);
                        UserModel managUser = null;
                        if (managState.State == ReviewProcessingState.ProcessingBySquadDispatcher)
                        {
                            var st = alarm.States.FirstOrDefault(s => s.State == ReviewProcessingState.ForwerdedToPoliceTroop);
                            if (st != null)
                                FindUser(st.ToPass, out managUser);
                        }
                        else
                            FindUser(managState.ManagedUser, out managUser);
                        
                        if (managUser != null)
                        {
                            who = managUser.Name;
                            phones = managUser.Contacts;
                        }
                    }
                    else
                        who = "Нет";
                    // For a closed alarm (nonzero CloseTimeUnix), the last state gives the status
                    // name from the AlarmsStates constant, the close reason and the comment. An
                    // open alarm shows either "stateNew" or "onHandling".
                    string alarmProcessed = "";
                    string reason = "";
                    string comment = "";
                    if (alarm.CloseTimeUnix != 0)
                    {
                        AlarmState lastState = alarm.States.LastOrDefault();
                        if (lastState != null)
                        {
                            ConstModel alarmsStates = App.ClassesService!.Classes.Const.GetConst("AlarmsStates");
                            if (alarmsStates != null)
                                alarmProcessed = alarmsStates.Values.FirstOrDefault(v => v.Key == (int)lastState.State).Value;
                            if (lastState.Reason > 0)
                            {
                                ConstModel Actions = App.ClassesService!.Classes.Const.GetConst("AlarmActions");
                                if (Actions != null)
                                    reason = alarmCloseReasons.FirstOrDefault(v => v.Id == (int)lastState.Reason).Description;
                            }
                            comment = lastState.Comment;
                        }
                    }
                    else
                    {
                        if (alarm.State == ReviewProcessingState.New)
                            alarmProcessed = App.StringResourcesService["stateNew"];
                        else
                            alarmProcessed = App.StringResourcesService["onHandling"];
                    }
                    string closeAlarmTime = "";
                    if (alarm.CloseTimeUnix != 0)
                        closeAlarmTime = alarm.CloseTime.ToString();
                    // Cells are added in the same order and under the same flags as the header
                    // row.
                    row.Add(++counter + "");
                    if (AddSiteId)
                        row.Add(sitesIds);
                    row.Add(controlNumber);
                    row.Add(admissionTime);
                    row.Add(sites);
                    row.Add(eventDescription);
                    if (AddAddress)
                        row.Add(sitesAddress);
                    row.Add(assignTime);
                    row.Add(alarmTaker);
                    row.Add(duty);
                    row.Add(policeFound);
                    if (AddGZComingTime)
                        row.Add(policeTransitTime);
                    row.Add(psState);
                    row.Add(who);
                    if (AddDCReport)
                        row.Add(reason);
                    if (AddComment)
                        row.Add(comment);
                    row.Add(alarmProcessed);
                    if (AddGZContact)
                        row.Add(phones);
                    if (AddCloseTime)
                        row.Add(closeAlarmTime);
                    htmlTable.AddRow(row);
                }
                htmlTable.Style = "border-collapse: collapse; width: 100%;";
                htmlReport += htmlTable.GetHtmlTable();
                htmlReport += HtmlGenerator.AddLine("<strong>" + string.Format(App.StringResourcesService["totalAlarms"], counter) + "</strong>");
                htmlReport += HtmlGenerator.CloseHtml();
                // SaveFileAsync returns at its first await, so CanApply is restored while the
                // dialog or the save is still in progress.
                App.ShellService!.AddAction(new Action(() =>
                {
                    SaveFileAsync(htmlReport);
                    CanApply = true;
                }));
            }
        }
        /// <summary>
        /// The default name combines the report title, the current time with ':' and '/' replaced
        /// by '_', and the format extension. Either the user picks the path, or the file goes to
        /// the folder named by the "reports" resource, resolved against the current directory.
        /// </summary>
        public async void SaveFileAsync(string text)
        {
            string initFileName = $"{App.StringResourcesService["alarmReport"]}_{DateTime.Now.ToString().Replace(':', '_').Replace('/', '_')}.{SelectedFormat.FormatString}";
            string? result;
            if (App.ConfigurationService!.Report_ShowSaveDialog)
            {
                var saveDialog = new SaveFileDialog();
                saveDialog.Title = App.StringResourcesService["alarmReportSaving"];
                saveDialog.InitialFileName = initFileName;
                saveDialog.DefaultExtension = ("." + SelectedFormat.FormatString);
                saveDialog.Filters.Add(new FileDialogFilter() { Name = SelectedFormat.FormatString + " report file (*." + SelectedFormat.FormatString + ")", Extensions = { SelectedFormat.FormatString ?? "" } });

                result = null;
                try
                {
                    // A cancelled dialog yields null, which skips saving and leaves the window
                    // open. A dialog failure shows an error instead.
                    result = await saveDialog.ShowAsync(ui);
                }
                catch (Exception)
                {
                    await MB.Show(App.StringResourcesService["cantSaveInWindows"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, ui);
                    CanApply = true;
                }
            }
            else
            {
                result = App.StringResourcesService["reports"] + "/";
                result = new FileInfo(result).FullName + initFileName;
            }
            if (result != null)
            {
                try
                {
                    // The folder is derived by removing the file-name text from the path, and is
                    // created if it is missing.
                    string folderPath = result.Replace(Path.GetFileName(result), "");
                    if (!System.IO.Directory.Exists(folderPath))
                        System.IO.Directory.CreateDirectory(folderPath);
                    // Only pdf is converted. The html and xls choices both write the same HTML
                    // text, so an xls file contains HTML markup.
                    if (SelectedFormat.FormatString == "pdf")
                        CreatePDF(result, text);
                    else
                        File.WriteAllText(result, text);
                    // On Windows, Explorer opens with the new file selected; elsewhere the folder
                    // is passed to Process.Start, and a failure there is only logged.
                    if (OperatingSystem.IsWindows())
                    {
                        string arg = " /select, \"" + result + "\"";
                        Process.Start("explorer.exe", arg);
                    }
                    else
                    {
                        try
                        {
                            Process.Start(folderPath);
                        }
                        catch (Exception e)
                        {
                            App.LogService!.Print(e);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A write or conversion error is reported and the method returns, so the
                    // window stays open for another try.
                    App.LogService!.Print(ex);
                    await MB.Show(App.StringResourcesService["error"] + ": " + ex.Message, App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, ui);
                    return;
                }
                // Success closes the window, which also removes the response subscription.
                await MB.Show(App.StringResourcesService["reportSaved"], App.StringResourcesService["success"], MessageBoxButton.OK, MessageBoxImage.Information, ui);
                Close();
            }
        }
        /// <summary>
        /// Renders the HTML in landscape A4Plus with a "Page x of y" header and writes the bytes to
        /// the path, replacing any existing file. The converter is created and disposed for each
        /// call.
        /// </summary>
        public void CreatePDF(string result, string text)
        {
            var converter = new BasicConverter(new PdfTools());
            var doc = new HtmlToPdfDocument()
            {
                GlobalSettings = {
                    ColorMode = ColorMode.Color,
                    Orientation = WkHtmlToPdfDotNet.Orientation.Landscape,
                    PaperSize = PaperKind.A4Plus
                },
                Objects = {
                    new ObjectSettings() {
                        PagesCount = true,
                        HtmlContent = text,
                        WebSettings = {
                            DefaultEncoding = "utf-8"
                        },
                        HeaderSettings = {
                            FontSize = 9,
                            Right = "Page [page] of [toPage]",
                            Line = true,
                            Spacing = 2.812
                        }
                    }
                }
            };

            var pdf = converter.Convert(doc);
            converter.Dispose();

            File.WriteAllBytes(result, pdf);
        }

        /// <summary>
        /// Unsubscribes before closing, so no later response reaches a closed window.
        /// </summary>
        public void Close()
        {
            Dispose();
            if (ui != null)
                ui.Close();
        }

        /// <summary>
        /// Detaches the response handler; after this, Apply still sends requests but no report will
        /// be built from them.
        /// </summary>
        public void Dispose()
        {
            App.ResponseService!.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
    }
}
