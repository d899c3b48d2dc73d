/*
 * Controls one switch zone of a device: it sends state and mode commands and tracks whether the
 * zone is in script mode or manual mode. The constructor reads the current mode from the zone's
 * affects. Each command goes through the request service with its id kept in setId, and the
 * COMMAND_SET reply leads to a command-result lookup that lands in CommandRes. The waiting flag
 * allows one command in flight at a time. counter and respCounter limit state commands to
 * Switch.Size confirmed ones.
 */
using ArmCross.Models;
using ArmCross.Services.ResponseService;
using ReactiveUI;
using System;
using System.Linq;
using Avalonia.Controls;
using ArmCross.Utils.CustomControls.MessageBoxControl;

namespace ArmCross.ViewModels
{
    public class SwitchViewModel : ViewModelBase, IDisposable
    {
        #region Public Fields
        public string Title { get; set; }
        public SwitchModel Switch { get; set; }
        public DeviceModel Device { get; set; }
        public SectionModel Section { get; set; }
        public ZoneModel Zone { get; set; }

        private string name;
        public string Name { get => name; set => this.RaiseAndSetIfChanged(ref name, value); }


        public bool ScriptMode { get; set; }
        public bool ManualStatus { get; set; }
        #endregion

        #region Private
        private uint setId;
        private int commandRes;
        #endregion

        #region Private Fields
        int counter = 0;
        int respCounter = 0;
        bool waiting = false;
        #endregion

        #region Constructor
        public SwitchViewModel(DeviceModel device, SectionModel section, ZoneModel zone)
        {
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;

            Device = device;
            Section = section;
            Zone = zone;

            // A zone without switch data gets an empty model; SendSwitch applies its limit only
            // when Size is above zero.
            Switch = zone.SwitchData ?? new SwitchModel();
            Name = zone.Name;

            CompareCurrentMode();
            Title = App.StringResourcesService["scriptManage"];
        }

        private void CompareCurrentMode()
        {
            // The first affect with Class 5, Detector 13 and Reason 30 decides the mode. If any
            // such affect is active, manual mode is in force and ManualStatus follows the mode
            // value in the JSON text of the first match, which need not be the active one. If that
            // text holds neither mode 2 nor mode 3, ManualStatus keeps its default false. With no
            // match, or none active, script mode is assumed.
            var aff = Zone.Affects.FirstOrDefault(a => a.Class == 5 && a.Detector == 13 && a.Reason == 30);
            if (aff != null)
            {
                if (Zone.Affects.Any(a => a.Class == 5 && a.Detector == 13 && a.Reason == 30 && a.Active == 1))
                {
                    ScriptMode = false;
                    if (aff.JDataString.Contains("\"mode\":2"))
                        ManualStatus = false;
                    else if (aff.JDataString.Contains("\"mode\":3"))
                        ManualStatus = true;
                }
                else
                {
                    ScriptMode = true;
                    ManualStatus = false;
                }
            }
            else
            {
                ScriptMode = true;
                ManualStatus = false;
            }
        }
        #endregion

        #region Bidnings

        public int CommandRes
        {
            get => commandRes;
            set
            {
                this.RaiseAndSetIfChanged(ref commandRes, value);
                // Result 1 or 6 counts as confirmed and raises respCounter; any other value shows
                // its status text from the classes dictionary. Either way waiting is cleared, so
                // the next command can be sent.
                if (value == 1 || value == 6)
                {
                    respCounter++;
                    waiting = false;
                }
                else
                {
                    waiting = false;
                    App.ShellService.AddAction(async () => await MB.Show($"{App.StringResourcesService["commandNotSended"]}. {App.StringResourcesService["error"]}: {App.ClassesService.DictionaryValue("status", value)}", 
                        App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Views.SwitchWindow));
                }
            }
        }
        #endregion

        #region Event Handling
        private void ResponseService_AfterResponseHandled(VallalinEmptyResponseModel response, string packet)
        {
            switch (response.Query)
            {
                case "COMMAND_SET":
                    // Only the reply to the last command sent here is handled. A result above zero
                    // is the key for fetching the command's own result, which arrives through the
                    // callback into CommandRes. Zero or below means the command was not accepted.
                    if (setId == response.Id)
                    {
                        if (response.Result > 0)
                        {
                            App.CommandService.GetCommandResult(response.Result, t => CommandRes = t.Result);
                        }
                        else
                        {
                            waiting = false;
                            App.ShellService.AddAction(async () => await MB.Show($"{App.StringResourcesService["commandNotSended"]}. {App.StringResourcesService["error"]}: {Utils.ErrorHandler.ErrorHandler.GetErrorMessage(response.Result)}", 
                                App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Views.SwitchWindow));
                        }
                    }
                    break;
                default: break;
            }
        }
        #endregion

        #region Switch
        public void SendSwitch(byte sendValue)
        {
            // Before sending, the sent count is pulled back to the confirmed count, so failed
            // commands do not use up the limit. Example with Size 2: after one confirmed and one
            // failed command, counter 2 drops to respCounter 1, so one more send is allowed. After
            // two confirmed commands, counter 2 reaches Size and the call returns.
            if (!waiting && Switch.Size > 0 && counter > respCounter) counter = respCounter;
            if (Switch.Size > 0 && counter >= Switch.Size) return;
            // While a command is pending, further calls are dropped without sending.
            if (!waiting)
            {
                waiting = true;
                setId = App.RequestService.DeviceCommand(Device.Id, new { State = new { Section = Section.Id, Zone = Zone.Id, Value = sendValue } });
                counter++;
            }
        }

        public void ModeChanged()
        {
            // Script mode clears the manual state and its toggle and sends mode value 0; otherwise
            // value 2 is sent with ManualStatus false. Neither branch checks the Size limit, but
            // both add to counter.
            if (ScriptMode)
            {
                if (!waiting)
                {
                    App.ShellService.AddAction(() => ManualStatus = false);
                    // UserControl must contain a ToggleSwitch named ToggleSwitch.
                    var tSwitch = UserControl.FindControl<ToggleSwitch>("ToggleSwitch");
                    tSwitch.IsChecked = false;
                    waiting = true;
                    setId = App.RequestService.DeviceCommand(Device.Id, new { Mode = new { State = 1, Value = 0 } });
                    counter++;
                }
            }
            else
            {
                if (!waiting)
                {
                    waiting = true;
                    setId = App.RequestService.DeviceCommand(Device.Id, new { Mode = new { State = 1, Value = 2 } });
                    ManualStatus = false;
                    counter++;
                }
            }
        }

        public void ManualToggle()
        {
            if (ScriptMode)
            {
                // In script mode manual control is refused: the toggle is reset and an alert is
                // shown.
                App.ShellService.AddAction(() => ManualStatus = false);
                var tSwitch = UserControl.FindControl<ToggleSwitch>("ToggleSwitch");
                tSwitch.IsChecked = false;
                App.ShellService.AddAction(async () => await MB.Show(App.StringResourcesService["manualAlert"], App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error, UserControl as Views.SwitchWindow));
            }
            else
            {
                // Value 2 is sent when ManualStatus is false and 3 when it is true, the same
                // pairing CompareCurrentMode reads back from mode 2 and mode 3.
                if (!waiting && !ManualStatus)
                {
                    waiting = true;
                    setId = App.RequestService.DeviceCommand(Device.Id, new { Mode = new { State = 1, Value = 2 } });
                    counter++;
                }
                else if (!waiting && ManualStatus)
                {
                    waiting = true;
                    setId = App.RequestService.DeviceCommand(Device.Id, new { Mode = new { State = 1, Value = 3 } });
                    counter++;
                }
            }
        }
        #endregion
        
        public void Close()
        {
            Dispose();
            // Dispose detaches the reply handler before the window, if there is one, is closed.
            if (UserControl is not null && UserControl is Views.SwitchWindow) (UserControl as Views.SwitchWindow).Close();
        }

        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
    }
}
