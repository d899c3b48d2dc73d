/*
 * Holds a script bound to a relay zone of a device and the message that removes one, both read
 * from server packets through the shared response parsers. ZoneName is not part of the JSON;
 * SetZoneName fills it from a device model.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ArmCross.Models.Scripts;
using Newtonsoft.Json;
using ReactiveUI;

namespace ArmCross.Models
{
    /// <summary>
    /// Скрипт, привязанный к зоне-реле прибора (SCRIPTS, DEVICE_SCRIPT_ADD/UPD)
    /// </summary>
    public class DeviceScriptModel : ModelBase
    {
        [JsonProperty("id")]
        public uint Id { get; set; }

        [JsonProperty("device_id")]
        public uint DeviceId { get; set; }

        [JsonProperty("zone_id")]
        public uint ZoneId { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("uid")]
        public string Uid { get; set; }

        [JsonProperty("program")]
        public string Program { get; set; }

        [JsonProperty("parameters")]
        public ObservableCollection<ScriptParameterValueModel> Parameters { get; set; }

        [JsonProperty("script_data")]
        public ScriptDataModel ScriptData { get; set; }

        /// <summary>
        /// 1 - скрипт действует
        /// </summary>
        [JsonProperty("status")]
        public int Status { get; set; }

        private string zoneName;
        /// <summary>
        /// Raises change notifications so a view showing the script updates once the name is
        /// filled.
        /// </summary>
        public string ZoneName { get => zoneName; set => this.RaiseAndSetIfChanged(ref zoneName, value); }

        public void SetZoneName(DeviceModel device)
        {
            // Searches the zones of every section that has zones and takes the first with the
            // script's ZoneId; with no match the name becomes null.
            ZoneName = device.Sections.Where(s => s.Zones != null).SelectMany(s => s.Zones).FirstOrDefault(z => z.Id == ZoneId)?.Name;
        }

        /// <summary>
        /// Returns the data object of a single-item response.
        /// </summary>
        public static DeviceScriptModel ParseModel(string packet) => DozorResponseModel<DeviceScriptModel>.ParseModel(packet);

        /// <summary>
        /// Returns the items list of a list response, or null when the data part is missing.
        /// </summary>
        public static List<DeviceScriptModel> ParseModels(string packet) => DozorDataItems<DeviceScriptModel>.ParseModels(packet);
    }

    /// <summary>
    /// Данные DEVICE_SCRIPT_RMV: {"script_id", "device_id", "zone_id"}
    /// </summary>
    public class DeviceScriptRmvModel
    {
        [JsonProperty("script_id")]
        public uint ScriptId { get; set; }

        [JsonProperty("device_id")]
        public uint DeviceId { get; set; }

        [JsonProperty("zone_id")]
        public uint ZoneId { get; set; }

        public static DeviceScriptRmvModel ParseModel(string packet) => DozorResponseModel<DeviceScriptRmvModel>.ParseModel(packet);
    }
}
