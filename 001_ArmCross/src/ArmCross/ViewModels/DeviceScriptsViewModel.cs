/*
 * Shows and edits the scripts attached to one device, keeping the list in step with server
 * responses. The constructor subscribes ResponseService_AfterResponseHandled and requests the
 * device's scripts. Replies to requests sent here are matched by query name and by the command id
 * the request returned, while script add, update and remove notices are applied through queued
 * shell actions. Deleting takes two steps: a SCRIPT_DEL reply carries a command id, and the final
 * result of that command is written to CommandDelRes or CommandAllDelRes. Bulk deletion walks
 * Zones one request at a time, driven by removal notices or a one-shot timer, and Dispose detaches
 * the handler.
 */
using ArmCross.Models;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.ErrorHandler;
using ArmCross.ViewModels;
using ArmCross.Views;
using Avalonia.Controls;
using DynamicData;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Timers;

namespace ArmCross.ViewModels
{
    public class DeviceScriptsViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Replaced as a whole by the SCRIPTS reply, then changed in place by the add, update and
        /// remove notices.
        /// </summary>
        private ObservableCollection<DeviceScriptModel> scripts;
        public ObservableCollection<DeviceScriptModel> Scripts
        {
            get => scripts;
            set => this.RaiseAndSetIfChanged(ref scripts, value);
        }

        private DeviceScriptModel selectedDeviceScript;
        public DeviceScriptModel SelectedDeviceScript
        {
            get => selectedDeviceScript;
            set => this.RaiseAndSetIfChanged(ref selectedDeviceScript, value);
        }

        /// <summary>
        /// The setter also pushes the value to the attached DeviceScriptsWindow, so it may only be
        /// set once UserControl holds that window.
        /// </summary>
        private bool isUidVisible;
        public bool IsUidVisible
        {
            get => isUidVisible;
            set
            {
                this.RaiseAndSetIfChanged(ref isUidVisible, value);
                (UserControl as DeviceScriptsWindow).SetUidVisibility(value);
            }
        }

        /// <summary>
        /// While true, SCRIPT_DEL results go to CommandAllDelRes instead of CommandDelRes, and each
        /// removal notice starts the next bulk delete. RemoveAllScripts sets it and DeleteCommand
        /// clears it when the run ends.
        /// </summary>
        private bool canDeleteAllScripts = false;
        public bool CanDeleteAllScripts
        {
            get => canDeleteAllScripts;
            set => this.RaiseAndSetIfChanged(ref canDeleteAllScripts, value);
        }

        /// <summary>
        /// A one-shot 10-second timer for bulk deletion. If no removal notice stops it first, it
        /// advances the run to the next zone.
        /// </summary>
        public Timer timer;
        private ObservableCollection<ZoneModel> zones;
        public ObservableCollection<ZoneModel> Zones
        {
            get => zones;
            set => this.RaiseAndSetIfChanged(ref zones, value);
        }

        /// <summary>
        /// Index of the next zone in Zones to delete. DeleteCommand increments it right after
        /// sending, so during a run ZoneInd-1 is the zone whose request is in flight.
        /// </summary>
        int zoneInd;
        public int ZoneInd
        {
            get
            {
                return zoneInd;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref zoneInd, value);
            }
        }

        int zoneResponsed;
        public int ZoneResponsed
        {
            get => zoneResponsed;
            set => this.RaiseAndSetIfChanged(ref zoneResponsed, value);
        }

        /// <summary>
        /// Names of the zones whose bulk delete ended with a failing status, listed together when
        /// the run ends.
        /// </summary>
        private ObservableCollection<string> errors;
        public ObservableCollection<string> Errors
        {
            get => errors;
            set => this.RaiseAndSetIfChanged(ref errors, value);
        }

        public DeviceModel Device { get; set; }
        public string Title { get; set; }

        /// <summary>
        /// Command ids returned by the request service, used to pick out the replies to this view's
        /// own requests.
        /// </summary>
        uint scriptsResponseCommandId;
        uint delCommandId;
        /// <summary>
        /// Id taken from a positive SCRIPT_DEL result and passed to GetCommandResult to fetch the
        /// command's final status.
        /// </summary>
        int delCommandResultId;

        int commandDelRes;
        public int CommandDelRes
        {
            get
            {
                return commandDelRes;
            }

            // Receives the final status of a single delete. Statuses 1 and 6 count as success, and
            // any other value is shown with its text from the "status" dictionary.
            set
            {
                commandDelRes = value;
                if (value == 1 ||
                    value == 6)
                {
                    App.ShellService.AddAction(() =>
                        MessageBoxControl.MB.Show(
                                App.StringResourcesService["scriptDeleted"],
                                App.StringResourcesService["successfully"],
                                MessageBoxButton.OK, MessageBoxImage.Information,
                                UserControl as DeviceScriptsWindow));
                }
                else
                {
                    App.ShellService.AddAction(() =>
                        MessageBoxControl.MB.Show(App.StringResourcesService["scriptNotDeleted"] + ": "
                                                  + App.ClassesService.DictionaryValue("status", value)
                            , App.StringResourcesService["error"],
                            MessageBoxButton.OK, MessageBoxImage.Error,
                            UserControl as DeviceScriptsWindow));
                }
            }
        }

        int commandAllDelRes;
        public int CommandAllDelRes
        {
            get
            {
                return commandAllDelRes;
            }

            set
            {
                commandAllDelRes = value;
                // In bulk mode only failures are recorded; successes leave Errors as it is.
                if ( (value != 1) &&
                     (value != 6) )
                {
                    // ZoneInd was already incremented when the request went out. For example,
                    // after the request for Zones[0] it is 1, so Zones[0] is the zone that failed.
                    Errors.Add(Zones[ZoneInd-1].Name);
                }
            }
        }

        #region COMMANDS
        /// <summary>
        /// Receives every handled server response and picks out the ones this view cares about by
        /// Query. Any exception is logged so that one bad packet does not break the response
        /// pipeline.
        /// </summary>
        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            try
            {
                switch (response.Query)
                {
                    case "SCRIPTS":
                        if (response.Id == scriptsResponseCommandId)
                        {
                            // A positive Result means the packet holds the script list. Otherwise
                            // the list is emptied and an error is shown, but only if the window is
                            // attached.
                            if (response.Result > 0)
                            {
                                Scripts = new ObservableCollection<DeviceScriptModel>(DeviceScriptModel.ParseModels(packet));
                                foreach (DeviceScriptModel script in Scripts)
                                {
                                    // Each parsed script looks up its zone name in the device
                                    // model.
                                    script.SetZoneName(Device);
                                }
                            }
                            else
                            {
                                Scripts = new ObservableCollection<DeviceScriptModel>();
                                App.ShellService.AddAction(() =>
                                {
                                    if ((UserControl != null) && (UserControl is DeviceScriptsWindow))
                                        MessageBoxControl.MB.Show(App.StringResourcesService["errorWhileReceiveScripts"] + ": " + ErrorHandler.GetErrorMessage(response.Result),
                                            App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error,
                                            UserControl as DeviceScriptsWindow);
                                });
                            }

                            // Selects the first script so an item is selected once the list loads.
                            if (Scripts.Count != 0)
                            {
                                SelectedDeviceScript = Scripts.First();
                            }
                        }
                        break;

                    case "SCRIPT_DEL":
                        if (response.Id == delCommandId)
                        {
                            // In bulk mode a non-positive Result adds nothing to Errors, and the
                            // run moves on only when the timer fires.
                            if (CanDeleteAllScripts)
                            {
                                if (response.Result > 0)
                                {
                                    // A positive Result is the id of the server-side command, not
                                    // the final outcome, which arrives through the
                                    // GetCommandResult callback.
                                    delCommandResultId = response.Result;
                                    App.CommandService.GetCommandResult(delCommandResultId, (t) => CommandAllDelRes = t.Result);
                                }
                            }
                            else
                            {
                                if (response.Result > 0)
                                {
                                    delCommandResultId = response.Result;
                                    App.CommandService.GetCommandResult(delCommandResultId, (t) => CommandDelRes = t.Result);
                                }
                                else
                                {
                                    App.ShellService.AddAction(() =>
                                    {
                                        if ((UserControl != null) && (UserControl is DeviceScriptsWindow))
                                            MessageBoxControl.MB.Show($"{App.StringResourcesService["deleteScriptRequestNotSended"]}. {App.StringResourcesService["error"]}: {ErrorHandler.GetErrorMessage(response.Result)}",
                                                App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error,
                                                UserControl as DeviceScriptsWindow);
                                    });
                                }
                            }
                        }
                        break;

                    case "DEVICE_SCRIPT_RMV":
                        // Removal notices are applied whoever requested the removal, so deletions
                        // made elsewhere also show up here.
                        App.ShellService.AddAction(() =>
                        {
                            DeviceScriptRmvModel rmvModel = DeviceScriptRmvModel.ParseModel(packet);
                            DeviceScriptModel scriptToRmv = Scripts.FirstOrDefault(s => s.Id == rmvModel.ScriptId);
                            if (scriptToRmv != null)
                                Scripts.Remove(scriptToRmv);

                            // During a bulk run the removal notice confirms the current zone.
                            // Stopping the timer first keeps its timeout from sending a second
                            // request for the next zone.
                            if (CanDeleteAllScripts)
                            {
                                timer.Stop();
                                DeleteCommand();
                            }
                        });
                        break;

                    case "DEVICE_SCRIPT_ADD":
                        App.ShellService.AddAction(() =>
                        {
                            var newModel = DeviceScriptModel.ParseModel(packet);
                            newModel.SetZoneName(Device);
                            // Adds the parsed script with its zone name filled in and selects it.
                            Scripts.Add(newModel);   // Обновить добавленную запись

                            // Set newModel in script list
                            if (newModel != null)
                                SelectedDeviceScript = newModel;
                        });
                        break;

                    case "DEVICE_SCRIPT_UPD":
                        App.ShellService.AddAction(() =>
                        {
                            var updForScript = DeviceScriptModel.ParseModel(packet);
                            // An update is applied as remove plus append, so the changed script
                            // moves to the end of the list and becomes selected.
                            var scriptToReplace = Scripts.FirstOrDefault(s => s.Id == updForScript.Id);
                            if (scriptToReplace != null)
                                Scripts.Remove(scriptToReplace);
                            updForScript.SetZoneName(Device);
                            Scripts.Add(updForScript);   // Обновить обновленную запись))

                            // Set newModel in script list
                            if (updForScript != null)
                                SelectedDeviceScript = updForScript;
                        });
                        break;
                }
            }
            catch (Exception e)
            {
                App.LogService.Print(e);
            }
        }
        #endregion

        /// <summary>
        /// Title uses the "scriptsOfDeviceX" resource as a format string with the device name.
        /// </summary>
        public DeviceScriptsViewModel(DeviceModel device)
        {
            this.Device = device;
            Title = string.Format(App.StringResourcesService["scriptsOfDeviceX"], Device.Name);

            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            // The returned id is what the SCRIPTS reply must carry to be accepted.
            scriptsResponseCommandId = App.RequestService.GetDeviceScripts(device.Id);

            // Hides the UID on the first change of UserControl, when the window is attached, then
            // unsubscribes so later changes leave the user's choice alone.
            this.UserControlChanged += DeviceScriptsViewModel_UserControlChanged;

            // AutoReset false makes each Start arm a single Elapsed event.
            timer = new Timer(10000) { AutoReset = false };
            timer.Elapsed += Timer_Elapsed;
        }

        private void DeviceScriptsViewModel_UserControlChanged(object? sender, EventArgs e)
        {
            IsUidVisible = false;
            this.UserControlChanged -= DeviceScriptsViewModel_UserControlChanged;
        }

        /// <summary>
        /// Opens the script library as a dialog over this window, sharing the live Scripts
        /// collection so the library can see what is already bound.
        /// </summary>
        public void BindScript()
        {
            ScriptsLibraryWindow window = new ScriptsLibraryWindow()
            {
                DataContext = new ScriptsLibraryViewModel(Device, Scripts),
            };
            window.ShowDialog(UserControl as DeviceScriptsWindow);
        }

        /// <summary>
        /// Same dialog as BindScript, but preloaded with the selected script; without a selection
        /// only a warning is shown.
        /// </summary>
        public void EditScript()
        {
            if (SelectedDeviceScript != null)
            {
                ScriptsLibraryWindow dialog = new ScriptsLibraryWindow()
                {
                    DataContext = new ScriptsLibraryViewModel(Device, Scripts, SelectedDeviceScript),
                };
                dialog.ShowDialog(UserControl as DeviceScriptsWindow);
            }
            else
                MessageBoxControl.MB.Show(App.StringResourcesService["selectScript"], App.StringResourcesService["warning"],
                    MessageBoxButton.OK, MessageBoxImage.Exclamation, UserControl as DeviceScriptsWindow);
        }

        /// <summary>
        /// Deletion needs a selected script, a device for which NotArmed is true, and a Yes
        /// confirmation. The request names the script's zone id, not the script id.
        /// </summary>
        public async void RemoveScript()
        {
            if (SelectedDeviceScript != null)
            {
                if (Device.NotArmed)
                {
                    if (await MessageBoxControl.MB.Show(string.Format(App.StringResourcesService["qRealyDeleteScriptFromRelay"], SelectedDeviceScript.ZoneName),
                                                        App.StringResourcesService["confirmation"],
                                                        MessageBoxButton.YesNo, MessageBoxImage.Question, UserControl as DeviceScriptsWindow) == MessageBoxResult.Yes)
                    {
                        // Only the id is stored here. The outcome arrives later as a SCRIPT_DEL
                        // reply and then as CommandDelRes.
                        delCommandId = App.RequestService.DelDeviceScript(Device.Id, SelectedDeviceScript.ZoneId);
                    }
                }
                else
                    MessageBoxControl.MB.Show(App.StringResourcesService["disarmDeviceBeforeDeleteScript"],
                                                      App.StringResourcesService["error"],
                                                      MessageBoxButton.OK,
                                                      MessageBoxImage.Error,
                                                      UserControl as DeviceScriptsWindow);
            }
            else
                MessageBoxControl.MB.Show(App.StringResourcesService["scriptNotSelected"], App.StringResourcesService["error"],
                                                  MessageBoxButton.OK, MessageBoxImage.Error, UserControl as DeviceScriptsWindow);
        }

        /// <summary>
        /// Starts a bulk delete over every zone whose Detector equals 13 in all device sections,
        /// after the same NotArmed check and a confirmation.
        /// </summary>
        public async void RemoveAllScripts()
        {
            if (Device.NotArmed)
            {
                if (await MessageBoxControl.MB.Show(string.Format(App.StringResourcesService["removeAllScripts"] + "?"),
                                                        App.StringResourcesService["confirmation"],
                                                        MessageBoxButton.YesNo, MessageBoxImage.Question, UserControl as DeviceScriptsWindow) == MessageBoxResult.Yes)
                {
                    // Set before the first request so that its SCRIPT_DEL reply is routed to the
                    // bulk path.
                    CanDeleteAllScripts = true;
                    Zones = new ObservableCollection<ZoneModel>();
                    Errors = new ObservableCollection<string>();
                    // DynamicData's Add extension appends every zone in the sequence.
                    Zones.Add(Device.Sections.SelectMany(s => s.Zones.Where(z => z.Detector == 13)));
                    ZoneInd = 0;
                    DeleteCommand();
                }
            }
            else
                MessageBoxControl.MB.Show(App.StringResourcesService["disarmDeviceBeforeDeleteScript"],
                                                  App.StringResourcesService["error"],
                                                  MessageBoxButton.OK,
                                                  MessageBoxImage.Error,
                                                  UserControl as DeviceScriptsWindow);
        }

        /// <summary>
        /// Runs when no removal notice arrived within 10 seconds, giving up on waiting and moving
        /// to the next zone.
        /// </summary>
        private void Timer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            DeleteCommand();
        }

        /// <summary>
        /// Advances the bulk run one step: sends the delete for Zones[ZoneInd] and arms the timer,
        /// or ends the run with a summary once the index reaches Count. With 3 zones, the calls
        /// send for indexes 0, 1 and 2, and the fourth call sees 3 == Count and reports.
        /// </summary>
        public void DeleteCommand()
        {
            if (ZoneInd < Zones.Count)
            {
                delCommandId = App.RequestService.DelDeviceScript(Device.Id, Zones[ZoneInd++].Id);
                timer.Start();
            }
            else
            {
                // Failed zones are joined with commas into one message; otherwise a single success
                // message is shown.
                if (Errors.Count != 0)
                {
                    string result = App.StringResourcesService["error"] + ": " + string.Join(",", Errors);
                    App.ShellService.AddAction(() =>
                            MessageBoxControl.MB.Show(
                                    result,
                                    App.StringResourcesService["error"],
                                    MessageBoxButton.OK, MessageBoxImage.Information,
                                    UserControl as DeviceScriptsWindow));
                }
                else
                {
                    App.ShellService.AddAction(() =>
                            MessageBoxControl.MB.Show(
                                    App.StringResourcesService["allScriptsDone"],
                                    App.StringResourcesService["successfully"],
                                    MessageBoxButton.OK, MessageBoxImage.Information,
                                    UserControl as DeviceScriptsWindow));
                }

                // Clearing the flag returns later SCRIPT_DEL replies and removal notices to
                // single-delete handling.
                CanDeleteAllScripts = false;
            }
        }

        /// <summary>
        /// Detaches the response handler before closing, so no replies are handled for a closed
        /// window.
        /// </summary>
        public void Close()
        {
            Dispose();
            if ((UserControl != null) && (UserControl is DeviceScriptsWindow))
                (UserControl as DeviceScriptsWindow).Close();
        }

        /// <summary>
        /// Removes the only subscription this class makes to App.ResponseService. Without it the
        /// service keeps calling the handler and holds a reference to this view model.
        /// </summary>
        public void Dispose()
        {
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
        }
    }
}
