/*
 * Drives a dialog that creates a new section on a device and follows the server's reply through
 * two steps. The constructor reads the device's config version, which decides which section types
 * `FillSectionTypes` offers, and then subscribes to `AfterResponseHandled`. `Create` checks the
 * input, sends a device command and stores its session id in `devCommandId`. It clears `CanSend`
 * so no second request goes out until a reply arrives. The response handler matches that id and
 * takes the returned command id. It then polls for the command result, which arrives through the
 * `CommandRes` setter. `Close` unsubscribes through `Dispose` before it closes the window.
 */
using ArmCross.Models;
using IdEntryModel = ArmCross.Models.IdEntryModel;
using ArmCross.Services;
using ArmCross.Services.ClassesService.Models;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using Avalonia.Controls;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;


namespace ArmCross.ViewModels
{
	/// <summary>
	/// Модель вида создания нового шлейфа
	/// </summary>
	internal class CreateSectionViewModel : ViewModelBase, IDisposable
	{
		/// <summary>
		/// Наименование шлейфа
		/// </summary>
		private string sectionName;

		public string SectionName
		{
			get => sectionName;
			set => this.RaiseAndSetIfChanged(ref sectionName, value);
		}

		/// <summary>
		/// Номер шлейфа
		/// </summary>
		private uint sectionNumber;

		public uint SectionNumber
		{
			get => sectionNumber;
			set => this.RaiseAndSetIfChanged(ref sectionNumber, value);
		}
		private int upperThreshold;

		public int UpperThreshold
		{
			get => upperThreshold;
			set => this.RaiseAndSetIfChanged(ref upperThreshold, value);
		}
		private int lowerThreshold;

		public int LowerThreshold
		{
			get => lowerThreshold;
			set => this.RaiseAndSetIfChanged(ref lowerThreshold, value);
		}
		private bool setThresholds;
		public bool SetThresholds
		{
			get => setThresholds;
			set => this.RaiseAndSetIfChanged(ref setThresholds, value);
		}

		/// <summary>
		/// СКДМ, к которому добавляется шлейф
		/// </summary>
		private DeviceModel device;

		public DeviceModel Device
		{
			get => device;
			set => this.RaiseAndSetIfChanged(ref device, value);
		}

		/// <summary>
		/// Выбранный тип шлейфа
		/// </summary>
		private IdEntryModel.IdListEntryModel selectedType;

		public IdEntryModel.IdListEntryModel SelectedType
		{
			get => selectedType;
			set => this.RaiseAndSetIfChanged(ref selectedType, value);
		}

		/// <summary>
		/// Можно ли отправить запрос
		/// </summary>
		private bool _CanSend;

		public bool CanSend
		{
			get => _CanSend;
			set => this.RaiseAndSetIfChanged(ref _CanSend, value);
		}/// <summary>
		 /// Статус выполнения операции создания нового шлейфа
		 /// </summary>
		private string _Status;

		public string Status
		{
			get => _Status;
			set => this.RaiseAndSetIfChanged(ref _Status, value);
		}

		/// <summary>
		/// Типы шлейфов
		/// </summary>
		private ObservableCollection<IdEntryModel.IdListEntryModel> sectionTypes;

		public ObservableCollection<IdEntryModel.IdListEntryModel> SectionTypes
		{
			get => sectionTypes;
			set => this.RaiseAndSetIfChanged(ref sectionTypes, value);
		}

		/// <summary>
		/// Read from configuration on every get; no change notification is raised for it.
		/// </summary>
		public bool ShowThresholdFields => App.ConfigurationService.Engineer_ShowThresholdFields;

		/// <summary>
		/// Id сессии отправки запроса команды на Dозор
		/// </summary>
		private uint devCommandId;

		/// <summary>
		/// Id сессии отправки запроса результата выполнения команды на Dозор
		/// </summary>
		private int commandId;

		/// <summary>
		/// Результат выполнения запроса комманды
		/// </summary>
		private int _CommandResultObs;

		/// <summary>
		/// Set by the callback passed to `GetCommandResult`. A result of 1 or 6 counts as success,
		/// shows a message and closes the window. Any other value shows an error built from the
		/// "status" dictionary entry for that value. `CanSend` is reset to true on both paths, so a
		/// failed attempt can be retried.
		/// </summary>
		public int CommandRes
		{
			get => _CommandResultObs;
			set
			{
				//очищаем статус
				App.ShellService.AddAction(() => Status = "");

				this.RaiseAndSetIfChanged(ref _CommandResultObs, value);
				//Успех, переключаемся на результаты
				if (value == 1 || value == 6)
				{
					App.ShellService.AddAction(async () =>
					{
						await MB.Show(App.StringResourcesService["sectionCreated"], App.StringResourcesService["successfully"],
							MessageBoxButton.OK, MessageBoxImage.Information, UserControl as Window);
						Close();
					});
				}
				//Провал
				else
				{
					App.ShellService.AddAction(async () =>
					{
						await MB.Show($"{App.StringResourcesService["sectionCreationRequestNotSended"]}. {App.StringResourcesService["error"]}:" +
							$" {App.ClassesService.DictionaryValue("status", value)}", App.StringResourcesService["error"],
							MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window);
					});
				}
				CanSend = true;
			}
		}

		bool isSecurityHub = false;

		public CreateSectionViewModel(DeviceModel device)
		{
			Device = device;
			// Takes the second byte of the uint's bytes; on a little-endian machine that is bits
			// 8–15. For example, ConfigVersion 0x0102 gives bytes {0x02, 0x01, 0, 0}, so [1] == 1
			// and the flag is true.
			isSecurityHub = BitConverter.GetBytes(device.ConfigVersion)[1] == 1;

			// Must run after `isSecurityHub` is set, because the filter in `FillSectionTypes`
			// reads it.
			FillSectionTypes();

			// Paired with the unsubscribe in `Dispose`; the handler stays attached until `Close`
			// or `Dispose` runs.
			App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;

			CanSend = true;
		}

		private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
		{
			switch (response.Query)
			{
				#region COMMAND_SET
				case "COMMAND_SET":
					{
						try
						{
							// Replies to other clients' or other view models' `COMMAND_SET`
							// requests carry other ids and are ignored.
							if (response.Id == devCommandId)
							{
								if (response.Result > 0)
								{
									// A positive result is the server-side command id, which is
									// used to ask for the command's outcome.
									commandId = response.Result;

									//Запрашиваем результат выполнения комманды
									App.CommandService.GetCommandResult(commandId, t => CommandRes = t.Result);
									Status = App.StringResourcesService["commandSendedWaitResponse"];
								}
								else
								{
									App.ShellService.AddAction(async () =>
											await MB.Show($"{App.StringResourcesService["sectionCreationRequestNotSended"]}. {App.StringResourcesService["error"]}:" +
												$" {ErrorHandler.GetErrorMessage(response.Result)}", App.StringResourcesService["error"],
												MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window));
									// The send failed, so `Create` is allowed again.
									CanSend = true;
								}
							}
						}
						catch (Exception ex)
						{
							// Exceptions are logged and not rethrown, so the response pipeline
							// keeps running.
							App.LogService.Print(ex);
						}
						break;
					}
					#endregion
			}
		}

		/// <summary>
		/// Заполнить типы шлейфов
		/// </summary>
		void FillSectionTypes()
		{
			var types = App.ClassesService.Classes.Const.GetConsts("SectionType");
			SectionTypes = new ObservableCollection<IdEntryModel.IdListEntryModel>();
			foreach (var type in types)
			{
				// When the device is a hub, keys 0, 4 and 6 are left out of the list offered to
				// the user.
				if (isSecurityHub && (type.Key == 0 || type.Key == 4 || type.Key == 6)) continue;
				SectionTypes.Add(new IdEntryModel.IdListEntryModel() { Id = type.Key, Name = type.Value });
			}
		}

		/// <summary>
		/// Создать новый шлейф
		/// </summary>
		public async void Create()
		{
			// While a request is pending, `CanSend` is false and `Create` does nothing.
			if (CanSend)
			{
				if (!string.IsNullOrWhiteSpace(SectionName))
				{
					// A `SectionNumber` of 0 never matches here, so 0 skips the duplicate check;
					// it is also left out of the command at the `index` step.
					SectionModel section = Device.Sections.FirstOrDefault(s => s.Id == SectionNumber && SectionNumber != 0);
					if (section != null)
						await MB.Show(App.StringResourcesService["sectionIdExists"],
							App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error,
							UserControl as Window);
					else
					{
						bool error = false;
						string errorMessage = "";
						if (SetThresholds)
						{
							// The three checks run in order and the last failing one sets the
							// message. For example, upper 70 and lower 80 first set "upper must be
							// greater", then the >60 check replaces it, so "too big" is shown.
							// Accepted values lie in -60..60 inclusive.
							if (UpperThreshold < LowerThreshold)
							{
								errorMessage = App.StringResourcesService["upperMustBeGreaterThenLower"];
								error = true;
							}

							if ((UpperThreshold < -60 || LowerThreshold < -60))
							{
								errorMessage = App.StringResourcesService["thresholdValueTooSmall"];
								error = true;
							}

							if ((UpperThreshold > 60 || LowerThreshold > 60))
							{
								errorMessage = App.StringResourcesService["thresholdValueTooBig"];
								error = true;
							}

							if (error)
							{
								await MB.Show(errorMessage,
									App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error,
									UserControl as Views.CreateSectionWindow);
								return;
							}
						}
						var commandParams = new Dictionary<string, object>();

						// With no type selected, type 1 is sent.
						int type = SelectedType != null ? SelectedType.Id : (byte)1;
						SectionName ??= "";
						if (SectionNumber != 0) commandParams.Add("index", SectionNumber);
						commandParams.Add("name", SectionName);
						commandParams.Add("type", type);
						// Equal thresholds, such as the default 0 and 0, are not sent even when
						// `SetThresholds` is on.
						if (SetThresholds && UpperThreshold != LowerThreshold)
						{
							commandParams.Add("high_temp", UpperThreshold);
							commandParams.Add("low_temp", LowerThreshold);
						}
						// The returned session id is what the response handler compares against
						// `response.Id`.
						devCommandId = App.RequestService.DeviceCommand(Device.Id, new SessionModel<Dictionary<string, object>>(commandParams));

						// Blocks further sends until the handler or `CommandRes` sets `CanSend`
						// back to true.
						CanSend = false;
					}
				}
				else
					MB.Show(App.StringResourcesService["enterSectionName"],
						 App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error,
						 UserControl as Window);
			}
		}

		/// <summary>
		/// Закрыть окно и объект модели вида
		/// </summary>
		public void Close()
		{
			// Unsubscribing first stops late replies from reaching a closed dialog.
			Dispose();

			if (UserControl != null)
				(UserControl as Views.CreateSectionWindow).Close();
		}

		public void Dispose()
		{
			App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
		}
	}
}
