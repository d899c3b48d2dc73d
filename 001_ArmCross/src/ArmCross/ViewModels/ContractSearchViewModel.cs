/*
 * Searches the contracts list by one chosen field and sends the user to a picked contract in the
 * contracts view. The constructor fills AvailableContracts later, through two queued actions: one
 * on the cache controller and one on App.ShellService. Search filters that list into Contracts,
 * and updates GridVisible and ResultText for the view. ToContract looks up the open contracts dock
 * view model and passes the first matching search item to its SelectFinded. It then closes the
 * search window, which the caller has set as UserControl.
 */
using System.Linq;
using ArmCross.Models;
using ArmCross.Models.ContractModel;
using ArmCross.Utils;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Views;
using ReactiveUI;
using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;
using ArmCross.Utils.ErrorHandler;
using System.Net.Http;
using Avalonia.Collections;
using System.ComponentModel;
using ArmCross.Models.SearchItemModel;
using static ArmCross.Services.DataService.DataService;
using Rectangle = Avalonia.Controls.Shapes.Rectangle;
using Dock.Avalonia.Controls;
using ArmCross.Interfaces;

namespace ArmCross.ViewModels
{
    public class ContractSearchViewModel : ViewModelBase
    {
        /// <summary>
        /// The six ...Checked flags pick the field Search matches against. The constructor turns on
        /// ContractNumberChecked, so a new window searches by contract number.
        /// </summary>
        public bool ContractNumberChecked
        {
            get => contractNumberChecked;
            set => this.RaiseAndSetIfChanged(ref contractNumberChecked, value);
        }
        private bool contractNumberChecked;

        public bool ContractDateChecked
        {
            get => contractDateChecked;
            set => this.RaiseAndSetIfChanged(ref contractDateChecked, value);
        }
        private bool contractDateChecked;

        public bool ContractDescriptionChecked
        {
            get => contractDescriptionChecked;
            set => this.RaiseAndSetIfChanged(ref contractDescriptionChecked, value);
        }
        private bool contractDescriptionChecked;

        public bool ContractContragentChecked
        {
            get => contractContragentChecked;
            set => this.RaiseAndSetIfChanged(ref contractContragentChecked, value);
        }
        private bool contractContragentChecked;

        public bool SiteNameChecked
        {
            get => siteNameChecked;
            set => this.RaiseAndSetIfChanged(ref siteNameChecked, value);
        }
        private bool siteNameChecked;

        public bool SiteNumberChecked
        {
            get => siteNumberChecked;
            set => this.RaiseAndSetIfChanged(ref siteNumberChecked, value);
        }
        private bool siteNumberChecked;


        /// <summary>
        /// Hidden at the start of every search and shown only when at least one contract matched.
        /// </summary>
        public bool GridVisible
        {
            get => gridVisible;
            set => this.RaiseAndSetIfChanged(ref gridVisible, value);
        }
        private bool gridVisible;


        public string SearchText
        {
            get => searchText;
            set => this.RaiseAndSetIfChanged(ref searchText, value);
        }
        private string searchText;


        public string ResultText
        {
            get => resultText;
            set => this.RaiseAndSetIfChanged(ref resultText, value);
        }
        private string resultText;



        public ObservableCollection<ContractModel> Contracts
        {
            get => contracts;
            set => this.RaiseAndSetIfChanged(ref contracts, value);
        }
        private ObservableCollection<ContractModel> contracts;



        /// <summary>
        /// Starts empty and is only added to by CheckCollection. ToContract hands its first entry
        /// to the contracts view.
        /// </summary>
        public ObservableCollection<SearchItemModel> FindedItems
        {
            get => findedItems;
            set => this.RaiseAndSetIfChanged(ref findedItems, value);
        }
        private ObservableCollection<SearchItemModel> findedItems = new ObservableCollection<SearchItemModel>();

        /// <summary>
        /// Stays null until the queued cache load finishes. Until then, Search only shows the
        /// searching text and returns.
        /// </summary>
        public IEnumerable<ContractModel> AvailableContracts { get; set; }

        public ContractSearchViewModel()
        {
            // Contracts are read inside an action queued on the cache controller. The role filter
            // then runs in a second action queued on App.ShellService, so AvailableContracts is
            // set some time after the constructor returns.
            App.CacheService.CacheController.AddAction(delegate
            {
                var cntrcts = App.CacheService.CacheController.GetContracts();

                App.ShellService.AddAction(delegate
                {
                    // For the LawyerDom role, a contract is kept when any of its sites has the
                    // user's DomainId, or when its Sites is null or empty. The result is a
                    // deferred LINQ query, so it is evaluated again over cntrcts on every Search.
                    if (App.DataService.Roles.Roles.HasFlag(RolesEnum.LawyerDom))
                    {
                        var temp = cntrcts?.Where(c => c.Sites?.Count() > 0
                        && c.Sites.Any(s => s.DomainId == App.DataService.Roles.DomainId)
                        || c.Sites == null || c.Sites?.Count() == 0);

                        AvailableContracts = temp;
                    }
                    else
                        AvailableContracts = cntrcts;
                });
            });

            Contracts = new ObservableCollection<ContractModel>();
            GridVisible = false;
            ContractNumberChecked = true;
        }
        public void Search()
        {
            ResultText = App.StringResourcesService["searching"];
            GridVisible = false;
            // A null text becomes empty, which every Contains test accepts. An empty search
            // therefore lists all available contracts in the number, date, description and
            // contractor modes, and those with at least one site in the site modes.
            SearchText ??= "";
            if (AvailableContracts == null) return;

            // Each checked flag replaces Contracts with a new collection, so if several flags are
            // set, the last one in this order decides the result. Matching is a substring test on
            // lowercased values: 'ab' finds number 'AB-12'.
            if (ContractNumberChecked) Contracts = new ObservableCollection<ContractModel>(AvailableContracts.Where(c => c.Number.ToLower().Contains(SearchText.ToLower())));
            if (ContractDateChecked) Contracts = new ObservableCollection<ContractModel>(AvailableContracts.Where(c => c.DateStr.ToString().Contains(SearchText.ToLower())));
            if (ContractDescriptionChecked) Contracts = new ObservableCollection<ContractModel>(AvailableContracts.Where(c => c.Description.ToString().ToLower().Contains(SearchText.ToLower())));
            if (ContractContragentChecked) Contracts = new ObservableCollection<ContractModel>(AvailableContracts.Where(c => c.Contractor.ToLower().Contains(SearchText.ToLower())));
            // Site modes keep a contract when any of its sites matches. A null Sites gives null,
            // which fails the == true test.
            if (SiteNameChecked) Contracts = new ObservableCollection<ContractModel>(AvailableContracts.Where(c => c.Sites?.Any(s => s.Name.ToLower().Contains(SearchText.ToLower())) == true));
            if (SiteNumberChecked) Contracts = new ObservableCollection<ContractModel>(AvailableContracts.Where(c => c.Sites?.Any(s => s.Id.ToString().Contains(SearchText.ToLower())) == true));


            // With three matches, ResultText becomes the foundContractsX format filled with 3, and
            // the grid is shown.
            if (Contracts != null && Contracts.Count > 0)
            {
                GridVisible = true;
                ResultText = string.Format(App.StringResourcesService["foundContractsX"], Contracts.Count);
            }
            else ResultText = App.StringResourcesService["nothingFound"];
        }

        /// <summary>
        /// Does nothing when no contracts dock view model is found; the search window then stays
        /// open. Otherwise it gathers search items that match the contract number and selects the
        /// first one in that view.
        /// </summary>
        public void ToContract(ContractModel contract)
        {
            if(contract != null)
            {
                var (_, CVM) = (App.MainWindow.DataContext as MainWindowViewModel).FindDock<ContractsControl, ContractsControlViewModel>(false, null);
                if (CVM != null)
                {
                    CheckCollection(CVM.Contracts.OfType<ISearchable>(), contract.Number);
                    CVM.SelectFinded(FindedItems.FirstOrDefault()?.Object);
                    if (UserControl is Avalonia.Controls.Window w)
                    {
                        w.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Adds the SearchItem of each element whose IsMatch accepts text. A null collection adds
        /// nothing.
        /// </summary>
        private void CheckCollection(IEnumerable<ISearchable> collection, string text)
        {
            if (collection is not null)
            {
                foreach (var item in collection)
                {
                    if (item.IsMatch(text, true))
                    {
                        FindedItems.Add(item.SearchItem);
                    }
                }
            }
        }
    }
}
