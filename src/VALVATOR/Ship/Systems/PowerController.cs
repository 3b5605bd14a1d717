using System.Collections.Generic;
using AYellowpaper.SerializedCollections;
using Cysharp.Threading.Tasks;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Saving;
using VALVATOR.Networking;
using VALVATOR.Scripting;
using VALVATOR.Ship.CrewStations;
using VALVATOR.Setup;
using EditorAttributes;
using deVoid.Utils;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.Ship.Systems
{
    public class PowerController : MonoBehaviour
    {
        [SerializeField] private IdentifiableObject spawnedObject;
        [SerializeField] private SystemHealthController systemHealthController;
        [SerializeField] private SyncDictionaryFloat powerDictionary;
        [SerializeField] private PowerState powerState;
        [SerializeField] private SerializedDictionary<string, string> systemDisplayNames = new();
        [SerializeField] private List<string> supportedSystems;
        [Space(10)]
        [SerializeField, Range(0, 100), ReadOnly] private float temperature = 0f;

        [Header("Blowout")]
        [SerializeField, ReadOnly] private bool blownOut = false;
        [SerializeField, ReadOnly] private float blowOutProgress = 0f;

        [Header("Autopilot Mode")]
        [SerializeField] private CrewStationState crewStationState;
        [SerializeField, ReadOnly] private bool moduleIsLoggedIn = false;

        private PowerConfig _powerSettings;
        private SystemsConfig _systemConfig;

        private float _lastEventHudTime;

        private const int UpdateTemperatureInterval = 1;
        private const int SlowUpdateInterval = 1000; // 1 Second
        private const int SlowUpdateFrameStagger = 37; // small prime to spread load
        private const string ModuleId = "Reactor";
        
        public const float MaxSystemPower = 100f;
        public const float SystemOfflinePercentThreshold = 0.25f;
        private const string ReactorSystemId = "Reactor";
        private const float DefaultInitialPower = 50f;
        private const float BlowoutMinDamage = 30f;
        private const float BlowoutMaxDamage = 50f;
        private const float EventHudCooldownTime = 1f;

        private void Awake()
        {
            Signals.Get<HasStealthChangedSignal>().AddListener(OnStealthInstalledChanged);
            Signals.Get<StealthLabelChangedSignal>().AddListener(OnStealthLabelChanged);
            Signals.Get<HyperdriveLabelChangedSignal>().AddListener(OnHyperdriveLabelChanged);
            Signals.Get<RequestSystemPowerSignal>().AddListener(OnSystemPowerRequested);
            Signals.Get<RequestReactorTemperatureSignal>().AddListener(OnReactorTemperatureRequested);

            foreach (string id in supportedSystems)
            {
                systemDisplayNames.Add(id, id.InsertCamelCaseSpaces());
            }
        }

        private void OnDestroy()
        {
            Signals.Get<HasStealthChangedSignal>().RemoveListener(OnStealthInstalledChanged);
            Signals.Get<StealthLabelChangedSignal>().RemoveListener(OnStealthLabelChanged);
            Signals.Get<HyperdriveLabelChangedSignal>().RemoveListener(OnHyperdriveLabelChanged);
            Signals.Get<RequestSystemPowerSignal>().RemoveListener(OnSystemPowerRequested);
            Signals.Get<RequestReactorTemperatureSignal>().RemoveListener(OnReactorTemperatureRequested);
        }

        internal void Initialize(PowerConfig powerConfig, SystemsConfig systemsConfig)
        {
            _powerSettings = powerConfig;
            _systemConfig = systemsConfig;
            InitializeSystems();
            SlowUpdateAsync().Forget();
        }

        private void InitializeSystems()
        {
            // Always initialize all supported systems
            foreach (string id in supportedSystems)
            {
                powerDictionary.Add(id, DefaultInitialPower);
            }

            // Override with config-specified values
            foreach (IndividualSystemConfig system in _systemConfig.systems)
            {
                if (supportedSystems.Contains(system.id))
                {
                    powerDictionary.Set(system.id, system.initialPower);
                }
            }
            powerState.SetBlowoutName(_powerSettings.blowoutName);
        }

        internal void SetReactorTemperature(float value)
        {
            temperature = Mathf.Clamp(value, 0, MaxSystemPower);
            powerState.SetReactorTemperature(temperature);
        }

        internal void SetSystemPowerLevel(string key, float value)
        {
            float clamped = Mathf.Clamp(value, 0, MaxSystemPower);
            EmitEventHud(key, clamped);

            powerDictionary.Set(key, clamped);
        }

        internal void ModifySystemPowerLevel(string key, float delta)
        {
            if (!powerDictionary.TryGet(key, out float oldValue))
                return;

            float newValue = oldValue + delta;
            SetSystemPowerLevel(key, newValue);
        }

        private async UniTaskVoid SlowUpdateAsync()
        {
            var token = this.GetCancellationTokenOnDestroy();

            // Offset the start so 1s tasks across systems don’t fire on the same frame.
            await UniTask.DelayFrame(SlowUpdateFrameStagger, cancellationToken: token);

            while (!token.IsCancellationRequested)
            {
                if (TimeState.TimeRunning)
                {
                    moduleIsLoggedIn = crewStationState.IsModuleLoggedIn(ModuleId);
                    HandleAutopilotMode();
                    UpdateReactorTemperature();
                    HandleRepairChecks();
                }

                await UniTask.Delay(SlowUpdateInterval, cancellationToken: token);
            }
        }

        private void HandleAutopilotMode()
        {
            if (moduleIsLoggedIn)
                return;

            List<string> keys = new(powerDictionary.Keys);
            foreach (string key in keys)
            {
                ModifySystemPowerLevel(key, SystemOfflinePercentThreshold);
            }
        }

        private void UpdateReactorTemperature()
        {
            // Calculate normalized values (0-1)
            float normalizedEnergy = moduleIsLoggedIn ? NormalizedTotalEnergyOutput() : 0f;
            float healthPercent = moduleIsLoggedIn ? GetReactorHealthPercent() : 1f;
            
            // Get base temperature change from energy output
            float baseTemperatureChange = Mathf.Lerp(_powerSettings.tempDeltaAtMinEnergy,
                _powerSettings.tempDeltaAtMaxEnergy, normalizedEnergy);
            
            // Get damage penalty (increases temp)
            float damagePenalty = Mathf.Lerp(_powerSettings.tempDeltaAtMinHealth, 0f, healthPercent);
            
            // Apply penalty scaled by energy output (more energy = more warmth from damage)
            damagePenalty *= normalizedEnergy;
            
            // Combine base change with penalty
            float totalChange = (baseTemperatureChange + damagePenalty)
                                * UpdateTemperatureInterval * _powerSettings.temperatureChangeSpeed;
            
            SetReactorTemperature(temperature + totalChange);

            CalculateBlowout();
        }

        private void CalculateBlowout()
        {
            if (!blownOut)
            {
                int state = 1;
                bool showWarning = temperature < _powerSettings.temperatureWarningThreshold;
                powerState.SetBlowoutWarning(!showWarning);
                if (temperature < _powerSettings.temperatureWarningThreshold)
                {
                    state *= -1;
                }

                blowOutProgress = Mathf.Max(0, blowOutProgress + state);
                float countDown = _powerSettings.blowOutWarningDuration - blowOutProgress;
                powerState.SetBlowoutWarningSeconds(countDown);

                if (blowOutProgress > _powerSettings.blowOutWarningDuration)
                {
                    BlowoutReactor(true);
                }
            }
        }

        private void HandleRepairChecks()
        {
            if (!blownOut)
                return;

            if (GetReactorHealthPercent() * MaxSystemPower >= _powerSettings.blowOutRepairThreshold)
            {
                BlowoutReactor(false);
            }
        }

        private float GetReactorHealthPercent()
        {
            return systemHealthController.GetHealthPercentForSystem(ReactorSystemId);
        }

        private float NormalizedTotalEnergyOutput()
        {
            float rawPower = 0f;
            foreach (string powerKey in powerDictionary.Keys)
            {
                if (powerDictionary.TryGet(powerKey, out float value))
                {
                    rawPower += value;
                }
            }

            int systemCount = powerDictionary.Count;
            if (systemCount <= 0)
                return 0f;

            float maxPossiblePower = MaxSystemPower * systemCount;
            return rawPower / maxPossiblePower;
        }

        internal void BlowoutReactor(bool newBlownOut)
        {
            blownOut = newBlownOut;
            if (!blownOut)
            {
                powerState.SetReactorBlowout(false);
                return;
            }

            blowOutProgress = 0f;

            List<string> powerKeys = new(powerDictionary.Keys);
            foreach (string key in powerKeys)
            {
#if valvator_debug
            Debug.Log($"[PowerController] Setting power of {key} to 0 due to blowout");
#endif
                powerDictionary.Set(key, 0f);
            }
            systemHealthController.SetSystemHealth(ReactorSystemId, 0f);

            for (int i = 0; i < _powerSettings.systemsToDamageInBlowout; i++)
            {
                float damage = Random.Range(BlowoutMinDamage, BlowoutMaxDamage);
                systemHealthController.ModifyRandomSystemHealth(-damage);
            }
            
            BlowoutEffect();
            
            blownOut = true;
            powerState.SetReactorBlowout(true);
        }

        public float GetPowerPercentForSystem(string key)
        {
            if (powerDictionary.TryGet(key, out float value))
            {
                return value / MaxSystemPower;
            }
            
            // Default to full power if system not found
            return 1f;
        }

        private void OnSystemPowerRequested(string id, System.Action<bool, float> callback)
        {
            if (powerDictionary.TryGet(id, out float value))
            {
                callback.Invoke(true, value);
            }
            else
            {
#if valvator_debug
                Debug.Log($"[PowerController] System '{id}' not found.  Providing a 0 value.");
#endif
                callback.Invoke(false, 0f);
            }
        }

        private void OnReactorTemperatureRequested(System.Action<float> callback)
        {
            callback.Invoke(temperature);
        }

        private void BlowoutEffect()
        {
            Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile",
                new { id = "BlowoutReactor" }, spawnedObject.Id);
        }

        private void EmitEventHud(string key, float clampedNewValue)
        {
            if (!powerDictionary.TryGet(key, out float currentValue))
                return;

            const float offlineThreshold = SystemOfflinePercentThreshold * MaxSystemPower; // keep threshold in base unit

            // Online -> Offline
            if (currentValue > offlineThreshold && clampedNewValue <= offlineThreshold)
            {
                if (Time.time - _lastEventHudTime <= EventHudCooldownTime)
                    return;
                if (!systemDisplayNames.TryGetValue(key, out string displayName))
                    return;

                _lastEventHudTime = Time.time;
                Cue.CreateAndExecute("Alerts.RegisterEvent",
                    new { type = "PoweredDown", value = displayName + " Powered Down" }, spawnedObject.Id);
            }
            // Offline -> Online
            else if (currentValue <= offlineThreshold && clampedNewValue > offlineThreshold)
            {
                if (Time.time - _lastEventHudTime <= EventHudCooldownTime)
                    return;
                if (!systemDisplayNames.TryGetValue(key, out string displayName))
                    return;

                _lastEventHudTime = Time.time;
                Cue.CreateAndExecute("Alerts.RegisterEvent",
                    new { type = "PoweredUp", value = displayName + " Powered Up" }, spawnedObject.Id);
            }
        }
        
        private void OnStealthInstalledChanged(int targetObjectId, bool value)
        {
            if (spawnedObject.Id != targetObjectId) return;
            if (_systemConfig == null || _systemConfig.systems == null) return;

            if (value)
            {
                IndividualSystemConfig cfg = _systemConfig.systems.Find(x => x.id == "Stealth");
                powerDictionary.Set("Stealth", cfg != null ? cfg.initialPower : DefaultInitialPower);
            }
            else
            {
                powerDictionary.Remove("Stealth");
            }
        }

        private void OnStealthLabelChanged(int targetObjectId, string value)
        {
            if (spawnedObject.Id != targetObjectId) return;

            if (!systemDisplayNames.ContainsKey("Stealth"))
            {
                Debug.LogError("[PowerController] Stealth system not found in systemDisplayNames");
            }
            systemDisplayNames["Stealth"] = value;
        }
        
        private void OnHyperdriveLabelChanged(int targetObjectId, string value)
        {
            if (spawnedObject.Id != targetObjectId) return;
            
            if (!systemDisplayNames.ContainsKey("Hyperdrive"))
            {
                Debug.LogError("[PowerController] Hyperdrive system not found in systemDisplayNames");
            }
            systemDisplayNames["Hyperdrive"] = value;
        }
        
        internal void OnSavePowerDataRequested(System.Action<PowerSaveData> callback)
        {
            PowerSaveData data = new PowerSaveData();
            foreach (string key in powerDictionary.Keys)
            {
                if (powerDictionary.TryGet(key, out float value))
                {
                    data.systemPower[key] = value;
                }
            }

            callback.Invoke(data);
        }

        internal void OnLoadPowerDataRequested(PowerSaveData data, LoadSnapshotOptions options)
        {
            if (!options.playerShip) return;
            foreach (KeyValuePair<string, float> kvp in data.systemPower)
            {
                SetSystemPowerLevel(kvp.Key, kvp.Value);
            }
        }
    }
}
