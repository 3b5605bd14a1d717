// Stand-in for UnityEngine.AddressableAssets.Addressables: content catalogs read from disk (JSON), assets looked up by key in the loaded catalogs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.AddressableAssets
{
    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(object key, Type type) : base($"No Addressables location for key '{key}' of type {type.Name}.")
        {
            Key = key;
            Type = type;
        }

        public object Key { get; }
        public Type Type { get; }
    }

    public static partial class Addressables
    {
        private static readonly List<IResourceLocator> Locators = new List<IResourceLocator>();
        private static readonly Dictionary<string, Object> Prefabs = new Dictionary<string, Object>();

        // Reads a catalog JSON (Unity's m_InternalIds / m_KeyDataString): its keys become loadable.
        public static AsyncOperationHandle<IResourceLocator> LoadContentCatalogAsync(string catalogPath, string providerSuffix = null) =>
            LoadContentCatalogAsync(catalogPath, false, providerSuffix);

        public static AsyncOperationHandle<IResourceLocator> LoadContentCatalogAsync(string catalogPath, bool autoReleaseHandle, string providerSuffix = null)
        {
            return new AsyncOperationHandle<IResourceLocator>(new ResourceOperation<IResourceLocator>(() =>
            {
                string path = catalogPath != null && Uri.TryCreate(catalogPath, UriKind.Absolute, out Uri uri) && uri.IsFile ? uri.LocalPath : catalogPath;
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    throw new FileNotFoundException("Unable to load content catalog: " + catalogPath);
                }
                ResourceLocationMap map = ResourceLocationMap.Read(path, providerSuffix);
                lock (Locators)
                {
                    Locators.Add(map);
                }
                return map;
            }));
        }

        // A key listed by a loaded catalog gives a prefab named after the key (the bundle's content is not read here).
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            return new AsyncOperationHandle<TObject>(new ResourceOperation<TObject>(() =>
            {
                if (!TryLocate(key, out IResourceLocation location))
                {
                    throw new InvalidKeyException(key, typeof(TObject));
                }
                // Only GameObject is served, and any other TObject fails with InvalidKeyException,
                // while Addressables loads assets of any type listed in its catalogs.
                if (typeof(TObject) != typeof(GameObject))
                {
                    throw new InvalidKeyException(key, typeof(TObject));
                }
                lock (Prefabs)
                {
                    if (!Prefabs.TryGetValue(location.PrimaryKey, out Object prefab) || prefab == null)
                    {
                        prefab = EngineLoop.BuildPrefab(location.PrimaryKey, _ => { });
                        Prefabs[location.PrimaryKey] = prefab;
                    }
                    return (TObject)(object)prefab;
                }
            }));
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle)
        {
            if (!handle.IsValid())
            {
                throw new Exception("Addressables.Release was called on an invalid operation handle.");
            }
            // Only flags the handle, so the cached prefab stays in Prefabs, whereas Addressables
            // drops a reference and unloads the asset once none remain.
            handle.Operation.Released = true;
        }

        private static bool TryLocate(object key, out IResourceLocation location)
        {
            lock (Locators)
            {
                foreach (IResourceLocator locator in Locators)
                {
                    if (locator.Locate(key, typeof(object), out IList<IResourceLocation> found) && found.Count > 0)
                    {
                        location = found[0];
                        return true;
                    }
                }
            }
            location = null;
            return false;
        }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        string LocatorId { get; }
        IEnumerable<object> Keys { get; }
        bool Locate(object key, Type type, out IList<IResourceLocation> locations);
    }

    public partial class ResourceLocationMap : IResourceLocator
    {
        private readonly Dictionary<string, IResourceLocation> _byKey = new Dictionary<string, IResourceLocation>(StringComparer.Ordinal);

        public ResourceLocationMap(string id)
        {
            LocatorId = id;
        }

        public string LocatorId { get; }
        public IEnumerable<object> Keys => new List<object>(_byKey.Keys);

        public bool Locate(object key, Type type, out IList<IResourceLocation> locations)
        {
            // Only string keys can match and the type argument is ignored, while Addressables also
            // locates non-string keys and filters the locations by resource type.
            if (key is string text && _byKey.TryGetValue(text, out IResourceLocation location))
            {
                locations = new List<IResourceLocation> { location };
                return true;
            }
            locations = null;
            return false;
        }

        internal void Add(string key, string internalId)
        {
            if (!string.IsNullOrEmpty(key) && !_byKey.ContainsKey(key))
            {
                _byKey[key] = new ResourceLocationBase(key, internalId ?? key);
            }
        }

        // Keys: the string keys in m_KeyDataString (Unity's binary key list), plus each asset id in m_InternalIds and its file name.
        internal static ResourceLocationMap Read(string path, string suffix)
        {
            JObject json = JObject.Parse(File.ReadAllText(path));
            ResourceLocationMap map = new ResourceLocationMap(json.Value<string>("m_LocatorId") ?? "AddressablesMainContentCatalog" + suffix);
            if (json["m_InternalIds"] is JArray ids)
            {
                foreach (JToken token in ids)
                {
                    string id = token.ToString();
                    if (id.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    map.Add(id, id);
                    // The file name without extension also becomes a key here, whereas in
                    // Addressables the keys come from the catalog's key data and not from the
                    // internal ids.
                    map.Add(Path.GetFileNameWithoutExtension(id), id);
                }
            }
            string keyData = json.Value<string>("m_KeyDataString");
            if (!string.IsNullOrEmpty(keyData))
            {
                byte[] bytes = Convert.FromBase64String(keyData);
                int count = bytes.Length >= 4 ? BitConverter.ToInt32(bytes, 0) : 0;
                int pos = 4;
                for (int i = 0; i < count && pos + 5 <= bytes.Length; i++)
                {
                    byte kind = bytes[pos];
                    int length = BitConverter.ToInt32(bytes, pos + 1);
                    if ((kind != 0 && kind != 1) || length < 0 || pos + 5 + length > bytes.Length)
                    {
                        // Stops at the first key of another kind, so any string keys after it are
                        // not loaded, while Addressables reads keys of every kind.
                        break; // only string keys are read
                    }
                    string key = kind == 0 ? Encoding.ASCII.GetString(bytes, pos + 5, length) : Encoding.Unicode.GetString(bytes, pos + 5, length);
                    if (!key.EndsWith(".bundle", StringComparison.OrdinalIgnoreCase))
                    {
                        map.Add(key, key);
                    }
                    pos += 5 + length;
                }
            }
            return map;
        }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
        string PrimaryKey { get; }
        Type ResourceType { get; }
    }

    public partial class ResourceLocationBase : IResourceLocation
    {
        public ResourceLocationBase(string name, string id)
        {
            PrimaryKey = name;
            InternalId = id;
        }

        public string InternalId { get; }
        public string PrimaryKey { get; }
        /// <summary>
        /// Always Object here, while in Addressables a location's resource type comes from its
        /// catalog entry.
        /// </summary>
        public Type ResourceType => typeof(Object);
    }
}
