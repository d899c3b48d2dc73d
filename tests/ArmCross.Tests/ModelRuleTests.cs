using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ArmCross.Models;
using ArmCross.Services.ConfigurationService;
using ArmCross.Services.ConfigurationService.ISavers;
using ArmCross.Services.StringResourcesService;
using ArmCross.Utils.ErrorHandler;
using ArmCross.Utils.HtmlUtils;
using ArmCross.Utils.StringHelper;
using ArmCross.Utils.TimeUtils;
using Avalonia.Headless.XUnit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static ArmCross.Tests.UI;

namespace ArmCross.Tests
{
    // Rules held by the models and utils that jobs rest on; packets as the server stand-in sends them (seed.json).
    [Collection("App services")]
    public class ModelRuleTests
    {
        /// <summary>
        /// The envelope has id 0 and result 1, so the parsers treat it as a successful reply
        /// whatever the payload is.
        /// </summary>
        private static string Packet(string query, object data) => JsonConvert.SerializeObject(new { query, id = 0, result = 1, data });

        // device 10001 and site 1 of seed.json
        private static readonly object Device = new { id = 101, account = 10001, domain_id = 1, config_version = 3, cluster_id = 1, is_parted = 1,
            sections = new[] { new { id = 1, name = "Торговый зал", detector = 1, zones = new[] { new { id = 1, name = "Вход" }, new { id = 2, name = "Окно витрины" } } } } };

        /// <summary>
        /// The extra field is a JSON string inside the packet, not an object. ExtraModel is parsed
        /// from that string later, and the Site_packet test relies on this.
        /// </summary>
        private static SiteModel Site() => SiteModel.ParseModel(Packet("SITE_UPD", new { id = 1, name = "Магазин «Берёзка»", comment = "Круглосуточно",
            extra = "{\"AdditionalInfo\": \"Ключи у охраны ТЦ\", \"OwnerPhone\": \"+79120000001\"}", is_crossing = false, domain_id = 1, address = "ул. Ленина, 10",
            contract_id = 1, contract_status = 1, type = 1, category = 10, arm_mode = 0, is_delegated = false, location = new { id = 1, latitude = 55.7512, longitude = 37.6184 },
            district_id = 1, note = "", deploy_time = 1700000000, devices = new[] { Device } }));

        /// <summary>
        /// Matches the class 99 / reason 1 active event that AfterReboot and SiteDisarmLogic add
        /// and remove in the last test.
        /// </summary>
        private static bool IsNotArmedMark(EventModel e) => e.Class == 99 && e.Reason == 1 && e.Active == 1;

        [Fact]
        public void Site_packet_links_its_devices_down_to_the_zones_and_keeps_an_unreadable_extra_as_sent()
        {
            // Parsing links the tree itself: each section's Parent is its device and each zone's
            // Parent is its section.
            SiteModel site = Site();
            var device = Assert.Single(site.Devices);
            var section = Assert.Single(device.Sections);
            Assert.Same(device, section.Parent);
            Assert.All(section.Zones, z => Assert.Same(section, z.Parent));
            Assert.Equal("Ключи у охраны ТЦ", site.ExtraModel.AdditionalInfo);
            // Assigning text that is not valid JSON makes ExtraModel null, but Extra still returns
            // the raw text unchanged.
            site.Extra = "{broken";
            Assert.Null(site.ExtraModel);
            Assert.Equal("{broken", site.Extra);
        }

        [Fact]
        public void Site_update_copies_every_field_of_the_new_data_but_leaves_the_devices()
        {
            SiteModel site = Site();
            // Every scalar field differs from Site(), and booleans are sent as 1 rather than true,
            // so any field UpdateModel skips shows up in the comparison.
            SiteModel model = SiteModel.ParseModel(Packet("SITE_UPD", new { id = 1, name = "Магазин «Берёзка-2»", comment = "С 9 до 21", extra = "{\"AdditionalInfo\": \"Ключи у директора\"}",
                is_crossing = 1, domain_id = 2, address = "ул. Мира, 1", contract_id = 2, contract_status = 2, type = 2, category = 20, arm_mode = 1, is_delegated = 1,
                location = new { id = 1, latitude = 59.93, longitude = 30.31 }, district_id = 2, note = "Собака", deploy_time = 1710000000, devices = new object[0] }));
            SiteModel.UpdateModel(ref site, model);

            // Both models are serialized and their devices nulled, so the string comparison covers
            // every serialized property except the device list.
            JObject sent = JObject.FromObject(model), got = JObject.FromObject(site);
            (sent["devices"], got["devices"]) = (null, null);
            Assert.Equal(sent.ToString(), got.ToString());
            // The new data sent an empty device list, yet the old device 101 is still there, so
            // UpdateModel does not touch Devices.
            Assert.Equal(101u, Assert.Single(site.Devices).Id);
        }

        [Fact]
        public void Event_packet_reads_jdata_sent_as_object_string_or_null_and_localtime_from_2001()
        {
            // 2024-01-01 12:00 UTC in Unix seconds minus 978307200, which moves the count to the
            // 2001 epoch that localtime uses, as the test's name states.
            var localtime = (uint)(new DateTimeOffset(2024, 1, 1, 12, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds() - 978307200);
            // The first item sends jdata as an object, the second as a JSON string, and the third
            // as null with localtime 0.
            List<EventModel> events = EventModel.ParseModels(Packet("EVENTS", new { count = 3, items = new object[] {
                new { id = 1, time = 1704110400, device_id = 101, section_id = 1, active = 1, @class = 4, reason = 1, localtime, affect = 1, jdata = new { sections = new[] { 1, 2 } } },
                new { id = 2, device_id = 101, @class = 4, jdata = "{\"sections\": [2]}" },
                new { id = 3, device_id = 101, @class = 1, localtime = 0, jdata = (object)null } } }));
            Assert.Equal(new uint[] { 1, 2 }, events[0].JData.Sections);
            // JDataString is the compact JSON of the parsed object, with no spaces, whatever form
            // the packet used.
            Assert.Equal("{\"sections\":[1,2]}", events[0].JDataString);
            // When serialized again, jdata is written as a nested object, not as a string.
            Assert.Contains("\"jdata\":{\"sections\":[1,2]}", JsonConvert.SerializeObject(events[0]));
            Assert.Equal(new uint[] { 2 }, events[1].JData.Sections);
            // A localtime of 0 gives an empty LocalTimeString rather than a 2001 date.
            Assert.True(events[2].JData == null && events[2].LocalTimeString == "");
            // The date part follows the current culture's short date format, so the test builds
            // the expected prefix the same way.
            Assert.StartsWith(new DateTime(2024, 1, 1).ToShortDateString() + " ", events[0].LocalTimeString);
        }

        [Fact]
        public void Device_lost_and_channel_states_and_arming_of_a_section_tell_online_connected_and_armed()
        {
            var site = new SiteModel();
            // A site with no devices reports GSMConnected as null, not false.
            Assert.Null(site.GSMConnected);
            // Serializing and deserializing the anonymous Device turns it into a DeviceModel
            // without going through a site packet.
            var device = JsonConvert.DeserializeObject<DeviceModel>(JsonConvert.SerializeObject(Device));
            site.Devices.Add(device);
            // A fresh device with no affects counts as not armed, and its site counts as connected
            // over GSM.
            Assert.True(device.NotArmed && site.GSMConnected == true);
            // An active class 4 event on any section is enough to make the device armed.
            device.Sections[0].Affects.Add(new EventModel { Class = 4, Active = 1 });
            Assert.False(device.NotArmed);
            device.Affects.Add(new EventModel { Class = 7, Reason = 1, Detector = 21, Active = 1 });
            // The active class 7 / reason 1 / detector 21 event turns GSM off while Ethernet reads
            // as connected.
            Assert.Equal((false, true), (site.GSMConnected, site.EthernetConnected));
            // The same class 2 / reason 3 / detector 8 event with Active 0 leaves the device
            // online. Only the active copy added next takes it offline, and that also takes
            // Ethernet off.
            device.Affects.Add(new EventModel { Class = 2, Reason = 3, Detector = 8, Active = 0 });
            Assert.True(device.IsOnline);
            device.Affects.Add(new EventModel { Class = 2, Reason = 3, Detector = 8, Active = 1 });
            Assert.False(device.IsOnline || site.EthernetConnected == true);
        }

        [Fact]
        public void Config_validation_puts_defaults_for_missing_values_non_positive_numbers_and_ports_out_of_range()
        {
            // Port 70000 is above the port range and the receive timeout is negative. The auth
            // timeout and font size are valid and must survive.
            var config = JsonConvert.DeserializeObject<ConfigurationsModel>(
                "{\"Net_PrimaryServerAddress\": \"localhost\", \"Net_PrimaryServerPort\": 70000, \"Net_ReceiveTimeout\": -1, \"Net_AuthTimeout\": 100000, \"App_FontSize\": 16}");
            config.ValidationCheck();

            // Invalid values fall back to the defaults 9000 and 5000, while valid values such as
            // 100000 and 16 are kept.
            Assert.Equal(("localhost", 9000, 5000, 100000, 16), (config.Net_PrimaryServerAddress, config.Net_PrimaryServerPort, config.Net_ReceiveTimeout, config.Net_AuthTimeout, config.App_FontSize));
            // Keys missing from the JSON receive defaults as well, including the log path,
            // language code and sites per page.
            Assert.Equal(("log.txt", "ru", 20), (config.Log_pathfile, config.Shell_LanguageCode, config.Sites_MaxSitesOnPageInMonitor));
            Assert.NotNull(config.MobileOperators);
            Assert.False(config.App_TakeEvents);
        }

        [Fact]
        public void Login_password_hash_is_lowercase_hex_md5_of_the_utf8_text()
        {
            // The expected digests are lowercase 32-character hex. The Cyrillic case shows the
            // text is hashed as UTF-8 bytes.
            Assert.Equal("2407bd807d6ca01d1bcd766c730cec9a", "operator123".ToMD5Hash());
            Assert.Equal("e242f36f4f95f12966da8fa2efd59992", "пароль".ToMD5Hash());
        }

        [Fact]
        public void Translit_keeps_case_drops_hard_and_soft_signs_and_code_names_take_only_latin_digits_and_underscores()
        {
            // Case is kept, Ё becomes Yo, Щ becomes Shch, ъ and ь disappear, and the dash and
            // digits pass through.
            Assert.Equal("Shchuka i Yozh — sezd dyak 5", "Щука и Ёж — съезд дьяк 5".Translit());
            // TranslitFromRus lowercases and turns both the space and the hyphen into underscores.
            Assert.Equal("trevozhnaya_knopka_2", "Тревожная Кнопка-2".TranslitFromRus(0));
        }

        [Fact]
        public void Unix_time_converts_local_and_utc_both_ways()
        {
            // local time UTC+3 (no summer time) whatever zone the machine runs in
            var tz = Environment.GetEnvironmentVariable("TZ");
            // Moscow has been UTC+3 all year since 2014, so 15:30 local time is 12:30 UTC whatever
            // zone the host uses. ClearCachedData makes TimeZoneInfo read TZ again.
            Environment.SetEnvironmentVariable("TZ", "Europe/Moscow");
            TimeZoneInfo.ClearCachedData();
            DateTime local = new DateTime(2024, 3, 1, 15, 30, 0, DateTimeKind.Local), utc = new DateTime(2024, 3, 1, 12, 30, 0, DateTimeKind.Utc);
            // Both timestamps are 1709296200, because local 15:30 at UTC+3 and UTC 12:30 are the
            // same instant.
            long[] unix = { local.DateTimeToUnixTimestamp(), utc.DateTimeToUnixTimestamp(true) };
            var back = (1709296200L.UnixTimestampToDateTime(), 1709296200u.UnixTimestampToDateTime(true));
            // TZ and the cache are restored before the asserts so that a failure cannot leave the
            // process in Moscow time.
            Environment.SetEnvironmentVariable("TZ", tz);
            TimeZoneInfo.ClearCachedData();
            Assert.Equal(new long[] { 1709296200, 1709296200 }, unix);
            Assert.Equal((local, utc), back);
        }

        [Fact]
        public void Report_table_renders_header_rows_colspan_and_classes_as_the_style_names_them()
        {
            var style = new HtmlStyle();
            style.ElementsStyles.Add("th", "padding: 3pt;");
            style.ClassesStyles.Add("total", "font-weight: bold;");
            var table = new HtmlTable("Отчёт") { Style = "width: 100%;" };
            // A row built with true renders its cells as th.
            var header = new HtmlTableRow(true);
            header.Cells.Add(new HtmlTableCell("Объект", false));
            table.Rows.Add(header);
            table.AddRow(new List<string> { "Склад" });
            // The two HtmlTableCell constructors set colspan 5 and class total on one cell, and
            // class total alone on the other; the assert shows how each renders.
            table.AddRow(new List<HtmlTableCell> { new HtmlTableCell("Итого", 5, "total"), new HtmlTableCell("3", false, 0, "total") });
            // Element rules come out bare and class rules with a leading dot, one rule per line.
            Assert.Equal("th { padding: 3pt; }\n.total { font-weight: bold; }\n", style.GetHtmlStyle());
            Assert.Equal("<table border=\"1\" style=\"width: 100%;\">\n<caption>Отчёт</caption>\n<tr><th>Объект</th></tr>\n<tr><td>Склад</td></tr>\n"
                + "<tr><td colspan=\"5\" class=\"total\">Итого</td><td class=\"total\">3</td></tr>\n</table>\n", table.GetHtmlTable());
        }

        [Fact]
        public void Server_error_codes_give_their_messages_and_others_the_unknown_error_with_the_code()
        {
            // ??= keeps any service another test in the collection already created;
            // GetErrorMessage reads its text through these services.
            App.ConfigurationService ??= new ConfigurationService(new TextFileSaver(Path.Combine(Path.GetTempPath(), "armcross-modelrule-tests-config.json")));
            App.StringResourcesService ??= new StringResourcesService();
            // Codes -2, -3, -5 and -6 have their own messages, and -4 falls to the unknown-error
            // text with the code in parentheses.
            Assert.Equal(new[] { "Пользователь неактивен", "Пользователь не существует", "Недостаточно прав", "Неверный пароль", "Неизвестная ошибка (-4)" },
                new[] { -2, -3, -5, -6, -4 }.Select(code => code.GetErrorMessage()));
        }

        [Fact]
        public void Search_matches_name_address_and_device_number_in_part_or_whole_and_the_id_only_when_configured()
        {
            App.ConfigurationService ??= new ConfigurationService(new TextFileSaver(Path.Combine(Path.GetTempPath(), "armcross-modelrule-tests-config.json")));
            var config = App.ConfigurationService;
            // The setting is saved here and restored before the asserts, since
            // ConfigurationService is shared with the other tests.
            var byId = config.App_GlobalSerchById;
            SiteModel site = Site();
            config.App_GlobalSerchById = false;
            var idOff = site.IsMatch("1", true);
            config.App_GlobalSerchById = true;
            var idOn = site.IsMatch("1", true);
            config.App_GlobalSerchById = byId;
            // With false, a case-insensitive fragment of the name or address matches; with true,
            // the whole device number 10001 matches.
            Assert.True(site.IsMatch("БЕРЁЗКА", false) && site.IsMatch("ленина", false) && site.IsMatch("10001", true));
            // With true, the name fragment no longer matches, and a blank query never matches.
            Assert.False(site.IsMatch("берёзка", true) || site.IsMatch(" ", false));
            // The id 1 matches only while App_GlobalSerchById is on.
            Assert.Equal((false, true), (idOff, idOn));
        }

        [AvaloniaFact]
        public async Task Event_names_come_from_its_device_sites_and_the_cached_domain_unless_the_server_sent_them()
        {
            using var app = await AppHarness.LoginAs("operator");
            var domains = new List<DomainModel>();
            // No names are sent, so SetFields must take them from the logged-in caches: the site
            // of device 101, section 1, zone 2 and domain 1.
            EventModel ev = EventModel.ParseModel(Packet("EVENT", new { id = 100, device_id = 101, section_id = 1, zone_id = 2, @class = 1, affect = 0 }));
            ev.SetFields(ref domains);
            Assert.Equal(("Магазин «Берёзка»", "ул. Ленина, 10", "10001", "Торговый зал", "Окно витрины", "Центральный пульт"),
                (ev.SiteName, ev.SiteAddress, ev.ControlNumber, ev.SectionName, ev.ZoneName, ev.DomainName));
            // SetFields adds the domain it looked up to the list passed by ref.
            Assert.Equal(1u, Assert.Single(domains).Id);
            EventModel named = EventModel.ParseModel(Packet("EVENT", new { id = 101, device_id = 101, section_id = 1, section_name = "Зал", domain_name = "Пульт" }));
            // Names the server sent are kept rather than overwritten from the cache.
            named.SetFields(ref domains);
            Assert.Equal(("Зал", "Пульт"), (named.SectionName, named.DomainName));
            EventModel unknown = EventModel.ParseModel(Packet("EVENT", new { id = 102, device_id = 999, device_account = 99901 }));
            unknown.SetFields(ref domains);
            // For a device missing from the cache, the site name is empty, the device name is its
            // id and the control number is the sent device_account.
            Assert.Equal(("", "999", "99901"), (unknown.SiteName, unknown.DeviceName, unknown.ControlNumber));
        }

        [AvaloniaFact]
        public async Task Device_states_leave_with_a_removed_zone_or_section_and_a_rebooted_device_comes_up_disarmed_and_marked()
        {
            using var app = await AppHarness.LoginAs("engineer");
            SiteModel shop = App.DataService.Sites.First(s => s.Id == 1), pharmacy = App.DataService.Sites.First(s => s.Id == 2);
            // The test waits for the seeded alarm #6 to reach the shop and for the pharmacy device
            // to be armed, because both arrive after login.
            await WaitFor(() => shop.Affects.Any(e => e.Id == 6) && !pharmacy.Devices[0].NotArmed);
            // as DataService does on SECTION_ZONE_RMV, on the site's copy of device 10001: alarm #6 in zone 2, back room armed by #2
            DeviceModel copy = shop.Devices.Single();
            SectionModel hall = copy.Sections[0], backRoom = copy.Sections[1];
            hall.Zones.Remove(hall.Zones.First(z => z.Id == 2));
            // Once zone 2 is gone from the hall, the call drops alarm #6 from both the device and
            // its site but keeps #2, which belongs to the back room.
            copy.DeviceSectionDeleteAffect(hall);
            Assert.DoesNotContain(copy.Affects.Concat(shop.Affects), e => e.Id == 6);
            Assert.Contains(copy.Affects, e => e.Id == 2);
            copy.Sections.Remove(backRoom);
            // The section has to be removed from Sections before the call; the call then drops its
            // arming event #2.
            copy.DeviceSectionDeleteAffect(backRoom);
            Assert.DoesNotContain(copy.Affects.Concat(shop.Affects), e => e.Id == 2);
            Assert.False(copy.NotArmed);
            // device 10002 restarts; its site keeps its own arming until the site tree takes it off
            DeviceModel device = App.DataService.Devices.First(d => d.Id == 102);
            // The reboot is run on the DataService device, yet the asserts check the pharmacy's
            // copy, which also reads as not armed.
            device.AfterReboot();
            Assert.True(pharmacy.Devices[0].NotArmed);
            // The not-armed mark goes on the first section and on the device, but not on the site.
            Assert.All(new[] { device.Sections[0].Affects, device.Affects }, a => Assert.Contains(a, IsNotArmedMark));
            Assert.DoesNotContain(pharmacy.Affects, IsNotArmedMark);
            EventModel siteArmed = pharmacy.Affects.First(e => e.Class == 4);
            pharmacy.Affects.Remove(siteArmed);
            // With its class 4 event removed, the site gains the mark; putting the event back and
            // running the logic again removes it.
            pharmacy.SiteDisarmLogic();
            Assert.Contains(pharmacy.Affects, IsNotArmedMark);
            pharmacy.Affects.Insert(0, siteArmed);
            pharmacy.SiteDisarmLogic();
            Assert.DoesNotContain(pharmacy.Affects, IsNotArmedMark);
            // the client's always-guarded states of a section (class 99, not the mark) go up to the device
            device.Sections[0].Affects.Add(new EventModel { Class = 99, Reason = 4, Affect = 1, Active = 1 });
            // DeviceSectionAffects copies the section's class 99 reason 4 state up to the device's
            // affects.
            device.DeviceSectionAffects();
            Assert.Contains(device.Affects, e => e.Class == 99 && e.Reason == 4);
        }
    }
}
