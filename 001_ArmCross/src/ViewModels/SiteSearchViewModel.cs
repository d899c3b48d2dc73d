/*
 * Filters the application's shared site list by a case-insensitive substring match on one field
 * and exposes the matches as a bindable collection. Four check flags pick the field. Search reads
 * SearchText and the flags, rebuilds Sites from App.DataService.Sites and reveals the result grid.
 * A chosen row can then open a site card dialog or jump to the same site in the site tree dock.
 * When several flags are set, each later filter replaces the earlier result, so the last set flag
 * in the order name, contract, address, id decides what is shown.
 */
using Avalonia.Controls;
using ArmCross.Models;
using ArmCross.Views;
using ArmCross.Views.CustomTreeView;
using ArmCross.Views.SiteCard;
using DynamicData;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;

namespace ArmCross.ViewModels
{
    public class SiteSearchViewModel : ViewModelBase
    {

        private bool _AddrChecked = false;
        public bool AddrChecked
        {
            get => _AddrChecked;
            set
            {
                this.RaiseAndSetIfChanged(ref _AddrChecked, value);
            }
        }
        private bool _NameChecked = true;
        public bool NameChecked
        {
            get => _NameChecked;
            set
            {
                this.RaiseAndSetIfChanged(ref _NameChecked, value);

            }
        }
        private bool idChecked = false;
        public bool IdChecked
        {
            get => idChecked;
            set
            {
                this.RaiseAndSetIfChanged(ref idChecked, value);

            }
        }
        private bool _ContractChecked = false;
        public bool ContractChecked
        {
            get => _ContractChecked;
            set
            {
                this.RaiseAndSetIfChanged(ref _ContractChecked, value);

            }
        }
        private string _SearchText;
        public string SearchText
        {
            get => _SearchText;
            set
            {
                this.RaiseAndSetIfChanged(ref _SearchText, value);

            }
        }

        /// <summary>
        /// Returns true only when both strings are non-null and the lower-cased source contains the
        /// lower-cased search text, e.g. "ab" matches "XABY". An empty search text matches every
        /// non-null source.
        /// </summary>
        private bool correct(string searchText, string source)
        {
            bool result = false;

            if(searchText != null && source != null)
                result = source.ToLower().Contains(searchText?.ToLower());

            return result;
        }
        private bool _GridVisible;
        public bool GridVisible
        {
            get => _GridVisible;
            set
            {
                this.RaiseAndSetIfChanged(ref _GridVisible, value);
            }
        }


        private double _WHeight;
        public double WHeight
        {
            get => _WHeight;
            set
            {
                this.RaiseAndSetIfChanged(ref _WHeight, value);
            }
        }


        public void Search()
        {
            // Null input becomes empty, so a search with no text lists every site whose chosen
            // field is not null.
            if(SearchText == null)
                SearchText = "";
            GridVisible = true;
            if (NameChecked)
                Sites = new ObservableCollection<SiteModel>(App.DataService.Sites.Where(t => correct(SearchText, t.Name)).ToList());

            if (ContractChecked)
                Sites = new ObservableCollection<SiteModel>(App.DataService.Sites.Where(t => correct(SearchText, t.Contract)).ToList());

            if (AddrChecked)
                Sites = new ObservableCollection<SiteModel>(App.DataService.Sites.Where(t => correct(SearchText, t.AddressText)).ToList());

            // When no flag is set, none of the branches run and Sites keeps its previous contents.
            if (IdChecked)
                Sites = new ObservableCollection<SiteModel>(App.DataService.Sites.Where(t => correct(SearchText, t.IndividualNumber)).ToList());

            // Raises the notification once more after all filters have run, including when no flag
            // replaced the collection.
            this.RaisePropertyChanged(nameof(Sites));


        }

        private ObservableCollection<SiteModel> _Sites;
        public ObservableCollection<SiteModel> Sites
        {
            get => _Sites;
            set
            {
                this.RaiseAndSetIfChanged(ref _Sites, value);
            }
        }

        /// <summary>
        /// Starts with an empty result list, a hidden grid and a window height of 80.
        /// </summary>
        public SiteSearchViewModel()
        {
            Sites = new ObservableCollection<SiteModel>();
            GridVisible = false;
            WHeight = 80;

        }

        /// <summary>
        /// Opens the site's card as a modal dialog owned by the main window. The method is async
        /// void, so callers return before the dialog closes.
        /// </summary>
        public async void SiteCard(SiteModel site)
        {
            if (site != null)
            {
                var scw = new CardWindow(site);
                await scw.ShowDialog(App.MainWindow);
            }
            
        }

        /// <summary>
        /// Looks up the site tree's own instance with the same Id and selects it there, so the tree
        /// works on its own object rather than on the search result.
        /// </summary>
        public void ToSiteTree(SiteModel site)
        {
            if (site != null)
            {
                Tuple<SiteTreeViewGrid, SiteTreeViewModel> _treeItem;
                // The cast expects the main window's DataContext to be a MainWindowViewModel.
                _treeItem = ((MainWindowViewModel)App.MainWindow.DataContext).FindDock<SiteTreeViewGrid, SiteTreeViewModel>();

                if (_treeItem.Item2 != null)
                {
                    SiteModel _site = _treeItem.Item2.Sites.FirstOrDefault(s => s.Id == site.Id);
                    _treeItem.Item2.SelectFinded(_site);

                    // Only a search hosted in its own Window is closed; when it is embedded as
                    // another control, it stays open.
                    if (UserControl is Window)
                    {
                        Window window = UserControl as Window;
                        window.Close();
                    }

                }
            }
        }
    }

}
