/*
 * Holds two view models for an organisation's domains. DomainsControlViewModel loads the list from
 * the cache through the cache controller's AddAction and then sets it through App.ShellService.
 * Until that load finishes, Domains is null, so a search result that arrives early is kept in
 * toSearch and selected once the list is in. After the load, DataService.DomainAddedUpdated keeps
 * the list current. DomainCreatorViewModel checks a name, sends an add or an update, and waits for
 * the DOMAIN_SET reply that carries its request id.
 */
using ArmCross.Interfaces;
using ArmCross.Models;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Views;
using Avalonia.Controls;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace ArmCross.ViewModels
{
    /// <summary>
    /// Домены организации (администратор организации): список и создание
    /// </summary>
    public class DomainsControlViewModel : ViewModelBase, IDisposable, ISearchableCollectionHolder, ISelectFirst
    {
        private ObservableCollection<DomainModel> domains;
        public ObservableCollection<DomainModel> Domains { get => domains; set => this.RaiseAndSetIfChanged(ref domains, value); }

        private DomainModel selectedDomain;
        public DomainModel SelectedDomain { get => selectedDomain; set => this.RaiseAndSetIfChanged(ref selectedDomain, value); }

        /// <summary>
        /// While Domains is null, the count argument is null, so the text is formatted with no
        /// number in it.
        /// </summary>
        public string DomainsCount => string.Format(App.StringResourcesService["totalX"], Domains?.Count);

        /// <summary>
        /// A search result that is waiting for Domains to load. Every SelectFinded call clears it
        /// or sets it again.
        /// </summary>
        private ISearchable toSearch;
        private DataGrid dataGrid;

        public DomainsControlViewModel()
        {
            // Domains is replaced by a new collection rather than filled, so its setter notifies
            // the bindings. DomainsCount is not notified by that setter, so it is raised by hand.
            // The waiting search is applied only after the list has been set.
            App.CacheService.CacheController.AddAction(() =>
            {
                DomainModel[] doms = App.CacheService.CacheController.GetDomains();
                App.ShellService.AddAction(() =>
                {
                    Domains = new ObservableCollection<DomainModel>(doms);
                    this.RaisePropertyChanged(nameof(DomainsCount));
                    if (toSearch != null)
                        SelectFinded(toSearch);
                });
            });
            App.DataService.DomainAddedUpdated += DataService_DomainAddedUpdated;
        }

        /// <summary>
        /// Events that arrive before the first load are dropped. A known id replaces the item at
        /// the same position, and a new id is added at the end.
        /// </summary>
        private void DataService_DomainAddedUpdated(DomainModel domain)
        {
            if (Domains == null) return;
            var item = Domains.FirstOrDefault(d => d.Id == domain.Id);
            if (item != null)
                Domains[Domains.IndexOf(item)] = domain;
            else
                Domains.Add(domain);
            this.RaisePropertyChanged(nameof(DomainsCount));
        }

        public void AddDomain()
        {
            var w = new DomainCreatorWindow();
            var vm = new DomainCreatorViewModel();
            w.DataContext = vm;
            vm.UserControl = w;
            w.ShowDialog(App.MainWindow);
        }

        public void EditDomain()
        {
            if (SelectedDomain == null) return;
            var w = new DomainCreatorWindow();
            var vm = new DomainCreatorViewModel(SelectedDomain);
            w.DataContext = vm;
            vm.UserControl = w;
            w.ShowDialog(App.MainWindow);
        }

        /// <summary>
        /// First throws on an empty or null list, so this needs at least one loaded domain.
        /// </summary>
        public void SelectFirstItem() => SelectedDomain = Domains.First();

        /// <summary>
        /// The grid is kept only to scroll the found domain into view. SelectFinded skips scrolling
        /// while it is null.
        /// </summary>
        public void SetUiEvents()
        {
            dataGrid = (UserControl as DomainsControl).GridInControl;
        }

        /// <summary>
        /// Matching is by Id. A result that is not a DomainModel, or an id that is not in the list,
        /// clears the selection.
        /// </summary>
        public void SelectFinded(ISearchable finded)
        {
            toSearch = null;
            if (Domains == null)
            {
                toSearch = finded;
                return;
            }
            SelectedDomain = Domains.FirstOrDefault(d => d.Id == (finded as DomainModel)?.Id);
            if (SelectedDomain != null)
                dataGrid?.ScrollIntoView(SelectedDomain, null);
        }

        public void Dispose()
        {
            App.DataService.DomainAddedUpdated -= DataService_DomainAddedUpdated;
        }
    }

    /// <summary>
    /// Создание и изменение домена (окно DomainCreatorWindow)
    /// </summary>
    public class DomainCreatorViewModel : ViewModelBase, IDisposable
    {
        private string name;
        public string Name { get => name; set => this.RaiseAndSetIfChanged(ref name, value); }

        /// <summary>
        /// The id of the last request sent. Only the DOMAIN_SET reply carrying this id is handled.
        /// </summary>
        private uint reqId;
        /// <summary>
        /// Null when creating a domain. When editing, it is the domain being edited, and it also
        /// decides Title, SaveCaption and which request Save sends.
        /// </summary>
        private readonly DomainModel domain;

        public string Title => App.StringResourcesService[domain == null ? "creationDomain" : "editDomain"];
        public string SaveCaption => App.StringResourcesService[domain == null ? "add" : "save"];

        public DomainCreatorViewModel()
        {
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
        }

        public DomainCreatorViewModel(DomainModel domain) : this()
        {
            this.domain = domain;
            Name = domain.Name;
        }

        /// <summary>
        /// The name is checked as typed but sent trimmed. A blank name, or one longer than 250
        /// characters, is refused, so "  abc  " passes and goes out as "abc". An update keeps the
        /// domain's OrgId and LocaleId.
        /// </summary>
        public void Save()
        {
            string error = null;
            if (string.IsNullOrWhiteSpace(Name))
                error = App.StringResourcesService["emptyDomainTitleField"];
            else if (Name.Length > 250)
                error = App.StringResourcesService["longDomainTitle"];
            if (error != null)
            {
                MB.Show(error, App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window);
                return;
            }
            reqId = domain == null ? App.RequestService.AddDomain(Name.Trim()) : App.RequestService.UpdateDomain(domain.Id, Name.Trim(), domain.OrgId, domain.LocaleId);
        }

        /// <summary>
        /// On success the window closes after the message. On failure the window stays open and
        /// shows the error text from ErrorHandler.
        /// </summary>
        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            if (response.Query != "DOMAIN_SET" || response.Id != reqId) return;
            App.ShellService.AddAction(async () =>
            {
                if (response.Result > 0)
                {
                    await MB.Show(App.StringResourcesService["successfullyDone"], Title,
                        MessageBoxButton.OK, MessageBoxImage.Information, UserControl as Window);
                    Close();
                }
                else
                    await MB.Show($"{App.StringResourcesService["errorWhileCreationDomain"]}: {ErrorHandler.GetErrorMessage(response.Result)}",
                        App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window);
            });
        }

        public void Close() => (UserControl as Window)?.Close();

        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
    }
}
