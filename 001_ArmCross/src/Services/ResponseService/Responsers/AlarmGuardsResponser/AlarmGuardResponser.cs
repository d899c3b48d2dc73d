/*
 * Handles alarm-guard responses, each method bound to a response name: a guard list goes to the
 * data service, add and update share one upsert path, and removal forwards a parsed remove model.
 */
using ArmCross.Models.AlarmGuardModel;

namespace ArmCross.Services.ResponseService.Responsers.AlarmGuardsResponser;

public class AlarmGuardResponser : Responser
{
    [Response("ALARM_GUARDS")]
    public void GetAlarmGuards()
    {
        var models = AlarmGuardModel.ParseModels(Packet);
        App.DataService.FillAlarmGuards(models);
    }

    [Response("ALARM_GUARD_ADD")]
    public void AddAlarmGuard()
    {
        var model = AlarmGuardModel.ParseModel(Packet);
        
        // Upserts only on a non-negative result with a parsed model; anything else changes
        // nothing.
        if (EmptyResponse.Result >= 0 && model != null)
        {
            App.DataService.AddOrUpdateAlarmGuard(model);
        }
    }

    [Response("ALARM_GUARD_UPD")]
    public void UpdateAlarmGuard() => AddAlarmGuard();

    [Response("ALARM_GUARD_RMV")]
    public void RemoveAlarmGuard()
    {
        var packet = AlarmGuardRemoveModel.ParseModel(Packet);
        if (packet != null) 
            App.DataService.RemoveAlarmGuard(packet);
    }
}
