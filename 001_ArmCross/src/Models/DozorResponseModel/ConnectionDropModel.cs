using Newtonsoft.Json;

namespace ArmCross.Models.DozorResponseModel
{
    /// <summary>
    /// Данные CONNECTION_DROP: {"reason": 0..3}
    /// </summary>
    public class ConnectionDropModel
    {
        [JsonProperty("reason")]
        public ConnectionDropReasons Reason { get; set; }

        public ConnectionDropModel(ConnectionDropReasons reason) => Reason = reason;
    }

    /// <summary>
    /// Причина обрыва связи с сервером (значения как у ArmCross.Models.VallalinResponseModel.ConnectionDropReasons)
    /// </summary>
    public enum ConnectionDropReasons
    {
        CommonReason = 0,
        OtherUserConnection = 1,
        UserUpdate = 2,
        NetworkProblem = 3
    }
}
