using System.Text.Encodings.Web;
using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace VelraTro.Json
{
    /// <summary>
    /// The one JSON shape of Web API replies, for System.Text.Json and for Newtonsoft: camel-case names,
    /// dictionary keys as they are, non-ASCII text unescaped.
    /// </summary>
    public static class Constant
    {
        public static JsonSerializerOptions WebApiSerializerOptions { get; } = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        public static JsonSerializerSettings WebApiSerializerSettings { get; } = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() }
        };
    }
}
