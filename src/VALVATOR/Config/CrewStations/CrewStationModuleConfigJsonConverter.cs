/*
 * Converts crew station modules to and from JSON, turning the nested settings object into compact
 * text when reading and parsing that text back into an object when writing.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VALVATOR.Config.CrewStations
{
    /// <summary>
    /// Reads and writes a CrewStationModuleConfig as { "id", "label", "customIconPath", "settings": { ... } },
    /// keeping the module's settings object as JSON text in the config.
    /// </summary>
    public class CrewStationModuleConfigJsonConverter : JsonConverter<CrewStationModuleConfig>
    {
        private const string SettingsProperty = "settings";

        public override CrewStationModuleConfig ReadJson(JsonReader reader, Type objectType,
            CrewStationModuleConfig existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // A JSON null yields a null module rather than an empty one.
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var json = JObject.Load(reader);
            var settings = json[SettingsProperty];
            // Only an object with at least one property counts, so an empty {}, an array or a
            // string leaves settingsJson empty and HasSettings false for that module.
            var hasSettings = settings is JObject { HasValues: true };

            return new CrewStationModuleConfig
            {
                id = (string)json["id"] ?? string.Empty,
                label = (string)json["label"] ?? string.Empty,
                customIconPath = (string)json["customIconPath"] ?? string.Empty,
                settingsJson = hasSettings ? settings.ToString(Formatting.None) : string.Empty
            };
        }

        public override void WriteJson(JsonWriter writer, CrewStationModuleConfig value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            var json = new JObject
            {
                ["id"] = value.id,
                ["label"] = value.label,
                ["customIconPath"] = value.customIconPath
            };

            if (value.HasSettings())
            {
                // Parsing writes the settings as a nested object rather than a quoted string;
                // settingsJson that is not valid JSON makes JToken.Parse throw here.
                json[SettingsProperty] = JToken.Parse(value.settingsJson);
            }

            json.WriteTo(writer);
        }
    }
}
