/*
 * Holds the organization list shown in the organizations grid and keeps it in step with the
 * server. The constructor loads the list through the cache controller and then sets
 * CollectionLoaded. Data-service events add or update entries, and response events report
 * deletions or remove entries. SelectFinded selects an organization found by search, keeping the
 * request in toSearch until the list is loaded. It then waits for the grid's next layout pass to
 * scroll to the organization and starts a blink driven by BlinkCounter and a one-shot timer.
 * SetUiEvents fills the dataGrid field, so it must run before SelectFinded reaches the grid.
 */
using Avalonia.Controls;
using ArmCross.Interfaces;
using ArmCross.Models.OrganizationModel;
using ArmCross.Services.DataService;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Views;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Timers;

namespace ArmCross.ViewModels
{
    /// <summary>
    /// ViewModel для контрола организаций
    /// </summary>
    public partial class OrganizationsControlViewModel : ViewModelBase, ISearchableCollectionHolder, ISelectFirst
    {
        #region Private

        /// <summary>
        /// Null until the cache load queued in the constructor completes. OrganizationsCount
        /// tolerates that through ?., but the other members that read the list need it loaded.
        /// </summary>
        private ObservableCollection<OrganizationModel> organizations;
        private OrganizationModel selectedOrganization;
        /// <summary>
        /// The organization chosen by the last SelectFinded; the blink switches
        /// SelectedOrganization between this value and null.
        /// </summary>
        private OrganizationModel tempSel;

        #endregion

        #region Public



        #region Bindings

        /// <summary>
        /// Список организаций
        /// </summary>
        public ObservableCollection<OrganizationModel> Organizations
        {
            get => organizations;
            set => this.RaiseAndSetIfChanged(ref organizations, value);
        }

        public OrganizationModel SelectedOrganization
        {
            get => selectedOrganization;
            set
            {
                this.RaiseAndSetIfChanged(ref selectedOrganization, value);
                // IsContextMenuVisible is computed from SelectedOrganization, so its change is
                // raised by hand here.
                this.RaisePropertyChanged("IsContextMenuVisible");
            }
        }

        public void SelectFirstItem()
        {
            // Uses First, so the list must be loaded and hold at least one organization, or this
            // throws.
            SelectedOrganization = Organizations.First();
        }

        public bool IsContextMenuVisible => SelectedOrganization != null;

        /// <summary>
        /// One-shot 150 ms timer: AutoReset is false, so each further tick happens only because the
        /// BlinkCounter setter restarts it.
        /// </summary>
        public Timer timer;

        private int blinkCounter;
        public int BlinkCounter
        {
            get => blinkCounter;
            set
            {
                // Each positive value flips the selection and restarts the timer, whose tick
                // decrements the counter. Starting at 20: 20 clears the selection, 19 restores it,
                // and so on down to 1, which restores it. At 0 the selection is not changed and
                // the timer is not restarted, so the blink ends with the organization selected
                // after 20 ticks of 150 ms, about 3 seconds.
                if (value > 0)
                {
                    if (value % 2 != 0)
                        SelectedOrganization = tempSel;
                    else
                        SelectedOrganization = null;

                    timer.Start();
                }
                this.RaiseAndSetIfChanged(ref blinkCounter, value);
            }
        }

        public bool collectionLoaded;

        public bool CollectionLoaded
        {
            get => collectionLoaded;
            set
            {
                this.RaiseAndSetIfChanged(ref collectionLoaded, value);

                // Replays a search that arrived before the list was loaded. Clearing toSearch
                // keeps it from being replayed on a later set to true.
                if (value && toSearch is not null)
                {
                    SelectFinded(toSearch);
                    toSearch = null;
                }
            }
        }

        #endregion

        #endregion

        #region Constructor

        public OrganizationsControlViewModel()
        {
            // The read is queued on the cache controller and its result handed to the shell
            // service queue. There the collection is replaced, the count title refreshed and
            // CollectionLoaded set, which in turn runs any pending search.
            App.CacheService.CacheController.AddAction(() =>
            {
                var orgs = App.CacheService.CacheController.GetOrganizations(null, null);
                App.ShellService.AddAction(() =>
                {
                    Organizations = new ObservableCollection<OrganizationModel>(orgs);
                    this.RaisePropertyChanged("OrganizationsCount");
                    CollectionLoaded = true;
                });
            });
            App.DataService.OrganizationAddedUpdated += DataService_OrganizationAddedUpdated;
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;

            // Created here but started only by the BlinkCounter setter.
            timer = new Timer(150) { AutoReset = false };
            timer.Elapsed += Timer_Elapsed;
        }

        #endregion

        #region Events Handling
        private void DataService_OrganizationAddedUpdated(OrganizationModel organization)
        {
            // Matches by Id: an existing entry is updated in place, keeping the same object in the
            // list; otherwise the organization is appended.
            var item = Organizations.FirstOrDefault(d => d.Id == organization.Id);
            if (item is not null)
                item.Update(organization);
            else
                Organizations.Add(organization);

            // The count title is computed, not stored, so it has to be raised after every change
            // to the list.
            this.RaisePropertyChanged("OrganizationsCount");
        }

        private void ResponseService_AfterResponseHandled(Models.VallalinEmptyResponseModel response, string packet)
        {
            try
            {
                // Any exception thrown while handling a reply is logged by the catch below and not
                // passed back to the response service.
                switch (response.Query)
                {
                    case "ORG_DEL":
                        // A result above zero means the deletion succeeded; zero or below is
                        // turned into text by ErrorHandler. Both message boxes are posted to the
                        // shell service.
                        if (response.Result > 0)
                            App.ShellService.AddAction(() =>
                            MB.Show(App.StringResourcesService["orgDeleted"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information, null));
                        else
                            App.ShellService.AddAction(() =>
                                MB.Show($"{App.StringResourcesService["orgNotDeleted"]}. {App.StringResourcesService["error"]}: {Utils.ErrorHandler.ErrorHandler.GetErrorMessage(response.Result)}",
                                    App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, null));
                        break;
                    case "ORG_RMV":
                        // The removed organization's Id is parsed from the raw packet and its
                        // entry dropped. An unknown Id leaves the list unchanged but still
                        // refreshes the count.
                        App.ShellService.AddAction(() =>
                        {
                            var orgRmv = OrganizationRmvModel.ParseModel(packet);
                            var item = Organizations.FirstOrDefault(d => d.Id == orgRmv.Id);
                            if (item is not null)
                                Organizations.Remove(item);
                            this.RaisePropertyChanged("OrganizationsCount");
                        });
                        break;
                }
            }
            catch (Exception ex) { App.LogService.Print(ex); }
        }


        #endregion

        #region Public Properties

        /// <summary>
        /// Отображения заголовка вкладки
        /// </summary>
        public string OrganizationsCount
        {
            // While Organizations is still null, the count argument is null and the format fills
            // that slot with empty text.
            get => string.Format(App.StringResourcesService["totalX"], Organizations?.Count);
        }

        #endregion

        #region Public Methods

        // Просмотр организации
        public void ViewOrganization()
        {
            if (SelectedOrganization is not null)
            {
                // The window's view model gets the window back through UserControl. The second
                // argument is false here and true in EditOrganization.
                var o = new OrganizationCreatorWindow() { DataContext = new OrganizationCreatorViewModel(SelectedOrganization, false) };
                ((OrganizationCreatorViewModel)o.DataContext).UserControl = o;
                o.ShowDialog(App.MainWindow);
            }
        }

        /// <summary>
        /// Доабвление организации
        /// </summary>
        public void AddOrganization()
        {
            var o = new OrganizationCreatorWindow() { DataContext = new OrganizationCreatorViewModel() };
            ((OrganizationCreatorViewModel)o.DataContext).UserControl = o;
            o.ShowDialog(App.MainWindow);
        }

        /// <summary>
        /// Редактирование организации
        /// </summary>
        public void EditOrganization()
        {
            if (SelectedOrganization is not null)
            {
                var o = new OrganizationCreatorWindow() { DataContext = new OrganizationCreatorViewModel(SelectedOrganization, true) };
                ((OrganizationCreatorViewModel)o.DataContext).UserControl = o;
                o.ShowDialog(App.MainWindow);
            }
        }

        public async void DeleteOrganization()
        {
            if (SelectedOrganization is not null)
            {
                // The confirmation is awaited, and the delete request is sent only on Yes. Its
                // outcome arrives later as the ORG_DEL reply handled above.
                var r = await MB.Show(string.Format(App.StringResourcesService["qDeleteOrg"], SelectedOrganization.OffName), App.StringResourcesService["qDelete"],
                        MessageBoxButton.YesNo, MessageBoxImage.Question, App.MainWindow);

                if (r == MessageBoxResult.Yes)
                {
                    App.RequestService.DeleteOrganization(SelectedOrganization.Id);
                }
            }
        }
        private ISearchable toSearch = null;
        #endregion

        #region Timer

        /// <summary>
        /// Each tick is posted through the shell service before the decrement, so the counter and
        /// the selection it drives change there rather than on the timer's own thread.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e) => App.ShellService.AddAction(() => BlinkCounter--);
        #endregion

        #region Utils
        private void DataGrid_CellPointerPressed(object sender, Avalonia.Controls.DataGridCellPointerPressedEventArgs e)
        {
            // Sets the grid's selection to the row under the pointer.
            dataGrid.SelectedItem = e.Row.DataContext;
        }

        private void ContextMenu_ContextMenuOpening(object sender, CancelEventArgs e)
        {
            // Cancels the opening while the menu is already open, so a second request does not
            // reopen it.
            if (dataGrid.ContextMenu.IsOpen)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Subscribed once per SelectFinded. It scrolls the found organization into view in the
        /// first column, starts the blink unless one is running, and then unsubscribes itself in
        /// finally, whatever happened.
        /// </summary>
        private void DataGrid_LayoutUpdated(object sender, EventArgs e)
        {
            try
            {
                dataGrid.ScrollIntoView(SelectedOrganization, dataGrid.Columns[0]);
                // A non-zero counter means a blink is already in progress, and it is not
                // restarted.
                if (BlinkCounter == 0)
                    BlinkCounter = 20;
            }
            catch(Exception ex)
            {
                App.LogService.Print(ex);
            }
            finally
            {
                dataGrid.LayoutUpdated -= DataGrid_LayoutUpdated;
            }
        }

        DataGrid dataGrid;

        public void SetUiEvents()
        {
            // UserControl must be an OrganizationsControl whose grid has a context menu; otherwise
            // the cast gives null and this throws.
            dataGrid = (UserControl as OrganizationsControl).GridInControl;
            dataGrid.CellPointerPressed += DataGrid_CellPointerPressed;
            dataGrid.ContextMenu.Opening += ContextMenu_ContextMenuOpening;
        }

        public void SelectFinded(ISearchable finded)
        {
            if (!CollectionLoaded)
            {
                toSearch = finded;
                return;
            }
            // A finded value that is not an OrganizationModel, or one not in the list, gives a
            // null tempSel, so nothing is selected.
            tempSel = Organizations.FirstOrDefault(o => o.Id == (finded as OrganizationModel)?.Id);
            SelectedOrganization = tempSel;
            // Scrolling and blinking are put off until the grid's next layout pass.
            dataGrid.LayoutUpdated += DataGrid_LayoutUpdated;
        }
        #endregion
    }
}
