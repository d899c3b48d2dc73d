/*
 * Creates or edits one device user. Save checks the name and the ticked sections, sends
 * App.RequestService.SetDeviceUser and keeps the command id it returns. The response handler waits
 * for the COMMAND_SET reply with that id. A positive result is first resolved through
 * App.CommandService, and then Done reports it through App.ShellService.AddAction. While a command
 * is out, CanSend stays false, so Save does nothing. The constructor subscribes the handler and
 * Dispose removes it; Close calls Dispose.
 */
using ArmCross.Models;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using Avalonia.Controls;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace ArmCross.ViewModels
{
    /// <summary>
    /// Новый или изменяемый пользователь устройства (команда user_set)
    /// </summary>
    public class DeviceUserEditorViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// These back the bound fields. Password starts null and stays null unless typed, because
        /// the constructor does not copy it from the user.
        /// </summary>
        private string name;
        private string password;
        private string comment;
        private string phone;
        private bool canSend = true;
        private string status;
        /// <summary>
        /// The id of the last command sent. Replies carrying any other id are ignored.
        /// </summary>
        private uint devCommandId;

        public DeviceModel Device { get; }
        public uint Id { get; set; }
        public string Name { get => name; set => this.RaiseAndSetIfChanged(ref name, value); }
        public string Password { get => password; set => this.RaiseAndSetIfChanged(ref password, value); }
        public string Comment { get => comment; set => this.RaiseAndSetIfChanged(ref comment, value); }
        public string Phone { get => phone; set => this.RaiseAndSetIfChanged(ref phone, value); }
        public ObservableCollection<BitModel> Sections { get; }
        public bool CanSend { get => canSend; set => this.RaiseAndSetIfChanged(ref canSend, value); }
        public string Status { get => status; set => this.RaiseAndSetIfChanged(ref status, value); }

        public DeviceUserEditorViewModel(DeviceModel device, DeviceUserModel user)
        {
            Device = device;
            // A new user gets the id after the device's highest one. For example, users 1, 2 and 5
            // give 6, and a device with no users gives 1. An edited user keeps its own id.
            Id = user?.Id ?? (device.DeviceUsers.Count == 0 ? 1 : device.DeviceUsers.Max(u => u.Id) + 1);
            Name = user?.Name;
            Comment = user?.Comment;
            Phone = user?.Phone;
            // Every section of the device is listed, with its caption in Index, such as "(3) name"
            // for section 3. A section is ticked only if the edited user's Sections holds its id,
            // so for a new user none are ticked.
            Sections = new ObservableCollection<BitModel>(device.Sections.Select(s => new BitModel { Id = (int)s.Id, Index = $"({s.Id}) {s.Name}", IsChecked = user?.Sections.Contains(s.Id) == true }));
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
        }

        /// <summary>
        /// Only the COMMAND_SET reply to this editor's own command is handled. A result above 0
        /// goes to App.CommandService.GetCommandResult, and the final result is named from the
        /// "status" dictionary. A result of 0 or below is an error code, and ErrorHandler turns it
        /// into text.
        /// </summary>
        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            if (response.Query == "COMMAND_SET" && response.Id == devCommandId)
            {
                if (response.Result > 0)
                    App.CommandService.GetCommandResult(response.Result, t => Done(t.Result, App.ClassesService.DictionaryValue("status", t.Result)));
                else
                    Done(response.Result, ErrorHandler.GetErrorMessage(response.Result));
            }
        }

        /// <summary>
        /// Status is cleared and CanSend is restored first, so the user can try again after a
        /// failure. Result 1 or 6 counts as success: the window closes once the message box is
        /// dismissed. Any other result keeps the window open and shows the error text.
        /// </summary>
        private void Done(int result, string error)
        {
            App.ShellService.AddAction(async () =>
            {
                Status = "";
                CanSend = true;
                if (result == 1 || result == 6)
                {
                    await MB.Show(App.StringResourcesService["savedSuccessfully"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information, UserControl as Window);
                    Close();
                }
                else
                    await MB.Show($"{App.StringResourcesService["userNotEdited"]}. {App.StringResourcesService["error"]}: {error}", App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window);
            });
        }

        /// <summary>
        /// The name and section checks only show a message and send nothing. When both pass, only
        /// the ids of the ticked sections are sent, and Status shows that the command is on its
        /// way.
        /// </summary>
        public void Save()
        {
            if (!CanSend)
                return;
            if (string.IsNullOrWhiteSpace(Name))
                MB.Show(App.StringResourcesService["nameEmpty"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window);
            else if (!Sections.Any(s => s.IsChecked))
                MB.Show(App.StringResourcesService["chooseSection"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window);
            else
            {
                devCommandId = App.RequestService.SetDeviceUser(Device.Id, Id, Name, Password, Comment, Phone, Sections.Where(s => s.IsChecked).Select(s => (uint)s.Id).ToList());
                Status = App.StringResourcesService["commandSendingToServer"];
                CanSend = false;
            }
        }

        /// <summary>
        /// The handler is removed before the window closes, so a late reply no longer reaches this
        /// view model.
        /// </summary>
        public void Close()
        {
            Dispose();
            (UserControl as Window)?.Close();
        }

        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
    }
}
