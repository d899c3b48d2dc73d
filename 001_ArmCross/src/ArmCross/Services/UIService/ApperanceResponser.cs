using ArmCross.Models;
using ArmCross.Models.OperatorData;
using ArmCross.Services.ResponseService.Responsers;

namespace ArmCross.Services.UIService
{
    /// <summary>
    /// The operator's saved appearance (OPERATOR_DATA_GET "apperance": asked by the preloader and by LoadApperance)
    /// </summary>
    public class ApperanceResponser : Responser
    {
        [Response("OPERATOR_DATA_GET")]
        public void GetApperance()
        {
            var data = DozorResponseModel<OperatorDataModel>.ParseModel(Packet);
            if (EmptyResponse.Result > 0 && data?.Name == "apperance")
                App.UIService.SetApperance(data.Value);
        }
    }
}
