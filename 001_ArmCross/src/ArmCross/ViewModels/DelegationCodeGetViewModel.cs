using ArmCross.Models;
using ArmCross.Services;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using Avalonia.Controls;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using TextCopy;

namespace ArmCross.ViewModels
{
	/// <summary>
	/// Модель вида для запроса кода делегирования между нашими доменами
	/// </summary>
	public class DelegationCodeGetViewModel : ViewModelBase, IDisposable
	{
		private string _DelegationCode;
		public string DelegationCode
		{
			get => _DelegationCode;
			set => this.RaiseAndSetIfChanged(ref _DelegationCode, value);
		}

		/// <summary>
		/// Объект для которого запрашивается код
		/// </summary>
		private SiteModel _site;

		/// <summary>
		/// Id сессии запроса кода делегирования
		/// </summary>
		private long _sentId = -1;

		/// <summary>
		/// Запрашивали ли код
		/// </summary>
		private bool _isRequested = false;

		public void Dispose()
		{
			App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
		}

		public IReactiveCommand CloseCommand
		{
			get => _CloseCommand;
			set => this.RaiseAndSetIfChanged(ref _CloseCommand, value);
		}
		public IReactiveCommand GetDelegationCode
		{
			get => _GetDelegationCode;
			set => this.RaiseAndSetIfChanged(ref _GetDelegationCode, value);
		}
		public IReactiveCommand CopyCommand { get; private set; }
		private IReactiveCommand _CloseCommand;
		private IReactiveCommand _GetDelegationCode;
		/// <summary>
		/// ss and se are set to 0 and to the code length when a code arrives, for example 0 and 6
		/// for "AB12CD".
		/// </summary>
		public int ss { get => _ss; set => this.RaiseAndSetIfChanged(ref _ss, value); }
		public int se { get => _se; set => this.RaiseAndSetIfChanged(ref _se, value); }
		private int _ss;
		private int _se;
		private Clipboard clipboard = new();

		public DelegationCodeGetViewModel(SiteModel site)
		{
			_site = site;

			/// команда запроса кода делегирования
			GetDelegationCode = ReactiveCommand.Create(GetCode);

			/// команда закрытия окна и удаления объекта модели
			CloseCommand = ReactiveCommand.Create(Close);
			CopyCommand = ReactiveCommand.Create(Copy);

			// Removed in Dispose.
			App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;

		}
		private void Copy()
		{
			// No code exists until the server has answered a request.
			if (DelegationCode == null)
			{
				MB.Show(App.StringResourcesService["requestCodeFromServer"], App.StringResourcesService["error"],
					  MessageBoxButton.OK, MessageBoxImage.Error,
UserControl as Window);
			}
			else
				clipboard.SetText(DelegationCode);
		}

		private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
		{
			try
			{
				//Получен код делегирования
				if (response.Id == _sentId)
				{
					//Получен положительный ответ
					if (response.Result > 0)
					{
						DozorResponseModel<DelegatedResponse> serverResponse = JsonConvert.DeserializeObject<DozorResponseModel<DelegatedResponse>>(packet);
						// A reply without data or user_code shows nothing but still clears the
						// request flag.
						var data = serverResponse?.Data?.UserCode;
						if (data != null)
						{
							App.ShellService.AddAction(() =>
							{
								DelegationCode = data;
								ss = 0;
								se = data.Length;
							});

						}
						_isRequested = false;//обнуляем флаг, что код запрашивается
					}
					//с ошибкой
					else
					{
						_isRequested = false;//обнуляем флаг, что код запрашивается
						switch (response.Result)
						{
							// -5 gets its own message. Every other non-positive result, including
							// 0, gets the generic one.
							case -5:
								{
									// нет прав на делегирование
									MB.Show(App.StringResourcesService["noRightsToDelegation"], App.StringResourcesService["error"],
								  MessageBoxButton.OK, MessageBoxImage.Error);
									break;
								}
							default:
								{
									// Ошибка при запросе кода делегирования 
									MB.Show(App.StringResourcesService["errorWhileDelegCodeRequest"], App.StringResourcesService["error"],
MessageBoxButton.OK, MessageBoxImage.Error);
									break;
								}
						}

					}
				}
			}
			catch (Exception ex)
			{
				App.LogService.Print(ex);
			}
		}

		/// <summary>
		/// Закрыть окно и объект модели вида
		/// </summary>
		private void Close()
		{
			if (UserControl is Window window)
			{
				window.Close();
			}
		}
		/// <summary>
		/// Запросить код делегирования
		/// </summary>
		private void GetCode()
		{
			// While a request is pending, a second one is refused. The flag clears only when the
			// matching reply arrives, so if no reply comes it stays set.
			if (!_isRequested)
			{
				_sentId = App.RequestService.GetDelegationCode(_site);
			}
			else
				MB.Show(App.StringResourcesService["delegCodeAlreadyRequested"], App.StringResourcesService["warning"],
			  MessageBoxButton.OK, MessageBoxImage.Warning);

			// Set on both branches; in the refused case it is already true.
			_isRequested = true;
		}/// <summary>
		 /// Ответ Dозора с кодом делегирования
		 /// </summary>
		private class DelegatedResponse
		{
			[JsonProperty("user_code")]
			public string UserCode { get; set; }
		}
	}
}
