/*
 * Describes one parameter of a library script as read from the script's JSON, together with the
 * state the parameter editor keeps on it. Value raises change notifications so the editor shows
 * new input, and SetDefault puts Default back into it. Group holds nested parameters of the same
 * kind, and Extra holds name and value pairs. Parent, Device, DayNum, Offset and ParameterTemplate
 * carry no JSON name attribute and are set by the code that builds the editor.
 */
using System;
using System.Collections.ObjectModel;
using Avalonia.Markup.Xaml.Templates;
using Newtonsoft.Json;
using ReactiveUI;

namespace ArmCross.Models
{
    /// <summary>
    /// Параметр скрипта библиотеки
    /// </summary>
    public class ScriptParameterModel : ModelBase
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public ParameterTypesEnum Type { get; set; }

        /// <summary>
        /// Имя типа, как в файле скрипта ("time_m_utc", ...): ключ шаблона параметра
        /// </summary>
        public string TypeCode => JsonConvert.SerializeObject(Type).Trim('"');

        private string _value;
        /// <summary>
        /// Change-notifying so that an edit, or a reset through SetDefault, reaches the bound
        /// editor.
        /// </summary>
        [JsonProperty("value")]
        public string Value { get => _value; set => this.RaiseAndSetIfChanged(ref _value, value); }

        [JsonProperty("default")]
        public string Default { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Регулярное выражение для проверки значения
        /// </summary>
        [JsonProperty("format")]
        public string Format { get; set; }

        /// <summary>
        /// Min and Max are ints and stay 0 when the JSON leaves them out.
        /// </summary>
        [JsonProperty("min")]
        public int Min { get; set; }

        [JsonProperty("max")]
        public int Max { get; set; }

        /// <summary>
        /// Nested parameters of the same model, so a group can itself contain groups.
        /// </summary>
        [JsonProperty("group")]
        public ObservableCollection<ScriptParameterModel> Group { get; set; }

        [JsonProperty("extra")]
        public ObservableCollection<ScriptParameterValueModel> Extra { get; set; }

        public ScriptParameterModel Parent { get; set; }

        public DeviceModel Device { get; set; }

        private int dayNum;
        public int DayNum { get => dayNum; set => this.RaiseAndSetIfChanged(ref dayNum, value); }

        /// <summary>
        /// Kept as a notifying property so a view updates when another time zone is picked.
        /// </summary>
        private TimeSpan offset;
        /// <summary>
        /// Смещение выбранного часового пояса (для параметров времени UTC)
        /// </summary>
        public TimeSpan Offset { get => offset; set => this.RaiseAndSetIfChanged(ref offset, value); }

        private DataTemplate parameterTemplate;
        /// <summary>
        /// The Avalonia template the view uses to render this parameter's editor.
        /// </summary>
        public DataTemplate ParameterTemplate { get => parameterTemplate; set => this.RaiseAndSetIfChanged(ref parameterTemplate, value); }

        /// <summary>
        /// Copies Default, which may be null, into Value; a change notification follows only when
        /// the value differs.
        /// </summary>
        public void SetDefault() => Value = Default;
    }

    /// <summary>
    /// Значение параметра: {"name", "value"}
    /// </summary>
    public class ScriptParameterValueModel
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
