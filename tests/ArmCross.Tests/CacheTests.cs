/*
 * Exercises the cache layer directly, without a login. A class fixture opens one CacheService
 * session, and each test feeds it server packets built as anonymous objects and serialized to
 * JSON. Feed waits until the cache worker has run them, and the test then reads models back
 * through CacheController getters. The store lives for the whole process and is shared by the
 * class, so assertions keep only the ids the test itself fed. The "App services" collection stops
 * these tests from running in parallel with the login tests that share the static App services.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using ArmCross.Models;
using ArmCross.Services.CacheService;
using ArmCross.Services.LogService;
using ArmCross.Services.ThreadService;
using ArmCross.Utils.CacheController;
using Newtonsoft.Json;
using Xunit;

namespace ArmCross.Tests
{
    // One cache for the class (libCacheLib keeps one store per process), started as on a connect.
    public class CacheFixture : IDisposable
    {
        /// <summary>
        /// One instance is shared by every test of the class through IClassFixture, so data fed in
        /// one test is still there in the next.
        /// </summary>
        public CacheService Service { get; } = new CacheService();

        public CacheFixture()
        {
            // Filled only when empty, so a ThreadService left by an earlier test in the process is
            // reused.
            App.ThreadService ??= new ThreadService();
            // a LogService that is never started prints nothing (its ctor wants the configuration)
            App.LogService ??= (LogService)RuntimeHelpers.GetUninitializedObject(typeof(LogService));
            // Opens the cache session as a connect does, before any packet is fed.
            Service.SetSession("127.0.0.1");
        }

        public void Dispose() => Service.CacheController.StopWorker();
    }

    [Collection("App services")]
    public class CacheTests : IClassFixture<CacheFixture>
    {
        private readonly CacheService service;
        private CacheController Cache => service.CacheController;

        public CacheTests(CacheFixture fixture) => service = fixture.Service;

        // server packets as protocol.md has them; lists as data {count, items}
        private static string Packet(string query, object data) =>
            JsonConvert.SerializeObject(new { query, id = 0, result = 1, data });

        /// <summary>
        /// Wraps the items as {count, items}, with count taken from the array: two operators give
        /// count 2. Packet then adds query, id 0 and result 1 around it.
        /// </summary>
        private static string List(string query, params object[] items) => Packet(query, new { count = items.Length, items });

        // feeds the packets and waits until the cache worker has run them
        private void Feed(params (string query, string packet)[] packets)
        {
            foreach (var p in packets) service.AddPacket(p.query, p.packet);
            var done = new ManualResetEventSlim();
            // The marker action is queued after the packets, so done is set only once the worker
            // has reached it and the getters can see the fed data.
            Cache.AddAction(done.Set);
            // Fails the test if the marker has not run within five seconds, instead of hanging.
            Assert.True(done.Wait(5000));
        }

        [Fact]
        public void Users_ReadBackByIdAndAsList()
        {
            // DOMAINS comes first, so an operator's domain_id 11 can resolve to the domain name
            // read back below.
            Feed(("DOMAINS", List("DOMAINS", new { id = 11, name = "Центральный пульт", org_id = 1, locale_id = 1 })),
                ("OPERATORS", List("OPERATORS",
                    new { id = 21, name = "Оператор", login = "operator", contacts = "op@dozor.local", active = true, domain_id = 11, roles = 8192, phone = 79000000004, org_id = 1 },
                    new { id = 22, name = "Инженер", login = "engineer", contacts = "", active = false, domain_id = 11, roles = 16384, phone = 0, org_id = 1 })));

            UserModel user = Cache.GetUser(21);
            // roles 8192 must read back as RolesEnum.Operator and the phone as an unsigned long;
            // the tuple compares all five fields at once.
            Assert.Equal(("Оператор", "operator", RolesEnum.Operator, 79000000004ul, true), (user.Name, user.Login, user.Roles, user.Phone, user.Active));
            Assert.Equal("Центральный пульт", user.Domain.Name);
            // Earlier tests may have left users in the per-process store, so only ids 21 and 22
            // are kept before comparing.
            Assert.Equal(new uint[] { 21, 22 }, Cache.GetUsers().Select(u => u.Id).Where(id => id is 21 or 22).OrderBy(id => id));
            // Lookup by field: exactly one user has login engineer, and no user has login nobody.
            Assert.Equal(22u, Assert.Single(Cache.GetUsers("login", "engineer")).Id);
            Assert.Empty(Cache.GetUsers("login", "nobody"));
        }

        [Fact]
        public void NestedStructures_SurviveRoundTrip()
        {
            // One zone inside one section of one device; the same device object is sent in DEVICES
            // and inside the site's devices list.
            var zone = new { id = 2, name = "Окно витрины", detector = 2, physic = 1, form = 0, flags = 0, delay = 30, schedule_id = 0, tracert = 0, uid_type = 0, arm = 1 };
            var device = new { id = 301, account = 30001, domain_id = 1, config_version = 3, cluster_id = 1, is_parted = 1,
                sections = new[] { new { id = 1, name = "Торговый зал", schedule_id = 0, zones = new[] { zone } } },
                device_users = new[] { new { id = 1, name = "Хозяин", comment = "ключ 1", phone = "+79110000001", section_ids = new[] { 1, 2 } } } };
            Feed(("ORGS", List("ORGS", new { org_id = 31, inn = "7701234567", off_name = "ООО «Охрана-Сервис»", short_name = "Охрана-Сервис", address_text = "г. Москва", locale_id = 1,
                    contact = new { id = 1, name = "Смирнов В.П.", phone = "+74950000001", email = "office@ohrana.local", postal = "125009" } })),
                ("CONTRACTORS", List("CONTRACTORS", new { id = 31, inn = "7712345678", type = 1, off_name = "ИП Орлов Алексей Викторович", name = "ИП Орлов", extra = "" })),
                ("CONTRACTS", List("CONTRACTS", new { id = 31, number = "Д-031/2024", contractor_id = 31, status = 1, date = 1704067200, description = "Охрана магазина", extra = "", user_id = 7 })),
                ("DEVICES", List("DEVICES", device)),
                ("SITES", List("SITES", new { id = 31, name = "Магазин «Берёзка»", address = "ул. Ленина, 10", domain_id = 1, contract_id = 31, type = 1, category = 10,
                    location = new { id = 1, latitude = 55.7512, longitude = 37.6184 }, devices = new[] { device } })));

            var org = Cache.GetOrganization(31);
            Assert.Equal(("Охрана-Сервис", "Смирнов В.П.", "+74950000001"), (org.ShortName, org.Person.Name, org.Person.Phone));
            var contract = Cache.GetContract(31);
            // Contractor is the name from the CONTRACTORS entry, joined through contractor_id 31,
            // because the CONTRACTS packet carries no name.
            Assert.Equal(("Д-031/2024", "ИП Орлов", 31u), (contract.Number, contract.Contractor, contract.ContractorId));
            SiteModel site = Cache.GetSite(31);
            Assert.Equal(("Магазин «Берёзка»", 31, 55.7512, 37.6184), (site.Name, site.ContractId, site.Location.Lat, site.Location.Lon));
            // Each Single asserts exactly one device, one section and one zone, so a doubled
            // nesting level fails here.
            var z = Assert.Single(Assert.Single(Assert.Single(site.Devices).Sections).Zones);
            Assert.Equal(("Окно витрины", 30u), (z.Name, z.Delay));
            var owner = Assert.Single(Cache.GetDevice(301).DeviceUsers);
            Assert.Equal("Хозяин", owner.Name);
            Assert.Equal(new uint[] { 1, 2 }, owner.Sections);
        }

        [Fact]
        public void UpdateAndDelete()
        {
            Feed(("OPERATORS", List("OPERATORS", new { id = 41, name = "Старое имя", login = "op41", active = true, roles = 8192 })),
                ("DEVICES", List("DEVICES", new { id = 401, account = 40001, sections = new[] { new { id = 1, name = "Зал", zones = new[] { new { id = 1, name = "Вход", delay = 0 } } } } })));

            // The update packets carry only changed fields; the zone 0 packet renames the section
            // itself, which the section name assertion below relies on.
            Feed(("OPERATOR_UPD", Packet("OPERATOR_UPD", new { id = 41, name = "Новое имя" })),
                ("SECTION_ZONE_UPD", Packet("SECTION_ZONE_UPD", new { id = 1040101, device_id = 401, section = 1, zone = 1, name = "Главный вход", delay = 15 })),
                ("SECTION_ZONE_UPD", Packet("SECTION_ZONE_UPD", new { id = 1040100, device_id = 401, section = 1, zone = 0, name = "Торговый зал" })));
            // Login op41 was not in the update, so it must survive the partial update.
            Assert.Equal(("Новое имя", "op41"), (Cache.GetUser(41).Name, Cache.GetUser(41).Login));
            var section = Cache.GetSection(1, 401);
            Assert.Equal(("Торговый зал", "Главный вход", 15u), (section.Name, section.Zones[0].Name, section.Zones[0].Delay));

            Feed(("OPERATOR_RMV", Packet("OPERATOR_RMV", new { id = 41 })),
                ("SECTION_ZONE_RMV", Packet("SECTION_ZONE_RMV", new { device_id = 401, section = 1, zone = 1 })));
            Assert.Null(Cache.GetUser(41));
            Assert.Empty(Cache.GetSection(1, 401).Zones);
        }

        [Fact]
        public void Events_ByTimeRange_AndAffectRemoval()
        {
            Feed(("EVENTS", List("EVENTS",
                    new { id = 51, time = 1700000000, device_id = 101, section_id = 1, zone_id = 0, active = 0, @class = 4, reason = 401, affect = 1, data = "" },
                    new { id = 52, time = 1700000100, device_id = 101, section_id = 1, zone_id = 2, active = 1, @class = 1, reason = 130, affect = 1, data = "" },
                    new { id = 53, time = 1700000200, device_id = 101, section_id = 1, zone_id = 0, active = 1, @class = 7, reason = 302, affect = 0, data = "Низкий уровень GSM" })),
                ("EVENT", Packet("EVENT", new { id = 54, time = 1700000300, device_id = 101, @class = 1, affect = 0 })));

            // Both bounds are inclusive: 1700000050 to 1700000250 keeps 52 (1700000100) and 53
            // (1700000200), and 1700000000 to 1700000300 returns all four events, including 51 and
            // 54 at the two ends.
            Assert.Equal(new uint[] { 52, 53 }, Cache.GetEvents(1700000050, 1700000250).Select(e => e.Id).OrderBy(id => id));
            Assert.Equal(4, Cache.GetEvents(1700000000, 1700000300).Length);
            // Only 51 and 52 were fed with affect 1; ids outside 51 to 54 are dropped because the
            // store may hold other events.
            Assert.Equal(new uint[] { 51, 52 }, Cache.GetAffectEvents().Select(e => e.Id).Where(id => id is >= 51 and <= 54).OrderBy(id => id));

            Feed(("AFFECT_RMV", Packet("AFFECT_RMV", new { id = 51 })));
            // The direct call takes a packet with Query and Data.Id keys, clears the flag and
            // returns the updated event.
            EventModel second = Cache.RemoveAffectFlag(JsonConvert.SerializeObject(new { Query = "AFFECT_RMV", Data = new { Id = 52 } }));
            Assert.Equal((52u, (byte)0), (second.Id, second.Affect));
            // Event 51, cleared by the fed packet, and 52, cleared by the direct call, are both
            // gone from the affect list.
            Assert.DoesNotContain(Cache.GetAffectEvents(), e => e.Id is 51 or 52);
        }

        [Fact]
        public void UnknownId_GivesErrorResultAndNull()
        {
            // The library call reports ErrorReadDbNoData and leaves the out value null; the
            // controller getters below give null for the same miss.
            Assert.Equal(Result.ErrorReadDbNoData, Cache.LibFunctions.GetUser(out var user, 999999));
            Assert.Null(user);
            Assert.Null(Cache.GetUser(999999));
            Assert.Null(Cache.GetSite(999999));
            Assert.Null(Cache.RemoveAffectFlag(Packet("AFFECT_RMV", new { id = 999999 })));
        }
    }
}
