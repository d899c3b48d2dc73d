/*
 * Edits the Surgard binding of one device: whether it is used, and with which IP, port and
 * account. The constructor offers two statuses, asks the server for the current binding and
 * remembers the request id. Replies from the response service are matched against the ids stored
 * for get, set and delete. Save sends a set for the used status and a delete otherwise. The set or
 * delete reply then closes the window whatever its result, and Close detaches the handler through
 * Dispose.
 */
using ArmCross.Interfaces;
using ArmCross.Models;
using ArmCross.Models.IdEntryModel;
using ArmCross.Services.ResponseService;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace ArmCross.ViewModels
{
    public class SurgardViewModel : ViewModelBase, IDisposable
    {
        #region Fields
        private int port;
        private int account;
        private string ip;
        private uint deviceId;
        #endregion

        #region Properties
        public int Port { get => port; set => this.RaiseAndSetIfChanged(ref port, value); }
        public int Account { get => account; set => this.RaiseAndSetIfChanged(ref account, value); }
        public string Ip { get => ip; set => this.RaiseAndSetIfChanged(ref ip, value); }
        public uint DeviceId { get => deviceId; set => this.RaiseAndSetIfChanged(ref deviceId, value); }

        /// <summary>
        /// CanSelectStatuses, CanEdit and CanSave are set both by status selection and by server
        /// replies; an error in the get reply turns all three off.
        /// </summary>
        private bool canSelectStatuses;
        public bool CanSelectStatuses { get => canSelectStatuses; set => this.RaiseAndSetIfChanged(ref canSelectStatuses, value); }

        private bool canEdit;
        public bool CanEdit { get => canEdit; set => this.RaiseAndSetIfChanged(ref canEdit, value); }
        private bool canSave;
        public bool CanSave { get => canSave; set => this.RaiseAndSetIfChanged(ref canSave, value); }

        public bool AddNew { get; set; } = false;

        private ObservableCollection<IdListEntryModel> statuses;
        public ObservableCollection<IdListEntryModel> Statuses { get => statuses; set => this.RaiseAndSetIfChanged(ref statuses, value); }
        private IdListEntryModel selectedStatus;
        public IdListEntryModel SelectedStatus
        {
            get => selectedStatus;
            set
            {
                // Status 0 enables editing of the binding fields, and any other status disables
                // it; status selection stays enabled in both cases. value must not be null, since
                // its Id is read first.
                if (value.Id == 0)
                {
                    CanSelectStatuses = true;
                    CanEdit = true;
                }
                else
                {
                    CanSelectStatuses = true;
                    CanEdit = false;
                }
                this.RaiseAndSetIfChanged(ref selectedStatus, value);
            }
        }

        #endregion

        #region CommandAnswers
        /// <summary>
        /// Request ids returned by the request service. A reply is handled only when its Id equals
        /// the one stored for its query, so replies to other requests are ignored.
        /// </summary>
        private uint setResp = 0;
        private uint delResp = 0;
        private uint getResp = 0;
        #endregion

        public SurgardViewModel(uint deviceId)
        {
            DeviceId = deviceId;

            Statuses = new ObservableCollection<IdListEntryModel>();
            // Id 0 is the used status and Id 1 the unused one; Save and the get reply rely on
            // these two ids.
            Statuses.Add(new IdListEntryModel() { Id = 0, Name = App.StringResourcesService["usedBy"] });
            Statuses.Add(new IdListEntryModel() { Id = 1, Name = App.StringResourcesService["notUsed"] });

            // Starts as used, with editing enabled, until the get reply says otherwise.
            SelectedStatus = Statuses.First();

            // Subscribed before the request is sent, so the reply cannot arrive before the handler
            // is attached.
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;

            getResp = App.RequestService.GetSurgard(DeviceId);
            CanSave = true;
        }

        private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
        {
            try
            {
                switch (response.Query)
                {
                    case "SURGARD_ARM_GET":
                        if (response.Id == getResp)
                        {
                            // A result above zero carries a binding: its fields are parsed from
                            // the raw packet and editing is enabled, and the status stays at used.
                            if (response.Result > 0)
                            {
                                var m = Models.SurgardModel.SurgardModel.ParseModel(packet);
                                Ip = m.Ip;
                                Port = m.Port;
                                Account = m.Account;

                                CanSelectStatuses = true;
                                CanEdit = true;
                            }
                            else if (response.Result == -200 || response.Result == 0)
                            {
                                // A result of -200 or 0 is treated as no binding: the status moves
                                // to unused and the fields are locked, but saving stays allowed.
                                CanSelectStatuses = true;
                                CanEdit = false;

                                SelectedStatus = Statuses.FirstOrDefault(s => s.Id == 1);
                            }
                            else
                            {
                                // Any other result locks the whole form, including Save, and
                                // reports the error text from ErrorHandler.
                                CanSelectStatuses = false;
                                CanEdit = false;
                                CanSave = false;

                                SelectedStatus = Statuses.FirstOrDefault(s => s.Id == 1);
                                App.ShellService.AddAction(() =>
                                    MB.Show($"{App.StringResourcesService["unableConfSurgard"]}. {App.StringResourcesService["error"]}: {Utils.ErrorHandler.ErrorHandler.GetErrorMessage(response.Result)}",
                                        App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error));
                            }
                        }
                        break;

                    case "SURGARD_ARM_DEL":
                        if (response.Id == delResp)
                        {
                            // Success and failure both close the window after posting their
                            // message. The message box is not awaited, so Close runs right away.
                            if (response.Result > 0)
                            {
                                App.ShellService.AddAction(() =>
                                {
                                    _ = MB.Show(App.StringResourcesService["surgardBindingDeleted"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information);
                                    Close();


                                });
                            }
                            else
                            {
                                App.ShellService.AddAction(() =>
                               {
                                   var d = MB.Show(App.StringResourcesService["surgardBindingNotDeleted"] + ": " + Utils.ErrorHandler.ErrorHandler.GetErrorMessage(response.Result), App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                                   Close();
                               });
                            }
                        }
                        break;

                    case "SURGARD_ARM_SET":
                        // Same pattern as the delete reply: a message, then Close, whether or not
                        // the set succeeded.
                        if (response.Id == setResp)
                        {
                            if (response.Result > 0)
                            {
                                App.ShellService.AddAction(() =>
                                {
                                    MB.Show(App.StringResourcesService["surgardBindingAdded"], App.StringResourcesService["successfully"], MessageBoxButton.OK, MessageBoxImage.Information);
                                    Close();
                                });
                            }
                            else
                            {
                                App.ShellService.AddAction(() =>
                                {
                                    var d = MB.Show(App.StringResourcesService["surgardBindingNotAdded"] + ": " + Utils.ErrorHandler.ErrorHandler.GetErrorMessage(response.Result), App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                                    Close();
                                });
                            }
                        }
                        break;
                }
            }
            catch(Exception ex) { App.LogService.Print(ex); }
        }

        public void Save()
        {
            // Status 0 sends the IP, port and account as the binding; any other status, or none,
            // deletes it. CanSave is cleared so the request is not sent twice while the reply is
            // pending.
            if (SelectedStatus?.Id == 0)
            {
                setResp = App.RequestService.SetSurgard(DeviceId, Ip, Port, Account);
            }
            else
            {
                delResp = App.RequestService.DelSurgard(DeviceId);
            }
            CanSave = false;
        }
        public void Close()
        {
            // Dispose runs first, so the handler is detached even when no window is attached.
            Dispose();
            if (UserControl is not null)
                (UserControl as Views.SurgardWindow).Close();
        }

        public void Dispose()
        {
            // Only detaches the response handler; until this runs, the response service keeps a
            // reference to this view model and keeps calling it.
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
    }
}
