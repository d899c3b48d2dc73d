using Newtonsoft.Json;

namespace ArmCross.Models.Scripts
{
    /// <summary>
    /// Дополнительные данные скрипта: {"switch": пульт управления сценарным выходом}
    /// </summary>
    public class ScriptDataModel
    {
        [JsonProperty("switch")]
        public SwitchModel Switch { get; set; }
    }
}
