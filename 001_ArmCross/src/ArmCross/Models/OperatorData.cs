/*
 * Holds one text pair read from a JSON object with "name" and "value" keys.
 */
using Avalonia.Controls.Shapes;
using Newtonsoft.Json;

namespace ArmCross.Models.OperatorData
{
    public class OperatorDataModel
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
