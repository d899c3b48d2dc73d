using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System.Collections.Generic;

namespace ArmCross.Models
{
    /// <summary>
    /// Пульт управления сценарным выходом (script_data.switch): строки кнопок
    /// </summary>
    public class SwitchModel
    {
        /// <summary>
        /// Сколько команд можно отправить без ответа (0 - без ограничения)
        /// </summary>
        [JsonProperty("size")]
        public int Size { get; set; }

        [JsonProperty("rows")]
        public List<SwitchRowModel> Rows { get; set; } = new List<SwitchRowModel>();
    }

    public class SwitchRowModel
    {
        [JsonProperty("items")]
        public List<SwitchItemModel> Items { get; set; } = new List<SwitchItemModel>();
    }

    /// <summary>
    /// Кнопка пульта: подпись (строка или список на выбор) и значение для выхода
    /// </summary>
    public class SwitchItemModel : ModelBase
    {
        private object content;
        [JsonProperty("content")]
        public object Content
        {
            get => content;
            set
            {
                content = value;
                ContentList = (value as JArray)?.ToObject<List<string>>();
            }
        }

        [JsonProperty("value")]
        public byte SwitchValue { get; set; }

        [JsonIgnore]
        public List<string> ContentList { get; private set; }

        private int selectedContentIndex;
        [JsonIgnore]
        public int SelectedContentIndex { get => selectedContentIndex; set => this.RaiseAndSetIfChanged(ref selectedContentIndex, value); }

        [JsonIgnore]
        public string ContentStr => GetContentToSend();

        /// <summary>
        /// Подпись, выбранная из списка, или сама подпись
        /// </summary>
        public string GetContentToSend()
        {
            if (ContentList != null && SelectedContentIndex >= 0 && SelectedContentIndex < ContentList.Count)
                return ContentList[SelectedContentIndex];
            return content as string;
        }
    }
}
