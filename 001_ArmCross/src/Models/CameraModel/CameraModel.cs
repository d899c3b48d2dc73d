/*
 * Plain JSON shapes for video cameras and their binding to a device section zone, with no change
 * notification. A camera id is a string, and a relation ties that string to the device, section
 * and zone numbers. The delete record names the same three numbers without a camera, and relation
 * packets can be read either as one object or as an item list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ArmCross.Models.CameraModel
{
    /// <summary>
    /// Камера из списка видеосервиса
    /// </summary>
    public class CameraModel
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Привязка камеры к зоне (IV_BIND_CAM, IV_GET_RELATIONS), ключи как у запроса IV_BIND_CAM
    /// </summary>
    public class CameraRelationModel
    {
        [JsonProperty("device_id")]
        public uint DeviceId { get; set; }

        [JsonProperty("section_id")]
        public uint SectionId { get; set; }

        [JsonProperty("zone_id")]
        public uint ZoneId { get; set; }

        /// <summary>
        /// The C# name differs from the JSON key: the value travels as "camera" and is a string,
        /// the same type as CameraModel.Id.
        /// </summary>
        [JsonProperty("camera")]
        public string CameraId { get; set; }

        public static CameraRelationModel ParseModel(string packet) => DozorResponseModel<CameraRelationModel>.ParseModel(packet);

        public static List<CameraRelationModel> ParseModels(string packet) => DozorDataItems<CameraRelationModel>.ParseModels(packet);
    }

    /// <summary>
    /// Удалённая привязка камеры (IV_DEL_RELATION)
    /// </summary>
    public class CameraDeleteRelationModel
    {
        [JsonProperty("device_id")]
        public uint DeviceId { get; set; }

        [JsonProperty("section_id")]
        public uint SectionId { get; set; }

        [JsonProperty("zone_id")]
        public uint ZoneId { get; set; }

        public static CameraDeleteRelationModel ParseModel(string packet) => DozorResponseModel<CameraDeleteRelationModel>.ParseModel(packet);
    }
}
