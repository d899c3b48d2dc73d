/*
 * Drives the event journal report window. It keeps a site list that can be narrowed by type,
 * category, deploy-time and district filters and by a text search, plus selectors for classes,
 * reasons, detectors and activation kinds. Apply turns the current choices into a queue of request
 * parameter sets and sends the first one. ResponseService_AfterResponseHandled sends each next one
 * as a response arrives and collects parsed events into EventsForReport. When the queue is empty,
 * CreateReport renders the events as one HTML table and SaveFileAsync writes it as html, xls or
 * pdf, then closes the window; Close calls Dispose, which removes the response subscription made
 * in the constructor.
 */
using ArmCross.Extentions.CollectionExtentions;
using ArmCross.Models;
using ArmCross.Models.IdEntryModel;
using ArmCross.Models.ReportFileModel;
using ArmCross.Models.SelectableItemModel;
using ArmCross.Models.SiteFilterModels;
using ArmCross.Services.ClassesService.Models;
using ArmCross.Views.Reports;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.HtmlUtils;
using ArmCross.Utils.TimeUtils;
using ArmCross.Views;
using Avalonia.Controls;
using Avalonia.Input;
using DynamicData;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using WkHtmlToPdfDotNet;
using WkHtmlToPdfDotNet.Contracts;

namespace ArmCross.ViewModels
{
    /// <summary>
    /// Implements IDisposable only to detach the response handler; Close calls Dispose before
    /// closing the window, and an instance that is never disposed keeps receiving EVENTS_REPORT
    /// responses.
    /// </summary>
    internal class EventJournalReportViewModel : ViewModelBase, IDisposable
    {
        #region Поля

        /// <summary>
        /// Backing field of the list the view shows; AcceptFilter and Search assign a new
        /// collection to it on each pass instead of editing the old one.
        /// </summary>
        private ObservableCollection<SelectableItemModel<SiteModel>> filteredSites;
        private ObservableCollection<SelectableItemModel<ClassModel>> classes;
        private ObservableCollection<SelectableItemModel<ReasonModel>> reasons;
        private ObservableCollection<SelectableItemModel<DetectorModel>> detectors;
        /// <summary>
        /// Holds three fixed entries built in the constructor, with Ids 0, 1 and 2 labelled by the
        /// deactivation, activation and instant resources.
        /// </summary>
        private ObservableCollection<SelectableItemModel<IdListEntryModel>> actives;
        private ReportFileModel? selectedFormat;

        // filters
        private ObservableCollection<SiteFilterModel> siteTypesFilters;
        private ObservableCollection<SiteFilterModel> siteCategoryFilters;
        private ObservableCollection<SiteFilterModel> deployFilters;
        private ObservableCollection<SiteFilterModel> districtFilters;
        /// <summary>
        /// Filters the user has turned on, across all four groups; DeleteFilter,
        /// ChangeFilterSelection and ChangeDeploySelection keep it in step with each filter's
        /// IsSelected flag, and AllSites is false whenever it is not empty.
        /// </summary>
        private ObservableCollection<SiteFilterModel> selectedFilters;
        /// <summary>
        /// Flags behind the All* properties; the Change*Selection methods and FillReasons write
        /// these fields directly, so the property setters' select-all or deselect-all loops do not
        /// run.
        /// </summary>
        private bool allClasses;
        private bool allReasons;
        private bool allDetectors;
        private bool allActives;

        // filter containers
        private bool isSiteTypesFilterVisible;
        private bool isSiteCategoryFilterVisible;
        private bool isDeployFilterVisible;
        private bool isDistrictFilterVisible;

        // selectors
        private bool isClassesSelectorVisible;
        private bool isReasonsSelectorVisible;
        private bool isDetectorsSelectorVisible;
        private bool isActivesSelectorVisible;
        /// <summary>
        /// Captions for the selector buttons: the allSelected or nothingSelected resource, the
        /// single chosen label, or the selectedX pattern filled with a count.
        /// </summary>
        private string? classesSelectorButtonText;
        private string? reasonsSelectorButtonText;
        private string? detectorsSelectorButtonText;
        private string? activesSelectorButtonText;

        // report settings
        private bool includeIcons;
        private bool colored;
        private bool showOccurDate;
        /// <summary>
        /// Report period; EndDate is stored as the last second of the chosen day through its
        /// setter.
        /// </summary>
        private DateTime startDate;
        private DateTime endDate;

        // reports
        private ObservableCollection<uint> requests;
        /// <summary>
        /// Backing field of RequestSended, which is true from Apply until the run ends with a saved
        /// file, an error, a declined partial report or no site selected.
        /// </summary>
        private bool requestService;

        // search
        private string? searchString;

        /// <summary>
        /// Ids of sites whose EVENTS_REPORT response had a Result of zero or less; repeats are
        /// allowed and removed with Distinct when the site names are listed.
        /// </summary>
        private List<int> errorSites;

        /// <summary>
        /// Icon file names used in the report, filled by CreateReport when IncludeIcons is on and
        /// read by SaveFileAsync to copy each file into the source folder beside the report.
        /// </summary>
        private List<string> icons;

        #endregion

        #region Свойства

        /// <summary>
        /// Every site from App.DataService, wrapped once in the constructor; FilteredSites holds
        /// the same wrapper objects, so ticking a site in the filtered view also ticks it here.
        /// </summary>
        public ObservableCollection<SelectableItemModel<SiteModel>> Sites { get; set; }
        public ObservableCollection<SelectableItemModel<SiteModel>> FilteredSites
        {
            get => filteredSites;
            set
            {
                this.RaiseAndSetIfChanged(ref filteredSites, value);
                // SitesCount is derived from this collection's Count and has no setter, so
                // replacing the collection must raise it by hand.
                this.RaisePropertyChanged(nameof(SitesCount));
            }
        }
        public string? SitesCount => FilteredSites.Count.ToString();
        /// <summary>
        /// Snapshot taken by ReportRequest of the ticked sites in FilteredSites; sites hidden by a
        /// filter or search are left out even when ticked.
        /// </summary>
        public ObservableCollection<SelectableItemModel<SiteModel>>? SelectedSites
        { get; set; }
        /// <summary>
        /// Apply creates it empty before any request is sent, because the response handler appends
        /// to it with AddRange; CreateReport may replace it with a sorted copy.
        /// </summary>
        public ObservableCollection<EventModel>? EventsForReport
        { get; set; }
        public ObservableCollection<SelectableItemModel<ClassModel>> Classes
        {
            get => classes;
            set => this.RaiseAndSetIfChanged(ref classes, value);
        }
        public ObservableCollection<SelectableItemModel<ReasonModel>> Reasons
        {
            get => reasons;
            set => this.RaiseAndSetIfChanged(ref reasons, value);
        }
        public ObservableCollection<SelectableItemModel<DetectorModel>> Detectors
        {
            get => detectors;
            set => this.RaiseAndSetIfChanged(ref detectors, value);
        }
        public ObservableCollection<SelectableItemModel<IdListEntryModel>> Actives
        {
            get => actives;
            set => this.RaiseAndSetIfChanged(ref actives, value);
        }
        public ReportFileModel? SelectedFormat
        {
            get => selectedFormat;
            set => this.RaiseAndSetIfChanged(ref selectedFormat, value);
        }

        // filters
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
        /// <summary>
        /// Read from configuration on every get; nothing in this class raises a change for it.
        /// </summary>
        public bool ProMode => App.ConfigurationService.Report_EventJournalProMode;

        public bool AllClasses
        {
            get => allClasses;
            set
            {
                // Selecting all only touches classes that were unselected: each is ticked and its
                // reasons with a Description are appended as selected entries, so reasons of
                // classes already selected keep their state. ChangeReasonsSelection runs after
                // each append to refresh the reasons caption and flag.
                if (value)
                {
                    foreach (var @class in Classes.Where(c => !c.IsSelected))
                    {
                        @class.IsSelected = true;
                        foreach (var reason in @class.Item.Reasons.Where(r => r.Description != null))
                        {
                            var selectableReason = new SelectableItemModel<ReasonModel>
                            {
                                Item = reason,
                                IsSelected = true,
                                Label = reason.Description
                            };
                            Reasons.Add(selectableReason);
                            ChangeReasonsSelection(selectableReason);
                        }
                    }

                    ClassesSelectorButtonText = App.StringResourcesService["allSelected"];
                }
                else
                {
                    // Clearing unticks every class and removes from Reasons each entry whose model
                    // is listed in that class's Reasons, refreshing the reasons caption after each
                    // class.
                    foreach (var @class in Classes)
                    {
                        @class.IsSelected = false;
                        Reasons.RemoveAll(r => @class.Item.Reasons.Contains(r.Item));
                        ChangeReasonsSelection(null);
                    }

                    ClassesSelectorButtonText = App.StringResourcesService["nothingSelected"];
                }

                // The field is set only after the loops, so the change notification follows the
                // finished selection.
                this.RaiseAndSetIfChanged(ref allClasses, value);
            }
        }
        public bool AllReasons
        {
            get => allReasons;
            set
            {
                // Ticks or unticks every current reason entry without touching Classes, and sets
                // the caption directly instead of through ChangeReasonsSelection.
                if (value)
                {
                    foreach (var reason in Reasons)
                    {
                        reason.IsSelected = true;
                    }

                    ReasonsSelectorButtonText = App.StringResourcesService["allSelected"];
                }
                else
                {
                    foreach (var reason in Reasons)
                    {
                        reason.IsSelected = false;
                    }

                    ReasonsSelectorButtonText = App.StringResourcesService["nothingSelected"];
                }

                this.RaiseAndSetIfChanged(ref allReasons, value);
            }
        }
        /// <summary>
        /// Same pattern as AllReasons, for detectors; the constructor assigns true after the list
        /// is built, which reruns this loop even though the field is already true.
        /// </summary>
        public bool AllDetectors
        {
            get => allDetectors;
            set
            {
                if (value)
                {
                    foreach (var detector in Detectors)
                    {
                        detector.IsSelected = true;
                    }

                    DetectorsSelectorButtonText = App.StringResourcesService["allSelected"];
                }
                else
                {
                    foreach (var detector in Detectors)
                    {
                        detector.IsSelected = false;
                    }

                    DetectorsSelectorButtonText = App.StringResourcesService["nothingSelected"];
                }

                this.RaiseAndSetIfChanged(ref allDetectors, value);
            }
        }
        /// <summary>
        /// Same pattern again, for the three activation kinds.
        /// </summary>
        public bool AllActives
        {
            get => allActives;
            set
            {
                if (value)
                {
                    foreach (var active in Actives)
                    {
                        active.IsSelected = true;
                    }

                    ActivesSelectorButtonText = App.StringResourcesService["allSelected"];
                }
                else
                {
                    foreach (var active in Actives)
                    {
                        active.IsSelected = false;
                    }

                    ActivesSelectorButtonText = App.StringResourcesService["nothingSelected"];
                }

                this.RaiseAndSetIfChanged(ref allActives, value);
            }
        }
        /// <summary>
        /// True only when every site, including ones hidden by filters or search, is ticked and no
        /// filter is applied.
        /// </summary>
        public bool AllSites => Sites.All(s => s.IsSelected) && SelectedFilters.Count == 0;

        // filter containers
        public bool IsSiteTypesFilterVisible
        {
            // Visibility flags for the four filter panels; each Show*Filter call leaves at most
            // one of them true.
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

        // selectors
        public bool IsClassesSelectorVisible
        {
            // Visibility flags for the four selectors, managed the same way by the Show*Selector
            // methods.
            get => isClassesSelectorVisible;
            set => this.RaiseAndSetIfChanged(ref isClassesSelectorVisible, value);
        }
        public bool IsReasonsSelectorVisible
        {
            get => isReasonsSelectorVisible;
            set => this.RaiseAndSetIfChanged(ref isReasonsSelectorVisible, value);
        }
        public bool IsDetectorsSelectorVisible
        {
            get => isDetectorsSelectorVisible;
            set => this.RaiseAndSetIfChanged(ref isDetectorsSelectorVisible, value);
        }
        public bool IsActivesSelectorVisible
        {
            get => isActivesSelectorVisible;
            set => this.RaiseAndSetIfChanged(ref isActivesSelectorVisible, value);
        }
        public string? ClassesSelectorButtonText
        {
            get => classesSelectorButtonText;
            set => this.RaiseAndSetIfChanged(ref classesSelectorButtonText, value);
        }
        public string? ReasonsSelectorButtonText
        {
            get => reasonsSelectorButtonText;
            set => this.RaiseAndSetIfChanged(ref reasonsSelectorButtonText, value);
        }
        public string? DetectorsSelectorButtonText
        {
            get => detectorsSelectorButtonText;
            set => this.RaiseAndSetIfChanged(ref detectorsSelectorButtonText, value);
        }
        public string? ActivesSelectorButtonText
        {
            get => activesSelectorButtonText;
            set => this.RaiseAndSetIfChanged(ref activesSelectorButtonText, value);
        }

        // report settings
        public bool IncludeIcons
        {
            get => includeIcons;
            set => this.RaiseAndSetIfChanged(ref includeIcons, value);
        }
        public bool Colored
        {
            get => colored;
            set => this.RaiseAndSetIfChanged(ref colored, value);
        }
        public bool ShowOccurDate
        {
            get => showOccurDate;
            set => this.RaiseAndSetIfChanged(ref showOccurDate, value);
        }
        /// <summary>
        /// Window height chosen by the same pro-mode setting that ProMode reads, evaluated on each
        /// get.
        /// </summary>
        public int WinHeight => App.ConfigurationService.Report_EventJournalProMode ? 750 : 538;
        public DateTime StartDate
        {
            get => startDate;
            set => this.RaiseAndSetIfChanged(ref startDate, value);
        }
        public DateTime EndDate
        {
            get => endDate;
            set
            {
                // Adding a day and subtracting a second turns the chosen day's midnight into
                // 23:59:59 of that day, so events on the last day fall inside the range. Any time
                // part already present is shifted the same way, so a value already ending at
                // 23:59:59 moves almost a full day later.
                value = value.AddDays(1);
                value = value.AddSeconds(-1);
                this.RaiseAndSetIfChanged(ref endDate, value);
            }
        }

        // reports
        public ObservableCollection<uint> Requests
        {
            get => requests;
            set => this.RaiseAndSetIfChanged(ref requests, value);
        }

        /// <summary>
        /// Set by Apply and cleared on every path that ends a run.
        /// </summary>
        public bool RequestSended
        {
            get => requestService;
            set => this.RaiseAndSetIfChanged(ref requestService, value);
        }

        // search
        public string? SearchString
        {
            get => searchString;
            set
            {
                this.RaiseAndSetIfChanged(ref searchString, value);
                // Each change reruns Search on the value just stored, narrowing the result of the
                // last AcceptFilter pass rather than all sites.
                Search(value);
            }
        }

        // settings
        public int OrderIndex { get; set; }
        /// <summary>
        /// Output choices; SaveFileAsync uses FormatString as the file extension and converts only
        /// pdf, so any other format gets the HTML text written unchanged.
        /// </summary>
        public ObservableCollection<ReportFileModel> Format { get; set; } = new ObservableCollection<ReportFileModel>()
        {
            new ReportFileModel(App.StringResourcesService["htmlFormat"], "html"),
            new ReportFileModel(App.StringResourcesService["xlsFormat"], "xls"),
            new ReportFileModel(App.StringResourcesService["pdfFormat"], "pdf"),
        };
        #endregion

        /// <summary>
        /// Builds every list from App.DataService and App.ClassesService. The order matters:
        /// ChangeClassesSelection near the end needs Classes and Reasons to exist, and the response
        /// subscription made here means each instance must later be disposed.
        /// </summary>
        public EventJournalReportViewModel()
        {
            Sites = new ObservableCollection<SelectableItemModel<SiteModel>>();

            FilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();

            SiteTypesFilters = new ObservableCollection<SiteFilterModel>();
            SiteCategoryFilters = new ObservableCollection<SiteFilterModel>();
            DeployFilters = new ObservableCollection<SiteFilterModel>();
            DistrictFilters = new ObservableCollection<SiteFilterModel>();
            // Default deploy range runs from the start of yesterday to the end of today, since
            // EndDateDeploy extends its value to the day's last second.
            StartDateDeploy = DateTime.Today.AddDays(-1);
            EndDateDeploy = DateTime.Today;

            SelectedFilters = new ObservableCollection<SiteFilterModel>();

            SelectedFormat = Format.FirstOrDefault();

            // Null entries are skipped; each district becomes a filter whose Value is the district
            // Id, compared with a site's DistrictId in AcceptFilter.
            foreach (var d in App.DataService.Districts)
            {
                if (d != null)
                DistrictFilters.Add(new SiteFilterModel
                {
                    Name = d.Name, SiteFilterType = SiteFilterTypes.District, Value = d.Id
                });
            }
            // Only one deploy filter exists; AcceptFilter tests a site's deploy time against
            // StartDateDeploy and EndDateDeploy, and ChangeDeploySelection rewrites this filter's
            // Name with the chosen range.
            DeployFilters.Add(new SiteFilterModel
            {
                SiteFilterType = SiteFilterTypes.Deploy, Name = App.StringResourcesService["time"],
                Value = 1, IsSelected = false
            }); ;
            // Each site gets one wrapper added to both Sites and FilteredSites, so both lists
            // share selection state. Type and category filters are built along the way, one per
            // distinct value, as Any checks that no filter with that Value exists yet.
            foreach (var site in App.DataService.Sites)
            {
                var selectableSite = new SelectableItemModel<SiteModel>
                {
                    IsSelected = false,
                    Item = site,
                    IsVisible = true,
                    Label = site.Name
                };
                Sites.Add(selectableSite);
                FilteredSites.Add(selectableSite);
                if (!SiteTypesFilters.Any(f => f.Value == site.Type))
                {
                    // Value 0 gets the emptyType label; otherwise the name comes from the
                    // directory entry with that Id, and an Id absent from the directories gets
                    // unknownType. Sites of types 0, 7 and 7 yield two filters: emptyType and the
                    // name of directory entry 7.
                    string? name = site.Type == 0 ? App.StringResourcesService["emptyType"] :
                        (App.DataService.Directories.FirstOrDefault(r => r.Id == site.Type)?.ToString() ?? App.StringResourcesService["unknownType"]);
                    var filterName = name.ToString();
                    SiteTypesFilters.Add(new SiteFilterModel
                    {
                        SiteFilterType = SiteFilterTypes.SiteType,
                        Name = filterName, Value = site.Type, IsSelected = false
                    });
                }
                if (!SiteCategoryFilters.Any(f => f.Value == site.Category))
                {
                    // Same rule for categories, with the emptyCategory and unknownN labels.
                    string? name = site.Category == 0 ? App.StringResourcesService["emptyCategory"] :
                        (App.DataService.Directories.FirstOrDefault(r => r.Id == site.Category)?.ToString() ?? App.StringResourcesService["unknownN"]);

                    var filterName = name.ToString();
                    SiteCategoryFilters.Add(new SiteFilterModel
                    {
                        SiteFilterType = SiteFilterTypes.SiteCategory,
                        Name = filterName, Value = site.Category, IsSelected = false
                    });
                }
            }

            requests = new ObservableCollection<uint>();
            errorSites = new List<int>();

            // The handler is called for every handled response and acts only on EVENTS_REPORT;
            // Dispose removes it.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;

            Classes = new ObservableCollection<SelectableItemModel<ClassModel>>();
            // Classes start unticked, so FillReasons below produces an empty reasons list; the
            // starting selection is applied further down.
            foreach (var _class in App.ClassesService.Classes.Classes)
            {
                Classes.Add(new SelectableItemModel<ClassModel>
                {
                    Item = _class,
                    IsSelected = false,
                    Label = _class.Name
                });
            }
            ClassesSelectorButtonText = App.StringResourcesService["nothingSelected"];
            allClasses = false;

            FillReasons();


            // Detectors and activation kinds start fully ticked, with their flags set through the
            // fields.
            Detectors = new ObservableCollection<SelectableItemModel<DetectorModel>>();
            foreach (var detector in App.ClassesService.Classes.Detectors)
            {
                Detectors.Add(new SelectableItemModel<DetectorModel>
                {
                    Item = detector,
                    IsSelected = true,
                    Label = detector.Name
                });
            }
            DetectorsSelectorButtonText = App.StringResourcesService["allSelected"];
            allDetectors = true;

            Actives = new ObservableCollection<SelectableItemModel<IdListEntryModel>>();
            // When activation kinds are restricted, these Ids are sent one per request as
            // ActiveId.
            Actives.Add(new SelectableItemModel<IdListEntryModel>
            {
                Item = new IdListEntryModel
                {
                    Id = 0,
                    Name = App.StringResourcesService["deactivation"]
                },
                IsSelected = true,
                Label = App.StringResourcesService["deactivation"]
            });
            Actives.Add(new SelectableItemModel<IdListEntryModel>
            {
                Item = new IdListEntryModel
                {
                    Id = 1,
                    Name = App.StringResourcesService["activation"]
                },
                IsSelected = true,
                Label = App.StringResourcesService["activation"]
            });
            Actives.Add(new SelectableItemModel<IdListEntryModel>
            {
                Item = new IdListEntryModel
                {
                    Id = 2,
                    Name = App.StringResourcesService["instant"]
                },
                IsSelected = true,
                Label = App.StringResourcesService["instant"]
            });
            ActivesSelectorButtonText = App.StringResourcesService["allSelected"];
            allActives = true;

            // EndDate becomes the last second of today through its setter.
            StartDate = DateTime.Today.AddDays(-1);
            EndDate = DateTime.Today;

            // Classes with an Id of at most 5 start ticked; ChangeClassesSelection then sets the
            // caption and rebuilds Reasons from exactly these classes, with every reason ticked.
            foreach (var c in Classes.Where(c => c.Item.Id <= 5))
                c.IsSelected = true;
            
            ChangeClassesSelection(null);

            // These setters rerun their select-all loops and captions; the fields are already
            // true, so RaiseAndSetIfChanged raises nothing for them.
            AllDetectors = true;

            AllActives = true;

            RequestSended = false;
        }

        #region Методы

        /// <summary>
        /// Replaces Reasons with a new collection holding, for each ticked class, its reasons that
        /// have a Description, all ticked; reasons without a Description are never offered. Only
        /// the allReasons field is set, so no change is raised for AllReasons here.
        /// </summary>
        public void FillReasons()
        {
            Reasons = new ObservableCollection<SelectableItemModel<ReasonModel>>();
            foreach (var _class in Classes.Where(c => c.IsSelected).Select(c => c.Item))
            {
                foreach (var reason in _class.Reasons.Where(r => r.Description != null))
                {
                    Reasons.Add(new SelectableItemModel<ReasonModel>
                    {
                        Item = reason,
                        IsSelected = true,
                        Label = reason.Description
                    });
                }
            }
            ReasonsSelectorButtonText = App.StringResourcesService["allSelected"];
            allReasons = true;
        }

        public void HideAllFilters()
        {
            IsSiteTypesFilterVisible = false;
            IsSiteCategoryFilterVisible = false;
            IsDeployFilterVisible = false;
            IsDistrictFilterVisible = false;
        }

        /// <summary>
        /// Each Show*Filter call closes the other three panels and toggles its own, so a second
        /// call for the same panel closes it.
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
        /// Unticks and drops the filter, then reruns AcceptFilter so the list reflects the
        /// remaining filters; Remove does nothing when the filter is not in SelectedFilters.
        /// </summary>
        public void DeleteFilter(SiteFilterModel filter)
        {
            filter.IsSelected = false;
            SelectedFilters.Remove(filter);
            AcceptFilter();
        }

        public void HideAllSelectors()
        {
            IsClassesSelectorVisible = false;
            IsReasonsSelectorVisible = false;
            IsDetectorsSelectorVisible = false;
            IsActivesSelectorVisible = false;
        }

        /// <summary>
        /// Expects filter.IsSelected to hold the new state already; this only brings
        /// SelectedFilters in line with that flag and refilters.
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
        /// Rewrites the deploy filter's Name to the chosen range in dd.MM.yy form, marks it
        /// selected and refilters. If the start is later than the end, the start is moved one day
        /// earlier before the label is built.
        /// </summary>
        public void ChangeDeploySelection(SiteFilterModel filter)
        {
            if (StartDateDeploy > EndDateDeploy)
                StartDateDeploy = StartDateDeploy.AddDays(-1);
            filter.Name = $"{StartDateDeploy:dd.MM.yy} - {EndDateDeploy:dd.MM.yy}";
            filter.IsSelected = true;
            SelectedFilters.Add(filter);
            AcceptFilter();
        }

        private DateTime _startDateDeploy;
        public DateTime StartDateDeploy
        {
            get => _startDateDeploy;
            set => this.RaiseAndSetIfChanged(ref _startDateDeploy, value);
        }
        private DateTime endDateDeploy;
        public DateTime EndDateDeploy
        {
            get => endDateDeploy;
            set
            {
                // Same end-of-day rule as EndDate: the chosen day becomes its 23:59:59, which
                // AcceptFilter uses as the inclusive upper bound for deploy times.
                value = value.AddDays(1);
                value = value.AddSeconds(-1);
                this.RaiseAndSetIfChanged(ref endDateDeploy, value);
            }
        }

        /// <summary>
        /// Same toggle pattern as the filter panels: this opens or closes its own selector and
        /// closes the other three.
        /// </summary>
        public void ShowClassesSelector()
        {
            IsClassesSelectorVisible = !IsClassesSelectorVisible;
            IsReasonsSelectorVisible = false;
            IsDetectorsSelectorVisible = false;
            IsActivesSelectorVisible = false;
        }

        public void ShowReasonsSelector()
        {
            IsClassesSelectorVisible = false;
            IsReasonsSelectorVisible = !IsReasonsSelectorVisible;
            IsDetectorsSelectorVisible = false;
            IsActivesSelectorVisible = false;
        }

        public void ShowDetectorsSelector()
        {
            IsClassesSelectorVisible = false;
            IsReasonsSelectorVisible = false;
            IsDetectorsSelectorVisible = !IsDetectorsSelectorVisible;
            IsActivesSelectorVisible = false;
        }

        public void ShowActivesSelector()
        {
            IsClassesSelectorVisible = false;
            IsReasonsSelectorVisible = false;
            IsDetectorsSelectorVisible = false;
            IsActivesSelectorVisible = !IsActivesSelectorVisible;
        }

        /// <summary>
        /// Counts ticked classes to pick the caption: all, exactly one (that class's label), none,
        /// or the selectedX pattern. The all case is tested first, so an empty Classes list reads
        /// allSelected and sets the flag. The flag goes to the field so the AllClasses setter's
        /// loops do not undo the single change just made, and the change is raised by hand.
        /// </summary>
        public void ChangeClassesSelection(SelectableItemModel<ClassModel>? _class)
        {
            var count = Classes.Where(c => c.IsSelected).Count();
            if (count == Classes.Count)
            {
                ClassesSelectorButtonText = App.StringResourcesService["allSelected"];
                allClasses = true;
            }
            else if (count == 1)
            {
                ClassesSelectorButtonText = Classes.Where(c => c.IsSelected).FirstOrDefault()!.Label;
                allClasses = false;
            }
            else if (count == 0)
            {
                ClassesSelectorButtonText = App.StringResourcesService["nothingSelected"];
                allClasses = false;
            }
            else
            {
                ClassesSelectorButtonText = string.Format(App.StringResourcesService["selectedX"], count);
                allClasses = false;
            }
            this.RaisePropertyChanged(nameof(AllClasses));

            // Reasons is rebuilt for the ticked classes with every reason ticked again, so reasons
            // the user had unticked come back ticked after any class change; the existing
            // collection is cleared in place rather than replaced.
            if (Reasons == null)
                Reasons = new ObservableCollection<SelectableItemModel<ReasonModel>>();
            else
                Reasons.Clear();

            foreach (var c in Classes.Where(c => c.IsSelected))
            {
                foreach (var reason in c.Item.Reasons.Where(r => r.Description != null))
                {
                    var selectableReason = new SelectableItemModel<ReasonModel>
                    {
                        Item = reason,
                        IsSelected = true,
                        Label = reason.Description
                    };
                    Reasons.Add(selectableReason);
                }
            }
            // Refreshes the reasons caption and flag for the rebuilt list.
            ChangeReasonsSelection(null);
        }

        /// <summary>
        /// Same caption rules as ChangeClassesSelection; 3 of 5 reasons ticked gives the selectedX
        /// text filled with 3, and an empty list reads allSelected.
        /// </summary>
        public void ChangeReasonsSelection(SelectableItemModel<ReasonModel>? reason)
        {
            var count = Reasons.Where(c => c.IsSelected).Count();
            if (count == Reasons.Count)
            {
                ReasonsSelectorButtonText = App.StringResourcesService["allSelected"];
                allReasons = true;
            }
            else if (count == 1)
            {
                ReasonsSelectorButtonText = Reasons.Where(c => c.IsSelected).FirstOrDefault()!.Label;
                allReasons = false;
            }
            else if (count == 0)
            {
                ReasonsSelectorButtonText = App.StringResourcesService["nothingSelected"];
                allReasons = false;
            }
            else
            {
                ReasonsSelectorButtonText = string.Format(App.StringResourcesService["selectedX"], count);
                allReasons = false;
            }
            this.RaisePropertyChanged(nameof(AllReasons));
        }

        /// <summary>
        /// Same caption and flag rules, for detectors.
        /// </summary>
        public void ChangeDetectorsSelection(SelectableItemModel<DetectorModel>? detector)
        {
            var count = Detectors.Where(c => c.IsSelected).Count();
            if (count == Detectors.Count)
            {
                DetectorsSelectorButtonText = App.StringResourcesService["allSelected"];
                allDetectors = true;
            }
            else if (count == 1)
            {
                DetectorsSelectorButtonText = Detectors.Where(c => c.IsSelected).FirstOrDefault()!.Label;
                allDetectors = false;
            }
            else if (count == 0)
            {
                DetectorsSelectorButtonText = App.StringResourcesService["nothingSelected"];
                allDetectors = false;
            }
            else
            {
                DetectorsSelectorButtonText = string.Format(App.StringResourcesService["selectedX"], count);
                allDetectors = false;
            }
            this.RaisePropertyChanged(nameof(AllDetectors));
        }

        /// <summary>
        /// Same caption and flag rules, for activation kinds.
        /// </summary>
        public void ChangeActivesSelection(SelectableItemModel<IdListEntryModel>? active)
        {
            var count = Actives.Where(c => c.IsSelected).Count();
            if (count == Actives.Count)
            {
                ActivesSelectorButtonText = App.StringResourcesService["allSelected"];
                allActives = true;
            }
            else if (count == 1)
            {
                ActivesSelectorButtonText = Actives.Where(c => c.IsSelected).FirstOrDefault()!.Label;
                allActives = false;
            }
            else if (count == 0)
            {
                ActivesSelectorButtonText = App.StringResourcesService["nothingSelected"];
                allActives = false;
            }
            else
            {
                ActivesSelectorButtonText = string.Format(App.StringResourcesService["selectedX"], count);
                allActives = false;
            }
            this.RaisePropertyChanged(nameof(AllActives));
        }

        /// <summary>
        /// Rebuilds the filtered base list from all Sites, not from the current view, so removing a
        /// filter brings sites back. A site must pass every group that has a selected filter;
        /// within a group one matching selected filter is enough, and a group with nothing selected
        /// lets every site through. With types A and B and district D selected, a type B site in D
        /// passes, while a type C site fails at the first check.
        /// </summary>
        public void AcceptFilter()
        {
            onlyFilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();
            foreach (var site in Sites)
            {
                bool accept = true;
                if (SiteTypesFilters.Any(stf => stf.IsSelected))
                {
                    if (!SiteTypesFilters.Any(stf => stf.Value == site.Item.Type && stf.IsSelected))
                        accept = false;
                }
                if (accept)
                {
                    if (SiteCategoryFilters.Any(scf => scf.IsSelected))
                    {
                        if (!SiteCategoryFilters.Any(scf => scf.Value == site.Item.Category && scf.IsSelected))
                            accept = false;
                    }
                }

                if (accept)
                {
                    if (DeployFilters.Any(cf => cf.IsSelected))
                    {
                        // DeployTime is a Unix timestamp, converted before comparing with
                        // StartDateDeploy and EndDateDeploy, both bounds inclusive.
                        var siteDeploy = TimeUtils.UnixTimestampToDateTime(site.Item.DeployTime);
                        if (!DeployFilters.Any(cf => 
                        (siteDeploy >= StartDateDeploy && siteDeploy <= EndDateDeploy) && cf.IsSelected))
                            accept = false;
                    }
                }
                if (accept)
                {
                    if (DistrictFilters.Any(cf => cf.IsSelected))
                    {
                        if (!DistrictFilters.Any(cf => cf.Value == site.Item.DistrictId && cf.IsSelected))
                            accept = false;
                    }
                }

                if (accept)
                    onlyFilteredSites.Add(site);
            }
            // With search text present, Search narrows onlyFilteredSites and assigns FilteredSites
            // itself; otherwise FilteredSites becomes the very collection held in
            // onlyFilteredSites.
            if (!string.IsNullOrWhiteSpace(SearchString))
                Search(SearchString);
            else
                FilteredSites = onlyFilteredSites;
        }

        // для хранения отфильтрованного списка, дабы не ломать фильтр
        private ObservableCollection<SelectableItemModel<SiteModel>>? onlyFilteredSites;
        /// <summary>
        /// Works from onlyFilteredSites, so clearing the text restores the filtered list rather
        /// than all sites; before the first AcceptFilter call that field is null, and the current
        /// FilteredSites is copied into it. Matching ignores case for the site name and is a plain
        /// substring test on the site Id and each device's Account, so 12 matches a site with Id
        /// 412 or a device account 1203.
        /// </summary>
        private void Search(string? searchLine)
        {
            // если пустой, создаем
            if (onlyFilteredSites == null)
            {
                onlyFilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();
                foreach (var item in FilteredSites)
                    onlyFilteredSites.Add(item);
            }

            FilteredSites = new ObservableCollection<SelectableItemModel<SiteModel>>();

            if (string.IsNullOrWhiteSpace(searchLine))
            {
                foreach (var item in onlyFilteredSites)
                    FilteredSites.Add(item);
            }
            else
            {
                var lowSearchLine = searchLine.ToLower();

                foreach (var site in onlyFilteredSites)
                {
                    if (site.Item.Name.ToLower().Contains(lowSearchLine) ||
                        site.Item.Id.ToString().Contains(lowSearchLine) || 
                        site.Item.Devices != null && site.Item.Devices.Count > 0 &&
                        site.Item.Devices.Any(d => d.Account.ToString().Contains(lowSearchLine)))
                    {
                        FilteredSites.Add(site);
                    }
                }

            }
            
            // FilteredSites was replaced while still empty, so its setter raised SitesCount before
            // the items were added; this call brings the count up to date.
            this.RaisePropertyChanged(nameof(SitesCount));
        }

        /// <summary>
        /// Handles the request queue one response at a time; a response whose Id equals reqId
        /// answers the last request sent. A positive Result means the packet holds events, which
        /// are parsed, passed through App.ClassesService.ProcessingEvents and appended; otherwise
        /// the site of that request is noted as failed. Then the next queued parameter set is sent,
        /// or, when the queue is empty, the report is built, with a Yes or No answer deciding first
        /// if some sites failed.
        /// </summary>
        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {

            
            switch (response.Query)
            {
                #region Отчет по событиям
                case "EVENTS_REPORT":
                    try
                    {
                        if (response.Id == reqId)
                        {
                            if (response.Result > 0)
                            {
                                var events = EventModel.ParseModels(packet);
                                if (events != null && events.Count > 0)
                                {
                                    App.ClassesService.ProcessingEvents(ref events);
                                    EventsForReport.AddRange(events);
                                }
                            }
                            else
                            {
                                if (siteToRequest != -1)
                                    errorSites.Add(siteToRequest);
                            }
                        }

                        // Sends the next queued request and stores its Id, so requests go out
                        // strictly one after another; siteToRequest changes only for requests
                        // naming a single site.
                        if (requestDatas.Count > 0)
                        {
                            var reqData = requestDatas.First();
                            reqId = App.RequestService.EventJournalReportRequest(reqData.TimeFrom, reqData.TimeTo, reqData.SiteId,
                                reqData.ClassId, reqData.ReasonId, reqData.DetectorId, reqData.ActiveId);
                            if (reqData.SiteId != -1)
                                siteToRequest = reqData.SiteId;
                            requestDatas.Remove(reqData);
                        }
                        else
                        {
                            if (errorSites.Count > 0)
                            {
                                // Builds a list of quoted site names, one per line and each failed
                                // site once; an Id no longer found in App.DataService gives an
                                // empty pair of quotes.
                                string siteNames = "\n";
                                foreach (var siteId in errorSites.Distinct())
                                {
                                    siteNames += "\n\"" + App.DataService.Sites.FirstOrDefault(s => s.Id == siteId)?.Name + "\"";
                                }

                                // A Yes result from MB.Show builds the report from the events that
                                // did arrive; any other result ends the run without a file,
                                // restoring the cursor and clearing RequestSended.
                                App.ShellService.AddAction(async () =>
                                {
                                    var res = await MB.Show(string.Format(App.StringResourcesService["errorWhileReceivingEventsOfSites"], 
                                        siteNames), App.StringResourcesService["error"],
                                        MessageBoxButton.YesNo,
                                        MessageBoxImage.Error,
                                        null);

                                    if (res == MessageBoxResult.Yes)
                                    {
                                        if (EventsForReport != null && EventsForReport.Count > 0)
                                            CreateReport();
                                        else
                                        {
                                            var msg = MB.ShowAsync(App.StringResourcesService["listEmpy"],
                                            App.StringResourcesService["eventJournalReport"], MessageBoxButton.OK, MessageBoxImage.Information);
                                            UserControl.Cursor = new Cursor(StandardCursorType.Arrow);
                                            RequestSended = false;
                                        }
                                    }
                                    else
                                    {
                                        UserControl.Cursor = new Cursor(StandardCursorType.Arrow);
                                        RequestSended = false;
                                    }

                                });
                            }
                            else
                            {
                                // With no failed sites the report is built right away, or, when no
                                // events came back, the listEmpy text goes to MB.ShowAsync and the
                                // run ends.
                                App.ShellService.AddAction(() =>
                                {
                                    if (EventsForReport != null && EventsForReport.Count > 0)
                                        CreateReport();
                                    else
                                    {
                                        var msg = MB.ShowAsync(App.StringResourcesService["listEmpy"],
                                        App.StringResourcesService["eventJournalReport"], MessageBoxButton.OK, MessageBoxImage.Information);
                                        UserControl.Cursor = new Cursor(StandardCursorType.Arrow);
                                        RequestSended = false;
                                    }
                                });
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Exceptions are logged and not rethrown, and the steps after the failing
                        // one in this call are skipped.
                        App.LogService.Print(e);
                    }
                    break;
                    #endregion

            }
        }

        private void CreateReport()
        {
            // OrderIndex 0 sorts events by Time ascending, 1 descending, and any other value keeps
            // the order of arrival, which follows the order the requests were sent.
            if (OrderIndex == 0)
                EventsForReport = new ObservableCollection<EventModel>(EventsForReport.OrderBy(e => e.Time));
            if (OrderIndex == 1)
                EventsForReport = new ObservableCollection<EventModel>(EventsForReport.OrderByDescending(e => e.Time));

            // A new list per report; it is created here and read in SaveFileAsync only when
            // IncludeIcons is on.
            if (IncludeIcons)
                icons = new List<string>();

            string result = "";

            // Style rules for header cells, data cells and the caption are passed to InitHtml
            // together with the report title.
            HtmlStyle htmlStyle = new HtmlStyle();
            htmlStyle.ElementsStyles.Add("th", "background-color: lightgray; word-break: break-word; padding: 3pt;");
            htmlStyle.ElementsStyles.Add("td", "padding: 3pt;");
            htmlStyle.ElementsStyles.Add("caption", "margin-bottom: 10;");

            result += HtmlGenerator.InitHtml(App.StringResourcesService["eventJournalReport"], htmlStyle.GetHtmlStyle());

            HtmlTable table = new HtmlTable($"<strong>{App.StringResourcesService["eventJournalReport"]} {
                string.Format(App.StringResourcesService["fromDateToDate"], 
                StartDate.ToShortDateString() + " " + StartDate.ToShortTimeString(),
                EndDate.ToShortDateString() + " " + EndDate.ToShortTimeString())}</strong>");

            // Header cells; the tdTime column is added only with ShowOccurDate, and each data row
            // adds its local time cell under the same condition so the columns line up.
            HtmlTableRow titleRow = new HtmlTableRow(true);
            titleRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["sequentialNumberShort"], false, 0, ""));
            titleRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["controlNumberShort"], false, 0, ""));
            titleRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["eventDateTime"], false, 0, ""));
            if (ShowOccurDate)
                titleRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["tdTime"], false, 0, ""));
            titleRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["site"], false, 0, ""));
            titleRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["section"], false, 0, ""));
            titleRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["zone"], false, 0, ""));
            titleRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["source"], false, 0, ""));
            titleRow.Cells.Add(new HtmlTableCell(App.StringResourcesService["event"], false, 0, ""));

            table.Rows.Add(titleRow);

            // Running row number, starting at 1 for the first event.
            int numCteater = 0;

            foreach (var eve in EventsForReport)
            {
                HtmlTableRow row = new HtmlTableRow();
                row.Cells.Add(new HtmlTableCell((++numCteater).ToString(), false, 0, ""));
                string id = "";
                string name = "";
                // An event may name several sites. For each, the control number is site Id, then
                // device Account, section Id and zone Id as far as each is found: site 12 with
                // device account 345, section 2 and zone 7 gives 12-345-2-7, and a site without
                // the event's device gives just 12. Entries for several sites are joined by a
                // semicolon and line break, names by a comma.
                foreach (var site in eve.Sites)
                {
                    if (id != "")
                        id += ";\n";
                    name += site.Name;
                    if (site != eve.Sites.Last())
                        name += ", ";
                    id += site.Id;
                    DeviceModel? device = site.Devices.FirstOrDefault(s => s.Id == eve.DeviceId);
                    if (device == null)
                        continue;
                    id += $"-{device.Account}";
                    SectionModel section = device.Sections.FirstOrDefault(s => s.Id == eve.SectionId)!;
                    if (section != null)
                    {
                        id += $"-{eve.SectionId}";
                        ZoneModel zone = section.Zones.FirstOrDefault(z => z.Id == eve.ZoneId)!;
                        if (zone != null)
                            id += $"-{zone.Id}";
                    }
                }

                row.Cells.Add(new HtmlTableCell(id, false, 0, ""));
                // A Time of 0 leaves the cell empty instead of showing the converted zero
                // timestamp.
                var occur = TimeUtils.UnixTimestampToDateTime(eve.Time);
                var occurTime = eve.Time != 0 ?
                    occur.ToShortDateString() + " " + occur.ToLongTimeString()
                    : "";
                row.Cells.Add(new HtmlTableCell(occurTime, false, 0, ""));
                if (ShowOccurDate)
                {
                    var localTime = eve.LocalTimeString;
                    row.Cells.Add(new HtmlTableCell(localTime, false, 0, ""));
                }
                row.Cells.Add(new HtmlTableCell(name, false, 0, ""));

                row.Cells.Add(new HtmlTableCell(eve.SectionName, false, 0, ""));
                row.Cells.Add(new HtmlTableCell(eve.ZoneName, false, 0, ""));
                row.Cells.Add(new HtmlTableCell(eve.DetectorName, false, 0, ""));

                var desription = "";
                // Icons are referenced relative to the report as source/ plus the icon name;
                // SaveFileAsync copies each recorded name into that folder, so both steps must use
                // the same folder name.
                if (IncludeIcons)
                {
                    if (!icons.Contains(eve.Icon))
                        icons.Add(eve.Icon);
                    HtmlImg htmlImg = new HtmlImg("source/" + eve.Icon, eve.Description);
                    desription += htmlImg.GetHtmlImg();

                }
                desription += eve.Description;
                
                row.Cells.Add(new HtmlTableCell(desription, false, 0, ""));
                // The first three characters of Color are dropped and the rest becomes the row's
                // background-color value.
                if (Colored)
                    row.Style = "background-color:" + eve.Color.Substring(3);
                table.Rows.Add(row);
            }

            table.Style = "border-collapse: collapse; width: 100%;";
            result += table.GetHtmlTable();

            result += HtmlGenerator.CloseHtml();
            // When the save dialog is used, SaveFileAsync returns at its first await, so this
            // method finishes before the file is written.
            UserControl.Cursor = new Cursor(StandardCursorType.Arrow);
            SaveFileAsync(result);
        }

        /// <summary>
        /// The lambda assigns true and returns that value, so All never stops early and every shown
        /// site is ticked; sites hidden by filters or search are left as they were.
        /// </summary>
        public void CheckAllSites() => FilteredSites.All(s => s.IsSelected = true);
        public void UncheckAllSites()
        {
            foreach (var site in FilteredSites)
                site.IsSelected = false;
        }

        /// <summary>
        /// Chooses the target path, writes the report, copies icons, opens the folder and closes
        /// the window. Being async void, it cannot be awaited by callers, so write and conversion
        /// failures are caught here.
        /// </summary>
        public async void SaveFileAsync(string text)
        {
            // Default name is the report title, an underscore, and the current local time with
            // colons and slashes turned into underscores, so 10:15:30 becomes 10_15_30, followed
            // by the selected extension.
            string initFileName = $"{App.StringResourcesService["eventJournalReport"]}_{DateTime.Now.ToString().Replace(':', '_').Replace('/', '_')}.{SelectedFormat.FormatString}";

            string? result;
            // With the dialog setting on, a cancelled dialog returns null and nothing is written;
            // an exception while showing it also leaves result null.
            if (App.ConfigurationService.Report_ShowSaveDialog)
            {
                SaveFileDialog saveDialog = new SaveFileDialog();
                saveDialog.Title = App.StringResourcesService["eventJournalReportSaving"];
                saveDialog.InitialFileName = initFileName;
                saveDialog.Filters.Add(new FileDialogFilter()
                {
                    Name = SelectedFormat.FormatString + " report file (*." + SelectedFormat.FormatString + ")",
                    Extensions = { SelectedFormat.FormatString ?? "" }
                });


                result = null;
                try
                {
                    result = await saveDialog.ShowAsync(App.MainWindow);
                }
                catch
                {
                    var msg = MB.ShowAsync(App.StringResourcesService["selectAtLeastOneSite"],
                        App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                // Without the dialog, the file goes into a folder named by the reports resource
                // string, resolved against the current working directory.
                result = App.StringResourcesService["reports"] + "/";
                result = System.IO.Path.GetFullPath(result) + initFileName;
            }

            if (result != null)
            {
                // The folder is found by removing the file name from the full path, and is created
                // if missing before writing.
                var folderPath = result.Replace(System.IO.Path.GetFileName(result), "");
                try
                {
                    if (!System.IO.Directory.Exists(folderPath))
                        System.IO.Directory.CreateDirectory(folderPath);
                    // Only pdf is converted; for html and xls the same HTML text is written
                    // unchanged.
                    if (SelectedFormat.FormatString == "pdf")
                        CreatePDF(result, text);
                    else
                        System.IO.File.WriteAllText(result, text);
                }
                catch (Exception ex)
                {
                    // A write or conversion failure ends the run here: the window stays open and
                    // no icons are copied.
                    App.LogService.Print(ex);
                    RequestSended = false;
                    MB.ShowAsync(ex.Message, App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (IncludeIcons)
                {
                    // Icons are copied from Assets/Images under the working directory into a
                    // source folder beside the report, matching the paths in the HTML; files
                    // already there are not overwritten.
                    System.IO.DirectoryInfo dir = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(result) ?? "", "source"));
                    foreach (var icon in icons)
                    {
                        var path = System.IO.Path.GetFullPath("Assets/Images/" + icon);
                        var dest = System.IO.Path.Combine(dir.FullName, icon);
                        if (!System.IO.File.Exists(dest))
                            System.IO.File.Copy(path, dest);
                    }
                }

                var msgSaved = MB.ShowAsync(App.StringResourcesService["reportSaved"],
                    App.StringResourcesService["eventJournalReport"], MessageBoxButton.OK, MessageBoxImage.Information);

                // On Windows, Explorer opens with the new file selected; elsewhere the folder is
                // opened through the shell, and a failure there is only logged.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    string arg = " /select, \"" + result + "\"";
                    System.Diagnostics.Process.Start("explorer.exe", arg);
                }
                else
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(folderPath) { UseShellExecute = true });
                    }
                    catch (Exception e)
                    {
                        App.LogService.Print(e);
                    }
                }

                // Close disposes this instance, detaching the response handler, before closing the
                // window.
                Close();
            }
            // Also reached when no path was chosen, so a cancelled save ends the run and leaves
            // the window open.
            RequestSended = false;
        }

        /// <summary>
        /// Converts the HTML text to a landscape A4Plus color PDF with wkhtmltopdf and writes the
        /// bytes to result; wkhtmltopdf fills the header's [page] and [toPage] markers with the
        /// page number and page count. Exceptions propagate to SaveFileAsync, which logs them and
        /// passes their message to MB.ShowAsync.
        /// </summary>
        public void CreatePDF(string result, string text)
        {
            var converter = new BasicConverter(new PdfTools());

            var doc = new HtmlToPdfDocument()
            {
                GlobalSettings =
    {
        ColorMode = ColorMode.Color,
        Orientation = WkHtmlToPdfDotNet.Orientation.Landscape,
        PaperSize = PaperKind.A4Plus
    },
                Objects =
    {
        new ObjectSettings()
        {
            PagesCount = true,
            HtmlContent = text,
            WebSettings = { DefaultEncoding = "utf-8" },
            HeaderSettings =
            { FontSize = 9, Right = "Page [page] of [toPage]", Line = true, Spacing = 2.812 }
        }
    }
            };

            // The file is written only after the whole PDF is in memory, and the converter is
            // disposed right after converting.
            byte[] buf = converter.Convert(doc);
            converter.Dispose();

            System.IO.File.WriteAllBytes(result, buf);
        }

        #region Обработчики событий
        /// <summary>
        /// Starts a report run; the new empty EventsForReport must exist before ReportRequest sends
        /// the first request, because responses append to it.
        /// </summary>
        public void Apply()
        {
            RequestSended = true;
            EventsForReport = new ObservableCollection<EventModel>();
            ReportRequest();
        }

        /// <summary>
        /// Parameter sets still to send; each is removed as it is sent, so an empty list means the
        /// last request is already out.
        /// </summary>
        List<EventJournalReportData> requestDatas;
        /// <summary>
        /// Id returned by App.RequestService for the request in flight; a response counts as its
        /// answer only when the Ids match.
        /// </summary>
        private uint reqId;
        /// <summary>
        /// Site Id of the last single-site request, recorded in errorSites when its response
        /// reports failure.
        /// </summary>
        private int siteToRequest;
        /// <summary>
        /// Turns the selections into request parameter sets. Each dimension collapses to the single
        /// value -1 when everything or nothing is selected or its All flag is set; otherwise one
        /// request is made per selected value.
        /// </summary>
        private void ReportRequest()
        {
            // Only ticked sites that are currently shown count; a site ticked and then hidden by a
            // filter or search is not requested.
            SelectedSites = new ObservableCollection<SelectableItemModel<SiteModel>>(FilteredSites.Where(s => s.IsSelected));

            requestDatas = new List<EventJournalReportData>();

            if (SelectedSites.Count > 0)
            {
                var siteIds = FilteredSites.Where(s => s.IsSelected).Select(s => s.Item.Id).ToArray();

                var classIds = Classes.Where(s => s.IsSelected).Select(s => s.Item.Id).ToArray();

                var reasonIds = Reasons.Where(s => s.IsSelected).Select(s => s.Item.Id).ToArray();

                var detectorsIds = Detectors.Where(s => s.IsSelected).Select(s => s.Item.Id).ToArray();

                var activesIds = Actives.Where(s => s.IsSelected).Select(s => s.Item.Id).ToArray();

                // For sites, the collapse happens only when every site in Sites is ticked and
                // shown; SelectedSites is not empty here, so the zero-length case does not arise.
                if (siteIds.Length == Sites.Count || siteIds.Length == 0)
                    siteIds = new int[1] { -1 };
                if (classIds.Length == Classes.Count || AllClasses || classIds.Length == 0)
                    classIds = new int[1] { -1 };
                if (reasonIds.Length == Reasons.Count || AllReasons || reasonIds.Length == 0)
                    reasonIds = new int[1] { -1 };
                if (detectorsIds.Length == Detectors.Count || AllDetectors || detectorsIds.Length == 0)
                    detectorsIds = new int[1] { -1 };
                if (activesIds.Length == Actives.Count || AllActives || activesIds.Length == 0)
                    activesIds = new int[1] { -1 };

                List<Tuple<int, int[]>> classReasons = new List<Tuple<int, int[]>>();
                // When classes or reasons are restricted, requests are grouped per class; with
                // classes collapsed, every class from App.ClassesService is checked. A class whose
                // ticked reasons cover all its reasons with a Description sends reason -1, one
                // with only some sends those reason Ids, and a class with none ticked is left out.
                if (classIds[0] != -1 || reasonIds[0] != -1)
                {
                    List<ClassModel> checkedClasses = App.ClassesService.Classes.Classes;
                    if (classIds.Length > 0 && classIds[0] != -1)
                        checkedClasses = Classes.Where(c => c.IsSelected).Select(c => c.Item).ToList();
                    var checkedReases = Reasons.Where(r => r.IsSelected).Select(r => r.Item);
                    foreach (var c in checkedClasses)
                    {
                        var existsReasons = c.Reasons.Where(r => checkedReases.Contains(r)).Select(r => r.Id);
                        if (existsReasons.Count() > 0)
                        {
                            if (existsReasons.Count() == c.Reasons.Where(r => r.Description != null).Count())
                                classReasons.Add(new Tuple<int, int[]>(c.Id, new int[] { -1 }));
                            else
                                classReasons.Add(new Tuple<int, int[]>(c.Id, existsReasons.ToArray()));
                        }
                    }
                }
                else
                {
                    // No restriction on classes or reasons gives one pair of class -1 with reason
                    // -1.
                    classReasons.Add(new Tuple<int, int[]>(-1, new int[] { -1 }));
                }



                // Every combination becomes one request: sites × reason entries over all classes ×
                // detectors × activation kinds. Two sites, class 3 with reason -1 and class 4 with
                // reasons 10 and 11, detectors collapsed and 2 of the 3 activation kinds give 2 ×
                // 3 × 1 × 2 = 12 requests, all with the period from StartDate and EndDate as Unix
                // timestamps.
                foreach (var siteId in siteIds)
                {
                    foreach (var cls in classReasons)
                    {
                        foreach (var reasons in cls.Item2)
                        {
                            foreach (var detId in detectorsIds)
                            {
                                foreach (var actId in activesIds)
                                {
                                    requestDatas.Add(new EventJournalReportData(TimeUtils.DateTimeToUnixTimestamp(StartDate),
                                        TimeUtils.DateTimeToUnixTimestamp(EndDate),
                                        siteId, cls.Item1, reasons, detId, actId));
                                }
                            }
                        }
                    }
                }


                // Only the first request is sent here; the response handler sends the rest one by
                // one.
                if (requestDatas.Count > 0)
                {
                    var reqData = requestDatas.First();
                    reqId = App.RequestService.EventJournalReportRequest(reqData.TimeFrom, reqData.TimeTo, reqData.SiteId,
                            reqData.ClassId, reqData.ReasonId, reqData.DetectorId, reqData.ActiveId);
                    if (reqData.SiteId != -1)
                        siteToRequest = reqData.SiteId;
                    requestDatas.Remove(reqData);
                }
            }
            else
            {
                // With no ticked site shown, the selectAtLeastOneSite text goes to MB.ShowAsync,
                // the cursor is restored and the run ends.
                var msg = MB.ShowAsync(App.StringResourcesService["selectAtLeastOneSite"],
                    App.StringResourcesService["eventJournalReport"], MessageBoxButton.OK, MessageBoxImage.Error);
                UserControl.Cursor = new Cursor(StandardCursorType.Arrow);
                RequestSended = false;
            }
        }

        public void Close()
        {
            // Disposes first, so the handler is detached even when there is no window to close.
            Dispose();
            if (UserControl != null)
                (UserControl as EventJournalReportWindow).Close();
        }

        public void Dispose()
        {
            // Removing the handler stops this instance from reacting to later responses and drops
            // the reference App.ResponseService holds to it; a second call does nothing, since
            // removing a handler that is not attached has no effect.
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        } 
        #endregion

        #endregion
    }
}
