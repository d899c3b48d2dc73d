using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using ArmCross.Models;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.ViewModels;
using ArmCross.ViewModels.Map;
using ArmCross.ViewModels.VideoMonitoring;
using ArmCross.Views;
using ArmCross.Views.CustomTreeView;
using ArmCross.Views.Map;
using ArmCross.Views.VideoMonitoring;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Mapsui.Layers;
using Mapsui.Providers;
using Mapsui.UI.Avalonia;
using ReactiveUI;
using Xunit;
using static ArmCross.Tests.UI;
using TimePicker = ArmCross.Views.TimePicker;
using ScheduleEntry = ArmCross.Models.ScheduleEntryModel.ScheduleEntryModel.ScheduleEntry;

namespace ArmCross.Tests
{
    // Schedules (job 13), map (job 15) and video (job 16) against the server stand-in (seed.json): site 1 «Берёзка» (device 10001,
    // sections 1 «Торговый зал» without a schedule and 2 «Подсобка» on template 1), schedule templates 1 «Рабочие дни 9-18» and 2 «Выходные».
    [Collection("App services")]
    public class ScheduleMapVideoTests
    {
        // twice the shared patience: reports and maps wait on wkhtmltopdf and the map's layers
        private static Task WaitFor(Func<bool> done) => UI.WaitFor(done, 20);

        /// <summary>
        /// Waits for a window of that type with the same doubled patience of 20 as WaitFor.
        /// </summary>
        private static Task<T> Opened<T>() where T : Window => UI.Opened<T>(20);

        /// <summary>
        /// Hands the answer key on to the shared message helper, again with a patience of 20, and
        /// returns what that helper returns.
        /// </summary>
        private static Task<string> Message(string answer = "ok") => UI.Message(answer, 20);

        /// <summary>
        /// Finds the sites dock by its localized title in the main window and keeps the view model
        /// half of the returned pair.
        /// </summary>
        private static SiteTreeViewModel Tree(AppHarness app) =>
            app.Main.FindDock<SiteTreeViewGrid, SiteTreeViewModel>(true, App.StringResourcesService["sites"]).Item2;

        /// <summary>
        /// Takes the first device of the named site and its section with that id; First throws when
        /// either is missing, so a seed mismatch fails the test at once.
        /// </summary>
        private static SectionModel Section(string site, uint id) => Site(site).Devices.First().Sections.First(s => s.Id == id);

        // a period typed into the TimePickers of the ScheduleAddView (checked when the field loses focus)
        private static void Type(ScheduleAddView view, string picker, string text)
        {
            // The text box named "time" inside the picker is where the typed period goes.
            var box = view.FindControl<TimePicker>(picker).FindControl<TextBox>("time");
            box.Text = text;
            // Setting Text moves no focus, so the event is raised by hand to make the picker run
            // its check.
            box.RaiseEvent(new RoutedEventArgs(InputElement.LostFocusEvent));
        }

        /// <summary>
        /// Every Layer's DataSource is read as a MemoryProvider through its non-public Features
        /// property, and each feature's "Label" field is collected; a layer with another kind of
        /// source makes GetValue throw.
        /// </summary>
        private static IEnumerable<string> Labels(MapWindow window) => window.FindControl<MapControl>("map").Map.Layers.OfType<Layer>()
            .SelectMany(l => (IEnumerable<Feature>)typeof(MemoryProvider).GetProperty("Features", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(l.DataSource))
            .Select(f => (string)f["Label"]);

        [AvaloniaFact]
        public async Task Schedule_added_with_its_periods_is_assigned_to_the_section_and_listed_by_the_manager()
        {
            // Each test logs in on its own, and the using disposes the session when the test ends.
            using var app = await AppHarness.LoginAs("engineer");
            var tree = Tree(app);
            // Section 1 of the site starts with no schedule, so anything assigned to it later
            // comes from this test.
            tree.SelectedItem = Section("Магазин «Берёзка»", 1);
            Run(tree.SchedulesCommand);
            var manager = await Opened<ScheduleManager>();
            var vm = (ScheduleManagerViewModel)manager.DataContext;
            // Three entries: the two seed templates plus the one with Id -1, which is picked below
            // to start an empty schedule.
            await WaitFor(() => vm.ScheduleTemplates.Count == 3);
            vm.SelectedTemplate = vm.ScheduleTemplates.First(t => t.Name == "Выходные");
            await WaitFor(() => vm.Schedules.Count == 2);
            // Each period is rendered as day type, start and end, in the order the manager lists
            // them.
            Assert.Equal(new[] { "По выходным 00:00 23:59", "Пн 10:00 16:00" }, vm.Schedules.Select(s => $"{s.DayTypeName} {s.TimeStartStr} {s.TimeEndStr}"));

            vm.SelectedTemplate = vm.ScheduleTemplates.First(t => t.Id == -1);
            // Adds to the empty Id -1 schedule, which is why exactly one period is awaited
            // afterwards.
            Run(vm.AddCommand);
            var add = await Opened<ScheduleAddView>();
            var addVm = (ScheduleAddViewModel)add.DataContext;
            // With day type 3 and the Monday and Wednesday boxes ticked, the period's day text
            // becomes "Пн, Ср".
            addVm.SelectedDayType = addVm.DayTypes.First(d => d.Id == 3);
            add.FindControl<CheckBox>("CheckboxPn").IsChecked = true;
            add.FindControl<CheckBox>("CheckboxSr").IsChecked = true;
            // Typed without a colon: "0800" is shown as 08:00 and "2030" as 20:30.
            Type(add, "StartPick", "0800");
            Type(add, "EndPick", "2030");
            Press(add, "ok");
            // The add window closes on OK and its period lands in the manager's list.
            await WaitFor(() => vm.Schedules.Count == 1);
            // the edit form opens with the period's days and times, so OK keeps the period as it was
            vm.SelectedSchedule = vm.Schedules[0];
            // The edit form is the same ScheduleAddView type, opened on the selected period.
            Run(vm.EditCommand);
            var edit = await Opened<ScheduleAddView>();
            Press(edit, "ok");
            // The list is read only after the edit window has gone, so the OK has been applied.
            await WaitFor(() => !UI.Windows().Contains(edit));
            Assert.Equal("Пн, Ср 08:00 20:30", $"{vm.Schedules[0].DayTypeName} {vm.Schedules[0].TimeStartStr} {vm.Schedules[0].TimeEndStr}");
            vm.ScheduleName = "Смена";
            // Saving with a name assigns the schedule to the section and closes the manager once
            // the message is answered.
            Run(vm.SaveCommand);
            Assert.Contains(App.StringResourcesService["scheduleSaved"], await Message());
            // A new schedule gets an id above the two seed templates, which is how the assignment
            // is detected.
            await WaitFor(() => !UI.Windows().Contains(manager) && Section("Магазин «Берёзка»", 1).ScheduleId > 2);

            // Reopening from the tree shows what the server now holds for the section, not the
            // earlier view model's state.
            tree.SelectedItem = Section("Магазин «Берёзка»", 1);
            Run(tree.SchedulesCommand);
            vm = (ScheduleManagerViewModel)(await Opened<ScheduleManager>()).DataContext;
            await WaitFor(() => vm.Schedules.Count == 1);
            Assert.Equal("Смена", vm.ScheduleName);
            Assert.Equal("Пн, Ср 08:00 20:30", $"{vm.Schedules[0].DayTypeName} {vm.Schedules[0].TimeStartStr} {vm.Schedules[0].TimeEndStr}");

            // the loaded schedule saved again keeps its name
            var assigned = Section("Магазин «Берёзка»", 1).ScheduleId;
            // The window is captured before saving so that its closing can be awaited afterwards.
            manager = UI.Windows().OfType<ScheduleManager>().Single(w => w.DataContext == vm);
            Run(vm.SaveCommand);
            Assert.Contains(App.StringResourcesService["scheduleSaved"], await Message());
            // A second save yields a higher id than before, so saving creates a new schedule
            // instead of overwriting the assigned one.
            await WaitFor(() => !UI.Windows().Contains(manager) && Section("Магазин «Берёзка»", 1).ScheduleId > assigned);
            tree.SelectedItem = Section("Магазин «Берёзка»", 1);
            Run(tree.SchedulesCommand);
            vm = (ScheduleManagerViewModel)(await Opened<ScheduleManager>()).DataContext;
            await WaitFor(() => vm.Schedules.Count == 1);
            Assert.Equal("Смена", vm.ScheduleName);
            // Leaves through Cancel, so the last manager window is not saved again.
            Run(vm.CancelCommand);
        }

        [AvaloniaFact]
        public async Task Schedule_without_periods_or_a_nameless_template_is_refused_and_times_are_corrected()
        {
            using var app = await AppHarness.LoginAs("engineer");
            // Built by hand with the device id and section 1, bypassing the tree so the refusals
            // can be tested alone.
            var manager = new ScheduleManager();
            var vm = new ScheduleManagerViewModel(Site("Магазин «Берёзка»").Devices.First().Id, 1, manager) { UserControl = manager };
            manager.DataContext = vm;
            manager.Show();
            await WaitFor(() => vm.ScheduleTemplates.Count == 3);

            // Saving with no periods at all is refused before anything reaches the server.
            Run(vm.SaveCommand);
            Assert.Contains(App.StringResourcesService["scheduleShouldHavePeriod"], await Message());

            vm.SelectedTemplate = vm.ScheduleTemplates.First(t => t.Id == -1);
            // The period is put straight into the list: 22:00 to 06:00, crossing midnight.
            vm.Schedules.Add(new ScheduleEntry(DateTime.Today.AddHours(22), DateTime.Today.AddHours(6)));
            // Saving as a template needs a name, and none was set, so this save is refused too.
            vm.IsTemplate = true;
            Run(vm.SaveCommand);
            Assert.Contains(App.StringResourcesService["needNameToSaveAsTemplate"], await Message());
            manager.Close();

            // A standalone add view, so the picker's corrections can be read without a manager
            // around it.
            var add = new ScheduleAddView();
            add.DataContext = new ScheduleAddViewModel { UserControl = add };
            add.Show();
            // A single digit is read as an hour ("7" is 07:00), three digits as h:mm ("930" is
            // 09:30), and an out-of-range entry such as "2599" is not refused but shown as 02:50.
            foreach (var (typed, shown) in new[] { ("7", "07:00"), ("930", "09:30"), ("2599", "02:50"), ("12:45", "12:45") })
            {
                Type(add, "StartPick", typed);
                Assert.Equal(shown, add.FindControl<TimePicker>("StartPick").Result);
            }
            Type(add, "EndPick", "0600");
            Press(add, "ok");
            // an end before the start is an overnight period (22:00 - 06:00), not refused
            Assert.Equal((12 * 60 + 45, 6 * 60), (add.Result.TimeStartServer, add.Result.TimeEndServer));
        }

        [AvaloniaFact]
        public async Task Site_tree_shows_all_sites_on_the_map()
        {
            using var app = await AppHarness.LoginAs("operator");
            // The operator opens the map of all sites from the tree.
            Run(Tree(app).SiteMapCommand);
            var map = await Opened<MapWindow>();

            // Each site known to the data service must have its name among the map's labels.
            Assert.All(App.DataService.Sites, s => Assert.Contains(s.Name, Labels(map)));
            // The OK button stays hidden because this map only shows sites and picks no point.
            Assert.False(((MapWindowViewModel)map.DataContext).OkVisible);
            map.Close();
        }

        [AvaloniaFact]
        public async Task Site_creator_takes_the_point_picked_on_the_map()
        {
            using var app = await AppHarness.LoginAs("engineer");
            var tree = Tree(app);
            tree.SelectedItem = Site("Аптека №5");
            // Editing an existing site opens the site creator, whose location button opens the
            // map.
            Run(tree.EditSiteCommand);
            var creator = (SiteCreatorViewModel)(await Opened<SiteCreatorWindow>()).DataContext;
            creator.SetSiteLocation();
            var map = await Opened<MapWindow>();
            // Only the edited site's label is on the map before a point is picked.
            Assert.Equal(new[] { "Аптека №5" }, Labels(map));

            // The first toggle button of the map window is switched on before the click; the pick
            // below depends on it.
            map.GetLogicalDescendants().OfType<ToggleButton>().First().IsChecked = true;
            var control = map.FindControl<MapControl>("map");
            // Until layout has run the control has no size, and the translated point would be
            // meaningless.
            await WaitFor(() => control.Bounds.Width > 0);
            // The control's point (100, 80) is turned into window coordinates, because the mouse
            // is driven on the window.
            var at = control.TranslatePoint(new Point(100, 80), map).Value;
            map.MouseDown(at, MouseButton.Left);
            map.MouseUp(at, MouseButton.Left);
            // The expected place is worked out from the same control point through the map's own
            // projection: world X and Y in spherical Mercator become longitude and latitude.
            var world = control.GetMapInfo(new Mapsui.Geometries.Point(100, 80)).WorldPosition;
            var lonLat = Mapsui.Projection.SphericalMercator.ToLonLat(world.X, world.Y);
            // The picked point is drawn with its own label next to the site.
            Assert.Contains(Labels(map), l => l == "Новое местоположение");
            Press(map, "ok");

            await WaitFor(() => !UI.Windows().Contains(map));
            // Latitude is Y and longitude X of the converted point, compared to six decimals.
            Assert.Equal(lonLat.Y, creator.Location.Lat, 6);
            Assert.Equal(lonLat.X, creator.Location.Lon, 6);
        }

        [AvaloniaFact]
        public async Task Squad_sent_to_an_alarm_and_the_alarm_are_shown_at_the_site()
        {
            using var app = await AppHarness.LoginAs("operator");
            var site = Site("Аптека №5");
            // A panic from the site's device raises an alarm, which is awaited before it is
            // handled.
            App.RequestService.SendPanic(site.Devices.First().Id);
            await WaitFor(() => App.DataService.Alarms.Any(a => a.DeviceId == site.Devices.First().Id));
            var alarm = App.DataService.Alarms.First(a => a.DeviceId == site.Devices.First().Id);
            // The alarm is opened and closed with a squad sent, after which the data service lists
            // a squad entry with a non-null Operator for it.
            App.RequestService.AlarmOpen(alarm.AlarmId);
            App.RequestService.AlarmClose(alarm.AlarmId, 1, "", 8);
            await WaitFor(() => App.DataService.AlarmGuards.Any(g => g.AlarmId == alarm.AlarmId && g.Operator != null));

            // the squad's place (LOCATION_GET) and the site it was sent to, from the squads dock
            var squads = new PoliceSquadsControlViewModel { SelectedSquad = App.DataService.AlarmGuards.First(g => g.AlarmId == alarm.AlarmId) };
            // The command runs on the squad entry set as SelectedSquad.
            squads.MapCommand.Execute(null);
            var map = await Opened<MapWindow>();
            // The squad's label is awaited because its place comes in with a later answer; the
            // site label is checked after it.
            await WaitFor(() => Labels(map).Contains("ГБР-1"));
            Assert.Contains("Аптека №5", Labels(map));
            map.Close();

            // the alarm's situational map of the alarm handling control
            map = MapWindow.MapView1SiteWithSentGZ(site, App.DataService.AlarmGuards.First(g => g.AlarmId == alarm.AlarmId).Operator);
            map.Show();
            await WaitFor(() => Labels(map).Contains("ГБР-1"));
            Assert.Contains("Аптека №5", Labels(map));
            map.Close();
        }

        // the Ivideon stand-in on a free port of this process (cameras of seed.json's iv_accounts); the client's requests go to it
        private static IvideonServer.Api Ivideon()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            App.ConfigurationService.ThirdPartyServices_IvideonApiServer = $"http://127.0.0.1:{port}";
            return new IvideonServer.Api(File.ReadAllText("seed.json"), port);
        }

        [AvaloniaFact]
        public async Task Camera_listed_by_Ivideon_is_bound_to_a_zone_kept_at_the_next_login_revoked_and_its_stream_window_shows_the_players_state()
        {
            // The server's Store from the first session seeds the second login, so the binding
            // made here must survive through it.
            DozorServer.Store store;
            string ivideonAddress;
            // The first session is disposed at the end of this block, before the second login.
            using (var first = await AppHarness.LoginAs("engineer"))
            {
                var ivideon = Ivideon();
                ivideonAddress = App.ConfigurationService.ThirdPartyServices_IvideonApiServer;
                var firstTree = Tree(first);
                // The zone "Ворота" of section 1 of the warehouse site is the one the camera gets
                // bound to.
                firstTree.SelectedItem = Section("Склад ООО «Вектор»", 1).Zones.First(z => z.Name == "Ворота");
                Run(firstTree.BindCameraCommand);
                var cameras = await Opened<CamerasWindow>();
                var vm = (CamerasViewModel)cameras.DataContext;
                // the cameras of the token the server gives for the zone's domain (IV_GET_TOKEN)
                await WaitFor(() => vm.Cameras.Count > 0);
                Assert.Equal(new[] { "Ворота склада", "Торговый зал" }, vm.Cameras.Select(c => c.Name));
                Assert.Equal(App.StringResourcesService["cameraListReceived"], vm.Status);

                // the service stopped: the refresh shows its status and the window goes on
                ivideon.Dispose();
                // Right after the refresh, with the service gone, the status is the receiving one
                // and the window stays open.
                Press(cameras, "updateList");
                Assert.Equal(App.StringResourcesService["cameraListReceiving"], vm.Status);

                // The camera list was loaded before the stop, so the first camera can still be
                // bound.
                vm.SelectedCamera = vm.Cameras[0];
                Press(cameras, "bind");
                Assert.Contains(string.Format(App.StringResourcesService["cameraAssigned"], "Ворота склада", "Ворота"), await Message());
                await WaitFor(() => !UI.Windows().Contains(cameras));
                // The Store is taken inside the block, before the session is disposed.
                store = first.Store;
            }

            // the next login gets the binding with IV_GET_RELATIONS
            using var app = await AppHarness.LoginAs("engineer", null, store);
            App.ConfigurationService.ThirdPartyServices_IvideonApiServer = ivideonAddress;
            var tree = Tree(app);
            var zone = Section("Склад ООО «Вектор»", 1).Zones.First(z => z.Name == "Ворота");
            tree.SelectedItem = zone;
            // The zone now carries the bound camera's id as the server returned it.
            Assert.Equal("100-4f1c2d9e:0", zone.CameraId);
            Assert.True(tree.CanRevokeCamera);

            // the stream window with the Ivideon service stopped: no stream link
            Run(tree.OpenStreamCommand);
            var player = await Opened<StreamPlayerWindow>();
            var stream = (StreamPlayerViewModel)player.DataContext;
            Assert.Equal("100-4f1c2d9e:0", stream.CameraId);
            await WaitFor(() => stream.Status == App.StringResourcesService["getStreamLinkFaild"]);
            // Without a link the stream area stays hidden.
            Assert.False(stream.IsStreamVisible);
            player.Close();

            // a site's RTSP link that nothing answers: the player's error
            stream = new StreamPlayerViewModel(null, 1, "rtsp://127.0.0.1:9/live");
            player = new StreamPlayerWindow { DataContext = stream };
            stream.UserControl = player;
            player.Show();
            await WaitFor(() => stream.Status == App.StringResourcesService["noVideo"]);
            player.Close();

            // Revoking asks for confirmation, answered "yes", and then reports the result,
            // answered "ok"; after both, the zone has no camera.
            Run(tree.RevokeCameraCommand);
            await Message("yes");
            await Message();
            Assert.Null(zone.CameraId);
        }

        [AvaloniaFact]
        public async Task Ivideon_web_session_opens_with_a_token_and_the_user_is_revoked()
        {
            using var app = await AppHarness.LoginAs("engineer");
            // An empty host address is refused with a message before any session is asked for.
            App.ConfigurationService.ThirdPartyServices_IvideonHostServer = "";
            app.Main.BindIvideonUserToDomain();
            Assert.Contains(App.StringResourcesService["iviHostEmpty"], await Message());

            App.ConfigurationService.ThirdPartyServices_IvideonHostServer = "http://127.0.0.1:9";
            app.Main.BindIvideonUserToDomain();
            // The session arrives asynchronously from the server, so it is awaited before the URL
            // is checked.
            await WaitFor(() => app.Main.ivideonSession != null);
            // The URL is the host, "iv.php", the session and the shell's language code.
            Assert.Equal($"http://127.0.0.1:9/iv.php?session={app.Main.ivideonSession}&lang={App.ConfigurationService.Shell_LanguageCode}", app.Main.ivideonUrl);

            var revoked = false;
            // The handler is attached before the unbind so the IV_DEL_USER answer cannot be
            // missed, and it counts only a positive Result.
            App.ResponseService.AfterResponseHandled += (response, packet) => revoked |= response.Query == "IV_DEL_USER" && response.Result > 0;
            app.Main.UnbindIvideonUserToDomain();
            // The unbind asks for confirmation first; the flag is set only after that answer.
            await Message("yes");
            await WaitFor(() => revoked);
        }
    }
}
