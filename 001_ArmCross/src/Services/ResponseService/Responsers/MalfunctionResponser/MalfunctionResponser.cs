/*
 * Keeps DataService's malfunctions in step with the server: the full list when Result is positive,
 * then single additions, updates and removals.
 */
using ArmCross.Models;

namespace ArmCross.Services.ResponseService.Responsers.MalfunctionResponser
{
    public class MalfunctionResponser : Responser
    {
        [Response("MALFUNCTIONS")]
        public void GetMalfunctions()
        {
            var malfunctions = MalfunctionModel.ParseModels(Packet);
            if (EmptyResponse.Result > 0 && malfunctions != null) App.DataService.FillMalfunctions(malfunctions);
        }

        /// <summary>
        /// Additions and updates take one path, AddUpdateMalfunction.
        /// </summary>
        [Response("MALFUNCTION_ADD")]
        [Response("MALFUNCTION_UPD")]
        public void UpdateMalfunction()
        {
            var malfunction = MalfunctionModel.ParseModel(Packet);
            if (malfunction != null) App.DataService.AddUpdateMalfunction(malfunction);
        }

        [Response("MALFUNCTION_RMV")]
        public void RemoveMalfunction()
        {
            // A removal parses into its own MalfunctionDeleteModel shape.
            var malfunction = MalfunctionDeleteModel.ParseModel(Packet);
            if (malfunction != null) App.DataService.DeleteMalfunction(malfunction);
        }
    }
}
