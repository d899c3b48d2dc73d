// Stand-in for the central-station "Dozor" server: the in-memory data (loaded from seed.json) and the answers to the
// client's commands. Every answer is {query, id, result, data} computed from the data and the request; server pushes
// (IPC) go to every logged-in connection with id 0 and result 1. Times <= 0 in the seed are seconds before the start.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DozorServer
{
    public class Store
    {
        private const int EventsMore = 2;   // EventsResultEnum.More: more EVENTS pages follow
        private const int EventsPage = 500;

        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        // command -> (collection, id key, IPC sent after it)
        private static readonly Dictionary<string, (string Name, string Key, string Ipc)> Tables = new Dictionary<string, (string, string, string)>
        {
            ["ORG_SET"] = ("orgs", "org_id", "ORG_UPD"), ["ORG_DEL"] = ("orgs", "org_id", "ORG_RMV"),
            ["DOMAIN_SET"] = ("domains", "id", "DOMAIN_UPD"), ["DOMAIN_DEL"] = ("domains", "id", "DOMAIN_RMV"),
            ["OPERATOR_SET"] = ("users", "id", "OPERATOR_UPD"), ["OPERATOR_DEL"] = ("users", "id", "OPERATOR_RMV"),
            ["CONTRACT_SET"] = ("contracts", "id", "CONTRACT_UPD"), ["CONTRACT_DEL"] = ("contracts", "id", "CONTRACT_RMV"),
            ["CONTRACTOR_SET"] = ("contractors", "id", "CONTRACTOR_UPD"), ["CONTRACTOR_DEL"] = ("contractors", "id", "CONTRACTOR_RMV"),
            ["SITE_SET"] = ("sites", "id", "SITE_UPD"), ["SITE_DEL"] = ("sites", "id", "SITE_RMV"),
        };

        private readonly JsonObject db;
        private readonly List<Connection> connections = new List<Connection>();
        private readonly List<(string Query, JsonNode Data)> pushes = new List<(string, JsonNode)>();
        private readonly Dictionary<string, JsonNode> settings = new Dictionary<string, JsonNode>();
        private readonly Dictionary<long, string> commands = new Dictionary<long, string>();
        private long lastCommand, lastAction;

        public Store(string seed)
        {
            db = JsonNode.Parse(seed).AsObject();
            Shift(db);
        }

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // an event's "localtime" counts seconds from 2001-01-01 (the client adds 978307200)
        private static long LocalNow => Now - 978307200;

        private static void Shift(JsonNode node)
        {
            if (node is JsonObject o)
                foreach (var p in o.ToList())
                    if ((p.Key == "time" || p.Key == "localtime" || p.Key == "create_time") && p.Value is JsonValue && L(p.Value) <= 0) o[p.Key] = (p.Key == "localtime" ? LocalNow : Now) + L(p.Value);
                    else Shift(p.Value);
            else if (node is JsonArray a)
                foreach (var i in a) Shift(i);
        }

        public int Login(string head, out JsonObject user)
        {
            string query = head.Substring(head.IndexOf('?') + 1, head.IndexOf(" HTTP/") - head.IndexOf('?') - 1);
            var p = query.Split('&').Select(kv => kv.Split('=', 2)).ToDictionary(kv => kv[0], kv => Uri.UnescapeDataString(kv[1]));
            lock (this)
            {
                user = Items("users").FirstOrDefault(u => S(u["login"]) == p["user"]);
                if (user == null) return -3;
                if (L(user["active"]) == 0) return -2;
                if (!string.Equals(S(user["password"]), p["pass"], StringComparison.OrdinalIgnoreCase)) return -6;
                return L(user["roles"]) == 0 ? -5 : 1;
            }
        }

        public void Leave(Connection c)
        {
            lock (this) connections.Remove(c);
        }

        public void Handle(Connection c, string text)
        {
            var request = JsonNode.Parse(text).AsObject();
            string query = S(request["query"]);
            var data = request["data"] as JsonObject ?? new JsonObject();
            string json = data.ToJsonString(Options);
            Console.WriteLine($"{S(c.User["login"])}: {query} {json.Substring(0, Math.Min(json.Length, 200))}");
            lock (this)
            {
                if (!connections.Contains(c)) connections.Add(c);
                (long, JsonNode) answer;
                try
                {
                    answer = Run(c.User, query, data);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"{query} failed: {e.Message}");
                    pushes.Clear();
                    answer = (-1, null);
                }
                A("actions").Add(new JsonObject
                {
                    ["id"] = ++lastAction, ["op_id"] = L(c.User["id"]), ["domain_id"] = L(c.User["domain_id"]), ["time"] = Now, ["action"] = query,
                    ["result"] = answer.Item1, ["data"] = json
                });
                c.Send(Envelope(query, L(request["id"]), answer.Item1, answer.Item2));
                Flush();
            }
        }

        private static string Envelope(string query, long id, long result, JsonNode data) =>
            new JsonObject { ["query"] = query, ["id"] = id, ["result"] = result, ["data"] = data?.DeepClone() }.ToJsonString(Options);

        private void Push(string query, JsonNode data) => pushes.Add((query, data?.DeepClone()));

        private void Flush()
        {
            foreach (var (query, data) in pushes)
                foreach (var c in connections) c.Send(Envelope(query, 0, 1, data));
            pushes.Clear();
        }

        // what a device does a moment after a command
        private void Later(Action action) => Task.Delay(300).ContinueWith(_ =>
        {
            lock (this)
            {
                action();
                Flush();
            }
        });

        public static long L(JsonNode n)
        {
            if (n == null) return 0;
            switch (n.GetValueKind())
            {
                case JsonValueKind.True: return 1;
                case JsonValueKind.Number: return (long)double.Parse(n.ToJsonString(), CultureInfo.InvariantCulture);
                case JsonValueKind.String: return long.TryParse(n.GetValue<string>(), out var v) ? v : 0;
                default: return 0;
            }
        }

        private static string S(JsonNode n) => n == null ? "" : n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString();

        private JsonArray A(string name) => (JsonArray)(db[name] ??= new JsonArray());

        private IEnumerable<JsonObject> Items(string name) => A(name).Select(n => n.AsObject());

        private JsonObject Find(string name, string key, long id) => Items(name).FirstOrDefault(o => L(o[key]) == id);

        // LANG_RESOURCE_SET/_DEL of a directory type's code: its name in that language, a row of directory_types
        private string Table(string q, JsonObject d) =>
            q.StartsWith("LANG_") && Items("directory_types").Any(t => S(t["code_name"]) == S(d["code"])) ? "directory_types" : "directory";

        private long Next(string name, string key) => Items(name).Select(o => L(o[key])).DefaultIfEmpty(0).Max() + 1;

        private static JsonObject List(IEnumerable<JsonNode> items)
        {
            var a = new JsonArray(items.Select(i => i?.DeepClone()).ToArray());
            return new JsonObject { ["count"] = a.Count, ["items"] = a };
        }

        private static JsonObject Copy(JsonObject o, params string[] without)
        {
            var c = o.DeepClone().AsObject();
            foreach (var k in without) c.Remove(k);
            return c;
        }

        private JsonObject Set(string name, string key, JsonObject data)
        {
            var o = Find(name, key, L(data[key]));
            if (o == null)
            {
                o = new JsonObject { [key] = Next(name, key) };
                A(name).Add(o);
            }
            foreach (var p in data)
                if (p.Key != key && p.Key != "devices") o[p.Key] = p.Value?.DeepClone();
            return o;
        }

        private JsonNode Out(string name, JsonObject o) => name == "users" ? Copy(o, "password") : name == "sites" ? SiteOut(o) : o;

        private JsonObject SiteOut(JsonObject site)
        {
            var c = Copy(site);
            c["devices"] = new JsonArray(Items("device_sites").Where(l => L(l["site_id"]) == L(site["id"]))
                .Select(l => Find("devices", "id", L(l["device_id"]))).Where(d => d != null).Select(d => d.DeepClone()).ToArray());
            return c;
        }

        private bool Mine(JsonObject u, JsonObject o, long siteId = 0) =>
            L(u["domain_id"]) == 0 || L(o?["domain_id"]) == L(u["domain_id"])
            || Items("delegations").Any(g => L(g["site_id"]) == siteId && siteId != 0 && L(g["delegated_domain"]) == L(u["domain_id"]));

        private bool DeviceMine(JsonObject u, long deviceId) => Mine(u, Find("devices", "id", deviceId));

        private static JsonObject Child(JsonNode parent, string list, long id) =>
            (parent?[list] as JsonArray)?.FirstOrDefault(x => L(x["id"]) == id)?.AsObject();

        private long SiteOf(long deviceId) => L(Items("device_sites").FirstOrDefault(l => L(l["device_id"]) == deviceId)?["site_id"]);

        private JsonObject LinkRow(JsonObject link)
        {
            var row = Copy(link);
            row["section"] = -1;
            row["zone"] = 0;
            row["name"] = S(Find("sites", "id", L(link["site_id"]))?["name"]);
            foreach (var k in new[] { "tracert", "detector", "schedule_id", "delay" }) row[k] = 0;
            return row;
        }

        // row of a section (zone == null) or of a zone (SECTION_ZONE_UPD/_RMV); DEVICE_SITES has the sections' rows only
        private JsonObject Row(JsonObject device, JsonObject section, JsonObject zone)
        {
            long d = L(device["id"]), s = L(section["id"]), z = L(zone?["id"]);
            var src = zone ?? section;
            return new JsonObject
            {
                ["id"] = 1000000 + d * 10000 + s * 100 + z, ["device_id"] = d, ["site_id"] = SiteOf(d), ["section"] = s, ["zone"] = z,
                ["name"] = S(src["name"]), ["tracert"] = L(src["tracert"]), ["detector"] = L(src["detector"]),
                ["schedule_id"] = L(src["schedule_id"]), ["delay"] = L(src["delay"]), ["delegated"] = 0, ["domain_id"] = L(device["domain_id"])
            };
        }

        private IEnumerable<JsonObject> DeviceSites(JsonObject u)
        {
            foreach (var link in Items("device_sites").Where(l => DeviceMine(u, L(l["device_id"])))) yield return LinkRow(link);
            foreach (var d in Items("devices").Where(d => Mine(u, d)))
                foreach (var s in d["sections"].AsArray().Select(x => x.AsObject()))
                {
                    yield return Row(d, s, null);
                }
        }

        private JsonObject NewEvent(long deviceId, long sectionId, long zoneId, long cls, long reason, long active, long affect, long userId, JsonNode jdata, long detector = 0)
        {
            var device = Find("devices", "id", deviceId);
            var section = Child(device, "sections", sectionId);
            var e = new JsonObject
            {
                ["id"] = Next("events", "id"), ["time"] = Now, ["device_id"] = deviceId, ["section_id"] = sectionId, ["zone_id"] = zoneId,
                ["active"] = active, ["class"] = cls, ["detector"] = detector != 0 ? detector : L(Child(section, "zones", zoneId)?["detector"]), ["reason"] = reason,
                ["localtime"] = LocalNow, ["channel"] = 1, ["data"] = "", ["review_id"] = 0, ["review_state"] = 0, ["user_id"] = userId,
                ["is_closed"] = 0, ["affect"] = affect, ["jdata"] = jdata, ["device_account"] = L(device?["account"]),
                ["section_name"] = S(section?["name"]), ["zone_name"] = S(Child(section, "zones", zoneId)?["name"]),
                ["domain_name"] = S(Find("domains", "id", L(device?["domain_id"]))?["name"])
            };
            A("events").Add(e);
            Push("EVENT", e);
            return e;
        }

        // a squad (PoliceSquad user) without a guard record of an alarm is free (AlarmGuardEnum.Free)
        private JsonObject Guard(long operatorId) => Find("alarm_guards", "operator_id", operatorId)
            ?? new JsonObject { ["alarm_id"] = 0, ["operator_id"] = operatorId, ["state"] = 0, ["send_time"] = 0, ["arrive_time"] = 0 };

        private IEnumerable<JsonObject> Events(JsonObject u) => Items("events").Where(e => DeviceMine(u, L(e["device_id"])));

        private IEnumerable<JsonObject> EventsSince(long deviceId, long from, long to) =>
            Items("events").Where(e => L(e["device_id"]) == deviceId && L(e["time"]) >= from && (to == 0 || L(e["time"]) <= to));

        private void AlarmState(JsonObject alarm, long state, JsonObject u, JsonObject d)
        {
            alarm["state"] = state;
            var states = alarm["states"].AsArray();
            var entry = new JsonObject
            {
                ["id"] = states.Count + 1, ["state"] = state, ["managed_user"] = L(u["id"]), ["time"] = Now,
                ["comment"] = S(d["comment"]), ["extra"] = S(d["extra"]), ["to_pass"] = L(d["to_pass"])
            };
            if (d["success"] != null) entry["reason"] = L(d["success"]);
            states.Add(entry);
        }

        private long Command(string text, Action effect)
        {
            long id = ++lastCommand;
            commands[id] = text;
            Later(() =>
            {
                Push("COMMAND_RESULT_UPD", new JsonObject { ["id"] = id, ["result"] = 1, ["time"] = Now, ["sendtime"] = Now });
                effect();
            });
            return id;
        }

        private void DeviceCommand(JsonObject u, JsonObject device, string name, JsonNode args)
        {
            long d = L(device["id"]);
            var sections = device["sections"].AsArray();
            name = name.ToLowerInvariant();
            if (name.StartsWith("arm") || name.StartsWith("disarm"))
            {
                bool disarm = name.StartsWith("disarm");
                var ids = args?["section"] != null ? new[] { L(args["section"]) } : sections.Select(s => L(s["id"])).ToArray();
                foreach (var old in Items("events").Where(e => L(e["device_id"]) == d && L(e["class"]) == 4 && L(e["affect"]) == 1
                    && ((e["jdata"]?["sections"] as JsonArray)?.Any(s => ids.Contains(L(s))) ?? true)))
                    old["affect"] = 0;
                NewEvent(d, ids.Length == 1 ? ids[0] : 0, 0, 4, 1, disarm ? 0 : 1, disarm ? 0 : 1, L(u["id"]), new JsonObject { ["sections"] = new JsonArray(ids.Select(i => (JsonNode)i).ToArray()) });
            }
            else if (name == "zone_set" || name == "section_set")
            {
                bool sectionSet = name == "section_set";
                long sid = !sectionSet ? L(args["section"]) : args["index"] != null ? L(args["index"]) : sections.Select(s => L(s["id"])).DefaultIfEmpty(0).Max() + 1;
                var section = Child(device, "sections", sid);
                if (section == null)
                {
                    section = new JsonObject
                    {
                        ["id"] = sid, ["name"] = $"Раздел {sid}", ["schedule_id"] = 0, ["zones"] = new JsonArray(), ["tracert"] = 0, ["flags"] = 0,
                        ["detector"] = 0, ["arm"] = 1, ["physic"] = 0, ["form"] = 0, ["delay"] = 0, ["uid_type"] = 0
                    };
                    sections.Add(section);
                }
                if (sectionSet && args["type"] != null) section["detector"] = L(args["type"]);
                JsonObject zone = null;
                if (!sectionSet && (args["index"] == null || L(args["index"]) != 0))
                {
                    var zones = section["zones"].AsArray();
                    long zid = args["index"] != null ? L(args["index"]) : zones.Select(z => L(z["id"])).DefaultIfEmpty(0).Max() + 1;
                    zone = Child(section, "zones", zid);
                    if (zone == null)
                    {
                        zone = new JsonObject
                        {
                            ["id"] = zid, ["name"] = $"Зона {zid}", ["detector"] = 0, ["physic"] = 0, ["form"] = 0, ["flags"] = 0, ["delay"] = 0,
                            ["schedule_id"] = section["schedule_id"]?.DeepClone(), ["tracert"] = 0, ["uid_type"] = 0, ["arm"] = 1
                        };
                        zones.Add(zone);
                    }
                    if (args["delay"] != null) zone["delay"] = L(args["delay"]);
                    if (args["detector"] != null) zone["detector"] = L(args["detector"]);
                    if (args["uid"] != null) zone["uid_type"] = Convert.ToInt64(S(args["uid"]).Substring(0, 2), 16);
                }
                if (args["name"] != null) (zone ?? section)["name"] = S(args["name"]);
                Push("SECTION_ZONE_UPD", Row(device, section, zone));
            }
            else if (name == "user_set")
            {
                var users = (JsonArray)(device["device_users"] ??= new JsonArray());
                var user = Child(device, "device_users", L(args["index"]));
                if (user == null)
                {
                    user = new JsonObject { ["id"] = L(args["index"]), ["name"] = "", ["comment"] = "", ["phone"] = "", ["section_ids"] = new JsonArray() };
                    users.Add(user);
                }
                foreach (var k in new[] { "name", "comment", "phone" })
                    if (args[k] != null) user[k] = S(args[k]);
                if (args["sections"] != null) user["section_ids"] = args["sections"].DeepClone();
                var ipc = Copy(user);
                ipc["device_id"] = d;
                Push("DEVICE_USER_UPD", ipc);
            }
            else if (name == "user_del")
            {
                var user = Child(device, "device_users", L(args["index"]));
                device["device_users"].AsArray().Remove(user);
                Push("DEVICE_USER_RMV", new JsonObject { ["device_id"] = d, ["id"] = L(args["index"]) });
            }
            // deleted in the device: the section/zone stays in the database (with this state) until ZONE_DEL
            else if (name == "section_del" || name == "zone_del")
                NewEvent(d, L(args["section"]), L(args["zone"]), 5, 24, 1, 1, L(u["id"]), null);
            else if (name == "ussd")
                NewEvent(d, 0, 0, 7, 8, 1, 0, L(u["id"]), new JsonObject { ["text"] = $"Запрос {S(args["request"])} выполнен" }, 21);
            // the panel took the firmware: its state "update loaded" waits for update_apply
            else if (name == "update")
                NewEvent(d, 0, 0, 8, 7, 1, 1, L(u["id"]), null, 8);
        }

        private (long, JsonNode) Run(JsonObject u, string q, JsonObject d)
        {
            long uid = L(u["id"]), dom = L(u["domain_id"]);
            switch (q)
            {
                case "ROLES_GET":
                    return (1, new JsonObject { ["id"] = uid, ["name"] = S(u["name"]), ["domain_id"] = dom, ["org_id"] = L(u["org_id"]), ["roles"] = L(u["roles"]) });
                case "OPTIONS":
                    return (1, db["options"]);
                case "OPERATOR_SAFE_SESSION":
                    return (1, new JsonObject { ["session"] = Guid.NewGuid().ToString("N") });
                case "OPERATOR_DATA_GET":
                    return (1, new JsonObject { ["name"] = S(d["name"]), ["value"] = Items("operator_data").FirstOrDefault(o => L(o["op_id"]) == uid && S(o["name"]) == S(d["name"]))?["value"]?.DeepClone() });
                case "OPERATOR_DATA_SET":
                {
                    var o = Items("operator_data").FirstOrDefault(x => L(x["op_id"]) == uid && S(x["name"]) == S(d["name"]));
                    if (o == null) A("operator_data").Add(o = new JsonObject { ["op_id"] = uid, ["name"] = S(d["name"]) });
                    o["value"] = d["value"]?.DeepClone();
                    return (1, null);
                }
                case "OPERATOR_DATA_DEL":
                    A("operator_data").Remove(Items("operator_data").FirstOrDefault(x => L(x["op_id"]) == uid && S(x["name"]) == S(d["name"])));
                    return (1, null);
                case "OPERATOR_DATA_ALL":
                    return (1, List(Items("operator_data").Where(o => L(o["op_id"]) == uid)));
                case "CLUSTERS": case "LOCALES": case "LOCALES_ALL": case "DISTRICTS": case "DIRECTORY_TYPES": case "ALARM_CLOSE_REASONS":
                case "ORGS": case "CONTRACTORS": case "CONTRACTS": case "LIBRARY_SCRIPTS": case "MALFUNCTIONS":
                    return (1, List(A(q == "ALARM_CLOSE_REASONS" ? "alarm_close_reasons" : q == "LIBRARY_SCRIPTS" ? "library_scripts"
                        : q == "LOCALES_ALL" ? "locales" : q.ToLowerInvariant())));
                case "ALARM_GUARDS":
                    return (1, List(Items("users").Where(x => (L(x["roles"]) & 131072) != 0 && L(x["active"]) != 0 && Mine(u, x)).Select(x => Guard(L(x["id"])))));
                case "SCHEDULES":
                    return (1, List(Items("schedules").Where(s => Mine(u, s)).Select(s => Copy(s, "periods"))));
                case "SCHEDULE_PERIODS":
                {
                    var s = Find("schedules", "schedule_id", L(d["schedule_id"]));
                    return s == null ? (-1, null) : (1, List(s["periods"].AsArray()));
                }
                case "SCHEDULE_ADD":
                {
                    var periods = new JsonArray(((JsonArray)d["P1"]).Select(p => (JsonNode)new JsonObject
                        { ["time_start"] = L(p["time_start"]), ["time_end"] = L(p["time_end"]), ["day"] = L(p["day"]), ["day_type"] = L(p["day_type"]) }).ToArray());
                    long id = Next("schedules", "schedule_id");
                    A("schedules").Add(new JsonObject { ["schedule_id"] = id, ["name"] = S(d["P2"]), ["domain_id"] = L(d["P3"]) != 0 ? L(d["P3"]) : dom, ["is_template"] = L(d["P4"]) == 1, ["periods"] = periods });
                    return (id, null);
                }
                case "SCHEDULE_ZONE_ASSIGN":
                {
                    var device = Find("devices", "id", L(d["device_id"]));
                    var section = Child(device, "sections", L(d["device_section"]));
                    if (section == null) return (-1, null);
                    var zone = d["zone"] != null ? Child(section, "zones", L(d["zone"])) : null;
                    (zone ?? section)["schedule_id"] = L(d["schedule_id"]);
                    Push("SECTION_ZONE_UPD", Row(device, section, zone));
                    return (1, null);
                }
                case "ORG":
                    return (1, Find("orgs", "org_id", L(d["org_id"])));
                case "DOMAINS":
                    return (1, List(Items("domains").Where(x => dom == 0 ? L(u["org_id"]) == 0 || L(x["org_id"]) == L(u["org_id"]) : L(x["id"]) == dom)));
                case "OPERATORS":
                    return (1, List(Items("users").Where(x => dom == 0 ? L(u["org_id"]) == 0 || L(x["org_id"]) == L(u["org_id"]) : L(x["domain_id"]) == dom).Select(x => Copy(x, "password"))));
                case "OPERATORS_BY_DEVICE":
                {
                    long domain = L(Find("devices", "id", L(d["device_id"]))?["domain_id"]);
                    return (L(d["device_id"]), List(Items("users").Where(x => L(x["domain_id"]) == domain && (L(x["roles"]) & L(d["roles"])) != 0).Select(x => Copy(x, "password"))));
                }
                // a squad's last place (seeded); no device reports it here, so a subscription sends no LOCATION_UPD
                case "LOCATION_GET":
                {
                    var place = Find("users", "id", L(d["id"]))?["location"];
                    if (place == null) return (-3, null);
                    return (1, new JsonObject { ["operator"] = L(d["id"]), ["time"] = Now, ["lat"] = place["lat"].DeepClone(), ["lon"] = place["lon"].DeepClone() });
                }
                case "LOCATION_SUBSCRIBE": case "LOCATION_UNSUBSCRIBE":
                    return (1, null);
                case "ACTIONS_LOG":
                    return (1, List(Items("actions").Where(a => L(a["time"]) >= L(d["time_start"]) && (d["time_end"] == null || L(a["time"]) <= L(d["time_end"]))
                        && (d["op_id"] == null || L(a["op_id"]) == L(d["op_id"])))));
                case "REFERENCE":
                case "REFERENCES":
                {
                    var ids = d["id"] is JsonArray a ? a.Select(L).ToList() : new List<long> { L(d["id"]) };
                    string name = S(d["name"]);
                    return (1, new JsonObject
                    {
                        ["name"] = name,
                        ["data"] = new JsonArray(ids.Select(i => (JsonNode)new JsonObject
                        {
                            ["id"] = i, ["data"] = name == "command" ? commands.GetValueOrDefault(i) : S(Find("users", "id", i)?["name"])
                        }).ToArray())
                    });
                }
                case "DEVICES":
                    return (1, List(Items("devices").Where(x => Mine(u, x))));
                case "DEVICE_SITES":
                    return (1, List(DeviceSites(u)));
                case "SITES":
                    return (1, List(Items("sites").Where(s => Mine(u, s, L(s["id"]))).Select(SiteOut)));
                case "SITE":
                {
                    var s = Find("sites", "id", L(d["site_id"]));
                    return (s == null ? -1 : 1, s == null ? null : SiteOut(s));
                }
                case "SITE_DEL":
                    d["id"] = L(d["site_id"]);
                    foreach (var link in Items("device_sites").Where(l => L(l["site_id"]) == L(d["site_id"])).ToList())
                        A("device_sites").Remove(link);
                    break;
                case "NOTE_SET":
                {
                    var s = Find("sites", "id", L(d["site_id"]));
                    s["note"] = S(d["note"]);
                    Push("SITE_UPD", SiteOut(s));
                    return (1, null);
                }
                case "SITE_PLAN_GET":
                {
                    var s = Find("sites", "id", L(d["site_id"]));
                    return (s == null ? -1 : 1, new JsonObject { ["site_plan"] = s?["site_plan"]?.DeepClone() });
                }
                case "FILES":
                    return (1, List(Items("files").Where(f => L(f["site_id"]) == L(d["site_id"]))));
                case "FILE_ADD":
                {
                    long id = Next("files", "id");
                    A("files").Add(new JsonObject { ["id"] = id, ["site_id"] = L(d["site_id"]), ["name"] = S(d["name"]), ["data"] = S(d["data"]) });
                    return (id, null);
                }
                case "FILE_DEL":
                    A("files").Remove(Find("files", "id", L(d["id"])));
                    return (1, null);
                case "DELEGATE_NEW":
                {
                    string code = Random.Shared.Next(100000, 1000000).ToString();
                    settings["code/" + code] = L(d["site_id"]);
                    return (1, new JsonObject { ["user_code"] = code });
                }
                case "DELEGATE_REQ":
                {
                    if (!settings.TryGetValue("code/" + S(d["code"]), out var siteId)) return (-1, null);
                    var s = Find("sites", "id", L(siteId));
                    A("delegations").Add(new JsonObject
                    {
                        ["id"] = Next("delegations", "id"), ["site_id"] = L(siteId), ["domain_id"] = L(s["domain_id"]), ["delegated_domain"] = dom, ["permissions"] = "",
                        ["delegated_domain_name"] = S(Find("domains", "id", dom)?["name"]), ["domain"] = S(Find("domains", "id", L(s["domain_id"]))?["name"])
                    });
                    settings.Remove("code/" + S(d["code"]));
                    Push("SITE_UPD", SiteOut(s));
                    return (L(siteId), null);
                }
                // the site's owner hands the site to a domain without a code (client wizard, delegation wizard)
                case "DELEGATE_FORCE":
                {
                    var s = Find("sites", "id", L(d["site_id"]));
                    if (s == null) return (-1, null);
                    long id = Next("delegations", "id");
                    A("delegations").Add(new JsonObject
                    {
                        ["id"] = id, ["site_id"] = L(d["site_id"]), ["domain_id"] = L(s["domain_id"]), ["delegated_domain"] = L(d["domain_id"]), ["permissions"] = "",
                        ["delegated_domain_name"] = S(Find("domains", "id", L(d["domain_id"]))?["name"]), ["domain"] = S(Find("domains", "id", L(s["domain_id"]))?["name"])
                    });
                    Push("SITE_UPD", SiteOut(s));
                    return (id, null);
                }
                case "DELEGATE_REVOKE":
                    foreach (var g in Items("delegations").Where(g => L(g["site_id"]) == L(d["site_id"]) && L(g["delegated_domain"]) == L(d["domain_id"])).ToList())
                        A("delegations").Remove(g);
                    Push("SITE_UPD", SiteOut(Find("sites", "id", L(d["site_id"]))));
                    return (1, null);
                case "SITE_DELEGATES":
                    return (L(d["site_id"]), List(Items("delegations").Where(g => L(g["site_id"]) == L(d["site_id"]))));
                case "DELEGATED_SITE_USERS":
                {
                    var domains = Items("delegations").Where(g => L(g["site_id"]) == L(d["site_id"])).Select(g => L(g["delegated_domain"])).ToList();
                    return (1, List(Items("users").Where(x => domains.Contains(L(x["domain_id"]))).Select(x => Copy(x, "password"))));
                }
                case "SEND_PANIC":
                {
                    long deviceId = L(d["device_id"]);
                    var e = NewEvent(deviceId, 0, 0, 0, 120, 1, 1, uid, null);
                    long id = Next("alarms", "alarm_id");
                    var alarm = new JsonObject
                    {
                        ["alarm_id"] = id, ["device_id"] = deviceId, ["state"] = 0, ["type"] = 0, ["event"] = e.DeepClone(), ["managed_user"] = 0,
                        ["close_time"] = 0, ["create_time"] = L(e["time"]), ["states"] = new JsonArray(), ["extra"] = "{\"section\":0,\"zone\":0}"
                    };
                    AlarmState(alarm, 0, u, new JsonObject());
                    A("alarms").Add(alarm);
                    Push("ALARM_ADD", alarm);
                    return (id, null);
                }
                case "ALARMS":
                    return (1, List(Items("alarms").Where(a => L(a["close_time"]) == 0 && DeviceMine(u, L(a["device_id"])))));
                case "ALARM":
                {
                    var a = Find("alarms", "alarm_id", L(d["alarm_id"]));
                    return (1, a != null && L(a["close_time"]) == 0 ? a : null);
                }
                case "ALARM_OPEN":
                {
                    var a = Find("alarms", "alarm_id", L(d["alarm_id"]));
                    if (a == null || L(a["close_time"]) != 0) return (-1, null);
                    long st = L(a["state"]);
                    AlarmState(a, st == 2 || st == 7 ? 3 : st == 4 ? 5 : st == 6 ? 8 : 1, u, d);
                    a["managed_user"] = uid;
                    Push("ALARM_UPD", a);
                    return (L(a["alarm_id"]), a);
                }
                case "ALARM_CLOSE":
                {
                    var a = Find("alarms", "alarm_id", L(d["alarm_id"]));
                    if (a == null || L(a["close_time"]) != 0) return (-1, null);
                    long id = L(a["alarm_id"]), how = L(d["success"]);
                    var guard = Find("alarm_guards", "alarm_id", id);
                    if (how == 20)
                    {
                        AlarmState(a, 0, u, d);
                        a["managed_user"] = 0;
                    }
                    else if (how == 4)
                        AlarmState(a, L(a["state"]), u, d);
                    else if (how == 1 && L(d["to_pass"]) > 0)
                    {
                        AlarmState(a, 4, u, d);
                        a["managed_user"] = L(d["to_pass"]);
                        guard = new JsonObject { ["alarm_id"] = id, ["operator_id"] = L(d["to_pass"]), ["state"] = 1, ["send_time"] = Now, ["arrive_time"] = 0 };
                        A("alarm_guards").Add(guard);
                        Push("ALARM_GUARD_ADD", guard);
                    }
                    else if (how == 1)
                        AlarmState(a, 2, u, d);
                    else if (how == 2 || how == 3)
                    {
                        AlarmState(a, 6, u, d);
                        if (guard != null)
                        {
                            guard["state"] = 3;
                            guard["arrive_time"] = Now;
                            Push("ALARM_GUARD_UPD", guard);
                        }
                    }
                    else
                    {
                        AlarmState(a, (L(u["roles"]) & 4096) != 0 ? 21 : 23, u, d);
                        a["close_time"] = Now;
                        foreach (var e in Items("events").Where(e => L(e["device_id"]) == L(a["device_id"]) && L(e["class"]) != 4 && L(e["affect"]) == 1))
                        {
                            e["affect"] = 0;
                            e["is_closed"] = 1;
                            Push("AFFECT_RMV", new JsonObject { ["id"] = L(e["id"]), ["device_id"] = L(e["device_id"]), ["device_section"] = L(e["section_id"]) });
                        }
                        if (guard != null)
                        {
                            A("alarm_guards").Remove(guard);
                            Push("ALARM_GUARD_UPD", Guard(L(guard["operator_id"])));
                        }
                    }
                    Push("ALARM_UPD", a);
                    if (L(a["close_time"]) != 0) Push("ALARM_RMV", a);
                    return (id, null);
                }
                case "ALARM_EVENTS":
                {
                    var a = Find("alarms", "alarm_id", L(d["alarm_id"]));
                    return (L(d["alarm_id"]), List(a == null ? new JsonObject[0] : EventsSince(L(a["device_id"]), L(a["create_time"]), L(a["close_time"]))));
                }
                case "ALARMS_ACTIVITIES":
                    return (1, new JsonObject
                    {
                        ["device_id"] = L(d["id"]), ["roles"] = L(d["role"]), ["tmin"] = L(d["tmin"]), ["tmax"] = Now,
                        ["items"] = List(Items("alarms").Where(a => L(a["device_id"]) == L(d["id"])).SelectMany(a => a["states"].AsArray()).Where(s => L(s["time"]) >= L(d["tmin"])))["items"].DeepClone()
                    });
                case "ALARM_CLOSE_REASON_ADD":
                {
                    long id = Next("alarm_close_reasons", "id");
                    A("alarm_close_reasons").Add(new JsonObject { ["id"] = id, ["description"] = S(d["reason"]), ["actual"] = true });
                    return (id, null);
                }
                case "ALARM_CLOSE_REASON_DEACTIVATE":
                    Find("alarm_close_reasons", "id", L(d["reason"]))["actual"] = false;
                    return (1, null);
                case "MALFUNCTION_OPEN":
                case "MALFUNCTION_CLOSE":
                {
                    var m = Find("malfunctions", "id", L(d["id"]));
                    if (m == null) return (-1, null);
                    m["state"] = q == "MALFUNCTION_OPEN" ? 1 : 2;
                    m["managed_user"] = uid;
                    A("malfunction_activities").Add(new JsonObject
                    {
                        ["id"] = Next("malfunction_activities", "id"), ["malfunction_id"] = L(m["id"]), ["device_id"] = L(m["device_id"]),
                        ["state"] = q == "MALFUNCTION_OPEN" ? 0 : L(d["action"]), ["managed_user"] = uid, ["time"] = Now, ["comment"] = S(d["comment"])
                    });
                    if (q == "MALFUNCTION_OPEN")
                        Push("MALFUNCTION_UPD", m);
                    else
                    {
                        m["close_time"] = Now;
                        A("malfunctions").Remove(m);
                        Push("MALFUNCTION_RMV", m);
                    }
                    return (L(m["id"]), q == "MALFUNCTION_OPEN" ? m : null);
                }
                case "MALFUNCTION_EVENTS":
                {
                    long id = L(d.FirstOrDefault().Value);
                    var m = Find("malfunctions", "id", id);
                    return (id, List(m == null ? new JsonObject[0] : EventsSince(L(m["device_id"]), L(m["create_time"]), 0)));
                }
                case "MALFUNCTIONS_ACTIVITIES":
                    return (1, List(Items("malfunction_activities").Where(a => L(a["device_id"]) == L(d["device_id"])
                        && L(a["time"]) >= L(d["tmin"]) && (d["tmax"] == null || L(a["time"]) <= L(d["tmax"])))));
                case "REPORT_MALFUNCTIONS":
                    return (1, List(Items("malfunctions").Where(m => (d["device_id"] == null || L(m["device_id"]) == L(d["device_id"]))
                        && L(m["create_time"]) >= L(d["tmin"]) && (d["tmax"] == null || L(m["create_time"]) <= L(d["tmax"])))));
                case "EVENTS":
                {
                    if (L(d["affects"]) == 1) return (1, List(Events(u).Where(e => L(e["affect"]) == 1)));
                    var page = Events(u).Where(e => L(e["time"]) >= L(d["tmin"]) && (L(d["tmax"]) == 0 || L(e["time"]) <= L(d["tmax"])) && L(e["id"]) > L(d["start"]))
                        .OrderBy(e => L(e["id"])).Take(EventsPage + 1).ToList();
                    return (page.Count > EventsPage ? EventsMore : 1, List(page.Take(EventsPage)));
                }
                case "EVENTS_DEVICE":
                    return (1, List(Items("events").Where(e => L(e["device_id"]) == L(d["device_id"]) && (L(d["affects"]) == 1 ? L(e["affect"]) == 1 : L(e["time"]) >= L(d["tmin"])))));
                case "EVENTS_REPORT":
                {
                    var devices = d["site_id"] == null ? null : Items("device_sites").Where(l => L(l["site_id"]) == L(d["site_id"])).Select(l => L(l["device_id"])).ToList();
                    return (1, List(Events(u).Where(e => L(e["time"]) >= L(d["tmin"]) && L(e["time"]) <= L(d["tmax"]) && (devices == null || devices.Contains(L(e["device_id"])))
                        && new[] { "affect", "class", "reason", "detector", "active" }.All(k => d[k] == null || L(d[k]) == L(e[k])))));
                }
                case "REPORT_ALARMS":
                    return (1, List(Items("alarms").Where(a => L(a["create_time"]) >= L(d["tmin"]) && L(a["create_time"]) <= L(d["tmax"])
                        && (L(d["active"]) == 0 || L(a["close_time"]) == 0) && DeviceMine(u, L(a["device_id"])))));
                case "DEVICE_ASSIGN_DOMAIN":
                {
                    // a device imported with its pin (DEVICES_IMPORT) and not yet in a domain; a wrong pin is a wrong password
                    var device = Items("devices").FirstOrDefault(x => L(x["account"]) == L(d["account"]) && L(x["domain_id"]) == 0);
                    if (device == null) return (-3, null);
                    if (L(device["pin_code"]) != L(d["pin"])) return (-6, null);
                    device["domain_id"] = d["domain_id"] != null ? L(d["domain_id"]) : dom;
                    device["cluster_id"] = L(d["cluster_id"]);
                    Push("DEVICE_ADD", device);
                    return (L(device["id"]), null);
                }
                case "DEVICE_REVOKE_DOMAIN":
                {
                    var device = Find("devices", "id", L(d["device_id"]));
                    foreach (var link in Items("device_sites").Where(l => L(l["device_id"]) == L(device["id"])).ToList())
                    {
                        A("device_sites").Remove(link);
                        Push("DEVICE_SITE_RMV", LinkRow(link));
                    }
                    device["domain_id"] = 0;
                    Push("DEVICE_RMV", device);
                    return (1, null);
                }
                case "DEVICE_ASSIGN_SITE":
                case "DEVICE_REVOKE_SITE":
                {
                    var s = Find("sites", "id", L(d["site_id"]));
                    var link = Items("device_sites").FirstOrDefault(l => L(l["device_id"]) == L(d["device_id"]) && L(l["site_id"]) == L(d["site_id"]));
                    if (s == null || (link == null) == (q == "DEVICE_REVOKE_SITE")) return (-1, null);
                    if (link == null)
                        A("device_sites").Add(link = new JsonObject { ["id"] = Next("device_sites", "id"), ["device_id"] = L(d["device_id"]), ["site_id"] = L(d["site_id"]), ["delegated"] = 0, ["domain_id"] = L(s["domain_id"]) });
                    else
                        A("device_sites").Remove(link);
                    Push(q == "DEVICE_ASSIGN_SITE" ? "DEVICE_SITE_UPD" : "DEVICE_SITE_RMV", LinkRow(link));
                    Push("SITE_UPD", SiteOut(s));
                    return (L(link["id"]), null);
                }
                case "DEVICES_IMPORT":
                    foreach (var x in d["devices"].AsArray().Where(x => !Items("devices").Any(v => L(v["account"]) == L(x["hw_address"]))))
                        A("devices").Add(new JsonObject
                        {
                            ["id"] = Next("devices", "id"), ["account"] = L(x["hw_address"]), ["domain_id"] = 0, ["config_version"] = 0,
                            ["cluster_id"] = L(x["cluster"]), ["pin_code"] = L(x["pin_code"]), ["is_parted"] = 0, ["sections"] = new JsonArray(), ["device_users"] = new JsonArray()
                        });
                    return (d["devices"].AsArray().Count, null);
                case "COMMAND_SET":
                {
                    var device = Find("devices", "id", L(d["device_id"] ?? d["device"]));
                    if (device == null) return (-1, null);
                    var cmd = d["command"]?.GetValueKind() == JsonValueKind.String ? JsonNode.Parse(S(d["command"])) : d["command"] ?? d;
                    var first = cmd is JsonObject co && co.Count > 0 && d["command"] != null ? co.First() : new KeyValuePair<string, JsonNode>("relay", d);
                    return (Command(cmd.ToJsonString(Options), () => DeviceCommand(u, device, first.Key, first.Value)), null);
                }
                case "ZONE_DEL":
                {
                    var device = Find("devices", "id", L(d["device_id"]));
                    var section = Child(device, "sections", L(d["section"]));
                    if (section == null) return (-1, null);
                    var zone = Child(section, "zones", L(d["zone"]));
                    Push("SECTION_ZONE_RMV", Row(device, section, zone));
                    foreach (var e in Items("events").Where(e => L(e["device_id"]) == L(device["id"]) && L(e["class"]) == 5 && L(e["reason"]) == 24
                        && L(e["section_id"]) == L(section["id"]) && (zone == null || L(e["zone_id"]) == L(zone["id"]))))
                        e["affect"] = 0;
                    if (zone == null) device["sections"].AsArray().Remove(section);
                    else section["zones"].AsArray().Remove(zone);
                    return (1, null);
                }
                case "SCRIPTS":
                    return (1, List(Items("scripts").Where(s => L(s["device_id"]) == L(d["device_id"]))));
                case "SCRIPTS_EXTRA":
                    return (1, List(Items("device_extra").Where(x => DeviceMine(u, L(x["device_id"])))));
                case "SCRIPT_SET":
                {
                    var s = Items("scripts").FirstOrDefault(x => L(x["device_id"]) == L(d["device_id"]) && L(x["zone_id"]) == L(d["bind"]));
                    string ipc = s == null ? "DEVICE_SCRIPT_ADD" : "DEVICE_SCRIPT_UPD";
                    if (s == null) A("scripts").Add(s = new JsonObject { ["id"] = Next("scripts", "id"), ["device_id"] = L(d["device_id"]), ["zone_id"] = L(d["bind"]) });
                    s["name"] = S(d["name"]);
                    s["uid"] = S(d["uid"]);
                    s["program"] = S(d["program"]);
                    s["parameters"] = d["params"]?.DeepClone();
                    s["script_data"] = d["extra"] == null ? null : JsonNode.Parse(S(d["extra"]));
                    s["status"] = 1;
                    return (Command(d.ToJsonString(Options), () => Push(ipc, s)), null);
                }
                case "SCRIPT_DEL":
                {
                    var s = Items("scripts").FirstOrDefault(x => L(x["device_id"]) == L(d["device_id"]) && L(x["zone_id"]) == L(d["zone_id"]));
                    if (s == null) return (-1, null);
                    A("scripts").Remove(s);
                    return (Command(d.ToJsonString(Options),
                        () => Push("DEVICE_SCRIPT_RMV", new JsonObject { ["device_id"] = L(s["device_id"]), ["script_id"] = L(s["id"]), ["zone_id"] = L(s["zone_id"]) })), null);
                }
                case "LIBRARY_SCRIPT_IMPORT":
                {
                    var script = JsonNode.Parse(S(d["data"]));
                    var old = Items("library_scripts").FirstOrDefault(x => S(x["script_data"]?["uid"]) == S(script["uid"]));
                    if (old != null) A("library_scripts").Remove(old);
                    long id = old != null ? L(old["id"]) : Next("library_scripts", "id");
                    A("library_scripts").Add(new JsonObject { ["id"] = id, ["script_data"] = script });
                    return (id, null);
                }
                case "DEVICE_GET_TIMEOUT": case "DEVICE_SET_TIMEOUT": case "TEMP_THRESHOLDS_GET":
                case "SURGARD_ARM_GET": case "SURGARD_ARM_SET": case "SURGARD_ARM_DEL":
                case "VCMK_GET": case "VCMK_SET": case "VCMK_UPDATE": case "VCMK_DEL":
                {
                    string key = q.Replace("_GET", "").Replace("_SET", "").Replace("_UPDATE", "").Replace("_DEL", "") + "/" + L(d["device_id"] ?? d["device"]);
                    if (q.Contains("_GET")) return settings.TryGetValue(key, out var stored) ? (1, stored) : (0, null);
                    if (q.EndsWith("_DEL")) settings.Remove(key);
                    else settings[key] = d.DeepClone();
                    return (1, null);
                }
                case "IV_GET_TOKEN":
                {
                    string key = "iv/" + L(d["domain_id"]);
                    if (!settings.ContainsKey(key)) settings[key] = Find("iv_accounts", "domain_id", L(d["domain_id"]))?["access_token"]?.DeepClone() ?? Guid.NewGuid().ToString("N");
                    return (1, new JsonObject { ["access_token"] = settings[key].DeepClone() });
                }
                case "IV_DEL_USER":
                    settings.Remove("iv/" + L(d["domain_id"]));
                    return (1, null);
                case "IV_GET_RELATIONS":
                case "IV_DEL_RELATION":
                {
                    var found = Items("iv_relations").Where(r => new[] { "device_id", "section_id", "zone_id" }.All(k => L(d[k]) == 0 || L(r[k]) == L(d[k]))).ToList();
                    if (q == "IV_GET_RELATIONS") return (1, List(found));
                    found.ForEach(r => A("iv_relations").Remove(r));
                    return (1, new JsonObject { ["device_id"] = L(d["device_id"]), ["section_id"] = L(d["section_id"]), ["zone_id"] = L(d["zone_id"]) });
                }
                case "IV_BIND_CAM":
                {
                    long id = Next("iv_relations", "id");
                    var r = Copy(d);
                    r["id"] = id;
                    A("iv_relations").Add(r);
                    return (id, Copy(r));
                }
                case "DIRECTORY":
                {
                    long locale = L(Find("domains", "id", dom)?["locale_id"]);
                    return (1, List(Items("directory").Where(r => locale == 0 || L(r["lang"]) == locale)));
                }
                case "DIRECTORY_ALL":
                    return (1, List(Items("directory").Where(r => (L(d["lang"]) == 0 || L(r["lang"]) == L(d["lang"])) && (L(d["type"]) == 0 || L(r["type"]) == L(d["type"])))));
                case "DIRECTORY_TYPE_ADD":
                {
                    long id = Next("directory_types", "id");
                    A("directory_types").Add(new JsonObject { ["id"] = id, ["code_name"] = S(d["code"]), ["lang"] = 1, ["value"] = S(d["value"]) });
                    return (id, null);
                }
                case "DIRECTORY_TYPE_DEL":
                    foreach (var r in Items("directory_types").Where(t => S(t["code_name"]) == S(d["code"])).ToList())
                        A("directory_types").Remove(r);
                    return (1, null);
                case "DIRECTORY_RES_SET":
                case "LANG_RESOURCE_SET":
                {
                    long lang = L(d["lang"] ?? d["lang_id"]);
                    var table = Table(q, d);
                    var r = Items(table).FirstOrDefault(x => S(x["code_name"]) == S(d["code"]) && L(x["lang"]) == lang);
                    if (r == null) A(table).Add(r = new JsonObject { ["id"] = Next(table, "id"), ["code_name"] = S(d["code"]), ["lang"] = lang });
                    r["value"] = S(d["value"] ?? d["val"]);
                    r["type"] = d["type"] != null ? L(d["type"]) : L(r["type"]);
                    return (L(r["id"]), null);
                }
                case "DIRECTORY_RES_DEL":
                case "LANG_RESOURCE_DEL":
                    foreach (var r in Items(Table(q, d)).Where(x => S(x["code_name"]) == S(d["code"]) && (d["type"] == null || L(x["type"]) == L(d["type"]))
                        && (d["lang_id"] == null || L(x["lang"]) == L(d["lang_id"]))).ToList())
                        A(Table(q, d)).Remove(r);
                    return (1, null);
                case "LANG_RESOURCE_GET":
                    return (1, Items(Table(q, d)).FirstOrDefault(x => S(x["code_name"]) == S(d["code"]) && L(x["lang"]) == L(d["lang_id"])));
            }
            if (Tables.TryGetValue(q, out var t))
            {
                if (q.EndsWith("_SET"))
                {
                    if (q == "DOMAIN_SET" && d["id"] == null && d["org_id"] == null) d["org_id"] = L(u["org_id"]);
                    var o = Set(t.Name, t.Key, d);
                    Push(t.Ipc, Out(t.Name, o));
                    if (q == "OPERATOR_SET" && (L(o["roles"]) & 131072) != 0) Push(L(o["active"]) != 0 ? "ALARM_GUARD_ADD" : "ALARM_GUARD_RMV", Guard(L(o["id"])));
                    return (L(o[t.Key]), null);
                }
                var gone = Find(t.Name, t.Key, L(d[t.Key]));
                if (gone == null) return (-1, null);
                Push(t.Ipc, Out(t.Name, gone));
                A(t.Name).Remove(gone);
                return (1, null);
            }
            return (1, new JsonObject { ["count"] = 0, ["items"] = new JsonArray() });
        }
    }
}
