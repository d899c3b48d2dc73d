/*
 * View model behind the users grid: it loads users from the cache, keeps the list current on add,
 * update and removal notices, and opens the add, edit, view and delete flows. The list is filled
 * asynchronously through the cache controller and then the shell queue. CollectionLoaded marks
 * completion, and a search selection requested earlier is parked in toSearch and replayed then.
 * SetUiEvents must run once the view is attached, because cell presses, the context menu and
 * selection after a search all use the grid it fetches. After a search hit, the grid scrolls to
 * the row and a timer makes the selection blink.
 */
using ArmCross.Interfaces;
using ArmCross.Models;
using ArmCross.Utils.CustomControls;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.ViewModels;
using ArmCross.Views;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Timers;

namespace ArmCross.ViewModels
{
    public partial class UsersControlViewModel : ViewModelBase, IDisposable, ISearchableCollectionHolder, ISelectFirst
    {
        private ObservableCollection<UserModel> users;
        public ObservableCollection<UserModel> Users { get => users; set => this.RaiseAndSetIfChanged(ref users, value); }

        public IReactiveCommand AddUserCommand { private set; get; }
        public IReactiveCommand EditUserCommand { private set; get; }
        public IReactiveCommand DeleteUserCommand { private set; get; }
        public void SelectFirstItem()
        {
            SelectedUser = Users.First();
        }
        public IReactiveCommand ViewUserCommand { private set; get; }
        /// <summary>
        /// The double negative reduces to: true when the roles include SuperAdmin, OrgAdmin or
        /// DomainAdmin. With OrgAdmin alone it yields true; with none of the three it yields false.
        /// </summary>
        public bool CanEditUser { get { if (!(!App.DataService.Roles.Roles.HasFlag(RolesEnum.SuperAdmin) && !App.DataService.Roles.Roles.HasFlag(RolesEnum.OrgAdmin)) || App.DataService.Roles.Roles.HasFlag(RolesEnum.DomainAdmin)) return true; else return false; } }
        /// <summary>
        /// Request id of the latest delete, matched against OPERATOR_DEL responses.
        /// </summary>
        private uint delId;

        private UserModel selectedUser;
        public UserModel SelectedUser { get => selectedUser; set { this.RaiseAndSetIfChanged(ref selectedUser, value); this.RaisePropertyChanged(nameof(IsContextMenuVisible)); } }
        public bool IsContextMenuVisible => SelectedUser != null;
        public Timer timer;
        private int blinkCounter;
        private UserModel tempSel;
        /// <summary>
        /// Each positive value toggles the selection, selecting tempSel on odd values and clearing
        /// it on even ones, then restarts the one-shot timer. Starting at 40 gives 40 toggles 150
        /// ms apart, about 6 s. The first toggle (40) clears the selection, and the last (1)
        /// reselects, so the row ends selected. At 0 the timer is not restarted.
        /// </summary>
        public int BlinkCounter { 
            get => blinkCounter; 
            set 
            {
                if (value > 0)
                {
                    if (value % 2 != 0) SelectedUser = tempSel;
                    else SelectedUser = null;
                    timer.Start();
                }
                this.RaiseAndSetIfChanged(ref blinkCounter, value);
            } 
        }
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the decrement is queued
        /// through App.ShellService.AddAction.
        /// </summary>
        private void Timer_Elapsed(object? sender, ElapsedEventArgs e) => App.ShellService.AddAction(() => BlinkCounter--);
        private ISearchable toSearch = null;
        public string UsersCount => string.Format(App.StringResourcesService["totalX"], Users?.Count);
        public bool collectionLoaded = false;
        /// <summary>
        /// Setting true replays a search that was parked before loading, once, then forgets it.
        /// </summary>
        public bool CollectionLoaded { get => collectionLoaded; set { this.RaiseAndSetIfChanged(ref collectionLoaded, value); if (value && toSearch != null) { SelectFinded(toSearch); toSearch = null; } } }
        public UsersControlViewModel()
        {
            AddUserCommand = ReactiveCommand.Create(AddUser);
            EditUserCommand = ReactiveCommand.Create(EditUser);
            DeleteUserCommand = ReactiveCommand.Create(DeleteUser);
            ViewUserCommand = ReactiveCommand.Create(ViewUser);
            App.CacheService.CacheController.AddAction(() =>
            {
                UserModel[] usrs = App.CacheService.CacheController.GetUsers();
                App.ShellService.AddAction(() =>
                {
                    // A SuperAdmin sees only users carrying the OrgAdmin flag, while any other
                    // role sees every cached user.
                    if (App.DataService.Roles.Roles.HasFlag(RolesEnum.SuperAdmin))
                        Users = new ObservableCollection<UserModel>(usrs.Where(u => u.Roles.HasFlag(RolesEnum.OrgAdmin)));
                    else Users = new ObservableCollection<UserModel>(usrs);
                    this.RaisePropertyChanged(nameof(UsersCount));
                    CollectionLoaded = true;

                });
            });
            App.DataService.UserAddedUpdated += DataService_UserAddedUpdated;
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;


            // With AutoReset off, each Start gives one tick, so BlinkCounter restarts the timer
            // for each step.
            timer = new Timer(150) { AutoReset = false };
            timer.Elapsed += Timer_Elapsed;
        }

        /// <summary>
        /// Matches by Id: a known user is updated in place, and an unknown one is appended.
        /// </summary>
        private void DataService_UserAddedUpdated(UserModel user)
        {
            UserModel mUser = Users.FirstOrDefault(u => u.Id == user.Id);
            if (mUser != null) mUser.Update(user);
            else Users.Add(user);
            this.RaisePropertyChanged(nameof(UsersCount));
        }

        private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
        {
            try
            {
                switch (response.Query)
                {
                    case ("OPERATOR_DEL"):
                        {
                            // Only the reply to this view's latest delete is reported. The list
                            // itself is not changed here; removal arrives as OPERATOR_RMV.
                            if (response.Id == delId)
                            {
                                if (response.Result > 0)
                                    App.ShellService.AddAction(() => MB.Show(App.StringResourcesService["userDeleted"], App.StringResourcesService["successfully"]));
                                else
                                    App.ShellService.AddAction(() => MB.Show($"{App.StringResourcesService["userNotDeleted"]}. {App.StringResourcesService["error"]}: {ErrorHandler.GetErrorMessage(response.Result)}", App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error));
                            }
                        }
                        break;
                    case ("OPERATOR_RMV"):
                        {
                            // Parsing and removal are both queued through the shell. An id that is
                            // not in the list leaves it unchanged, but the count notice is still
                            // raised.
                            App.ShellService.AddAction(() =>
                            {
                                var usrRmv = UserRmvResponseModel.ParseModel(packet);
                                var man = Users.FirstOrDefault(d => d.Id == usrRmv.Id);
                                if (man != null)
                                    Users.Remove(man);
                                this.RaisePropertyChanged(nameof(UsersCount));
                            });
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                App.LogService.Print(ex);
            }
        }
        private void AddUser()
        {
            // The dialog's view model is given a reference back to its view. Add passes false,
            // edit passes the selected user with true, and view passes it with false.
            var view = new UserCreatorView { DataContext = new UserCreatorViewModel(false) };
            (view.DataContext as UserCreatorViewModel).userCreatorView = view;
            view.ShowDialog(App.MainWindow);

        }
        private void EditUser()
        {
            if (SelectedUser != null)
            {
                var view = new UserCreatorView { DataContext = new UserCreatorViewModel(SelectedUser, true) };
                (view.DataContext as UserCreatorViewModel).userCreatorView = view;
                view.ShowDialog(App.MainWindow);
            }
        }
        private async void DeleteUser()
        {
            if (SelectedUser != null)
            {
                // The delete request is sent only on Yes, and its id is kept for the OPERATOR_DEL
                // reply.
                if (await MB.Show(string.Format(App.StringResourcesService["qDeleteUserX"], SelectedUser.Name), App.StringResourcesService["confirmation"], MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    delId = App.RequestService.DeleteUser(SelectedUser);
            }
        }
        private void ViewUser()
        {
            if (SelectedUser != null)
            {
                var view = new UserCreatorView { DataContext = new UserCreatorViewModel(SelectedUser, false) };
                (view.DataContext as UserCreatorViewModel).userCreatorView = view;
                view.ShowDialog(App.MainWindow);
            }
        }

        private DataGrid dataGrid;
        /// <summary>
        /// Pressing any cell selects its row, so the context menu commands act on the pressed row.
        /// </summary>
        private void DataGrid_CellPointerPressed(object? sender, Avalonia.Controls.DataGridCellPointerPressedEventArgs e)
        {
            dataGrid.SelectedItem = e.Row.DataContext;
        }

        private void ContextMenu_ContextMenuOpening(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // An open request that arrives while the menu is already open is cancelled.
            if (dataGrid.ContextMenu.IsOpen)
            {
                e.Cancel = true;
                return;
            }
        }

        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }

        public void SetUiEvents()
        {
            dataGrid = (UserControl as UsersControl).GridInControl;
            dataGrid.CellPointerPressed += DataGrid_CellPointerPressed;
            dataGrid.ContextMenu.Opening += ContextMenu_ContextMenuOpening;
        }

        /// <summary>
        /// Before loading completes, the request is parked and replayed by CollectionLoaded.
        /// Matching is by Id, so a non-UserModel or unknown id selects nothing. Scrolling waits for
        /// the grid's next layout pass.
        /// </summary>
        public void SelectFinded(ISearchable finded)
        {
            if (!CollectionLoaded)
            {
                toSearch = finded;
                return;
            }
            tempSel = Users.FirstOrDefault(u => u.Id == (finded as UserModel)?.Id);
            SelectedUser = tempSel;
            dataGrid.LayoutUpdated += DataGrid_LayoutUpdated;
        }

        private void DataGrid_LayoutUpdated(object? sender, EventArgs e)
        {
            try
            {
                // Blinking starts only when no blink is already running. The handler removes
                // itself in finally, so it runs once per search, even when scrolling throws.
                dataGrid.ScrollIntoView(SelectedUser, dataGrid.Columns[0]);
                if (BlinkCounter == 0)
                    BlinkCounter = 40;
            }
            catch (Exception ex)
            {
                App.LogService.Print(ex);
            }
            finally
            {
                dataGrid.LayoutUpdated -= DataGrid_LayoutUpdated;
            }
        }
    }
}
