using Newtonsoft.Json;
using System.Collections.Generic;

namespace ArmCross.Models.FileModel
{
    /// <summary>
    /// Файл площадки (FILES): имя и данные в base64, ключи как у FILE_ADD
    /// </summary>
    public class FileModel
    {
        [JsonProperty("id")]
        public uint Id { get; set; }

        [JsonProperty("name")]
        public string FileName { get; set; }

        [JsonProperty("data")]
        public string FileData { get; set; }

        public static List<FileModel> ParseModels(string packet) => DozorDataItems<FileModel>.ParseModels(packet);
    }
}
