// Stand-in for UnityEngine.PlayerPrefs (Unity engine): values in memory, saved as JSON under Application.persistentDataPath.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static partial class PlayerPrefs
    {
        private static Dictionary<string, object> s_Values;
        private static string s_LoadedFrom;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        // The values, loaded from the file on first use (and again when the data root changed).
        private static Dictionary<string, object> Values
        {
            get
            {
                var path = FilePath;
                // When Application.persistentDataPath changes, values that were set but not saved
                // are dropped and the file under the new path is loaded; Unity keeps its
                // preferences apart from that path.
                if (s_Values != null && s_LoadedFrom == path)
                {
                    return s_Values;
                }
                s_Values = new Dictionary<string, object>();
                s_LoadedFrom = path;
                if (File.Exists(path))
                {
                    try
                    {
                        foreach (var p in JObject.Parse(File.ReadAllText(path)).Properties())
                        {
                            var v = p.Value;
                            s_Values[p.Name] = v.Type == JTokenType.Integer ? (object)v.Value<int>()
                                : v.Type == JTokenType.Float ? v.Value<float>()
                                : v.Value<string>();
                        }
                    }
                    catch (JsonException e)
                    {
                        Debug.LogWarning("PlayerPrefs: could not read " + path + ": " + e.Message);
                    }
                }
                return s_Values;
            }
        }

        internal static void Unload()
        {
            s_Values = null;
            s_LoadedFrom = null;
        }

        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetString(string key, string value) => Values[key] = value ?? "";
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);

        public static void Save()
        {
            var obj = new JObject();
            foreach (var pair in Values)
            {
                obj[pair.Key] = pair.Value is float f ? new JValue((double)f) : JToken.FromObject(pair.Value);
            }
            File.WriteAllText(FilePath, obj.ToString(Formatting.Indented));
        }
    }
}
