/*
 * Drives the engineer's and the super admin's device jobs from end to end. Each test logs in
 * through AppHarness, selects a device, section or zone in the device tree, runs one of the tree's
 * commands, takes the window it opened through Opened, then fills and confirms that window's view
 * model. Success is read from the message box text, compared with string resources, and WaitFor
 * then polls the data service, the tree or the cache until the server's reply has been applied.
 * Every login builds its store from seed.json again, so a change made in one test does not carry
 * over to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ArmCross.Models;
using ArmCross.ViewModels;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.ViewModels.SuperAdmin;
using ArmCross.Views;
using ArmCross.Views.CustomTreeView;
using ArmCross.Views.SuperAdmin;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Xunit;
using static ArmCross.Tests.UI;

namespace ArmCross.Tests
{
    // Device jobs of the engineer (device tree dock and the windows its commands open) and of the super admin (import),
    // against the server stand-in (seed.json): devices 10001 and 10002 armed, 10003 disarmed on site 3, 10004 disarmed on no site.
    // Windows are opened by the tree's commands; internal view models are driven by reflection.
    [Collection("App services")]
    public class DeviceTests
    {
        /// <summary>
        /// Finds a public property by name at run time, so view models whose types are not
        /// referenced here can still be filled; the value must have the property's exact type,
        /// because a boxed int is not converted to uint.
        /// </summary>
        private static void Set(object vm, string property, object value) => vm.GetType().GetProperty(property).SetValue(vm, value);

        /// <summary>
        /// Invokes a public parameterless method by name; exceptions it throws come back wrapped in
        /// TargetInvocationException.
        /// </summary>
        private static void Call(object vm, string method) => vm.GetType().GetMethod(method).Invoke(vm, null);

        /// <summary>
        /// Looked up again on every call: EngineerDevicesCommandHandler replaces the dock, and a
        /// kept reference would point at the removed tree.
        /// </summary>
        private static DevicesTreeViewModel Tree(AppHarness app) => app.Main.FindDock<DevicesTreeViewGrid, DevicesTreeViewModel>().Item2;

        /// <summary>
        /// First throws when no device has that account, so callers wait for a new device before
        /// asking for it.
        /// </summary>
        private static DeviceModel Device(uint account) => App.DataService.Devices.First(d => d.Account == account);

        /// <summary>
        /// Gives null instead of throwing when the section or the zone is missing, so it can sit
        /// inside WaitFor predicates.
        /// </summary>
        private static ZoneModel Zone(uint account, uint section, string name) =>
            Device(account).Sections.FirstOrDefault(s => s.Id == section)?.Zones.FirstOrDefault(z => z.Name == name);

        [AvaloniaFact]
        public async Task Device_tree_lists_the_devices_and_its_menu_reaches_every_command()
        {
            using var app = await AppHarness.LoginAs("engineer");
            var (grid, tree) = app.Main.FindDock<DevicesTreeViewGrid, DevicesTreeViewModel>();

            // Accounts are sorted before comparing, because the tree's own order is not under
            // test.
            Assert.Equal(new uint[] { 10001, 10002, 10003, 10004 }, tree.DevicesTree.Select(i => ((DeviceModel)i.BindedObject).Account).OrderBy(a => a));
            // Sums the children of the device's section nodes, that is, the zone nodes two levels
            // below device 10001.
            Assert.Equal(5, tree.DevicesTree.First(i => ((DeviceModel)i.BindedObject).Account == 10001).Children.Sum(s => s.Children.Count));
            grid.GridInControl.ContextMenu.Open(grid.GridInControl);
            // Flattens one level of submenus and puts each top item before its own children, so
            // top items and subitems are checked alike.
            var items = grid.GridInControl.ContextMenu.Items.OfType<MenuItem>().SelectMany(m => m.Items.OfType<MenuItem>().Prepend(m)).ToList();
            // An item with neither a command nor subitems would do nothing when clicked; selecting
            // the headers makes a failure name those items.
            Assert.Empty(items.Where(m => m.Command == null && m.ItemCount == 0).Select(m => m.Header));
            Assert.True(items.Count > 30);
        }

        [AvaloniaFact]
        public async Task Device_search_selects_the_found_device_in_the_tree()
        {
            using var app = await AppHarness.LoginAs("engineer");
            Tree(app).DeviceSearchCommand();
            var search = (DeviceSearchViewModel)(await Opened<DeviceSearchWindow>()).DataContext;

            search.SearchText = "10003";
            search.Search();
            // The search for 10003 must give exactly one device, which is handed back to the tree.
            search.ToDeviceTree(search.Devices.Single());

            // Same checks identity: the tree must select the DataService instance itself.
            Assert.Same(Device(10003), Tree(app).SelectedDevice);
        }

        [AvaloniaFact]
        public async Task Assigning_with_a_wrong_pin_gives_the_server_error_and_the_right_pin_adds_the_device()
        {
            using var app = await AppHarness.LoginAs("engineer");
            Tree(app).AssignDevice();
            var assign = (AssignDeviceToDomainViewModel)(await Opened<AssignDeviceToDomainWindow>()).DataContext;
            assign.Account = 10005;
            // PIN 1 is refused by the server, and the device must not appear in the data service.
            assign.PinCode = 1;
            assign.SelectedCluster = assign.Clusters.First();

            assign.Assign();
            Assert.Contains(App.StringResourcesService["deviceNotAssigned"], await Message());
            Assert.DoesNotContain(App.DataService.Devices, d => d.Account == 10005);

            // The same view model and account are used; only the PIN changes.
            assign.PinCode = 1234;
            assign.Assign();
            Assert.Contains(App.StringResourcesService["deviceAssigned"], await Message());
            // The tree is filled after the reply arrives, so it is polled rather than checked
            // once.
            await WaitFor(() => Tree(app).DevicesTree.Any(i => ((DeviceModel)i.BindedObject).Account == 10005));

            Tree(app).SelectedItem = Device(10005);
            Tree(app).RevokeDevice(null);
            // The first box asks for confirmation and is answered with yes; the second carries the
            // result.
            await Message("yes");
            Assert.Contains(App.StringResourcesService["deviceUnassignedFromDomain"], await Message());
            await WaitFor(() => !Tree(app).DevicesTree.Any(i => ((DeviceModel)i.BindedObject).Account == 10005));
        }

        [AvaloniaFact]
        public async Task Device_assigned_to_a_site_and_revoked()
        {
            using var app = await AppHarness.LoginAs("engineer");
            Tree(app).SelectedItem = Device(10004);
            Tree(app).AssignToSite();
            var window = await Opened<AssignDeviceToSiteWindow>();
            var assign = (AssignDeviceToSiteViewModel)window.DataContext;
            // no site chosen: the button that would read SelectedSite.Id is not offered
            Assert.False(window.GetLogicalDescendants().OfType<Button>().First(b => (string)b.Content == App.StringResourcesService["assign"]).IsEffectivelyEnabled);

            // Site 3 is taken from the window's own list, which enables the assign button that was
            // disabled above.
            assign.SelectedSite = assign.Sites.First(s => s.Id == 3);
            Press(window, "assign");
            Assert.Contains(App.StringResourcesService["deviceAssigned"], await Message());
            // Polls the device's site list until the server's change has been applied.
            await WaitFor(() => Device(10004).Sites.Any(s => s.Id == 3));
            Assert.True(Tree(app).DeviceAssignedToSite);

            // the device's section rows of DEVICE_SITES still name no site (0): the tree asks which site to revoke from
            Tree(app).RevokeFromSite();
            var revoke = (RevokeDeviceFromSiteViewModel)(await Opened<RevokeDeviceFromSiteWindow>()).DataContext;
            // Single: the window must offer exactly the one site the device was just assigned to.
            revoke.SelectedSite = revoke.Sites.Single();
            revoke.Revoke();
            Assert.Contains(App.StringResourcesService["deviceUnassignedFromSite"], await Message());
            await WaitFor(() => !Device(10004).Sites.Any());
        }

        [AvaloniaFact]
        public async Task Zone_added_through_the_master_reaches_the_section_and_the_cache_then_is_renamed_and_deleted()
        {
            using var app = await AppHarness.LoginAs("engineer");
            var device = Device(10004);
            Tree(app).SelectedItem = device;
            Tree(app).AddZone();
            var master = (InteractiveMasterViewModel)(await Opened<InteractiveMasterWindow>()).DataContext;
            master.ZoneName = "Окно";
            // Detector 2 is chosen from the master's list; the new zone must carry it back.
            master.SelectedDetector = master.Detectors.First(d => d.Id == 2);

            master.Add();
            Assert.Contains(App.StringResourcesService["zoneAdded"], await Message());
            await WaitFor(() => Zone(10004, 1, "Окно") != null);
            // Both values are read from the zone that DataService now holds in section 1.
            Assert.Equal((2u, 2u), (Zone(10004, 1, "Окно").Id, Zone(10004, 1, "Окно").Detector));
            // The cache is filled apart from DataService, so it gets its own wait; the ?. with ==
            // true counts a null zone list as not there yet.
            await WaitFor(() => App.CacheService.CacheController.GetZones(device.Id, null, null)?.Any(z => z.Name == "Окно") == true);

            // RenameZone and DeleteZone below both act on this selected zone model.
            Tree(app).SelectedItem = Zone(10004, 1, "Окно");
            Tree(app).RenameZone();
            var edit = (EditZoneViewModel)(await Opened<EditZoneWindow>()).DataContext;
            edit.ZoneName = "Окно склада";
            edit.Save();
            Assert.Contains(App.StringResourcesService["zoneEdited"], await Message());
            await WaitFor(() => Zone(10004, 1, "Окно склада") != null);

            Tree(app).DeleteZone();
            Call((await Opened<DeleteZoneWindow>()).DataContext, "Delete");
            Assert.Contains(App.StringResourcesService["zoneDeleted"], await Message());
            await WaitFor(() => Zone(10004, 1, "Окно склада") == null);
            // != true passes on a null list as well as on a list without zone 2.
            await WaitFor(() => App.CacheService.CacheController.GetZones(device.Id, null, null)?.Any(z => z.Id == 2) != true);
        }

        [AvaloniaFact]
        public async Task Section_created_renamed_and_deleted_in_the_tree()
        {
            using var app = await AppHarness.LoginAs("engineer");
            var device = Device(10003);   // on Склад ООО «Вектор»
            // The tree item is kept so its children can be watched for the new section node.
            var deviceItem = Tree(app).DevicesTree.First(i => i.BindedObject == device);
            Tree(app).SelectedItem = device;
            Tree(app).CreateSection();
            var create = (await Opened<CreateSectionWindow>()).DataContext;
            Set(create, "SectionName", "Котельная");
            // SectionTypes and SelectedType are reached by reflection; type 3 is the one the sites
            // tree check below expects to offer the fire alarm reset.
            Set(create, "SelectedType", ((IEnumerable<Models.IdEntryModel.IdListEntryModel>)create.GetType().GetProperty("SectionTypes").GetValue(create)).First(t => t.Id == 3));

            Call(create, "Create");
            Assert.Contains(App.StringResourcesService["sectionCreated"], await Message());
            await WaitFor(() => deviceItem.Children.Any(i => ((SectionModel)i.BindedObject).Id == 2));
            // the site's copy of the new fire section keeps its type: the sites tree offers the fire alarm reset
            var sites = app.Main.FindDock<SiteTreeViewGrid, SiteTreeViewModel>(true, App.StringResourcesService["sites"]).Item2;
            // Selects section 2 within site 3's own copy of the device, not the device tree's
            // model.
            sites.SelectedItem = App.DataService.Sites.Single(s => s.Id == 3).Devices.Single().Sections.Single(s => s.Id == 2);
            Assert.True(sites.StopFireAlarmVisible);

            Tree(app).SelectedItem = device.Sections.First(s => s.Id == 2);
            Tree(app).RenameSection();
            var edit = (EditSectionViewModel)(await Opened<EditSectionWindow>()).DataContext;
            edit.SectionName = "Склад 2";
            edit.Save();
            Assert.Contains(App.StringResourcesService["sectionEdited"], await Message());
            await WaitFor(() => device.Sections.First(s => s.Id == 2).Name == "Склад 2");
            // Detector must still be 3 after the rename, since the edit sends the type with the
            // name.
            Assert.Equal(3u, device.Sections.First(s => s.Id == 2).Detector);   // the type sent with the new name

            Tree(app).DeleteSection();
            Call((await Opened<DeleteSectionWindow>()).DataContext, "Delete");
            Assert.Contains(App.StringResourcesService["sectionDeleted"], await Message());
            // Waits until the node of section 2 has left the device node's children.
            await WaitFor(() => !deviceItem.Children.Any(i => ((SectionModel)i.BindedObject).Id == 2));
        }

        [AvaloniaFact]
        public async Task Device_user_added_edited_and_deleted()
        {
            using var app = await AppHarness.LoginAs("engineer");
            var device = Device(10003);
            Tree(app).SelectedItem = device;
            Tree(app).DeviceUsers();
            var users = (DeviceUsersViewModel)(await Opened<DeviceUsersWindow>()).DataContext;

            users.AddUser();
            var editor = (DeviceUserEditorViewModel)(await Opened<DeviceUserEditorWindow>()).DataContext;
            editor.Name = "Кладовщик";
            // Only the first section is checked, so the stored user must list sections [1].
            editor.Sections.First().IsChecked = true;
            editor.Save();
            // The reply's text is not asserted, only answered, so the next window can be found.
            await Message();
            await WaitFor(() => device.DeviceUsers.Any(u => u.Name == "Кладовщик"));
            // Single: the device had no users before, so exactly one must be present.
            Assert.Equal(new uint[] { 1 }, device.DeviceUsers.Single().Sections);

            users.EditUser();
            editor = (DeviceUserEditorViewModel)(await Opened<DeviceUserEditorWindow>()).DataContext;
            // The editor opens on the saved user with its section check restored.
            Assert.True(editor.Sections.First().IsChecked);
            editor.Name = "Старший кладовщик";
            editor.Save();
            await Message();
            await WaitFor(() => device.DeviceUsers.SingleOrDefault()?.Name == "Старший кладовщик");

            users.DeleteUser();
            await Message("yes");
            Assert.Contains(App.StringResourcesService["userDeleted"], await Message());
            await WaitFor(() => !device.DeviceUsers.Any());
        }

        [AvaloniaFact]
        public async Task Library_script_with_parameters_bound_to_a_relay_edited_and_deleted()
        {
            using var app = await AppHarness.LoginAs("engineer");
            // the seeded relay (scenario output, detector 13) in the device's system section 0
            Tree(app).SelectedItem = Device(10003);
            Tree(app).DeviceScripts();
            var scripts = (DeviceScriptsViewModel)(await Opened<DeviceScriptsWindow>()).DataContext;
            // Scripts loads after the window opens; waiting keeps the Any checks below from
            // reading null.
            await WaitFor(() => scripts.Scripts != null);

            scripts.BindScript();
            var library = (ScriptsLibraryViewModel)(await Opened<ScriptsLibraryWindow>()).DataContext;
            // The library is ready once its tree has entries and the loading status is hidden.
            await WaitFor(() => library.LibraryScriptsTree?.Count > 0 && !library.ShowTreeStatus);
            library.SearchString = "Свет";
            library.Search();
            // The search for Свет must leave exactly one relay to bind to; Single fails on none or
            // several.
            library.SelectedRelay = library.Relays.Single();
            // time_on is set before binding and must come back on the bound script.
            library.SelectedScript.Parameters.First(p => p.Name == "time_on").Value = "19:30";
            library.BindScript();
            Assert.Contains(App.StringResourcesService["scriptBinded"], await Message());
            // The newly bound script is found by its zone 4 once the device's script list is
            // refreshed.
            await WaitFor(() => scripts.Scripts.Any(s => s.ZoneId == 4));
            Assert.Equal("19:30", scripts.Scripts.First(s => s.ZoneId == 4).Parameters.First(p => p.Name == "time_on").Value);

            scripts.SelectedDeviceScript = scripts.Scripts.First(s => s.ZoneId == 4);
            scripts.EditScript();
            library = (ScriptsLibraryViewModel)(await Opened<ScriptsLibraryWindow>()).DataContext;
            // Editing reopens the library on the bound script, prefilled with 19:30; the wait
            // keeps the test from changing the value before the prefill.
            await WaitFor(() => library.SelectedScript?.Parameters.First(p => p.Name == "time_on").Value == "19:30");
            library.SelectedScript.Parameters.First(p => p.Name == "time_on").Value = "20:00";
            library.BindScript();
            Assert.Contains(App.StringResourcesService["scriptEdited"], await Message());
            // The ?. lets the poll go on while no script on zone 4 is listed.
            await WaitFor(() => scripts.Scripts.FirstOrDefault(s => s.ZoneId == 4)?.Parameters.First(p => p.Name == "time_on").Value == "20:00");

            scripts.SelectedDeviceScript = scripts.Scripts.First(s => s.ZoneId == 4);
            scripts.RemoveScript();
            await Message("yes");
            Assert.Contains(App.StringResourcesService["scriptDeleted"], await Message());
            await WaitFor(() => !scripts.Scripts.Any(s => s.ZoneId == 4));
        }

        [AvaloniaFact]
        public async Task Timeout_saved_and_read_back()
        {
            using var app = await AppHarness.LoginAs("engineer");
            Tree(app).SelectedItem = Device(10003);
            Tree(app).DeviceTimeout();
            var editor = (await Opened<DeviceTimeoutEditorWindow>()).DataContext;

            // 120u and not 120, because the reflection setter needs a uint.
            Set(editor, "DeviceTimeout", 120u);
            Call(editor, "Save");
            Assert.Contains(App.StringResourcesService["timeoutChanged"], await Message());

            Tree(app).DeviceTimeout();
            var again = (await Opened<DeviceTimeoutEditorWindow>()).DataContext;
            // A freshly opened editor must show 120, which shows the value was saved and read
            // back.
            await WaitFor(() => (uint)again.GetType().GetProperty("DeviceTimeout").GetValue(again) == 120);
        }

        [AvaloniaFact]
        public async Task Firmware_update_and_apply_commands_reach_the_device()
        {
            using var app = await AppHarness.LoginAs("engineer");
            // The results present before the commands are counted, so only the two new ones are
            // checked.
            var results = App.CommandService.CommandRs.Count;
            var (grid, tree) = app.Main.FindDock<DevicesTreeViewGrid, DevicesTreeViewModel>();
            tree.SelectedItem = Device(10004);
            grid.GridInControl.ContextMenu.Open(grid.GridInControl);
            var apply = grid.GridInControl.ContextMenu.Items.OfType<MenuItem>().SelectMany(m => m.Items.OfType<MenuItem>().Prepend(m))
                .First(m => (string)m.Header == App.StringResourcesService["applyUpdate"]);
            // The apply item stays hidden until an update has been sent.
            Assert.False(apply.IsVisible);

            tree.UpdateDevice();
            await WaitFor(() => apply.IsVisible);
            apply.Command.Execute(null);

            // Update and apply each add one result, and both must have Result 1.
            await WaitFor(() => App.CommandService.CommandRs.Count == results + 2);
            Assert.All(App.CommandService.CommandRs.Skip(results), r => Assert.Equal(1, r.Result));
        }

        [AvaloniaFact]
        public async Task Uarm_set_get_and_delete()
        {
            using var app = await AppHarness.LoginAs("engineer");
            // Инженер › Устройства replaces the start layout's devices tab: the removed tree answers no more (one message a reply)
            app.Main.EngineerDevicesCommandHandler();
            // Tree is looked up after the handler, so the commands go to the new dock.
            Tree(app).SelectedItem = Device(10003);

            Tree(app).UarmSet();
            Assert.Contains(App.StringResourcesService["deviceAssignedToVcmkSuccess"], await Message());
            Tree(app).UarmGet();
            Assert.Contains(App.StringResourcesService["deviceAssignedToVcmk"], await Message());
            Tree(app).UarmDel();
            Assert.Contains(App.StringResourcesService["deviceUnassignedFromVcmk"], await Message());
            Tree(app).UarmGet();
            Assert.Contains(App.StringResourcesService["deviceNotAssignedToVcmk"], await Message());
            // The pause gives any extra reply time to arrive; a message box not yet in seen would
            // mean one reply produced two messages.
            await Task.Delay(300);
            Assert.DoesNotContain(UI.Windows().OfType<MessageBoxWindow>(), w => !seen.Contains(w));
        }

        [AvaloniaFact]
        public async Task Ussd_request_answer_is_shown()
        {
            using var app = await AppHarness.LoginAs("engineer");
            Tree(app).SelectedItem = Device(10003);
            Tree(app).OpenUSSDSender();
            var window = await Opened<USSDSenderWindow>();
            // The answer's message box must quote the request *100#.
            Set(window.DataContext, "USSDRequest", "*100#");

            Call(window.DataContext, "Send");

            Assert.Contains("*100#", await Message());
        }

        [AvaloniaFact]
        public async Task Super_admin_imports_a_script_file_and_a_file_without_uid_is_refused()
        {
            using var app = await AppHarness.LoginAs("superadmin");
            app.Main.ImportScriptCommandHandler();
            var import = (ImportScriptViewModel)(await Opened<ImportScriptWindow>()).DataContext;
            // Writes the JSON to a new temp file and returns its path.
            string File(string json)
            {
                var path = System.IO.Path.GetTempFileName();
                System.IO.File.WriteAllText(path, json);
                return path;
            }
            // what AddScripts does with the files the open dialog gives
            void Choose(string file)
            {
                // Resets the private error list, sets the file list to this one file with count 1
                // and index 0, then invokes the private CheckFile on it.
                typeof(ImportScriptViewModel).GetField("errorFiles", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(import, new List<string>());
                (import.Files, import.FilesCount, import.FileInd) = (new List<string> { file }, 1, 0);
                typeof(ImportScriptViewModel).GetMethod("CheckFile", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(import, new object[] { file });
            }

            // A file without uid must be refused with importFileError.
            Choose(File("{\"name_lang\": {\"ru\": \"Без uid\"}, \"source\": \"heat\"}"));
            Assert.Contains(App.StringResourcesService["importFileError"], await Message());

            Choose(File("{\"uid\": \"aa11bb22cc33dd44ee55ff6677889900\", \"name_lang\": {\"ru\": \"Отопление\"}, \"category\": \"Климат\", \"source\": \"heat_on_temp\", \"parameters\": []}"));
            Assert.Contains(App.StringResourcesService["importAllSuccess"], await Message());

            // a script file another program holds open
            var held = File("{\"uid\": \"bb22cc33dd44ee55ff66778899001122\", \"name_lang\": {\"ru\": \"Полив\"}, \"category\": \"Климат\", \"source\": \"water_on\", \"parameters\": []}");
            // FileShare.Read lets the file be opened again for reading, so the import must still
            // succeed while this stream holds it.
            using (new System.IO.FileStream(held, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                Choose(held);
                Assert.Contains(App.StringResourcesService["importAllSuccess"], await Message());
            }
        }

        [AvaloniaFact]
        public async Task Super_admin_imports_a_device()
        {
            using var app = await AppHarness.LoginAs("superadmin");
            app.Main.ImportDeviceCommandHandler();
            var import = (DeviceImportSingleViewModel)(await Opened<DeviceImportSingle>()).DataContext;

            import.Account = 20001;
            import.PinCode = 1111;
            // Setting both the account and the PIN enables the import command.
            Assert.True(import.CanActiveImportCommand);
            import.ImportCommandHandler();

            Assert.Contains(App.StringResourcesService["importSuccess"], await Message());
        }
    }
}
