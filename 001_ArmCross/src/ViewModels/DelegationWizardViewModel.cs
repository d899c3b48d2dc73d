/*
 * Runs a four-page wizard that picks a site and a domain, shows a summary, and then sends a forced
 * delegation request. The Step property does the page switching: Next and Back change it, and its
 * setter hides every page, resets the Next button, then turns on what the new step needs. Sites
 * come from the data service at construction. Domains arrive later, through an action queued on
 * the cache controller that hands its result to the shell service. Typing in a search box rebuilds
 * the matching filtered list and selects its first entry. The outcome comes back on the response
 * service's AfterResponseHandled event, which the constructor subscribes to and Dispose
 * unsubscribes from.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using ArmCross.Models;
using ArmCross.Services;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Views;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace ArmCross.ViewModels
{
    public class DelegationWizardViewModel : ViewModelBase, IDisposable
    {
        #region Fields

        /// <summary>
        /// These backing fields are public, so writing them directly skips the change notification
        /// that the matching properties raise.
        /// </summary>
        public ObservableCollection<SiteModel> sites;
        public ObservableCollection<SiteModel> filteredSites;
        public SiteModel selectedSite;
        private string searchSiteString;

        public ObservableCollection<DomainModel> domains;
        public ObservableCollection<DomainModel> filteredDomains;
        public DomainModel selectedDomain;
        private string searchDomainString;

        public bool isFirstPageVisible;
        public bool isSecondPageVisible;
        public bool isThirdPageVisible;
        public bool isFourthPageVisible;
        public bool isBackButtonVisible;
        public bool isNextBtnEnabled;
        public bool isBackBtnEnabled;
        public string summary;
        public string nextBtnText;

        private int step;
        private uint resId;

        #endregion

        #region Properties

        public ObservableCollection<SiteModel> Sites { get => sites; set => this.RaiseAndSetIfChanged(ref sites, value); }
        public ObservableCollection<SiteModel> FilteredSites { get => filteredSites; set => this.RaiseAndSetIfChanged(ref filteredSites, value); }
        /// <summary>
        /// A non-null selection enables Next and null disables it. This runs before the field is
        /// stored, so it also runs when the same value is assigned again.
        /// </summary>
        public SiteModel SelectedSite { get => selectedSite; set { if (value is not null) IsNextBtnEnabled = true; else IsNextBtnEnabled = false; this.RaiseAndSetIfChanged(ref selectedSite, value); } }
        /// <summary>
        /// Filtering runs before the new text is stored, so SearchSite works only from its
        /// argument.
        /// </summary>
        public string SearchSiteString { get => searchSiteString; set { SearchSite(value); this.RaiseAndSetIfChanged(ref searchSiteString, value); } }

        public ObservableCollection<DomainModel> Domains { get => domains; set => this.RaiseAndSetIfChanged(ref domains, value); }
        public ObservableCollection<DomainModel> FilteredDomains { get => filteredDomains; set => this.RaiseAndSetIfChanged(ref filteredDomains, value); }
        /// <summary>
        /// Same rule as SelectedSite: any non-null domain enables Next.
        /// </summary>
        public DomainModel SelectedDomain { get => selectedDomain; set { if (value is not null) IsNextBtnEnabled = true; else IsNextBtnEnabled = false; this.RaiseAndSetIfChanged(ref selectedDomain, value); } }
        public string SearchDomainString { get => searchDomainString; set { SearchDomain(value); this.RaiseAndSetIfChanged(ref searchDomainString, value); } }

        public bool IsFirstPageVisible { get => isFirstPageVisible; set => this.RaiseAndSetIfChanged(ref isFirstPageVisible, value); }
        public bool IsSecondPageVisible { get => isSecondPageVisible; set => this.RaiseAndSetIfChanged(ref isSecondPageVisible, value); }
        public bool IsThirdPageVisible { get => isThirdPageVisible; set => this.RaiseAndSetIfChanged(ref isThirdPageVisible, value); }
        public bool IsFourthPageVisible { get => isFourthPageVisible; set => this.RaiseAndSetIfChanged(ref isFourthPageVisible, value); }
        public bool IsBackButtonVisible { get => isBackButtonVisible; set => this.RaiseAndSetIfChanged(ref isBackButtonVisible, value); }
        public bool IsNextBtnEnabled { get => isNextBtnEnabled; set => this.RaiseAndSetIfChanged(ref isNextBtnEnabled, value); }
        public bool IsBackBtnEnabled { get => isBackBtnEnabled; set => this.RaiseAndSetIfChanged(ref isBackBtnEnabled, value); }
        public string Summary { get => summary; set => this.RaiseAndSetIfChanged(ref summary, value); }
        public string NextBtnText { get => nextBtnText; set => this.RaiseAndSetIfChanged(ref nextBtnText, value); }

        /// <summary>
        /// Only cases 0 to 3 and values outside -1..4 store the new value. Case 4 sends the request
        /// and case -1 restores the first page, and both return early, so Step keeps its old value
        /// there.
        /// </summary>
        public int Step
        {
            get => step;
            set
            {
                // Every page is hidden and Next is disabled first, so each case turns on only what
                // its page needs. Pages 1 and 2 leave Next off until a selection setter enables
                // it.
                IsFirstPageVisible = false;
                IsSecondPageVisible = false;
                IsThirdPageVisible = false;
                IsFourthPageVisible = false;

                IsNextBtnEnabled = false;
                NextBtnText = App.StringResourcesService["next"];

                switch (value)
                {
                    case 0:
                        IsBackButtonVisible = false;
                        IsFirstPageVisible = true;
                        IsNextBtnEnabled = true;
                        break;
                    case 1:
                        IsSecondPageVisible = true;
                        break;
                    case 2:
                        IsThirdPageVisible = true;
                        break;
                    case 3:
                        IsNextBtnEnabled = true;
                        // Both SelectedSite and SelectedDomain are read here, so both must be set
                        // before step 3 is reached.
                        Summary = string.Format(App.StringResourcesService["siteWillDelegateToDomain"],SelectedSite.Name,SelectedDomain.Name);
                        IsFourthPageVisible = true;
                        NextBtnText = App.StringResourcesService["apply"];
                        break;
                    // Returns before storing, so Step keeps reading 3. All pages were hidden
                    // above, and both buttons stay disabled while the reply is awaited. The domain
                    // id is cast to int for the request.
                    case 4:
                        IsNextBtnEnabled = false;
                        IsBackBtnEnabled = false;
                        resId = App.RequestService.DelegateForce(SelectedSite.Id, (int)SelectedDomain.Id);
                        return;
                    // Reached by Back from step 0. The first page is shown again and Step stays 0,
                    // but Next remains disabled because it was cleared above.
                    case -1:
                        IsFirstPageVisible = true;
                        return;
                    default:
                        break;
                }

                // Notifies the view only when the stored value actually changes.
                this.RaiseAndSetIfChanged(ref step, value);
            }
        }

        #endregion

        #region Constructor

        public DelegationWizardViewModel()
        {
            IsFirstPageVisible = true;
            IsBackButtonVisible = false;
            IsNextBtnEnabled = true;
            NextBtnText = App.StringResourcesService["next"];

            // Both properties point at the same collection until the first site search replaces
            // FilteredSites with a new one.
            FilteredSites = Sites = App.DataService.Sites;

            // Domains stays null until two things happen: the cache controller runs this action,
            // and the shell service then runs the inner assignment.
            App.CacheService.CacheController.AddAction(new Action(() =>
            {
                DomainModel[] doms = App.CacheService.CacheController.GetDomains();
                App.ShellService.AddAction(new Action(() =>
                {
                    FilteredDomains = Domains = new ObservableCollection<DomainModel>(doms);
                }));
            }));

            // Must be balanced by Dispose, which Close calls, so that later responses stop
            // reaching this instance.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The match is case-insensitive on the name, or plain substring on the decimal id; for
        /// example "12" keeps a site with id 512. A new collection is built on each call, so bound
        /// views receive a fresh list.
        /// </summary>
        private void SearchSite(string searchLine)
        {
            FilteredSites = new ObservableCollection<SiteModel>();

            if (string.IsNullOrWhiteSpace(searchLine))
            {
                foreach (SiteModel n in Sites)
                    FilteredSites.Add(n);
            }
            else
            {
                string init = searchLine.ToLower();

                foreach (SiteModel n in Sites)
                {
                    if (n.Name.ToLower().Contains(init) || (n.Id.ToString().Contains(init)))
                        FilteredSites.Add(n);
                }

                // When nothing matches, the first site of the full list is shown, so the filtered
                // list is not left empty while Sites has items.
                if (FilteredSites.Count == 0)
                {
                    FilteredSites.Add(Sites.First());
                }
            }

            // Selecting through the property also enables Next via the SelectedSite setter.
            SelectedSite = FilteredSites.First();
        }

        /// <summary>
        /// Works the same way as SearchSite, but over Domains and the domain selection.
        /// </summary>
        private void SearchDomain(string searchLine)
        {
            FilteredDomains = new ObservableCollection<DomainModel>();

            if (string.IsNullOrWhiteSpace(searchLine))
            {
                foreach (DomainModel n in Domains)
                    FilteredDomains.Add(n);
            }
            else
            {
                string init = searchLine.ToLower();

                foreach (DomainModel n in Domains)
                {
                    if (n.Name.ToLower().Contains(init) || (n.Id.ToString().Contains(init)))
                        FilteredDomains.Add(n);
                }

                if (FilteredDomains.Count == 0)
                {
                    FilteredDomains.Add(Domains.First());
                }
            }

            SelectedDomain = FilteredDomains.First();
        }

        /// <summary>
        /// Handles only DELEGATE_FORCE replies, and queues all UI work on the shell service. Any
        /// exception is logged and not rethrown.
        /// </summary>
        private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
        {
            try
            {
                switch (response.Query)
                {
                    case "DELEGATE_FORCE":
                        // A positive result counts as success: a message is shown, then the wizard
                        // closes, which also unsubscribes this handler.
                        if (response.Result > 0)
                        {
                            App.ShellService.AddAction(new Action(() =>
                            {
                                MB.Show(App.StringResourcesService["delegationComplete"],
                                        App.StringResourcesService["successfully"],
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Information);
                                Close();
                            }));
                        }
                        else
                        {
                            // The error text is looked up from the numeric result through
                            // ErrorHandler, and the wizard stays open.
                            App.ShellService.AddAction(new Action(() => MB.Show($"{App.StringResourcesService["delegationNotComplete"]}. {App.StringResourcesService["error"]}: {ErrorHandler.GetErrorMessage(response.Result)}",
                                                                                 App.StringResourcesService["error"],
                                                                                 MessageBoxButton.OK,
                                                                                 MessageBoxImage.Error)));
                        }
                        break;

                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                App.LogService.Print(e);
            }
        }

        /// <summary>
        /// Each click moves exactly one step, and the Step setter does the page switching.
        /// </summary>
        public void Next()
        {
            Step++;
        }

        public void Back()
        {
            Step--;
        }

        /// <summary>
        /// Unsubscribes before closing. The window is closed only when a view is attached through
        /// UserControl.
        /// </summary>
        public void Close()
        {
            Dispose();
            if (this.UserControl is not null)
                ((DelegationWizardWindow)this.UserControl).Close();
        }

        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }

        #endregion
    }
}
