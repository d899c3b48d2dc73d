using Newtonsoft.Json;

// RequestService пишет Directory.X и Configs.X: пространства имён вложены в ArmCross.Services.RequestService,
// чтобы не заслонять System.IO.Directory в остальных файлах
namespace ArmCross.Services.RequestService.Directory
{
    /// <summary> {"lang_id"} </summary>
    public class LangId
    {
        [JsonProperty("lang_id")] public int Id { get; set; }

        public LangId(int id) => Id = id;
    }

    /// <summary> LANG_RESOURCE_GET/DEL {"lang_id", "code"} </summary>
    public class LangResourceGetRequest : LangId
    {
        [JsonProperty("code")] public string Code { get; set; }

        public LangResourceGetRequest(int langId, string code) : base(langId) => Code = code;
    }

    /// <summary> LANG_RESOURCE_SET {"lang_id", "code", "value"} </summary>
    public class LangResourceSetRequest : LangResourceGetRequest
    {
        [JsonProperty("value")] public string Value { get; set; }

        public LangResourceSetRequest(int langId, string code, string value) : base(langId, code) => Value = value;
    }

    /// <summary> DIRECTORY_TYPE_DEL {"code"} </summary>
    public class DirectoryTypeDeleteRequest
    {
        [JsonProperty("code")] public string Code { get; set; }

        public DirectoryTypeDeleteRequest(string code) => Code = code;
    }

    /// <summary> DIRECTORY_TYPE_ADD {"code", "value"} </summary>
    public class DirectoryTypeAddRequest : DirectoryTypeDeleteRequest
    {
        [JsonProperty("value")] public string Value { get; set; }

        public DirectoryTypeAddRequest(string code, string value) : base(code) => Value = value;
    }

    /// <summary> DIRECTORY_ALL {"lang", "type"} (0 - все) </summary>
    public class DirectoryResourcesRequest
    {
        [JsonProperty("lang")] public uint Lang { get; set; }
        [JsonProperty("type")] public uint Type { get; set; }

        public DirectoryResourcesRequest(uint lang, uint type)
        {
            Lang = lang;
            Type = type;
        }
    }

    /// <summary> DIRECTORY_RES_DEL {"type", "code"} </summary>
    public class DirectoryResourcesDelRequest
    {
        [JsonProperty("type")] public long Type { get; set; }
        [JsonProperty("code")] public string Code { get; set; }

        public DirectoryResourcesDelRequest(long type, string code)
        {
            Type = type;
            Code = code;
        }
    }

    /// <summary> DIRECTORY_RES_SET {"type", "lang", "code", "val"} </summary>
    public class DirectoryResourcesSetRequest : DirectoryResourcesDelRequest
    {
        [JsonProperty("lang")] public int Lang { get; set; }
        [JsonProperty("val")] public string Val { get; set; }

        public DirectoryResourcesSetRequest(uint type, int lang, string code, string val) : base(type, code)
        {
            Lang = lang;
            Val = val;
        }
    }
}

namespace ArmCross.Services.RequestService.Configs
{
    /// <summary> OPERATOR_DATA_GET/DEL {"name"} </summary>
    public class NameSchema
    {
        [JsonProperty("name")] public string Name { get; set; }

        public NameSchema(string name) => Name = name;
    }

    /// <summary> OPERATOR_DATA_SET {"name", "value"} </summary>
    public class NameValurSchema : NameSchema
    {
        [JsonProperty("value")] public string Value { get; set; }

        public NameValurSchema(string name, string value) : base(name) => Value = value;
    }
}
