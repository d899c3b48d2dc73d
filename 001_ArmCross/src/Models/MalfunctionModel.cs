/*
 * Models a device malfunction read from server packets, either as one wrapped record or as a data
 * list, and kept live by copying later records into it through Update. Its derived values
 * (creation time, sites, control numbers) are computed on every read from the raw fields and from
 * app-wide data services, so they follow the current site tree. The smaller classes read the id of
 * a removed or opened malfunction, and one action in a malfunction's history, with its state text
 * and user name resolved for display.
 */
using ArmCross.Utils;
using ArmCross.Utils.TimeUtils;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArmCross.Models
{
    /// <summary>
    /// Неисправность (MALFUNCTIONS, IPC MALFUNCTION_ADD/UPD)
    /// </summary>
    public class MalfunctionModel : ModelBase, IWithId, IUpdateable
    {
        [JsonProperty("id")]
        public uint Id { get; set; }

        [JsonProperty("device_id")]
        public int DeviceId { get; set; }

        [JsonProperty("section_id")]
        public int SectionId { get; set; }

        [JsonProperty("zone_id")]
        public int ZoneId { get; set; }

        /// <summary>
        /// State raises a change notification, so a list showing the malfunction updates when
        /// Update copies a new state in.
        /// </summary>
        private MalfunctionStateEnum state;
        [JsonProperty("state")]
        public MalfunctionStateEnum State { get => state; set => this.RaiseAndSetIfChanged(ref state, value); }

        [JsonProperty("create_time")]
        public uint CreateTimeUnix { get; set; }

        /// <summary>
        /// Recomputed on every read from CreateTimeUnix, which has a plain setter, so Update must
        /// raise the change for this property itself.
        /// </summary>
        [JsonIgnore]
        public DateTime CreateTime => TimeUtils.UnixTimestampToDateTime(CreateTimeUnix);

        /// <summary>
        /// Scans every site on each read and keeps those holding a device with this DeviceId, so a
        /// device placed on two sites yields two entries.
        /// </summary>
        [JsonIgnore]
        public List<SiteModel> Sites => App.DataService.Sites.Where(s => s.Devices.Any(d => d.Id == DeviceId)).ToList();

        /// <summary>
        /// Пультовые номера зоны (или шлейфа) неисправности на всех площадках устройства
        /// </summary>
        [JsonIgnore]
        public string ControlNumber
        {
            get
            {
                // One number per site where the device and section are found; sites where the
                // section is missing add nothing.
                var numbers = new List<string>();
                foreach (var site in Sites)
                {
                    var section = site.Devices.FirstOrDefault(d => d.Id == DeviceId)?.Sections?.FirstOrDefault(s => s.Id == SectionId);
                    if (section == null) continue;
                    var zone = section.Zones?.FirstOrDefault(z => z.Id == ZoneId);
                    // The zone's number wins when ZoneId matches a zone, else the section's. For
                    // example, zone 3 in a section numbered "12" gives "12-3".
                    numbers.Add(zone != null ? zone.IndividualNumber : section.IndividualNumber);
                }
                // Numbers from several sites are joined by commas, such as "12-3,40-3"; with no
                // matching site the result is an empty string.
                return string.Join(",", numbers);
            }
        }

        private int muteTimeRest;
        [JsonIgnore]
        public int MuteTimeRest { get => muteTimeRest; set => this.RaiseAndSetIfChanged(ref muteTimeRest, value); }

        public uint GetId() => Id;

        /// <summary>
        /// Only State and CreateTimeUnix are copied; ids keep their values, and an argument of any
        /// other type is ignored without error.
        /// </summary>
        public void Update(IUpdateable updateable)
        {
            if (updateable is MalfunctionModel m)
            {
                State = m.State;
                CreateTimeUnix = m.CreateTimeUnix;
                this.RaisePropertyChanged(nameof(CreateTime));
            }
        }

        /// <summary>
        /// Reads one malfunction from a single-record packet, as sent for an add or update.
        /// </summary>
        public static MalfunctionModel ParseModel(string packet) => DozorResponseModel<MalfunctionModel>.ParseModel(packet);

        /// <summary>
        /// Reads every malfunction from a packet carrying a data list.
        /// </summary>
        public static List<MalfunctionModel> ParseModels(string packet) => DozorDataItems<MalfunctionModel>.ParseModels(packet);
    }

    /// <summary>
    /// IPC MALFUNCTION_RMV: {"id"}
    /// </summary>
    public class MalfunctionDeleteModel
    {
        [JsonProperty("id")]
        public uint Id { get; set; }

        public static MalfunctionDeleteModel ParseModel(string packet) => DozorResponseModel<MalfunctionDeleteModel>.ParseModel(packet);
    }

    /// <summary>
    /// Ответ MALFUNCTION_OPEN: {"id"} открытой на обработку неисправности
    /// </summary>
    public class MalfunctionIdModel
    {
        [JsonProperty("id")]
        public uint Id { get; set; }

        public static MalfunctionIdModel ParseModel(string packet) => DozorResponseModel<MalfunctionIdModel>.ParseModel(packet);
    }

    /// <summary>
    /// Действие по неисправности (MALFUNCTIONS_ACTIVITIES)
    /// </summary>
    public class MalfunctionStateModel
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("state")]
        public MalfunctionActionEnum State { get; set; }

        /// <summary>
        /// The enum value's description text is used as the key into the string resources.
        /// </summary>
        [JsonIgnore]
        public string StateStr => App.StringResourcesService[State.GetDescription()];

        [JsonProperty("managed_user")]
        public int ManagedUser { get; set; }

        /// <summary>
        /// Looks the user up in the cache and falls back to the numeric id when no user is found.
        /// </summary>
        [JsonIgnore]
        public string ManagedUserName => App.CacheService.CacheController.GetUser((uint)ManagedUser)?.Name ?? ManagedUser.ToString();

        [JsonProperty("time")]
        public uint TimeUnix { get; set; }

        [JsonIgnore]
        public DateTime Time => TimeUtils.UnixTimestampToDateTime(TimeUnix);

        [JsonProperty("comment")]
        public string Comment { get; set; }
    }
}
