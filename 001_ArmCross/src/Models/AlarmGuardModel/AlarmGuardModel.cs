/*
 * Holds one guard operator's assignment to an alarm as read from JSON packets, with ReactiveUI
 * change notifications on the fields that change while an alarm is worked. Setting State also
 * raises StateStr so the localized label follows. SiteInfo is looked up in App.DataService.Alarms
 * by AlarmId on every read, and the UI only re-reads it when UpdeateSiteInfo is called. The
 * removal record carries nothing but the operator id.
 */
using ArmCross.Utils;
using Newtonsoft.Json;
using ReactiveUI;
using System.Collections.Generic;
using System.Linq;

namespace ArmCross.Models.AlarmGuardModel
{
    /// <summary>
    /// Группа задержания (ГЗ): оператор с ролью PoliceSquad и его состояние по тревоге
    /// </summary>
    public class AlarmGuardModel : ModelBase
    {
        [JsonProperty("operator_id")]
        public int OperatorId { get; set; }

        /// <summary>
        /// Changing AlarmId does not raise SiteInfo, so code that reassigns the alarm must also
        /// call UpdeateSiteInfo.
        /// </summary>
        private int alarmId;
        [JsonProperty("alarm_id")]
        public int AlarmId { get => alarmId; set => this.RaiseAndSetIfChanged(ref alarmId, value); }

        private AlarmGuardEnum state;
        [JsonProperty("state")]
        public AlarmGuardEnum State { get => state; set { this.RaiseAndSetIfChanged(ref state, value); this.RaisePropertyChanged(nameof(StateStr)); } }

        /// <summary>
        /// Not serialized; resolved on each read by using the text from State.GetDescription() as
        /// the key into App.StringResourcesService.
        /// </summary>
        [JsonIgnore]
        public string StateStr => App.StringResourcesService[State.GetDescription()];

        private uint sendTime;
        [JsonProperty("send_time")]
        public uint SendTime { get => sendTime; set => this.RaiseAndSetIfChanged(ref sendTime, value); }

        private uint arriveTime;
        [JsonProperty("arrive_time")]
        public uint ArriveTime { get => arriveTime; set => this.RaiseAndSetIfChanged(ref arriveTime, value); }

        /// <summary>
        /// JsonIgnore, so it stays null after ParseModel or ParseModels until code assigns the
        /// matching UserModel.
        /// </summary>
        private UserModel _operator;
        [JsonIgnore]
        public UserModel Operator { get => _operator; set => this.RaiseAndSetIfChanged(ref _operator, value); }

        /// <summary>
        /// Площадки тревоги, по которой работает ГЗ
        /// </summary>
        [JsonIgnore]
        public string SiteInfo => App.DataService.Alarms.FirstOrDefault(a => a.AlarmId == AlarmId)?.SitesStr;

        /// <summary>
        /// Обновить SiteInfo после изменения тревог
        /// </summary>
        public void UpdeateSiteInfo() => this.RaisePropertyChanged(nameof(SiteInfo));

        public static AlarmGuardModel ParseModel(string packet) => DozorResponseModel<AlarmGuardModel>.ParseModel(packet);

        public static List<AlarmGuardModel> ParseModels(string packet) => DozorDataItems<AlarmGuardModel>.ParseModels(packet);
    }

    /// <summary>
    /// ALARM_GUARD_RMV: {"operator_id"}
    /// </summary>
    public class AlarmGuardRemoveModel
    {
        [JsonProperty("operator_id")]
        public int OperatorId { get; set; }

        public static AlarmGuardRemoveModel ParseModel(string packet) => DozorResponseModel<AlarmGuardRemoveModel>.ParseModel(packet);
    }
}
