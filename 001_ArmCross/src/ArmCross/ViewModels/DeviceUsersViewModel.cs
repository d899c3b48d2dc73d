/*
 * Keeps one device's user list in step with DEVICE_USER_UPD and DEVICE_USER_RMV packets and starts
 * edits and deletions. Users is the device's own DeviceUsers collection, so any change made here
 * changes the model as well. DeleteUser remembers its command id, so that the COMMAND_SET reply
 * carrying that id can be reported. Adding and editing open a modal DeviceUserEditorWindow, which
 * has its own view model and its own reply handling. The constructor subscribes the handler and
 * Dispose removes it; Close calls Dispose.
 */
using ArmCross.Models;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Views;
using Avalonia.Controls;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace ArmCross.ViewModels
{
    /// <summary>
    /// Пользователи устройства: список (обновляется по DEVICE_USER_UPD/_RMV), добавление, изменение, удаление (user_del)
    /// </summary>
    public class DeviceUsersViewModel : ViewModelBase, IDisposable
    {
        private DeviceUserModel selectedUser;
        /// <summary>
        /// The id of the last deletion command. Only the reply carrying this id is reported.
        /// </summary>
        private uint delCommandId;

        public DeviceModel Device { get; }
        public ObservableCollection<DeviceUserModel> Users => Device.DeviceUsers;
        public DeviceUserModel SelectedUser { get => selectedUser; set => this.RaiseAndSetIfChanged(ref selectedUser, value); }

        public DeviceUsersViewModel(DeviceModel device)
        {
            Device = device;
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
        }

        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            switch (response.Query)
            {
                case "DEVICE_USER_UPD":
                case "DEVICE_USER_RMV":
                    // The user is read from the packet's "data" object. A packet for another
                    // device_id, or one with no data at all, stops here.
                    var data = JObject.Parse(packet)["data"];
                    if ((uint?)data?["device_id"] != Device.Id)
                        break;
                    var user = data.ToObject<DeviceUserModel>();
                    // Both kinds first remove any user with the same id, so an update replaces a
                    // user instead of adding a copy. Only an update adds the new object back, at
                    // the end of the list, and also selects it.
                    App.ShellService.AddAction(() =>
                    {
                        var old = Users.FirstOrDefault(u => u.Id == user.Id);
                        if (old != null)
                            Users.Remove(old);
                        if (response.Query == "DEVICE_USER_UPD")
                            Users.Add(SelectedUser = user);
                    });
                    break;
                case "COMMAND_SET":
                    if (response.Id != delCommandId)
                        break;
                    // A result above 0 is resolved through App.CommandService and named from the
                    // "status" dictionary. A result of 0 or below goes straight to ErrorHandler.
                    if (response.Result > 0)
                        App.CommandService.GetCommandResult(response.Result, t => Deleted(t.Result, App.ClassesService.DictionaryValue("status", t.Result)));
                    else
                        Deleted(response.Result, ErrorHandler.GetErrorMessage(response.Result));
                    break;
            }
        }

        private void Deleted(int result, string error)
        {
            // Result 1 or 6 means the user was deleted; anything else shows the error text. Either
            // message is shown through App.ShellService.AddAction.
            if (result == 1 || result == 6)
                App.ShellService.AddAction(() => MB.Show(App.StringResourcesService["userDeleted"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information, UserControl as Window));
            else
                App.ShellService.AddAction(() => MB.Show($"{App.StringResourcesService["userNotDeleted"]}. {App.StringResourcesService["error"]}: {error}", App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window));
        }

        public void AddUser()
        {
            OpenEditor(null);
        }

        public void EditUser()
        {
            if (SelectedUser != null)
                OpenEditor(SelectedUser);
            else
                MB.Show(App.StringResourcesService["selectUser"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window);
        }

        /// <summary>
        /// The editor's window also becomes its view model's UserControl, so its message boxes and
        /// its Close use that window. The dialog is owned by this view's window.
        /// </summary>
        private void OpenEditor(DeviceUserModel user)
        {
            var window = new DeviceUserEditorWindow { DataContext = new DeviceUserEditorViewModel(Device, user) };
            (window.DataContext as DeviceUserEditorViewModel).UserControl = window;
            window.ShowDialog(UserControl as Window);
        }

        /// <summary>
        /// The deletion is sent only after the user answers Yes to a question that names the user.
        /// The list does not change here; it changes only when DEVICE_USER_RMV arrives.
        /// </summary>
        public async void DeleteUser()
        {
            if (SelectedUser == null)
                await MB.Show(App.StringResourcesService["selectUser"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Window);
            else if (await MB.Show(string.Format(App.StringResourcesService["qDeleteUserX"], SelectedUser.Name), App.StringResourcesService["confirmation"], MessageBoxButton.YesNo, MessageBoxImage.Question, UserControl as Window) == MessageBoxResult.Yes)
                delCommandId = App.RequestService.DelDeviceUser(Device.Id, SelectedUser.Id);
        }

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
