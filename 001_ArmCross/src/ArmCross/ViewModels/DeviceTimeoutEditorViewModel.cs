/*
 * Edits one device's timeout. The constructor subscribes to server responses and requests the
 * current value, and a DEVICE_GET_TIMEOUT reply for the same device fills DeviceTimeout. Save
 * sends the new value, and the DEVICE_SET_TIMEOUT reply shows the outcome and closes the editor on
 * success. Close calls Dispose to detach the handler, then closes ui if it is set.
 */
using ArmCross.Models;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.ViewModels;
using ArmCross.Views;
using DynamicData;
using ReactiveUI;
using System;

namespace ArmCross.ViewModels
{
    internal class DeviceTimeoutEditorViewModel : ViewModelBase, IDisposable
    {
        private uint deviceTimeout;

        /// <summary>
        /// The window to close on Close; it is assigned from outside, and Close skips it when null.
        /// </summary>
        public DeviceTimeoutEditorWindow ui { get; set; }

        public uint DeviceTimeout
        {
            get => deviceTimeout;
            set => this.RaiseAndSetIfChanged(ref deviceTimeout, value);
        }

        public uint DeviceId { get; set; }

        /// <summary>
        /// Holds the id of the latest request, first the load and then each save; the
        /// DEVICE_SET_TIMEOUT reply must carry it.
        /// </summary>
        private uint requestId;

        /// <summary>
        /// True while a save is waiting for its reply, so Save sends no second request. The reply
        /// clears it whether the save succeeded or failed.
        /// </summary>
        private bool isSended;

        public DeviceTimeoutEditorViewModel(uint deviceId)
        {
            DeviceId = deviceId;

            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            requestId = App.RequestService.LoadDeviceTimeout(DeviceId);
            isSended = false;
        }

        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            try
            {
                switch (response.Query)
                {
                    case "DEVICE_SET_TIMEOUT":
                        if (response.Id == requestId)
                        {
                            // On success the message and the close are queued as two separate
                            // shell actions.
                            if (response.Result > 0)
                            {
                                App.ShellService.AddAction(() =>
                                   MessageBoxControl.MB.ShowAsync(App.StringResourcesService["timeoutChanged"],
                                            App.StringResourcesService["successfully"],
                                            MessageBoxButton.OK, MessageBoxImage.Information));

                                isSended = false;
                                App.ShellService.AddAction(Close);
                            }
                            else
                            {
                                App.ShellService.AddAction(() =>
                                   MessageBoxControl.MB.ShowAsync(App.StringResourcesService["timeoutNotChanged"] + $". {App.StringResourcesService["error"]}: {ErrorHandler.GetErrorMessage(response.Result)}"
                                        , App.StringResourcesService["error"],
                                        MessageBoxButton.OK, MessageBoxImage.Error));
                                // After a failure the flag is cleared so the user can fix the
                                // value and save again, with the editor still open.
                                isSended = false;
                            }
                        }
                        break;

                    case "DEVICE_GET_TIMEOUT":
                        if (response.Id == response.Id)
                        {
                            if (response.Result > 0)
                            {
                                var model = DeviceTimeoutModel.ParseModel(packet);
                                // The timeout is taken only when the packet is for this editor's
                                // device.
                                if (model.DeviceId == DeviceId)
                                {
                                    DeviceTimeout = model.Timeout;
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                App.LogService.Print(ex);
            }
        }

        /// <summary>
        /// Values above 300 need a Yes confirmation before sending; 301 asks, while 300 and below
        /// are sent at once. Answering No leaves isSended false so Save can be tried again.
        /// </summary>
        public async void Save()
        {
            if (!isSended)
            {
                if (DeviceTimeout > 300)
                {
                    if ((await MessageBoxControl.MB.Show(App.StringResourcesService["qRealySetTimeoutMoreThan300"], App.StringResourcesService["confirmation"],
                            MessageBoxButton.YesNo, MessageBoxImage.Warning)) == MessageBoxResult.Yes)
                    {
                        requestId = App.RequestService.SaveDeviceTimeout(DeviceId, DeviceTimeout);
                        isSended = true;
                    }
                    else
                        return;
                }
                else
                {
                    requestId = App.RequestService.SaveDeviceTimeout(DeviceId, DeviceTimeout);
                    isSended = true;
                }
            }
        }

        /// <summary>
        /// Dispose runs first so that no reply is handled after the window closes.
        /// </summary>
        public void Close()
        {
            Dispose();
            if (ui != null)
                ui.Close();
        }

        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
    }
}
