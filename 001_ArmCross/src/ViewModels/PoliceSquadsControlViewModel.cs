/*
 * Backs a grid of guard squads that is bound straight to the shared App.DataService.AlarmGuards
 * collection. The constructor subscribes to response and configuration events, and Dispose
 * detaches them. Commands open user dialogs for the selected squad's operator, hide that operator
 * after a confirmation, or open a map. A search result is held until SetUiEvents marks the grid
 * ready. The result is then selected, scrolled into view and made to blink, driven by a one-shot
 * timer that counts BlinkCounter down.
 */
using ArmCross.Interfaces;
using System;
using ReactiveUI;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using System.ComponentModel;
using ArmCross.Views;
using ArmCross.Models.AlarmGuardModel;
using static ArmCross.Utils.CustomControls.MessageBoxControl.MB;
using ArmCross.Views.Map;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Services;
using Avalonia.Animation;
using System.Timers;
using System.Windows.Input;
using System.Linq;
using Avalonia.Layout;
using ArmCross.Models;

namespace ArmCross.ViewModels
{
    public partial class PoliceSquadsControlViewModel : ViewModelBase, ISearchableCollectionHolder, IDisposable
    {
        private AlarmGuardModel selectedSquad;
        /// <summary>
        /// Request id returned by ChangeUserActivity in DeleteUser, matched against OPERATOR_SET
        /// responses so that only this view's own request produces a message.
        /// </summary>
        private uint hideId;
        /// <summary>
        /// One-shot timer, 150 ms per step; each positive BlinkCounter assignment starts it again.
        /// </summary>
        public Timer timer;

        public PoliceSquadsControl ui { get; set; }
        
        public AlarmGuardModel SelectedSquad
        {
            get => selectedSquad;
            set => this.RaiseAndSetIfChanged(ref selectedSquad, value);
        }

        public ObservableCollection<NewAlarmModel> Alarms { get => App.DataService.Alarms; }

        public IReactiveCommand AddUserCommand { get; private set; }
        public IReactiveCommand EditUserCommand { get; private set; }
        public IReactiveCommand DeleteUserCommand { get; private set; }
        public IReactiveCommand ViewUserCommand { get; private set; }

        public PoliceSquadsControlViewModel()
        {
            // These subscriptions hold this instance through the App services until Dispose
            // removes them.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            App.ConfigurationService.SavedConfiguration += ConfigurationService_SavedConfiguration;

            AddUserCommand = ReactiveCommand.Create(AddUser);
            EditUserCommand = ReactiveCommand.Create(EditUser);
            DeleteUserCommand = ReactiveCommand.Create(DeleteUser);
            ViewUserCommand = ReactiveCommand.Create(ViewUser);
            MapCommand = ReactiveCommand.Create(Map);
            
            // With AutoReset false the timer fires once per Start, so the counter only keeps
            // stepping while the BlinkCounter setter restarts it.
            timer = new Timer(150) { AutoReset = false };
            timer.Elapsed += Timer_Elapsed;
            
        }
        


        /// <summary>
        /// CanEditUser reads the configuration on every get, so raising its change makes bindings
        /// pick up a newly saved setting.
        /// </summary>
        private void ConfigurationService_SavedConfiguration(object sender, string e)
        {
            this.RaisePropertyChanged(nameof(CanEditUser));
        }

        public ICommand MapCommand { get; set; }
        private async void Map()
        {
            // Takes the alarm linked to the selected squad and the first site of that alarm;
            // either can be null.
            NewAlarmModel alarm = App.DataService.Alarms.FirstOrDefault(t => t.AlarmId == SelectedSquad?.AlarmId);
            SiteModel site = alarm?.Sites?.FirstOrDefault();
            UserModel op = SelectedSquad?.Operator;
            // With an operator and a site the map shows both; with only an operator it shows the
            // operator alone; with no operator nothing opens.
            if (op != null && site != null)
            {
                await MapWindow.MapWindowArrowed(op, site).ShowDialog(App.MainWindow);
            }
            else if (op != null)
            {
                await MapWindow.MapView1GZ(op).ShowDialog(App.MainWindow);
            }
        }


        /// <summary>
        /// Runs for every handled response. All UI work is posted through
        /// App.ShellService.AddAction, and any exception is logged instead of thrown.
        /// </summary>
        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            try
            {
                switch (response.Query)
                {
                    case "OPERATOR_SET":
                        if (response.Id == hideId)
                        {
                            // A positive Result counts as success; any other value is shown as an
                            // error text taken from ErrorHandler for that code.
                            if (response.Result > 0)
                            {
                                App.ShellService.AddAction(() => MB.ShowAsync(App.StringResourcesService["psHided"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information));
                            }
                            else
                                App.ShellService.AddAction(() => MB.ShowAsync($"{App.StringResourcesService["psNotHided"]}. {App.StringResourcesService["error"]}: {Utils.ErrorHandler.ErrorHandler.GetErrorMessage(response.Result)}", App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error));
                        }
                        break;
                    // Operator deletion and alarm changes can alter the sites shown for a squad,
                    // so every squad refreshes its site info before the grid is told to re-read
                    // PoliceSquads.
                    case"OPERATOR_DEL":
                    case"ALARM_UPD":
                    case"ALARM_RMV":
                        App.ShellService.AddAction(() =>
                        {
                            foreach (var ps in PoliceSquads)
                            {
                                ps.UpdeateSiteInfo();
                            }
                            this.RaisePropertyChanged(nameof(PoliceSquads));

                        });
                      break;
                    // Squad changes only need the grid to re-read the shared collection.
                    case "ALARM_GUARD_UPD":
                        App.ShellService.AddAction(() => {
                            this.RaisePropertyChanged(nameof(PoliceSquads));
                        });
                        break;
                    default: break;
                }
            }
            catch (Exception ex)
            {
                App.LogService.Print(ex);
            }
        }

        /// <summary>
        /// The dialog's view model gets a reference back to its own window after construction; the
        /// dialog is not awaited.
        /// </summary>
        private void AddUser()
        {
            var userCreatorView = new UserCreatorView()
            {
                DataContext = new UserCreatorViewModel(true)
            };

            ((UserCreatorViewModel)userCreatorView.DataContext).userCreatorView = userCreatorView;

            userCreatorView.ShowDialog(App.MainWindow);
        }

        private void EditUser()
        {
            if (SelectedSquad != null)
            {
                var userCreatorView = new UserCreatorView()
                {
                    DataContext = new UserCreatorViewModel(SelectedSquad.Operator, true, true)
                };

                ((UserCreatorViewModel)userCreatorView.DataContext).userCreatorView = userCreatorView;

                userCreatorView.ShowDialog(App.MainWindow);
            }
        }

        /// <summary>
        /// Despite the name, this does not delete anything: after a Yes it sends
        /// ChangeUserActivity(id, false) for the operator and keeps the request id, and the outcome
        /// is reported later in ResponseService_AfterResponseHandled.
        /// </summary>
        private async void DeleteUser()
        {
            if (SelectedSquad != null)
                if (await Show(string.Format(App.StringResourcesService["qHidePC"], SelectedSquad.Operator.Name), App.StringResourcesService["confirmation"], MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    hideId = App.RequestService.ChangeUserActivity(SelectedSquad.Operator.Id, false);
        }

        /// <summary>
        /// Opens the same dialog as EditUser, but with false as the second constructor argument.
        /// </summary>
        private void ViewUser()
        {
            if (SelectedSquad != null)
            {
                var userCreatorView = new UserCreatorView()
                {
                    DataContext = new UserCreatorViewModel(SelectedSquad.Operator, false, true)
                };

                ((UserCreatorViewModel)userCreatorView.DataContext).userCreatorView = userCreatorView;

                userCreatorView.ShowDialog(App.MainWindow);
            }
        }


        private Avalonia.Controls.DataGrid dataGrid;

        /// <summary>
        /// Needs ui to be set first. Setting CollectionLoaded at the end replays any search that
        /// arrived earlier.
        /// </summary>
        public void SetUiEvents()
        {
            dataGrid = ui.GridInControl;
            dataGrid.CellPointerPressed += DataGrid_CellPointerPressed;
            dataGrid.ContextMenu.Opening += ContextMenu_ContextMenuOpening;
            CollectionLoaded = true;
        }

        /// <summary>
        /// Only a UserModel can match, by its Id against each squad's OperatorId; anything else
        /// yields null for tempSel and the selection.
        /// </summary>
        public void SelectFinded(ISearchable finded)
        {
            if (!CollectionLoaded)
            {
                toSearch = finded;
                return;
            }
            tempSel = PoliceSquads.FirstOrDefault(ps => ps.OperatorId == (finded as UserModel)?.Id);
            SelectedSquad = tempSel;
            // Scrolling waits for the next layout pass, where the handler removes itself.
            dataGrid.LayoutUpdated += DataGrid_LayoutUpdated;
        }
        /// <summary>
        /// Selects the row under any pointer press, so the context menu and commands act on the row
        /// that was clicked.
        /// </summary>
        private void DataGrid_CellPointerPressed(object sender, DataGridCellPointerPressedEventArgs e)
        {
            dataGrid.SelectedItem = e.Row.DataContext;
        }

        /// <summary>
        /// Odd values select tempSel and even values clear the selection, each followed by another
        /// timer step. Starting at 20, the value steps 20, 19, ... 1 every 150 ms, about 3 s in
        /// all. The final assignment of 0 starts no timer, and since 1 was odd the squad stays
        /// selected.
        /// </summary>
        public int BlinkCounter
        {
            get => blinkCounter;
            set
            {
                if (value > 0)
                {
                    if (value % 2 != 0)
                    {
                        SelectedSquad = tempSel;
                    }
                    else
                    {
                        SelectedSquad = null;
                    }

                    timer.Start();
                }
                this.RaiseAndSetIfChanged(ref blinkCounter, value);
            }
        }
        private int blinkCounter;
        private AlarmGuardModel tempSel;

        /// <summary>
        /// Elapsed comes on a thread-pool thread, so the decrement is posted to the shell to run on
        /// the UI side.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            App.ShellService.AddAction(() => BlinkCounter--);
        }


        public bool collectionLoaded;
        
        /// <summary>
        /// Cancels a second opening while the menu is already shown.
        /// </summary>
        private void ContextMenu_ContextMenuOpening(object sender, CancelEventArgs e)
        {
            if (dataGrid.ContextMenu.IsOpen)
            {
                e.Cancel = true;
            }
        }

        private void DataGrid_LayoutUpdated(object sender, EventArgs e)
        {
            try
            {
                dataGrid.ScrollIntoView(SelectedSquad, dataGrid.Columns[0]);
                // Starts blinking only when no blink is running, so repeated searches do not
                // overlap counters.
                if (BlinkCounter == 0)
                    BlinkCounter = 20;
            }
            catch (Exception ex)
            {
                App.LogService.Print(ex);
            }
            finally
            {
                // Removed in finally so the handler runs once per SelectFinded, even if scrolling
                // throws.
                dataGrid.LayoutUpdated -= DataGrid_LayoutUpdated;
            }
        }
        /// <summary>
        /// Raises the change first, then runs any pending search and clears it so the search is not
        /// repeated.
        /// </summary>
        public bool CollectionLoaded {
            get => collectionLoaded;
             set
            {
                this.RaiseAndSetIfChanged(ref collectionLoaded, value);
                if (value && toSearch != null)
                {
                    SelectFinded(toSearch);
                    toSearch = null;
                }
            }
        }
        private ISearchable toSearch = null;
        

        /// <summary>
        /// Read live from the configuration; ConfigurationService_SavedConfiguration raises its
        /// change.
        /// </summary>
        public bool CanEditUser { get => App.ConfigurationService.Alarm_OfficerMayEditGZlist; }

        public ObservableCollection<AlarmGuardModel> PoliceSquads
        {
            get
            {
                return App.DataService.AlarmGuards;
            }
        }

        /// <summary>
        /// Detaches both App service handlers added in the constructor.
        /// </summary>
        public void Dispose()
        {
            App.ConfigurationService.SavedConfiguration -= ConfigurationService_SavedConfiguration;
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
    }
}
