/*
 * Maps the server's options JSON: ParseModel unwraps a VallalinResponseModel envelope and returns
 * its Data, which holds module names and ServerOptionsInfoModel entries.
 * ServerOptions_FileUploader separately holds an upload endpoint, token and version.
 */
using ArmCross.Models;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ArmCross.Models
{
    
    public class ServerOptionsModel
    {        
        [JsonProperty("modules")]
        public List<string> Modules { get; set; }

        [JsonProperty("server_info")]
        public List<ServerOptionsInfoModel> ServerInfo { get; set; }

        public static ServerOptionsModel ParseModel(string packet) {
            var vallalinResponse = JsonConvert.DeserializeObject<VallalinResponseModel<ServerOptionsModel>>(packet);
            return vallalinResponse.Data;
        }
    }


    public class ServerOptions_FileUploader
    {
        [JsonProperty("url", NullValueHandling=NullValueHandling.Ignore)]
        public string Uri { get; set; }

        [JsonProperty("token", NullValueHandling = NullValueHandling.Ignore)]
        public string  Token { get; set; }

        /// <summary>
        /// Version is an int, so a JSON null is skipped on reading and the property keeps 0.
        /// </summary>
        [JsonProperty("version", NullValueHandling = NullValueHandling.Ignore)]
        public int Version { get; set; }
    }
}
