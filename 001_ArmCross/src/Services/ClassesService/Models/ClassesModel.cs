using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace ArmCross.Services.ClassesService.Models
{
    /// <summary>
    /// Описание классов событий (Assets/Classes/{lang}.json): классы, детекторы, константы
    /// </summary>
    public class ClassesModel
    {
        [JsonProperty("classes")]
        public List<ClassModel> Classes { get; set; }

        [JsonProperty("detectors")]
        public List<DetectorModel> Detectors { get; set; }

        [JsonProperty("const")]
        public List<ConstModel> Const { get; set; }
    }

    /// <summary>
    /// Класс события: имя, описание, вид по активности и причины
    /// </summary>
    public class ClassModel
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("expression")]
        public string Expression { get; set; }

        /// <summary>
        /// Вид события по активности (индекс - EventModel.Active)
        /// </summary>
        [JsonProperty("actives")]
        public List<ActiveModel> Actives { get; set; }

        [JsonProperty("reasons")]
        public List<ReasonModel> Reasons { get; set; }
    }

    /// <summary>
    /// Причина события в классе
    /// </summary>
    public class ReasonModel
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("detectors")]
        public List<DetectorModel> Detectors { get; set; }

        [JsonProperty("actives")]
        public List<ActiveModel> Actives { get; set; }
    }

    /// <summary>
    /// Детектор (тип извещателя)
    /// </summary>
    public class DetectorModel
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("actives")]
        public List<ActiveModel> Actives { get; set; }
    }

    /// <summary>
    /// Вид события при данной активности: текст, значок, цвет
    /// </summary>
    public class ActiveModel
    {
        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("icon")]
        public IconModel Icon { get; set; }

        [JsonProperty("color")]
        public string Color { get; set; }
    }

    public class IconModel
    {
        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Именованный набор констант (status, DeviceCommands, charge, SectionType, AlarmActions, AlarmsStates...)
    /// </summary>
    public class ConstModel
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("values")]
        public List<ConstKeyValue> Values { get; set; }
    }

    public class ConstKeyValue
    {
        [JsonProperty("key")]
        public int Key { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    public static class ConstModelExtensions
    {
        public static ConstModel GetConst(this List<ConstModel> consts, string name) => consts.FirstOrDefault(c => c.Name == name);

        public static List<ConstKeyValue> GetConsts(this List<ConstModel> consts, string name) => consts.GetConst(name)?.Values;
    }

    /// <summary>
    /// Вид сообщения по EventModel.Affect: 0 - общее, не влияющее на состояние
    /// </summary>
    public enum MessageType
    {
        General = 0
    }
}
