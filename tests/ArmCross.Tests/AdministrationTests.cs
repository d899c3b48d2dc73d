/*
 * Drives each administration job end to end as a user would: it logs in through AppHarness under a
 * role, opens windows from the main window's docks and menus, fills named controls or view-model
 * properties, and answers the message boxes that follow. Opened records every window it returns in
 * the per-test seen set, so each later open of the same window type returns the new window. Answer
 * relies on Opened and on Until, which polls a condition every 20 ms for up to ten seconds.
 * Handshake talks to the server's primary port directly, so the effect on a login is checked from
 * outside the client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using ArmCross.Models;
using ArmCross.Services.ConfigurationService;
using ArmCross.Services.ConfigurationService.ISavers;
using ArmCross.Utils.CustomControls.MessageBoxControl;
using ArmCross.Utils.StringHelper;
using ArmCross.ViewModels;
using ArmCross.ViewModels.Directory;
using ArmCross.ViewModels.Directory.DirectoryResources;
using ArmCross.ViewModels.SuperAdmin;
using ArmCross.Views;
using ArmCross.Views.CustomTreeView;
using ArmCross.Views.Directory;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Xunit;

namespace ArmCross.Tests
{
    // The administration jobs (users, organizations, domains, client wizard, delegation, contracts, contragents,
    // directories, settings) through their windows and view models as the main window opens them, against the stand-in.
    [Collection("App services")]
    public class AdministrationTests
    {
        /// <summary>
        /// Looks up the localized text for a resource key, so assertions compare with whatever
        /// language the app runs in.
        /// </summary>
        private static string S(string key) => App.StringResourcesService[key];

        /// <summary>
        /// The lifetime's open windows; the cast assumes the headless app runs with a classic
        /// desktop lifetime and throws otherwise.
        /// </summary>
        private static IReadOnlyList<Window> Windows => ((IClassicDesktopStyleApplicationLifetime)Application.Current.ApplicationLifetime).Windows;

        /// <summary>
        /// Fails the test with "timed out" once ten seconds pass; a condition that is already true
        /// returns at once, without any delay.
        /// </summary>
        private static async Task Until(Func<bool> done)
        {
            // The condition is checked before each 20 ms wait, so the first false check after the
            // deadline fails the assert instead of looping on.
            for (var until = DateTime.Now.AddSeconds(10); !done(); await Task.Delay(20))
                Assert.True(DateTime.Now < until, "timed out");
        }

        /// <summary>
        /// Windows already handed out by Opened; xUnit builds a new instance of the class for each
        /// test, so the set starts empty in every test.
        /// </summary>
        private readonly HashSet<Window> seen = new HashSet<Window>();

        // the window of that type opened since the last call
        private async Task<T> Opened<T>() where T : Window
        {
            // Windows opened before the call but never returned also count, so two boxes open at
            // once are handed out one per call.
            await Until(() => Windows.OfType<T>().Any(w => !seen.Contains(w)));
            // When several qualify, the last unseen one in the lifetime's list is taken; marking
            // it seen makes the next call for the same type wait for a different window.
            var window = Windows.OfType<T>().Last(w => !seen.Contains(w));
            seen.Add(window);
            return window;
        }

        /// <summary>
        /// Runs a command with a null parameter; taking object lets any command property be passed,
        /// and a value that is not an ICommand throws InvalidCastException.
        /// </summary>
        private static void Execute(object command) => ((ICommand)command).Execute(null);

        // the text of the message box shown; it is answered with the button of that string resource
        private async Task<string> Answer(string button = "ok")
        {
            // Message boxes also go through Opened, so each call handles a box no earlier call
            // handled.
            var box = await Opened<MessageBoxWindow>();
            // The message is read from the first wrapping TextBlock in the box, the text the
            // assertions compare with resource strings.
            string text = box.GetLogicalDescendants().OfType<TextBlock>().First(t => t.TextWrapping == TextWrapping.Wrap).Text;
            // The button is matched by content equal to the key's localized text, e.g.
            // Answer("yes") clicks the button showing S("yes"); if no button matches, First
            // throws.
            box.GetLogicalDescendants().OfType<Button>().First(b => (string)b.Content == S(button)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Waits for the box to leave the window list, so the click's handler has run before
            // the test goes on.
            await Until(() => !Windows.Contains(box));
            return text;
        }

        // the client's handshake with the stand-in: the code it answers (1 logged in, -2 not active, -6 wrong password)
        private static string Handshake(string login, string password)
        {
            // Connects over loopback to the primary server port read from the app's configuration.
            using var client = new TcpClient("127.0.0.1", App.ConfigurationService.Net_PrimaryServerPort);
            var stream = client.GetStream();
            // Sends an upgrade-style request with the login and the ToMD5Hash of the password in
            // the query string; the login goes in as is, without URL encoding.
            stream.Write(Encoding.ASCII.GetBytes($"GET /?user={login}&pass={password.ToMD5Hash()} HTTP/1.1\r\nSec-WebSocket-Key: dozor\r\n\r\n"));
            var buffer = new byte[1024];
            // Reads once, up to 1024 bytes, splits on ": " and line breaks dropping empty pieces,
            // and returns the last piece; a reply ending in a header "Name: 1" and a blank line
            // gives "1".
            return Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer)).Split(new[] { ": ", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries).Last();
        }

        /// <summary>
        /// Opens the creator from the users tab and fills login, name, password and phone through
        /// the named text boxes, so the values pass through the view's bindings; the caller does
        /// the saving.
        /// </summary>
        private async Task<UserCreatorViewModel> NewUser(UsersControlViewModel users, string login, string password)
        {
            Execute(users.AddUserCommand);
            var view = await Opened<UserCreatorView>();
            view.FindControl<TextBox>("login").Text = login;
            view.FindControl<TextBox>("name").Text = "Сидоров П.П.";
            view.FindControl<TextBox>("password").Text = password;
            view.FindControl<TextBox>("phone").Text = "79990001122";
            var creator = (UserCreatorViewModel)view.DataContext;
            // Gives the user the operator role; without a role Save is refused, as the next test
            // checks.
            creator.HasOperator = true;
            return creator;
        }

        [AvaloniaFact]
        public async Task Domain_admin_creates_a_user_who_then_logs_in_and_cannot_once_deactivated()
        {
            using var app = await AppHarness.LoginAs("domainadmin");
            var users = app.Main.FindDock<UsersControl, UsersControlViewModel>().Item2;
            // Waits for the first load of the list, so later lookups in Users see loaded data.
            await Until(() => users.CollectionLoaded);

            (await NewUser(users, "guard7", "secret7")).Save();
            // The success box comes first; the list update and the creator closing are then each
            // awaited on their own.
            Assert.Equal(S("userAdded"), await Answer());
            await Until(() => users.Users.Any(u => u.Login == "guard7"));
            await Until(() => !Windows.OfType<UserCreatorView>().Any());
            var user = users.Users.Single(u => u.Login == "guard7");
            // The new user belongs to the domain admin's domain 1 and has exactly the operator
            // role set by NewUser.
            Assert.Equal((1u, RolesEnum.Operator), (user.DomainId, user.Roles));
            // The server now accepts these credentials with code "1".
            Assert.Equal("1", Handshake("guard7", "secret7"));

            // EditUserCommand acts on the selected user, so the selection is set first.
            users.SelectedUser = user;
            Execute(users.EditUserCommand);
            var view = await Opened<UserCreatorView>();
            // Clearing the active box is the only change, after which the server answers "-2" for
            // the same credentials.
            view.FindControl<CheckBox>("active").IsChecked = false;
            ((UserCreatorViewModel)view.DataContext).Save();
            Assert.Equal(S("userEdited"), await Answer());
            await Until(() => !users.Users.Single(u => u.Login == "guard7").Active);
            Assert.Equal("-2", Handshake("guard7", "secret7"));

            // Re-selects the entry as it now stands in Users after the edit.
            users.SelectedUser = users.Users.Single(u => u.Login == "guard7");
            Execute(users.DeleteUserCommand);
            // Deleting asks first, naming the user by display name; "yes" confirms, then a second
            // box reports the deletion.
            Assert.Equal(string.Format(S("qDeleteUserX"), "Сидоров П.П."), await Answer("yes"));
            Assert.Equal(S("userDeleted"), await Answer());
            await Until(() => users.Users.All(u => u.Login != "guard7"));
            // Once deleted, the login gets "-3", the same code the next test expects for a login
            // that was never created.
            Assert.Equal("-3", Handshake("guard7", "secret7"));
        }

        [AvaloniaFact]
        public async Task User_creator_refuses_a_short_or_spaced_login_and_a_short_password_without_asking_the_server()
        {
            using var app = await AppHarness.LoginAs("domainadmin");
            var users = app.Main.FindDock<UsersControl, UsersControlViewModel>().Item2;
            await Until(() => users.CollectionLoaded);
            // Count taken before any attempt; it must be the same at the end.
            int count = users.Users.Count;

            // Each row is login, password and the resource key of the expected error: an empty or
            // two-character login, a login with a space, and an empty or two-character password,
            // each with the other field valid.
            foreach (var (login, password, error) in new[] { ("", "secret7", "incorrectUserLogin"), ("ab", "secret7", "incorrectUserLogin"),
                         ("guard 7", "secret7", "spacesUserLogin"), ("guard7", "", "incorrectUserPassword"), ("guard7", "ab", "incorrectUserPassword") })
            {
                // A fresh creator is opened for each row; Opened skips the earlier ones because
                // they are already in seen.
                var creator = await NewUser(users, login, password);
                creator.Save();
                Assert.Equal(S(error), await Answer());
                // The refused creator stays open, so it is closed before the next row's
                // AddUserCommand opens a new one.
                creator.Close();
            }
            // a user with no role is refused too
            var noRole = await NewUser(users, "guard7", "secret7");
            noRole.HasOperator = false;
            noRole.Save();
            Assert.Equal(S("selectRole"), await Answer());
            noRole.Close();

            // Fixed wait that gives any stray server reply time to arrive before checking that
            // nothing was added.
            await Task.Delay(500);
            Assert.Equal(count, users.Users.Count);
            // guard7 still gets "-3", so none of the refused attempts created it on the server.
            Assert.Equal("-3", Handshake("guard7", "secret7"));
        }

        [AvaloniaFact]
        public async Task Super_admin_creates_edits_and_deletes_an_organization()
        {
            using var app = await AppHarness.LoginAs("superadmin");
            var (control, orgs) = app.Main.FindDock<OrganizationsControl, OrganizationsControlViewModel>();
            await Until(() => orgs.CollectionLoaded);
            // the count the tab shows ("всего: N")
            var count = control.GetLogicalDescendants().OfType<TextBlock>().Single(t => t.Text == string.Format(S("totalX"), orgs.Organizations.Count));

            orgs.AddOrganization();
            var window = await Opened<OrganizationCreatorWindow>();
            var creator = (OrganizationCreatorViewModel)window.DataContext;
            (creator.OrgOffName, creator.OrgShortName, creator.OrgInn, creator.OrgKpp, creator.OrgOgrn, creator.OrgAddress) =
                ("ООО «Южный щит»", "Южный щит", "6101234567", "610101001", "1026100000003", "г. Ростов-на-Дону, ул. Садовая, 3");
            (creator.PersName, creator.PersPhone, creator.PersEmail, creator.PersMail) = ("Кузнецов И.И.", "+78630000003", "shield@south.local", "344000");
            // An INN with a letter O in place of a zero is refused before saving, and the valid
            // value is put back next.
            creator.OrgInn = "61O1234567";
            creator.Save();
            Assert.Equal(S("tinMustBeDigits"), await Answer());
            creator.OrgInn = "6101234567";
            creator.Save();
            Assert.Equal(S("orgAdded"), await Answer());
            // Both the new entry and the creator closing are required; the window's absence shows
            // that Save closed it.
            await Until(() => orgs.Organizations.Any(o => o.ShortName == "Южный щит") && !Windows.Contains(window));

            orgs.SelectedOrganization = orgs.Organizations.Single(o => o.ShortName == "Южный щит");
            orgs.EditOrganization();
            window = await Opened<OrganizationCreatorWindow>();
            creator = (OrganizationCreatorViewModel)window.DataContext;
            // The edit form comes loaded with the saved INN.
            Assert.Equal("6101234567", creator.OrgInn);
            creator.OrgShortName = "Южный щит-2";
            creator.Save();
            Assert.Equal(S("orgEdited"), await Answer());
            await Until(() => orgs.Organizations.Any(o => o.ShortName == "Южный щит-2") && !Windows.Contains(window));

            orgs.SelectedOrganization = orgs.Organizations.Single(o => o.ShortName == "Южный щит-2");
            orgs.DeleteOrganization();
            // The delete question names the official name, which the short-name edit left
            // unchanged.
            Assert.Equal(string.Format(S("qDeleteOrg"), "ООО «Южный щит»"), await Answer("yes"));
            Assert.Equal(S("orgDeleted"), await Answer());
            await Until(() => orgs.Organizations.All(o => o.ShortName != "Южный щит-2"));
            // The total text is compared with the list's current count, so it must follow the list
            // after the delete.
            await Until(() => count.Text == string.Format(S("totalX"), orgs.Organizations.Count));
        }

        [AvaloniaFact]
        public async Task Org_admin_creates_and_renames_a_domain_from_the_domains_tab()
        {
            using var app = await AppHarness.LoginAs("orgadmin");
            var domains = app.Main.FindDock<DomainsControl, DomainsControlViewModel>().Item2;
            // Domains is null until loaded, so non-null marks the load as done.
            await Until(() => domains.Domains != null);
            // The seeded domain must be listed for the org admin.
            Assert.Contains(domains.Domains, d => d.Name == "Центральный пульт");

            domains.AddDomain();
            var window = await Opened<DomainCreatorWindow>();
            var creator = (DomainCreatorViewModel)window.DataContext;
            // Saving with an empty name is refused with a message.
            creator.Save();
            Assert.Equal(S("emptyDomainTitleField"), await Answer());
            // The name goes in through the view's text box, not the view model.
            window.FindControl<TextBox>("domainName").Text = "Южный пульт";
            creator.Save();
            Assert.Equal(S("successfullyDone"), await Answer());
            await Until(() => domains.Domains.Any(d => d.Name == "Южный пульт") && !Windows.Contains(window));

            domains.SelectedDomain = domains.Domains.Single(d => d.Name == "Южный пульт");
            domains.EditDomain();
            window = await Opened<DomainCreatorWindow>();
            // The edit window comes loaded with the current name.
            Assert.Equal("Южный пульт", window.FindControl<TextBox>("domainName").Text);
            window.FindControl<TextBox>("domainName").Text = "Южный пульт-2";
            ((DomainCreatorViewModel)window.DataContext).Save();
            Assert.Equal(S("successfullyDone"), await Answer());
            // The rename must replace the old entry, not add a second one.
            await Until(() => domains.Domains.Any(d => d.Name == "Южный пульт-2") && domains.Domains.All(d => d.Name != "Южный пульт") && !Windows.Contains(window));
        }

        [AvaloniaFact]
        public async Task Client_wizard_creates_domains_site_and_user_in_one_pass_then_assigns_a_device()
        {
            using var app = await AppHarness.LoginAs("orgadmin");
            // Opens the wizard through the same handler the main window's command uses.
            app.Main.MasterCommandHandler();
            var window = await Opened<MasterClientsWindow>();
            var wizard = (MasterClientsViewModel)window.DataContext;
            // The wizard selects a domain once it loads; steps are pressed only after that.
            await Until(() => wizard.SelectedDomain != null);

            // Two presses with no site name leave the wizard on the site step, showing the
            // empty-name status.
            Execute(wizard.NextCommand);
            Execute(wizard.NextCommand);
            Assert.Equal((MasterState.selectSite, S("emptySiteTitleField")), (wizard.State, wizard.Status));
            // Each Next below follows the field of its step: site name, then the PCO domain name,
            // then the client domain name.
            wizard.SiteName = "Кафе «Уют»";
            Execute(wizard.NextCommand);
            wizard.PcoDomainName = "Охрана кафе";
            Execute(wizard.NextCommand);
            wizard.DomainName = "Кафе «Уют»";
            Execute(wizard.NextCommand);
            (wizard.UserLogin, wizard.UserName, wizard.UserPassword, wizard.UserContacts, wizard.UserPhone) = ("ab", "Админ кафе", "cafe123", "cafe@uyut.local", 79990000077);
            // Login "ab" is refused at the user step with the loginShorterThanTwo status, and the
            // state does not move.
            Execute(wizard.NextCommand);
            Assert.Equal((MasterState.createUser, S("loginShorterThanTwo")), (wizard.State, wizard.Status));
            wizard.UserLogin = "cafe";
            Execute(wizard.NextCommand);
            // A valid login moves on to the overview of changes; the next press starts the
            // creation.
            Assert.Equal(MasterState.changesOverview, wizard.State);
            Execute(wizard.NextCommand);
            // Creation runs asynchronously, so the finish state is awaited; the progress text must
            // then end with the success string and delegation must be reported as successful.
            await Until(() => wizard.State == MasterState.finish);
            Assert.EndsWith(S("successfullyDone"), wizard.FullProgress);
            Assert.True(wizard.DelegationSuccess);

            // Two domains with the new names must reach the cache.
            await Until(() => App.CacheService.CacheController.GetDomains().Count(d => d.Name is "Охрана кафе" or "Кафе «Уют»") == 2);
            // The user made by the wizard can now log in.
            Assert.Equal("1", Handshake("cafe", "cafe123"));

            // The client domain must be among the wizard's domains before the device step uses it.
            await Until(() => wizard.Domains.Any(d => d.Value == "Кафе «Уют»"));
            Execute(wizard.NextCommand);
            Assert.Equal(MasterState.assignDevice, wizard.State);
            (wizard.Account, wizard.PinCode, wizard.SelectedCluster) = (10005, 1234, wizard.Clusters[0]);
            // The device check at the end expects the device under wizard.DomainId once this
            // search string is set.
            wizard.SearchDomainString = "Уют";
            wizard.Assign();
            // Assign closes the wizard before its confirmation box is answered.
            await Until(() => !Windows.Contains(window));
            Assert.Equal(S("deviceAssigned"), await Answer());
            // The device with account 10005 must reach the cache under the wizard's domain.
            await Until(() => App.CacheService.CacheController.GetDevices().Any(d => d.Account == 10005 && d.DomainId == wizard.DomainId));
        }

        [AvaloniaFact]
        public async Task Lawyer_gets_a_delegation_code_accepts_it_and_revokes_the_delegation()
        {
            using var app = await AppHarness.LoginAs("lawyer");
            // Opens the lawyer's sites dock; the delegation commands act on the site selected in
            // its tree.
            app.Main.OrgLawyerSitesCommandHandler();
            var tree = app.Main.FindDock<SiteTreeViewGrid, SiteTreeViewModel>().Item2;
            // Site 1 is taken from the loaded data and selected directly.
            var site = App.DataService.Sites.Single(s => s.Id == 1);
            tree.SelectedSite = site;

            Execute(tree.DelegationGetCommand);
            var codeWindow = await Opened<DelegationCodeGetWindow>();
            var code = (DelegationCodeGetViewModel)codeWindow.DataContext;
            // The code comes from the server asynchronously; once it does, the text box must hold
            // exactly six digits.
            Execute(code.GetDelegationCode);
            await Until(() => code.DelegationCode != null);
            Assert.Matches("^[0-9]{6}$", codeWindow.FindControl<TextBox>("code").Text);
            Execute(code.CloseCommand);

            Execute(tree.DelegationSetCommand);
            var acceptWindow = await Opened<AcceptDelegationWindow>();
            var accept = (AcceptDelegationViewModel)acceptWindow.DataContext;
            // A code other than the issued one is refused with a message starting with the
            // request-error text.
            accept.DelegationCode = "000000";
            Execute(accept.AcceptCommand);
            Assert.StartsWith(S("errorWhileDelegationRequest"), await Answer());
            // The issued code is accepted, and the accept window then closes.
            accept.DelegationCode = code.DelegationCode;
            Execute(accept.AcceptCommand);
            Assert.Equal(S("delegationAccepted"), await Answer());
            await Until(() => !Windows.Contains(acceptWindow));

            Execute(tree.DelegationManagerCommand);
            var managerWindow = await Opened<DelegateManagerWindow>();
            var manager = (DelegateManagerViewModel)managerWindow.DataContext;
            // The manager loads asynchronously; exactly the one accepted delegation must be
            // listed, with cancelling enabled.
            await Until(() => manager.Delegations.Count == 1);
            Assert.True(manager.CancelEnabled);
            manager.SelectedDelegation = manager.Delegations[0];
            Execute(manager.CancelDelegationCommand);
            // Cancelling asks for confirmation, naming the domain the site was delegated to.
            Assert.Equal(string.Format(S("qRealyCancelDelegationToDomain"), "Центральный пульт"), await Answer("yes"));
            // the manager closes after the answer (with the message it owns)
            await Until(() => !Windows.Contains(managerWindow));

            // Reopening gives a fresh manager; after a fixed wait for its load, no delegation is
            // left.
            Execute(tree.DelegationManagerCommand);
            manager = (DelegateManagerViewModel)(await Opened<DelegateManagerWindow>()).DataContext;
            await Task.Delay(500);
            Assert.Empty(manager.Delegations);
        }

        [AvaloniaFact]
        public async Task Delegation_wizard_delegates_a_site_to_a_domain()
        {
            // the org lawyer's menu has the wizard: the lawyer has the preloaded sites and domains it lists
            using var app = await AppHarness.LoginAs("lawyer");
            // The item is found by its localized header, and its parent menu must be visible for
            // this role.
            var item = App.MainWindow.GetLogicalDescendants().OfType<MenuItem>().Single(m => (string)m.Header == S("delegationWizard"));
            Assert.True(((MenuItem)item.Parent).IsVisible);
            // Runs the item's bound command instead of clicking it.
            Execute(item.Command);
            var window = await Opened<DelegationWizardWindow>();
            var wizard = (DelegationWizardViewModel)window.DataContext;
            await Until(() => wizard.Domains != null);

            // Next with no site chosen leaves the Next button disabled.
            wizard.Next();
            Assert.False(wizard.IsNextBtnEnabled);
            // Setting the search string selects the matching site at once, here site 1.
            wizard.SearchSiteString = "Берёзка";
            Assert.Equal(1, wizard.SelectedSite.Id);
            wizard.Next();
            // The domain is chosen the same way on the following step.
            wizard.SearchDomainString = "Центральный";
            wizard.Next();
            // The summary names the site and the domain in the resource's format.
            Assert.Equal(string.Format(S("siteWillDelegateToDomain"), "Магазин «Берёзка»", "Центральный пульт"), wizard.Summary);
            // The last Next carries out the delegation, reports it and closes the wizard.
            wizard.Next();
            Assert.Equal(S("delegationComplete"), await Answer());
            await Until(() => !Windows.Contains(window));
        }

        [AvaloniaFact]
        public async Task Lawyer_creates_finds_edits_and_deletes_a_contragent_and_its_contract()
        {
            using var app = await AppHarness.LoginAs("lawyer");
            var contragents = app.Main.FindDock<ContragentsCotrol, ContragentsControlViewModel>().Item2;
            var contracts = app.Main.FindDock<ContractsControl, ContractsControlViewModel>().Item2;
            // Each tab loads on its own; both must be loaded before their lists are searched.
            await Until(() => contragents.CollectionLoaded && contracts.CollectionLoaded);

            contragents.Create();
            var add = (AddContragentViewModel)(await Opened<AddContragentWindow>()).DataContext;
            // Adding with no type chosen is refused first.
            add.Add();
            Assert.Equal(S("mustSelectContragentType"), await Answer());
            (add.SelectedType, add.Name, add.OffName, add.Inn, add.KPP, add.OGRN) = (add.ContragentTypes[0], "Уют", "ООО «Уют»", "77-45", "774501001", "1027700000045");
            // An INN with a dash is refused as not all digits; the digits-only value then saves.
            add.Add();
            Assert.Equal(S("tinMustBeDigits"), await Answer());
            add.Inn = "7745678901";
            add.Add();
            Assert.Equal(S("contragentAdded"), await Answer());
            await Until(() => contragents.Contragents.Any(c => c.ShortName == "Уют"));
            var contragent = contragents.Contragents.Single(c => c.ShortName == "Уют");

            contragents.SelectedContragent = contragent;
            contragents.Update();
            // Editing opens the same window type, with an update view model behind it.
            var update = (UpdateContragentViewModel)(await Opened<AddContragentWindow>()).DataContext;
            update.OffName = "ООО «Уют и Ко»";
            update.Update();
            Assert.Equal(S("contragentEdited"), await Answer());
            // The change is seen on the same contragent object the tab holds.
            await Until(() => contragent.OffName == "ООО «Уют и Ко»");

            // A search view model made outside any window, with nothing loaded, is searched; the
            // test only needs this call to return without an exception.
            new ContragentSearchViewModel { SearchText = "уют" }.Search();
            contragents.Search();
            var search = (ContragentSearchViewModel)(await Opened<ContragentSearchWindow>()).DataContext;
            // The search window's candidate list loads asynchronously.
            await Until(() => search.AvailableContragets != null);
            (search.ContragentInnChecked, search.SearchText) = (true, "774567");
            // With the INN box checked, "774567" finds the contragent by part of its INN
            // 7745678901.
            search.Search();
            Assert.Equal(new[] { "Уют" }, search.Contragents.Select(c => c.ShortName));
            // Going to the result selects that very object in the contragents tab.
            search.ToContragent(search.Contragents[0]);
            Assert.Same(contragent, contragents.SelectedContragent);

            contracts.Create();
            var newContract = (AddContractViewModel)(await Opened<AddContractWindow>()).DataContext;
            // The contract form loads contragents asynchronously; the search "уют" must pick the
            // new one, since the saved contract's contractor is checked against it.
            await Until(() => newContract.Contragents != null);
            newContract.SearchContragentString = "уют";
            (newContract.Number, newContract.SelectedStatus, newContract.SelectedTariff, newContract.StandartCost) = ("Д-045/2024", newContract.Statuses[0], newContract.Tariffs[1], "abc");
            // A cost of "abc" is refused; the numeric value then saves.
            newContract.Add();
            Assert.Equal(S("incorrectCost"), await Answer());
            newContract.StandartCost = "1500";
            newContract.Add();
            Assert.Equal(S("contractAdded"), await Answer());
            await Until(() => contracts.Contracts.Any(c => c.Number == "Д-045/2024"));
            var contract = contracts.Contracts.Single(c => c.Number == "Д-045/2024");
            // The cost is stored as the number 1500, and the second tariff in the list gives
            // tariff type 1.
            Assert.Equal((contragent.Id, (double?)1500, (int?)1), (contract.ContractorId, contract.StandartCost, contract.TariffType));

            contracts.SelectedContract = contract;
            contracts.Update();
            // Editing reuses the contract window with an update view model, whose Add saves the
            // change.
            var edit = (UpdateContractViewModel)(await Opened<AddContractWindow>()).DataContext;
            // The edit form sets its contragent after opening; fields are changed only once that
            // is set.
            await Until(() => edit.SelectedContragent != null);
            edit.Number = "Д-045/2024-1";
            edit.Add();
            Assert.Equal(S("contractEdited"), await Answer());
            // The new number is seen on the same contract object.
            await Until(() => contract.Number == "Д-045/2024-1");

            contracts.Search();
            var contractSearch = (ContractSearchViewModel)(await Opened<ContractSearchWindow>()).DataContext;
            await Until(() => contractSearch.AvailableContracts != null);
            // Searching for part of the new number finds exactly one contract, as the result text
            // reports.
            contractSearch.SearchText = "045/2024-1";
            contractSearch.Search();
            Assert.Equal(string.Format(S("foundContractsX"), 1), contractSearch.ResultText);
            // Clearing the selection first lets the next assertion prove that ToContract sets it.
            contracts.SelectedContract = null;
            contractSearch.ToContract(contractSearch.Contracts[0]);
            Assert.Same(contract, contracts.SelectedContract);

            // The tab's BlinkCounter must be back at 0 before the contract is selected and
            // deleted.
            await Until(() => contracts.BlinkCounter == 0);
            contracts.SelectedContract = contract;
            contracts.Delete();
            // Delete asks first; "yes" confirms, then a second box reports the deletion.
            Assert.Equal(S("qRealyDeleteContract"), await Answer("yes"));
            Assert.Equal(S("contractDeleted"), await Answer());
            await Until(() => !contracts.Contracts.Contains(contract));

            // The same wait-and-confirm sequence removes the contragent, whose contract is already
            // gone.
            await Until(() => contragents.BlinkCounter == 0);
            contragents.SelectedContragent = contragent;
            contragents.Delete();
            Assert.Equal(S("qRealyDeleteContragent"), await Answer("yes"));
            Assert.Equal(S("contragentDeleted"), await Answer());
            await Until(() => !contragents.Contragents.Contains(contragent));
        }

        [AvaloniaFact]
        public async Task Super_admin_keeps_the_directories_and_the_alarm_close_reasons()
        {
            using var app = await AppHarness.LoginAs("superadmin");

            app.Main.ReasonsListCommand();
            var reasonsWindow = await Opened<AlarmReasonsListWindow>();
            var reasons = (AlarmReasonsListViewModel)reasonsWindow.DataContext;
            // Three close reasons are preloaded, and the list fills asynchronously.
            await Until(() => reasons.Reasons.Count == 3);
            reasonsWindow.FindControl<TextBox>("toAdd").Text = "Проверка связи";
            // The new reason's text is read from the window's toAdd box.
            reasons.ReasonAddHandler();
            await Until(() => reasons.Reasons.Any(r => r.Description == "Проверка связи"));
            reasons.SelectedReason = reasons.Reasons.Single(r => r.Description == "Проверка связи");
            reasons.ReasonRemoveHandler();
            // Removing asks for confirmation, naming the reason.
            Assert.Equal(string.Format(S("qReallyDeleteReason"), "Проверка связи"), await Answer("yes"));
            await Until(() => reasons.Reasons.All(r => r.Description != "Проверка связи"));
            // Showing hidden reasons lists it again with Actual false, so removal marks the reason
            // instead of dropping it.
            reasons.IsHidden = false;
            Assert.False(reasons.Reasons.Single(r => r.Description == "Проверка связи").Actual);
            reasonsWindow.Close();

            app.Main.DirectoryTypesCommand();
            var typesWindow = await Opened<DirectoryTypesWindow>();
            var types = (DirectoryTypesViewModel)typesWindow.DataContext;
            // A new type opens the shared resource add window.
            types.NewCommandHandler();
            var typeWindow = await Opened<DirectoryResourceAddWindow>();
            typeWindow.FindControl<TextBox>("input_codeName").Text = "districts_extra";
            typeWindow.FindControl<TextBox>("input_mainLangValue").Text = "Районы";
            var newType = (DirectoryTypesAddViewModel)typeWindow.DataContext;
            // The other-language value has its own window, whose choice is added through the
            // type's view model; the combo box there lists that view model's Langs.
            newType.AddOtherLangValueWindowCommandHandler();
            var langWindow = await Opened<DirectoryTypeAddOtherLang>();
            langWindow.FindControl<ComboBox>("lang").SelectedItem = newType.Langs.Single(l => l.Iso == "en");
            langWindow.FindControl<TextBox>("value").Text = "Districts";
            newType.AddOtherLangValueCommandHandler();
            // Saving stores the main value and the English one, and the window closes.
            newType.SaveCommandHandler();
            Assert.Equal(S("successfullyDone"), await Answer());
            await Until(() => types.DirectoryTypesList.Any(t => t.CodeName == "districts_extra" && t.Value == "Районы"));
            // The English value is kept in DataService with Lang 2.
            Assert.Contains(App.DataService.DirectoryTypes, t => t.CodeName == "districts_extra" && t.Lang == 2 && t.Value == "Districts");
            Assert.DoesNotContain(typeWindow, Windows);
            // "delete" pressed first with no value chosen, then on the English value: only that is deleted on save
            types.SelectedDirectoryType = types.DirectoryTypesList.Single(t => t.CodeName == "districts_extra");
            types.EditCommandHandler();
            var typeEditWindow = await Opened<DirectoryResourceAddWindow>();
            var typeEdit = (DirectoryTypesAddViewModel)typeEditWindow.DataContext;
            typeEdit.RemoveOtherLangValue();
            typeEditWindow.FindControl<ListBox>("otherLangs").SelectedIndex = 0;
            typeEdit.RemoveOtherLangValue();
            typeEdit.SaveCommandHandler();
            Assert.Equal(S("successfullyDone"), await Answer());
            // After saving, the type's Lang 2 entry is gone from DataService.
            await Until(() => !App.DataService.DirectoryTypes.Any(t => t.CodeName == "districts_extra" && t.Lang == 2));
            typesWindow.Close();

            app.Main.DirectoryResourcesCommand();
            var resourcesWindow = await Opened<DirectoryResourcesWindow>();
            var resources = (DirectoryResourcesViewModel)resourcesWindow.DataContext;
            resources.SelectedResourceType = resources.DirectoryTypes.Single(t => t.CodeName == "streets");
            // Two street resources are preloaded.
            Assert.Equal(2, resources.Directories.Count);
            resources.DirectoryResourceAddHandler();
            var resourceWindow = await Opened<DirectoryResourceAddWindow>();
            var resource = (DirectoryResourceAddViewModel)resourceWindow.DataContext;
            resource.MainLangValue = "ул. Садовая";
            // Entering the main value fills in a code name starting with the type's prefix
            // "streets_".
            Assert.StartsWith("streets_", resource.CodeName);
            resource.SelectedLang = resource.Langs.Single(l => l.Iso == "en");
            resource.OtherLangValue = "Sadovaya st.";
            // The English value is added before saving; saving closes the window and stores both
            // values.
            resource.AddOtherLangValueCommandHandler();
            resource.SaveCommandHandler();
            await Until(() => resources.Directories.Any(d => d.Value == "ул. Садовая"));
            Assert.DoesNotContain(resourceWindow, Windows);
            await Until(() => App.DataService.Directories.Any(d => d.Lang == 2 && d.Value == "Sadovaya st."));

            // a new value for a language the resource already has replaces the loaded one
            resources.SelectedDirectory = resources.Directories.Single(d => d.Value == "ул. Садовая");
            resources.DirectoryResourceEditHandler();
            var editWindow = await Opened<DirectoryResourceAddWindow>();
            var edit = (DirectoryResourceAddViewModel)editWindow.DataContext;
            // The edit window lists the stored English value as the third item of its entry tuple.
            Assert.Equal(new[] { "Sadovaya st." }, edit.OtherLangResources.Select(r => r.Item3));
            edit.RemoveOtherLangValue(); // "delete" with no value chosen
            edit.SelectedLang = edit.Langs.Single(l => l.Iso == "en");
            edit.OtherLangValue = "Sadovaya street";
            edit.AddOtherLangValueCommandHandler();
            Assert.Equal(new[] { "Sadovaya street" }, edit.OtherLangResources.Select(r => r.Item3));
            edit.SaveCommandHandler();
            // The replacement reaches DataService, and the window closes.
            await Until(() => App.DataService.Directories.Any(d => d.Lang == 2 && d.Value == "Sadovaya street"));
            Assert.DoesNotContain(editWindow, Windows);

            resources.SelectedDirectory = resources.Directories.Single(d => d.Value == "ул. Садовая");
            resources.DirectoryResourceRemoveHandler();
            // Removing asks for confirmation, naming the value.
            Assert.Equal(string.Format(S("qRealyDeleteResource"), "ул. Садовая"), await Answer("yes"));
            await Until(() => resources.Directories.All(d => d.Value != "ул. Садовая"));
            resources.SelectedResourceType = resources.DirectoryTypes.Single(t => t.CodeName == "site_types");
            // Resources of site_types are system resources, so removing one is refused with a
            // message instead of a question.
            resources.SelectedDirectory = resources.Directories[0];
            resources.DirectoryResourceRemoveHandler();
            Assert.Equal(S("cantDeleteSystemResources"), await Answer());
            // a Spanish client reading a domain's empty directory
            App.ConfigurationService.Shell_LanguageCode = "es";
            App.DataService.FillDirectory(new List<DirectoryResourceModel>());
            Assert.Empty(App.DataService.Directories);
        }

        [AvaloniaFact]
        public async Task Settings_are_saved_to_config_json_and_read_back()
        {
            using var app = await AppHarness.LoginAs("domainadmin");
            // Opens the configurator through the main window's handler.
            app.Main.OpenConfiguratorCommandHandler();
            var window = await Opened<ConfiguratorWindow>();
            var configurator = (ConfiguratorViewModel)window.DataContext;

            // The font size combo box holds plain integers, so 18 is selected directly.
            window.FindControl<ComboBox>("fontSize").SelectedItem = 18;
            configurator.HideEvents();
            // The hide-events settings open in a separate window, which is closed through the
            // configurator before saving.
            var hide = await Opened<HideEventsWindow>();
            hide.FindControl<CheckBox>("chargeBattery").IsChecked = true;
            configurator.CloseHideEvents();
            configurator.Save();
            Assert.Equal(S("configurationsSaved"), await Answer());
            // Saving confirms with a message and closes the configurator.
            await Until(() => !Windows.Contains(window));

            Assert.Equal(18, App.ConfigurationService.App_FontSize);
            // A new ConfigurationService over config.json in the test's base directory reads back
            // what was saved: font size 18, charge-battery events shown, buffer events not.
            var read = new ConfigurationService(new TextFileSaver(Path.Combine(AppContext.BaseDirectory, "config.json")));
            Assert.Equal((18, true, false), (read.App_FontSize, read.EventJournal_ShowChargeBattery, read.EventJournal_ShowBuffer));
            // the journal leaves out the events now hidden
            var events = new List<EventModel> { new EventModel { Class = 2, Reason = 50, Detector = 8 }, new EventModel { Class = 2, Reason = 51, Detector = 19 } };
            // After this change, CheckEventsForHidden keeps only the event with reason 51.
            Assert.Equal(new[] { 51 }, App.DataService.CheckEventsForHidden(events).Select(e => e.Reason));
        }
    }
}
