/*
 * Keeps a weapon registry keyed by id. Awake subscribes to requests before Start loads, so
 * requests arriving in between are queued by id. LoadWeapons reads every JSON file under the
 * content pack's weapon folder synchronously into the dictionary and logs missing labels or
 * styles. Its finally block then marks loading done and answers the queue. Each answer is a new
 * Weapon, or null when the id has no config or no style.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AYellowpaper.SerializedCollections;
using deVoid.Utils;
using VALVATOR.Config;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.Weapons
{
    /// <summary>
    /// The weapon registry: loads the weapon configs of the content pack and answers
    /// <see cref="RequestWeaponSignal"/> (ship launchers, NPC weapons, helm guidance) with a new
    /// <see cref="Weapon"/> of that config and its style (set here in the editor, by weapon id),
    /// so that each holder keeps its own cooldown.
    /// </summary>
    public class WeaponLoader : MonoBehaviour
    {
        /// <summary>
        /// A weapon whose id has no style here is answered with null, even if its config loaded.
        /// </summary>
        [SerializeField] private SerializedDictionary<string, WeaponStyle> styles = new();
        
        [Space(10)]
        [SerializeField] private SerializedDictionary<string, WeaponConfig> weapons = new();
        
        /// <summary>
        /// The folder under the content pack that is searched recursively for weapon JSON files.
        /// </summary>
        private const string ResourcesSubdirectory = "Weapons";
        
        /// <summary>
        /// Callbacks waiting for loading to finish, grouped by weapon id.
        /// </summary>
        private readonly Dictionary<string, List<Action<Weapon>>> _pendingRequests = new();
        
        private bool _weaponsLoaded;
        
        private void Awake()
        {
            Signals.Get<RequestWeaponSignal>().AddListener(OnWeaponRequested);
        }
        
        private void OnDestroy()
        {
            Signals.Get<RequestWeaponSignal>().RemoveListener(OnWeaponRequested);
        }
        
        private void Start()
        {
            LoadWeapons();
        }
        
        private void OnWeaponRequested(string weaponId, Action<Weapon> callback)
        {
            // Null or empty ids are never queued. They go straight to ResolveWeaponRequest, which
            // logs them and answers null.
            if (!_weaponsLoaded && !string.IsNullOrEmpty(weaponId))
            {
                if (_pendingRequests.TryGetValue(weaponId, out var callbacks))
                {
                    callbacks.Add(callback);
                }
                else
                {
                    _pendingRequests[weaponId] = new List<Action<Weapon>> { callback };
                }
            }
            else
            {
                ResolveWeaponRequest(weaponId, callback);
            }
        }
        
        /// <summary>
        /// The config is checked first and then the style, and either failure logs and answers
        /// null. A new Weapon per call keeps each holder's cooldown separate.
        /// </summary>
        private void ResolveWeaponRequest(string weaponId, Action<Weapon> callback)
        {
            if (string.IsNullOrEmpty(weaponId) || !weapons.TryGetValue(weaponId, out var config))
            {
                Debug.LogError($"[WeaponLoader] Unsupported weapon: {weaponId}.");
                callback?.Invoke(null);
                return;
            }
            
            if (!styles.TryGetValue(weaponId, out var style))
            {
                Debug.LogError($"[WeaponLoader] Weapon '{weaponId}' has no style.");
                callback?.Invoke(null);
                return;
            }
            
            callback?.Invoke(new Weapon(config, style));
        }
        
        // Read at once, on the main thread: the ship's weapon system asks for its launchers' weapons as it starts and reads
        // the answer straight away.
        private void LoadWeapons()
        {
            var baseFolder = Path.Combine(ConfigManager.ContentPackPath, ResourcesSubdirectory);
            
            try
            {
                // If the folder is missing, GetFiles throws. The catch logs it, and the finally
                // block still answers queued requests, with null unless inspector entries exist.
                var filePaths = Directory.GetFiles(baseFolder, "*.json", SearchOption.AllDirectories);
                
                foreach (var path in filePaths)
                {
                    // A file that cannot be read, cannot be parsed or has no id is logged and
                    // skipped, and the other files still load.
                    if (!FileUtilities.TryReadFromFile(path, out var json))
                    {
                        Debug.LogError($"[WeaponLoader] Failed to read weapon data from file: {path}.");
                        continue;
                    }
                    
                    if (!JsonHelper.TryDeserializeObject<WeaponConfig>(json, out var weapon))
                    {
                        Debug.LogError($"[WeaponLoader] Failed to parse weapon data from file: {path}.");
                        continue;
                    }
                    
                    if (string.IsNullOrEmpty(weapon.id))
                    {
                        Debug.LogError($"[WeaponLoader] Weapon '{weapon.label}' has no ID: {path}.");
                        continue;
                    }
                    
                    // When two files share an id, whichever is read last wins.
                    weapons[weapon.id] = weapon;
                }
                
                // Validation only logs; weapons missing a label or style stay in the dictionary.
                ValidateWeapons();
            }
            catch (Exception e)
            {
                Debug.LogError($"[WeaponLoader] Failed to load weapons from '{baseFolder}'. Exception: {e.Message}");
            }
            finally
            {
                // Set the flag to true so future requests are resolved immediately.
                _weaponsLoaded = true;
                
                // Resolve any pending requests.
                FlushPendingRequests();
            }
        }
        
        private void ValidateWeapons()
        {
            foreach (var (weaponId, weapon) in weapons)
            {
                if (string.IsNullOrEmpty(weapon.label))
                    Debug.LogError($"[WeaponLoader] Weapon '{weaponId}' has no label.");
                
                // Without a style, every request for this id will be answered with null.
                if (!styles.ContainsKey(weaponId))
                    Debug.LogError($"[WeaponLoader] Weapon '{weaponId}' has no style.");
            }
        }
        
        /// <summary>
        /// Answers every queued callback, then clears the queue.
        /// </summary>
        private void FlushPendingRequests()
        {
            if (_pendingRequests.Count == 0)
                return;
            
            foreach (var (weaponId, callbacks) in _pendingRequests)
            {
                foreach (var callback in callbacks)
                {
                    ResolveWeaponRequest(weaponId, callback);
                }
            }
            
            _pendingRequests.Clear();
        }
    }
}
