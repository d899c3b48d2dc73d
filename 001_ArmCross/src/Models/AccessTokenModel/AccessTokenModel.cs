/*
 * Holds the access_token value from a response. ParseModel passes the raw packet on to
 * DozorResponseModel for parsing.
 */
using Newtonsoft.Json;

namespace ArmCross.Models.AccessTokenModel
{
    /// <summary>
    /// Токен доступа к видеосервису (IV_GET_TOKEN)
    /// </summary>
    public class AccessTokenModel
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        public static AccessTokenModel ParseModel(string packet) => DozorResponseModel<AccessTokenModel>.ParseModel(packet);
    }
}
