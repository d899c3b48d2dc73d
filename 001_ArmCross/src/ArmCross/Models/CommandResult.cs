/*
 * Carries the outcome of a command as parsed from a response packet: its id, an integer result
 * code and two integer times.
 */
using ArmCross.Utils.TimeUtils;
using Newtonsoft.Json;

namespace ArmCross.Models
{
    public class CommandResult
    {
        [JsonProperty("id")] 
        public int Id { get; set; }
        
        [JsonProperty("result")] 
        public int Result { get; set; }
        
        [JsonProperty("time")] 
        public int Time { get; set; }
        

        [JsonProperty("sendtime")] 
        public int SendTime { get; set; }
        

        /// <summary>
        /// A packet that deserializes to null throws when Data is read.
        /// </summary>
        public static CommandResult ParseModel(string packet)
        {
            var response = JsonConvert.DeserializeObject<VallalinResponseModel<CommandResult>>(packet);
            return response.Data;
        }
    }
}
