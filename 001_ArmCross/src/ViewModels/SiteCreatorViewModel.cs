/*
 * Creates, edits or shows a site record in a window, working on a clone when an existing site is
 * passed. Init reads domains and contracts on the cache queue, builds the lists on the shell
 * queue, then selects the entries that match the site. It also subscribes to response events, and
 * Dispose removes that subscription. Typing in a search string rebuilds the filtered list and
 * selects its first match, and each selection setter writes its id straight into Site. Save copies
 * the form fields into Site and sends it, keeping the request id so the matching SITE_SET response
 * can show a result and close the window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ArmCross.Models;
using ArmCross.Models.ContractModel;
using ArmCross.Models.IdEntryModel;
using ArmCross.Services;
using ArmCross.Utils;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Utils.TimeUtils;
using ArmCross.Views;
using ArmCross.Views.Map;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ReactiveUI;

namespace ArmCross.ViewModels;

public class SiteCreatorViewModel : ViewModelBase, IDisposable
{
	private ObservableCollection<DomainModel> domains;

	private DomainModel selectedDomain;

	private ObservableCollection<ContractModel> contracts;

	/// <summary>
	/// Public backing field of FilteredDomains; writing it directly bypasses the change
	/// notification that the property raises.
	/// </summary>
	public ObservableCollection<DomainModel> filteredDomains;

	public ObservableCollection<ContractModel> filteredContracts;

	private ContractModel selectedContract;

	private DistrictModel selectedDistrict;

	private DirectoryResourceModel _selectedDirectoryType;

	private DirectoryResourceModel _selectedDirectoryCategory;

	private IdListEntryModel selectedType;

	private string ownerPhone;

	private string additionalInfo;

	private string cardHeader;

	private ObservableCollection<Responsible> responsibles;

	private RtspLink rtspLink;

	private IdListEntryModel selectedCategory;

	private string searchDomainString;

	private string searchContractString;

	private LocationModel location;

	/// <summary>
	/// Holds the id returned by SetSite in Save; a successful SITE_SET response is handled only
	/// when its Id equals this value.
	/// </summary>
	private uint commandId;

	public ObservableCollection<DomainModel> Domains
	{
		get
		{
			return domains;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref domains, value, "Domains");
		}
	}

	public DomainModel SelectedDomain
	{
		get
		{
			return selectedDomain;
		}
		set
		{
			// A null selection leaves Site.DomainId as it was, so clearing the picker does not
			// clear the stored domain.
			if (value != null)
			{
				Site.DomainId = value.Id;
			}
			this.RaiseAndSetIfChanged(ref selectedDomain, value, "SelectedDomain");
		}
	}

	public ObservableCollection<ContractModel> Contracts
	{
		get
		{
			return contracts;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref contracts, value, "Contracts");
		}
	}

	public ObservableCollection<DomainModel> FilteredDomains
	{
		get
		{
			return filteredDomains;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref filteredDomains, value, "FilteredDomains");
		}
	}

	public ObservableCollection<ContractModel> FilteredContracts
	{
		get
		{
			return filteredContracts;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref filteredContracts, value, "FilteredContracts");
		}
	}

	public ContractModel SelectedContract
	{
		get
		{
			return selectedContract;
		}
		set
		{
			if (value != null)
			{
				// A null selection keeps the old ContractId; that is why DeleteContract zeroes it
				// separately.
				Site.ContractId = (int)value.Id;
			}
			this.RaiseAndSetIfChanged(ref selectedContract, value, "SelectedContract");
		}
	}

	/// <summary>
	/// Green once the site has coordinates, white otherwise. Color is derived from Site.Location,
	/// so any code that changes the location must raise Color itself, as LocationChanged,
	/// SetSiteLocation and DelSiteLocation do.
	/// </summary>
	public string Color
	{
		get
		{
			if (Site.Location == null)
			{
				return "#FFFFFF";
			}
			return "#66BB6A";
		}
	}

	/// <summary>
	/// Returns 0 until a Window is attached. SiteCreatorWindow_LayoutUpdated re-raises all three
	/// size values on each layout pass; for example, a window 900 wide gives 450 here and about 299
	/// for SplitWidth.
	/// </summary>
	public double HalfWidth => ((UserControl != null && UserControl is Window) ? (UserControl as Window).Bounds.Width : 0.0) / 2.0;

	public double SplitWidth => ((UserControl != null && UserControl is Window) ? (UserControl as Window).Bounds.Width : 0.0) / 3.01;

	public double HalfHeight => ((UserControl != null && UserControl is Window) ? (UserControl as Window).Bounds.Height : 0.0) / 2.0;

	public bool IsAdditionalInfoVisible { get; set; }

	public string Title { get; set; }

	public SiteModel Site { get; set; }

	/// <summary>
	/// The editing constructor sets Edit and NotEdit as opposites; the parameterless constructor
	/// keeps these defaults.
	/// </summary>
	public bool Edit { get; set; } = true;

	public bool NotEdit { get; set; } = false;

	public bool UseKLADR { get; set; } = false;

	public DistrictModel SelectedDistrict
	{
		get
		{
			return selectedDistrict;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref selectedDistrict, value, "SelectedDistrict");
		}
	}

	public ObservableCollection<DistrictModel> Districts => App.DataService.Districts;

	public DateTime Date { get; set; }

	public DirectoryResourceModel SelectedDirectoryType
	{
		get
		{
			return _selectedDirectoryType;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref _selectedDirectoryType, value, "SelectedDirectoryType");
		}
	}

	/// <summary>
	/// Each read re-queries the shared directory list, so the result reflects the current data.
	/// </summary>
	public IEnumerable<DirectoryResourceModel> DirectoryTypes => App.DataService.Directories.Where((DirectoryResourceModel r) => r.Type == Models.DirectoryTypes.SiteType);

	public IEnumerable<DirectoryResourceModel> DirectoryCategories => App.DataService.Directories.Where((DirectoryResourceModel r) => r.CodeName.StartsWith("site_categories"));

	public DirectoryResourceModel SelectedDirectoryCategory
	{
		get
		{
			return _selectedDirectoryCategory;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref _selectedDirectoryCategory, value, "SelectedDirectoryCategory");
		}
	}

	public IEnumerable<DirectoryResourceModel> Streets => App.DataService.Directories.Where((DirectoryResourceModel r) => r.CodeName.StartsWith("streets_"));

	public IdListEntryModel SelectedType
	{
		get
		{
			return selectedType;
		}
		set
		{
			// Each type change clears SelectedCategory before the new type id is written into
			// Site.Type.
			SelectedCategory = null;
			Site.Type = value.Id;
			this.RaiseAndSetIfChanged(ref selectedType, value, "SelectedType");
		}
	}

	public string OwnerPhone
	{
		get
		{
			return ownerPhone;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref ownerPhone, value, "OwnerPhone");
		}
	}

	public string AdditionalInfo
	{
		get
		{
			return additionalInfo;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref additionalInfo, value, "AdditionalInfo");
		}
	}

	public string CardHeader
	{
		get
		{
			return cardHeader;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref cardHeader, value, "CardHeader");
		}
	}

	public ObservableCollection<Responsible> Responsibles
	{
		get
		{
			return responsibles;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref responsibles, value, "Responsibles");
		}
	}

	public RtspLink RtspLink
	{
		get
		{
			return rtspLink;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref rtspLink, value, "RtspLink");
		}
	}

	public IdListEntryModel SelectedCategory
	{
		get
		{
			return selectedCategory;
		}
		set
		{
			if (value != null)
			{
				Site.Category = value.Id;
			}
			this.RaiseAndSetIfChanged(ref selectedCategory, value, "SelectedCategory");
		}
	}

	public string SearchDomainString
	{
		get
		{
			return searchDomainString;
		}
		set
		{
			// The filter runs on the incoming value before the new text is stored.
			SearchDomain(value);
			this.RaiseAndSetIfChanged(ref searchDomainString, value, "SearchDomainString");
		}
	}

	public string SearchContractString
	{
		get
		{
			return searchContractString;
		}
		set
		{
			SearchContract(value);
			this.RaiseAndSetIfChanged(ref searchContractString, value, "SearchContractString");
		}
	}

	public LocationModel Location
	{
		get
		{
			return location;
		}
		set
		{
			this.RaiseAndSetIfChanged(ref location, value, "Location");
		}
	}

	/// <summary>
	/// The domain picker shows only for roles with no fixed domain, which is DomainId 0.
	/// </summary>
	public bool IsDomainVisible => App.DataService.Roles.DomainId == 0;

	public bool newSite { get; set; } = false;


	public SiteCreatorViewModel()
	{
		// Init runs before Site is assigned; its queued callback checks Site for null before it
		// matches the selections.
		Init();
		Site = new SiteModel();
		Location = new LocationModel();
		Title = App.StringResourcesService["creationSite"];
		newSite = true;
		// A user bound to one domain gets that domain preset on the new site.
		if (App.DataService.Roles.DomainId != 0)
		{
			Site.DomainId = App.DataService.Roles.DomainId;
		}
		IsAdditionalInfoVisible = App.ConfigurationService.Sites_ShowAdditionalInfoField;
		SelectedDirectoryType = DirectoryTypes.FirstOrDefault();
		SelectedDirectoryCategory = DirectoryCategories.FirstOrDefault();
		SelectedDistrict = Districts?.FirstOrDefault();
		Date = DateTime.Today;
		Responsibles = new ObservableCollection<Responsible>();
		RtspLink = new RtspLink();
	}

	public SiteCreatorViewModel(SiteModel site, bool edit)
	{
		// Site is assigned before Init so the queued callback can select the domain and contract
		// that match this site.
		Site = (SiteModel)site.Clone();
		Init();
		Location = Site.Location;
		if (Location == null)
		{
			Location = new LocationModel();
		}
		Edit = edit;
		NotEdit = !edit;
		SelectedDirectoryType = DirectoryTypes.FirstOrDefault((DirectoryResourceModel r) => r.Id == Site.Type);
		SelectedDirectoryCategory = DirectoryCategories.FirstOrDefault((DirectoryResourceModel r) => r.Id == Site.Category);
		SelectedDistrict = Districts?.FirstOrDefault((DistrictModel d) => d.Id == site.DistrictId);
		// A DeployTime of 0 or less counts as unset, so today's date is shown instead.
		Date = ((site.DeployTime > 0) ? TimeUtils.UnixTimestampToDateTime(site.DeployTime) : DateTime.Today);
		if (site.ExtraModel != null)
		{
			OwnerPhone = site.ExtraModel.OwnerPhone;
			AdditionalInfo = site.ExtraModel.AdditionalInfo;
			CardHeader = site.ExtraModel.CardHeader;
			Responsibles = Site.ExtraModel.Responsibles;
			RtspLink = Site.ExtraModel.RtspLink;
		}
		if (newSite)
		{
			Title = App.StringResourcesService["creationSite"];
			IsAdditionalInfoVisible = App.ConfigurationService.Sites_ShowAdditionalInfoField;
		}
		// View-only mode shows the additional-info field only when the config allows it and the
		// field has text; edit mode follows the config alone.
		if (!edit)
		{
			Title = App.StringResourcesService["siteInfo"];
			IsAdditionalInfoVisible = site.ExtraModel != null && !string.IsNullOrWhiteSpace(site.ExtraModel.AdditionalInfo) && App.ConfigurationService.Sites_ShowAdditionalInfoField;
		}
		else
		{
			Title = App.StringResourcesService["siteEditing"];
			IsAdditionalInfoVisible = App.ConfigurationService.Sites_ShowAdditionalInfoField;
		}
		// Non-null collections are guaranteed here because Save, AddResponsible and DelResponsible
		// use them without null checks.
		if (Responsibles == null)
		{
			Responsibles = new ObservableCollection<Responsible>();
		}
		if (RtspLink == null)
		{
			RtspLink = new RtspLink();
		}
	}

	public void LocationChanged()
	{
		// Attaches the bound Location only when the site has none yet, which turns Color green; an
		// existing Site.Location is left untouched.
		if (Site.Location == null && Location != null)
		{
			Site.Location = Location;
			this.RaisePropertyChanged("Color");
		}
	}

	public void SetUiEvents()
	{
		UserControl.LayoutUpdated += SiteCreatorWindow_LayoutUpdated;
		// The tunnelling handler sees typed text before the NumericUpDown does, so a typed '.'
		// reaches the control as ','.
		UserControl.FindControl<NumericUpDown>("LatitudeUpDown").AddHandler(InputElement.TextInputEvent, TextInput, RoutingStrategies.Tunnel);
		UserControl.FindControl<NumericUpDown>("LongitudeUpDown").AddHandler(InputElement.TextInputEvent, TextInput, RoutingStrategies.Tunnel);
	}

	private void TextInput(object sender, TextInputEventArgs e)
	{
		if (e.Text.Contains("."))
		{
			e.Text = e.Text.Replace(".", ",");
		}
	}

	private void SiteCreatorWindow_LayoutUpdated(object sender, EventArgs e)
	{
		this.RaisePropertyChanged("HalfHeight");
		this.RaisePropertyChanged("HalfWidth");
		this.RaisePropertyChanged("SplitWidth");
	}

	/// <summary>
	/// In edit mode, asks the map for a point and writes latitude (Item1) and longitude (Item2)
	/// into Site.Location, creating the location if needed. A null result changes nothing. Outside
	/// edit mode, it only shows the site on a map.
	/// </summary>
	public async void SetSiteLocation()
	{
		if (Edit)
		{
			(double, double)? newPoint = await MapWindow.RequestPointLatLon(Site);
			if (newPoint.HasValue)
			{
				if (Site.Location == null)
				{
					Site.Location = new LocationModel();
				}
				Site.Location.Lat = newPoint.Value.Item1;
				Site.Location.Lon = newPoint.Value.Item2;
				Location = Site.Location;
				this.RaisePropertyChanged("Color");
			}
		}
		else
		{
			MapWindow.MapView1Site(Site).Show();
		}
	}

	private void Init()
	{
		// Data is read on the cache queue, then the collections and selections are set inside the
		// shell queue action.
		App.CacheService.CacheController.AddAction(delegate
		{
			DomainModel[] doms = App.CacheService.CacheController.GetDomains();
			ContractModel[] contrs = App.CacheService.CacheController.GetContracts();
			App.ShellService.AddAction(delegate
			{
				FilteredDomains = (Domains = new ObservableCollection<DomainModel>(doms));
				// LawyerDom users see only contracts that have at least one site in their own
				// domain.
				if (App.DataService.Roles.Roles.HasFlag(RolesEnum.LawyerDom))
				{
					FilteredContracts = (Contracts = new ObservableCollection<ContractModel>(contrs.Where((ContractModel c) => c.Sites?.Count() > 0 && c.Sites.Any((SiteModel s) => s.DomainId == App.DataService.Roles.DomainId))));
				}
				else
				{
					FilteredContracts = (Contracts = new ObservableCollection<ContractModel>(contrs));
				}
				if (Site != null)
				{
					// These selection setters also write the matched ids back into Site.
					SelectedDomain = Domains.FirstOrDefault((DomainModel d) => d.Id == Site.DomainId);
					SelectedContract = FilteredContracts.FirstOrDefault((ContractModel t) => t.Id == Site.ContractId);
				}
			});
		});
		App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
	}

	public void DelResponsible(Responsible responsible)
	{
		if (responsible != null)
		{
			Responsibles.Remove(responsible);
		}
	}

	/// <summary>
	/// Matches on the lowercased name or on the id text; for example, '7' matches id 17. When
	/// nothing matches, the first domain is added so a selection still exists. First throws when
	/// Domains is empty.
	/// </summary>
	private void SearchDomain(string searchLine)
    {
		FilteredDomains = new ObservableCollection<DomainModel>();
		if (string.IsNullOrWhiteSpace(searchLine))
        {
			foreach (var domain in Domains)
            {
				FilteredDomains.Add(domain);
            }
		}
        else
        {
			string _searchLine = searchLine.ToLower();
			foreach (var domain in Domains)
			{
				if (domain.Name.ToLower().Contains(_searchLine) ||
					domain.Id.ToString().Contains(_searchLine))
				{
					FilteredDomains.Add(domain);
				}
			}

			if (FilteredDomains.Count == 0)
            {
				FilteredDomains.Add(Domains.First());
            }
		}
		SelectedDomain = FilteredDomains.First();
	}

	/// <summary>
	/// Matches the contract number case-insensitively, or DateStr against the lowercased text. When
	/// nothing matches and contracts exist, the first contract is used.
	/// </summary>
	private void SearchContract(string searchLine)
	{
		FilteredContracts = new ObservableCollection<ContractModel>();
		if (string.IsNullOrWhiteSpace(searchLine))
		{
			foreach (var contract in Contracts)
			{
				FilteredContracts.Add(contract);
			}
		}
		else
		{
			string _searchLine = searchLine.ToLower();
			foreach (var contract in Contracts)
			{
				if (contract.Number.ToLower().Contains(_searchLine) ||
					contract.DateStr.ToString().Contains(_searchLine))
				{
					FilteredContracts.Add(contract);
				}
			}

			if (FilteredContracts.Count == 0 && Contracts.Count > 0)
			{
				FilteredContracts.Add(Contracts.First());
			}
		}
		// An empty search with nothing selected keeps the selection empty. Otherwise the first
		// filtered contract is selected, or null if the list is empty.
		if (SelectedContract == null && string.IsNullOrWhiteSpace(searchLine)) SelectedContract = null;
        else SelectedContract = FilteredContracts.FirstOrDefault();
    }

	/// <summary>
	/// Adds a blank row, selects it and starts editing its first cell. If the grid fails at that
	/// step, the error only goes to the console and the row stays added.
	/// </summary>
	public void AddResponsible()
	{
		Responsible _responsible = new Responsible();
		DataGrid grid = UserControl.FindControl<DataGrid>("ResponsiblesGrid");
		Responsibles.Add(_responsible);
		grid.SelectedItem = _responsible;
		try
		{
			grid.CurrentColumn = grid.Columns[0];
			grid.BeginEdit();
		}
		catch (Exception ex)
		{
			Console.WriteLine(ex.Message);
		}
		this.RaisePropertyChanged("Responsibles");
	}

	/// <summary>
	/// Reacts only to SITE_SET. A negative Result shows an error whatever its Id. A success is
	/// handled only when its Id matches commandId; the window then shows a message, unsubscribes
	/// and closes.
	/// </summary>
	private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
	{
		try
		{
			switch (response.Query)
			{
			case "SITE_SET":
				if (response.Result < 0)
				{
					App.ShellService.AddAction(async delegate
					{
						await MB.Show((!newSite) ? (App.StringResourcesService["siteNotEdited"] + ": " + ErrorHandler.GetErrorMessage(response.Result)) : (App.StringResourcesService["siteNotAdded"] + ": " + ErrorHandler.GetErrorMessage(response.Result)), App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as SiteCreatorWindow);
					});
				}
				else if (commandId == response.Id)
				{
					App.ShellService.AddAction(async delegate
					{
						try
						{
							if (newSite)
							{
								await MB.Show(App.StringResourcesService["siteAdded"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information, UserControl as Window);
							}
							else
							{
								await MB.Show(App.StringResourcesService["siteEdited"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information, UserControl as Window);
							}
						}
						catch (Exception ex2)
						{
							App.LogService.Print(ex2.Message);
						}
						// Unsubscribes before closing, so later responses no longer reach this
						// instance.
						Dispose();
						if (UserControl != null && UserControl is SiteCreatorWindow)
						{
							(UserControl as SiteCreatorWindow).Close();
						}
					});
				}

				break;
			}
		}
		catch (Exception e)
		{
			App.LogService.Print(e);
		}
	}

	public void Save()
	{
		// RtspLink is set non-null by both constructors, so this block runs unless RtspLink was
		// later set to null.
		if ((!string.IsNullOrWhiteSpace(AdditionalInfo) || !string.IsNullOrWhiteSpace(OwnerPhone) || (Responsibles != null && Responsibles.Count != 0)) || RtspLink != null)
        {
			if (Site.ExtraModel == null) Site.ExtraModel = new SiteExtraModel();

			Site.ExtraModel.AdditionalInfo = AdditionalInfo;

			Site.ExtraModel.CardHeader = CardHeader;

			Site.ExtraModel.OwnerPhone = OwnerPhone;

			if (Responsibles != null) Site.ExtraModel.Responsibles = Responsibles;

			if (RtspLink != null) Site.ExtraModel.RtspLink = RtspLink;

			// A 0,0 location with no address text gets an empty address string instead of null.
			if (Location != null && Location.Lon == 0 && Location.Lat == 0 && Site.AddressText == null) Site.AddressText = "";
		}
		if (Location != null && Location.Lon == 0 && Location.Lat == 0 && Site.AddressText == null) Site.AddressText = "";

		if (SelectedDirectoryType != null) Site.Type = SelectedDirectoryType.Id;
		if (SelectedDirectoryCategory != null) Site.Category = SelectedDirectoryCategory.Id;
		if (SelectedDistrict != null) Site.DistrictId = SelectedDistrict.Id;
		_ = Date;
		// Date is converted to a Unix timestamp and cast to int for DeployTime.
		Site.DeployTime = (int)TimeUtils.DateTimeToUnixTimestamp(Date);
		// The returned id is what ResponseService_AfterResponseHandled compares with the response
		// Id.
		commandId = App.RequestService.SetSite(Site);
	}

	public void DeleteContract()
	{
		// Setting SearchContractString to "" re-runs SearchContract, which leaves the selection
		// null because nothing is selected. ContractId is zeroed explicitly because the null
		// setter does not touch it. The queued raise refreshes the binding once the shell queue
		// runs.
		SelectedContract = null;
		SearchContractString = "";
		Site.ContractId = 0;
		App.ShellService.AddAction(delegate
		{
			this.RaisePropertyChanged("SelectedContract");
		});
	}

	public void DelSiteLocation()
    {
		// Clears the coordinates in both Site and the form; raising Site refreshes bindings that
		// read through Site.
		Site.Location = null;
		Location = null;
		this.RaisePropertyChanged("Color");
		this.RaisePropertyChanged("Site");
	}

	public void Dispose()
	{
		// Only detaches the response handler; the collections and Site are kept.
		App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
	}
}
