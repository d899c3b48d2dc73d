/*
 * Filters a cached contractor list by name, INN, KPP or OGRN text for a search window, then hands
 * the chosen contractor to the contragents dock. The constructor queues a cache read whose result
 * is applied through App.ShellService. That step fills AvailableContragets, limited by domain for
 * LawyerDom users, and Contragents. Search replaces Contragents with the matches and sets
 * GridVisible and ResultText. ToContragent uses CheckCollection to gather matching search items
 * from the dock's view model, passes the first one to its SelectFinded and closes the window.
 */
using System.Linq;
using ArmCross.Interfaces;
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ArmCross.Models;
using ArmCross.Models.ContractModel;
using ArmCross.Models.SearchItemModel;
using ArmCross.Views;
using Dock.Model.Controls;
using Dock.Model.Core;
using ReactiveUI;

namespace ArmCross.ViewModels
{
    public class ContragentSearchViewModel : ViewModelBase
    {
        bool contragentNameChecked;
        bool contragentInnChecked;
        bool contragentKppChecked;
        bool contragentOgrnChecked;
        bool gridVisible;
        string searchText;
        string resultText;
        ObservableCollection<ContragentModel> contragents;

        public bool ContragentNameChecked { get => contragentNameChecked; set => this.RaiseAndSetIfChanged(ref contragentNameChecked, value); }
        public bool ContragentInnChecked { get => contragentInnChecked; set => this.RaiseAndSetIfChanged(ref contragentInnChecked, value); }
        public bool ContragentKppChecked { get => contragentKppChecked; set => this.RaiseAndSetIfChanged(ref contragentKppChecked, value); }
        public bool ContragentOgrnChecked { get => contragentOgrnChecked; set => this.RaiseAndSetIfChanged(ref contragentOgrnChecked, value); }
        public bool GridVisible { get => gridVisible; set => this.RaiseAndSetIfChanged(ref gridVisible, value); }

        public string SearchText { get => searchText; set => this.RaiseAndSetIfChanged(ref searchText, value); }

        public string ResultText { get => resultText; set => this.RaiseAndSetIfChanged(ref resultText, value); }
        public ObservableCollection<ContragentModel> Contragents { get => contragents; set => this.RaiseAndSetIfChanged(ref contragents, value); }

        public ObservableCollection<SearchItemModel> FindedItems { get => findedItems; set => this.RaiseAndSetIfChanged(ref findedItems, value); }
        /// <summary>
        /// Stays null until the cache callback runs, and until then Search only shows the searching
        /// text. For LawyerDom users it is a deferred LINQ query, so the filter over contracts runs
        /// again each time Search enumerates it.
        /// </summary>
        public IEnumerable<ContragentModel> AvailableContragets {get;set;}

        private ObservableCollection<SearchItemModel> findedItems = new();

        public ContragentSearchViewModel()
        {
            // The cache reads run inside the cache controller's queued action, and the results are
            // passed to App.ShellService.AddAction. The fields are therefore assigned from that
            // second action, after the constructor has returned.
            App.CacheService.CacheController.AddAction(() => 
            {
                ContragentModel[] ctrctrs = App.CacheService.CacheController.GetContractors();
                ContractModel[] ctrcts = App.CacheService.CacheController.GetContracts();
                App.ShellService.AddAction(()=> {
                    if (App.DataService.Roles.Roles.HasFlag(RolesEnum.LawyerDom))
                    {
                        // Because && binds tighter than ||, a contract counts when one of its
                        // sites has the user's DomainId, or when it has no sites at all (null or
                        // empty). Each contractor id is kept once.
                        var contractors = ctrcts.Where(c => c.Sites?.Count() > 0 && c.Sites.Any(s => s.DomainId == App.DataService.Roles.DomainId) || c.Sites == null || c.Sites?.Count() == 0).Select(c => c.ContractorId).Distinct();
                        AvailableContragets = ctrctrs?.Where(a => contractors.Any(c => c == a.Id));
                    }
                    else
                        AvailableContragets = ctrctrs;

                    // The grid list starts from the full contractor array, not from
                    // AvailableContragets.
                    Contragents = new ObservableCollection<ContragentModel>(ctrctrs);
                });
            });
            GridVisible = false;
            ContragentNameChecked = true;
        }

        public void Search()
        {
            ResultText = App.StringResourcesService["searching"];
            GridVisible = false;

            // Null text becomes empty, and every string contains the empty string, so an empty
            // search matches every available contractor for the chosen field.
            if (SearchText == null) SearchText = "";
            if (AvailableContragets == null) return;

            // Each checked flag replaces Contragents in turn, so if several are set the later one
            // wins, in the order name, INN, KPP, OGRN. Only the name check lowers both sides. INN,
            // KPP and OGRN are compared as stored against the lowered text, so "Abc" matches
            // ShortName "xABCy" but not a code holding "ABC".
            if (ContragentNameChecked) Contragents = new ObservableCollection<ContragentModel>(AvailableContragets.Where(c => c.ShortName.ToLower().Contains(SearchText.ToLower()) || c.OffName.ToLower().Contains(SearchText.ToLower())));
            if (ContragentInnChecked) Contragents = new ObservableCollection<ContragentModel>(AvailableContragets.Where(c => c.Inn.Contains(SearchText.ToLower())));
            if (ContragentKppChecked) Contragents = new ObservableCollection<ContragentModel>(AvailableContragets.Where(c => c.KPP.Contains(SearchText.ToLower())));
            if (ContragentOgrnChecked) Contragents = new ObservableCollection<ContragentModel>(AvailableContragets.Where(c => c.OGRN.Contains(SearchText.ToLower())));

            // The grid is shown and the count reported only when at least one contractor matched.
            // Otherwise the nothing-found text is set and the grid stays hidden.
            if (Contragents != null && Contragents.Count > 0)
            {
                GridVisible = true;
                ResultText = string.Format(App.StringResourcesService["foundContragentsX"], Contragents.Count);
            }
            else ResultText = App.StringResourcesService["nothingFound"];
        }

        /// <summary>
        /// Finds the contragents dock in the main window through FindDock and collects the search
        /// items whose ItemId equals the chosen contractor's id. It then asks that view model to
        /// select the first collected item and closes this search window if it is a Window.
        /// </summary>
        public void ToContragent(ContragentModel contragent)
        {
            if (contragent != null)
            {
                var (w, vm) = (App.MainWindow.DataContext as MainWindowViewModel).FindDock<ContragentsCotrol, ContragentsControlViewModel>(true, App.StringResourcesService["contragents"]);
                if (vm != null)
                {
                    CheckCollection(vm.Contragents.OfType<ISearchable>(), contragent.GetId());
                    // FirstOrDefault gives null when FindedItems is empty, and SelectFinded then
                    // receives null.
                    vm.SelectFinded(FindedItems.FirstOrDefault()?.Object);
                    if (UserControl is Avalonia.Controls.Window window)
                    {
                        window.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Appends every item whose SearchItem.ItemId equals id, so duplicates in the collection
        /// produce duplicate entries. A null collection adds nothing.
        /// </summary>
        void CheckCollection(IEnumerable<ISearchable> collection, uint id)
        {
            if (collection != null)
                foreach (var item in collection)
                {
                    if (item.SearchItem.ItemId == id)
                    {
                        FindedItems.Add(item.SearchItem);
                    }
                }
        }
    }
}
