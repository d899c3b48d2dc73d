using System.Collections.Generic;
using System.Collections.ObjectModel;
using ArmCross.Models;

namespace ArmCross.Services.AlarmService
{
    public delegate void NewAlarmHandler();

    public delegate void AlarmClosedHandler(int ReviewId);

    /// <summary>
    /// What the alarm screens share: the ALARM requests sent for alarms that changed, the alarms to close once
    /// they are opened, and the reviews (the older alarm API: REVIEWS, REVIEW_OPEN)
    /// </summary>
    public class AlarmsService : IService
    {
        public bool HasReady { get; set; } = true;

        public event NewAlarmHandler NewAlarmEvent;
        public event AlarmClosedHandler AlarmClosedEvent;

        public ObservableCollection<AlarmModel> Alarms { get; } = new ObservableCollection<AlarmModel>();

        /// <summary>
        /// Id of an ALARM request -> id of the alarm asked for
        /// </summary>
        public Dictionary<uint, int> alarmRequests = new Dictionary<uint, int>();

        /// <summary>
        /// Alarms to close as soon as they are opened: Id = alarm id, Value = reason, Name = comment
        /// </summary>
        public List<IdNameTypeEntryModel<int>> alarmsToClose = new List<IdNameTypeEntryModel<int>>();

        public void Stop()
        {
            HasReady = false;
        }

        public void ReviewOpen(int deviceId, string comment)
        {
            App.RequestService.ReviewOpen(deviceId, comment);
        }

        /// <summary>
        /// Asks the server for the events of an alarm just shown (ALARM_EVENTS)
        /// </summary>
        public void GetArlarmEventsForIgnore(NewAlarmModel alarm)
        {
            App.RequestService.AlarmEvents(alarm.AlarmId);
        }
    }

    /// <summary>
    /// A review (alarm of the older API)
    /// </summary>
    public class AlarmModel
    {
        [Newtonsoft.Json.JsonProperty("device_id")]
        public int DeviceId { get; set; }

        [Newtonsoft.Json.JsonProperty("comment")]
        public string Comment { get; set; }
    }
}
