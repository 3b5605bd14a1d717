using VALVATOR.Config.CrewStations;
using UnityEngine;

namespace VALVATOR.Ship.CrewStations
{
    /// <summary>
    /// Base class for all crew station module controllers.
    /// Provides common initialization logic and module configuration loading.
    /// </summary>
    public abstract class CrewStationModuleController : MonoBehaviour
    {
        private readonly bool _verboseDebugging;
        
        /// <summary>
        /// The module configuration for this controller.
        /// </summary>
        protected CrewStationModuleConfig ModuleConfig { get; private set; }
        
        /// <summary>
        /// The crew station details for this controller.
        /// </summary>
        protected CrewStationDetails CrewStationDetails { get; private set; }
        
        /// <summary>
        /// Gets the station name from the crew station details.
        /// </summary>
        protected string StationName => CrewStationDetails?.name;
        
        /// <summary>
        /// Initializes the module controller with configuration and crew station details.
        /// Call this from your specific controller's initialization logic.
        /// </summary>
        /// <param name="moduleConfig">The module configuration containing type and settings.</param>
        /// <param name="crewStationDetails">The crew station details containing station metadata.</param>
        public void Initialize(CrewStationModuleConfig moduleConfig, CrewStationDetails crewStationDetails = null)
        {
            // Both values are stored before the null check, so the properties reflect this call
            // even when the config is null. In that case no hooks run.
            ModuleConfig = moduleConfig;
            CrewStationDetails = crewStationDetails;
            
            if (moduleConfig == null)
            {
                Debug.LogWarning($"[{GetType().Name}] Initialized with null module config");
                return;
            }
            
            if (_verboseDebugging) Debug.Log($"[{GetType().Name}] Initializing module: {moduleConfig.id}");
            
            // Check if module has custom settings and invoke appropriate callback
            var hasSettings = moduleConfig.HasSettings();
            if (_verboseDebugging) Debug.Log($"[{GetType().Name}] Module '{moduleConfig.id}' HasSettings: {hasSettings}");
            
            // Exactly one of OnSettingsLoaded or OnDefaultSettings runs. OnInitialized always runs
            // after it, so overrides there can rely on settings already being handled.
            if (hasSettings)
            {
                OnSettingsLoaded();
            }
            else
            {
                OnDefaultSettings();
            }
            
            OnInitialized();
        }
        
        /// <summary>
        /// Called when module settings are loaded from configuration.
        /// Override to handle custom module configuration.
        /// </summary>
        protected virtual void OnSettingsLoaded()
        {
        }
        
        /// <summary>
        /// Called when no custom module settings are provided.
        /// Override to use module defaults or provide helpful error messages.
        /// </summary>
        protected virtual void OnDefaultSettings()
        {
            // Initialize calls this only after confirming ModuleConfig is non-null. An override or
            // other caller invoking it before Initialize would hit a null ModuleConfig.
            Debug.Log($"[CrewStationModuleController] Module '{ModuleConfig.id}' has no custom settings. Using defaults.");
        }
        
        /// <summary>
        /// Called after baseline initialization is complete.
        /// Override for additional initialization logic that should run after settings are loaded.
        /// </summary>
        protected virtual void OnInitialized()
        {
        }
        
        /// <summary>
        /// Helper method to get typed settings from the module configuration.
        /// </summary>
        /// <typeparam name="T">The type of settings to retrieve.</typeparam>
        /// <returns>The typed settings object or null if not available.</returns>
        protected T GetSettings<T>() where T : class
        {
            // Returns null until Initialize has stored a non-null config, so callers must handle
            // null.
            return ModuleConfig?.GetSettings<T>();
        }
    }
}
