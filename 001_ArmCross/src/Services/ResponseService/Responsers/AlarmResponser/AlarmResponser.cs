/*
 * Turns alarm responses into stored alarms; add, single-alarm and update responses share one
 * handler that upserts or deletes, using the alarm service's map from request id to alarm id.
 */
using System.Collections.Generic;
using System.Linq;
using ArmCross.Models;

namespace ArmCross.Services.ResponseService.Responsers.AlarmResponser;

public class AlarmResponser : Responser
{
    [Response("ALARMS")]
    public void GetAlarms()
    {
        var models = NewAlarmModel.ParseModels(Packet);
        App.DataService.FillAlarms(models);
    }

    [Response("ALARM_ADD")]
    public void AddAlarm()
    {
        var model = NewAlarmModel.ParseModel(Packet);

        if (EmptyResponse.Result < 0 || model == null)
        {
            // Failed or unparsable reply: if its id matches a recorded follow-up request, that
            // alarm is deleted when still present.
            if (model == null)
                if (App.AlarmService.alarmRequests.TryGetValue(EmptyResponse.Id, out var alarmId))
                    if (App.DataService.Alarms.Any(a => a.AlarmId == alarmId))
                        App.DataService.DeleteAlarm(alarmId);
        }
        else
        {
            // When the starter event time differs from creation time, a request for this alarm is
            // made and its id mapped to the alarm id.
            if (model.EventStarter != null)
                if (model.CreateTimeUnix != model.EventStarter.Time)
                    App.AlarmService.alarmRequests.Add(App.RequestService.AlarmRequest(model.AlarmId), model.AlarmId);

            App.DataService.AddUpdateAlarm(model);
        }

        // Runs on every path, so each map entry is consumed by its one reply.
        App.AlarmService.alarmRequests.Remove(EmptyResponse.Id);
    }

    [Response("ALARM")]
    public void GetAlarm() => AddAlarm();

    [Response("ALARM_UPD")]
    public void UpdateAlarm() => AddAlarm();

    [Response("ALARM_RMV")]
    public void RemoveAlarm()
    {
        var model = NewAlarmModel.ParseModel(Packet);
        App.DataService.DeleteAlarm(model);
    }

    [Response("ALARM_OPEN")]
    public void OpenAlarm()
    {
        var model = NewAlarmModel.ParseModel(Packet);

        // An open response without a parsable alarm is ignored.
        if (model == null)
            return;

        App.DataService.AddUpdateAlarm(model);
    }
}
