/*
 * Shows which domains a site is delegated to and lets a user with suitable roles revoke a
 * delegation. `Delegation` is the JSON shape of one entry in the server's delegation list. For a
 * site in the user's own domain, or when the user's domain id is 0, the constructor requests the
 * list from the server, and the `SITE_DELEGATES` reply fills `Delegations`. For other sites it
 * builds one local entry from cached domain names. `CancelDelegation` confirms with the user and
 * sends a revoke request, keeping its session id. The `DELEGATE_REVOKE` reply reports the result,
 * removes the matching row and closes the window. The constructor subscribes to responses, and
 * `Dispose` unsubscribes.
 */
using ArmCross.Models;
using ArmCross.Services;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using Avalonia.Controls;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace ArmCross.ViewModels
{
	/// <summary>
	/// Делегирование объекта домену
	/// </summary>
	public class Delegation
	{
		/// <summary>
		/// Property names map to the server's snake_case JSON fields.
		/// </summary>
		[JsonProperty("id")]
		public int Id { get; set; }

		/// <summary>
		/// Права с которыми делегированы объекты
		/// </summary>
		[JsonProperty("permissions")]
		public string Permissions { get; set; }

		/// <summary>
		/// Наименование домена, которому принадлежит объект
		/// </summary>
		[JsonProperty("domain")]
		public string Domain { get; set; }

		/// <summary>
		/// Id домена, которому принадлежит объект
		/// </summary>
		[JsonProperty("domain_id")]
		public uint DomainId { get; set; }
		/// <summary>
		/// Наименование домена, которому делегирован объект
		/// </summary>

		[JsonProperty("delegated_domain_name", NullValueHandling = NullValueHandling.Ignore)]
		public string DelegationDomain { get; set; }

		/// <summary>
		/// Id домена, которому делегирован объект
		/// </summary>
		[JsonProperty("delegated_domain")]
		public uint DelegationDomainId { get; set; }

		/// <summary>
		/// Needed by Newtonsoft to deserialize, and by the object initializer the constructor uses
		/// for the local entry.
		/// </summary>
		public Delegation()
		{
		}


	}
	public class DelegateManagerViewModel : ViewModelBase, IDisposable
	{
		/// <summary>
		///На сервере домен хранится в другом поле
		/// </summary>
		private uint siteDelegateId;

		bool _CancelEnabled;
		public bool CancelEnabled
		{
			get => _CancelEnabled;
			set => this.RaiseAndSetIfChanged(ref _CancelEnabled, value);
		}
		string _Tip;
		public string Tip
		{
			get => _Tip;
			set => this.RaiseAndSetIfChanged(ref _Tip, value);
		}
		private SiteModel _SelectedSite;
		public SiteModel SelectedSite
		{
			get => _SelectedSite;
			set => this.RaiseAndSetIfChanged(ref _SelectedSite, value);
		}
		/// <summary>
		/// True when the site belongs to the user's domain, or the user's domain id is 0. It
		/// chooses between the server-fetched list and the single local entry.
		/// </summary>
		bool _mainSite;
		Delegation _SelectedDelegation;
		public Delegation SelectedDelegation
		{
			get => _SelectedDelegation;
			set => this.RaiseAndSetIfChanged(ref _SelectedDelegation, value);
		}

		private ObservableCollection<Delegation> _Delegations;
		public ObservableCollection<Delegation> Delegations
		{
			get => _Delegations;
			set => this.RaiseAndSetIfChanged(ref _Delegations, value);
		}

		/// <summary>
		/// Id сессии запроса
		/// </summary>
		uint _reqId;

		private string _Title;
		public string Title
		{
			get => _Title;
			set => this.RaiseAndSetIfChanged(ref _Title, value);
		}

		public IReactiveCommand ExitCommand { get; set; }
		public IReactiveCommand CancelDelegationCommand { get; set; }
		public DelegateManagerViewModel(SiteModel site)
		{
			// Any one of the four role flags enables cancellation; otherwise the button is
			// disabled and the tip explains why.
			if (App.DataService.Roles.Roles.HasFlag(RolesEnum.LawyerDom) ||
							App.DataService.Roles.Roles.HasFlag(RolesEnum.Lawyer) ||
							App.DataService.Roles.Roles.HasFlag(RolesEnum.DomainAdmin) || App.DataService.Roles.Roles.HasFlag(RolesEnum.OrgAdmin))
			{
				Tip = App.StringResourcesService["cancelationDelegation"];
				CancelEnabled = true;
			}
			else
			{
				Tip = App.StringResourcesService["noRightsToCancelDelegation"];
				CancelEnabled = false;

			}
			SelectedSite = site;
			Delegations = new ObservableCollection<Delegation>();
			// For example, a user in domain 0 always gets true. A user in domain 5 looking at a
			// site in domain 7 gets false, and the same user looking at a site in domain 5 gets
			// true.
			_mainSite = SelectedSite.DomainId != App.DataService.Roles.DomainId && App.DataService.Roles.DomainId != 0 ? false : true;
			// A null lookup selects the title variants that need no site domain name.
			var domain = App.CacheService.CacheController.GetDomain(SelectedSite.DomainId);
			if (domain != null)
			{
				var siteDomainName = domain?.Name ?? "";
				Title = _mainSite ? string.Format(App.StringResourcesService["siteDelegatedToDomains"], _SelectedSite.Name) : string.Format(App.StringResourcesService["siteDelegatedToDomain"], _SelectedSite.Name, siteDomainName);
			}
			else
			{
				Title = _mainSite ? string.Format(App.StringResourcesService["siteDelegatedToOtherDomains"], _SelectedSite.Name) : string.Format(App.StringResourcesService["siteDelegatedToThisDomain"], _SelectedSite.Name);
			}

			App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;

			//Запрашиваем делегирования
			if (_mainSite)
				App.RequestService.RequestSiteDelegates(SelectedSite.Id);
			else
			{
				// Not the main site: no request is sent. Domains missing from the cache fall back
				// to the "domainX" format string.
				var userdomain = App.CacheService.CacheController.GetDomain(App.DataService.Roles.DomainId);
				string userdomainStr = userdomain == null ? string.Format(App.StringResourcesService["domainX"], SelectedSite?.DomainId) : userdomain.Name;
				uint userdomainId = App.DataService.Roles.DomainId;

				string domainStr = domain == null ? string.Format(App.StringResourcesService["domainX"], SelectedSite?.DomainId) : domain.Name;
				uint domainId = SelectedSite.DomainId;
				// `Id` is left at 0 for this synthesized entry.
				Delegations.Add(new Delegation() { Domain = domainStr, DomainId = domainId, DelegationDomain = userdomainStr, DelegationDomainId = userdomainId });
			}

			// Exit only closes the window; unsubscribing is left to `Dispose`.
			ExitCommand = ReactiveCommand.Create(Exit);
			CancelDelegationCommand = ReactiveCommand.Create(CancelDelegation);
		}
		/// <summary>
		/// Закрыть окно и объект модели вида
		/// </summary>
		private void Exit()
		{
			if (UserControl is Window window)
			{
				window.Close();
			}
		}
		/// <summary>
		/// Отменить делегирование
		/// </summary>
		private async void CancelDelegation()
		{
			if (_mainSite)
			{
				// This warning is not awaited, so the method returns at once.
				if (SelectedDelegation == null) MB.Show(App.StringResourcesService["selectDelegationToCancel"]
					, App.StringResourcesService["warning"], MessageBoxButton.OK,
								   MessageBoxImage.Warning, UserControl as Window);
				else
				{
					MessageBoxResult _result = await MB.Show(string.Format(App.StringResourcesService["qRealyCancelDelegationToDomain"],
					 SelectedDelegation.DelegationDomain), App.StringResourcesService["confirmation"], MessageBoxButton.YesNo, MessageBoxImage.Question, UserControl as Window);
					if (_result == MessageBoxResult.Yes)
					{
						// `_reqId` lets the `DELEGATE_REVOKE` handler recognise the reply to this
						// request.
						_reqId = App.RequestService.RequestSiteDelegationRevoke(SelectedSite.Id, SelectedDelegation.DelegationDomainId);
						siteDelegateId = SelectedDelegation.DomainId;
					}
				}
			}
			else
			{
				MessageBoxResult _result = await MB.Show(App.StringResourcesService["qRealyCancelDelegation"],
				 App.StringResourcesService["confirmation"], MessageBoxButton.YesNo, MessageBoxImage.Question, UserControl as Window);
				if (_result == MessageBoxResult.Yes)
				{
					// With nothing selected, the revoke targets the user's own domain id.
					_reqId = App.RequestService.RequestSiteDelegationRevoke(SelectedSite.Id, SelectedDelegation?.DelegationDomainId ?? App.DataService.Roles.DomainId);
				}
			}

		}

		private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
		{
			try
			{
				switch (response.Query)
				{
					#region SITE_DELEGATES
					case "SITE_DELEGATES":
						{
							if (response.Result >= 0)
							{
								// `SITE_DELEGATES` replies are matched by site id carried in
								// `Result`, not by session id; lists for other sites are ignored.
								if (response.Result == SelectedSite.Id)
								{
									try
									{
										// The full packet is parsed again with the typed model,
										// because the handler receives only the untyped envelope.
										var delegates = JsonConvert.DeserializeObject<DozorResponseModel<DozorDataItems<Delegation>>>(packet);
										Delegations = new ObservableCollection<Delegation>(delegates.Data.Items);
										this.RaisePropertyChanged(nameof(Delegations));
									}
									catch (Exception ex)
									{
										// A parse failure is printed to the console and the
										// current list is kept.
										Console.WriteLine(ex);
									}
								}
							}
							break;
						}
					#endregion

					#region DELEGATE_REVOKE
					case "DELEGATE_REVOKE":
						{
							// Only the reply to this view model's own revoke request shows a
							// result.
							if (response.Id == _reqId)
							{
								//Отменили норм
								if (response.Result > 0)
								{
									if (UserControl is Window window)
									{
										App.ShellService.AddAction(async () =>
											await MB.Show(App.StringResourcesService["delegationCanceled"],
										 App.StringResourcesService["successfully"], MessageBoxButton.OK,
										 MessageBoxImage.Information, window));
									}
									else
									{
										App.ShellService.AddAction(async () => await MB.Show(App.StringResourcesService["delegationCanceled"], App.StringResourcesService["successfully"],
										 MessageBoxButton.OK, MessageBoxImage.Information));
									}

									// Removal is queued through `ShellService`, the same path used
									// for the message boxes.
									var delegation = Delegations.FirstOrDefault(Item => Item.Id == siteDelegateId);
									if (delegation != null)
										App.ShellService.AddAction(() => Delegations.Remove(delegation));
								}
								//неудачно
								else
								{
									App.ShellService.AddAction(async () => await MB.Show(App.StringResourcesService["delegationNotCanceled"], App.StringResourcesService["error"], MessageBoxButton.OK,
									 MessageBoxImage.Error, UserControl as Window));
								}
							}
							//Независимо от результата - выходим
							App.ShellService.AddAction(() =>
							{
								// This sits outside the `_reqId` check, so any `DELEGATE_REVOKE`
								// reply closes the window.
								Exit();
							});
							break;
						}
						#endregion
				}
			}
			catch (Exception ex)
			{
				// Exceptions are logged and not rethrown, so the shared response event keeps
				// running.
				App.LogService.Print(ex);
			}
		}
		/// <summary>
		/// Detaches the handler that the constructor attached.
		/// </summary>
		public void Dispose()
		{
			App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
		}
	}
}
