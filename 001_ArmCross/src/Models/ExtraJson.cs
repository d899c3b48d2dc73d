/*
 * Reads and writes single keys of a JSON object kept as text, treating blank or unparsable text as
 * an empty object.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ArmCross.Models
{
    /// <summary>
    /// Values kept inside an entity's "extra" JSON string
    /// </summary>
    static class ExtraJson
    {
        public static T Get<T>(string extra, string key)
        {
            JToken value = Parse(extra)[key];
            // A missing key or a JSON null gives default(T).
            return value == null || value.Type == JTokenType.Null ? default : value.ToObject<T>();
        }

        public static string Set(string extra, string key, JToken value)
        {
            JObject obj = Parse(extra);
            obj[key] = value;
            // Returns compact text; with malformed input the old content is replaced by an object
            // holding only this key.
            return obj.ToString(Formatting.None);
        }

        private static JObject Parse(string extra)
        {
            try
            {
                return string.IsNullOrWhiteSpace(extra) ? new JObject() : JObject.Parse(extra);
            }
            catch (JsonException)
            {
                return new JObject();
            }
        }
    }
}
