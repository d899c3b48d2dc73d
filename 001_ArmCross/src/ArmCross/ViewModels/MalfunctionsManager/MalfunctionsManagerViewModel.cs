/*
 * Backs the malfunction list shown from App.DataService.Malfunctions, drives the alarm sound, and
 * starts or ends handling. HandleMalfunction sends an open request and remembers its command id.
 * When the matching successful MALFUNCTION_OPEN reply arrives, MainWindowViewModel opens a handler
 * tab for that malfunction. A successful MALFUNCTION_CLOSE disposes the handler view model and
 * closes its tab. The alarm plays while the user has the Operator role and some New malfunction
 * has no mute time left. Per-malfunction mutes count down on a one-second timer. Grid events are
 * wired once the user control is attached.
 */
using ArmCross.Interfaces;
using ArmCross.Models;
using ArmCross.Services;
using ArmCross.Services.HotkeyService;
using ArmCross.Utils.CustomControls;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Views;
using ArmCross.Views.MalfunctionsManager;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using DynamicData;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using SiteCard=ArmCross.Views.SiteCard.CardWindow;

namespace ArmCross.ViewModels.MalfunctionsManager
{
    public partial class MalfunctionsManagerViewModel : ViewModelBase, IHotkeyRoot, IDisposable
    {
        public MalfunctionsManagerViewModel()
        {
            // Grid wiring depends on the user control, so it waits for the control-changed event
            // rather than running in the constructor.
            UserControlChanged += MalfunctionsManagerViewModel_UserControlChanged;
            App.ResponseService.AfterResponseHandled += ResponseService_AfterResponseHandled;
            // Enabled starts the timer at once; its first tick with nothing muted stops it again.
            muteTimer = new Timer(1000) { AutoReset = true, Enabled = true };
            muteTimer.Elapsed += MuteTimer_Elapsed;
            // Sets the alarm state from the data already loaded.
            CheckMalfunctionsToAlarm();
        }

        private void MalfunctionsManagerViewModel_UserControlChanged(object sender, EventArgs e)
        {
            SetUiEvents();
        }

        private void ResponseService_AfterResponseHandled(DozorEmptyResponseModel response, string packet)
        {
            try
            {
                switch (response.Query)
                {
                    case "MALFUNCTION_OPEN":
                        // Only the reply to the latest open request from this view model is acted
                        // on; other clients' opens are ignored.
                        if (response.Id == malfunctionOpenCommandId)
                        {
                            // A positive Result means success. A null parse of the packet is
                            // abandoned silently.
                            if (response.Result > 0)
                            {
                                var openResponseModel = MalfunctionIdModel.ParseModel(packet);

                                if (openResponseModel == null) break;

                                App.ShellService.AddAction(() =>
                                {
                                    // If the malfunction is no longer in the list, no handler tab
                                    // is opened.
                                    var target = Malfunctions.FirstOrDefault(m => m.Id == openResponseModel.Id);

                                    if (target != null)
                                    {
                                        var mw = App.MainWindow as MainWindow;
                                        var vm = mw.DataContext as MainWindowViewModel;
                                        vm.CreateMalfunctionHandlerControl(target, UserControl as MalfunctionsManagerControl, App.StringResourcesService["controlNumberShort"] + " " + target.ControlNumber);
                                    }
                                });
                            }
                            else
                            {
                                App.ShellService.AddAction(async () =>
                                {
                                    await MessageBoxControl.MB.Show("Ошибка при открытии неисправности на обработку:" + ErrorHandler.GetErrorMessage(response.Result), "Менеджер неисправностей", MessageBoxControl.MessageBoxButton.OK, MessageBoxControl.MessageBoxImage.Error);
                                });
                            }
                        }
                        break;

                    case "MALFUNCTION_CLOSE":
                        // On success, Result carries the closed malfunction's id, which is cast to
                        // uint to find its docked handler control.
                        if (response.Result > 0)
                        {
                            App.ShellService.AddAction(() =>
                            {
                                var mshell = App.MainWindow as MainWindow;
                                var vmshell = mshell?.DataContext as MainWindowViewModel;
                                var control = vmshell?.FindMalfunctionControlFromDocking((uint)response.Result);
                                if (control != null)
                                {
                                    var mc = control.Item2;
                                    if (mc != null)
                                    {
                                        var mrc = mc.DataContext as MalfunctionHandlerViewModel;
                                        // Disposing before the tab closes stops the handler's
                                        // timer and its response subscription.
                                        mrc.Dispose();
                                        var mw = App.MainWindow as MainWindow;
                                        var vm = mw.DataContext as MainWindowViewModel;
                                        vm?.CloseMalfunctionHandlerControl((uint)response.Result);
                                    }
                                }
                            });
                        }
                        else
                        {
                            App.ShellService.AddAction(() =>
                            {
                                MessageBoxControl.MB.ShowAsync(App.StringResourcesService["errorWhileClosingMalfunction"] + ": " + ErrorHandler.GetErrorMessage(response.Result), App.StringResourcesService["error"], MessageBoxControl.MessageBoxButton.OK, MessageBoxControl.MessageBoxImage.Error);
                            });
                        }

                        break;

                    case "MALFUNCTION_ADD":
                    case "MALFUNCTION_RMV":
                    case "MALFUNCTION_UPD":
                        // The data service owns the list contents, so this only prompts bindings
                        // to re-read Malfunctions.
                        App.ShellService.AddAction(() => this.RaisePropertyChanged("Malfunctions"));
                        break;

                    default:
                        break;
                }

                // The alarm is re-evaluated after any malfunction-related reply, including a full
                // MALFUNCTIONS reload, whether or not it succeeded.
                if (response.Query == "MALFUNCTIONS"
                    || response.Query == "MALFUNCTION_CLOSE"
                    || response.Query == "MALFUNCTION_OPEN"
                    || response.Query == "MALFUNCTION_ADD"
                    || response.Query == "MALFUNCTION_RMV"
                    || response.Query == "MALFUNCTION_UPD")
                    App.ShellService.AddAction(() => CheckMalfunctionsToAlarm());
            }
            catch (Exception e)
            {
                App.LogService.Print(e);
            }
        }

        /// <summary>
        /// Returns the shared collection held by the data service, not a copy made here.
        /// </summary>
        public ObservableCollection<MalfunctionModel> Malfunctions
        {
            get
            {
                return App.DataService.Malfunctions;
            }
        }

        public MalfunctionModel SelectedMalfunction
        {
            get { return selectedMalfunction; }
            set { this.RaiseAndSetIfChanged(ref selectedMalfunction, value); }
        }
        private MalfunctionModel selectedMalfunction;

        private DataGrid grid;

        public void SetUiEvents()
        {
            // Returns when the control is not a MalfunctionsManagerControl, or when the grid is
            // already wired, so repeated calls never attach the handlers twice.
            if (UserControl is not MalfunctionsManagerControl ctrl || grid != null) return;
            grid = ctrl.GridInControl;
            grid.DoubleTapped += GridInControl_DoubleTapped;
            grid.CellPointerPressed += GridInControl_CellPointerPressed;
            grid.ContextMenu.Opening += ContextMenu_ContextMenuOpening;
        }

        private void GridInControl_DoubleTapped(object sender, RoutedEventArgs e)
        {
            HandleSelectedMalfunction();
        }

        /// <summary>
        /// Selects the row under the pointer, so the context menu and hotkeys act on the row just
        /// clicked.
        /// </summary>
        private void GridInControl_CellPointerPressed(object sender, DataGridCellPointerPressedEventArgs e)
        {
            (UserControl as IWithGrid).GridInControl.SelectedItem = e.Row.DataContext;
        }

        private void ContextMenu_ContextMenuOpening(object sender, CancelEventArgs e)
        {
            // Cancels the opening while the menu is already open.
            if ((UserControl as MalfunctionsManagerControl).GridInControl.ContextMenu.IsOpen)
            {
                e.Cancel = true;
            }
        }

        public void CheckMalfunctionsToAlarm()
        {
            // Example: as an operator, with one New malfunction whose MuteTimeRest is 0, the alarm
            // plays. If that malfunction is muted, or the user lacks the Operator role, the alarm
            // stops.
            if (App.DataService.Roles.Roles.HasFlag(RolesEnum.Operator) && Malfunctions.Any(m => m.State == MalfunctionStateEnum.New && m.MuteTimeRest == 0))
                PlayAlarm();
            else
                StopAlarm();
        }

        private void StopAlarm()
        {
            App.SoundService.StopSound(Services.SoundService.SoundType.FaultSound);
        }

        private void PlayAlarm()
        {
            // Stopping first keeps repeated calls from starting overlapping playback of the same
            // sound.
            StopAlarm();
            App.SoundService.PlaySound(Services.SoundService.SoundType.FaultSound, Services.SoundService.PlayingType.RepeatWithGap,6,0);
        }

        /// <summary>
        /// Malfunctions with a running mute countdown. The Contains check below keeps each one in
        /// the list at most once.
        /// </summary>
        private readonly List<MalfunctionModel> mutedMalfunctions = new List<MalfunctionModel>();

        public void TemporarilyMuteSelected()
        {
            // An already-muted malfunction keeps its current countdown rather than being reset.
            // The alarm is re-checked in every case.
            if (SelectedMalfunction != null && !mutedMalfunctions.Contains(SelectedMalfunction))
            {
                mutedMalfunctions.Add(SelectedMalfunction);
                // MuteTimeRest drops by one per one-second tick, so a configured value of 30
                // unmutes after about 30 seconds.
                SelectedMalfunction.MuteTimeRest = App.ConfigurationService.Alarm_AlarmMuteTime;
                muteTimer.Start();
            }
            CheckMalfunctionsToAlarm();
        }

        private void MuteTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Expired entries are collected first and removed after the loop, because the list
            // cannot change while it is being enumerated.
            var toUnmute = new List<MalfunctionModel>();
            foreach (var muted in mutedMalfunctions)
            {
                muted.MuteTimeRest--;
                if (muted.MuteTimeRest <= 0)
                {
                    // Clamped at 0 so the alarm check, which tests for exactly 0, sees the
                    // malfunction as unmuted.
                    muted.MuteTimeRest = 0;
                    toUnmute.Add(muted);
                }
            }
            if (toUnmute.Count > 0)
            {
                mutedMalfunctions.RemoveMany(toUnmute);
                CheckMalfunctionsToAlarm();
            }
            // The timer stops once no mutes remain; muting another malfunction starts it again.
            if (mutedMalfunctions.Count == 0)
                muteTimer.Stop();
        }

        private readonly Timer muteTimer;
        /// <summary>
        /// Command id of the latest open request, compared with incoming MALFUNCTION_OPEN replies.
        /// </summary>
        private uint malfunctionOpenCommandId = 0;
        public void HandleMalfunction(MalfunctionModel malfunction)
        {
            malfunctionOpenCommandId = App.RequestService.MalfunctionOpen(malfunction.Id);
        }

        /// <summary>
        /// Cancels the selected malfunction without a comment; with nothing selected, it does
        /// nothing.
        /// </summary>
        public void CloseMalfunction()
        {
            if (SelectedMalfunction != null)
                App.RequestService.MalfunctionClose(SelectedMalfunction.Id, MalfunctionActionEnum.Cancel);
        }

        public void HandleSelectedMalfunction()
        {
            if (SelectedMalfunction != null)
                HandleMalfunction(SelectedMalfunction);
        }

        /// <summary>
        /// With nothing selected, picks the last item. Otherwise moves one position forward and
        /// stays put at the end. If the selection is no longer in the list, IndexOf gives -1, so
        /// the first item is chosen.
        /// </summary>
        private void NextMalfunction()
        {
            if (SelectedMalfunction == null)
                SelectedMalfunction = Malfunctions.LastOrDefault();
            else
            {
                var i = Malfunctions.IndexOf(SelectedMalfunction);
                if (Malfunctions.Count > (i + 1))
                    SelectedMalfunction = Malfunctions[i + 1];
            }
        }

        /// <summary>
        /// With nothing selected, picks the first item. Otherwise moves one position back and stays
        /// put at index 0. A selection missing from the list (index -1) is left unchanged.
        /// </summary>
        private void PreviousMalfunction()
        {
            if (SelectedMalfunction == null)
                SelectedMalfunction = Malfunctions.FirstOrDefault();
            else
            {
                var i = Malfunctions.IndexOf(SelectedMalfunction);
                if (i > 0)
                    SelectedMalfunction = Malfunctions[i - 1];
            }
        }

        /// <summary>
        /// Same site-card flow as in the handler view model, but for the selected malfunction. With
        /// no selection, nothing happens.
        /// </summary>
        private async void ShowSiteCard()
        {
            var sites = SelectedMalfunction?.Sites;
            if (sites != null && sites.Count() > 0)
            {
                if (sites.Count() == 1)
                {
                    var scw = new SiteCard(sites.First());
                    scw.Show();
                }
                else
                {
                    var selectedSite = await MessageBoxControl.MB.Show(App.StringResourcesService["selectSite"], App.StringResourcesService["malfunctionMonitor"], sites);
                    if (selectedSite != null)
                    {
                        var scw = new SiteCard(selectedSite as SiteModel);
                        scw.Show();
                    }
                }
            }
        }

        /// <summary>
        /// Function-key bindings for opening handling, moving through the list, and showing the
        /// site card.
        /// </summary>
        public List<HotkeyEntry> GetHotkeys()
        {
            var hotkeys = new List<HotkeyEntry>();
            hotkeys.Add(new HotkeyEntry(App.StringResourcesService["malfunctionHandling"], HandleSelectedMalfunction, FButton.F6, FMod.None));
            hotkeys.Add(new HotkeyEntry(App.StringResourcesService["previousMalfunction"], PreviousMalfunction, FButton.F4, FMod.None));
            hotkeys.Add(new HotkeyEntry(App.StringResourcesService["nextMalfunction"], NextMalfunction, FButton.F5, FMod.None));
            hotkeys.Add(new HotkeyEntry(App.StringResourcesService["steCard"], ShowSiteCard, FButton.F9, FMod.None));
            return hotkeys;
        }

        public void Dispose()
        {
        }
    }
}
