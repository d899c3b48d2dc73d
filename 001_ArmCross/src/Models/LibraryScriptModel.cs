using System.Collections.Generic;
using System.Collections.ObjectModel;
using ArmCross.Models.Scripts;
using Newtonsoft.Json;
using ReactiveUI;

namespace ArmCross.Models
{
    /// <summary>
    /// Узел дерева библиотеки скриптов: категория или скрипт
    /// </summary>
    public class ScriptsTreeItemModel : ModelBase
    {
        public string Path { get; set; }
        public string Icon { get; set; }
        public ObservableCollection<ScriptsTreeItemModel> SubItems { get; set; }
    }

    public class ScriptCategoryModel : ScriptsTreeItemModel
    {
        private bool isExpanded;
        public bool IsExpanded { get => isExpanded; set => this.RaiseAndSetIfChanged(ref isExpanded, value); }
    }

    /// <summary>
    /// Скрипт библиотеки (содержимое файла .sc и script_data ответа LIBRARY_SCRIPTS)
    /// </summary>
    public class LibraryScriptModel : ScriptsTreeItemModel
    {
        [JsonProperty("uid")]
        public string Uid { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("name_lang")]
        public Dictionary<string, string> NameLang { get; set; }

        /// <summary>
        /// Путь в дереве: "Категория/Подкатегория"
        /// </summary>
        [JsonProperty("category")]
        public string Category { get; set; }

        /// <summary>
        /// Программа скрипта (уходит в SCRIPT_SET как program)
        /// </summary>
        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("send_switch_data")]
        public bool SendSwitchData { get; set; }

        [JsonProperty("parameters")]
        public ObservableCollection<ScriptParameterModel> Parameters { get; set; }

        [JsonProperty("script_data")]
        public ScriptDataModel ScriptData { get; set; }
    }

    /// <summary>
    /// Элемент ответа LIBRARY_SCRIPTS: {"id", "script_data": LibraryScriptModel}
    /// </summary>
    public class LibraryScriptResponseModel
    {
        [JsonProperty("id")]
        public uint Id { get; set; }

        [JsonProperty("script_data")]
        public LibraryScriptModel ScriptData { get; set; }

        public static List<LibraryScriptResponseModel> ParseModels(string packet) => DozorDataItems<LibraryScriptResponseModel>.ParseModels(packet);
    }
}
