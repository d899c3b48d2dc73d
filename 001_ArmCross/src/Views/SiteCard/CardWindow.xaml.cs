/*
 * Shows the card of one site. The site constructor loads the XAML layout and sizes the window from
 * configuration. It gives the status and info child controls their own view models, built from the
 * same site. It then binds the window view model, which also gets a reference back to the window.
 * On closing, the data context is disposed if it supports that, and tap handlers show or hide the
 * events control. Private helpers walk the visual tree of the journal grid down to its rows
 * presenter and to the nested grid inside an expanded row.
 */
using ArmCross.Utils;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using System;
using System.ComponentModel;
using System.Linq;
using ReactiveUI;
using System.Net.Sockets;
using Avalonia.VisualTree;
using ArmCross.ViewModels;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Controls.Presenters;
using Avalonia.Threading;
using Microsoft.CSharp.RuntimeBinder;
using System.Runtime.CompilerServices;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using System.Data;
using Mapsui;
using System.ComponentModel.DataAnnotations;

namespace ArmCross.Views.SiteCard
{
    public class CardWindow : Window
    {
        private DataGrid mainGrid;
        /// <summary>
        /// Found by name in the site constructor, so it stays null when the parameterless
        /// constructor is used.
        /// </summary>
        public TreeSiteStructureControl treeViewer;

        /// <summary>
        /// Looked up by name on every read, so this returns null if the loaded layout has no
        /// control of that name.
        /// </summary>
        public TabItem structureTab => this.FindControl<TabItem>("structureTab");
        public TabItem actionsTab => this.FindControl<TabItem>("actionsTab");
        
        /// <summary>
        /// This does not load the XAML, so the named controls and the configured size exist only
        /// when the site constructor runs.
        /// </summary>
        public CardWindow()
        {
        }

        public CardWindow(Models.SiteModel site) : this()
        {
            // This must come first, because the FindControl calls below search the controls that
            // loading creates.
            InitializeComponent();
            treeViewer = this.FindControl<TreeSiteStructureControl>("treeViewer");
            this.FindControl<StatusControl>("StatusCtrl").DataContext = new StatusControlViewModel(site);
            this.FindControl<SiteInfoControl>("SiteInfoCtrl").DataContext = new SiteInfoControlViewModel(site);
            Closing += CardWindow_Closing;
            // This runs last and makes the window view model the data context, which is what the
            // closing handler disposes.
            bindWindowVM(this, new CardWindowViewModel(site, this));
        }

        #region logJournal

        /// <summary>
        /// Получение DataGridRowsPresenter из основной DataGrid
        /// </summary>
        /// <param name="mainGrid">Основная таблица для журналов действий</param>
        private DataGridRowsPresenter? GetRowsPresenter(DataGrid mainGrid)
        {
            // Only the first visual child of the grid is taken; the search then goes down the
            // template levels by type, not by name.
            var firstRowsCollection = mainGrid.GetVisualChildren().GetEnumerator();
            firstRowsCollection.MoveNext();
            var firstChild = firstRowsCollection.Current;
            if (firstChild == null)
                return null;
            var selectionGridCollection = firstChild.GetVisualChildren();
            var enumerator = selectionGridCollection.GetEnumerator();
            Grid? secondRowsCollection = null;

            // The loop keeps overwriting the match, so the last Grid among the children wins, not
            // the first.
            while (enumerator.MoveNext())
            {
                if (enumerator.Current is Grid)
                    secondRowsCollection = enumerator.Current as Grid;
            }

            if (secondRowsCollection == null)
                return null;

            var rowsPresentersCollection = secondRowsCollection.GetVisualChildren().GetEnumerator();

            // Returns the first rows presenter in the chosen Grid, or null if it holds none.
            while (rowsPresentersCollection.MoveNext())
            {
                if (rowsPresentersCollection.Current is DataGridRowsPresenter)
                    return rowsPresentersCollection.Current as DataGridRowsPresenter;
            }
            return null;
        }

        /// <summary>
        /// Получение DataGrid из раскрытой строки основной таблицы
        /// </summary>
        /// <param name="row">Строка основной таблицы журналов действий</param>
        private DataGrid? GetDataGridFromRow(DataGridRow row)
        {
            // The lookups chain from the row to its details presenter, then to the first
            // StackPanel in it, then to the first DataGrid among the panel's visual children. A
            // missing link anywhere gives null.
            var panel = GetDetailsPanel(row);
            if (panel != null)
            {
                var enumerator = panel.GetVisualChildren().GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var dataGrid = enumerator.Current as DataGrid;
                    if (dataGrid != null)
                        return dataGrid;
                }
            }
            return null;
        }

        /// <summary>
        /// Получение панели со второй таблицей из строки основной
        /// </summary>
        /// <param name="row">Строка основной таблицы</param>
        private StackPanel? GetDetailsPanel(DataGridRow row)
        {
            var presenter = GetDetailsPresenter(row);
            if (presenter != null)
            {
                // Searches the presenter's Children collection rather than the visual tree, and
                // returns the first StackPanel.
                var enumerator = presenter.Children.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    StackPanel panel = enumerator.Current as StackPanel;
                    if (panel != null)
                        return panel;
                }
            }
            return null;
        }

        /// <summary>
        /// Получение DetailsPresenter из строки основной таблицы
        /// </summary>
        /// <param name="row">Строка основной таблицы</param>
        private DataGridDetailsPresenter? GetDetailsPresenter(DataGridRow row)
        {
            // Goes only through the row's first visual child, then returns the first details
            // presenter among that child's own visual children.
            var enumeratorFirst = (row.GetVisualChildren()).GetEnumerator();
            enumeratorFirst.MoveNext();
            var enumeratorSecond = enumeratorFirst.Current.GetVisualChildren().GetEnumerator();
            while (enumeratorSecond.MoveNext())
            {
                var presenter = enumeratorSecond.Current as DataGridDetailsPresenter;
                if (presenter != null)
                    return presenter;
            }
            return null;
        }

        #endregion logJournal

        public void OpenSite()
        {

        }

        private void CardWindow_Closing(object? sender, CancelEventArgs e)
        {
            // Only the window's own data context is disposed here; the status and info view models
            // are left alone.
            if (DataContext != null && DataContext is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }

        private void bindWindowVM(ContentControl uc, ViewModelBase vm)
        {
            // Links both ways, so the view model can reach the window it serves through its
            // UserControl property.
            uc.DataContext = vm;
            vm.UserControl = uc;
        }

        private void ItemContainerGenerator_Materialized(object? sender, ContainerPreparedEventArgs e)
        {
            var containerGenerator = sender as ItemsControl;
            // Each realized container is cast to TreeViewItem, and a container of any other type
            // becomes null in this list.
            var containers = containerGenerator.GetRealizedContainers().Select(t => t as TreeViewItem).ToList();

            foreach (var item in containers)
            {
                item.IsExpanded = true;
                // Hooking the same handler onto each item expands nested levels as their
                // containers are prepared, so the tree opens level by level.
                item.ContainerPrepared += ItemContainerGenerator_Materialized;
            }
        }

        /// <summary>
        /// The size is set after loading, so the configured width and height replace any size given
        /// in the XAML.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
            Width = App.ConfigurationService.SiteCard_Width;
            Height = App.ConfigurationService.SiteCard_Height;
        }

        private void OnTapped(object? sender, RoutedEventArgs e)
        {
            var eventsControl = this.FindControl<SiteCardEventsControl>("EventsCtrl");
            var grid = this.FindControl<Grid>("Grid");
            // The fifth row gets zero height and the events control is hidden. The columns are 100
            // pixels, then the rest split 1:3, so 800 spare pixels give 200 and 600.
            grid.RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,0");
            grid.ColumnDefinitions = new ColumnDefinitions("100,*,3*");
            eventsControl.IsVisible = false;
        }

        private void OnCommonTapped(object? sender, RoutedEventArgs e)
        {
            var eventsControl = this.FindControl<SiteCardEventsControl>("EventsCtrl");
            var grid = this.FindControl<Grid>("Grid");
            // The fifth row gets a star size again, so rows four and five share the remaining
            // height equally, and the events control is shown again.
            grid.RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,*");
            grid.ColumnDefinitions = new ColumnDefinitions("100,*,3*");
            eventsControl.IsVisible = true;
        }
        private void UsersTab_OnLayoutUpdated(object? sender, EventArgs e)
        {
        }
    }
}
