/*
 * Reads the id of a removed operator account from a single-record server packet through
 * DozorResponseModel.
 */
using Newtonsoft.Json;

namespace ArmCross.Models
{
    /// <summary>
    /// IPC OPERATOR_RMV: {"id"}
    /// </summary>
    public class UserRmvResponseModel
    {
        [JsonProperty("id")]
        public uint Id { get; set; }

        public static UserRmvResponseModel ParseModel(string packet) => DozorResponseModel<UserRmvResponseModel>.ParseModel(packet);
    }
}
