/*
 * Handles the session-level packets. It sets the roles and replaces the server options service. It
 * fills the reference lists (locales, clusters, districts, schedules) through OnUI when the
 * header's Result is positive. It passes command results to CommandService and queues a connection
 * drop to the shell.
 */
using ArmCross.Models;
using ArmCross.Models.DozorResponseModel;
using static ArmCross.Models.ScheduleEntryModel.ScheduleEntryModel;

namespace ArmCross.Services.ResponseService.Responsers.SessionResponser
{
    /// <summary>
    /// Session data: roles, server options, reference lists, command results, connection drop
    /// </summary>
    public class SessionResponser : Responser
    {
        [Response("ROLES_GET")]
        public void GetRoles()
        {
            var roles = DozorResponseModel<RolesModel>.ParseModel(Packet);
            if (roles != null) App.DataService.SetRoles(roles);
        }

        [Response("OPTIONS")]
        public void GetOptions()
        {
            var options = ServerOptionsModel.ParseModel(Packet);
            // Each OPTIONS packet builds a new ServerOptionsService that replaces
            // App.ServerOptionsService, so code still holding the old instance keeps the old
            // options.
            if (options != null) App.ServerOptionsService = new ServerOptionsService.ServerOptionsService(options);
        }

        [Response("LOCALES")]
        public void GetLocales()
        {
            // CacheService also caches LOCALES but not LOCALES_ALL; each query fills its own
            // DataService list.
            var locales = DozorDataItems<LocaleModel>.ParseModels(Packet);
            if (EmptyResponse.Result > 0 && locales != null) OnUI(() => App.DataService.FillLocales(locales));
        }

        [Response("LOCALES_ALL")]
        public void GetLocalesAll()
        {
            var locales = DozorDataItems<LocaleModel>.ParseModels(Packet);
            if (EmptyResponse.Result > 0 && locales != null) OnUI(() => App.DataService.FillLocalesAll(locales));
        }

        [Response("CLUSTERS")]
        public void GetClusters()
        {
            var clusters = DozorDataItems<ClusterModel>.ParseModels(Packet);
            if (EmptyResponse.Result > 0 && clusters != null) OnUI(() => App.DataService.FillClusters(clusters));
        }

        [Response("DISTRICTS")]
        public void GetDistricts()
        {
            var districts = DozorDataItems<DistrictModel>.ParseModels(Packet);
            if (EmptyResponse.Result > 0) OnUI(() => App.DataService.FillDistricts(districts));
        }

        [Response("SCHEDULES")]
        public void GetSchedules()
        {
            var schedules = Schedule.ParseModels(Packet);
            if (EmptyResponse.Result > 0 && schedules != null) OnUI(() => App.DataService.FillSchedules(schedules));
        }

        [Response("COMMAND_RESULT_UPD")]
        public void UpdateCommandResult()
        {
            var result = CommandResult.ParseModel(Packet);
            // Command results go to CommandService at once, without OnUI and without a Result
            // check.
            if (result != null) App.CommandService.AddCommandResult(result);
        }

        [Response("CONNECTION_DROP")]
        public void ConnectionDrop()
        {
            var drop = DozorResponseModel<ConnectionDropModel>.ParseModel(Packet);
            // This is queued to the shell directly rather than through OnUI, so the drop is
            // handled on the UI thread even while the preloader runs.
            if (drop != null) App.ShellService.AddAction(() => App.ShellService.ConnectionDrop(drop));
        }
    }
}
