/*
 * Checks operator and officer work in the main window against the seeded server data: alarms
 * arriving, being handled, handed over and closed; police squads; the sites monitor and tree; the
 * events journal; and malfunctions. Each test logs in through AppHarness, finds a dock through the
 * main window and drives its view model, raising input events only where a view's own handler is
 * what opens a tab. Requests also go straight through App.RequestService to make the server
 * produce alarms or events. Results are read back from App.DataService and from the docks.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ArmCross.Models;
using ArmCross.Models.AlarmGuardModel;
using ArmCross.Utils.CustomControls.EventsViewer;
using ArmCross.ViewModels;
using ArmCross.ViewModels.AlarmGuards;
using ArmCross.ViewModels.MalfunctionsManager;
using ArmCross.Views;
using ArmCross.Views.AlarmGuards;
using ArmCross.Views.AlarmMonitor.Manager;
using ArmCross.Views.CustomTreeView;
using ArmCross.Views.MalfunctionsManager;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Xunit;
using static ArmCross.Tests.UI;

namespace ArmCross.Tests
{
    // Operator / officer jobs (alarm monitor and handling, sites monitor, events journal, malfunctions, police squads) against
    // the server stand-in (seed.json): open alarm 1 on device 101 (site «Берёзка»), malfunction 1 on device 103, 7 events.
    [Collection("App services")]
    public class OperatorTests
    {
        // the alarm alert that shows up, closed by a key once it has placed itself
        private async Task CloseAlert()
        {
            var alert = await Opened<AlarmAlertWindow>();
            await Task.Delay(200);
            // Escape sent as a KeyDown closes the alert synchronously, so the check right after
            // needs no wait.
            alert.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
            Assert.DoesNotContain(alert, UI.Windows());
        }

        /// <summary>
        /// The alarm monitor dock is present right after login, without opening it from a menu.
        /// </summary>
        private static AlarmManagerControlViewModel Monitor(AppHarness app) => app.Main.FindDock<AlarmManagerControl, AlarmManagerControlViewModel>().Item2;

        private static bool Shown(AlarmManagerControlViewModel monitor, int alarmId) => monitor.Alarms.Any(a => a.AlarmId == alarmId);

        // double-taps the alarm in the monitor and returns its handling tab
        private static async Task<NewAlarmHandlingControlViewModel> Handle(AppHarness app, AlarmManagerControlViewModel monitor, int alarmId)
        {
            // The selection is set before the double-tap because the tap is raised on the whole
            // grid at a default position and carries no row.
            monitor.SelectedAlarm = monitor.Alarms.First(a => a.AlarmId == alarmId);
            var grid = ((AlarmManagerControl)monitor.UserControl).GridInControl;
            // Builds a mouse press on the grid with no modifiers, only to wrap it in a
            // DoubleTapped event.
            var pointer = new PointerEventArgs(InputElement.PointerPressedEvent, grid, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true),
                grid, default, 0, new PointerPointProperties(), KeyModifiers.None);
            grid.RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, pointer));
            await WaitFor(() => app.Main.FindAlarmControlFromDocking(alarmId) != null);
            // The handling tab is found in the docking by alarm id; its DataContext is the
            // handling view model.
            return (NewAlarmHandlingControlViewModel)app.Main.FindAlarmControlFromDocking(alarmId).Item2.DataContext;
        }

        [AvaloniaFact]
        public async Task Seeded_and_panic_alarms_reach_the_monitor_with_the_alert()
        {
            using var app = await AppHarness.LoginAs("operator");
            var monitor = Monitor(app);
            // The seeded alarm 1 is in the monitor right after login.
            Assert.True(Shown(monitor, 1));

            // A panic from device 102 makes a second alarm, seen both in DataService and in the
            // monitor.
            App.RequestService.SendPanic(102);
            await WaitFor(() => App.DataService.Alarms.Count == 2 && monitor.Alarms.Count == 2);
            var panic = monitor.Alarms.First(a => a.AlarmId != 1);
            Assert.Equal(102, panic.DeviceId);
            // The alarm's site text names the site «Аптека».
            Assert.Contains("Аптека", panic.SitesStr);

            // The new alarm also raises the alert, which is closed here.
            await CloseAlert();
        }

        [AvaloniaFact]
        public async Task Alarm_handled_shows_its_events_refuses_closing_without_reason_and_closes_with_one()
        {
            using var app = await AppHarness.LoginAs("operator");
            var monitor = Monitor(app);
            var handling = await Handle(app, monitor, 1);
            // Events load after the tab opens; each must come from device 101, control number
            // 10001, site «Берёзка».
            await WaitFor(() => handling.Events.Count > 0);
            Assert.All(handling.Events, e => Assert.Equal((101, "10001", "Магазин «Берёзка»"), (e.DeviceId, e.ControlNumber, e.SiteName)));
            // Close reasons are listed without duplicate ids.
            Assert.Equal(handling.Reasons.Count, handling.Reasons.Select(r => r.Id).Distinct().Count());
            // Opening the tab marks the alarm as being handled by the operator.
            Assert.Equal(ReviewProcessingState.InProcessingByOperator, App.DataService.Alarms.First(a => a.AlarmId == 1).State);
            // cancel and the site card have each their own function key
            Assert.Equal(handling.GetHotkeys().Count, handling.GetHotkeys().Select(h => (h.Mod, h.Button)).Distinct().Count());

            // Closing with no reason chosen is refused with a message, and the alarm stays in the
            // monitor.
            Run(handling.CloseCommand);
            Assert.Contains(App.StringResourcesService["selectAlarmCloseReason"], await Message());
            Assert.True(Shown(monitor, 1));

            // SelectedReasonInt is a list index, not an id, so it is set to the index of reason 11
            // in Reasons.
            handling.SelectedReasonInt = handling.Reasons.IndexOf(handling.Reasons.First(r => r.Id == 11));
            handling.Comment = "Проверено";
            Run(handling.CloseCommand);
            // Closing with a reason removes the alarm from the monitor, its tab from the docks and
            // the alarm from DataService.
            await WaitFor(() => !Shown(monitor, 1) && app.Main.FindAlarmControlFromDocking(1) == null);
            Assert.DoesNotContain(App.DataService.Alarms, a => a.AlarmId == 1);
        }

        [AvaloniaFact]
        public async Task Alarm_handed_over_to_the_officer_leaves_the_monitor_of_an_operator_shown_only_his_alarms()
        {
            using var app = await AppHarness.LoginAs("operator");
            // The setting is switched and saved before the handling tab opens, so the hand-over
            // happens under it.
            App.ConfigurationService.Alarm_ShowToOperatorOnlyHisAlarms = true;
            App.ConfigurationService.SaveConfig();
            var monitor = Monitor(app);
            var handling = await Handle(app, monitor, 1);

            // Send hands the alarm to the officer; the state change is awaited in DataService
            // first, then the alarm leaving this operator's monitor and docks.
            Run(handling.SendCommand);
            await WaitFor(() => App.DataService.Alarms.Single(a => a.AlarmId == 1).State == ReviewProcessingState.ForwardedToOfficer);
            await WaitFor(() => !Shown(monitor, 1) && app.Main.FindAlarmControlFromDocking(1) == null);
        }

        [AvaloniaFact]
        public async Task Officer_forwards_an_alarm_to_a_squad_listed_in_the_police_squads_and_alarm_guards()
        {
            using var app = await AppHarness.LoginAs("officer");
            var monitor = Monitor(app);
            // The officer does not see alarm 1 until it is handed over.
            Assert.False(Shown(monitor, 1));

            // what the operator's "hand over" sends: the alarm goes to the officers
            App.RequestService.AlarmClose(1, 1, "", -1, "");
            await WaitFor(() => Shown(monitor, 1));
            await CloseAlert();

            var handling = await Handle(app, monitor, 1);
            // Users is null until loaded, and the null-conditional keeps the check false until
            // then.
            await WaitFor(() => handling.Users?.Count > 0);
            // Sending the alarm to the squad user creates an alarm-guard record for alarm 1.
            handling.SelectedUser = handling.Users.First(u => u.Login == "squad");
            Run(handling.SendCommand);
            await WaitFor(() => App.DataService.AlarmGuards.Any(g => g.AlarmId == 1));

            app.Main.GbrListCommandHandler();
            var (squadsView, squads) = app.Main.FindDock<PoliceSquadsControl, PoliceSquadsControlViewModel>();
            var guards = app.Main.FindDock<AlarmGuardsView, AlarmGuardsViewModel>().Item2;
            // The single listed squad is on its way to alarm 1.
            Assert.Equal(1, squads.PoliceSquads.Single().AlarmId);
            Assert.Equal(App.StringResourcesService["agOnWay"], squads.PoliceSquads.Single().StateStr);
            // The squads view model, the alarm guards view model and the squads grid all share one
            // collection instance.
            Assert.Same(squads.PoliceSquads, guards.GZList);
            Assert.Same(squads.PoliceSquads, squadsView.GridInControl.ItemsSource);
        }

        [AvaloniaFact]
        public async Task Officer_creates_a_squad_listed_free_in_the_police_squads_and_edits_it()
        {
            using var app = await AppHarness.LoginAs("officer");
            app.Main.GbrListCommandHandler();
            var squads = app.Main.FindDock<PoliceSquadsControl, PoliceSquadsControlViewModel>().Item2;

            // The squads dock adds users through the same user creator window as the users tab.
            Run(squads.AddUserCommand);
            var view = await Opened<UserCreatorView>();
            view.FindControl<TextBox>("login").Text = "squad2";
            view.FindControl<TextBox>("name").Text = "ГБР-2";
            view.FindControl<TextBox>("password").Text = "squad2123";
            view.FindControl<TextBox>("phone").Text = "79000000009";
            ((UserCreatorViewModel)view.DataContext).Save();
            Assert.Contains(App.StringResourcesService["userAdded"], await Message());
            // The new squad appears in the list as free; Operator is null-checked because an entry
            // may have none.
            await WaitFor(() => squads.PoliceSquads.Any(g => g.Operator?.Login == "squad2" && g.State == AlarmGuardEnum.Free));

            // Keeps the entry so the rename can be checked on that same object.
            var squad = squads.SelectedSquad = squads.PoliceSquads.Single(g => g.Operator?.Login == "squad2");
            Run(squads.EditUserCommand);
            view = await Opened<UserCreatorView>();
            view.FindControl<TextBox>("name").Text = "ГБР-2 (резерв)";
            ((UserCreatorViewModel)view.DataContext).Save();
            Assert.Contains(App.StringResourcesService["userEdited"], await Message());
            // The rename reaches the squad's operator name.
            await WaitFor(() => squad.Operator?.Name == "ГБР-2 (резерв)");
        }

        [AvaloniaFact]
        public async Task Sites_item_of_the_operator_menu_shows_the_site_tree_again_in_a_dock()
        {
            using var app = await AppHarness.LoginAs("operator");
            app.Main.OperatorSitesCommandHandler();
            var tree = app.Main.FindDock<SiteTreeViewGrid, SiteTreeViewModel>().Item1;
            // Once shown, the tree dock sits inside the main window's visual tree.
            await WaitFor(() => tree.GetVisualRoot() == App.MainWindow);
        }

        [AvaloniaFact]
        public async Task Sites_monitor_shows_the_sites_and_arms_one()
        {
            using var app = await AppHarness.LoginAs("operator");
            app.Main.SitesMonitorCommandHandler();
            var monitor = app.Main.FindDock<SitesMonitorControl, SitesMonitorViewModel>().Item2;
            // The monitor shows exactly the sites that have at least one device, compared as
            // sorted id lists.
            Assert.Equal(App.DataService.Sites.Where(s => s.Devices.Count > 0).Select(s => s.Id).OrderBy(i => i), monitor.DisplaySites.Select(s => s.Id).OrderBy(i => i));

            // Arms the site holding device 103; an active class-4 event from device 103 must
            // follow.
            monitor.CurrentSite = monitor.DisplaySites.First(s => s.Devices.Any(d => d.Id == 103));
            monitor.Arm();
            await WaitFor(() => App.DataService.Events.Any(e => e.DeviceId == 103 && e.Class == 4 && e.Active == 1));

            // device 10001 (parted) also serves the warehouse: arming the warehouse leaves the shop's sections alone
            int commands = 0;
            // Counts COMMAND_SET responses from here on; the handler stays subscribed for the rest
            // of the test.
            App.ResponseService.AfterResponseHandled += (response, packet) => commands += response.Query == "COMMAND_SET" ? 1 : 0;
            // Device 101 is assigned to the same site, and the site is read again from DataService
            // so the monitor arms the updated copy.
            App.RequestService.AssignDeviceToSite(101, monitor.CurrentSite.Id);
            await WaitFor(() => App.DataService.Sites.Single(s => s.Id == monitor.CurrentSite.Id).Devices.Any(d => d.Id == 101));
            monitor.CurrentSite = App.DataService.Sites.Single(s => s.Id == monitor.CurrentSite.Id);
            monitor.Arm();
            await WaitFor(() => commands > 0);
            // A fixed wait lets any further responses arrive before exactly one is required.
            await Task.Delay(500);
            Assert.Equal(1, commands);
        }

        [AvaloniaFact]
        public async Task Events_journal_shows_preloaded_and_new_events_and_filters_by_class_and_control_number()
        {
            using var app = await AppHarness.LoginAs("operator");
            app.Main.OperatorEventsJournalCommandHandler();
            var viewer = app.Main.FindDock<EventsControl, EventsControlViewModel>().Item1.FindControl<EventsViewer>("EventsV");
            // The viewer shows DataService's own event collection, not a copy.
            Assert.Same(App.DataService.Events, viewer.AllEvents);

            // With the class filter cleared, every event is listed.
            viewer.ClassCleanCommand();
            Assert.Equal(App.DataService.Events.Count, viewer.FilteredEvents.Count);
            Assert.NotEmpty(viewer.FeaturedEvents);

            // A panic from device 101 adds an event with reason 120 to the filtered list and opens
            // the alert closed next.
            App.RequestService.SendPanic(101);
            await WaitFor(() => viewer.FilteredEvents.Any(e => e.Reason == 120));
            await CloseAlert();

            // the «Тревога» button (class 0) shows the alarms' events, named so by the classes file
            viewer.ClassClickCommand(0);
            Assert.All(App.DataService.Alarms, a => Assert.Contains(viewer.FilteredEvents, e => e.Id == a.EventStarter.Id && e.ClassName == App.StringResourcesService["evClassAlarm"]));
            // A second click on class 0 turns that filter off again.
            viewer.ClassClickCommand(0);

            viewer.ClassClickCommand(4);
            Assert.NotEmpty(viewer.FilteredEvents);
            Assert.All(viewer.FilteredEvents, e => Assert.Equal(4, e.Class));
            // The class 4 filter lists exactly the class-4 events.
            Assert.Equal(App.DataService.Events.Count(e => e.Class == 4), viewer.FilteredEvents.Count);

            // The control number filter narrows the class-4 list further, to numbers starting with
            // 10002.
            viewer.ControlNumberField = "10002";
            viewer.FilterControlNumberCommand();
            Assert.NotEmpty(viewer.FilteredEvents);
            Assert.All(viewer.FilteredEvents, e => Assert.True(e.Class == 4 && e.ControlNumber.StartsWith("10002")));

            // Clearing both filters brings back the full list.
            viewer.ClassCleanCommand();
            viewer.ControlnumberCleanCommand();
            Assert.Equal(App.DataService.Events.Count, viewer.FilteredEvents.Count);
        }

        [AvaloniaFact]
        public async Task Malfunction_opened_shows_its_events_and_written_into_the_log_leaves_the_monitor()
        {
            using var app = await AppHarness.LoginAs("operator");
            var manager = app.Main.FindDock<MalfunctionsManagerControl, MalfunctionsManagerViewModel>().Item2;
            // The seed has exactly one malfunction.
            var malfunction = manager.Malfunctions.Single();

            manager.SelectedMalfunction = malfunction;
            // Handling the selected malfunction opens its tab, found in the docks by the
            // malfunction's id.
            manager.HandleSelectedMalfunction();
            await WaitFor(() => app.Main.FindMalfunctionControlFromDocking(malfunction.Id) != null);
            var handler = (MalfunctionHandlerViewModel)app.Main.FindMalfunctionControlFromDocking(malfunction.Id).Item2.DataContext;
            // Its events load after opening and must all come from device 103 at the warehouse
            // site; hotkeys must have unique modifier and key pairs.
            await WaitFor(() => handler.MalfEvents.Count > 0);
            Assert.All(handler.MalfEvents, e => Assert.Equal((103, "10003", "Склад ООО «Вектор»"), (e.DeviceId, e.ControlNumber, e.SiteName)));
            Assert.Equal(handler.GetHotkeys().Count, handler.GetHotkeys().Select(h => (h.Mod, h.Button)).Distinct().Count());

            handler.Comment = "Связь восстановлена";
            // Writing the malfunction into the log with a comment removes it from the manager and
            // closes its tab.
            handler.WriteMalfunctionIntoLog();
            await WaitFor(() => manager.Malfunctions.Count == 0 && app.Main.FindMalfunctionControlFromDocking(malfunction.Id) == null);
        }
    }
}
