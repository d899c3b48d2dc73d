/*
 * Request body carrying a single alarm id, which Newtonsoft.Json serializes under the key
 * alarm_id.
 */
using Newtonsoft.Json;

namespace ArmCross.RequestsSchemes.AlarmScheme
{
    /// <summary> {"alarm_id"}: ALARM, ALARM_EVENTS </summary>
    public class AlarmSchema
    {
        [JsonProperty("alarm_id")] public int AlarmId { get; set; }

        public AlarmSchema(int alarmId) => AlarmId = alarmId;
    }
}
