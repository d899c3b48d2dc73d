/*
 * A close reason as sent by the server. Only Actual raises change notifications, so it is the one
 * field whose later edits reach bound views. GetModel builds a new entry marked actual from an id
 * and a text, and ParseModels reads the list packet.
 */
using Newtonsoft.Json;
using ReactiveUI;
using System.Collections.Generic;

namespace ArmCross.Models.AlarmReasonModel
{
    /// <summary>
    /// Причина закрытия тревоги (ALARM_CLOSE_REASONS)
    /// </summary>
    public class AlarmReasonModel : ModelBase
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        private bool actual;
        [JsonProperty("actual")]
        public bool Actual { get => actual; set => this.RaiseAndSetIfChanged(ref actual, value); }

        /// <summary>
        /// Новая действующая причина по ответу ALARM_CLOSE_REASON_ADD (result = id)
        /// </summary>
        public static AlarmReasonModel GetModel(int id, string description) => new AlarmReasonModel { Id = id, Description = description, Actual = true };

        public static List<AlarmReasonModel> ParseModels(string packet) => DozorDataItems<AlarmReasonModel>.ParseModels(packet);
    }
}
