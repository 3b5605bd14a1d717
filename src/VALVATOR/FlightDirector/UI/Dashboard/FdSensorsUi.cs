/*
 * Keeps the flight director's sensor dashboard and the assigned ship's settings in step in both
 * directions. User changes to sliders and toggles become cues sent for the assigned ship. Incoming
 * signals about that ship's highlight, blip visibility and maximum ranges are written back into
 * the widgets. A pause flag is raised around each of those write-backs so the UI handlers do not
 * echo the change as a new cue. Range-ring display modes for sensors, weapons, communications and
 * tractor beam are stored in PlayerPrefs and restored onto the toggles once the config loader
 * reports it has loaded.
 */
using System;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes;
using VALVATOR.Scripting;
using VALVATOR.UI;
using deVoid.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector.UI.Dashboard
{
    /// <summary>
    /// All serialized references must be assigned in the inspector, because Awake and OnDestroy
    /// dereference each of them without null checks.
    /// </summary>
    public class FdSensorsUi : MonoBehaviour
    {
        /// <summary>
        /// Its Id is compared with the target id of every incoming signal and is passed as the
        /// target of every outgoing cue, so this panel only reacts to and controls that one ship.
        /// </summary>
        [SerializeField] private AssignedShip assignedShip;
        /// <summary>
        /// Receives the ring display mode for each of the four ring types whenever one of the mode
        /// toggles is switched on.
        /// </summary>
        [SerializeField] private FdSensorScreenUi sensorScreenUi;
        /// <summary>
        /// Its OnConfigLoaded event triggers restoring the saved ring modes onto the toggles.
        /// </summary>
        [SerializeField] private FdConfigLoader fdConfigLoader;

        [Header("Sensors")]
        [SerializeField] private SliderEntryWidget sensorMaxRangeWidget;
        /// <summary>
        /// Each ring type has three mode toggles (Max, Current, Hide). The handlers react only when
        /// a toggle turns on, and OnConfigLoaded switches exactly one of the three on.
        /// </summary>
        [SerializeField] private Toggle sensorMaxRangeToggle;
        [SerializeField] private Toggle sensorCurrentRangeToggle;
        [SerializeField] private Toggle sensorHideRingToggle;
        [SerializeField] private Toggle highlightOnViewscreenToggle;
        [SerializeField] private Toggle showBlipsToggle;
        
        /// <summary>
        /// Opacity of the blip layer while blips are switched off. A small non-zero value keeps
        /// them faintly visible instead of removing them.
        /// </summary>
        [SerializeField] private float blipInvisibilityAlpha = 0.05f;
        /// <summary>
        /// Faded between full opacity and blipInvisibilityAlpha by BlipVisibilityChanged.
        /// </summary>
        [SerializeField] private CanvasGroup blipCanvasGroup;

        [Header("Weapons")]
        [SerializeField] private SliderEntryWidget weaponMaxRangeWidget;
        [SerializeField] private Toggle weaponMaxRangeToggle;
        [SerializeField] private Toggle weaponCurrentRangeToggle;
        [SerializeField] private Toggle weaponHideRingToggle;

        [Header("Communications")]
        [SerializeField] private SliderEntryWidget commMaxRangeWidget;
        [SerializeField] private Toggle commMaxRangeToggle;
        [SerializeField] private Toggle commCurrentRangeToggle;
        [SerializeField] private Toggle commHideRingToggle;

        [Header("Tractor Beam")]
        [SerializeField] private SliderEntryWidget tractorBeamMaxRangeWidget;
        [SerializeField] private Toggle tractorBeamMaxRangeToggle;
        [SerializeField] private Toggle tractorBeamCurrentRangeToggle;
        [SerializeField] private Toggle tractorBeamHideRingToggle;

        /// <summary>
        /// Last values received from the highlight and blip-visibility signals. Only the signal
        /// handlers write them, and they are then copied onto their toggles.
        /// </summary>
        private bool _highlightTargetOnViewscreen;
        private bool _showBlips;

        /// <summary>
        /// Set to true only while a signal handler is writing a received value into a widget, and
        /// cleared at the end of that handler. Every handler that sends a cue returns early while
        /// it is set, so a value coming from the ship is not sent straight back as a new cue.
        /// </summary>
        private bool _pauseUiNotificationCueExecution;

        /// <summary>
        /// Values stored under the ring-mode PlayerPrefs keys. OnConfigLoaded compares them
        /// case-insensitively, so a stored "max" or "HIDE" is still recognised.
        /// </summary>
        private const string CurrentString = "Current";
        internal const string MaxString = "Max";
        internal const string HideString = "Hide";

        /// <summary>
        /// Wires every widget, toggle and global signal to its handler. Each subscription here has
        /// a matching removal in OnDestroy, and any new one must be added to both.
        /// </summary>
        private void Awake()
        {
            fdConfigLoader.OnConfigLoaded += OnConfigLoaded;
            
            sensorMaxRangeWidget.OnValueChanged += OnSensorMaxRangeWidgetValueChanged;
            weaponMaxRangeWidget.OnValueChanged += OnWeaponsMaxRangeWidgetValueChanged;
            commMaxRangeWidget.OnValueChanged += OnCommMaxRangeWidgetValueChanged;
            tractorBeamMaxRangeWidget.OnValueChanged += OnTractorBeamMaxRangeWidgetValueChanged;
            
            sensorMaxRangeToggle.onValueChanged.AddListener(OnSensorMaxRangeToggle);
            sensorCurrentRangeToggle.onValueChanged.AddListener(OnSensorCurrentRangeToggle);
            sensorHideRingToggle.onValueChanged.AddListener(OnSensorHideRingToggle);

            weaponMaxRangeToggle.onValueChanged.AddListener(OnWeaponMaxRangeToggle);
            weaponCurrentRangeToggle.onValueChanged.AddListener(OnWeaponCurrentRangeToggle);
            weaponHideRingToggle.onValueChanged.AddListener(OnWeaponHideRingToggle);

            commMaxRangeToggle.onValueChanged.AddListener(OnCommMaxRangeToggle);
            commCurrentRangeToggle.onValueChanged.AddListener(OnCommCurrentRangeToggle);
            commHideRingToggle.onValueChanged.AddListener(OnCommHideRingToggle);
            
            tractorBeamMaxRangeToggle.onValueChanged.AddListener(OnTractorBeamMaxRangeToggle);
            tractorBeamCurrentRangeToggle.onValueChanged.AddListener(OnTractorBeamCurrentRangeToggle);
            tractorBeamHideRingToggle.onValueChanged.AddListener(OnTractorBeamHideRingToggle);
            
            highlightOnViewscreenToggle.onValueChanged.AddListener(OnHighlightTargetSwitch);
            showBlipsToggle.onValueChanged.AddListener(OnShowBlipToggle);

            // Signals.Get is a static hub that outlives this component, so these listeners would
            // keep firing on a destroyed object unless OnDestroy removes them.
            Signals.Get<HighlightSensorsTargetOnViewscreenChangedSignal>().AddListener(OnHighlightTargetChanged);
            Signals.Get<MaxSensorRangeChangedSignal>().AddListener(OnMaxSensorRangeChanged);
            Signals.Get<MaxWeaponsRangeChangedSignal>().AddListener(OnMaxWeaponsRangeChanged);
            Signals.Get<MaxCommRangeChangedSignal>().AddListener(OnMaxCommRangeChanged);
            Signals.Get<MaxTractorBeamRangeChangedSignal>().AddListener(OnMaxTractorBeamRangeChanged);
            Signals.Get<SensorBlipVisibilityChangedSignal>().AddListener(BlipVisibilityChanged);
        }

        /// <summary>
        /// Undoes exactly the subscriptions made in Awake, in the same order.
        /// </summary>
        private void OnDestroy()
        {
            fdConfigLoader.OnConfigLoaded -= OnConfigLoaded;
            
            sensorMaxRangeWidget.OnValueChanged -= OnSensorMaxRangeWidgetValueChanged;
            weaponMaxRangeWidget.OnValueChanged -= OnWeaponsMaxRangeWidgetValueChanged;
            commMaxRangeWidget.OnValueChanged -= OnCommMaxRangeWidgetValueChanged;
            tractorBeamMaxRangeWidget.OnValueChanged -= OnTractorBeamMaxRangeWidgetValueChanged;
            
            sensorMaxRangeToggle.onValueChanged.RemoveListener(OnSensorMaxRangeToggle);
            sensorCurrentRangeToggle.onValueChanged.RemoveListener(OnSensorCurrentRangeToggle);
            sensorHideRingToggle.onValueChanged.RemoveListener(OnSensorHideRingToggle);

            weaponMaxRangeToggle.onValueChanged.RemoveListener(OnWeaponMaxRangeToggle);
            weaponCurrentRangeToggle.onValueChanged.RemoveListener(OnWeaponCurrentRangeToggle);
            weaponHideRingToggle.onValueChanged.RemoveListener(OnWeaponHideRingToggle);

            commMaxRangeToggle.onValueChanged.RemoveListener(OnCommMaxRangeToggle);
            commCurrentRangeToggle.onValueChanged.RemoveListener(OnCommCurrentRangeToggle);
            commHideRingToggle.onValueChanged.RemoveListener(OnCommHideRingToggle);
            
            tractorBeamMaxRangeToggle.onValueChanged.RemoveListener(OnTractorBeamMaxRangeToggle);
            tractorBeamCurrentRangeToggle.onValueChanged.RemoveListener(OnTractorBeamCurrentRangeToggle);
            tractorBeamHideRingToggle.onValueChanged.RemoveListener(OnTractorBeamHideRingToggle);
            
            highlightOnViewscreenToggle.onValueChanged.RemoveListener(OnHighlightTargetSwitch);
            showBlipsToggle.onValueChanged.RemoveListener(OnShowBlipToggle);

            Signals.Get<HighlightSensorsTargetOnViewscreenChangedSignal>().RemoveListener(OnHighlightTargetChanged);
            Signals.Get<MaxSensorRangeChangedSignal>().RemoveListener(OnMaxSensorRangeChanged);
            Signals.Get<MaxWeaponsRangeChangedSignal>().RemoveListener(OnMaxWeaponsRangeChanged);
            Signals.Get<MaxCommRangeChangedSignal>().RemoveListener(OnMaxCommRangeChanged);
            Signals.Get<MaxTractorBeamRangeChangedSignal>().RemoveListener(OnMaxTractorBeamRangeChanged);
            Signals.Get<SensorBlipVisibilityChangedSignal>().RemoveListener(BlipVisibilityChanged);
        }

        /// <summary>
        /// Restores each ring type's mode from PlayerPrefs, defaulting to Max when the key is
        /// absent and when the stored text is neither Current nor Hide. Setting a toggle's isOn
        /// raises onValueChanged only if the value actually changes, which runs the matching
        /// On...Toggle handler; that handler rewrites the same preference and applies the mode to
        /// the sensor screen. A toggle that is already on raises nothing, so its mode is not
        /// re-applied here.
        /// </summary>
        private void OnConfigLoaded()
        {
            // Example: a stored value of "current" matches CurrentString here, so the Current
            // toggle is turned on first and the other two are turned off.
            if (PlayerPrefs.GetString("Sensor Range Ring Mode", MaxString).Equals(CurrentString, StringComparison.OrdinalIgnoreCase))
            {
                sensorCurrentRangeToggle.isOn = true;
                sensorMaxRangeToggle.isOn = false;
                sensorHideRingToggle.isOn = false;
            }
            else if (PlayerPrefs.GetString("Sensor Range Ring Mode", MaxString).Equals(HideString, StringComparison.OrdinalIgnoreCase))
            {
                sensorHideRingToggle.isOn = true;
                sensorMaxRangeToggle.isOn = false;
                sensorCurrentRangeToggle.isOn = false;
            }
            else
            {
                // Max is both the default and the fallback, so a first run with no saved key shows
                // maximum-range rings.
                sensorMaxRangeToggle.isOn = true;
                sensorCurrentRangeToggle.isOn = false;
                sensorHideRingToggle.isOn = false;
            }
            
            if (PlayerPrefs.GetString("Weapons Range Ring Mode", MaxString).Equals(CurrentString, StringComparison.OrdinalIgnoreCase))
            {
                weaponCurrentRangeToggle.isOn = true;
                weaponMaxRangeToggle.isOn = false;
                weaponHideRingToggle.isOn = false;
            }
            else if (PlayerPrefs.GetString("Weapons Range Ring Mode", MaxString).Equals(HideString, StringComparison.OrdinalIgnoreCase))
            {
                weaponHideRingToggle.isOn = true;
                weaponMaxRangeToggle.isOn = false;
                weaponCurrentRangeToggle.isOn = false;
            }
            else
            {
                weaponMaxRangeToggle.isOn = true;
                weaponCurrentRangeToggle.isOn = false;
                weaponHideRingToggle.isOn = false;
            }
            
            if (PlayerPrefs.GetString("Comm Range Ring Mode", MaxString).Equals(CurrentString, StringComparison.OrdinalIgnoreCase))
            {
                commCurrentRangeToggle.isOn = true;
                commMaxRangeToggle.isOn = false;
                commHideRingToggle.isOn = false;
            }
            else if (PlayerPrefs.GetString("Comm Range Ring Mode", MaxString).Equals(HideString, StringComparison.OrdinalIgnoreCase))
            {
                commHideRingToggle.isOn = true;
                commMaxRangeToggle.isOn = false;
                commCurrentRangeToggle.isOn = false;
            }
            else
            {
                commMaxRangeToggle.isOn = true;
                commCurrentRangeToggle.isOn = false;
                commHideRingToggle.isOn = false;
            }
            
            if (PlayerPrefs.GetString("Tractor Beam Range Ring Mode", MaxString).Equals(CurrentString, StringComparison.OrdinalIgnoreCase))
            {
                tractorBeamCurrentRangeToggle.isOn = true;
                tractorBeamMaxRangeToggle.isOn = false;
                tractorBeamHideRingToggle.isOn = false;
            }
            else if (PlayerPrefs.GetString("Tractor Beam Range Ring Mode", MaxString).Equals(HideString, StringComparison.OrdinalIgnoreCase))
            {
                tractorBeamHideRingToggle.isOn = true;
                tractorBeamMaxRangeToggle.isOn = false;
                tractorBeamCurrentRangeToggle.isOn = false;
            }
            else
            {
                tractorBeamMaxRangeToggle.isOn = true;
                tractorBeamCurrentRangeToggle.isOn = false;
                tractorBeamHideRingToggle.isOn = false;
            }
        }
        
        /// <summary>
        /// Acts only on the switch-on event. When another mode toggle is selected, this one's
        /// switch-off call does nothing, so only the newly selected mode is saved and applied. The
        /// other eleven ring handlers follow the same pattern, each with its own key and ring
        /// setter.
        /// </summary>
        private void OnSensorMaxRangeToggle(bool isOn)
        {
            if (isOn)
            {
                // This key string must match the one read in OnConfigLoaded and deleted in
                // DeleteSensorRingPlayerPrefs, or the choice will not be restored or cleared.
                PlayerPrefs.SetString("Sensor Range Ring Mode", MaxString);
                sensorScreenUi.SetSensorRingRangeMode(FdSensorScreenUi.RingRangeMode.Max);
            }
        }
        
        private void OnSensorCurrentRangeToggle(bool isOn)
        {
            if (isOn)
            {
                PlayerPrefs.SetString("Sensor Range Ring Mode", CurrentString);
                sensorScreenUi.SetSensorRingRangeMode(FdSensorScreenUi.RingRangeMode.Current);
            }
        }
        
        private void OnSensorHideRingToggle(bool isOn)
        {
            if (isOn)
            {
                PlayerPrefs.SetString("Sensor Range Ring Mode", HideString);
                sensorScreenUi.SetSensorRingRangeMode(FdSensorScreenUi.RingRangeMode.Hide);
            }
        }
        
        private void OnWeaponMaxRangeToggle(bool isOn)
        {
            if (isOn)
            {
                PlayerPrefs.SetString("Weapons Range Ring Mode", MaxString);
                sensorScreenUi.SetWeaponRingRangeMode(FdSensorScreenUi.RingRangeMode.Max);
            }
        }
        
        private void OnWeaponCurrentRangeToggle(bool isOn)
        {
            if (isOn)
            {
                PlayerPrefs.SetString("Weapons Range Ring Mode", CurrentString);
                sensorScreenUi.SetWeaponRingRangeMode(FdSensorScreenUi.RingRangeMode.Current);
            }
        }
        
        private void OnWeaponHideRingToggle(bool isOn)
        {
            if (isOn)
            {
                PlayerPrefs.SetString("Weapons Range Ring Mode", HideString);
                sensorScreenUi.SetWeaponRingRangeMode(FdSensorScreenUi.RingRangeMode.Hide);
            }
        }
        
        private void OnCommMaxRangeToggle(bool isOn)
        {
            if (isOn)
            {
                PlayerPrefs.SetString("Comm Range Ring Mode", MaxString);
                sensorScreenUi.SetCommRingRangeMode(FdSensorScreenUi.RingRangeMode.Max);
            }
        }
        
        private void OnCommCurrentRangeToggle(bool isOn)
        {
            if (isOn)
            {
                PlayerPrefs.SetString("Comm Range Ring Mode", CurrentString);
                sensorScreenUi.SetCommRingRangeMode(FdSensorScreenUi.RingRangeMode.Current);
            }
        }
        
        private void OnCommHideRingToggle(bool isOn)
        {
            if (isOn)
            {
                PlayerPrefs.SetString("Comm Range Ring Mode", HideString);
                sensorScreenUi.SetCommRingRangeMode(FdSensorScreenUi.RingRangeMode.Hide);
            }
        }
        
        private void OnTractorBeamMaxRangeToggle(bool isOn)
        {
            if (isOn)
            {
                PlayerPrefs.SetString("Tractor Beam Range Ring Mode", MaxString);
                sensorScreenUi.SetTractorBeamRingRangeMode(FdSensorScreenUi.RingRangeMode.Max);
            }
        }
        
        private void OnTractorBeamCurrentRangeToggle(bool isOn)
        {
            if (isOn)
            {
                PlayerPrefs.SetString("Tractor Beam Range Ring Mode", CurrentString);
                sensorScreenUi.SetTractorBeamRingRangeMode(FdSensorScreenUi.RingRangeMode.Current);
            }
        }
        
        private void OnTractorBeamHideRingToggle(bool isOn)
        {
            if (isOn)
            {
                PlayerPrefs.SetString("Tractor Beam Range Ring Mode", HideString);
                sensorScreenUi.SetTractorBeamRingRangeMode(FdSensorScreenUi.RingRangeMode.Hide);
            }
        }

        /// <summary>
        /// Sends the user's highlight choice as a cue for the assigned ship. It is skipped while
        /// OnHighlightTargetChanged is writing a received value into the toggle.
        /// </summary>
        private void OnHighlightTargetSwitch(bool isOn)
        {
            if (_pauseUiNotificationCueExecution)
                return;
            
            Cue.CreateAndExecute(CueType.SensorsHighlightSensorTargetOnViewscreen, new MultipurposeBoolValueCue { value = isOn }, assignedShip.Id);
        }

        /// <summary>
        /// Works like the highlight switch, but for blip visibility. The canvas fade is not changed
        /// here; BlipVisibilityChanged applies it when the visibility signal arrives.
        /// </summary>
        private void OnShowBlipToggle(bool isOn)
        {
            if (_pauseUiNotificationCueExecution)
                return;
            
            Cue.CreateAndExecute(CueType.SensorsSetBlipVisibility, new MultipurposeBoolValueCue { value = isOn }, assignedShip.Id);
        }

        /// <summary>
        /// Ignores signals for other objects. Assigning isOn raises the toggle's onValueChanged
        /// when the value differs, and the pause flag makes OnHighlightTargetSwitch return instead
        /// of sending a cue back.
        /// </summary>
        private void OnHighlightTargetChanged(int targetObjectId, bool newValue)
        {
            if (targetObjectId != assignedShip.Id)
                return;
            
            _pauseUiNotificationCueExecution = true;
            
            this._highlightTargetOnViewscreen = newValue;
            highlightOnViewscreenToggle.isOn = _highlightTargetOnViewscreen;
            
            _pauseUiNotificationCueExecution = false;
        }

        /// <summary>
        /// Mirrors a maximum sensor range received for the assigned ship into the widget. The
        /// weapons, comm and tractor-beam handlers below follow the same shape.
        /// </summary>
        private void OnMaxSensorRangeChanged(int targetObjectId, float newValue)
        {
            if (targetObjectId != assignedShip.Id)
                return;

            _pauseUiNotificationCueExecution = true;
            
            // The pause flag around this call additionally makes
            // OnSensorMaxRangeWidgetValueChanged return if it runs during the update.
            sensorMaxRangeWidget.SetValueWithoutNotify(newValue);
            
            _pauseUiNotificationCueExecution = false;
        }

        /// <summary>
        /// Sends each widget change as a cue immediately, with no throttling, unlike the
        /// damage-multiplier slider in the shields panel.
        /// </summary>
        private void OnSensorMaxRangeWidgetValueChanged(float value)
        {
            if (_pauseUiNotificationCueExecution)
                return;
            
            Cue.CreateAndExecute(CueType.SensorsSetMaxSensorRange, new MultipurposeFloatValueCue { value = value }, assignedShip.Id);
        }

        private void OnMaxWeaponsRangeChanged(int targetObjectId, float newValue)
        {
            if (targetObjectId != assignedShip.Id)
                return;
            
            _pauseUiNotificationCueExecution = true;
            
            weaponMaxRangeWidget.SetValueWithoutNotify(newValue);
            
            _pauseUiNotificationCueExecution = false;
        }

        private void OnWeaponsMaxRangeWidgetValueChanged(float value)
        {
            if (_pauseUiNotificationCueExecution)
                return;
            
            Cue.CreateAndExecute(CueType.WeaponsSetMaxWeaponsRange, new MultipurposeFloatValueCue { value = value }, assignedShip.Id);
        }

        private void OnMaxCommRangeChanged(int targetObjectId, float newValue)
        {
            if (targetObjectId != assignedShip.Id)
                return;
            
            _pauseUiNotificationCueExecution = true;
            
            commMaxRangeWidget.SetValueWithoutNotify(newValue);
            
            _pauseUiNotificationCueExecution = false;
        }

        private void OnCommMaxRangeWidgetValueChanged(float value)
        {
            if (_pauseUiNotificationCueExecution)
                return;
            
            Cue.CreateAndExecute(CueType.CommunicationsSetMaxCommRange, new MultipurposeFloatValueCue { value = value }, assignedShip.Id);
        }

        private void OnMaxTractorBeamRangeChanged(int targetObjectId, float newValue)
        {
            if (targetObjectId != assignedShip.Id)
                return;
            
            _pauseUiNotificationCueExecution = true;
            
            tractorBeamMaxRangeWidget.SetValueWithoutNotify(newValue);
            
            _pauseUiNotificationCueExecution = false;
        }

        /// <summary>
        /// Protected virtual, so a subclass may change how visibility is shown. An override that
        /// skips the pause flag would let OnShowBlipToggle send the received value back as a cue.
        /// </summary>
        protected virtual void BlipVisibilityChanged(int targetObjectId, bool value)
        {
            if (targetObjectId != assignedShip.Id)
                return;
            
            _pauseUiNotificationCueExecution = true;
            
            this._showBlips = value;
            showBlipsToggle.isOn = _showBlips;
            // Example: with the default blipInvisibilityAlpha of 0.05, a false value leaves the
            // blips at 5% opacity, and a true value restores full opacity.
            blipCanvasGroup.alpha = _showBlips ? 1 : blipInvisibilityAlpha;
            
            _pauseUiNotificationCueExecution = false;
        }

        private void OnTractorBeamMaxRangeWidgetValueChanged(float value)
        {
            if (_pauseUiNotificationCueExecution)
                return;
            
            Cue.CreateAndExecute(CueType.TractorBeamSetMaxRange, new MultipurposeFloatValueCue { value = value }, assignedShip.Id);
        }
        
        /// <summary>
        /// Runs from the component's inspector context menu in the Unity editor. After it clears
        /// the four keys, the next config load falls back to Max for every ring type.
        /// </summary>
        [ContextMenu("Delete Sensor Ring Player Prefs")]
        private void DeleteSensorRingPlayerPrefs()
        {
            PlayerPrefs.DeleteKey("Sensor Range Ring Mode");
            PlayerPrefs.DeleteKey("Weapons Range Ring Mode");
            PlayerPrefs.DeleteKey("Comm Range Ring Mode");
            PlayerPrefs.DeleteKey("Tractor Beam Range Ring Mode");
        }
    }
}
