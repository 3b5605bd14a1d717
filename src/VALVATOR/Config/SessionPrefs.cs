/*
 * In-memory key-value store reached through static getters and setters, with one dictionary per
 * value type on a single component. Awake records the component as the static instance, so every
 * static call needs that Awake to have run first; before then Instance is null and the calls
 * throw. Values live only in the dictionaries, and nothing here writes them to disk.
 */
using AYellowpaper.SerializedCollections;
using System.Collections.Generic;
using EditorAttributes;
using UnityEngine;

namespace VALVATOR.Config
{
    public class SessionPrefs : MonoBehaviour
    {
        /// <summary>
        /// Each type has its own dictionary, so the same key used with SetInt and with GetString
        /// refers to two separate entries.
        /// </summary>
        [SerializeField, ReadOnly]
        private SerializedDictionary<string, string> stringDict = new();
        [SerializeField, ReadOnly]
        private SerializedDictionary<string, int> intDict = new();
        [SerializeField, ReadOnly]
        private SerializedDictionary<string, float> floatDict = new();
        [SerializeField, ReadOnly]
        private SerializedDictionary<string, bool> boolDict = new();

        private static SessionPrefs Instance { get; set; }

        private void Awake()
        {
            // A later Awake on another SessionPrefs replaces this one, and all static calls then
            // use that object's dictionaries.
            Instance = this;
        }

        #region Setters

        public static void SetString(string key, string value)
        {
            // Indexer assignment adds a new key or overwrites an existing one.
            Instance.stringDict[key] = value;
        }

        public static void SetInt(string key, int value)
        {
            Instance.intDict[key] = value;
        }

        public static void SetFloat(string key, float value)
        {
            Instance.floatDict[key] = value;
        }

        public static void SetBool(string key, bool value)
        {
            Instance.boolDict[key] = value;
        }

        #endregion

        #region Getters

        public static string GetString(string key, string defaultValue)
        {
            return Instance.stringDict.GetValueOrDefault(key, defaultValue);
        }

        public static int GetInt(string key, int defaultValue)
        {
            return Instance.intDict.GetValueOrDefault(key, defaultValue);
        }

        public static float GetFloat(string key, float defaultValue)
        {
            return Instance.floatDict.GetValueOrDefault(key, defaultValue);
        }

        public static bool GetBool(string key, bool defaultValue)
        {
            return Instance.boolDict.GetValueOrDefault(key, defaultValue);
        }

        #endregion
    }
}
