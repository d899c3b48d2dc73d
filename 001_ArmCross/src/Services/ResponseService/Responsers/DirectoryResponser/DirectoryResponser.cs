/*
 * Fills the directory resource types, the resources and the alarm close reasons into DataService.
 * Each one goes through OnUI, and only when the header's Result is positive.
 */
using ArmCross.Models;
using ArmCross.Models.AlarmReasonModel;

namespace ArmCross.Services.ResponseService.Responsers.DirectoryResponser
{
    /// <summary>
    /// Directories (resource types and resources) and the reasons to close an alarm
    /// </summary>
    public class DirectoryResponser : Responser
    {
        [Response("DIRECTORY_TYPES")]
        public void GetDirectoryTypes()
        {
            var types = DirectoryResourceTypeModel.ParseModels(Packet);
            if (EmptyResponse.Result > 0 && types != null) OnUI(() => App.DataService.FillDirectoryTypes(types));
        }

        /// <summary>
        /// DIRECTORY and DIRECTORY_ALL share this handler and both fill through FillDirectory.
        /// </summary>
        [Response("DIRECTORY")]
        [Response("DIRECTORY_ALL")]
        public void GetDirectory()
        {
            var resources = DirectoryResourceModel.ParseModels(Packet);
            if (EmptyResponse.Result > 0 && resources != null) OnUI(() => App.DataService.FillDirectory(resources));
        }

        [Response("ALARM_CLOSE_REASONS")]
        public void GetReasons()
        {
            var reasons = AlarmReasonModel.ParseModels(Packet);
            if (EmptyResponse.Result <= 0 || reasons == null) return;
            OnUI(() =>
            {
                // Clearing and refilling in one action replaces the reasons instead of adding to
                // them.
                App.DataService.Reasons.Clear();
                App.DataService.FillReason(reasons);
            });
        }
    }
}
