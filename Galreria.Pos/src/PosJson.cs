/*
 * Converts POS contracts to and from JSON with one shared set of settings: null properties are
 * dropped and enums are written as names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Galreria.Pos
{
    public static class PosJson
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new StringEnumConverter() }
        };

        public static string Serialize(object value, bool indented = true)
        {
            // The indented flag overrides the settings' Formatting, so false gives single-line
            // output.
            return JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None, Settings);
        }

        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, Settings);
        }
    }
}
