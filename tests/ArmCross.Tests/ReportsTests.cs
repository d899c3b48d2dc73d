/*
 * Drives the report windows of the main window headlessly and checks the PDF each one writes. A
 * test logs in through AppHarness, opens a report with its MainWindowViewModel handler, awaits the
 * window with Opened, then chooses sites or users with Select, Check or the report's view model.
 * Build picks the PDF format, presses "create report", confirms the saved message through Message,
 * and finds the one new file in Folder whose name starts with the report's title. It flattens that
 * file's text with pdftotext so the tests can use Contains. The last test presses "create report"
 * on invalid input and compares the folder's file count before and after.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ArmCross.Models;
using ArmCross.Models.ReportFileModel;
using ArmCross.Models.SelectableItemModel;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.ViewModels;
using ArmCross.Views.Reports;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Xunit;
using static ArmCross.Tests.UI;

namespace ArmCross.Tests
{
    // Report dialogs of the main window's menu (job 32): each opened by its MainWindowViewModel command, sites and filters chosen,
    // built from the server stand-in's data (seed.json) and saved as a PDF (config Report_ShowSaveDialog=false: <cwd>/Отчёты/).
    [Collection("App services")]
    public class ReportsTests
    {
        // twice the shared patience: reports and maps wait on wkhtmltopdf and the map's layers
        private static Task WaitFor(Func<bool> done) => UI.WaitFor(done, 20);

        /// <summary>
        /// Report windows get the same doubled wait as WaitFor, so every window and message box in
        /// these tests is awaited with it.
        /// </summary>
        private static Task<T> Opened<T>() where T : Window => UI.Opened<T>(20);

        // the text of the message box that shows up, answered with OK
        private async Task<string> Message()
        {
            // Awaited only after the button press that raises the box, so the text comes from that
            // reply and not from an earlier one.
            var box = await Opened<MessageBoxWindow>();
            // Every TextBlock is joined with " | ", so callers check the resource text with
            // Contains rather than equality; a title "A" and a body "B" become "A | B".
            var text = string.Join(" | ", box.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
            // Closing the box stands for answering it, so the next step of the test does not find
            // it still open.
            box.Close();
            return text;
        }

        /// <summary>
        /// Resolves the "reports" resource against the current directory, with a trailing
        /// separator, so GetFiles and Exists get a directory path.
        /// </summary>
        private static string Folder => Path.GetFullPath(App.StringResourcesService["reports"] + "/");

        /// <summary>
        /// Matches PDFs whose names start with the localized title for titleKey. A folder that does
        /// not exist yet counts as holding no reports, which gives the first run an empty "before"
        /// set.
        /// </summary>
        private static string[] Reports(string titleKey) =>
            Directory.Exists(Folder) ? Directory.GetFiles(Folder, App.StringResourcesService[titleKey] + "*.pdf") : new string[0];

        // the report's list of sites (or users) as its window shows it
        private static async Task<IEnumerable<SelectableItemModel<T>>> Items<T>(Window window)
        {
            // The list appears only after the window has built its content, so the test waits for
            // it before reading. First takes the first ListBox in visual order, which callers
            // treat as the site or user list.
            await WaitFor(() => window.GetVisualDescendants().OfType<ListBox>().Any());
            // The cast assumes the items are SelectableItemModel<T>; a list of any other item type
            // throws InvalidCastException here.
            return (IEnumerable<SelectableItemModel<T>>)window.GetVisualDescendants().OfType<ListBox>().First().ItemsSource;
        }

        private static async Task Select(Window window, params string[] names)
        {
            // Sets IsSelected on every listed site, so sites chosen earlier are cleared unless
            // named again. A name that matches no site leaves all sites unselected.
            foreach (var site in await Items<SiteModel>(window))
                site.IsSelected = names.Contains(site.Item.Name);
        }

        /// <summary>
        /// Ticks the first CheckBox whose content equals the localized text of key. First throws
        /// when nothing matches, so a renamed option fails the test at this line.
        /// </summary>
        private static void Check(Window window, string key) =>
            window.GetLogicalDescendants().OfType<CheckBox>().First(b => (b.Content as string) == App.StringResourcesService[key]).IsChecked = true;

        // chooses PDF, presses "create report", answers the "saved" message and returns the text of the new PDF
        private async Task<string> Build(Window window, string titleKey)
        {
            // Snapshot taken before the report is built; the Except below then isolates the file
            // this call writes, even when earlier runs left files of the same report.
            var before = Reports(titleKey);
            // The format selector is the ComboBox whose items are ReportFileModel, which keeps the
            // window's other combo boxes out.
            var format = window.GetLogicalDescendants().OfType<ComboBox>().First(c => c.ItemsSource is IEnumerable<ReportFileModel>);
            // Chooses by FormatString "pdf", because the text extraction below can only read PDF.
            format.SelectedItem = ((IEnumerable<ReportFileModel>)format.ItemsSource).First(f => f.FormatString == "pdf");
            Press(window, "createReport");
            // The saved message must appear; Message also closes it, which lets the report window
            // finish.
            Assert.Contains(App.StringResourcesService["reportSaved"], await Message());
            // The file is looked up only after the report window has left the open windows.
            await WaitFor(() => !UI.Windows().Contains(window));
            // Fails when no new file, or more than one new file, matches the title pattern.
            var pdf = Assert.Single(Reports(titleKey).Except(before));
            // With "-" as its output argument, pdftotext writes the text to standard output. The
            // path is quoted because the folder or the title may contain spaces.
            var text = Process.Start(new ProcessStartInfo("pdftotext", $"\"{pdf}\" -") { RedirectStandardOutput = true }).StandardOutput.ReadToEnd();
            // A null separator array splits on any whitespace, and empty entries are dropped, so
            // line breaks and runs of spaces collapse to single spaces. Table cells then read as
            // "a b c" in the asserts.
            return string.Join(" ", text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        }

        [AvaloniaFact]
        public async Task Alarm_journal_lists_a_handled_panic_alarm()
        {
            using var app = await AppHarness.LoginAs("operator");
            // The panic is raised on the first device of the pharmacy site; its Id is what the
            // alarm list is searched by.
            uint device = App.DataService.Sites.First(s => s.Name == "Аптека №5").Devices.First().Id;
            App.RequestService.SendPanic(device);
            // SendPanic answers asynchronously, so the test waits for the alarm to reach the data
            // service before taking its id.
            await WaitFor(() => App.DataService.Alarms.Any(a => a.DeviceId == device));
            int alarm = App.DataService.Alarms.First(a => a.DeviceId == device).AlarmId;
            // The alarm is opened before it is closed; the close code and comment go into the same
            // alarm.
            App.RequestService.AlarmOpen(alarm);
            App.RequestService.AlarmClose(alarm, 11, "проверено");
            // The alarm counts as handled once it leaves the active alarm list, and only then is
            // the journal opened.
            await WaitFor(() => !App.DataService.Alarms.Any(a => a.AlarmId == alarm));

            app.Main.AlarmJournalReportCommandHandler();
            var window = await Opened<AlarmJournalReportWindow>();
            await Select(window, "Аптека №5");
            // Ticks the option labelled by the "comment" resource; the close comment is looked for
            // in the text below.
            Check(window, "comment");
            var text = await Build(window, "alarmReport");

            Assert.Contains("Аптека №5", text);
            Assert.Contains("Ложная тревога", text);
            Assert.Contains("проверено", text);
            Assert.DoesNotContain("Берёзка", text);
            // totalAlarms is a format string; filled with 1, it gives the total line expected for
            // the single handled alarm.
            Assert.Contains(string.Format(App.StringResourcesService["totalAlarms"], 1), text);
        }

        [AvaloniaFact]
        public async Task Event_journal_lists_the_events_of_the_chosen_site()
        {
            using var app = await AppHarness.LoginAs("operator");
            app.Main.EventJournalReportCommandHandler();
            var window = await Opened<EventJournalReportWindow>();
            await Select(window, "Магазин «Берёзка»");
            // Only the shop is selected, so the assertions below look for its events and expect no
            // pharmacy rows.
            var text = await Build(window, "eventJournalReport");

            Assert.Contains("Магазин «Берёзка»", text);
            Assert.Contains("Окно витрины", text);
            Assert.DoesNotContain("Аптека", text);
        }

        [AvaloniaFact]
        public async Task Sites_state_report_lists_armed_and_disarmed_sites()
        {
            using var app = await AppHarness.LoginAs("operator");
            app.Main.SitesStateReportCommandHandler();
            var window = await Opened<SitesStateReportWindow>();
            ((SitesStateReportViewModel)window.DataContext).CheckAllSites();
            // CheckAllSites selected every site, so both the shop and the warehouse are expected,
            // along with the disarmed wording.
            var text = await Build(window, "sitesStateReport");

            Assert.Contains("Магазин «Берёзка»", text);
            Assert.Contains("Склад ООО «Вектор»", text);
            Assert.Contains(App.StringResourcesService["disarmed"], text);
        }

        [AvaloniaFact]
        public async Task Operators_activity_report_lists_the_operators_commands()
        {
            using var app = await AppHarness.LoginAs("operator");
            // a command ApiCommands holds under another field name (LANG_RES_GET) is described too, not the end of the report
            App.RequestService.LangResourceGetRequest(1, "x");
            app.Main.OperatorsActivityReportCommandHandler();
            var window = await Opened<OperatorsActivityReportWindow>();
            var vm = (OperatorsActivityReportViewModel)window.DataContext;
            // Waits until more than one operator is loaded, so that the search below has something
            // to narrow.
            await WaitFor(() => vm.FilteredOperators?.Count > 1);
            // Typing the login filters the operators; the wait below holds until the selection is
            // exactly that login.
            vm.SearchOperatorString = "operator";
            await WaitFor(() => vm.SelectedOperator?.Value == "operator");
            var text = await Build(window, "operatorsActivityReport");

            Assert.Contains("Оператор Иванова", text);
            // Rows of the other user are absent because only one operator is selected.
            Assert.DoesNotContain("Инженер Сидоров", text);
            // the "Команда" column describes the login's ROLES_GET (Assets/Commands/ru.json), not its raw name
            Assert.Contains("Получение прав пользователя", text);
            Assert.DoesNotContain("ROLES_GET", text);
            Assert.Contains("Получение значения на другом языке", text);
        }

        [AvaloniaFact]
        public async Task Guard_time_report_counts_the_scheduled_section()
        {
            using var app = await AppHarness.LoginAs("operator");
            app.Main.GuardTimeReportCommandHandler();
            var window = await Opened<GuardTimeReportWindow>();
            // Selects only the shop; its back-room section is the one expected in the cost row.
            await Select(window, "Магазин «Берёзка»");
            // eight days before the seeded events: no arming or disarming in them, so guarded all the 192 hours
            ((GuardTimeReportViewModel)window.DataContext).StartDate = DateTime.Today.AddDays(-10);
            ((GuardTimeReportViewModel)window.DataContext).EndDate = DateTime.Today.AddDays(-3);
            var text = await Build(window, "guardTimeReport");

            Assert.Contains("Магазин «Берёзка»", text);
            Assert.Contains("Подсобка", text);
            // the seeded contract's hourly tariff (150) prices the hours of the section's schedule
            var cost = Assert.Single(((GuardTimeReportViewModel)window.DataContext).Costs);
            Assert.True(cost.ContractTime > 0);
            // The period runs from ten days back through three days back. Counting both ends, that
            // is 8 days, so 8 × 24 = 192 hours.
            Assert.Equal(8 * 24, cost.RealTime);
            // A row reads: section, contract hours, real hours, overflow, tariff type, tariff, and
            // cost. Cost is ContractTime × 150, so for example 40 contract hours give 6000.
            Assert.Contains($"Подсобка {cost.ContractTime} {cost.RealTime} {cost.GuardTimeOverflow} {App.StringResourcesService["hourly"]} 150 {cost.ContractTime * 150}", text);
        }

        [AvaloniaFact]
        public async Task Guard_time_report_counts_two_sections_on_the_same_schedule()
        {
            using var app = await AppHarness.LoginAs("operator");
            // the sales hall gets the back room's schedule (1)
            Site("Магазин «Берёзка»").Devices.First().Sections.First(s => s.Id == 1).ScheduleId = 1;
            app.Main.GuardTimeReportCommandHandler();
            var window = await Opened<GuardTimeReportWindow>();
            await Select(window, "Магазин «Берёзка»");
            // The PDF text is not checked here, but Build still requires the saved message and
            // exactly one new file.
            await Build(window, "guardTimeReport");

            var costs = ((GuardTimeReportViewModel)window.DataContext).Costs;
            // Each section gets its own row, and the rows come in this order.
            Assert.Equal(new[] { "Торговый зал", "Подсобка" }, costs.Select(c => c.SectionName));
            // Sharing one schedule still leaves each section with non-zero contract hours.
            Assert.All(costs, c => Assert.True(c.ContractTime > 0));
        }

        [AvaloniaFact]
        public async Task Communication_loss_report_lists_the_chosen_sites()
        {
            using var app = await AppHarness.LoginAs("operator");
            app.Main.ComunicationLossReportCommandHandler();
            var window = await Opened<CommunicationLossReportWindow>();
            await Select(window, "Склад ООО «Вектор»");
            var text = await Build(window, "communicationLossReport");

            Assert.Contains("Склад ООО «Вектор»", text);
            // Only the warehouse was selected, so no pharmacy rows are expected.
            Assert.DoesNotContain("Аптека", text);
        }

        [AvaloniaFact]
        public async Task Communication_loss_report_whose_save_dialog_gives_no_file_can_be_created_again()
        {
            using var app = await AppHarness.LoginAs("operator");
            app.Main.ComunicationLossReportCommandHandler();
            var window = await Opened<CommunicationLossReportWindow>();
            var vm = (CommunicationLossReportViewModel)window.DataContext;
            await Select(window, "Склад ООО «Вектор»");
            // Turns the save dialog on for this test only. The finally block restores false so
            // later tests in the shared collection keep saving without a dialog.
            App.ConfigurationService.Report_ShowSaveDialog = true;
            try
            {
                // No message box is awaited here, unlike in Build, because no file gets saved.
                Press(window, "createReport");
                // no file chosen (the headless save dialog gives none): the report window stays and offers "create report" again
                await WaitFor(() => vm.CanCreateReport);
                Assert.Contains(window, UI.Windows());
            }
            finally
            {
                App.ConfigurationService.Report_ShowSaveDialog = false;
            }
        }

        [AvaloniaFact]
        public async Task Channel_status_report_lists_each_device_with_its_channels()
        {
            using var app = await AppHarness.LoginAs("operator");
            app.Main.ChannelStatusReportCommandHandler();
            var window = await Opened<ChannelStatusReportWindow>();
            var vm = (ChannelStatusReportViewModel)window.DataContext;
            // Searching by device number narrows the list to the pharmacy, which SitesCount
            // confirms as "1".
            vm.SearchString = "10002";
            Assert.Equal("1", vm.SitesCount);
            // CheckAllSites is called under each search; the shop's absence below shows that only
            // the filtered sites get ticked.
            vm.CheckAllSites();
            vm.SearchString = "10003";
            vm.CheckAllSites();
            // Clearing the search before building keeps the ticks made under both filters.
            vm.SearchString = "";
            var text = await Build(window, "channelStatusReport");

            // A device row reads site, device number, GSM state and LAN state, each state in its
            // localized wording.
            Assert.Contains($"Аптека №5 10002 {App.StringResourcesService["gsmOnline"]} {App.StringResourcesService["lanOnline"]}", text);
            // the seeded GSM loss of 10003 is part of its state
            Assert.Contains($"Склад ООО «Вектор» 10003 {App.StringResourcesService["gsmOffline"]} {App.StringResourcesService["lanOnline"]}", text);
            // The shop's device 10001 was never in a filtered list, so it must be absent.
            Assert.DoesNotContain("Берёзка", text);
        }

        [AvaloniaFact]
        public async Task Users_report_lists_the_chosen_users()
        {
            // The users report is opened from a domainadmin session.
            using var app = await AppHarness.LoginAs("domainadmin");
            app.Main.UsersReportCommandHandler();
            var window = await Opened<UsersReportWindow>();
            var vm = (UsersReportViewModel)window.DataContext;
            // Users are loaded asynchronously; filtering before they arrive would tick nothing.
            await WaitFor(() => vm.Users.Count > 0);
            vm.SearchString = "Инженер";
            // Ticks the users left by the search, so the other user is expected to be absent.
            vm.CheckAllUsers();
            var text = await Build(window, "usersReport");

            Assert.Contains("Инженер Сидоров", text);
            Assert.DoesNotContain("Оператор Иванова", text);
        }

        [AvaloniaFact]
        public async Task Sites_communication_report_lists_the_sites_with_their_contracts()
        {
            using var app = await AppHarness.LoginAs("operator");
            app.Main.SitesCommunicationReportCommandHandler();
            var window = await Opened<SitesCommunicationReportWindow>();
            // the district filter narrows the list; its chip takes it off again
            Press(window, "district");
            await WaitFor(() => window.GetLogicalDescendants().OfType<CheckBox>().Any(c => (c.Content as string) == "Промышленный район"));
            var district = window.GetLogicalDescendants().OfType<CheckBox>().First(c => (c.Content as string) == "Промышленный район");
            district.IsChecked = true;
            // Setting IsChecked in code does not run the box's command, so the command is executed
            // by hand with the box's own parameter.
            district.Command.Execute(district.CommandParameter);
            // With the district applied, only the warehouse remains in the list.
            Assert.Equal(new[] { "Склад ООО «Вектор»" }, (await Items<SiteModel>(window)).Select(s => s.Item.Name));
            await WaitFor(() => window.GetLogicalDescendants().OfType<Button>().Any(b => (b.Content as string) == "Промышленный район ✕"));
            var chip = window.GetLogicalDescendants().OfType<Button>().First(b => (b.Content as string) == "Промышленный район ✕");
            // Running the chip's command takes the filter off, and all three seeded sites return.
            chip.Command.Execute(chip.CommandParameter);
            Assert.Equal(3, (await Items<SiteModel>(window)).Count());
            // The district is applied again and then everything left is selected, so the report
            // covers the warehouse alone.
            district.IsChecked = true;
            district.Command.Execute(district.CommandParameter);
            Press(window, "selectAll");
            var text = await Build(window, "sitesCommunicationReport");

            Assert.Contains("Склад ООО «Вектор»", text);
            // The warehouse's contract number is expected in the report next to the site.
            Assert.Contains("Д-003/2024", text);
            Assert.DoesNotContain("Аптека", text);
            // The resource key is used as it stands.
            Assert.Contains(App.StringResourcesService["totlSites"], text);
        }

        [AvaloniaFact]
        public async Task Reports_without_a_site_or_with_a_reversed_period_are_refused_and_write_nothing()
        {
            using var app = await AppHarness.LoginAs("operator");
            // Counts every file in the folder rather than one report's files, so a refused report
            // of any kind that still wrote a file would change the count.
            var before = Directory.Exists(Folder) ? Directory.GetFiles(Folder).Length : 0;

            app.Main.EventJournalReportCommandHandler();
            var journal = await Opened<EventJournalReportWindow>();
            // Nothing is selected yet, so the first press is refused.
            Press(journal, "createReport");
            Assert.Contains(App.StringResourcesService["selectAtLeastOneSite"], await Message());
            // With every site selected, the start is put after the end, and this reversed period
            // is refused with its own message.
            Press(journal, "selectAll");
            journal.FindControl<CalendarDatePicker>("startDate").SelectedDate = DateTime.Today.AddDays(1);
            journal.FindControl<CalendarDatePicker>("endDate").SelectedDate = DateTime.Today.AddDays(-1);
            Press(journal, "createReport");
            Assert.Contains(App.StringResourcesService["listEmpy"], await Message());
            // Each refused window is closed before the next report opens, so Opened finds the new
            // one.
            journal.Close();

            app.Main.SitesStateReportCommandHandler();
            var state = await Opened<SitesStateReportWindow>();
            Press(state, "createReport");
            Assert.Contains(App.StringResourcesService["selectAtLeastOneSite"], await Message());
            state.Close();

            app.Main.GuardTimeReportCommandHandler();
            var guard = await Opened<GuardTimeReportWindow>();
            Press(guard, "createReport");
            // The guard-time report refuses with the "selectSites" text instead of
            // "selectAtLeastOneSite".
            Assert.Contains(App.StringResourcesService["selectSites"], await Message());
            guard.Close();

            app.Main.ChannelStatusReportCommandHandler();
            var channels = await Opened<ChannelStatusReportWindow>();
            Press(channels, "createReport");
            Assert.Contains(App.StringResourcesService["selectAtLeastOneSite"], await Message());
            channels.Close();

            // The count is unchanged, so no refused report wrote a file.
            Assert.Equal(before, Directory.Exists(Folder) ? Directory.GetFiles(Folder).Length : 0);
        }
    }
}
