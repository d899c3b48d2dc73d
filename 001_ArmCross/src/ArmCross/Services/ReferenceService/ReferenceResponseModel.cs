/*
 * JSON shapes for a reference reply: a named list of id and data entries. Type carries no JSON
 * attribute, and ReferenceService sets it from the owning task after deserializing.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ArmCross.Services.ReferenceService;

public class ReferenceResponseModel {
    [JsonProperty("name")]
    public string Name { get; set; }

    [JsonProperty("data")]
    public List<ReferenceDataModel> Data { get; set; }
}

public class ReferenceDataModel {
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("data")]
    public string Data { get; set; }

    public ReferenceType Type;
}
