/*
 * Edits an existing contract. The constructor copies the contract's fields into bindable
 * properties, fills the status and tariff choices, and lists the sites bound to the contract by
 * number. It also loads counterparties in the background through the cache controller, then queues
 * the list assignment on the shell service. Typing in the search box refilters the counterparty
 * list and moves the selection. Add validates the form, sends the contract through the request
 * service and keeps the returned id in _id. The response handler, subscribed in the constructor,
 * matches replies by that id to report success and close the window, or to show the error.
 */
using ArmCross.Models;
using ArmCross.Models.ContractModel;
using ArmCross.Services;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Utils.TimeUtils;
using ArmCross.Views;
using Avalonia.Controls;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace ArmCross.ViewModels
{
    public class UpdateContractViewModel : ViewModelBase
    {
        private ObservableCollection<ContragentModel>? contragents;
        private ObservableCollection<ContragentModel>? filteredContragents;
        private ContragentModel? selectedContragent;
        private string? searchContragentString;
        private DataGrid? dataGrid;

        private bool showGeneral;
        private bool showSites;
        private bool isSiteVisible;
        private SiteModel? selectedSite;
        private bool isContextMenuVisible;

        /// <summary>
        /// Request id returned by SetContract for the last send. The response handler ignores
        /// CONTRACT_SET replies whose Id differs, and this stays zero until Add has sent a request.
        /// </summary>
        private uint _id;

        public IReactiveCommand? AddCommand { get; set; }
        public IReactiveCommand? CancelCommand { get; set; }
        public ObservableCollection<ContragentModel>? Contragents { get => contragents; set => this.RaiseAndSetIfChanged(ref contragents, value); }
        public ObservableCollection<ContragentModel>? FilteredContragents { get => filteredContragents; set => this.RaiseAndSetIfChanged(ref filteredContragents, value); }

        public ContragentModel? SelectedContragent { get => selectedContragent; set => this.RaiseAndSetIfChanged(ref selectedContragent, value); }
        public ObservableCollection<KeyValueListItemModel>? Statuses { get; set; }
        public ObservableCollection<KeyValueListItemModel>? Tariffs { get; set; }
        public KeyValueListItemModel? SelectedStatus { get; set; }
        public KeyValueListItemModel? SelectedTariff { get; set; }
        public string? Title { get; } = App.StringResourcesService["contractEdit"];
        public string? Number { get; set; }
        public DateTime Date { get; set; }
        public string? TariffType { get; set; }
        public string? StandartCost { get; set; }
        public uint Id { get; set; }
        public string? Description { get; set; }
        public bool SitesIsEmpty { get; set; }
        public ObservableCollection<SiteModel>? Sites { get; set; }
        public string? AddCaption { get; } = App.StringResourcesService["accept"];
        public bool New { get; set; }

        /// <summary>
        /// The filter runs before the new text is stored, and it also replaces SelectedContragent,
        /// so typing changes the chosen counterparty.
        /// </summary>
        public string? SearchContragentString { get => searchContragentString; set
            {
                SearchContragent(value);
                this.RaiseAndSetIfChanged(ref searchContragentString, value);
            }
        }

        public AddContractWindow? ui { get; set; }

        public bool ShowGeneral
        {
            get => showGeneral;
            // Only switching on takes effect, and only while ShowSites is on: the other flag is
            // cleared through its field and notified, then this one is set. Setting false, or
            // setting true while ShowSites is already off, returns with no change.
            set
            {                
                if (value && ShowSites)
                    showSites = false;
                else return;
                this.RaisePropertyChanged(nameof(ShowSites));
                this.RaiseAndSetIfChanged(ref showGeneral, value);
                
            }
        }

        public bool ShowSites
        {
            get => showSites;
            // Mirrors ShowGeneral: turning sites on turns general off, and any other assignment is
            // ignored.
            set
            {
                if (value && ShowGeneral)
                    showGeneral = false;
                else return;
                this.RaisePropertyChanged(nameof(ShowGeneral));
                this.RaiseAndSetIfChanged(ref showSites, value);                
            }
        }

        public bool IsSiteSelected { get => isSiteVisible; set => this.RaiseAndSetIfChanged(ref isSiteVisible, value); }
        public SiteModel? SelectedSite
        {
            get => selectedSite;
            set
            {
                // The site context menu is shown only while a site is selected.
                IsContextMenuVisible = value is not null;
                this.RaiseAndSetIfChanged(ref selectedSite, value);
            }
        }
        public bool SiteChanged { get; set; }        

        public bool IsContextMenuVisible { get => isContextMenuVisible; set => this.RaiseAndSetIfChanged(ref isContextMenuVisible, value); }
        public IReactiveCommand? DeleteCommand { get; set; }


        public UpdateContractViewModel(ContractModel contract)
        {
            New = false;
            // Contractors and contracts are read inside the cache controller's queued action, and
            // the collections are assigned in a second action queued on the shell service. The
            // lists and the selection therefore arrive after the constructor returns.
            App.CacheService.CacheController.AddAction(() =>
            {
                var ctrctrs = App.CacheService.CacheController.GetContractors();
                var ctrcts = App.CacheService.CacheController.GetContracts();
                App.ShellService.AddAction(() =>
                {
                    // Users with the LawyerDom role see only contractors holding at least one
                    // contract with a site in their own domain; everyone else sees every cached
                    // contractor.
                    if (App.DataService.Roles.Roles.HasFlag(RolesEnum.LawyerDom))
                    {
                        // Distinct contractor ids from contracts with one or more sites in the
                        // user's domain; for example, two such contracts of contractor 5 yield 5
                        // once.
                        var contractors = ctrcts?.Where(c => c?.Sites?.Count() > 0 && c.Sites.Any(s => s.DomainId == App.DataService.Roles.DomainId))
                        .Select(c => c.ContractorId)
                        .Distinct();
                        Contragents = FilteredContragents = new ObservableCollection<ContragentModel>(ctrctrs?.Where(a => contractors.Any(c => c == a.Id)));
                    }
                    else
                        Contragents = FilteredContragents = new ObservableCollection<ContragentModel>(ctrctrs);
                    // Both collections start as the same instance. The first search replaces
                    // FilteredContragents with a new collection, while Contragents keeps the full
                    // list.
                    SelectedContragent = Contragents.FirstOrDefault(t => t.Id == contract.ContractorId);
                });
            });
            // The field is set directly because the ShowGeneral setter only acts while ShowSites
            // is on.
            showGeneral = true;
            this.RaisePropertyChanged(nameof(ShowGeneral));

            Id = contract.Id;
            Number = contract.Number;
            Date = contract.Date;
            Description = contract.Description;

            Statuses = new ObservableCollection<KeyValueListItemModel>();
            Tariffs = new ObservableCollection<KeyValueListItemModel>();

            // Status ids 0 to 2 are matched against contract.StatusId; an unmatched id leaves
            // SelectedStatus null, which Add then rejects.
            Statuses.Add(new KeyValueListItemModel { Id = 0, Value = App.StringResourcesService["acting"] });
            Statuses.Add(new KeyValueListItemModel { Id = 1, Value = App.StringResourcesService["suspended"] });
            Statuses.Add(new KeyValueListItemModel { Id = 2, Value = App.StringResourcesService["terminated"] });
            SelectedStatus = Statuses.FirstOrDefault(t => t.Id == contract.StatusId);

            // Tariff ids 0 and 1 are matched against contract.TariffType; no match leaves
            // SelectedTariff null, and Add then sends a null tariff.
            Tariffs.Add(new KeyValueListItemModel { Id = 0, Value = App.StringResourcesService["hourly"] });
            Tariffs.Add(new KeyValueListItemModel { Id = 1, Value = App.StringResourcesService["fixed"] });
            SelectedTariff = Tariffs.FirstOrDefault(t => t.Id == contract.TariffType);

            StandartCost = contract.StandartCost?.ToString();

            // A site belongs here when its current contract number equals this contract's Number.
            // SitesIsEmpty is computed once at this point.
            Sites = new ObservableCollection<SiteModel>(App.DataService.Sites.Where(s => s.GetContractNumberNow() == Number));
            SitesIsEmpty = Sites.Count == 0;



            AddCommand = ReactiveCommand.Create(Add);
            CancelCommand = ReactiveCommand.Create(Cancel);
            DeleteCommand = ReactiveCommand.Create(SiteUnbind);
            // Replies to every request pass through this handler, and the handler does the
            // filtering.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
        }


        /// <summary>
        /// Rebuilds FilteredContragents as a new collection on each call. Blank input copies every
        /// contractor; otherwise ShortName and OffName are matched by case-insensitive substring,
        /// so "ab" matches "ABC Ltd". When nothing matches but contractors exist, the first
        /// contractor is added so the list is not empty, and the first entry becomes the selection.
        /// </summary>
        private void SearchContragent(string? searchLine)
        {
            FilteredContragents = new ObservableCollection<ContragentModel>();

            if (string.IsNullOrWhiteSpace(searchLine))
            {
                foreach (var contragent in Contragents)
                    FilteredContragents.Add(contragent);
            }

            else
            {
                string line = searchLine.ToLower();
                foreach (var contragent in Contragents)
                {
                    if (contragent.ShortName.ToLower().Contains(line) || contragent.OffName.ToLower().Contains(line)) 
                        FilteredContragents.Add(contragent);
                }

                if (FilteredContragents.Count == 0 && Contragents.Count > 0)
                {
                    FilteredContragents.Add(Contragents.First());
                }
            }

            SelectedContragent = FilteredContragents.FirstOrDefault();
        }

        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            try
            {
                // Only the reply to this view model's own CONTRACT_SET request is handled; a
                // non-negative Result means success.
                if (response.Query == "CONTRACT_SET" && response.Id == _id)
                {
                    if (response.Result >= 0)
                    {
                        // The success box is awaited before the window closes, so the user
                        // confirms first.
                        App.ShellService.AddAction(async () =>
                        {
                            await MB.Show(
                                caption: App.StringResourcesService["contractEdited"],
                                title: App.StringResourcesService["successfully"],
                                buttons: MessageBoxButton.OK,
                                image: MessageBoxImage.Information
                            );
                            (UserControl as Window).Close();
                        });
                    }
                    else
                    {
                        // On failure the window stays open so the form can be corrected and sent
                        // again; the text comes from ErrorHandler for the result code.
                        App.ShellService.AddAction(async () =>
                        {
                            await MB.Show(
                                caption: App.StringResourcesService["contractNotEdited"] + ": " + ErrorHandler.GetErrorMessage(response.Result),
                                title: App.StringResourcesService["error"],
                                buttons: MessageBoxButton.OK,
                                image: MessageBoxImage.Error
                            );
                        });

                    }
                }
            }
            catch (Exception ex)
            {
                App.LogService.Print(ex);
            }
        }

        /// <summary>
        /// Checks run in this order: counterparty, number, status, cost. The first failing check
        /// shows an error and returns without sending, so nothing is sent until all of them pass.
        /// </summary>
        public void Add()
        {
            ContractModel contract = new ContractModel();

            if (SelectedContragent == null)
            {
                MB.Show(App.StringResourcesService["mustSelectContragent"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window);
                return;
            }
            if (string.IsNullOrWhiteSpace(Number))
            {
                MB.Show(App.StringResourcesService["emptyNumber"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window);
                return;
            }

            contract.Id = Id;
            contract.ContractorId = SelectedContragent.Id;
            contract.Number = Number;
            long date = TimeUtils.DateTimeToUnixTimestamp(Date, false);
            contract.DateUnix = date;

            if (SelectedStatus == null)
            {
                MB.Show(App.StringResourcesService["mustSelectStatus"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window);
                return;
            }
            contract.StatusId = (uint)SelectedStatus.Id;
            contract.TariffType = SelectedTariff?.Id;
            contract.Description = Description;

            // A null cost leaves StandartCost unset, while any text that fails double.TryParse,
            // including an empty string, is rejected. Parsing uses the current culture, so whether
            // "12,5" or "12.5" is accepted depends on the locale.
            bool isCost = double.TryParse(StandartCost, out var costValue);
            if (isCost)
                contract.StandartCost = costValue;
            else if (StandartCost is not null)
            {
                MB.Show(App.StringResourcesService["incorrectCost"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window);
                return;
            }


            // Keeps the request id so the response handler can recognise the matching reply.
            _id = App.RequestService.SetContract(contract);
        }

        /// <summary>
        /// Asks for confirmation first. On Yes, the site is unbound by setting its ContractId to 0
        /// and sending it, and it is removed from the local list at once without waiting for a
        /// reply.
        /// </summary>
        private async void SiteUnbind()
        {
            if (SelectedSite is not null)
            {
                var quest = await MB.Show(
                            caption: App.StringResourcesService["qRealyDeleteSite"],
                            title: App.StringResourcesService["qDelete"],
                            buttons: MessageBoxButton.YesNo,
                            image: MessageBoxImage.Question,
                            parent: UserControl as Window);

                switch (quest)
                {
                    case MessageBoxResult.Yes:
                        SelectedSite.ContractId = 0;
                        App.RequestService.SetSite(SelectedSite);
                        Sites.Remove(SelectedSite);
                        // Raises the SelectedSite notification through the shell queue after the
                        // row has been removed.
                        App.ShellService.AddAction(() => this.RaisePropertyChanged(nameof(SelectedSite)));
                        break;
                }
            }
        }

        /// <summary>
        /// Requires ui to be set and the view to contain a DataGrid named SitesGrid with a
        /// ContextMenu. Each call adds the handlers again.
        /// </summary>
        public void SetUiEvents()
        {
            dataGrid = ui.FindControl<DataGrid>("SitesGrid");
            dataGrid.CellPointerPressed += DataGrid_CellPointerPressed;
            dataGrid.ContextMenu.Opening += ContextMenu_ContextMenuOpening;
        }

        /// <summary>
        /// Selects the row under the pointer whatever button is pressed, so a right-click selects
        /// that row before the context menu opens.
        /// </summary>
        private void DataGrid_CellPointerPressed(object? sender, Avalonia.Controls.DataGridCellPointerPressedEventArgs e)
        {
            dataGrid.SelectedItem = e.Row.DataContext;
        }

        /// <summary>
        /// Cancels an opening request while the menu is already open.
        /// </summary>
        private void ContextMenu_ContextMenuOpening(object? sender, CancelEventArgs e)
        {
            if (dataGrid.ContextMenu.IsOpen)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Closes the window without sending the contract.
        /// </summary>
        public void Cancel()
        {
            (UserControl as Window).Close();
        }
    }
}
