/*
 * Every method builds fresh settings from CreateSettings, optionally with extra converters, and
 * then serializes, deserializes or converts a JObject. SerializeObject and DeserializeObject let
 * exceptions reach the caller, while the Try methods turn them into a warning and a false result.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Template.Scripts.Utilities
{
    /// <summary>
    /// All JSON of the game (cue payloads, config and content files, snapshots) goes through here,
    /// with one set of Newtonsoft settings. The Try* methods never throw: they log and return false.
    /// </summary>
    public static class JsonHelper
    {
        /// <summary>
        /// Builds a new settings object on each call, so converters passed to one call never carry
        /// over to another; null entries in the converter array are skipped.
        /// </summary>
        private static JsonSerializerSettings CreateSettings(JsonConverter[] converters)
        {
            var settings = new JsonSerializerSettings
            {
                // Unity types hold references back to themselves (transform.root, vector.normalized ...).
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                // Values from the JSON replace the defaults written in the class, as Unity's serializer does.
                ObjectCreationHandling = ObjectCreationHandling.Replace,
                Formatting = Formatting.Indented
            };

            if (converters != null)
            {
                foreach (var converter in converters)
                {
                    if (converter != null)
                    {
                        settings.Converters.Add(converter);
                    }
                }
            }

            return settings;
        }

        public static string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value, CreateSettings(null));
        }

        /// <summary>
        /// Unlike TryDeserializeObject, this throws on malformed text instead of returning false.
        /// </summary>
        public static T DeserializeObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, CreateSettings(null));
        }

        public static bool TrySerializeObject<T>(T value, out string json, params JsonConverter[] converters)
        {
            try
            {
                json = JsonConvert.SerializeObject(value, CreateSettings(converters));
                return true;
            }
            catch (Exception e)
            {
                // The warning names the type and the exception message but not the value itself.
                Debug.LogWarning($"[JsonHelper] Could not serialize {typeof(T).Name}: {e.Message}");
                json = null;
                return false;
            }
        }

        public static bool TryDeserializeObject<T>(string json, out T value, params JsonConverter[] converters)
        {
            value = default;

            // Null, empty or whitespace-only text fails at once, without a log entry.
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            try
            {
                value = JsonConvert.DeserializeObject<T>(json, CreateSettings(converters));
                // A payload that parses to null, such as the literal "null", also counts as a
                // failure.
                return value != null;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[JsonHelper] Could not deserialize {typeof(T).Name}: {e.Message}");
                value = default;
                return false;
            }
        }

        /// <summary>
        /// Extension form for JSON already parsed into a JObject, such as cue data; it takes no
        /// extra converters, only the shared settings.
        /// </summary>
        public static bool TryDeserializeObject<T>(this JObject json, out T value)
        {
            value = default;

            if (json == null)
            {
                return false;
            }

            try
            {
                value = json.ToObject<T>(JsonSerializer.Create(CreateSettings(null)));
                return value != null;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[JsonHelper] Could not read {typeof(T).Name} from cue data: {e.Message}");
                value = default;
                return false;
            }
        }
    }
}
