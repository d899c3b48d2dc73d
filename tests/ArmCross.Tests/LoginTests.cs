using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ArmCross.Models;
using ArmCross.Services.NetService;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;
using static ArmCross.Tests.UI;

namespace ArmCross.Tests
{
    // Login window -> NetService.Auth -> preloader -> main window, against the server stand-in (seed.json, README logins)
    [Collection("App services")]
    public class LoginTests
    {
        [AvaloniaFact]
        public async Task Operator_login_loads_the_seeded_sites_and_users()
        {
            using var app = await AppHarness.LoginAs("operator");

            // The preload must finish inside LoginAs, so every check below reads already-filled
            // services.
            Assert.True(App.PreloaderService.HasLoaded);
            Assert.Equal(RolesEnum.Operator, App.DataService.Roles.Roles);
            Assert.NotNull(app.Main);
            Assert.Equal(new[] { "Аптека №5", "Магазин «Берёзка»", "Склад ООО «Вектор»" }, App.DataService.Sites.Select(s => s.Name).OrderBy(n => n));
            // Ids 1 to 3 are the seeded sites, so all three must be in the cache as well as in
            // DataService.
            Assert.Equal(3, App.CacheService.CacheController.GetSites().Count(s => s.Id is >= 1 and <= 3));
            // the users of the operator's domain (1)
            Assert.Equal(new[] { "blocked", "domainadmin", "engineer", "lawyer", "officer", "operator", "squad" },
                App.CacheService.CacheController.GetUsers().Where(u => u.Id is >= 3 and <= 9).Select(u => u.Login).OrderBy(l => l));

            // the preloader's affects request is known by its id before its reply can come (handled on the network thread):
            // otherwise the reply passes for journal events and the preload stops at the affects kept in the cache
            App.DataService.tempAffects = null;
            // The reply is handled on the network thread, so the test waits for tempAffects
            // instead of reading it straight after the call.
            App.RequestService.AffectsRequest();
            await WaitFor(() => App.DataService.tempAffects != null);
        }

        [AvaloniaFact]
        public async Task Login_preloads_every_page_of_the_recent_events()
        {
            // more recent events than one EVENTS page of the stand-in (500): the preloader asks for the next page
            var seed = JsonNode.Parse(File.ReadAllText("seed.json"));
            var events = seed["events"].AsArray();
            var template = events.First(e => (int)e["id"] == 4);
            // Adds 600 clones of event 4 with ids 1000 to 1599. With the seed's own events, that
            // is more than one 500-event page.
            for (int id = 1000; id < 1600; id++)
            {
                var e = template.DeepClone();
                e["id"] = id;
                // Each clone gets its own time value, from -3000 for id 1000 up to -2401 for id
                // 1599.
                e["time"] = id - 4000;
                e["localtime"] = id - 4000;
                events.Add(e);
            }
            using var app = await AppHarness.LoginAs("operator", store: new DozorServer.Store(seed.ToJsonString()));

            Assert.True(App.PreloaderService.HasLoaded);
            // 1599 is the last id the loop adds.
            Assert.Contains(App.DataService.Events, e => e.Id == 1599);
        }

        /// <summary>
        /// Each row gives login, password, the expected status and the string resource key of the
        /// message shown.
        /// </summary>
        [AvaloniaTheory]
        [InlineData("operator", "wrong", NetStatus.AuthErrorWrongPassword, "ehInvalidPassword")]
        [InlineData("blocked", "blocked123", NetStatus.AuthErrorUserNotActive, "userInactive")]
        [InlineData("nobody", "nobody123", NetStatus.AuthErrorUserNotExist, "ehUserDoesNotExist")]
        public async Task Refused_login_shows_the_reason_in_the_login_window(string login, string password, NetStatus status, string message)
        {
            using var app = await AppHarness.LoginAs(login, password);

            Assert.Equal(status, App.NetService.CurrentNetStatus);
            // The text is read through the string resources, so the check holds whatever language
            // is loaded.
            Assert.Equal(App.StringResourcesService[message], app.LoginWindow.FindControl<TextBlock>("login_info").Text);
            // On a refused login the login window stays the application's main window.
            Assert.Same(app.LoginWindow, App.MainWindow);
            Assert.False(App.PreloaderService.HasLoaded);
        }
    }
}
