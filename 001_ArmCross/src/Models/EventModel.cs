/*
 * Models one device event as it arrives from the server, plus display fields the client fills
 * later. jdata arrives either as text or as an object, is kept as compact text and is parsed into
 * JData on every change. SetFields resolves site, device, section, zone and domain names from
 * App.DataService and the cache; FullDescription and LocalTimeString build the shown text.
 */
using ArmCross.Utils.TimeUtils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace ArmCross.Models
{
    /// <summary>
    /// An event of a device. Affect == 1: it is a state that affects its objects (site, device, section, zone)
    /// until AFFECT_RMV. Class 4 Active 1: armed; class 2 reason 3 detector 8 Active 1: device offline.
    /// Class 99 events are made by the client (not armed, always-guarded sections).
    /// </summary>
    public class EventModel : ModelBase
    {
        /// <summary>
        /// Device local time counts seconds from 2001-01-01
        /// </summary>
        private const uint LocalTimeZero = 978307200;

        /// <summary>
        /// Raw jdata text, kept in step with JData through the JDataString setter.
        /// </summary>
        private string jDataString;

        [JsonProperty("id")]
        public uint Id { get; set; }

        [JsonProperty("time")]
        public uint Time { get; set; }

        [JsonProperty("device_id")]
        public int DeviceId { get; set; }

        [JsonProperty("section_id")]
        public uint SectionId { get; set; }

        [JsonProperty("zone_id")]
        public uint ZoneId { get; set; }

        [JsonProperty("active")]
        public byte Active { get; set; }

        [JsonProperty("class")]
        public byte Class { get; set; }

        [JsonProperty("detector")]
        public byte Detector { get; set; }

        [JsonProperty("reason")]
        public int Reason { get; set; }

        [JsonProperty("localtime")]
        public uint Localtime { get; set; }

        [JsonProperty("channel")]
        public int Channel { get; set; }

        [JsonProperty("data")]
        public string Data { get; set; }

        [JsonProperty("review_id")]
        public byte ReviewId { get; set; }

        [JsonProperty("review_state")]
        public byte ReviewState { get; set; }

        [JsonProperty("user_id")]
        public uint OperatorId { get; set; }

        [JsonProperty("is_closed")]
        public byte IsClosed { get; set; }

        [JsonProperty("affect")]
        public byte Affect { get; set; }

        [JsonProperty("device_account")]
        public uint DeviceAccount { get; set; }

        /// <summary>
        /// With nulls ignored, a JSON null keeps the "" default instead of setting null.
        /// </summary>
        [JsonProperty("section_name", NullValueHandling = NullValueHandling.Ignore)]
        public string SectionName { get; set; } = "";

        [JsonProperty("zone_name", NullValueHandling = NullValueHandling.Ignore)]
        public string ZoneName { get; set; } = "";

        [JsonProperty("domain_name", NullValueHandling = NullValueHandling.Ignore)]
        public string DomainName { get; set; } = "";

        /// <summary>
        /// "jdata" as compact JSON text (as the cache keeps it)
        /// </summary>
        [JsonIgnore]
        public string JDataString
        {
            get => jDataString;
            set
            {
                jDataString = value;
                // Blank or whitespace text gives a null JData instead of a parse.
                JData = string.IsNullOrWhiteSpace(value) ? null : JsonConvert.DeserializeObject<JDataModel>(value);
            }
        }

        [JsonIgnore]
        public JDataModel JData { get; private set; }

        /// <summary>
        /// Json.NET reads and writes this private member because of the attribute; it bridges the
        /// JSON token and the text form.
        /// </summary>
        [JsonProperty("jdata")]
        private JToken JDataJson
        {
            // For output the text is parsed back into a token, so jdata is written as JSON rather
            // than as a quoted string.
            get => JDataString == null ? null : JToken.Parse(JDataString);
            // JSON null gives null, a string token is taken as the text itself, any other token is
            // written compactly; e.g. the object {"a": 1} becomes the text {"a":1}.
            set => JDataString = value == null || value.Type == JTokenType.Null ? null
                : value.Type == JTokenType.String ? (string)value : value.ToString(Formatting.None);
        }

        // Filled by ClassesService from the class resources
        [JsonIgnore]
        public string ClassName { get; set; }
        [JsonIgnore]
        public string Description { get; set; }
        [JsonIgnore]
        public string DetectorName { get; set; } = "";
        [JsonIgnore]
        public string Color { get; set; }
        [JsonIgnore]
        public string Icon { get; set; }

        // Filled by SetFields
        [JsonIgnore]
        public string SiteName { get; set; } = "";
        [JsonIgnore]
        public string SiteAddress { get; set; } = "";
        [JsonIgnore]
        public string DeviceName { get; set; } = "";
        [JsonIgnore]
        public string DeviceTypeName { get; set; } = "";
        [JsonIgnore]
        public string ControlNumber { get; set; } = "";

        /// <summary>
        /// Description with the section and zone it is about (tells apart equal events of one device)
        /// </summary>
        [JsonIgnore]
        public string FullDescription => string.Join(" ", new[] { Description, SectionName, ZoneName }.Where(s => !string.IsNullOrEmpty(s)));

        [JsonIgnore]
        public string LocalTimeString
        {
            get
            {
                // A zero Localtime shows as empty text.
                if (Localtime == 0)
                    return "";
                // Device seconds are shifted by LocalTimeZero to Unix seconds; e.g. Localtime
                // 86400 gives Unix 978393600, one day past the device's zero.
                var time = TimeUtils.UnixTimestampToDateTime(Localtime + LocalTimeZero);
                // Date and time use the current culture's short date and long time formats.
                return time.ToShortDateString() + " " + time.ToLongTimeString();
            }
        }

        /// <summary>
        /// Sites of the event's device
        /// </summary>
        [JsonIgnore]
        public List<SiteModel> Sites => App.DataService.Sites?.Where(s => s.Devices.Any(d => d.Id == DeviceId)).ToList() ?? new List<SiteModel>();

        /// <summary>
        /// Fills the names shown in the journal; domains found are kept in domainsCheckIn for the next events
        /// </summary>
        public void SetFields(ref List<DomainModel> domainsCheckIn)
        {
            // Site names and non-empty addresses are joined with commas; a device in no site gives
            // empty text.
            List<SiteModel> sites = Sites;
            SiteName = string.Join(", ", sites.Select(s => s.Name));
            SiteAddress = string.Join(", ", sites.Select(s => s.AddressText).Where(a => !string.IsNullOrEmpty(a)));

            DeviceModel device = App.DataService.Devices?.FirstOrDefault(d => d.Id == DeviceId);
            // Unknown device: its id is used as the name and the event's own account as control
            // number, 0 giving empty text; section, zone and domain names stay as received.
            if (device == null)
            {
                DeviceName = DeviceId.ToString();
                ControlNumber = DeviceAccount != 0 ? DeviceAccount.ToString() : "";
                return;
            }
            DeviceName = device.Name;
            // The type text is the config version number.
            DeviceTypeName = device.ConfigVersion.ToString();
            ControlNumber = device.Account.ToString();

            SectionModel section = device.Sections?.FirstOrDefault(s => s.Id == SectionId);
            // Names sent with the event are kept; only empty ones are looked up, the zone only
            // inside the event's section.
            if (string.IsNullOrEmpty(SectionName) && SectionId != 0 && section != null)
                SectionName = section.Name ?? "";
            if (string.IsNullOrEmpty(ZoneName) && ZoneId != 0 && section?.Zones != null)
                ZoneName = section.Zones.FirstOrDefault(z => z.Id == ZoneId)?.Name ?? "";

            if (string.IsNullOrEmpty(DomainName))
            {
                // Domains found by earlier calls with the same list are reused; others come from
                // the cache and are added. An unknown domain gives "" and is not added, so it is
                // asked again next time.
                DomainModel domain = domainsCheckIn.FirstOrDefault(d => d.Id == device.DomainId);
                if (domain == null)
                {
                    domain = App.CacheService.CacheController.GetDomain(device.DomainId);
                    if (domain != null)
                        domainsCheckIn.Add(domain);
                }
                DomainName = domain?.Name ?? "";
            }
        }

        public static EventModel ParseModel(string packet)
        {
            // Returns the data object of a single-event response.
            return DozorResponseModel<EventModel>.ParseModel(packet);
        }

        public static List<EventModel> ParseModels(string packet)
        {
            // Null when the response has no data part.
            return DozorDataItems<EventModel>.ParseModels(packet);
        }
    }
}
