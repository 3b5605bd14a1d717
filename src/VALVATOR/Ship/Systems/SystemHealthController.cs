/*
 * Tracks the health of each ship system for one spawned object in a synced float dictionary,
 * applying random wear, weighted damage and repairs, and raising HUD alert cues on heavy drops or
 * finished repairs. Initialize must run first: it fills the dictionary from supportedSystems and
 * the config, then starts a wear loop that lasts until the component is destroyed. Random damage
 * and repair choose a target by weights that favour exposed or reinforced systems. Each health
 * change ends in SetSystemHealth, which clamps values to 0–100. Signals let other code query a
 * system's health and add or remove the Stealth entry, and the save and load methods copy the
 * dictionary to and from RepairsSaveData.
 */
using System.Threading;
using AYellowpaper.SerializedCollections;
using Cysharp.Threading.Tasks;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Networking;
using VALVATOR.Scripting;
using VALVATOR.Setup;
using UnityEngine;
using deVoid.Utils;
using Template.Scripts.Utilities;

using System.Collections.Generic;

namespace VALVATOR.Ship.Systems
{
  public class SystemHealthController : MonoBehaviour
  {
    [Space(10)]
    /**
     * WARNING: This is a sensitive list as this only 'registers' if the dictionary has the named system.
     * */
    [SerializeField] private List<string> reinforcedSystems = new List<string>();
    [SerializeField] private List<string> exposedSystems = new List<string>();
    /// <summary>
    /// For random damage, an exposed system's weight is multiplied by this; for repairs it is
    /// divided. With 4, an exposed system is four times as likely as a plain one to take a wear
    /// hit.
    /// </summary>
    [SerializeField] private float exposedWeightMultiplier = 4f;
    /// <summary>
    /// Reinforced systems get their damage weight divided and their repair weight multiplied by
    /// this. Random damage that lands on them is also divided by it, so 4 turns a 10-point hit into
    /// 2.5.
    /// </summary>
    [SerializeField] private float reinforcedWeightMultiplier = 4f;
    [SerializeField] private SpawnedObject spawnedObject;
    public SpawnedObject SpawnedObject => spawnedObject;
    [SerializeField] private SyncDictionaryFloat healthDictionary;
    public List<string> ReinforcedSystems => reinforcedSystems;
    public List<string> ExposedSystems => exposedSystems;
    [SerializeField] private List<string> supportedSystems;

    private SystemsConfig _systemConfig;

    /// <summary>
    /// One cooldown shared by both alert types; an alert within a second of the last one is
    /// dropped, but the health value is still written.
    /// </summary>
    private float _lastEventHudTime;
    private const float EventHudCooldownTime = 1f;
    private const float DefaultInitialHealth = 75f;
    public const float MaxSystemHealth = 100f;
    public const float SystemOfflinePercentThreshold = .25f;

    /// <summary>
    /// Listeners are added before Initialize, so a stealth signal arriving early hits the
    /// null-config guard in OnStealthInstalledChanged and is ignored.
    /// </summary>
    private void Awake()
    {
      Signals.Get<HasStealthChangedSignal>().AddListener(OnStealthInstalledChanged);
      Signals.Get<RequestSystemHealthSignal>().AddListener(OnSystemHealthRequested);
    }

    private void OnDestroy()
    {
      Signals.Get<HasStealthChangedSignal>().RemoveListener(OnStealthInstalledChanged);
      Signals.Get<RequestSystemHealthSignal>().RemoveListener(OnSystemHealthRequested);
    }

    internal void Initialize(SystemsConfig systemsConfig)
    {
      // Must be set before InitializeSystems and the wear loop, since both read it.
      _systemConfig = systemsConfig;
      InitializeSystems();
      WearAndTearAsync().Forget();
    }

    private void InitializeSystems()
    {
      //* Set defaults for all 'supported' systems
      foreach (string key in supportedSystems)
      {
        // Every supported system starts at 75. The config loop below overwrites only ids that are
        // also supported, so config entries for other ids are ignored.
        healthDictionary.Add(key, DefaultInitialHealth);
      }

      //* Set initial health for supported systems
      foreach (var systemConfig in _systemConfig.systems)
      {
        if (!supportedSystems.Contains(systemConfig.id))
        {
          continue;
        }

        healthDictionary.Set(systemConfig.id, systemConfig.initialHealth);
      }
    }

    private async UniTaskVoid WearAndTearAsync()
    {
      CancellationToken token = this.GetCancellationTokenOnDestroy();

      while (!token.IsCancellationRequested)
      {
        // The int overload of Random.Range excludes its max, so the bounds are truncated and a min
        // of 30 with a max of 60 waits 30–59 whole seconds, converted to milliseconds. Cancelling
        // on destroy ends the wait and the loop.
        await UniTask.Delay(Random.Range(
            (int)_systemConfig.automaticWearAndTear.minIntervalSeconds,
            (int)_systemConfig.automaticWearAndTear.maxIntervalSeconds) *
                            1000,
          false,
          PlayerLoopTiming.Update,
          token);

        // While time is stopped the wait still elapses, but no damage is applied before the next
        // wait.
        if (!TimeState.TimeRunning) continue;
        // Damage is likewise a whole number from min up to max minus one.
        float delta = Random.Range((int)_systemConfig.automaticWearAndTear.minDamage,
          (int)_systemConfig.automaticWearAndTear.maxDamage);
        ModifyRandomSystemHealth(-delta);
      }
    }

    internal void SetSystemHealth(string key, float value)
    {
      var newValue = Mathf.Clamp(value, 0f, MaxSystemHealth);
      // An absent key counts as 0. Creating an entry therefore never raises a damage alert, while
      // creating one at 100 raises a repairs alert.
      float previousValue = healthDictionary.TryGet(key, out var prev) ? prev : 0f;

      // The drop is measured after clamping: 80 to 45 (−35) alerts, but 20 with a −50 change
      // clamps to 0, a drop of only 20, and stays silent.
      if (newValue - previousValue < -30f && Time.time - _lastEventHudTime > EventHudCooldownTime)
      {
        _lastEventHudTime = Time.time;
        var formattedKey = TextUtility.InsertCamelCaseSpaces(key);
        Cue.CreateAndExecute(
          "Alerts.RegisterEvent",
          new { type = "Damage", value = $"Heavy Damage to {formattedKey}" },
          spawnedObject.Id
        );
      }
      else if (Mathf.Approximately(newValue, MaxSystemHealth) &&
               previousValue < MaxSystemHealth &&
               Time.time - _lastEventHudTime > EventHudCooldownTime)
      {
        _lastEventHudTime = Time.time;
        var formattedKey = TextUtility.InsertCamelCaseSpaces(key);
        Cue.CreateAndExecute(
          "Alerts.RegisterEvent",
          new { type = "Repairs", value = $"Repairs to {formattedKey} Complete" },
          spawnedObject.Id
        );
      }

      healthDictionary.Set(key, newValue);
    }

    internal void ModifySystemHealth(string key, float delta)
    {
      // Unknown keys are skipped, so unlike SetSystemHealth this never creates entries.
      if (!healthDictionary.TryGet(key, out float currentValue))
      {
        return;
      }

      var newValue = currentValue + delta;
      SetSystemHealth(key, newValue);
    }

    internal void ModifyRandomSystemHealth(float delta)
    {
      var allKeys = new List<string>(healthDictionary.Keys);

      //* No keys present
      if (allKeys.Count == 0)
      {
        return;
      }

      //* Filter candidate keys
      List<string> candidateKeys = new List<string>();
      foreach (var key in allKeys)
      {
        if (delta > 0f)
        {
          //* Repairing: pick systems below max health
          if (healthDictionary.TryGet(key, out var value) && value < MaxSystemHealth)
          {
            candidateKeys.Add(key);
          }
        }
        else if (delta < 0f)
        {
          //* Damaging: pick systems above zero health
          if (healthDictionary.TryGet(key, out var value) && value > 1f)
          {
            candidateKeys.Add(key);
          }
        }
      }

      //* Damage can't be handled return
      if (candidateKeys.Count == 0)
      {
        return;
      }

      //* Calculate weights
      var weights = new List<float>();
      foreach (var key in candidateKeys)
      {
        // Example with both multipliers at 4: for damage, plain, exposed and reinforced candidates
        // weigh 1, 4 and 0.25, a total of 5.25.
        float weight = 1f;

        if (delta < 0f)
        {
          //* Damaging
          if (exposedSystems.Contains(key))
          {
            weight *= exposedWeightMultiplier;
          }
          else if (reinforcedSystems.Contains(key))
          {
            weight /= reinforcedWeightMultiplier;
          }
        }
        else if (delta > 0f)
        {
          //* Repairing 
          if (reinforcedSystems.Contains(key))
          {
            weight *= reinforcedWeightMultiplier; //* Repair reinforced more
          }
          else if (exposedSystems.Contains(key))
          {
            weight /= exposedWeightMultiplier; //* Repair exposed less
          }
        }

        weights.Add(weight);
      }

      //* Sum of all weights
      var totalWeight = 0f;
      foreach (var w in weights)
        totalWeight += w;

      //* Get a random target within the weight
      var randomPoint = Random.Range(0f, totalWeight);
      var accumulatedWeight = 0f;
      var selectedKey = candidateKeys[0];

      for (int i = 0; i < candidateKeys.Count; i++)
      {
        accumulatedWeight += weights[i];
        if (randomPoint <= accumulatedWeight)
        {
          selectedKey = candidateKeys[i];
          break;
        }
      }

      //* Apply delta
      var modifiedDelta = delta;
      // Only damage is scaled down here; repair amounts reach reinforced systems unchanged.
      if (delta < 0f && reinforcedSystems.Contains(selectedKey))
      {
        modifiedDelta /= reinforcedWeightMultiplier;
      }

      ModifySystemHealth(selectedKey, modifiedDelta);
    }

    internal void ModifyAllSystemsHealth(float delta)
    {
      // The keys are copied because ModifySystemHealth writes to the dictionary during the loop.
      var key = new List<string>(healthDictionary.Keys);
      foreach (var system in key)
      {
        ModifySystemHealth(system, delta);
      }
    }

    public float GetHealthPercentForSystem(string key)
    {
      if (healthDictionary.TryGet(key, out float value))
      {
        return value / MaxSystemHealth;
      }

      // A missing key reads as full health here, while OnSystemHealthRequested reports it as not
      // found with 0.
      return 1f; // default to full health if not found
    }

    private void OnSystemHealthRequested(string id, System.Action<bool, float> callback)
    {
      if (healthDictionary.TryGet(id, out float value))
      {
        callback(true, value);
        return;
      }

      Debug.Log($"[SystemHealthController] System '{id}' not found.  Providing a 0 value.");
      callback(false, 0f);
    }

    internal string GetLowestHealthSystem()
    {
      string lowestKey = null;
      // Starting at the maximum means full-health systems are never returned. The method returns
      // null when every system is full or none exist, and ties keep the first key found.
      var lowestValue = MaxSystemHealth;

      foreach (var key in healthDictionary.Keys)
      {
        if (healthDictionary.TryGet(key, out float value))
        {
          if (value >= lowestValue) continue;
          lowestValue = value;
          lowestKey = key;
        }
      }

      return lowestKey;
    }

    internal string GetRandomDamagedSystem()
    {
      var damagedKeys = new List<string>();

      foreach (var key in healthDictionary.Keys)
      {
        if (healthDictionary.TryGet(key, out float value) && value < MaxSystemHealth)
        {
          damagedKeys.Add(key);
        }
      }

      if (damagedKeys.Count == 0)
        return null;

      // The int Range excludes its max, so the index is always valid.
      return damagedKeys[Random.Range(0, damagedKeys.Count)];
    }


    /// <summary>
    /// Setting a key reinforced clears its exposed flag, and clearing it adds nothing. Keys missing
    /// from the dictionary can be listed but affect nothing until that system exists.
    /// </summary>
    internal void SetSystemReinforced(string key, bool value)
    {
      if (value)
      {
        if (!reinforcedSystems.Contains(key))
        {
          reinforcedSystems.Add(key);
        }
        exposedSystems.Remove(key);
      }
      else
      {
        reinforcedSystems.Remove(key);
      }
    }

    internal void SetSystemExposed(string key, bool value)
    {
      if (value)
      {
        if (!exposedSystems.Contains(key))
        {
          exposedSystems.Add(key);
        }
        reinforcedSystems.Remove(key);
      }
      else
      {
        exposedSystems.Remove(key);
      }
    }

    /// <summary>
    /// Reacts only to its own object. Enabling overwrites any current Stealth health with the
    /// config value or 75; disabling removes the entry, so it is no longer damaged, repaired or
    /// saved.
    /// </summary>
    private void OnStealthInstalledChanged(int targetObjectId, bool value)
    {
      if (spawnedObject.Id != targetObjectId)
      {
        return;
      }

      if (_systemConfig == null || _systemConfig.systems == null)
      {
        return;
      }

      if (value)
      {
        // Try to ADD Stealth back
        var stealthSetting = _systemConfig.systems.Find(x => x.id == "Stealth");
        healthDictionary.Set("Stealth", stealthSetting != null ? stealthSetting.initialHealth : DefaultInitialHealth);
      }
      else
      {
        // Try to REMOVE Stealth
        healthDictionary.Remove("Stealth");
      }
    }


    internal void OnSaveRepairsDataRequested(System.Action<RepairsSaveData> callback)
    {
      var data = new RepairsSaveData();

      // Copies the current values into a fresh snapshot.
      foreach (string key in healthDictionary.Keys)
      {
        if (healthDictionary.TryGet(key, out var value))
        {
          data.systemHealth[key] = value;
        }
      }

      callback(data);
    }

    internal void OnLoadRepairsDataRequested(RepairsSaveData data, LoadSnapshotOptions options)
    {
      // Applied only for the player ship. Each value passes through SetSystemHealth, so it is
      // clamped, may raise alerts, and creates keys not yet present.
      if (!options.playerShip) return;
      foreach (KeyValuePair<string, float> entry in data.systemHealth)
      {
        SetSystemHealth(entry.Key, entry.Value);
      }
    }
  }
}
