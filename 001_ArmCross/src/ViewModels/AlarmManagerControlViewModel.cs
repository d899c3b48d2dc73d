/*
 * Keeps the alarm monitor's list in step with server responses and the user's roles, and drives
 * the alarm sound and the windows that handle single alarms. Handlers on App.ResponseService add,
 * refresh or drop entries in Alarms, filtering them through hasVisibleOnState and adding the
 * instances held in App.DataService.Alarms rather than the parsed packet. After most alarm
 * responses the sound is checked again. HandleAlarm, reached by hotkey F6 or a grid double-tap,
 * either opens an alarm through App.RequestService or closes and reopens it; waitForReopening and
 * closeOpenedAlarmForReopen tie that close request to its later ALARM_CLOSE response. Muting is
 * tracked in mutedAlarms and counted down by a one-second timer, and Dispose removes the service
 * subscriptions.
 */
using ArmCross.Extentions.CollectionExtentions;
using ArmCross.Interfaces;
using ArmCross.Models;
using ArmCross.Services;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Views;
using ArmCross.Views.AlarmMonitor.Manager;
using ArmCross.Views.SiteCard;
using ArmCross.Views.VideoMonitoring;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using DynamicData;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using ArmCross.ViewModels.VideoMonitoring;
using ArmCross.Services.UIService.DockWrapper;
using DynamicData.Binding;
using ReactiveUI;

namespace ArmCross.ViewModels
{
    public partial class AlarmManagerControlViewModel : ViewModelBase, IHotkeyRoot, IDisposable, ISelectFirst
    {
        /// <summary>
        /// Grid taken from the AlarmManagerControl in SetUiEvents; a non-null value also marks that
        /// the grid handlers are already attached.
        /// </summary>
        private DataGrid dataGrid;
        /// <summary>
        /// Alarm id for which an ALARM response does not bring the monitor dock forward; with the
        /// default 0 it only holds back an alarm whose id is 0.
        /// </summary>
        public int showArrive = 0;
        
        /// <summary>
        /// One-second repeating timer that counts down MuteTimeRest on muted alarms; it stops
        /// itself once mutedAlarms is empty, and TemporarilyMuteSelected starts it again.
        /// </summary>
        private Timer muteTimer;
        /// <summary>
        /// Role flags used by hasVisibleOnState, HandleAlarm and InitAudio; null makes
        /// hasVisibleOnState accept every state.
        /// </summary>
        public RolesEnum? Roles { get; set; } = null;

        private ObservableCollection<NewAlarmModel> alarms = new ObservableCollection<NewAlarmModel>();
        /// <summary>
        /// Visible subset of App.DataService.Alarms; every add in this class puts the data
        /// service's own instance here, so a row and the data service share one object.
        /// </summary>
        public ObservableCollection<NewAlarmModel> Alarms { 
            get => alarms; 
            set => this.RaiseAndSetIfChanged(ref alarms, value); 
        }
        public void SelectFirstItem()
        {
            // Needs at least one alarm: First() throws InvalidOperationException on an empty list.
            SelectedAlarm = Alarms.First();
        }
        
        /// <summary>
        /// Request id returned by AlarmClose when HandleAlarm closes an open alarm; the ALARM_CLOSE
        /// response with the same id triggers the reopen and clears waitForReopening.
        /// </summary>
        uint closeOpenedAlarmForReopen;
        public Dictionary<uint, int> alarmRequests = new Dictionary<uint, int>();

        public AlarmManagerControlViewModel()
        {
            // Stays null when App.DataService is null, and hasVisibleOnState then shows every
            // alarm.
            Roles = App.DataService?.Roles.Roles;
            if (App.ResponseService != null)
            {
                // Both handlers are removed again in Dispose.
                App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
                App.ResponseService.BeforeResponseHandled += ResponseService_BeforeResponseHandled;
            }
            // Decides at start whether the sound should already play for the alarms the data
            // service holds.
            if (App.DataService != null && App.SoundService != null) InitAudio();
            // Enabled is set, so the timer ticks at once even with nothing muted; the first tick
            // finds mutedAlarms empty and stops it.
            muteTimer = new Timer(1000)
            {
                 AutoReset = true,
                  Enabled = true
            };
            muteTimer.Elapsed += MuteTimer_Elapsed;
            UserControlChanged += AlarmManagerControlViewModel_UserControlChanged;
            App.ConfigurationService.SavedConfiguration += ConfigurationService_SavedConfiguration;
        }

        /// <summary>
        /// Only operators have their list filtered again after settings are saved; other roles keep
        /// their list until the next reload.
        /// </summary>
        private void ConfigurationService_SavedConfiguration(object sender, string e)
        {
            if (App.DataService.Roles.Roles.HasFlag(RolesEnum.Operator))
            {
                UpadateAlarmsForOpearators();
            }
        }

        private void UpadateAlarmsForOpearators()
        {
            // With the own-alarms setting on, the list keeps only New and InProcessingByOperator
            // alarms. With it off, every data service alarm missing by id is added with no state
            // check, which matches hasVisibleOnState, as it shows all states to operators in that
            // mode.
            if (App.ConfigurationService.Alarm_ShowToOperatorOnlyHisAlarms)
            {
                Alarms.RemoveAll(a => a.State != ReviewProcessingState.New && a.State != ReviewProcessingState.InProcessingByOperator);
            }
            else
            {
                foreach (var al in App.DataService.Alarms)
                {
                    if (!Alarms.Any(a => a.AlarmId == al.AlarmId)) Alarms.Add(al);
                }
            }
        }

        private void AlarmManagerControlViewModel_UserControlChanged(object sender, System.EventArgs e)
        {
            SetUiEvents();
        }

        public void SetUiEvents()
        {
            // The early return on a non-null dataGrid keeps the handlers from being attached twice
            // when UserControl changes again.
            if (UserControl is not AlarmManagerControl ctrl || dataGrid != null) return;
            dataGrid = ctrl.GridInControl;
            dataGrid.CellPointerPressed += DataGrid_CellPointerPressed;
            dataGrid.ContextMenu.Opening += ContextMenu_ContextMenuOpening;
        }

        private void DataGrid_CellPointerPressed(object sender, DataGridCellPointerPressedEventArgs e)
        {
            // Any pointer press selects the row under it, so the context menu and the hotkeys act
            // on the row that was clicked.
            dataGrid.SelectedItem = e.Row.DataContext;
        }

        private void ContextMenu_ContextMenuOpening(object sender, CancelEventArgs e)
        {
            // Cancelling while the menu is already open keeps a second press from opening it
            // again.
            if (dataGrid.ContextMenu.IsOpen)
            {
                e.Cancel = true;
            }
        }

        private void ResponseService_BeforeResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            try
            {
                switch (response.Query)
                {
                    case "ALARM":
                        {
                            // A packet that doesn't parse into a model marks a failed request:
                            // App.AlarmService.alarmRequests maps the response id to the requested
                            // alarm id, and that alarm is dropped from the visible list if the
                            // data service still lists it.
                            var an = NewAlarmModel.ParseModel(packet);
                            if(an == null)
                            {

                                if (App.AlarmService.alarmRequests.TryGetValue(response.Id,out int anId))
                                {
                                    if (App.DataService.Alarms.Any(a => a.AlarmId == anId))
                                    {
                                        NewAlarmModel observAlarm = Alarms.FirstOrDefault(al => al.AlarmId == anId);
                                        // The removal is deferred through ShellService.AddAction,
                                        // like every change to Alarms in the response handlers.
                                        if (observAlarm != null) App.ShellService.AddAction(() => Alarms.Remove(observAlarm));
                                    }
                                }

                            }
                            break;
                        }
                }
            }
            catch (Exception exc)
            {
                App.LogService.Print(exc);
            }
        }

        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            // needLoad marks the cases after which the sound must be checked again: ALARM_OPEN,
            // ALARM_CLOSE, ALARM_UPD, ALARM_ADD, ALARM and ALARM_RMV, but not the full reloads. It
            // is set even when the packet yields no model.
            var needLoad = false; 
            switch (response.Query)
            {
                case "ALARM_OPEN":
                    {
                        try
                        {
                            var _alarmModel = NewAlarmModel.ParseModel(packet);
                            if (_alarmModel != null)
                            {
                                var alarm = App.DataService.Alarms.FirstOrDefault(t => t.AlarmId == _alarmModel.AlarmId);
                                if (alarm != null)
                                {
                                    int alId = alarm.AlarmId;

                                    // A close queued in App.AlarmService.alarmsToClose for this
                                    // alarm is sent now that the alarm is open, using the stored
                                    // reason value and name; the entry is then removed so the
                                    // close goes out once.
                                    IdNameTypeEntryModel<int> m = App.AlarmService.alarmsToClose.FirstOrDefault(a => a.Id == alId.ToString());
                                    if (m != null)
                                    {
                                        App.RequestService.AlarmClose(alId, m.Value, m.Name, -1, "");
                                        App.AlarmService.alarmsToClose.Remove(m);
                                    }

                                    DeviceModel dm = App.DataService.Devices.FirstOrDefault(d => d.Id == alarm.DeviceId);
                                    // Account of the alarm's device, or a localized not-available
                                    // marker in angle brackets when no device with that id is
                                    // known.
                                    string controlNumber = dm != null ? dm.Account.ToString() : $"<{App.StringResourcesService["notAvailableShort"]}>";
                                    string sitesControlNumbers = $"{App.StringResourcesService["controlNumberShort"]}: {controlNumber}";
                                    // With sites, the label joins each site id with the same
                                    // account: sites 12 and 15 with account 4001 give "prefix:
                                    // 12-4001,15-4001"; with no sites it is just "prefix: 4001".
                                    if (alarm.Sites?.Count > 0)
                                    {
                                        sitesControlNumbers = $"{App.StringResourcesService["controlNumberShort"]}: ";
                                        for (int i = 0; i < alarm.Sites.Count; i++)
                                        {
                                            if (i != 0) sitesControlNumbers += ",";
                                            sitesControlNumbers += $"{alarm.Sites[i].Id}-{controlNumber}";
                                        }
                                    }
                                    // The main window builds the handling control from the alarm,
                                    // this monitor's control and the label.
                                    App.ShellService.AddAction(() =>
                                    {
                                        UserControl usrCntrl = UserControl as UserControl;
                                        (App.MainWindow as MainWindow).ViewModel.CreateNewAlarmHandlerControl(alarm, usrCntrl, sitesControlNumbers);
                                    });
                                }
                            }
                            needLoad = true; 
                        }
                        catch (Exception exc)
                        {
                            App.LogService.Print(exc);
                        }
                        break;
                    }
                case "ALARM_CLOSE":
                    {
                        try
                        {
                            // Result holds the closed alarm id on success and a negative code on
                            // failure, which ErrorHandler turns into the message text.
                            var alarmId = response.Result;
                            if (alarmId < 0)
                            {
                                App.ShellService.AddAction(() =>
                                {
                                    MB.ShowAsync($"{App.StringResourcesService["errorWhileClosingAlarm"]}: {Utils.ErrorHandler.ErrorHandler.GetErrorMessage(response.Result)}", App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
                                });
                            }
                            else
                            {
                                App.ShellService.AddAction(() =>
                                {
                                    var alarmTuple = ((App.MainWindow as MainWindow)?.DataContext as MainWindowViewModel)?.FindAlarmControlFromDocking(alarmId);
                                    var alarmControl = alarmTuple?.Item2;
                                    var alarm = App.DataService.Alarms.FirstOrDefault(a => a.AlarmId == alarmId);
                                    if (alarmControl != null)
                                    {
                                        // A handling control whose view model has arrive set stays
                                        // open; otherwise its alert is stopped, its view model
                                        // disposed and its dock closed.
                                        if (!(alarmControl.DataContext as NewAlarmHandlingControlViewModel).arrive)
                                        {
                                            (alarmControl.DataContext as NewAlarmHandlingControlViewModel).StopAlert();
                                            (alarmControl.DataContext as NewAlarmHandlingControlViewModel).Dispose();
                                            ((App.MainWindow as MainWindow)?.DataContext as MainWindowViewModel)?.CloseAlarmHandlerControl(alarmId);
                                        }
                                        
                                    }

                                    // Only the close sent by HandleAlarm for a reopen carries this
                                    // id, so the alarm is opened again straight after its control
                                    // is closed.
                                    if (closeOpenedAlarmForReopen == response.Id)
                                    {
                                        App.RequestService.AlarmOpen(alarmId);
                                    }
                                });
                            }

                            // Cleared here, outside the deferred action, so HandleAlarm accepts
                            // new requests as soon as the matching response is handled.
                            if(closeOpenedAlarmForReopen == response.Id)
                            {
                                waitForReopening = false;
                            }
                            needLoad = true; 
                        }
                        catch (Exception exc)
                        {
                            App.LogService.Print(exc);
                        }
                        break;
                    }
                case "ALARM_UPD":
                case "ALARM_ADD":
                    {
                        try
                        {
                            App.ShellService.AddAction(() =>
                            {
                                // Parsing runs inside the deferred action; a packet that yields no
                                // model is ignored.
                                var _alarmModel = NewAlarmModel.ParseModel(packet);
                                if (_alarmModel == null) return;
                                // A listed alarm is dropped when its new state isn't visible to
                                // these roles. An unlisted one is added only if visible and known
                                // to the data service; adding it also marks its events for
                                // ignoring, may open video streams and may show the alert window.
                                if (Alarms.Any(a => a.AlarmId == _alarmModel.AlarmId))
                                {
                                    if (!(_alarmModel != null && hasVisibleOnState(_alarmModel.State)))Alarms.RemoveAll(a => a.AlarmId == _alarmModel.AlarmId);
                                }
                                else
                                {
                                    if (_alarmModel != null && hasVisibleOnState(_alarmModel.State))
                                    {
                                        var alarm = App.DataService.Alarms.FirstOrDefault(a => a.AlarmId == _alarmModel.AlarmId);
                                        if (alarm != null)
                                        {
                                            Alarms.Add(alarm);
                                            App.AlarmService.GetArlarmEventsForIgnore(alarm);
                                            OpenStreamAfterAlarm(_alarmModel);
                                            MakeAlarmAlert(_alarmModel);
                                        }
                                    }
                                }
                            });
                            needLoad = true; 
                        }
                        catch (Exception exc)
                        {
                            App.LogService.Print(exc);
                        }
                        break;
                    }
                case "ALARM":
                    {
                        
                        try
                        {
                            App.ShellService.AddAction(() =>
                            {
                                // Same add and remove rules as ALARM_UPD and ALARM_ADD, followed
                                // by refreshing listed rows, raising the monitor dock and updating
                                // an open handling control.
                                var _alarmModel = NewAlarmModel.ParseModel(packet);
                                if (_alarmModel == null) return;
                                // Membership is recorded before the add or remove step, so the
                                // refresh below only touches alarms that were already in the grid.
                                bool wasListed = Alarms.Any(a => a.AlarmId == _alarmModel.AlarmId);
                                if (wasListed)
                                {
                                    if (!(_alarmModel != null && hasVisibleOnState(_alarmModel.State))) Alarms.RemoveAll(a => a.AlarmId == _alarmModel.AlarmId);
                                }
                                else
                                {
                                    if (_alarmModel != null && hasVisibleOnState(_alarmModel.State))
                                    {
                                        var alarm = App.DataService.Alarms.FirstOrDefault(a => a.AlarmId == _alarmModel.AlarmId);
                                        if (alarm != null)
                                        {
                                            Alarms.Add(alarm);
                                            App.AlarmService.GetArlarmEventsForIgnore(alarm);
                                            OpenStreamAfterAlarm(_alarmModel);
                                            MakeAlarmAlert(_alarmModel);
                                        }
                                    }
                                }

                                if (UserControl is AlarmManagerControl ctrl)
                                {
                                    if (response.Query == "ALARM" && wasListed)
                                    {
                                        // The listed alarm is removed and re-added from the data
                                        // service, so the row now holds the current instance;
                                        // re-adding repeats the ignore, stream and alert steps.
                                        Alarms.RemoveAll(a => a.AlarmId == _alarmModel.AlarmId);
                                        NewAlarmModel alarm = App.DataService.Alarms.FirstOrDefault(a => a.AlarmId == _alarmModel.AlarmId);
                                        if (alarm != null && hasVisibleOnState(alarm.State))
                                        {
                                            Alarms.Add(alarm);
                                            App.AlarmService.GetArlarmEventsForIgnore(alarm);
                                            OpenStreamAfterAlarm(_alarmModel);
                                            MakeAlarmAlert(_alarmModel);
                                        }
                                    }
                                    // The monitor dock is brought forward only for New alarms,
                                    // when the setting is on and the id differs from showArrive.
                                    if (App.ConfigurationService.Alarm_ShowMonitorAfterNewAlarm && _alarmModel.AlarmId != showArrive && _alarmModel.State == ReviewProcessingState.New)
                                        (App.MainWindow.DataContext as MainWindowViewModel).FindDock<AlarmManagerControl, AlarmManagerControlViewModel>(true);
                                }
                                var alarmTuple = ((App.MainWindow as MainWindow)?.DataContext as MainWindowViewModel)?.FindAlarmControlFromDocking(_alarmModel.AlarmId);
                                if (alarmTuple != null && alarmTuple.Item2 != null)
                                {
                                    // An open handling control gets the data service's current
                                    // instance, which is null if the alarm is no longer listed
                                    // there.
                                    NewAlarmModel newActualAl = App.DataService.Alarms.FirstOrDefault(a => a.AlarmId == _alarmModel.AlarmId);
                                    (alarmTuple.Item2.DataContext as NewAlarmHandlingControlViewModel).Alarm = newActualAl;
                                }
                            });
                            needLoad = true; 
                        }
                        catch (Exception exc)
                        {
                            App.LogService.Print(exc);
                        }
                        break;
                    }
                case "ALARM_RMV":
                    {
                        
                        try
                        {
                            App.ShellService.AddAction(() =>
                            {
                                var model = NewAlarmModel.ParseModel(packet);
                                // Every entry with the parsed id is removed; the sound check below
                                // then runs without it.
                                Alarms.RemoveAll(a => a.AlarmId == model.AlarmId);
                            });
                            needLoad = true; 
                        }
                        catch (Exception exc)
                        {
                            App.LogService.Print(exc);
                        }
                        
                        break;
                    }
                // Both queries rebuild the whole list through LoadAlarms, which may also send
                // AlarmOpen for alarms this user manages; needLoad stays false, so the sound isn't
                // checked here.
                case "DEVICE_SITE_RMV":
                case "ALARMS":
                    {
                        
                        try
                        {
                            App.ShellService.AddAction(() => LoadAlarms());
                        }
                        catch (Exception exc)
                        {
                            App.LogService.Print(exc);
                        }
                        break;
                    }
            }
            try
            {
                if(needLoad == true)
                {
                    App.ShellService.AddAction(() =>
                    {

                        var currentFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        if (currentFolder == null) throw new Exception("error");
                        // Plays when an unmuted alarm waits for one of the user's roles: New for
                        // operators, ForwardedToOfficer or ReturnedToOfficer for officers,
                        // ForwerdedToPoliceTroop for police squad or squad dispatcher. Because &&
                        // binds tighter than ||, these are three alternatives; otherwise the
                        // current sound stops.
                        if (App.DataService.Roles.Roles.HasFlag(RolesEnum.Operator) && App.DataService.Alarms.Any(it => it.State == ReviewProcessingState.New && it.MuteTimeRest == 0) ||
                                           App.DataService.Roles.Roles.HasFlag(RolesEnum.Officer) && App.DataService.Alarms.Any(it => (it.State == ReviewProcessingState.ForwardedToOfficer || it.State == ReviewProcessingState.ReturnedToOfficer) && it.MuteTimeRest == 0) ||
                                           (App.DataService.Roles.Roles.HasFlag(RolesEnum.PoliceSquad) || App.DataService.Roles.Roles.HasFlag(RolesEnum.SquadDispatcher))
                                                      && App.DataService.Alarms.Any(it => it.State == ReviewProcessingState.ForwerdedToPoliceTroop && it.MuteTimeRest == 0)) PlayAlarm(); else StopAlarm();
                    });
                }
                
            }
            catch (Exception e)
            {
                App.LogService.Print(e);
            }
        }

        public void TemporarilyMuteSelected()
        {
            // An alarm already in mutedAlarms isn't muted again, so its countdown isn't reset; the
            // sound check below runs either way.
            if (SelectedAlarm != null && !mutedAlarms.Contains(SelectedAlarm))
            {
                mutedAlarms.Add(SelectedAlarm);
                SelectedAlarm.TempMute(App.ConfigurationService.Alarm_AlarmMuteTime);
                // Start is needed because the timer stops itself whenever the muted list runs
                // empty.
                muteTimer.Start();
            }
            // Same sound rule as after responses; the selected alarm counts only while its
            // MuteTimeRest is 0.
            if (App.DataService.Roles.Roles.HasFlag(RolesEnum.Operator) && App.DataService.Alarms.Any(it => it.State == ReviewProcessingState.New && it.MuteTimeRest == 0) ||
                                           App.DataService.Roles.Roles.HasFlag(RolesEnum.Officer) && App.DataService.Alarms.Any(it => (it.State == ReviewProcessingState.ForwardedToOfficer || it.State == ReviewProcessingState.ReturnedToOfficer) && it.MuteTimeRest == 0) ||
                                           (App.DataService.Roles.Roles.HasFlag(RolesEnum.PoliceSquad) || App.DataService.Roles.Roles.HasFlag(RolesEnum.SquadDispatcher))
                                                      && App.DataService.Alarms.Any(it => it.State == ReviewProcessingState.ForwerdedToPoliceTroop && it.MuteTimeRest == 0)) PlayAlarm(); else StopAlarm();
        }

        private List<NewAlarmModel> mutedAlarms = new List<NewAlarmModel>();
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread; the work is handed to
        /// ShellService.AddAction, so mutedAlarms and MuteTimeRest change inside that action.
        /// </summary>
        private void MuteTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            App.ShellService.AddAction(() =>
            {
            // Expired alarms are gathered first and removed after the loop, since removing from
            // mutedAlarms while enumerating it would throw.
            var ml = new List<NewAlarmModel>();
            foreach (var it in mutedAlarms)
            {
                // One decrement per tick: an alarm with MuteTimeRest 3 reaches 0 on the third
                // tick, about three seconds after muting, and leaves the list.
                it.MuteTimeRest--;
                if (it.MuteTimeRest <= 0)
                {
                    it.MuteTimeRest = 0;
                    ml.Add(it);
                }
            }
            // The sound is only checked again when at least one mute has expired on this tick.
            if (ml.Count > 0)
            {
                mutedAlarms.RemoveMany(ml);
                if (App.DataService.Roles.Roles.HasFlag(RolesEnum.Operator) && App.DataService.Alarms.Any(it => it.State == ReviewProcessingState.New && it.MuteTimeRest == 0) ||
                                           App.DataService.Roles.Roles.HasFlag(RolesEnum.Officer) && App.DataService.Alarms.Any(it => (it.State == ReviewProcessingState.ForwardedToOfficer || it.State == ReviewProcessingState.ReturnedToOfficer) && it.MuteTimeRest == 0) ||
                                           (App.DataService.Roles.Roles.HasFlag(RolesEnum.PoliceSquad) || App.DataService.Roles.Roles.HasFlag(RolesEnum.SquadDispatcher))
                                                      && App.DataService.Alarms.Any(it => it.State == ReviewProcessingState.ForwerdedToPoliceTroop && it.MuteTimeRest == 0)) PlayAlarm(); else StopAlarm();
            }
            if (mutedAlarms.Count == 0)
                muteTimer.Stop();
            });
        }

        /// <summary>
        /// Decides whether an alarm in the given state belongs in this user's list. An operator
        /// with the own-alarms setting off sees every state; otherwise each role adds its own set
        /// of states and several roles see the union. For example, an officer-only user sees
        /// ForwardedToOfficer but not New.
        /// </summary>
        public bool hasVisibleOnState (ReviewProcessingState state)
        {
            bool need;
            if (this.Roles is null) return true;

            need = false;

            // This test reads the data service's roles rather than the Roles property.
            if (App.DataService.Roles.Roles.HasFlag(RolesEnum.Operator) && !App.ConfigurationService.Alarm_ShowToOperatorOnlyHisAlarms) need = true;
            else
            {
                need |= this.Roles.Value.HasFlag(RolesEnum.Operator) && (state is ReviewProcessingState.New || state is ReviewProcessingState.InProcessingByOperator);
                need |= this.Roles.Value.HasFlag(RolesEnum.Officer) && (state is ReviewProcessingState.ForwardedToOfficer ||
                                                               state is ReviewProcessingState.InProcessingByOfficer ||
                                                               state is ReviewProcessingState.ForwerdedToPoliceTroop ||
                                                               state is ReviewProcessingState.ProcessingByPoliceTroop ||
                                                               state is ReviewProcessingState.ProcessedByPoliceTroop ||
                                                               state is ReviewProcessingState.ProcessingBySquadDispatcher ||
                                                               state is ReviewProcessingState.ReturnedToOfficer || 
                                                               state is ReviewProcessingState.ProcessingByOfficerAfterReturn ||
                                                               state is ReviewProcessingState.PoliceTroopAction);

                need |= this.Roles.Value.HasFlag(RolesEnum.PoliceSquad) && (state is ReviewProcessingState.ForwerdedToPoliceTroop ||
                                                               state is ReviewProcessingState.ProcessingByPoliceTroop ||
                                                               state is ReviewProcessingState.ProcessedByPoliceTroop ||
                                                               state is ReviewProcessingState.PoliceTroopAction);
                need |= this.Roles.Value.HasFlag(RolesEnum.SquadDispatcher) && (state is ReviewProcessingState.ForwerdedToPoliceTroop ||
                                                               state is ReviewProcessingState.ProcessingByPoliceTroop ||
                                                               state is ReviewProcessingState.ProcessedByPoliceTroop ||
                                                               state is ReviewProcessingState.PoliceTroopAction ||
                                                               state is ReviewProcessingState.ProcessingBySquadDispatcher);

            }


            return need;
        }

        public void MakeAlarmAlert(NewAlarmModel alarm)
        {
            // Shown only when the alert setting is on; the dialog is owned by the main window and
            // its task isn't awaited, so the caller carries on while it is open.
            if (App.ConfigurationService.Alarm_AlarmAlert)
            {
                AlarmAlertWindow alarmWindow = new AlarmAlertWindow();
                // A missing EventStarter passes a null class name to the alert.
                var aamodel = new AlarmAlertViewModel(alarm.EventStarter?.ClassName, alarm.Color);
                alarmWindow.DataContext = aamodel;
                aamodel.UserControl = alarmWindow;
                alarmWindow.ShowDialog(App.MainWindow);
            }
        }
        public void OpenStreamAfterAlarm(NewAlarmModel alarm)
        {
            if (alarm!=null && App.ConfigurationService.Alarm_ShowStreamAfterNewAlarm)
            {
                // A site RTSP link wins over the zone camera: the camera stream opens only when no
                // site has a non-blank Link0.
                RtspLink alarmRtsp = CheckRTSP(alarm.Device);
                if (!string.IsNullOrWhiteSpace(alarm.Zone?.CameraId) && alarmRtsp == null)
                {
                    var avm = new StreamPlayerViewModel(alarm.Zone.CameraId, alarm.Device.DomainId);
                    var strPlayer = new StreamPlayerWindow();
                    avm.UserControl = strPlayer;
                    strPlayer.DataContext = avm;
                    strPlayer.Show();
                }
                else if (alarmRtsp!=null)
                {
                    // The slot index advances for every link, blank or not, so each link keeps its
                    // own quadrant: a blank Link0 with Link1 set puts Link1 at (850, 0).
                    ObservableCollection<string> collect = new ObservableCollection<string>() { alarmRtsp.Link0, alarmRtsp.Link1, alarmRtsp.Link2, alarmRtsp.Link3 };
                    int i = 0;
                    foreach (var item in collect)
                    {
                        if (!string.IsNullOrWhiteSpace(item))
                        {
                            PixelPoint pos = default;
                            switch (i)
                            {
                                case 0: pos = new PixelPoint(0, 0); break;
                                case 1: pos = new PixelPoint(850, 0); break;
                                case 2: pos = new PixelPoint(0, 500); break;
                                case 3: pos = new PixelPoint(850, 500); break;
                                default: pos = new PixelPoint(0, 0); break;
                            }
                            // These windows are owned by the main window, unlike the single camera
                            // window above.
                            var avm = new StreamPlayerViewModel(alarm.Zone?.CameraId, alarm.Device.DomainId, item);
                            var strPlayer = new StreamPlayerWindow();
                            avm.UserControl = strPlayer;
                            strPlayer.DataContext = avm;

                            strPlayer.WindowStartupLocation = WindowStartupLocation.Manual;
                            strPlayer.Position = pos;
                            
                            strPlayer.Show(App.MainWindow);
                        }
                        i++;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the link set of the first site whose Link0 isn't blank; a site with only later
        /// links set is skipped, and null means no site qualified.
        /// </summary>
        public RtspLink CheckRTSP(DeviceModel device)
        {
            if (device.Sites != null)
            {
                foreach(var item in device.Sites)
                {
                    if(item.ExtraModel?.RtspLink!=null && !string.IsNullOrWhiteSpace(item.ExtraModel?.RtspLink?.Link0))
                    {
                        return item.ExtraModel.RtspLink;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the list, then hooks a double-tap on the grid named "dg" to HandleAlarm; the
        /// hook needs UserControl to be set first.
        /// </summary>
        public void Init()
        {
            LoadAlarms();

            AlarmManagerControl ctrl = UserControl as AlarmManagerControl;
            if (ctrl != null)
            {
                var dtGrid = ctrl.FindControl<DataGrid>("dg");
                dtGrid.DoubleTapped += OnGridDoubleTapped;
            }
        }

        public void LoadAlarms()
        {
            // Cleared and refilled in the data service's order, keeping only states that
            // hasVisibleOnState accepts.
            Alarms.Clear();
            for (int i = 0;i<App.DataService.Alarms.Count; i++)
            {
                var item = App.DataService.Alarms[i];
                if (hasVisibleOnState(item.State)) Alarms.Add(item);
            }

            foreach (var al in Alarms)
            {
                // For officers, police squads and squad dispatchers, alarms in
                // ProcessingByPoliceTroop, ProcessedByPoliceTroop, PoliceTroopAction or
                // ProcessingByOfficerAfterReturn that are managed by the current user id get
                // AlarmOpen sent on every reload.
                if ((App.DataService.Roles.Roles.HasFlag(RolesEnum.SquadDispatcher) || App.DataService.Roles.Roles.HasFlag(RolesEnum.PoliceSquad))  || App.DataService.Roles.Roles.HasFlag(RolesEnum.Officer))
                {
                    if (!(al.State != ReviewProcessingState.ProcessingByPoliceTroop && 
                        al.State != ReviewProcessingState.ProcessedByPoliceTroop &&
                        al.State != ReviewProcessingState.PoliceTroopAction) ||
                        al.State == ReviewProcessingState.ProcessingByOfficerAfterReturn)
                    {
                        if (al.ManagedUser == App.DataService.Roles.Id)
                        {
                            App.RequestService.AlarmOpen(al.AlarmId);
                        }
                    }
                    
                }
            }
        }

        /// <summary>
        /// It is only ever set to non-null values, so after the first choice StopAlarm always stops
        /// the last chosen type.
        /// </summary>
        private Services.SoundService.SoundType? playedSound = null;
        private void PlayAlarm()
        {
            // Stopping first lets the sound type change when a newer alarm of another class
            // arrives; if GetLastAlarmType finds no candidate, the previous type is played again.
            StopAlarm();
            GetLastAlarmType();
            if (playedSound != null) App.SoundService.PlaySound((Services.SoundService.SoundType)playedSound, Services.SoundService.PlayingType.RepeatWithGap, 6, 0);

        }
        /// <summary>
        /// Picks the newest unmuted alarm by CreateTimeUnix among those in New, ForwardedToOfficer,
        /// ReturnedToOfficer or ForwerdedToPoliceTroop, whatever the user's roles. With times 100,
        /// 250 and 180 the one at 250 wins; ties keep the earlier one because the comparison is
        /// strict.
        /// </summary>
        private void GetLastAlarmType ()
        {
            var listWithout = App.DataService.Alarms.Where(a => (a.State == ReviewProcessingState.New || a.State == ReviewProcessingState.ForwardedToOfficer || a.State == ReviewProcessingState.ReturnedToOfficer || a.State == ReviewProcessingState.ForwerdedToPoliceTroop) && a.MuteTimeRest == 0);
            var lastAlarm = listWithout.FirstOrDefault(a => !mutedAlarms.Contains(a));
            if (lastAlarm is not null)
            {
                var lastAlarmTime = lastAlarm.CreateTimeUnix;
                if (listWithout.Count() > 1)
                {
                    foreach (var alarm in listWithout)
                    {
                        if (alarm != lastAlarm && !mutedAlarms.Contains(alarm))
                        {
                            if (alarm.CreateTimeUnix > lastAlarmTime)
                            {
                                lastAlarmTime = alarm.CreateTimeUnix;
                                lastAlarm = alarm;
                            }
                        }
                    }
                }

                if (lastAlarm.EventStarter is not null)
                    switch (lastAlarm.EventStarter.Class)
                    {
                        case 0:
                            playedSound = Services.SoundService.SoundType.AlarmSound; // сигнал "Тревога"
                            break;
                        case 1:
                            playedSound = Services.SoundService.SoundType.SabotageSound; // сигнал "Саботаж"
                            break;
                        case 2:
                            playedSound = Services.SoundService.SoundType.FaultSound; // сигнал "Неисправность"
                            break;
                        default:
                            playedSound = Services.SoundService.SoundType.AlarmSound; // сигнал "Тревога"
                            break;
                    }
                else playedSound = Services.SoundService.SoundType.AlarmSound; // сигнал "Тревога"
            }
        }

        private void StopAlarm()
        {
            if (playedSound != null) App.SoundService.StopSound((Services.SoundService.SoundType)playedSound);
        }

        private void InitAudio()
        {
            try
            {
                var currentFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (currentFolder == null) throw new Exception("Error");
                // Same sound rule as after responses, read from the Roles property; any exception
                // is shown in a message box instead of being logged.
                if (Roles.Value.HasFlag(RolesEnum.Operator) && App.DataService.Alarms.Any(it => it.State == ReviewProcessingState.New && it.MuteTimeRest == 0) ||
                    Roles.Value.HasFlag(RolesEnum.Officer) && App.DataService.Alarms.Any(it => (it.State == ReviewProcessingState.ForwardedToOfficer || it.State == ReviewProcessingState.ReturnedToOfficer) && it.MuteTimeRest == 0) ||
                    (Roles.Value.HasFlag(RolesEnum.PoliceSquad) || Roles.Value.HasFlag(RolesEnum.SquadDispatcher))
                    && App.DataService.Alarms.Any(it => it.State == ReviewProcessingState.ForwerdedToPoliceTroop && it.MuteTimeRest == 0)) PlayAlarm(); else StopAlarm();

            }
            catch (Exception e)
            {
                MB.ShowAsync(e.Message ?? "", @App.StringResourcesService["error"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            
        }

        public void StartHandleAlarm(NewAlarmModel alarm)
        {
            // Goes through the same path as hotkey F6 and a grid double-tap.
            SelectedAlarm = alarm;
            HandleAlarm();
        }

        /// <summary>
        /// True between sending the close for a reopen and receiving its ALARM_CLOSE response;
        /// while it is set, HandleAlarm sends neither an open nor a close.
        /// </summary>
        private bool waitForReopening = false;

        private void HandleAlarm()
        {
            if (SelectedAlarm is null) return;
            // открыть для обработки
            if ((Roles.Value.HasFlag(RolesEnum.Operator) && SelectedAlarm.State == ReviewProcessingState.New) ||
                (Roles.Value.HasFlag(RolesEnum.Officer) && (SelectedAlarm.State == ReviewProcessingState.ForwardedToOfficer || SelectedAlarm.State == ReviewProcessingState.ReturnedToOfficer)) ||
                ((Roles.Value.HasFlag(RolesEnum.PoliceSquad) || Roles.Value.HasFlag(RolesEnum.SquadDispatcher)) && (
                    SelectedAlarm.State == ReviewProcessingState.ForwerdedToPoliceTroop || 
                    SelectedAlarm.State == ReviewProcessingState.ProcessedByPoliceTroop ||
                    SelectedAlarm.State == ReviewProcessingState.ProcessingByPoliceTroop ||
                    SelectedAlarm.State == ReviewProcessingState.PoliceTroopAction)))
            {
                // Open branch: an operator on New, an officer on ForwardedToOfficer or
                // ReturnedToOfficer, or a police squad or squad dispatcher on any of the four
                // police states.
                MainWindow ctrl = App.MainWindow as MainWindow;
                MainWindowViewModel dataContext = ctrl.DataContext as MainWindowViewModel;
                Tuple<DockItemWrapperView, NewAlarmHandlingControl> alarmTuple = dataContext.FindAlarmControlFromDocking(SelectedAlarm.AlarmId);
                // For police squad or dispatcher on ProcessedByPoliceTroop, a docked handling
                // control is closed before AlarmOpen is sent, and the ALARM_OPEN response then
                // builds a new one.
                if((Roles.Value.HasFlag(RolesEnum.PoliceSquad) || Roles.Value.HasFlag(RolesEnum.SquadDispatcher)) && SelectedAlarm.State == ReviewProcessingState.ProcessedByPoliceTroop)
                {
                    if (alarmTuple != null)
                    {
                        if (!waitForReopening)
                        {
                            ((App.MainWindow as MainWindow)?.DataContext as MainWindowViewModel)?.CloseAlarmHandlerControl(SelectedAlarm.AlarmId);
                        }
                    }
                }
                if (!waitForReopening) App.RequestService.AlarmOpen(SelectedAlarm.AlarmId);
            }
            // закрыть для обработки
            else
            {
                // Any other role and state: close and reopen works only for an alarm already
                // docked. The close uses ClosedByReasonNo, and the returned request id is kept so
                // the response can be matched.
                MainWindow ctrl = App.MainWindow as MainWindow;
                MainWindowViewModel dataContext = ctrl.DataContext as MainWindowViewModel;
                Tuple<DockItemWrapperView, NewAlarmHandlingControl> alarmTuple = dataContext.FindAlarmControlFromDocking(SelectedAlarm.AlarmId);
                if (alarmTuple != null)
                {
                    if (!waitForReopening)
                    {
                        closeOpenedAlarmForReopen = App.RequestService.AlarmClose(SelectedAlarm.AlarmId, (int)AlarmCloseReason.ClosedByReasonNo);
                        ((App.MainWindow as MainWindow)?.DataContext as MainWindowViewModel)?.CloseAlarmHandlerControl(SelectedAlarm.AlarmId);
                        waitForReopening = true;
                    }

                }
                else
                {
                    // With no docked control, the user is told they can't handle this alarm.
                    MB.ShowAsync(App.StringResourcesService["youCantHandleThisAlarm"], App
                        .StringResourcesService["warningExcl"], MessageBoxButton.OK, MessageBoxImage.Error);
                }
                
            }


        }

        private void OnGridDoubleTapped(object sender, RoutedEventArgs e)
        {
            HandleAlarm();
        }

        private void NextAlarm()
        {
            // With nothing selected this jumps to the last alarm. At the last index the selection
            // stays; a selected alarm missing from the list gives IndexOf -1, which selects index
            // 0.
            if (SelectedAlarm is null)SelectedAlarm = Alarms.LastOrDefault();
            else
            {
                var bufSelectedAlarm = SelectedAlarm;
                var j = Alarms.IndexOf(bufSelectedAlarm);
                if (Alarms.Count - 1 > j)
                {
                    SelectedAlarm = Alarms[j + 1];
                }
            }
                
        }

        private void PreviousAlarm()
        {
            // With nothing selected this jumps to the first alarm; at index 0, or for an alarm
            // missing from the list, the selection doesn't change.
            if (SelectedAlarm is null) SelectedAlarm = Alarms.FirstOrDefault();
            else
            {
                var bufSelectedAlarm = SelectedAlarm;
                var j = Alarms.IndexOf(bufSelectedAlarm);
                if (j > 0)
                {
                    SelectedAlarm = Alarms[j - 1];
                }
            }
        }

        /// <summary>
        /// A single site opens its card directly; several sites are offered in a picker, and a null
        /// choice opens nothing.
        /// </summary>
        private async void ShowSiteCard()
        {
            if (SelectedAlarm != null)
            {
                var sites = SelectedAlarm.Sites;
                if (sites != null && sites.Count > 0)
                {
                    if (sites.Count == 1)
                    {
                        CardWindow scw = new CardWindow(sites.First());
                        scw.Show();
                    }
                    else
                    {
                        var selectedSite = await MB.Show(App.StringResourcesService["selectSite"], App.StringResourcesService["alarmMonitor"], sites);
                        if (selectedSite != null)
                        {
                            CardWindow scw = new CardWindow(selectedSite as SiteModel);
                            scw.Show();
                        }
                    }
                }
            }
        }

        public List<Services.HotkeyService.HotkeyEntry> GetHotkeys()
        {
            var hke = new List<Services.HotkeyService.HotkeyEntry>();
            // F6 handles, F4 and F5 step backward and forward, F9 opens the site card; only F6
            // passes FMod.None explicitly, the rest use the default modifier.
            hke.Add(new Services.HotkeyService.HotkeyEntry(App.StringResourcesService["alarmHandling"], HandleAlarm, Services.HotkeyService.FButton.F6, Services.HotkeyService.FMod.None, inUse: true));
            hke.Add(new Services.HotkeyService.HotkeyEntry(App.StringResourcesService["previousAlarm"], PreviousAlarm, Services.HotkeyService.FButton.F4, inUse: true));
            hke.Add(new Services.HotkeyService.HotkeyEntry(App.StringResourcesService["nextAlarm"], NextAlarm, Services.HotkeyService.FButton.F5, inUse: true));
            hke.Add(new Services.HotkeyService.HotkeyEntry(App.StringResourcesService["siteCard"], ShowSiteCard, Services.HotkeyService.FButton.F9, inUse: true));
            return hke;
        }

        public void Dispose()
        {
            // Removes the three service subscriptions made in the constructor.
            App.ResponseService.AfterResponseHandled -= ResponseService_AfterResponseHandled;
            App.ResponseService.BeforeResponseHandled -= ResponseService_BeforeResponseHandled;
            App.ConfigurationService.SavedConfiguration -= ConfigurationService_SavedConfiguration;
        }

        private NewAlarmModel _SelectedAlarm;
        /// <summary>
        /// Raises change notifications through ReactiveUI, so views bound to it follow hotkey
        /// navigation and StartHandleAlarm.
        /// </summary>
        public NewAlarmModel SelectedAlarm { get => _SelectedAlarm; set => this.RaiseAndSetIfChanged(ref _SelectedAlarm, value); }
    }
}
