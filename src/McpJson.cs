using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quaratia.McpServer
{
    /// <summary>
    /// The JSON form shared by the tools, the doc API and the discovery file: camelCase keys,
    /// null members left out, and text (names in any language, quotes) written as it is.
    /// </summary>
    public static class McpJson
    {
        private static readonly JsonSerializerOptions OPTIONS = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        public static string Serialize<T>(T value)
        {
            return JsonSerializer.Serialize(value, OPTIONS);
        }

        public static T Deserialize<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, OPTIONS);
        }
    }
}
