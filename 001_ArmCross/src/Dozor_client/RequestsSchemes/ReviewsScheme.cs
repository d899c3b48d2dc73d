/*
 * Request bodies for review operations: ReviewOpenSchema and ReviewHistorySchema add keys to the
 * device_id base, and ReviewCloseWithSquadSchema adds squad_id to the close body.
 */
using Newtonsoft.Json;

namespace Dozor.Client.ReviewsScheme
{
    /// <summary> REVIEWS {"device_id"} </summary>
    public class ReviewsSchema
    {
        [JsonProperty("device_id")] public int DeviceId { get; set; }

        /// <summary>
        /// device_id is a signed int here, unlike the uint device_id in DeviceIdSchema.
        /// </summary>
        public ReviewsSchema(int deviceId) => DeviceId = deviceId;
    }

    /// <summary> REVIEW_OPEN {"device_id", "comment"} </summary>
    public class ReviewOpenSchema : ReviewsSchema
    {
        [JsonProperty("comment")] public string Comment { get; set; }

        public ReviewOpenSchema(int deviceId, string comment) : base(deviceId) => Comment = comment;
    }

    /// <summary> REVIEW_HIST {"device_id", "time"} </summary>
    public class ReviewHistorySchema : ReviewsSchema
    {
        /// <summary>
        /// A plain int; the shown code does not give its unit.
        /// </summary>
        [JsonProperty("time")] public int Time { get; set; }

        public ReviewHistorySchema(int deviceId, int time) : base(deviceId) => Time = time;
    }

    /// <summary> REVIEW_CLOSE {"review_id", "level", "comment"} </summary>
    public class ReviewCloseSchema
    {
        [JsonProperty("review_id")] public int ReviewId { get; set; }
        [JsonProperty("level")] public int Level { get; set; }
        [JsonProperty("comment")] public string Comment { get; set; }

        public ReviewCloseSchema(int reviewId, int level, string comment)
        {
            ReviewId = reviewId;
            Level = level;
            Comment = comment;
        }
    }

    /// <summary> REVIEW_CLOSE {"review_id", "level", "comment", "squad_id"} </summary>
    public class ReviewCloseWithSquadSchema : ReviewCloseSchema
    {
        [JsonProperty("squad_id")] public int SquadId { get; set; }

        /// <summary>
        /// The base constructor fills review_id, level and comment before squad_id is set.
        /// </summary>
        public ReviewCloseWithSquadSchema(int reviewId, int level, string comment, int squadId) : base(reviewId, level, comment) => SquadId = squadId;
    }
}
