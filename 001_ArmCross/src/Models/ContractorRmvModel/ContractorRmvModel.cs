/*
 * Removal notice carrying only a contractor id, read from a single-object packet.
 */
using Newtonsoft.Json;

namespace ArmCross.Models.ContractorRmvModel
{
    /// <summary>
    /// IPC CONTRACTOR_RMV: {"id"}
    /// </summary>
    public class ContractorRmvModel
    {
        [JsonProperty("id")]
        public uint Id { get; set; }

        public static ContractorRmvModel ParseModel(string packet) => DozorResponseModel<ContractorRmvModel>.ParseModel(packet);
    }
}
