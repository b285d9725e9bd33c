using System.Text.Json;

namespace VelraTro.Json
{
    public static class JsonExtensions
    {
        /// <summary>
        /// The value, by its runtime type, as JSON text.
        /// </summary>
        public static string ToString(this object value, JsonSerializerOptions options) => JsonSerializer.Serialize(value, options);
    }
}
