/*
 * Exercises the site jobs through the docked site tree and the windows it opens. Each test logs in
 * through AppHarness and fetches the tree grid and its view model with Tree. It then sets
 * SelectedItem, runs a command and awaits the window or message that follows. Results are checked
 * on the site models looked up by name with Site, or on the data service. Search, card, creator,
 * export, image, sticker and Surgard windows are driven through their view models. Two tests read
 * ExportCardViewModel's private _DS field by reflection, and one of them runs the card's PDF
 * export directly with FastReport.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ArmCross.Models;
using ArmCross.ViewModels;
using ArmCross.Views;
using ArmCross.Views.CustomTreeView;
using ArmCross.Views.SiteCard;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ReactiveUI;
using Xunit;
using static ArmCross.Tests.UI;

namespace ArmCross.Tests
{
    // Site jobs (site tree dock, search, card, create/edit/delete, device commands, images, note, Surgard) against the
    // server stand-in (seed.json): sites 1 «Берёзка» (device 10001, armed), 2 «Аптека №5» (10002, armed), 3 склад (10003, disarmed).
    [Collection("App services")]
    public class SiteTests
    {
        /// <summary>
        /// Finds the docked site tree by its localized title. ToValueTuple turns the returned pair
        /// into the named tuple that the tests deconstruct.
        /// </summary>
        private static (SiteTreeViewGrid Grid, SiteTreeViewModel Tree) Tree(AppHarness app) =>
            app.Main.FindDock<SiteTreeViewGrid, SiteTreeViewModel>(true, App.StringResourcesService["sites"]).ToValueTuple();

        [AvaloniaFact]
        public async Task Site_tree_lists_the_sites_and_its_menu_reaches_every_command()
        {
            using var app = await AppHarness.LoginAs("engineer");
            var (grid, tree) = Tree(app);

            // The tree holds one top-level row per site in the data service.
            Assert.Equal(App.DataService.Sites.Count, tree.SitesTree.Count);
            // Zones are collected through three SelectMany levels, site row to device to section
            // to zone, in tree order. The shop's five zones must come in exactly this order.
            Assert.Equal(new[] { "Вход", "Окно витрины", "Тревожная кнопка", "Дверь склада", "Датчик дыма" },
                tree.SitesTree.First(i => i.BindedObject == Site("Магазин «Берёзка»")).Children.SelectMany(d => d.Children).SelectMany(s => s.Children)
                    .Select(z => ((ZoneModel)z.BindedObject).Name));
            // Opens the grid's context menu so that its items exist and can be compared.
            grid.GridInControl.ContextMenu.Open(grid.GridInControl);
            var items = grid.GridInControl.ContextMenu.Items.OfType<MenuItem>().ToList();
            // Listing the headers of items without a command makes a failure name them.
            Assert.Empty(items.Where(m => m.Command == null).Select(m => m.Header));
            // Every public IReactiveCommand property of the tree view model, found by reflection,
            // must be bound to some menu item.
            var commands = typeof(SiteTreeViewModel).GetProperties().Where(p => p.PropertyType == typeof(IReactiveCommand)).Select(p => p.GetValue(tree));
            Assert.All(commands, c => Assert.Contains(items, m => m.Command == c));

            var zone = Site("Аптека №5").Devices[0].Sections[0].Zones.First(z => z.Name == "Реле освещения");
            // Selecting a found zone expands its site, so the test waits for the blinking to end
            // and the zone to become the selected tree zone.
            tree.SelectFinded(zone);
            await WaitFor(() => tree.BlinkCounter == 0 && tree.SelectedTreeZone?.BindedObject == zone);
            Assert.True(tree.SitesTree.First(i => i.BindedObject == Site("Аптека №5")).DetailsVisible);
            Assert.True(tree.OnVisible);

            tree.SelectedItem = Site("Аптека №5");
            // Opens the card of the site chosen through SelectedItem.
            Run(tree.SiteCardCommand);
            Assert.Equal("Аптека №5", ((CardWindowViewModel)(await Opened<CardWindow>()).DataContext).Site.Name);
        }

        [AvaloniaFact]
        public async Task Search_finds_sites_by_name_number_address_and_contract_and_the_card_opens_by_number()
        {
            using var app = await AppHarness.LoginAs("operator");
            var (_, tree) = Tree(app);
            tree.SiteSearchCommand();
            var window = await Opened<SiteSearchWindow>();
            var search = (SiteSearchViewModel)window.DataContext;
            // A lower-case fragment still finds the shop, so name search ignores case here.
            search.SearchText = "берёз";
            search.Search();
            Assert.Equal(new[] { "Магазин «Берёзка»" }, search.Sites.Select(s => s.Name));
            (search.NameChecked, search.IdChecked, search.SearchText) = (false, true, "10003");
            search.Search();
            Assert.Equal(new[] { "Склад ООО «Вектор»" }, search.Sites.Select(s => s.Name));
            (search.IdChecked, search.AddrChecked, search.SearchText) = (false, true, "мира");
            search.Search();
            Assert.Equal(new[] { "Аптека №5" }, search.Sites.Select(s => s.Name));
            (search.AddrChecked, search.ContractChecked, search.SearchText) = (false, true, "Д-003");
            search.Search();
            Assert.Equal(new[] { "Склад ООО «Вектор»" }, search.Sites.Select(s => s.Name));
            // ToSiteTree selects the site in the tree and hides the search window, which the next
            // lines check.
            search.ToSiteTree(search.Sites.Single());
            await WaitFor(() => tree.SelectedTreeSite?.BindedObject == Site("Склад ООО «Вектор»"));
            Assert.False(window.IsVisible);

            app.Main.OpenSiteCardByIdOpener();
            var opener = await Opened<SiteCardByIdOpenerWindow>();
            var vm = (SiteCardByIdOpenerViewModel)opener.DataContext;
            var box = opener.FindControl<TextBox>("SearchTextBox");
            // Typing into the box updates SiteName directly, without a search press.
            box.Text = "2";
            Assert.Equal("Аптека №5", vm.SiteName);
            box.Text = "7";
            // A number with no matching site leaves SiteName null.
            Assert.Null(vm.SiteName);
            vm.OpenSiteCard();
            // Opening with an unknown number must produce no CardWindow besides those already in
            // seen.
            Assert.DoesNotContain(UI.Windows().OfType<CardWindow>(), w => !seen.Contains(w));
            box.Text = "2";
            // Enter on the box opens the card and hides the opener.
            box.RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = Avalonia.Input.Key.Enter });
            Assert.Equal("Аптека №5", ((CardWindowViewModel)(await Opened<CardWindow>()).DataContext).Site.Name);
            Assert.False(opener.IsVisible);
        }

        [AvaloniaFact]
        public async Task Site_created_through_the_creator_is_found_by_search_then_edited_and_deleted_in_the_tree()
        {
            using var app = await AppHarness.LoginAs("engineer");
            var (_, tree) = Tree(app);
            Run(tree.AddSiteCommand);
            var creator = (SiteCreatorViewModel)(await Opened<SiteCreatorWindow>()).DataContext;
            creator.Site.Name = "Гараж";
            creator.Site.AddressText = "ул. Ленина, 12";
            creator.AdditionalInfo = "Ключ у охраны";
            // The new site appears in the tree only after the server answers, which is why the
            // wait follows the message.
            creator.Save();
            Assert.Contains(App.StringResourcesService["siteAdded"], await Message());
            await WaitFor(() => tree.SitesTree.Any(i => ((SiteModel)i.BindedObject).Name == "Гараж"));
            // An empty second value makes the formatted text a prefix of the status line, so
            // StartsWith checks the site count: three seeded sites plus the new one gives 4.
            Assert.StartsWith(string.Format(App.StringResourcesService["siteStatesFirstLine"], 4, ""), tree.SitesStatus);
            // A fresh search view model shows the site is also found by a new search.
            var search = new SiteSearchViewModel { SearchText = "гараж" };
            search.Search();
            Assert.Equal("ул. Ленина, 12", search.Sites.Single().AddressText);

            tree.SelectedItem = Site("Гараж");
            Run(tree.EditSiteCommand);
            var editor = (SiteCreatorViewModel)(await Opened<SiteCreatorWindow>()).DataContext;
            editor.Site.Name = "Гараж №2";
            // The additional info saved at creation is loaded back into the editor.
            Assert.Equal("Ключ у охраны", editor.AdditionalInfo);
            editor.AdditionalInfo = "";
            editor.Save();
            Assert.Contains(App.StringResourcesService["siteEdited"], await Message());
            // The rename arrives asynchronously; the test waits until the new name exists and the
            // old one is gone.
            await WaitFor(() => Site("Гараж №2") != null && Site("Гараж") == null);
            // Saving empty info leaves it null or empty on the site's ExtraModel.
            Assert.True(string.IsNullOrEmpty(Site("Гараж №2").ExtraModel?.AdditionalInfo));

            tree.SelectedItem = Site("Гараж №2");
            Run(tree.ViewSiteCommand);
            var view = await Opened<SiteCreatorWindow>();
            // In view mode the save button is hidden.
            Assert.False(view.FindControl<Button>("SaveButton").IsVisible);
            view.Close();
            Run(tree.DeleteSiteCommand);
            // The delete confirmation is answered "yes"; the site then disappears asynchronously.
            await Message("yes");
            await WaitFor(() => Site("Гараж №2") == null);
            // After deletion the tree and the status line are back to three sites.
            Assert.Equal(3, tree.SitesTree.Count);
            Assert.StartsWith(string.Format(App.StringResourcesService["siteStatesFirstLine"], 3, ""), tree.SitesStatus);
        }

        [AvaloniaFact]
        public async Task Responsible_removed_in_the_site_editor_stays_with_the_site_when_not_saved()
        {
            using var app = await AppHarness.LoginAs("engineer");
            var (_, tree) = Tree(app);
            tree.SelectedItem = Site("Магазин «Берёзка»");
            Run(tree.EditSiteCommand);
            var window = await Opened<SiteCreatorWindow>();
            var editor = (SiteCreatorViewModel)window.DataContext;
            // Removes the shop's only responsible in the editor without saving.
            editor.DelResponsible(editor.Responsibles.Single());
            window.Close();

            // Closing the window without Save leaves the site's responsibles untouched.
            Assert.Equal(new[] { "Орлов А.В." }, Site("Магазин «Берёзка»").ExtraModel.Responsibles.Select(r => r.Name));
        }

        [AvaloniaFact]
        public async Task Card_shows_the_site_structure_users_schedule_periods_and_info()
        {
            using var app = await AppHarness.LoginAs("operator");
            // The card is built directly from the site model rather than through the tree.
            var card = new CardWindow(Site("Магазин «Берёзка»"));
            card.Show();
            var vm = (CardWindowViewModel)card.DataContext;

            Assert.Equal(App.StringResourcesService["card"] + " Магазин «Берёзка»", card.Title);
            var info = (SiteInfoControlViewModel)card.FindControl<SiteInfoControl>("SiteInfoCtrl").DataContext;
            // Device number, address and site type, as the info control's getters return them.
            Assert.Equal(("10001", "ул. Ленина, 10", "Магазин"), (info.GetDevice(), info.GetAddress(), info.GetSiteType()));
            Assert.Equal(new[] { "Торговый зал", "Подсобка" }, vm.SitesTree.Single().Children.Single().Children.Select(s => ((SectionModel)s.BindedObject).Name));
            Assert.Contains(vm.Users, u => u.Name == "Орлов А.В.");
            // Events of the card's device with id 101 are listed.
            Assert.Contains(vm.Events, e => e.DeviceId == 101);
            // Schedule entries load asynchronously; only the back room has one entry.
            await WaitFor(() => vm.SectionsScheduleEntrys.Any(s => s.Name == "Подсобка" && s.Entrys.Count == 1));

            // Selecting a section narrows the schedule entries: none for the first section, one
            // for the second.
            vm.SelectedItem = Site("Магазин «Берёзка»").Devices[0].Sections[0];
            Assert.Empty(vm.SectionsScheduleEntrys);
            vm.SelectedItem = Site("Магазин «Берёзка»").Devices[0].Sections[1];
            Assert.Single(vm.SectionsScheduleEntrys);
        }

        [AvaloniaFact]
        public async Task Exported_card_is_a_pdf_with_the_site_name_and_takes_added_responsibles()
        {
            using var app = await AppHarness.LoginAs("operator");
            var card = new CardWindow(Site("Аптека №5"));
            card.Show();
            ((CardWindowViewModel)card.DataContext).Print();
            var export = (ExportCardViewModel)(await Opened<ExportCardWindow>()).DataContext;
            Run(export.AddCommand);
            var responsible = (AddResponsibleViewModel)(await Opened<AddResponsibleWindow>()).DataContext;
            (responsible.FIO, responsible.Phone) = ("Петров П.П.", "+79120000009");
            Run(responsible.OkCommand);
            // The responsible added in the dialog must reach the export view model's list before
            // OK is run.
            await WaitFor(() => export.Responsibles.Any(r => r.Name == "Петров П.П."));
            Run(export.OkCommand);

            // what OkCommand does after its save dialog (no file dialogs headless): the FastReport stand-in -> PDF
            var ds = (System.Data.DataSet)typeof(ExportCardViewModel).GetField("_DS", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(export);
            var report = new FastReport.Report();
            report.RegisterData(ds);
            report.Load("Assets/ReportTemplates/CardTemplate.frx");
            // Prepare builds the report pages from the registered DataSet, and the export writes
            // them to the temporary file.
            report.Prepare();
            var pdf = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "armcross-card-test.pdf");
            new FastReport.Export.PdfSimple.PDFSimpleExport().Export(report, pdf);
            // pdftotext writes the text to standard output, where the site name, address and added
            // responsible are expected.
            var text = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pdftotext", $"{pdf} -") { RedirectStandardOutput = true }).StandardOutput.ReadToEnd();
            Assert.Contains("Аптека №5", text);
            Assert.Contains("пр. Мира, 25", text);
            Assert.Contains("Петров П.П.", text);
        }

        [AvaloniaFact]
        public async Task Card_exported_again_after_a_cancelled_save_lists_each_responsible_once()
        {
            using var app = await AppHarness.LoginAs("operator");
            var card = new CardWindow(Site("Аптека №5"));
            card.Show();
            ((CardWindowViewModel)card.DataContext).Print();
            var export = (ExportCardViewModel)(await Opened<ExportCardWindow>()).DataContext;
            // The responsible is added straight to the collection, without the add dialog.
            export.Responsibles.Add(new Responsible { Name = "Петров П.П.", Phone = "+79120000009", Contacts = "" });
            // OK, the save dialog cancelled, OK again in the same window
            Run(export.OkCommand);
            Run(export.OkCommand);
            var ds = (System.Data.DataSet)typeof(ExportCardViewModel).GetField("_DS", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(export);
            // After two OKs the responsible row appears only once in the Responsibles table.
            Assert.Single(ds.Tables["Responsibles"].Rows.Cast<System.Data.DataRow>(), r => (string)r["Name"] == "Петров П.П.");
        }

        [AvaloniaFact]
        public async Task Tree_commands_arm_and_disarm_a_site_switch_an_output_and_send_a_manual_panic()
        {
            using var app = await AppHarness.LoginAs("engineer");
            var (_, tree) = Tree(app);
            var site = Site("Склад ООО «Вектор»");
            var device = site.Devices.Single();
            // The warehouse starts disarmed.
            Assert.True(device.NotArmed);

            tree.SelectedItem = site;
            Run(tree.ArmCommand);
            // Waits both for the device state to change and for the command result to be 1.
            await WaitFor(() => !device.NotArmed && tree.ArmCommandRes == 1);
            // The status line's first part reads 3 and 3 once the warehouse is armed.
            await WaitFor(() => tree.SitesStatus.StartsWith(string.Format(App.StringResourcesService["siteStatesFirstLine"], 3, 3)));
            tree.SelectedItem = device;
            Run(tree.DisarmCommand);
            await WaitFor(() => device.NotArmed && tree.DisarmCommandRes == 1);
            // as after a new login: the disarmed site has the "not armed" mark (grey)
            await WaitFor(() => site.Affects.Any(a => a.Class == 99 && a.Reason == 1 && a.Active == 1));

            var section = device.Sections[0];
            // Builds a switch view model for the first zone of the device's first section.
            var control = new SwitchViewModel(device, section, section.Zones[0]);
            control.SendSwitch(1);
            // Waits for a CommandRes of 1 after the switch command is sent.
            await WaitFor(() => control.CommandRes == 1);

            tree.SelectedItem = site;
            Run(tree.SendManualAlarmCommand);
            // The manual panic is seen once an alarm for this device reaches the data service.
            await WaitFor(() => App.DataService.Alarms.Any(a => a.DeviceId == device.Id));
        }

        [AvaloniaFact]
        public async Task Disarm_of_a_site_sends_one_command_per_section()
        {
            using var app = await AppHarness.LoginAs("engineer");
            var (_, tree) = Tree(app);
            int commands = 0;
            // Counts the handled responses whose query is COMMAND_SET.
            App.ResponseService.AfterResponseHandled += (response, packet) => commands += response.Query == "COMMAND_SET" ? 1 : 0;
            tree.SelectedItem = Site("Магазин «Берёзка»"); // device 10001 is parted: sections 1 and 2
            Run(tree.DisarmCommand);
            await WaitFor(() => tree.DisarmCommandRes == 1);
            // Two sections give two commands.
            Assert.Equal(2, commands);

            // device 10001 also serves the warehouse: its sections stay with the shop when the warehouse is disarmed
            App.RequestService.AssignDeviceToSite(101, Site("Склад ООО «Вектор»").Id);
            // Waits until the warehouse lists device 101 before disarming it.
            await WaitFor(() => Site("Склад ООО «Вектор»").Devices.Any(d => d.Id == 101));
            (commands, tree.DisarmCommandRes) = (0, 0);
            tree.SelectedItem = Site("Склад ООО «Вектор»");
            Run(tree.DisarmCommand);
            await WaitFor(() => tree.DisarmCommandRes == 1);
            // Only one command goes out for the warehouse.
            Assert.Equal(1, commands);
        }

        [AvaloniaFact]
        public async Task Tree_commands_refuse_what_the_selection_does_not_allow()
        {
            using var app = await AppHarness.LoginAs("engineer");
            var (_, tree) = Tree(app);

            tree.SelectedItem = Site("Магазин «Берёзка»");
            Run(tree.DeleteSiteCommand);
            // An armed site is refused with the "deviceArmed" text, and the site is kept.
            Assert.Contains(App.StringResourcesService["deviceArmed"], await Message());
            Assert.NotNull(Site("Магазин «Берёзка»"));

            tree.SelectedItem = Site("Аптека №5").Devices[0].Sections[0].Zones.First(z => z.Name == "Входная дверь");
            // The relay command on a zone that is not a manual relay is refused, and the switch
            // stays hidden.
            Run(tree.RelayOnCommand);
            Assert.Contains(App.StringResourcesService["canControlOnlyManualRelay"], await Message());
            Assert.False(tree.IsSwitchVisible);

            tree.SelectedItem = Site("Аптека №5");
            // Ping and Schedules on a site selection are each refused with their own message.
            tree.Ping();
            Assert.Contains(App.StringResourcesService["selectDevice"], await Message());
            Run(tree.SchedulesCommand);
            Assert.Contains(App.StringResourcesService["needSelectSection"], await Message());
        }

        [AvaloniaFact]
        public async Task Site_images_are_added_shown_and_deleted_and_the_note_is_saved()
        {
            using var app = await AppHarness.LoginAs("engineer");
            var (_, tree) = Tree(app);
            var site = Site("Аптека №5");
            var image = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "armcross-site-test.png");
            // A copy in the temporary folder serves as the image file to add.
            System.IO.File.Copy("Assets/Images/icon_site.png", image, true);

            tree.SelectedItem = site;
            Run(tree.ImagesCommand);
            var viewer = (ImageViewerVIewModel)(await Opened<ImageViewer>()).DataContext;
            // A site with no images shows the "noImages" status.
            await WaitFor(() => viewer.Status == App.StringResourcesService["noImages"]);
            viewer.Save();
            var named = (NamedFileSaveDialog.NamedFileViewModel)(await Opened<NamedFileSaveDialog>()).DataContext;
            (named.Name, named.FileName) = ("Вход", image);
            Run(named.ConfirmCommand);
            Assert.Contains(App.StringResourcesService["imageAdded"], await Message());
            // The added image becomes the current one, shown as 1/1.
            Assert.Equal(("Вход", "1/1"), (viewer.Name, viewer.Position));

            Run(tree.ImagesCommand);
            var again = (ImageViewerVIewModel)(await Opened<ImageViewer>()).DataContext;
            // A fresh viewer loads the one saved image before it is deleted.
            await WaitFor(() => again.Images.Count == 1);
            again.Delete();
            // The delete is confirmed with "yes", and then the "deleted" message is answered.
            await Message("yes");
            Assert.Contains(App.StringResourcesService["imageDeleted"], await Message());
            Assert.Empty(again.Images);

            Run(tree.StickerCommand);
            var sticker = (SiteStickerViewModel)(await Opened<SiteStickerWindow>()).DataContext;
            sticker.Note = "Ключи у соседей";
            sticker.Save();
            Assert.Contains(App.StringResourcesService["savedSuccessfully"], await Message());
            // The note reaches the site model asynchronously after the saved message.
            await WaitFor(() => Site("Аптека №5").Note == "Ключи у соседей");
        }

        [AvaloniaFact]
        public async Task Surgard_binding_of_a_device_is_saved_and_read_back()
        {
            using var app = await AppHarness.LoginAs("engineer");
            var (_, tree) = Tree(app);
            tree.SelectedItem = Site("Склад ООО «Вектор»").Devices[0];
            tree.Surgard();
            var surgard = (SurgardViewModel)(await Opened<SurgardWindow>()).DataContext;
            // nothing bound yet: the window offers "not used" until the engineer picks "used by"
            await WaitFor(() => surgard.SelectedStatus.Id == 1);
            // Chooses the status with Id 0 before entering the address, port and account.
            surgard.SelectedStatus = surgard.Statuses.First(s => s.Id == 0);
            (surgard.Ip, surgard.Port, surgard.Account) = ("127.0.0.1", 1025, 3003);
            surgard.Save();
            Assert.Contains(App.StringResourcesService["surgardBindingAdded"], await Message());

            tree.Surgard();
            var again = (SurgardViewModel)(await Opened<SurgardWindow>()).DataContext;
            // Reopening loads the saved binding; the port and account come back with the address.
            await WaitFor(() => again.Ip == "127.0.0.1");
            Assert.Equal((1025, 3003), (again.Port, again.Account));
        }
    }
}
