/*
 * Hands each parsed LOCATION_UPD location to DataService.AddUpdateOperatorLocation on the
 * packet-handling thread, without checking Result.
 */
using ArmCross.Services.OperatorLocationService;

namespace ArmCross.Services.ResponseService.Responsers.OperatorLocationResponser
{
    public class OperatorLocationResponser : Responser
    {
        [Response("LOCATION_UPD")]
        public void UpdateOperatorLocation()
        {
            var location = LocationOperator.ParseModel(Packet);
            if (location != null) App.DataService.AddUpdateOperatorLocation(location);
        }
    }
}
