/*
 * Backs the contractor list control. It loads contractors from the cache, keeps the list current
 * from add, update and remove notifications, and offers create, update, delete and search through
 * dialogs, commands and F2 hotkeys. Deletes are sent as requests whose ids stay in Ids until
 * ResponseService reports on them. A search result arrives through SelectFinded, which waits for
 * CollectionLoaded if needed, selects the row, scrolls to it after the next layout, and blinks it
 * through BlinkCounter and a 150 ms timer. SetUiEvents must wire the DataGrid before that path can
 * reach it.
 */
using ArmCross.Services.HotkeyService;
using ArmCross.Interfaces;
using ArmCross.Models;
using ArmCross.Views;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Data;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.CustomControls;
using ArmCross.Utils.ErrorHandler;
using Avalonia.Controls;
using ArmCross.Models.ContractModel;
using System.Data.Common;
using System.Windows;
using System.Timers;
using ArmCross.Models.ContractorRmvModel;
using ArmCross.Models.SearchItemModel;
using static ArmCross.Services.DataService.DataService;

namespace ArmCross.ViewModels
{
    public partial class ContragentsControlViewModel : ViewModelBase, IHotkeyRoot, ISearchableCollectionHolder , ISelectFirst
    {
        ObservableCollection<ContragentModel> contragents;
        public ObservableCollection<ContragentModel> Contragents { get => contragents; set => this.RaiseAndSetIfChanged(ref contragents, value); }
        public ContragentModel selectedContragent;
        /// <summary>
        /// IsContextMenuVisible is computed from the selection and has no setter, so its change is
        /// raised here to keep the context menu state in step.
        /// </summary>
        public ContragentModel SelectedContragent { get => selectedContragent; 
            set
            {
                this.RaiseAndSetIfChanged(ref selectedContragent, value);
                this.RaisePropertyChanged(nameof(IsContextMenuVisible));
            }
        }
        /// <summary>
        /// First throws when Contragents is empty, so callers need a loaded, non-empty list.
        /// </summary>
        public void SelectFirstItem()
        {
            SelectedContragent = Contragents.First();
        }
        public IReactiveCommand CreateCommand { get; set; }
        public IReactiveCommand DeleteCommand { get; set; }
        public IReactiveCommand UpdateCommand { get; set; }
        public IReactiveCommand SearchCommand { get; set; }
        public bool IsContextMenuVisible => SelectedContragent != null;
        public Timer timer;
        int blinkCounter;
        /// <summary>
        /// Drives the highlight blink after a found item is selected. Each positive value toggles
        /// the selection (odd values select tempSel, even values clear it) and restarts the
        /// one-shot timer. Starting at 20, the sequence goes clear, select, and so on down to 1
        /// (select), then 0. Zero stops the timer and leaves the row selected, so twenty 150 ms
        /// ticks take about three seconds. The selection changes before the new value is stored.
        /// </summary>
        public int BlinkCounter 
        { 
            get => blinkCounter; 
            set 
            {
                if (value > 0)
                {
                    if (value % 2 != 0)
                        SelectedContragent = tempSel;
                    else
                        SelectedContragent = null;

                    timer.Start();
                }
                this.RaiseAndSetIfChanged(ref blinkCounter, value); 
            } 
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the decrement is queued
        /// through App.ShellService instead of being done here.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            App.ShellService.AddAction(() => BlinkCounter--);
        }

        /// <summary>
        /// The contractor found by SelectFinded, kept so the blink can restore it after clearing
        /// the selection.
        /// </summary>
        ContragentModel tempSel;

        private DataGrid dataGrid;

        /// <summary>
        /// Command ids of delete requests sent by this view model that are still waiting for a
        /// response.
        /// </summary>
        List<uint> Ids { get; set; }

        public string ContragentsCount => string.Format(App.StringResourcesService["totalX"], Contragents?.Count);

        public bool collectionLoaded;
        /// <summary>
        /// Setting it true replays a SelectFinded call that arrived before the list loaded. The
        /// pending value is then cleared, so it is replayed only once.
        /// </summary>
        public bool CollectionLoaded { get => collectionLoaded; set
            {
                this.RaiseAndSetIfChanged(ref collectionLoaded, value);
                if (value && toSearch != null)
                {
                    SelectFinded(toSearch);
                    toSearch = null;
                }
            }
        }
        public ContragentsControlViewModel()
        {
            // Contracts and contractors are read in the cache controller's action, and the
            // collection is built in the ShellService action. Only then is CollectionLoaded set,
            // which may replay a pending search.
            App.CacheService.CacheController.AddAction(() => {
                ContractModel[] contracts = App.CacheService.CacheController.GetContracts();
                ContragentModel[] allContractors = App.CacheService.CacheController.GetContractors();
                App.ShellService.AddAction(() =>
                {
                    if (App.DataService.Roles.Roles.HasFlag(RolesEnum.LawyerDom))
                    {
                        // A LawyerDom user here sees only contractors with at least one contract
                        // that has a site in the user's domain. Contracts with null or empty Sites
                        // contribute nothing.
                        var contractors = contracts.Where(c => c.Sites?.Count() > 0 && c.Sites.Any(s => s.DomainId == App.DataService.Roles.DomainId)).Select(c => c.ContractorId).Distinct();
                        Contragents = new ObservableCollection<ContragentModel>(allContractors.Where(a => contractors.Any(c => c == a.Id)));
                    }
                    else
                        Contragents = new ObservableCollection<ContragentModel>(allContractors);

                    this.RaisePropertyChanged(nameof(ContragentsCount));
                    CollectionLoaded = true;
                });
            });

            App.DataService.ContractorAddedUpdated += DataService_ContractorAddedUpdated;
            CreateCommand = ReactiveCommand.Create(Create);
            DeleteCommand = ReactiveCommand.Create(Delete);
            UpdateCommand = ReactiveCommand.Create(Update);
            SearchCommand = ReactiveCommand.Create(Search);
            
            
            Ids = new List<uint>();

            // AutoReset false makes each interval fire once; BlinkCounter restarts the timer for
            // the next step.
            timer = new System.Timers.Timer(150) { AutoReset = false };
            timer.Elapsed += Timer_Elapsed;
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
        }

        /// <summary>
        /// Matches by Id: an existing entry is updated in place, otherwise the contractor is
        /// appended. The count text is refreshed either way.
        /// </summary>
        private void DataService_ContractorAddedUpdated(ContragentModel contractor)
        {
            ContragentModel existing = Contragents.FirstOrDefault(c => c.Id == contractor.Id);
            if (existing != null)
                existing.Update(contractor);
            else
                Contragents.Add(contractor);

            this.RaisePropertyChanged(nameof(ContragentsCount));
        }

        public async void Create()
        {
            var w = new AddContragentWindow();
            var vm = new AddContragentViewModel();
            w.DataContext = vm;
            vm.UserControl = w;
            await w.ShowDialog(App.MainWindow);
        }

        public async void Update()
        {
            if (SelectedContragent != null)
            {
                var w = new AddContragentWindow();
                var vm = new UpdateContragentViewModel(SelectedContragent);
                w.DataContext = vm;
                vm.UserControl = w;
                await w.ShowDialog(App.MainWindow);
            }
        }

        public async void Delete()
        {
            if (SelectedContragent == null)
                return;
            // The message box is parented to UserControl only if it is a Window. The request is
            // sent only on Yes, and its command id is remembered so the matching response can be
            // reported.
            var quest = await MB.Show(App.StringResourcesService["qRealyDeleteContragent"], App.StringResourcesService["qDelete"], MessageBoxButton.YesNo, MessageBoxImage.Question, UserControl as Avalonia.Controls.Window);
            if (quest == MessageBoxResult.Yes)
            {
                uint comId = App.RequestService.DelContragent(SelectedContragent);
                Ids.Add(comId);
            }
        }

        public void Search()
        {
            var w = new ContragentSearchWindow();
            var vm = new ContragentSearchViewModel();
            w.DataContext = vm;
            vm.UserControl = w;
            w.ShowDialog(App.MainWindow);
        }

        /// <summary>
        /// Handles every response. One whose Id was recorded by Delete is removed from Ids and
        /// reported: a non-negative Result as success, a negative one as an error with the
        /// ErrorHandler text. Separately, any CONTRACTOR_RMV response is parsed from the raw packet
        /// and the contractor with that Id is removed from the list, so removal follows that
        /// message rather than the Delete call. Exceptions are logged, not rethrown.
        /// </summary>
        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            try
            {
                if (Ids.Contains(response.Id))
                {
                    Ids.RemoveAll(t => t == response.Id);
                    if (response.Result >= 0)
                        App.ShellService.AddAction(() => MB.Show(App.StringResourcesService["contragentDeleted"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information));
                    else
                        App.ShellService.AddAction(() => MB.Show(App.StringResourcesService["contragentNotDeleted"] + ": " + ErrorHandler.GetErrorMessage(response.Result), App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error));
                }
                if (response.Query == "CONTRACTOR_RMV")
                {
                    App.ShellService.AddAction(() =>
                    {
                        ContractorRmvModel ctrctorRmv = ContractorRmvModel.ParseModel(packet);
                        var toDelete = Contragents.FirstOrDefault(d => d.Id == ctrctorRmv.Id);
                        if (toDelete != null)
                            Contragents.Remove(toDelete);

                        this.RaisePropertyChanged(nameof(ContragentsCount));
                    });
                }
            }
            catch (Exception e)
            {
                App.LogService.Print(e);
            }
        }

        /// <summary>
        /// Requires UserControl to be a ContragentsCotrol. It stores the grid that SelectFinded and
        /// DataGrid_LayoutUpdated use, so it has to run before a search result is selected on a
        /// loaded list.
        /// </summary>
        public void SetUiEvents()
        {
            dataGrid = (UserControl as ContragentsCotrol).GridInControl;
            dataGrid.CellPointerPressed += DataGrid_CellPointerPressed;
            dataGrid.ContextMenu.Opening += ContextMenu_ContextMenuOpening;
        }

        /// <summary>
        /// Before the list loads, the item is parked in toSearch and CollectionLoaded replays it
        /// later. Otherwise the contractor with the same Id is selected; this is null when finded
        /// is absent or not a ContragentModel. A one-shot layout handler then scrolls to it and
        /// starts the blink.
        /// </summary>
        public void SelectFinded(ISearchable finded)
        {
            if (!CollectionLoaded)
            {
                toSearch = finded;
                return;
            }
            tempSel = Contragents.FirstOrDefault(c => c.Id == (finded as ContragentModel)?.Id);
            SelectedContragent = tempSel;
            dataGrid.LayoutUpdated += DataGrid_LayoutUpdated;
        }

        private void DataGrid_CellPointerPressed(object sender, DataGridCellPointerPressedEventArgs e)
        {
            // Setting SelectedItem on any pointer press, including the right button, makes the
            // pressed row current before its context menu opens.
            dataGrid.SelectedItem = e.Row.DataContext;
        }

        private void ContextMenu_ContextMenuOpening(object sender, CancelEventArgs e)
        {
            // Cancels an Opening raised while the menu is already open, so it is not opened twice.
            if (dataGrid.ContextMenu.IsOpen)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// F2 maps to Create, Alt+F2 to Update and Shift+F2 to Delete.
        /// </summary>
        public List<HotkeyEntry> GetHotkeys()
        {
            var hkList = new List<HotkeyEntry>();
            hkList.Add(new HotkeyEntry(App.StringResourcesService["createContragent"], Create, FButton.F2, FMod.None, null, true));
            hkList.Add(new HotkeyEntry(App.StringResourcesService["createContragent"], Update, FButton.F2, FMod.Alt, null, true));
            hkList.Add(new HotkeyEntry(App.StringResourcesService["createContragent"], Delete, FButton.F2, FMod.Shift, null, true));

            return hkList;
        }

        /// <summary>
        /// Runs after the next layout pass, so the grid has rows to scroll to. It starts the
        /// 20-step blink only if no blink is running. The finally block unsubscribes, so the
        /// handler runs once per SelectFinded call even when scrolling throws.
        /// </summary>
        private void DataGrid_LayoutUpdated(object sender, EventArgs e)
        {
            try
            {
                dataGrid.ScrollIntoView(SelectedContragent, dataGrid.Columns[0]);
                if (BlinkCounter == 0)
                    BlinkCounter = 20;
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

        /// <summary>
        /// Holds a search result received while CollectionLoaded was still false.
        /// </summary>
        ISearchable toSearch = null;
    }
}
