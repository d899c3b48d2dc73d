/*
 * View model for sending a USSD request string to one device and reporting the reply. The request
 * text and the chosen operator command stay in step: typing text selects a matching command, and
 * picking a command fills the text. Send issues a device command and records its request id. A
 * COMMAND_SET response with that id yields a command id, whose result is then fetched through
 * App.CommandService. A later EVENT for this device with the expected class, reason and detector
 * carries the answer text. The isSended flag blocks overlapping sends and is cleared on each
 * failure or answer, and Dispose unhooks the response handler.
 */
using ArmCross.Models;
using ArmCross.Models.UssdCommandModel;
using ArmCross.Utils.CustomControls;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ReactiveUI;
using System;
using System.Collections.ObjectModel; 
using System.Linq;

namespace ArmCross.ViewModels
{
    internal class USSDSenderViewModel : ViewModelBase, IDisposable
    {
        private string ussdRequest;
        public string USSDRequest { get => ussdRequest; set
            {
                // If several commands share the text, the last match wins; no match sets the
                // selection to null. The backing field is written directly, so the SelectedCommand
                // setter, which rewrites ussdRequest, is not re-entered. Its notice is raised
                // below instead. When Commands is null, as after the single-argument constructor,
                // the lookup is skipped.
                if (Commands != null && Commands.Count > 0)
                {
                    UssdCommandModel sel = null;
                    foreach (UssdCommandModel cmd in Commands)
                    {
                        if (cmd.Command == value)
                        {
                            sel = cmd;
                        }
                    }
                    selectedCommand = sel;
                }
                this.RaiseAndSetIfChanged(ref ussdRequest, value);
                this.RaisePropertyChanged(nameof(SelectedCommand));
            } 
        }
        private uint deviceId;
        public uint DeviceId { get => deviceId; set => this.RaiseAndSetIfChanged(ref deviceId, value); }
        private ObservableCollection<UssdCommandModel> commands;
        public ObservableCollection<UssdCommandModel> Commands { get => commands; set => this.RaiseAndSetIfChanged(ref commands, value); }

        private UssdCommandModel selectedCommand;
        public UssdCommandModel SelectedCommand { 
            get => selectedCommand; 
            set
            {
                // Writes the field rather than the property, so the command lookup in the
                // USSDRequest setter does not run again.
                ussdRequest = value.Command;
                this.RaiseAndSetIfChanged(ref selectedCommand, value);
                this.RaisePropertyChanged(nameof(USSDRequest));
            }
        }
        private string operatorName;
        public string OperatorName { get => operatorName; set => this.RaiseAndSetIfChanged(ref operatorName, value); }

        private string status;
        public string Status { get => status; set => this.RaiseAndSetIfChanged(ref status, value); }
        /// <summary>
        /// requestId ties a COMMAND_SET response to the latest Send, and commandId keeps the id the
        /// server returned for that command.
        /// </summary>
        private uint requestId = 0;
        private bool isSended = false;
        private int commandId = 0;
        private int commandResult = 0;
        public int CommandRes { 
            get => commandResult; 
            set 
            { 
                this.RaiseAndSetIfChanged(ref commandResult, value);
                // Result values 1 and 6 count as sent. Any other value shows its text from the
                // "status" dictionary and clears isSended so that the user can send again.
                if (value == 1 || value == 6)
                {
                    Status = App.StringResourcesService["ussdSended"];
                }
                else
                {
                    App.ShellService.AddAction(async () => await MB.Show($"{App.StringResourcesService["ussdNotSended"]}. {App.StringResourcesService["error"]}: {App.ClassesService.DictionaryValue("status", value)}", App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Views.USSDSenderWindow));
                    isSended = false;
                }
            } 
        }
        /// <summary>
        /// Finds the operator by PLMN, builds its command list and preselects the balance command
        /// when one exists. An unknown PLMN leaves the list empty and shows the undefined operator
        /// name.
        /// </summary>
        public USSDSenderViewModel(uint deviceId, string plmn)
        {
            DeviceId = deviceId;
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            Status = "";
            Commands = new ObservableCollection<UssdCommandModel>();
            MobileOperatorModel oper = App.ConfigurationService.MobileOperators.FirstOrDefault(o => o.PLMN == plmn);
            if (oper != null)
            {
                OperatorName = oper.Name;
                GetCommandsFromOperator(oper);
                UssdCommandModel sel = Commands.FirstOrDefault(c => c.Command == oper.GetBalance);
                if (sel != null)
                    SelectedCommand = sel;
            }
            else OperatorName = App.StringResourcesService["undefinedN"];
        }
        /// <summary>
        /// This constructor creates no command collection, so Commands stays null and USSDRequest
        /// skips its lookup.
        /// </summary>
        public USSDSenderViewModel(uint deviceId)
        {
            DeviceId = deviceId;
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            Status = "";
            OperatorName = App.StringResourcesService["undefinedN"];
        }
        private void GetCommandsFromOperator(MobileOperatorModel oper)
        {
            // Only non-null operator strings become commands. The list therefore holds zero to
            // three entries, in the order balance, number, tariff.
            if (oper.GetBalance != null) Commands.Add(new UssdCommandModel() { Name = App.StringResourcesService["balance"], Command = oper.GetBalance });
            if (oper.GetNumber != null) Commands.Add(new UssdCommandModel() { Name = App.StringResourcesService["number"], Command = oper.GetNumber });
            if (oper.GetTariff != null) Commands.Add(new UssdCommandModel() { Name = App.StringResourcesService["rate"], Command = oper.GetTariff });
        }
        private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
        {
            try
            {
                switch (response.Query)
                {
                    case ("COMMAND_SET"):
                        {
                            // Responses to other requests share this handler and are ignored.
                            if (response.Id == requestId)
                            {
                                // A positive Result is the command id. Zero or a negative value is
                                // an error code that is passed to ErrorHandler for its message.
                                if (response.Result > 0)
                                {
                                    commandId = response.Result;
                                    // The callback assigns CommandRes, whose setter runs the sent
                                    // or failed handling.
                                    App.CommandService.GetCommandResult(commandId, (CommandResult t) => CommandRes = t.Result);
                                    App.ShellService.AddAction(() => Status = App.StringResourcesService["commandSendingToDevice"]);
                                }
                                else
                                {
                                    App.ShellService.AddAction(() => MB.ShowAsync($"{App.StringResourcesService["ussdNotSended"]}. {App.StringResourcesService["error"]}: {Utils.ErrorHandler.ErrorHandler.GetErrorMessage(response.Result)}", App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error));
                                    isSended = false;
                                }
                            }
                        }
                        break;
                    case ("EVENT"):
                        {
                            EventModel evt = EventModel.ParseModel(packet);
                            // Only events with exactly these class, reason and detector values,
                            // for this device, are treated as the USSD answer.
                            if (evt.Class == 7 && evt.Reason == 8 && (evt.Detector == 28 || evt.Detector == 29 || evt.Detector == 21) && evt.DeviceId == DeviceId)
                            {
                                // Matching events that arrive while no send is pending are
                                // dropped.
                                if (isSended)
                                {
                                    if (evt.JData != null && evt.JData.Text != null)
                                        App.ShellService.AddAction(() => MB.ShowAsync(App.StringResourcesService["answer"] + ": " + evt.JData.Text, App.StringResourcesService["answer"], MessageBoxButton.OK, MessageBoxImage.Information));
                                    else App.ShellService.AddAction(() => MB.ShowAsync(App.StringResourcesService["answerEmpty"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error));
                                    Status = "";
                                    isSended = false;
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from parsing or handling are logged and not rethrown, so the response
                // service's other subscribers are unaffected by them.
                App.LogService.Print(ex);
            }
        }
        public void Send()
        {
            // A second Send while one is pending does nothing.
            if (!isSended)
            {
                if (!string.IsNullOrWhiteSpace(USSDRequest))
                {
                    // The flag is set before the request is issued, so a repeated call cannot
                    // start a second send.
                    isSended = true;
                    requestId = App.RequestService.DeviceCommand(DeviceId, new CommandInfoForSendingModel<CommandParameterModel<string>>(new CommandParameterModel<string>(USSDRequest)));
                    Status = App.StringResourcesService["commandSendingToServer"];
                }
                else MB.ShowAsync(App.StringResourcesService["requestEmpty"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Unhooks the response handler before closing the attached window; with no view attached,
        /// only the unhooking happens.
        /// </summary>
        public void Close()
        {
            Dispose();
            if (UserControl != null)
                (UserControl as Views.USSDSenderWindow).Close();
        }
        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
    }
}
