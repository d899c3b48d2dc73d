namespace ArmCross.Models.AlarmReportModel
{
    /// <summary>
    /// Данные ответа REPORT_ALARMS: {count, items: [тревоги]}
    /// </summary>
    public class AlarmReportModel : DozorDataItems<NewAlarmModel>
    {
        public static AlarmReportModel ParseModel(string packet) => DozorResponseModel<AlarmReportModel>.ParseModel(packet);
    }
}
