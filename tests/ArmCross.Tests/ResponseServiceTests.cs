/*
 * Tests when ResponseService raises its events compared with the DataService update, and how it
 * holds packets while preloading. ClientServicesFixture sets up the static App services once for
 * the class. Start creates a new DataService and ResponseService for each test and subscribes two
 * loggers: the Before handler records the site ids at once on the receiving thread, while the
 * After handler queues its record through ShellService for the UI thread. WaitFor pumps the UI
 * dispatcher until the expected number of records is there. PreloadEnds tells both services that
 * preloading is over, and the second test checks that a push received earlier is handled only
 * then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ArmCross.Services.ConfigurationService;
using ArmCross.Services.ConfigurationService.ISavers;
using ArmCross.Services.ResponseService;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Xunit;

namespace ArmCross.Tests
{
    // The services ResponseService and DataService run with, created once (App holds them in static fields).
    // No local cache here: ResponseService logs that it cannot feed it and routes the packet on.
    public class ClientServicesFixture : IDisposable
    {
        public ClientServicesFixture()
        {
            // The configuration is kept in a file in the temp folder.
            App.ConfigurationService = new ConfigurationService(new TextFileSaver(Path.Combine(Path.GetTempPath(), "armcross-tests-config.json")));
            App.LogService = new Services.LogService.LogService();
            App.NetService = new Services.NetService.NetService();
            App.ThreadService = new Services.ThreadService.ThreadService();
            App.ShellService = new Services.ShellService.ShellService();
            App.PreloaderService = new Services.PreloaderService.PreloaderService();
            // The thread service is started here so that actions queued through ShellService are
            // carried out.
            App.ThreadService.Start();
        }

        // lets the process end although the shell worker is a foreground thread
        public void Dispose() => App.ThreadService.Stop();
    }

    /// <summary>
    /// Shares the "App services" collection with the UI tests, so it never runs alongside them
    /// while replacing App.DataService and App.ResponseService.
    /// </summary>
    [Collection("App services")]
    public class ResponseServiceTests : IClassFixture<ClientServicesFixture>
    {
        /// <summary>
        /// A SITES reply that lists id 2 before id 1. The "after" record reads "1,2", so
        /// DataService keeps the sites ordered by id.
        /// </summary>
        private const string Sites = "{\"query\":\"SITES\",\"id\":5,\"result\":1,\"data\":{\"count\":2,\"items\":["
            + "{\"id\":2,\"name\":\"Склад\",\"devices\":[]},{\"id\":1,\"name\":\"Магазин «Берёзка»\",\"devices\":[]}]}}";
        /// <summary>
        /// A server push with id 0 that removes site 2.
        /// </summary>
        private const string SiteRemoved = "{\"query\":\"SITE_RMV\",\"id\":0,\"result\":1,\"data\":{\"id\":2}}";

        private static string SiteIds() => string.Join(",", App.DataService.Sites.Select(s => s.Id));

        // packets come on the NetService thread
        private static void Receive(ResponseService service, string packet) => Task.Run(() => service.AddPacket(packet)).Wait();

        // the UI thread runs what the services queued for it
        private static void WaitFor(Func<bool> done)
        {
            // Gives up after ten seconds and lets the final assertion fail.
            var until = DateTime.Now.AddSeconds(10);
            while (!done() && DateTime.Now < until)
            {
                // Runs the jobs queued for the UI thread, where the After records are written.
                Dispatcher.UIThread.RunJobs();
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        private static ResponseService Start(List<string> log)
        {
            // A new DataService for each test, so no sites are left over from an earlier test.
            App.DataService = new Services.DataService.DataService();
            var service = App.ResponseService = new ResponseService();
            // as the ~120 subscribers do: Before reads at once, After queues its work for the UI thread
            service.BeforeResponseHandled += (response, packet) => log.Add($"before {response.Query}: {SiteIds()}");
            // The After record runs later on the UI thread, so it shows the sites after the packet
            // was applied.
            service.AfterResponseHandled += (response, packet) => App.ShellService.AddAction(() => log.Add($"after {response.Query}: {SiteIds()}"));
            return service;
        }

        private static void PreloadEnds(ResponseService service)
        {
            App.DataService.PreloaderService_Loaded(null, EventArgs.Empty);
            // The DataService is told first, then the ResponseService, as the packet handling that
            // follows depends on it.
            service.PreloaderService_Loaded(null, EventArgs.Empty);
        }

        [AvaloniaFact]
        public void Packets_change_DataService_between_Before_and_After()
        {
            var log = new List<string>();
            var service = Start(log);

            // The WebSocket handshake reply adds no record: the wait after SITES expects only two.
            Receive(service, "HTTP/1.1 101 Switching Protocols\r\nSec-WebSocket-Accept: 1\r\n\r\n");
            Receive(service, Sites);
            WaitFor(() => log.Count == 2);
            // Preloading ends before the push, so SITE_RMV is handled at once.
            PreloadEnds(service);
            Receive(service, SiteRemoved);
            WaitFor(() => log.Count == 4);

            // Before sees the sites from before each packet and After the sites from after it:
            // empty, then 1,2, then 1.
            Assert.Equal(new[] { "before SITES: ", "after SITES: 1,2", "before SITE_RMV: 1,2", "after SITE_RMV: 1" }, log);
            Assert.Equal("Магазин «Берёзка»", App.DataService.Sites.Single().Name);
        }

        [AvaloniaFact]
        public void Server_push_during_preload_is_handled_after_it()
        {
            var log = new List<string>();
            var service = Start(log);

            Receive(service, Sites);
            Receive(service, SiteRemoved);
            WaitFor(() => log.Count == 2);
            // Gives the held SITE_RMV time to be handled. It must not be, so the log still holds
            // only the SITES records.
            Thread.Sleep(200);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(new[] { "before SITES: ", "after SITES: 1,2" }, log);

            PreloadEnds(service);
            WaitFor(() => log.Count == 4);

            // Once preloading ends, the held push is handled with the same order of Before and
            // After.
            Assert.Equal(new[] { "before SITE_RMV: 1,2", "after SITE_RMV: 1" }, log.Skip(2));
        }
    }
}
