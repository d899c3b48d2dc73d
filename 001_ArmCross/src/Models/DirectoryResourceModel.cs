/*
 * Holds directory entries and directory types as read from list responses, each a code name with a
 * localized value. Value raises change notifications in both, so shown text updates when it is
 * replaced.
 */
using Newtonsoft.Json;
using ReactiveUI;
using System.Collections.Generic;

namespace ArmCross.Models
{
    /// <summary>
    /// Ресурс справочника (DIRECTORY, DIRECTORY_ALL): значение кода на языке lang
    /// </summary>
    public class DirectoryResourceModel : ModelBase
    {
        [JsonProperty("id")]
        public int Id { get; set; }

        [JsonProperty("code_name")]
        public string CodeName { get; set; }

        private string _value;
        [JsonProperty("value")]
        public string Value { get => _value; set => this.RaiseAndSetIfChanged(ref _value, value); }

        /// <summary>
        /// Тип справочника (DirectoryResourceTypeModel.Id)
        /// </summary>
        [JsonProperty("type")]
        public int Type { get; set; }

        [JsonProperty("lang")]
        public int Lang { get; set; }

        /// <summary>
        /// Lets lists and combo boxes show the localized text directly.
        /// </summary>
        public override string ToString() => Value;

        /// <summary>
        /// Null when the response carries no data part.
        /// </summary>
        public static List<DirectoryResourceModel> ParseModels(string packet) => DozorDataItems<DirectoryResourceModel>.ParseModels(packet);
    }

    /// <summary>
    /// Тип справочника (DIRECTORY_TYPES)
    /// </summary>
    public class DirectoryResourceTypeModel : ModelBase
    {
        [JsonProperty("id")]
        public uint Id { get; set; }

        [JsonProperty("code_name")]
        public string CodeName { get; set; }

        [JsonProperty("lang")]
        public int Lang { get; set; }

        private string _value;
        [JsonProperty("value")]
        public string Value { get => _value; set => this.RaiseAndSetIfChanged(ref _value, value); }

        /// <summary>
        /// Same list parsing as for resources.
        /// </summary>
        public static List<DirectoryResourceTypeModel> ParseModels(string packet) => DozorDataItems<DirectoryResourceTypeModel>.ParseModels(packet);
    }

    /// <summary>
    /// Идентификаторы типов справочников
    /// </summary>
    public static class DirectoryTypes
    {
        /// <summary>
        /// Directory type id, matching DirectoryResourceTypeModel.Id and
        /// DirectoryResourceModel.Type.
        /// </summary>
        public const int SiteType = 2;
    }
}
