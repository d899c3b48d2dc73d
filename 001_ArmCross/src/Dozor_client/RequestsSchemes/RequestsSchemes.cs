/*
 * Request payload classes that Newtonsoft.Json turns into JSON objects: each constructor copies
 * its arguments into properties whose JsonProperty names fix the keys. Inheritance builds the
 * payloads up, because a derived schema adds keys to those of its base. For example,
 * IvidionBindCamSchema serializes camera, name, device_id, section_id and zone_id. The classes
 * hold no logic beyond the nested command object that RelaySchema builds.
 */
using System.Collections.Generic;
using ArmCross.Models;
using Newtonsoft.Json;

// Тела запросов RequestService: аргументы конструктора -> поля JSON (ключи snake_case, как в protocol.md)
namespace Dozor.Client.RequestsSchemes
{
    /// <summary> {"site_id"} </summary>
    public class SiteIdSchema
    {
        /// <summary>
        /// site_id is a signed int here, while device_id in DeviceIdSchema is uint; changing the
        /// property type changes which values callers can pass, not the key.
        /// </summary>
        [JsonProperty("site_id")] public int SiteId { get; set; }

        public SiteIdSchema(int siteId) => SiteId = siteId;
    }

    /// <summary> {"site_id"}: SITE_PLAN_GET, SITE_DEL, FILES </summary>
    public class SiteGetSchemeSchema : SiteIdSchema
    {
        /// <summary>
        /// Adds no keys and serializes exactly like its base, {"site_id": n}.
        /// </summary>
        public SiteGetSchemeSchema(int siteId) : base(siteId) { }
    }

    /// <summary> {"site_id", "note"} </summary>
    public class SiteNoteSetSchema : SiteIdSchema
    {
        [JsonProperty("note")] public string Note { get; set; }

        public SiteNoteSetSchema(int siteId, string note) : base(siteId) => Note = note;
    }

    /// <summary> {"site_id", "domain_id"} </summary>
    public class SiteDelegationRevokeSchema : SiteIdSchema
    {
        [JsonProperty("domain_id")] public uint DomainId { get; set; }

        /// <summary>
        /// The base constructor sets site_id first, then domain_id is added.
        /// </summary>
        public SiteDelegationRevokeSchema(int siteId, uint domainId) : base(siteId) => DomainId = domainId;
    }

    /// <summary> {"org_id"} </summary>
    public class OrgSchema
    {
        [JsonProperty("org_id")] public uint OrgId { get; set; }

        public OrgSchema(uint orgId) => OrgId = orgId;
    }

    /// <summary> {"name", "id"} </summary>
    public class ReferenceSchema
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("id")] public int Id { get; set; }

        /// <summary>
        /// Sends one id, whereas MultipleReferenceSchema uses the same key for a list.
        /// </summary>
        public ReferenceSchema(string name, int id)
        {
            Name = name;
            Id = id;
        }
    }

    /// <summary> {"name", "id": [..]} </summary>
    public class MultipleReferenceSchema
    {
        [JsonProperty("name")] public string Name { get; set; }
        /// <summary>
        /// Uses the same "id" key as ReferenceSchema but serializes as a JSON array: name "x" with
        /// ids 1 and 2 gives {"name":"x","id":[1,2]}.
        /// </summary>
        [JsonProperty("id")] public List<int> Id { get; set; }

        public MultipleReferenceSchema(string name, List<int> id)
        {
            Name = name;
            Id = id;
        }
    }

    /// <summary> {"alarm_id", "comment", "extra"} </summary>
    public class AlarmOpenSchema
    {
        [JsonProperty("alarm_id")] public int AlarmId { get; set; }
        [JsonProperty("comment")] public string Comment { get; set; }
        [JsonProperty("extra")] public string Extra { get; set; }

        public AlarmOpenSchema(int alarmId, string comment, string extra)
        {
            AlarmId = alarmId;
            Comment = comment;
            Extra = extra;
        }
    }

    /// <summary> {"device_id", "roles"} </summary>
    public class OperatorByDeviceSchema
    {
        [JsonProperty("device_id")] public int DeviceId { get; set; }
        /// <summary>
        /// A plain int; the shown code gives no meaning to its values.
        /// </summary>
        [JsonProperty("roles")] public int Roles { get; set; }

        public OperatorByDeviceSchema(int deviceId, int roles)
        {
            DeviceId = deviceId;
            Roles = roles;
        }
    }

    /// <summary> {"device_id"} </summary>
    public class DeviceIdSchema
    {
        [JsonProperty("device_id")] public uint DeviceId { get; set; }

        public DeviceIdSchema(uint deviceId) => DeviceId = deviceId;
    }

    /// <summary> COMMAND_SET {"device_id", "command": {"relay": {"section", "zone", "state"}}, "time"} </summary>
    public class RelaySchema : DeviceIdSchema
    {
        [JsonProperty("command")] public DeviceCommand Command { get; set; }
        [JsonProperty("time")] public int Time { get; set; }

        public RelaySchema(uint deviceId, uint section, uint zone, int state, int time) : base(deviceId)
        {
            // The anonymous object's property names come from the parameter names, so renaming
            // section, zone or state changes the keys sent. Example: RelaySchema(5, 1, 2, 1, 30)
            // carries device_id 5, section 1, zone 2, state 1, and time 30.
            Command = new DeviceCommand("relay", new { section, zone, state });
            Time = time;
        }
    }

    /// <summary> {"device_id", "section_id"} </summary>
    public class DeviceTempThresholdsSchema : DeviceIdSchema
    {
        [JsonProperty("section_id")] public uint SectionId { get; set; }

        /// <summary>
        /// device_id comes from DeviceIdSchema, and this class adds section_id.
        /// </summary>
        public DeviceTempThresholdsSchema(uint deviceId, uint sectionId) : base(deviceId) => SectionId = sectionId;
    }

    /// <summary> {"device_id", "ip", "port", "account"} </summary>
    public class SurgardArmSetSchema : DeviceIdSchema
    {
        [JsonProperty("ip")] public string Ip { get; set; }
        [JsonProperty("port")] public int Port { get; set; }
        [JsonProperty("account")] public int Account { get; set; }

        /// <summary>
        /// ip stays a string, while port and account are ints.
        /// </summary>
        public SurgardArmSetSchema(uint deviceId, string ip, int port, int account) : base(deviceId)
        {
            Ip = ip;
            Port = port;
            Account = account;
        }
    }

    /// <summary> {"config_version"} </summary>
    public class ConfigVersionSchema
    {
        /// <summary>
        /// A long, so values past the int range fit.
        /// </summary>
        [JsonProperty("config_version")] public long ConfigVersion { get; set; }

        public ConfigVersionSchema(long configVersion) => ConfigVersion = configVersion;
    }

    /// <summary> {"devices": [...]} </summary>
    public class DevicesImportSchema
    {
        /// <summary>
        /// Each element is serialized with DeviceImportModel's own mappings.
        /// </summary>
        [JsonProperty("devices")] public DeviceImportModel[] Devices { get; set; }

        public DevicesImportSchema(DeviceImportModel[] devices) => Devices = devices;
    }

    /// <summary> ALARM_CLOSE_REASON_ADD {"reason": текст} </summary>
    public class ReferenceClosuseReasonSchema
    {
        /// <summary>
        /// This class and ReferenceClosuseReasonDeleteSchema share the key "reason": here it holds
        /// text, there a numeric id, so picking the class decides the JSON type.
        /// </summary>
        [JsonProperty("reason")] public string Reason { get; set; }

        public ReferenceClosuseReasonSchema(string reason) => Reason = reason;
    }

    /// <summary> ALARM_CLOSE_REASON_DEACTIVATE {"reason": id} </summary>
    public class ReferenceClosuseReasonDeleteSchema
    {
        [JsonProperty("reason")] public uint Reason { get; set; }

        public ReferenceClosuseReasonDeleteSchema(uint reason) => Reason = reason;
    }

    /// <summary> {"domain_id"} </summary>
    public class IvidionTokenSchema
    {
        /// <summary>
        /// domain_id is uint here, as in SiteDelegationRevokeSchema.
        /// </summary>
        [JsonProperty("domain_id")] public uint DomainId { get; set; }

        public IvidionTokenSchema(uint domainId) => DomainId = domainId;
    }

    /// <summary> {"device_id", "section_id", "zone_id"} </summary>
    public class ZoneBaseSchema : DeviceIdSchema
    {
        [JsonProperty("section_id")] public uint SectionId { get; set; }
        [JsonProperty("zone_id")] public uint ZoneId { get; set; }

        /// <summary>
        /// The base sets device_id, then section_id and zone_id are added, giving the three-key
        /// address that IvidionBindCamSchema builds on.
        /// </summary>
        public ZoneBaseSchema(uint deviceId, uint sectionId, uint zoneId) : base(deviceId)
        {
            SectionId = sectionId;
            ZoneId = zoneId;
        }
    }

    /// <summary> {"camera", "name", "device_id", "section_id", "zone_id"} </summary>
    public class IvidionBindCamSchema : ZoneBaseSchema
    {
        [JsonProperty("camera")] public string Camera { get; set; }
        [JsonProperty("name")] public string Name { get; set; }

        /// <summary>
        /// The camera and name come first in the argument list even though the base sets the ids
        /// before them.
        /// </summary>
        public IvidionBindCamSchema(string camera, string name, uint deviceId, uint sectionId, uint zoneId) : base(deviceId, sectionId, zoneId)
        {
            Camera = camera;
            Name = name;
        }
    }

    /// <summary> LIBRARY_SCRIPT_IMPORT {"data": текст файла скрипта (JSON LibraryScriptModel)} </summary>
    public class ScriptExecutableSchema
    {
        [JsonProperty("data")] public string Data { get; set; }

        /// <summary>
        /// The script text is sent as a single JSON string, escaped, not as a nested object.
        /// </summary>
        public ScriptExecutableSchema(string data) => Data = data;
    }
}

namespace Dozor.Client.RequestsSchemes.DeviceScript
{
    /// <summary> SCRIPT_DEL {"device_id", "zone_id"} </summary>
    public class DeviceScriptDeleteSchema : DeviceIdSchema
    {
        [JsonProperty("zone_id")] public uint ZoneId { get; set; }

        /// <summary>
        /// Carries device_id and zone_id only, with no section_id.
        /// </summary>
        public DeviceScriptDeleteSchema(uint deviceId, uint zoneId) : base(deviceId) => ZoneId = zoneId;
    }
}

namespace Dozor.Client.RequestsSchemes.LocationScheme
{
    /// <summary> LOCATION_GET/SUBSCRIBE/UNSUBSCRIBE {"id": id оператора} </summary>
    public class LocationUserIdSchema
    {
        [JsonProperty("id")] public uint Id { get; set; }

        public LocationUserIdSchema(uint id) => Id = id;
    }
}

namespace Dozor.Client.RequestsSchemes.MalfunctionsScheme
{
    /// <summary> {"id"} </summary>
    public class MalfunctionIdSchema
    {
        /// <summary>
        /// A uint id sent under the bare key "id".
        /// </summary>
        [JsonProperty("id")] public uint Id { get; set; }

        public MalfunctionIdSchema(uint id) => Id = id;
    }
}

namespace Dozor.Client.RequestsSchemes.ReportSchemes
{
    /// <summary> EVENTS {"affects"} </summary>
    public class AffectsSchema
    {
        [JsonProperty("affects")] public int Affects { get; set; }

        public AffectsSchema(int affects) => Affects = affects;
    }

    /// <summary> EVENTS {"tmin", "affects"} </summary>
    public class EventsWithStartSchema : AffectsSchema
    {
        [JsonProperty("tmin")] public long Tmin { get; set; }

        /// <summary>
        /// Adds tmin to the affects key set by the base.
        /// </summary>
        public EventsWithStartSchema(long tmin, int affects) : base(affects) => Tmin = tmin;
    }

    /// <summary> EVENTS {"tmin", "tmax", "affects"} </summary>
    public class EventsWithStartEndSchema : EventsWithStartSchema
    {
        [JsonProperty("tmax")] public long Tmax { get; set; }

        /// <summary>
        /// tmin and affects come from the base chain; tmax is added last.
        /// </summary>
        public EventsWithStartEndSchema(long tmin, long tmax, int affects) : base(tmin, affects) => Tmax = tmax;
    }

    /// <summary> EVENTS {"tmin", "start", "affects"} </summary>
    public class EventsWithStartAndStartIndexSchema : EventsWithStartSchema
    {
        [JsonProperty("start")] public uint Start { get; set; }

        /// <summary>
        /// start has to be declared again in EventsWithStartEndAndStartIndexSchema, because that
        /// class derives from the tmax branch and C# allows only one base class.
        /// </summary>
        public EventsWithStartAndStartIndexSchema(long tmin, uint start, int affects) : base(tmin, affects) => Start = start;
    }

    /// <summary> EVENTS {"tmin", "tmax", "start", "affects"} </summary>
    public class EventsWithStartEndAndStartIndexSchema : EventsWithStartEndSchema
    {
        [JsonProperty("start")] public uint Start { get; set; }

        /// <summary>
        /// Example: (1000, 2000, 50, 3) serializes to tmin 1000, tmax 2000, start 50, affects 3.
        /// </summary>
        public EventsWithStartEndAndStartIndexSchema(long tmin, long tmax, uint start, int affects) : base(tmin, tmax, affects) => Start = start;
    }
}

// Пространства имён, которые RequestService подключает, но из которых пока ничего не берёт
namespace Dozor.Client.RequestsSchemes.ContractorsSchemes { }
namespace Dozor.Client.RequestsSchemes.ContractsSchemes { }
