/*
 * Generic JSON reply envelopes. IvideonResponseModel carries a success flag and a typed "result"
 * payload, and IvideonResponseDataModel wraps a list found under "items".
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ArmCross.Models.IvideonResponseModel
{
    public class IvideonResponseDataModel<T>
    {
        [JsonProperty("items")]
        public List<T> Items { get; set; }
    }

    public class IvideonResponseModel<T>
    {
        [JsonProperty(PropertyName = "result", NullValueHandling = NullValueHandling.Ignore)]
        public T Data { get; set; } 

        [JsonProperty(PropertyName = "success", NullValueHandling = NullValueHandling.Ignore)]
        public bool Success { get; set; }
    }
}
