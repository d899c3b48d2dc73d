/*
 * JSON-bound terminal device entry: an id, a name, the zone types it allows with their alarm
 * reasons, a default type, and an image file name that also loads a bitmap from Assets/Images when
 * it is set.
 */
using Avalonia.Media.Imaging;
using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.IO;

namespace ArmCross.Services.ZoneTypesService.Models
{
    public class TerminalDeviceModel
    {
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string? Name { get; set; }

        private string? image;

        /// <summary>
        /// A JSON null is ignored, so deserialization calls this setter only when a value is
        /// present.
        /// </summary>
        [JsonProperty(PropertyName = "image", NullValueHandling = NullValueHandling.Ignore)]
        public string? Image
        {
            get => image;
            set
            {
                if (value != null)
                {
                    Uri local = new("Assets/Images/" + value, UriKind.Relative);
                    // The relative path resolves against the current working directory. When the
                    // file is absent, ImageBitmap keeps whatever it held before, but the name is
                    // still stored.
                    if (File.Exists(local.OriginalString))
                    {
                        ImageBitmap = new Bitmap(local.OriginalString);
                    }
                }
                image = value;
            }
        }

        [JsonProperty(PropertyName = "zoneTypes")]
        public ObservableCollection<ZoneTypeWithReasonsModel> ZoneTypes { get; set; }

        /// <summary>
        /// If defaultType is omitted or null in the JSON, the value stays 0.
        /// </summary>
        [JsonProperty(PropertyName = "defaultType", NullValueHandling = NullValueHandling.Ignore)]
        public int DefaultType { get; set; }

        [JsonIgnore]
        public Bitmap? ImageBitmap { get; set; }
    }
}
