/*
 * Runs a dialog that asks the server to assign a device, given by account and PIN code, to a
 * cluster and, for some roles, to a domain. The constructor queues domain loading through the
 * cache controller and subscribes to the response service. Assign sends the request and marks the
 * dialog as waiting. The response handler shows the outcome and, on success, closes the window
 * through Close, which detaches the handler. Typing into SearchDomainString filters Domains into
 * FilteredDomains and moves the selection. Dispose must run before the instance is dropped, or the
 * global event keeps calling it.
 */
using ArmCross.Models;
using ArmCross.Services;
using ArmCross.Utils;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Views;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace ArmCross.ViewModels
{
    public class AssignDeviceToDomainViewModel : ViewModelBase, IDisposable
    {

        private ObservableCollection<DomainModel> domains;
        /// <summary>
        /// Backing field of FilteredDomains; writing it directly skips the change notification that
        /// the property raises.
        /// </summary>
        public ObservableCollection<DomainModel> filteredDomains;
        private long account;
        private int pinCode;
        private ClusterModel selectedCluster;
        private DomainModel selectedDomain;
        private string searchDomainString;
        private bool commandSended;
        private string status;
        public AssignDeviceToDomainWindow ui { get; set; }
        /// <summary>
        /// Reads the shared cluster collection from the data service on each access; no copy is
        /// kept here.
        /// </summary>
        public ObservableCollection<ClusterModel> Clusters => App.DataService.Clusters;
        public ObservableCollection<DomainModel> Domains
        {
            get => domains;
            set => this.RaiseAndSetIfChanged(ref domains, value);
        }

        public ObservableCollection<DomainModel> FilteredDomains
        {
            get => filteredDomains;
            set => this.RaiseAndSetIfChanged(ref filteredDomains, value);
        }
        public long Account
        {
            get => account;
            set => this.RaiseAndSetIfChanged(ref account, value);
        }

        public int PinCode
        {
            get => pinCode;
            set => this.RaiseAndSetIfChanged(ref pinCode, value);
        }

        public ClusterModel SelectedCluster
        {
            get => selectedCluster;
            set => this.RaiseAndSetIfChanged(ref selectedCluster, value);
        }

        public DomainModel SelectedDomain
        {
            get => selectedDomain;
            set => this.RaiseAndSetIfChanged(ref selectedDomain, value);
        }

        public string SearchDomainString
        {
            get => searchDomainString;
            set
            {
                // Filtering runs before the backing field changes, so it uses the incoming value
                // and updates FilteredDomains and SelectedDomain even when the text is unchanged.
                SearchDomain(value);

                this.RaiseAndSetIfChanged(ref searchDomainString, value);
            }
        }

        public bool CommandSended
        {
            get => commandSended;
            set => this.RaiseAndSetIfChanged(ref commandSended, value);
        }
        public string Status
        {
            get => status;
            set => this.RaiseAndSetIfChanged(ref status, value);
        }

        /// <summary>
        /// Plain auto-property without change notification; it is set once in the constructor.
        /// </summary>
        public bool IsDomainsVisible { get; set; }
        public AssignDeviceToDomainViewModel()
        {
            // Domain loading runs as a queued cache-controller action, and the collection swap is
            // then handed to the shell service, so it does not happen inside the cache callback.
            App.CacheService.CacheController.AddAction(() =>
            {
                var doms = App.CacheService.CacheController.GetDomains();
                App.ShellService.AddAction(() =>
                {
                    // Both properties start as the same collection instance; SearchDomain later
                    // gives FilteredDomains its own collection and never modifies Domains.
                    FilteredDomains = Domains = new ObservableCollection<DomainModel>(doms);
                });
            });

            Status = "";
            CommandSended = false;
            // A domain choice is offered only when the role has the NotDomainEngineer flag; Assign
            // uses this to pick the request overload.
            IsDomainsVisible = App.DataService.Roles.Roles.HasFlag(RolesEnum.NotDomainEngineer);
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
        }
        /// <summary>
        /// Receives every handled response; only DEVICE_ASSIGN_DOMAIN is acted on and all other
        /// queries are ignored.
        /// </summary>
        private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
        {
            switch (response.Query)
            {
                case "DEVICE_ASSIGN_DOMAIN":
                    try
                    {
                        // Zero or positive counts as success; a negative result is an error code
                        // turned into text by ErrorHandler.GetErrorMessage.
                        if (response.Result >= 0)
                        {
                            App.ShellService.AddAction(() =>
                            {
                                MessageBoxControl.MB.ShowAsync(App.StringResourcesService["deviceAssigned"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information);
                                Status = "";
                                CommandSended = false;
                                // Close unsubscribes this handler before closing the window, so
                                // later responses no longer reach this instance.
                                Close();
                            });
                        }
                        else if (response.Result < 0)
                        {
                            App.ShellService.AddAction(() =>
                            {
                                MessageBoxControl.MB.ShowAsync($"{App.StringResourcesService["deviceNotAssigned"]}. {App.StringResourcesService["error"]}: {ErrorHandler.GetErrorMessage(response.Result)}",
                                App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                                Status = "";
                                CommandSended = false;
                            });
                        }
                    }
                    catch (Exception exc)
                    {
                        // An exception while posting is logged, and the waiting state is reset
                        // here directly rather than through the shell service.
                        App.LogService.Print(exc);
                        Status = "";
                        CommandSended = false;
                    }
                    break;
            }
        }

        private void SearchDomain(string searchLine)
        {
            // Each search builds a fresh collection so bindings receive a new list.
            FilteredDomains = new ObservableCollection<DomainModel>();       
            
            // With no domains loaded, the filtered list stays empty and the selection is cleared.
            if (Domains == null || Domains.Count == 0)
            {
                SelectedDomain = null;
                return;
            }

            if (string.IsNullOrWhiteSpace(searchLine))
            {
                foreach (var cl in Domains)
                    FilteredDomains.Add(cl);
            }
            else
            {
                // Matching is a case-insensitive substring test on the name and a substring test
                // on the Id digits; "12" matches Id 312 and the name "Zone12".
                string str = searchLine.ToLower();
                foreach (var cl in Domains)
                {
                    if (cl.Name.ToLower().Contains(str) || cl.Id.ToString().Contains(str))
                        FilteredDomains.Add(cl);                    
                }             
                // When nothing matches, the first domain of the full list is shown instead;
                // searching "xyz" with no hits still leaves one entry to select.
                if (FilteredDomains.Count == 0)
                {
                    FilteredDomains.Add(Domains.First());                    
                }
            }
            // The first visible domain is selected after every search, replacing any earlier
            // choice.
            SelectedDomain = FilteredDomains.First();
        }

        /// <summary>
        /// A cluster is always required, and a domain only when IsDomainsVisible is set. A failed
        /// check shows an error box and sends nothing. Status and CommandSended are set only after
        /// sending, and the response handler clears them.
        /// </summary>
        public void Assign()
        {
            if (SelectedCluster != null)
            {
                if (IsDomainsVisible)
                {
                    if (SelectedDomain != null)
                    {
                        App.RequestService.AssignDeviceToDomain(Account, PinCode, SelectedCluster.Id, SelectedDomain.Id);
                        Status = App.StringResourcesService["commandSendedWaitResponse"];
                        CommandSended = true;
                    }
                    else
                        MessageBoxControl.MB.ShowAsync(App.StringResourcesService["domainNotSelected"],
                                App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    App.RequestService.AssignDeviceToDomain(Account, PinCode, SelectedCluster.Id);
                    Status = App.StringResourcesService["commandSendedWaitResponse"];
                    CommandSended = true;
                }
            }
            else
                MessageBoxControl.MB.ShowAsync(App.StringResourcesService["clusterNotSelected"],
                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        /// <summary>
        /// Unsubscribes before closing; ui may be null when no window was attached.
        /// </summary>
        public void Close()
        {
            Dispose();
            ui?.Close();
        }

        /// <summary>
        /// Only detaches the response handler; removing a handler that is already gone has no
        /// effect in C#, so repeated calls are harmless.
        /// </summary>
        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
    }
}
