/*
 * Renames a zone of a device and sets its delay flag. Save sends App.RequestService.SetDeviceZone
 * with the device, section and zone numbers, and keeps the command id. The COMMAND_SET reply
 * carrying that id goes to Done, after a lookup through App.CommandService when the result is
 * above 0. CanSend blocks a second Save until the reply comes. Message boxes are owned by ui,
 * which is set from outside.
 */
using ArmCross.Models;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Views;
using ReactiveUI;
using System;

namespace ArmCross.ViewModels
{
    /// <summary>
    /// Переименование зоны и признак задержки (команда zone_set)
    /// </summary>
    public class EditZoneViewModel : ViewModelBase, IDisposable
    {
        private string zoneName;
        private bool isDelay;
        private bool canSend = true;
        private string status;
        /// <summary>
        /// The id of the last command sent. Replies carrying any other id are ignored.
        /// </summary>
        private uint devCommandId;

        public EditZoneWindow ui { get; set; }
        public DeviceModel Device { get; }
        public uint SectionId { get; }
        public uint ZoneId { get; }

        public string ZoneName { get => zoneName; set => this.RaiseAndSetIfChanged(ref zoneName, value); }
        public bool IsDelay { get => isDelay; set => this.RaiseAndSetIfChanged(ref isDelay, value); }
        public bool CanSend { get => canSend; set => this.RaiseAndSetIfChanged(ref canSend, value); }
        public string Status { get => status; set => this.RaiseAndSetIfChanged(ref status, value); }

        public EditZoneViewModel(DeviceModel device, uint sectionId, uint zoneId, string zoneName, uint delay)
        {
            Device = device;
            SectionId = sectionId;
            ZoneId = zoneId;
            ZoneName = zoneName;
            // The delay arrives as a number but is edited as a flag. Any value above 0, such as
            // 30, shows as ticked, and saving sends only the flag.
            IsDelay = delay > 0;
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
        }

        /// <summary>
        /// A result above 0 is resolved through App.CommandService and named from the "status"
        /// dictionary. A result of 0 or below is turned into text by ErrorHandler.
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
        /// Status and CanSend are reset first, so the user can retry after a failure. Result 1 or 6
        /// closes the window once the message is dismissed.
        /// </summary>
        private void Done(int result, string error)
        {
            App.ShellService.AddAction(async () =>
            {
                Status = "";
                CanSend = true;
                if (result == 1 || result == 6)
                {
                    await MB.Show(App.StringResourcesService["zoneEdited"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information, ui);
                    Close();
                }
                else
                    await MB.Show($"{App.StringResourcesService["zoneNotEdited"]}. {App.StringResourcesService["error"]}: {error}", App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, ui);
            });
        }

        public void Save()
        {
            if (!CanSend)
                return;
            if (string.IsNullOrWhiteSpace(ZoneName))
                MB.Show(App.StringResourcesService["nameEmpty"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, ui);
            else
            {
                // SectionId is converted to int for the request, while ZoneId is sent as it is.
                devCommandId = App.RequestService.SetDeviceZone(Device.Id, (int)SectionId, ZoneId, ZoneName, IsDelay);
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
            ui?.Close();
        }

        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
    }
}
