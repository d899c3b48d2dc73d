/*
 * Builds a new contract from form fields, checks them, sends it with
 * App.RequestService.AddContract, and reports the outcome when a CONTRACT_SET reply with the
 * returned id arrives through App.ResponseService. The contractor list is loaded in a queued cache
 * action, and the result is assigned through App.ShellService. Users with the LawyerDom role see
 * only contractors that have a contract with a site in their own domain. Typing in the search box
 * rebuilds FilteredContragents and moves SelectedContragent to its first entry. The status and
 * tariff lists are fixed in the constructor, and their Ids go straight into the contract.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ArmCross.Models;
using ArmCross.Models.ContractModel;
using ArmCross.Services;
using ArmCross.Services.RequestService;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Utils.TimeUtils;
using ReactiveUI;

namespace ArmCross.ViewModels;

public class AddContractViewModel : ViewModelBase
{
    public IReactiveCommand AddCommand { get; set; }
    public IReactiveCommand CancelCommand { get; set; }
    /// <summary>
    /// Resource strings are looked up once, when the view model is created.
    /// </summary>
    public string Title { get; } = App.StringResourcesService["contractAdding"];
    public string AddCaption { get; } = App.StringResourcesService["add"];

    private ObservableCollection<ContragentModel> contragents;
    /// <summary>
    /// Full contractor list; it stays null until the queued cache action has run.
    /// </summary>
    public ObservableCollection<ContragentModel> Contragents { get => contragents; set => this.RaiseAndSetIfChanged(ref contragents, value); }
    private ObservableCollection<ContragentModel> filteredContragents;
    public ObservableCollection<ContragentModel> FilteredContragents { get => filteredContragents; set => this.RaiseAndSetIfChanged(ref filteredContragents, value); }
    private ContragentModel selectedContragent;
    public ContragentModel SelectedContragent { get => selectedContragent; set => this.RaiseAndSetIfChanged(ref selectedContragent, value); }
    public ObservableCollection<KeyValueListItemModel> Statuses { get; set; }
    public ObservableCollection<KeyValueListItemModel> Tariffs { get; set; }
    
    public KeyValueListItemModel SelectedStatus { get; set; }
    public KeyValueListItemModel SelectedTariff { get; set; }

    public string Number { get; set; }
    public bool New { get; set; }
    public DateTime Date { get; set; }
    public string TariffType { get; set; }
    public string StandartCost { get; set; }
    public bool ShowGeneral { get; set; }
    public bool ShowSites { get; set; }
    public string Description { get; set; }
    
    private string searchContragentString;
    /// <summary>
    /// The new value is passed to SearchContragent as an argument, so filtering can run before the
    /// field is stored.
    /// </summary>
    public string SearchContragentString { get => searchContragentString;
        set {
            SearchContragent(value);
            this.RaiseAndSetIfChanged(ref searchContragentString, value);
        }
    }
    /// <summary>
    /// Id returned by AddContract; the response handler matches replies against it.
    /// </summary>
    private uint _id;

    public AddContractViewModel()
    {
        New = true;
        // The contract and contractor lists are read inside the cache controller's queue, then
        // handed to the shell queue to set the bound collections.
        App.CacheService.CacheController.AddAction(() =>
        {
            var cntrcts = App.CacheService.CacheController.GetContracts();
            var cntrctrs = App.CacheService.CacheController.GetContractors();

            App.ShellService.AddAction(() =>
            {
                if (App.DataService.Roles.Roles.HasFlag(RolesEnum.LawyerDom))
                {
                    // Example: contract A has contractor 5 and a site in domain 2, and contract B
                    // has contractor 7 and sites only in domain 3. For a user in domain 2 only
                    // contractor 5 is kept. Distinct removes repeats when a contractor has several
                    // matching contracts.
                    var contractors = cntrcts.Where(c=>c.Sites?.Count() > 0 && c.Sites.Any(s=>s.DomainId == App.DataService.Roles.DomainId)).Select(c => c.ContractorId).Distinct();
                    // Both properties start as the same collection instance. SearchContragent
                    // always assigns a fresh FilteredContragents, so filtering never changes
                    // Contragents.
                    Contragents = FilteredContragents = new ObservableCollection<ContragentModel>(cntrctrs?.Where(a => contractors.Any(c => c == a.Id)));
                }
                else
                    Contragents = FilteredContragents = new ObservableCollection<ContragentModel>(cntrctrs);
            });
        });
        
        // Defaults: general tab shown, date set to today at midnight.
        ShowGeneral = true;
        Date = DateTime.Today;
        Statuses = new ObservableCollection<KeyValueListItemModel>();
        Tariffs = new ObservableCollection<KeyValueListItemModel>();
        // Status Ids 0, 1 and 2 become contract.StatusId in Add.
        Statuses.Add(new KeyValueListItemModel()
        {
            Id = 0,
            Value = App.StringResourcesService["acting"],
        });
        Statuses.Add(new KeyValueListItemModel()
        {
            Id = 1,
            Value = App.StringResourcesService["suspended"],
        });
        Statuses.Add(new KeyValueListItemModel()
        {
            Id = 2,
            Value = App.StringResourcesService["terminated"],
        });

        // Tariff Ids 0 and 1 become contract.TariffType in Add.
        Tariffs.Add(new KeyValueListItemModel()
        {
            Id = 0,
            Value = App.StringResourcesService["hourly"],
        });
        Tariffs.Add(new KeyValueListItemModel()
        {
            Id = 1,
            Value = App.StringResourcesService["fixed"],
        });
        AddCommand = ReactiveCommand.Create(Add);
        CancelCommand = ReactiveCommand.Create(Cancel);
        App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
    }
    
    private void ResponseService_AfterResponseHandled(Models.DozorEmptyResponseModel response, string packet)
    {
        try
        {
            // Both the query name and the id must match, so replies to other requests are ignored.
            if (response.Query == "CONTRACT_SET" && response.Id == _id)
            {
                // Any non-negative Result counts as success. The window closes only after the user
                // dismisses the success message, because Close follows the awaited Show.
                if (response.Result >= 0)
                {
                    App.ShellService.AddAction(async () =>
                    {
                        await MessageBoxControl.MB.Show(
                            App.StringResourcesService["contractAdded"],
                            App.StringResourcesService["successfully"],
                            MessageBoxButton.OK,
                            MessageBoxImage.Information, UserControl as Avalonia.Controls.Window);
                        (UserControl as Avalonia.Controls.Window).Close();
                    });
                }
                else
                {
                    App.ShellService.AddAction(async () => await MessageBoxControl.MB.Show(
                        App.StringResourcesService["contractNotAdded"] + ": " + ErrorHandler.GetErrorMessage(response.Result),
                        App.StringResourcesService["error"],
                        MessageBoxButton.OK,
                        MessageBoxImage.Error, UserControl as Avalonia.Controls.Window));
                }
            }
        }
        catch (Exception ex)
        {
            App.LogService.Print(ex);
        }
    }
    
    /// <summary>
    /// Rebuilds the filtered list from Contragents, which may be null. Null or blank text copies
    /// every contractor. Other text keeps contractors whose ShortName or OffName contains it,
    /// ignoring case: "ab" matches "Abc Ltd".
    /// </summary>
    private void SearchContragent(string searchLine)
    {
        // Каждый раз, когда происходит ввод букв, сравниваем строку со всем списком. Если находит одинаковые, добавляет в новый список
        FilteredContragents = new ObservableCollection<ContragentModel>();
        if (string.IsNullOrWhiteSpace(searchLine))
        {
            foreach (var contragent in Contragents ?? Enumerable.Empty<ContragentModel>())
                FilteredContragents.Add(contragent);
        }
        else
        {
            // Теперь не только сначала, а по всей длине строки
            var searchLower = searchLine.ToLower();
            foreach (var contragent in Contragents ?? Enumerable.Empty<ContragentModel>())
            {
                if (contragent.ShortName.ToLower().Contains(searchLower) || contragent.OffName.ToLower().Contains(searchLower))
                    FilteredContragents.Add(contragent);
            }

            // When nothing matches, the first contractor is shown so that something stays
            // selectable.
            if (FilteredContragents.Count == 0 && Contragents?.Count > 0)
            {
                FilteredContragents.Add(Contragents.First());
            }
        }
        
        // The selection follows the filter; an empty list sets it to null.
        SelectedContragent = FilteredContragents.FirstOrDefault();
    }
    /// <summary>
    /// Checks run in a fixed order: contractor, number, status, tariff, cost. The first failure
    /// shows an error box and returns before any request is sent. Description may be empty.
    /// </summary>
    public void Add()
    {
        var contract = new ContractModel();
        if (SelectedContragent is null)
        {
            MessageBoxControl.MB.Show(
                App.StringResourcesService["mustSelectContragent"],
                App.StringResourcesService["error"],
                MessageBoxButton.OK,
                MessageBoxImage.Error, UserControl as Avalonia.Controls.Window);
            return;
        }
        
        contract.ContractorId = SelectedContragent.Id;
        
        if (string.IsNullOrWhiteSpace(Number))
        {
            MessageBoxControl.MB.Show(
                App.StringResourcesService["emptyNumber"],
                App.StringResourcesService["error"],
                MessageBoxButton.OK,
                MessageBoxImage.Error, UserControl as Avalonia.Controls.Window);
            return;
        }
        contract.Number = Number;
        
        // Date goes through TimeUtils.DateTimeToUnixTimestamp and is then cast to uint for the
        // contract.
        var date =(uint)TimeUtils.DateTimeToUnixTimestamp(Date);
        contract.DateUnix = date;
        
        if (SelectedStatus is null)
        {
            MessageBoxControl.MB.Show(
                App.StringResourcesService["mustSelectStatus"],
                App.StringResourcesService["error"],
                MessageBoxButton.OK,
                MessageBoxImage.Error, UserControl as Avalonia.Controls.Window);
            return;
        }
        contract.StatusId = (uint)SelectedStatus.Id;
        if (SelectedTariff is null)
        {
            MessageBoxControl.MB.Show(
                App.StringResourcesService["mustSelectRate"],
                App.StringResourcesService["error"],
                MessageBoxButton.OK,
                MessageBoxImage.Error, UserControl as Avalonia.Controls.Window);
            return;
        }
        
        contract.TariffType = SelectedTariff?.Id;
        
        contract.Description = Description;
        if (string.IsNullOrWhiteSpace(StandartCost))
        {
            MessageBoxControl.MB.Show(
                App.StringResourcesService["mustEnterCost"],
                App.StringResourcesService["error"],
                MessageBoxButton.OK,
                MessageBoxImage.Error, UserControl as Avalonia.Controls.Window);
            return;
        }

        // double.TryParse with no format provider uses the current culture, so whether "12,5" or
        // "12.5" is accepted depends on that culture.
        bool cost = double.TryParse(StandartCost, out double c);
        if (cost)
            contract.StandartCost = c;
        else if (StandartCost is not null)
        {
            MessageBoxControl.MB.Show(
                App.StringResourcesService["incorrectCost"],
                App.StringResourcesService["error"],
                MessageBoxButton.OK,
                MessageBoxImage.Error, UserControl as Avalonia.Controls.Window);
            return;
        }
        
        // The returned id is stored so the CONTRACT_SET reply can be recognised.
        _id = App.RequestService.AddContract(contract);
    }
    public void Cancel()
    {
        (UserControl as Avalonia.Controls.Window).Close();
    }
}
