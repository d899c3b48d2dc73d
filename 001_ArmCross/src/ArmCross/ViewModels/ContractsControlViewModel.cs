/*
 * Backs the contracts grid. It loads contracts from the cache with a role filter, and keeps the
 * list current from DataService add/update events and CONTRACT_UPD / CONTRACT_RMV responses.
 * Delete sends a request and records its command id in Ids, so the response handler can report
 * that deletion's outcome. A selection requested from the search window is held in toSearch until
 * CollectionLoaded turns true. It then selects the contract and waits for the next grid layout
 * pass to scroll to it. Next it blinks the selection through BlinkCounter and a 150 ms one-shot
 * timer. SetUiEvents must run before a selection is shown, since the grid handlers and
 * SelectFinded use dataGrid.
 */
using System.Threading;
using ArmCross.Models;
using ArmCross.Models.ContractModel;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Views;
using ReactiveUI;
using System.Collections.ObjectModel;
using System;
using ArmCross.Utils;
using ArmCross.Services;
using ArmCross.Services.HotkeyService;
using System.Collections.Generic;
using ArmCross.Models.SearchItemModel;

using System.Linq;

using ArmCross.Utils.ErrorHandler;
using System.Timers;
using System.ComponentModel;
using ArmCross.Interfaces;

using FastReport;


using Avalonia.Layout;
using Avalonia.Controls;

namespace ArmCross.ViewModels
{
    public partial class ContractsControlViewModel : ViewModelBase, IHotkeyRoot, ISearchableCollectionHolder, ISelectFirst
    {
        #region Properties
        private ObservableCollection<ContractModel> contracts;
        private ContractModel selectedContract;
        /// <summary>
        /// Public backing field of CollectionLoaded. Setting it directly skips the replay of a
        /// pending selection done in the property setter.
        /// </summary>
        public bool collectionLoaded;
        /// <summary>
        /// One-shot 150 ms timer; AutoReset is off, so each positive BlinkCounter step starts it
        /// again.
        /// </summary>
        public System.Timers.Timer timer;
        private int blinkCounter;
        /// <summary>
        /// The contract whose selection the blink switches on and off, set by SelectFinded.
        /// </summary>
        private ContractModel tempSel;
        /// <summary>
        /// Set by SetUiEvents. SelectFinded and the grid event handlers use it.
        /// </summary>
        private DataGrid dataGrid;
        private bool bringingIntoView;


        public ObservableCollection<ContractModel> Contracts
        {
            get => contracts;
            set => this.RaiseAndSetIfChanged(ref contracts, value);
        }
        /// <summary>
        /// IsContextMenuVisible is computed from this value, so its change is raised here as well.
        /// </summary>
        public ContractModel SelectedContract
        {
            get => selectedContract;
            set
            {
                this.RaiseAndSetIfChanged(ref selectedContract, value);
                this.RaisePropertyChanged(nameof(IsContextMenuVisible));

            }
        }

        /// <summary>
        /// First throws on an empty list, so at least one contract must be loaded.
        /// </summary>
        public void SelectFirstItem() => SelectedContract = Contracts.First();

        public IReactiveCommand CreateCommand
        {
            get;
            set;
        }

        public IReactiveCommand DeleteCommand
        {
            get;
            set;
        }

        public IReactiveCommand UpdateCommand
        {
            get;
            set;
        }

        public IReactiveCommand SearchCommand
        {
            get;
            set;
        }

        /// <summary>
        /// Command ids returned by delete requests, matched against incoming responses.
        /// </summary>
        private List<UInt32> Ids
        {
            get;
            set;
        }


        public string ContractsCount
        {
            // While Contracts is null, the count is formatted as an empty string.
            get => string.Format(App.StringResourcesService["totalX"], Contracts?.Count);
        }

        public bool CollectionLoaded
        {
            get => collectionLoaded;
            set
            {
                this.RaiseAndSetIfChanged(ref collectionLoaded, value);
                // A selection requested before loading finished is replayed once here and then
                // cleared.
                if (value && toSearch != null)
                {
                    SelectFinded(toSearch);
                    toSearch = null;
                }
            }
        }
        #endregion


        public ContractsControlViewModel()
        {
            // Same two-step queue as the search window: contracts are read in a cache-controller
            // action, then filtered and assigned in an App.ShellService action.
            App.CacheService.CacheController.AddAction(delegate
            {
                var cntrcts = App.CacheService.CacheController.GetContracts();

                App.ShellService.AddAction(delegate
                {
                    // LawyerDom users see only contracts with at least one site in their DomainId.
                    // Unlike the search window, contracts without sites are left out here.
                    if (App.DataService.Roles.Roles.HasFlag(RolesEnum.LawyerDom))
                        Contracts = new ObservableCollection<ContractModel>(cntrcts.Where(c => c.Sites?.Count() > 0
                        && c.Sites.Any(s => s.DomainId == App.DataService.Roles.DomainId)));
                    else Contracts = new ObservableCollection<ContractModel>(cntrcts);
                    this.RaisePropertyChanged(nameof(Contracts));
                    // Queued as a separate action, so the count change is raised after the current
                    // action has run.
                    App.ShellService.AddAction(() => this.RaisePropertyChanged(nameof(ContractsCount)));
                    // Set after Contracts is filled, so a pending SelectFinded searches the loaded
                    // list.
                    CollectionLoaded = true;
                });
            });

            App.DataService.ContractAddedUpdated += DataService_ContractAddedUpdated;
            CreateCommand = ReactiveCommand.Create(Create);
            DeleteCommand = ReactiveCommand.Create(Delete);
            UpdateCommand = ReactiveCommand.Create(Update);
            SearchCommand = ReactiveCommand.Create(Search);

            Ids = new List<UInt32>();

            timer = new System.Timers.Timer(150d) { AutoReset = false };
            timer.Elapsed += Timer_Elapsed;

            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
        }

        private ISearchable toSearch = null;

        #region Methods
        /// <summary>
        /// Matches by Id: an existing contract is updated in place through Update, otherwise the
        /// new one is appended.
        /// </summary>
        private void DataService_ContractAddedUpdated(ContractModel contract)
        {
            var c = Contracts.FirstOrDefault(c => c.Id == contract.Id);
            if (c != null) c.Update(contract);
            else Contracts.Add(contract);
            this.RaisePropertyChanged(nameof(Contracts));
        }
        
        public bool IsContextMenuVisible
        {
            get => SelectedContract != null;
        }
        /// <summary>
        /// Each positive value selects tempSel when odd and clears the selection when even, then
        /// restarts the timer. Starting at 20: 20 clears, 19 selects, and so on down to 1, which
        /// selects. At 0 the timer is not restarted. That makes about 3 s of blinking, ending with
        /// the contract selected.
        /// </summary>
        public int BlinkCounter
        {
            get => blinkCounter;
            set
            {
                if (value > 0)
                {
                    if (value % 2 == 1)
                        SelectedContract = tempSel;
                    else
                        SelectedContract = null;

                    timer.Start();
                }

                this.RaiseAndSetIfChanged(ref blinkCounter, value);
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread. The decrement is therefore
        /// handed to App.ShellService rather than changing bound properties from that thread.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e) => App.ShellService.AddAction(() => BlinkCounter--);

        public void Create()
        {
            AddContractWindow w = new AddContractWindow();
            var vm = new AddContractViewModel();
            w.DataContext = vm;
            vm.UserControl = w;
            w.Show();
        }
        /// <summary>
        /// Sends the request only after a Yes answer. The row is removed later, when a CONTRACT_RMV
        /// response arrives. The returned command id goes into Ids, so the response handler can
        /// report this deletion's outcome.
        /// </summary>
        public async void Delete()
        {
            if (SelectedContract != null)
            {
                MessageBoxResult quest = await MB.Show(
                    App.StringResourcesService["qRealyDeleteContract"],
                    App.StringResourcesService["qDelete"],
                    MessageBoxButton.YesNo, MessageBoxImage.Question,
                    UserControl as Avalonia.Controls.Window);

                if (quest == MessageBoxResult.Yes)
                {
                    UInt32 comId = App.RequestService.DelContract(SelectedContract);
                    Ids.Add(comId);
                }
            }
        }

        /// <summary>
        /// Reuses AddContractWindow with an UpdateContractViewModel for the selected contract,
        /// shown modally over the main window.
        /// </summary>
        public async void Update()
        {
            if (SelectedContract != null)
            {
                AddContractWindow w = new AddContractWindow();
                var vm = new UpdateContractViewModel(SelectedContract);
                w.DataContext = vm;
                vm.UserControl = w;
                await w.ShowDialog(App.MainWindow);
            }
        }

        /// <summary>
        /// The window is passed to the search view model as UserControl, so ToContract can close
        /// it.
        /// </summary>
        public void Search()
        {
            ContractSearchWindow w = new ContractSearchWindow { DataContext = new ContractSearchViewModel() };
            ((ContractSearchViewModel)w.DataContext).UserControl = w;
            w.ShowDialog(App.MainWindow);

        }

        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            // Any exception raised while handling a response is logged and not rethrown.
            try
            {
                if (Ids.Contains(response.Id))
                {
                    Ids.RemoveAll(t => t == response.Id);
                    
                    // A Result of zero or more counts as success. A negative Result is turned into
                    // text by ErrorHandler.GetErrorMessage.
                    if (response.Result >= 0)
                    {
                        App.ShellService.AddAction(() =>
                        MB.Show(
                        App.StringResourcesService["contractDeleted"],
                        App.StringResourcesService["successfully"],
                        MessageBoxButton.OK, MessageBoxImage.Information,
                        UserControl as Avalonia.Controls.Window));

                    }
                    else
                    {
                        App.ShellService.AddAction(() => MB.Show(App.StringResourcesService["contractNotDeleted"] + ": " + ErrorHandler.GetErrorMessage(response.Result),
                        App.StringResourcesService["error"],
                        MessageBoxButton.OK, MessageBoxImage.Error,
                        UserControl as Avalonia.Controls.Window));
                    }
                }
                if (response.Query == "CONTRACT_UPD")
                {
                    App.ShellService.AddAction(() => this.RaisePropertyChanged(nameof(ContractsCount)));
                }

                if (response.Query == "CONTRACT_RMV")
                {
                    // The contract is looked up on the calling thread but removed inside the
                    // queued action. If resp is null, nothing is removed, though both change
                    // notifications still run.
                    CommandResult resp = CommandResult.ParseModel(packet);
                    var contract = Contracts.FirstOrDefault(c => resp != null && (long)c.Id == resp.Id);
                    App.ShellService.AddAction(() =>
                    {
                        if (contract != null) Contracts.Remove(contract);
                        this.RaisePropertyChanged(nameof(Contracts));
                        this.RaisePropertyChanged(nameof(ContractsCount));
                    });
                }
            }
            catch (Exception ex) { App.LogService.Print(ex); }
        }

        /// <summary>
        /// Requires UserControl to be a ContractsControl whose grid has a ContextMenu.
        /// </summary>
        public void SetUiEvents()
        {
            dataGrid = (UserControl as ContractsControl).GridInControl;
            dataGrid.CellPointerPressed += DataGrid_CellPointerPressed;
            dataGrid.ContextMenu.Opening += ContextMenu_ContextMenuOpening;
        }

        /// <summary>
        /// Before the collection has loaded, the request is only stored in toSearch. Afterwards,
        /// the contract with the same Id is selected, and a one-time LayoutUpdated handler scrolls
        /// to it and starts the blink. If no contract matches, tempSel is null.
        /// </summary>
        public void SelectFinded(ISearchable finded)
        {
            if (!CollectionLoaded)
            {
                toSearch = finded;
                return;
            }
            tempSel = Contracts.FirstOrDefault(c => c.Id == (finded as ContractModel)?.Id);
            SelectedContract = tempSel;
            dataGrid.LayoutUpdated += DataGrid_LayoutUpdated;
        }

        /// <summary>
        /// Makes a press on any cell select the row under the pointer.
        /// </summary>
        private void DataGrid_CellPointerPressed(object sender, DataGridCellPointerPressedEventArgs e)
        {
            dataGrid.SelectedItem = e.Row.DataContext;
        }

        /// <summary>
        /// Cancels opening while the menu is already open, so it is not opened a second time.
        /// </summary>
        private void ContextMenu_ContextMenuOpening(object sender, CancelEventArgs e)
        {
            if (dataGrid.ContextMenu.IsOpen) 
            {
                e.Cancel = true;
            }
        }
        #endregion
        /// <summary>
        /// Detaches the DataService add/update handler when the object is finalized.
        /// </summary>
        ~ContractsControlViewModel()
        {
            App.DataService.ContractAddedUpdated -= DataService_ContractAddedUpdated;
        }
        /// <summary>
        /// F2 creates, Shift+F2 deletes and Alt+F2 edits a contract. A new list is built on each
        /// call.
        /// </summary>
        public List<HotkeyEntry> GetHotkeys()
        {
            List<HotkeyEntry> release = new List<HotkeyEntry>();
            release.Add(new HotkeyEntry(App.StringResourcesService["createContract"], Create, FButton.F2, FMod.None, inUse: true));
            release.Add(new HotkeyEntry(App.StringResourcesService["deleteContract"], Delete, FButton.F2, FMod.Shift, inUse: true));
            release.Add(new HotkeyEntry(App.StringResourcesService["editContract"], Update, FButton.F2, FMod.Alt, inUse: true));
            return release;
        }

        /// <summary>
        /// Runs on the first layout pass after SelectFinded. It scrolls the selected contract into
        /// view in the first column. The finally block detaches the handler, so it runs once per
        /// request even when scrolling throws.
        /// </summary>
        private void DataGrid_LayoutUpdated(object sender, EventArgs e)
        {
            try
            {
                
                if (bringingIntoView)
                    dataGrid.ScrollIntoView(SelectedContract, dataGrid.Columns[0]);
                else
                {
                    dataGrid.ScrollIntoView(SelectedContract, dataGrid.Columns[0]);
                    // A new 20-step blink starts only when none is running.
                    if (BlinkCounter == 0) BlinkCounter += 20; 
                }
            }
            catch (Exception ex)
            {
                App.LogService.Print(ex);
            }
            finally
            {
                bringingIntoView = false;
                dataGrid.LayoutUpdated -= DataGrid_LayoutUpdated;
            }
        }
    }
}
