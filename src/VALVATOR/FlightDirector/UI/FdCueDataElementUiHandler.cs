/*
 * Builds the editing panel for one cue: each call tears down the previously spawned UI elements,
 * then picks the fields to show from the cue's type string and spawns one typed editor prefab per
 * JSON key under a shared container. A large switch maps every known type to a fixed, ordered list
 * of keys and editor kinds. Private Add* helpers read each key from the cue's JObject, parse it,
 * and instantiate the matching prefab. When the data is missing or has the wrong type, they spawn
 * an error row instead of, or alongside, the editor. Each spawned GameObject is recorded in one
 * list so the next call can destroy the whole set. Two helpers write default values into the cue
 * data before reading it.
 */
using System.Collections.Generic;
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using ZLinq;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Config;
using VALVATOR.Scripting;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.FlightDirector.UI {
    /// <summary>
    /// Every prefab field below must be assigned in the inspector, because each Add* helper
    /// instantiates its prefab with no null check.
    /// </summary>
    public class FdCueDataElementUiHandler : MonoBehaviour {
        /// <summary>
        /// Parent transform for every spawned row; rows appear in the order the Add* calls run, so
        /// the call order inside each switch case is the on-screen field order.
        /// </summary>
        [SerializeField] private Transform container;

        /// <summary>
        /// The one record of what this handler created; GenerateUiForCue destroys everything in it
        /// before building the next cue's UI, so each helper must add its instance here or that
        /// instance would stay on screen.
        /// </summary>
        private readonly List<GameObject> _spawnedElements = new List<GameObject>();

        [Header("Prefabs")]
        [SerializeField] private GameObject noEntryPrefab;
        /// <summary>
        /// Default single-line string editor, used for most string keys.
        /// </summary>
        [SerializeField] private CuePropertyUiStringEntry stringEntryPrefab;
        /// <summary>
        /// String editor variant used only for Character.SetDescription.
        /// </summary>
        [SerializeField] private CuePropertyUiStringEntry stringEntryMPrefab;
        /// <summary>
        /// String editor variant used only for the mail Body key.
        /// </summary>
        [SerializeField] private CuePropertyUiStringEntry stringEntryLPrefab;
        /// <summary>
        /// String editor variant used for Scripts.FlightDirectorNote and Mission.SetMissionBriefing
        /// values.
        /// </summary>
        [SerializeField] private CuePropertyUiStringEntry stringEntryXlPrefab;
        /// <summary>
        /// Shared by the Overrides object and the Cues array; AddJsonEntry chooses Populate or
        /// PopulateArray on it.
        /// </summary>
        [SerializeField] private CuePropertyUiJsonEntry jsonEntryPrefab;
        [SerializeField] private CuePropertyUiBoolToggle boolTogglePrefab;
        [SerializeField] private CuePropertyUiFloatEntry floatEntryPrefab;
        [SerializeField] private CuePropertyUiFloatSliderEntry floatSliderEntryPrefab;
        [SerializeField] private CuePropertyUiIntEntry intEntryPrefab;
        [SerializeField] private CuePropertyUiIntSliderEntry intSliderEntryPrefab;
        [SerializeField] private CuePropertyUiRelativePathEntry relativePathEntryPrefab;
        [SerializeField] private CuePropertyUiArrayEntry arrayEntryPrefab;
        [SerializeField] private CuePropertyUiVector3Entry vector3EntryPrefab;
        /// <summary>
        /// Row shown in place of an editor (or, for Vector3 and relative paths, next to one) when a
        /// key, the cue data, or the cue type is unusable.
        /// </summary>
        [SerializeField] private CuePropertyErrorUi errorPrefab;

        /// <summary>
        /// Rebuilds the panel for the given cue; the cue is dereferenced for its type with no null
        /// check, so callers must pass a non-null cue.
        /// </summary>
        internal void GenerateUiForCue(Cue cue) {
            // Unity's Destroy takes effect at the end of the frame, so old rows can still exist
            // briefly alongside the new ones; iterating backwards just walks the list without
            // changing it.
            for (int i = _spawnedElements.Count - 1; i >= 0; i--) {
                Destroy(_spawnedElements[i]);
            }
            // Cleared after destroying so the list only ever holds rows belonging to the current
            // cue.
            _spawnedElements.Clear();

            // Type strings are matched exactly and case-sensitively; a type not listed here falls
            // to the default branch and produces only an error row.
            switch (cue.type) {
                // These file-trigger types all expose a single Id string, shown with the default
                // string prefab.
                case "Scripts.TriggerCueFromFile":
                case "Scripts.TriggerCueCardFromFile":
                case "Scripts.TriggerScriptFromFile": {
                    AddStringEntry(cue, "Id", stringEntryPrefab);
                    break;
                }
                
                case "Audio.PlaySoundEffect":
                case "Audio.StopSoundEffect": {
                    AddStringEntry(cue, "Id", stringEntryPrefab);
                    break;
                }
                
                case "Visuals.PlayVideo": {
                    AddStringEntry(cue, "Id", stringEntryPrefab);
                    break;
                }

                case "Inventory.RemoveSlot":
                case "Inventory.CreateItemFromBlueprint":
                case "Inventory.DisassembleItem":
                case "Scripts.RemoveCounter":
                case "Scripts.RemoveTimer":
                case "Mission.AddObjective":
                case "Mission.RemoveObjective": {
                    AddStringEntry(cue, "Id", stringEntryPrefab);
                    break;
                }
                
                // Types whose single Value is edited as free text, whatever its meaning for that
                // cue.
                case "Alerts.SetStatusText":
                case "Alerts.SetAlertLevel":
                case "Defense.SetStealthLabel":
                case "CrewStations.SetAllOverlays":
                case "Character.SetSensorSpriteColor":
                case "Character.RotateToFace":
                case "Visuals.SetViewscreenCameraPosition":
                case "Hyperdrive.SetHyperdriveLabel":
                case "Hyperdrive.SetHyperjumpLabel":
                case "Hyperdrive.SetHyperjumpVideoId":
                case "Hyperdrive.SetStarMapCurrentLocation":
                case "Debug.Log": {
                    AddStringEntry(cue, "Value", stringEntryPrefab);
                    break;
                }
                
                // Same Value key as above but with the Xl prefab, for long multi-line text.
                case "Scripts.FlightDirectorNote":
                case "Mission.SetMissionBriefing": {
                    AddStringEntry(cue, "Value", stringEntryXlPrefab);
                    break;
                }
                
                // Plain numeric entry with no bounds; any value that float.TryParse accepts is
                // shown, negatives included.
                case "Scripts.WaitForSeconds":
                case "Character.SetHealth":
                case "Character.ApplyDamage":
                case "Character.SetMaxHealth":
                case "Character.SetHealthRegenPerSecond":
                case "Character.SetShields":
                case "Character.SetMaxShields":
                case "Character.SetShieldsRegenPerSecond":
                case "Character.SetAggroRange":
                case "Character.SetWeaponsRange":
                case "Sensors.SetMaxSensorRange":
                case "Weapons.SetMaxWeaponsRange":
                case "TractorBeam.SetMaxRange":
                case "Helm.ShowGuidance":
                case "Character.SetDetectability":
                case "Visuals.SetStageLightIntensity":
                case "Communications.SetMaxCommRange":
                case "Hyperdrive.SetHyperjumpDuration": {
                    AddFloatEntry(cue, "Value");
                    break;
                }
                
                // Normalized values edited on a 0 to 1 slider; a stored value outside the range is
                // passed to the slider as is, because AddFloatSliderEntry only clamps the fallback
                // value.
                case "Character.SetNormalizedSpeed":
                case "Character.SetNormalizedTurnSpeed":
                case "Helm.SetThrottle":
                case "Defense.SetStealthDetectability":
                case "Character.SetWeaponsPercent":
                case "Character.SetShieldsPercent":
                case "Character.SetEnginesPercent":
                case "Hyperdrive.SetHyperdriveCharge":
                case "Hyperdrive.SetHyperdriveChargeThreshold": {
                    AddFloatSliderEntry(cue, "Value", 0, 1);
                    break;
                }
                
                // Same key and editor as the normalized group but with a 0 to 100 range.
                case "Defense.SetDamageMultiplier": {
                    AddFloatSliderEntry(cue, "Value", 0, 100);
                    break;
                }
                
                // Integer slider, so a stored 37.5 fails int.TryParse and becomes an error row
                // rather than being rounded.
                case "Systems.SetReactorTemperature": {
                    AddIntSliderEntry(cue, "Value", 0, 100);
                    break;
                }
                
                // Bool toggles using AddBoolEntry's default of false, so a missing Value is
                // written into the cue data as false instead of being reported.
                case "Defense.SetShieldsUp":
                case "Defense.SetStealthOn":
                case "Defense.SetHasStealth":
                case "Stage.SetTimeRunning":
                case "Character.SetCommSignal":
                case "Sensors.HighlightSensorTargetOnViewscreen":
                case "Hyperdrive.SetPreparedForHyperjump":
                case "Character.SetNameTagVisibility":
                case "Sensors.SetBlipVisibility":
                case "Alerts.ShowEventHudOnViewscreen":
                case "Alerts.ShowEventHudOnFdSensors": {
                    AddBoolEntry(cue, "Value");
                    break;
                }
                
                // Value must be an object with X, Y and Z numbers; see AddVector3Entry for the
                // missing and malformed cases.
                case "Visuals.SetStageLightRotation":
                case "Character.SetRotation": {
                    AddVector3Entry(cue, "Value");
                    break;
                }
                
                case "Sensors.SetCurrentTargetId": {
                    AddIntEntry(cue, "Value");
                    break;
                }
                
                // List-valued cues; each shows one array editor for the named key, and only the
                // key name differs across these groups.
                case "Audio.PlayRandomSoundEffect":
                case "Stage.SetSpawnTray":
                case "Mission.SetObjectives": {
                    AddArrayEntry(cue, "Ids", arrayEntryPrefab);
                    break;
                }

                case "Audio.SetMusicPlaylist": {
                    AddArrayEntry(cue, "Playlist", arrayEntryPrefab);
                    break;
                }

                case "Character.SetLabels":
                case "Character.SetEnemies": {
                    AddArrayEntry(cue, "Labels", arrayEntryPrefab);
                    break;
                }

                // Cues with no parameters get a single placeholder row so the panel is never
                // empty.
                case "Visuals.StopVideo":
                case "Visuals.PlayHyperjumpEffect":
                case "Visuals.PlayExitHyperspaceEffect":
                case "Stage.ClearStage":
                case "Scripts.ClearFlightDirectorNotes":
                case "Helm.Reorient":
                case "Visuals.StopViewscreenOverlay":
                case "Defense.EqualizeShields":
                case "Communications.ResetMail":
                case "Systems.BlowoutReactor":
                case "Visuals.ShakeViewscreenCamera":
                case "ControlCenter.CancelSpecialProcedure":
                case "ControlCenter.CompleteSpecialProcedure":
                case "ControlCenter.AssistSpecialProcedure":
                case "Stage.DeleteCharacter":
                case "Scripts.RemoveAllCounters":
                case "Scripts.RemoveAllTimers":
                case "Audio.StopAllSoundEffects":
                case "Audio.StopAllLoopingSoundEffects":
                case "Stage.LoadLastAutosave":
                case "Hyperdrive.TriggerPrepareForHyperjump":
                case "TractorBeam.Deactivate": {
                    AddNoEntry();
                    break;
                }
                
                // Two rows, in this order: the volume Type as text, then an unbounded numeric
                // Value.
                case "Audio.SetVolume": {
                    AddStringEntry(cue, "Type", stringEntryPrefab);
                    AddFloatEntry(cue, "Value");
                    break;
                }
                
                case "Audio.SetMusicAlbum": {
                    AddStringEntry(cue, "Album", stringEntryPrefab);
                    break;
                }
                
                case "Visuals.SetSkybox": {
                    AddStringEntry(cue, "Skybox", stringEntryPrefab);
                    break;
                }
                
                case "Visuals.SetSkyboxExposure": {
                    // Missing-key errors stay on here (true), so the fallback of 1 is never used
                    // by this call; a missing Value shows an error row instead of a slider.
                    AddFloatSliderEntry(cue, "Value", 0, 8, true, 1);
                    break;
                }
                
                case "Visuals.SetSkyboxRotation": {
                    // Same shape as exposure but over 0 to 360 degrees, with an unused fallback of
                    // 0 for the same reason.
                    AddFloatSliderEntry(cue, "Value", 0, 360, true, 0);
                    break;
                }
                
                case "Character.SetDetails": {
                    AddStringEntry(cue, "Name", stringEntryPrefab);
                    AddStringEntry(cue, "Classification", stringEntryPrefab);
                    AddStringEntry(cue, "Description", stringEntryPrefab);
                    break;
                }
                
                case "Character.SetName":
                case "Stage.SaveSnapshot":
                case "Stage.LoadSnapshot": {
                    AddStringEntry(cue, "Name", stringEntryPrefab);
                    break;
                }
                
                case "Character.SetClassification": {
                    AddStringEntry(cue, "Classification", stringEntryPrefab);
                    break;
                }

                case "Character.SetDescription": {
                    AddStringEntry(cue, "Description", stringEntryMPrefab);
                    break;
                }

                case "Character.AddLabel":
                case "Character.RemoveLabel":
                case "Character.AddEnemy":
                case "Character.RemoveEnemy": {
                    AddStringEntry(cue, "Label", stringEntryPrefab);
                    break;
                }

                // Base folder for the picker is the content pack's Images folder, with its
                // separator normalized for the current platform before combining.
                case "Character.SetSensorSprite": {
                    // ReSharper disable PossibleNullReferenceException
                    var path = Path.Combine(
                        ConfigManager.ContentPackPath, 
                        FileUtilities.NormalizePathSeparators("Images/"));
                    // The picker is limited to png files; the stored Path is read through
                    // MultipurposeStringPathCue deserialization, not through the JObject helpers.
                    AddRelativePathEntry(cue, "Path", path, "Images", new[] { "png" });
                    // Color is plain text here; no format check happens in this handler.
                    AddStringEntry(cue, "Color", stringEntryPrefab);
                    break;
                }
                
                case "Helm.SetBoost": {
                    // Missing Value is stored as false; the label replaces the raw key for
                    // display.
                    AddBoolEntry(cue, "Value", false, "Enable Boost");
                    var cueData = cue.Data;
                    if (cueData != null) {
                        // Writes 5 into the cue data for a missing Duration before the slider
                        // reads it, so a new boost cue shows 5 on the 1 to 10 slider rather than
                        // an error row.
                        if (cueData["Duration"] == null) {
                            cueData["Duration"] = 5f;
                        }
                    }
                    // Runs after the default above; reversing the two steps would make a missing
                    // Duration produce an error row.
                    AddFloatSliderEntry(cue, "Duration", 1, 10);
                    break;
                }

                case "Helm.SetShipPosition": {
                    AddVector3Entry(cue, "Position");
                    // Yaw spans a full turn (-180 to 180) while pitch is limited to -90 to 90, so
                    // only yaw can wrap around.
                    AddIntSliderEntry(cue, "Yaw", -180, 180);
                    AddIntSliderEntry(cue, "Pitch", -90, 90);
                    break;
                }
                
                case "Stage.SpawnCharacter": {
                    AddArrayEntry(cue, "Ids", arrayEntryPrefab);
                    AddIntEntry(cue, "Count");
                    AddStringEntry(cue, "Shape", stringEntryPrefab);
                    AddStringEntry(cue, "PositionLabel", stringEntryPrefab);
                    AddVector3Entry(cue, "Position");
                    AddFloatEntry(cue, "OuterRadius");
                    AddFloatEntry(cue, "InnerRadius");
                    AddFloatEntry(cue, "Height");
                    AddStringEntry(cue, "RotateToFace", stringEntryPrefab);
                    AddVector3Entry(cue, "Rotation");
                    var cueData = cue.Data;
                    // The Overrides editor is added only when the key already holds a JSON object;
                    // a missing, null or array value shows no row at all, so the missing-key error
                    // flag passed below never fires.
                    if (cueData != null && cueData["Overrides"] is JObject) {
                        AddJsonEntry(cue, "Overrides", jsonEntryPrefab, true, false);
                    }
                    break;
                }
                
                case "Visuals.SetViewscreenOverlay": {
                    // Every field of the overlay is optional: with the flag false, a missing
                    // string key yields an empty editor rather than an error row.
                    AddStringEntry(cue, "BackgroundType", stringEntryPrefab, false);
                    AddStringEntry(cue, "VideoId", stringEntryPrefab, false);
                    AddStringEntry(cue, "ImagePath", stringEntryPrefab, false);
                    AddStringEntry(cue, "BackgroundColor", stringEntryPrefab, false);
                    // With error rows off, a missing opacity uses the fallback 1, clamped to 0 to
                    // 1, giving a fully opaque slider.
                    AddFloatSliderEntry(cue, "BackgroundOpacity", 0, 1, false, 1);
                    AddStringEntry(cue, "ForegroundType", stringEntryPrefab, false);
                    AddArrayEntry(cue, "Text", arrayEntryPrefab, false);
                    AddStringEntry(cue, "HorizontalAlignment", stringEntryPrefab, false);
                    AddStringEntry(cue, "VerticalAlignment", stringEntryPrefab, false);
                    // Unlike most toggles, these two default to true when the key is missing, and
                    // that true is written into the cue data.
                    AddBoolEntry(cue, "Typing", true, "Typewriter effect");
                    AddBoolEntry(cue, "HideWhenDone", true, "Automatically hide when done");
                    AddStringEntry(cue, "SoundEffectId", stringEntryPrefab, false);
                    break;
                }
                
                case "Character.SetHealthRegenEnabled": {
                    AddBoolEntry(cue, "Value", false, "Automatically regenerate health");
                    break;
                }
                
                case "Character.SetDamageAbsorptionEnabled": {
                    AddBoolEntry(cue, "Value", false, "Enable damage absorption");
                    break;
                }
                
                case "Character.SetCanMove": {
                    AddBoolEntry(cue, "Value", false, "Allow movement");
                    break;
                }
                
                case "Helm.SetFdOverrideThrottle": {
                    AddBoolEntry(cue, "Value", false, "Override throttle");
                    break;
                }
                
                case "Helm.SetFdOverrideSteering": {
                    AddBoolEntry(cue, "Value", false, "Override steering");
                    break;
                }
                
                case "Visuals.SetSpaceMotionEffects": {
                    // Display toggles in this group default to true when missing, so a new cue
                    // starts with the effect enabled.
                    AddBoolEntry(cue, "Value", true, "Show space motion effects");
                    break;
                }

                case "Visuals.SetInfiniteAsteroidField": {
                    AddBoolEntry(cue, "Value", true, "Show infinite asteroid field");
                    break;
                }

                case "Visuals.SetInfiniteGasCloud": {
                    AddBoolEntry(cue, "Value", true, "Show infinite gas cloud");
                    break;
                }

                case "Visuals.SetHeadlight": {
                    AddBoolEntry(cue, "Value", true, "Enable headlight");
                    break;
                }

                case "Visuals.SetBloom": {
                    AddBoolEntry(cue, "Value", true, "Enable bloom effect");
                    break;
                }
                
                case "Visuals.SetVignette": {
                    AddBoolEntry(cue, "Value", true, "Show vignette effect");
                    break;
                }
                
                case "Visuals.SetLensFlares": {
                    AddBoolEntry(cue, "Value", true, "Enable lens flare effect");
                    break;
                }
                
                case "Visuals.SetChromaticAberration": {
                    AddBoolEntry(cue, "Value", true, "Enable chromatic aberration");
                    break;
                }

                case "Weapons.FireWeapon": {
                    AddIntEntry(cue, "TargetId");
                    AddStringEntry(cue, "LauncherId", stringEntryPrefab);
                    AddIntEntry(cue, "TargetSystem");
                    break;
                }

                case "TractorBeam.Activate": {
                    AddIntEntry(cue, "TargetId");
                    break;
                }
                
                case "Character.SetIdentifiedBy":
                case "Character.SetDeepScannedBy": {
                    AddIntEntry(cue, "Id");
                    // Explicit false default; behaves the same as the parameterless call used
                    // elsewhere.
                    AddBoolEntry(cue, "Value", false);
                    break;
                }
                
                case "Communications.SetCallStatus": {
                    AddStringEntry(cue, "Status", stringEntryPrefab);
                    AddStringEntry(cue, "OtherParty", stringEntryPrefab);
                    break;
                }
                
                case "Communications.SendMailToShip": {
                    AddStringEntry(cue, "Sender", stringEntryPrefab);
                    AddStringEntry(cue, "Subject", stringEntryPrefab);
                    AddStringEntry(cue, "Body", stringEntryLPrefab);
                    // A missing Encrypted is written into the cue as true, so new mail starts
                    // encrypted in the editor.
                    AddBoolEntry(cue, "Encrypted", true);
                    break;
                }
                
                case "Communications.DeleteMailToShip": {
                    AddIntEntry(cue, "Id");
                    break;
                }
                
                case "Communications.SetMailEncrypted": {
                    AddIntEntry(cue, "Id");
                    AddBoolEntry(cue, "Value");
                    break;
                }
                
                case "Systems.SetSystemHealth":
                case "Systems.SetSystemPowerLevel": {
                    AddStringEntry(cue, "System", stringEntryPrefab);
                    AddIntSliderEntry(cue, "Value", 0, 100);
                    break;
                }
                
                // Modify variants take a signed delta, hence -100 to 100, while the Set variants
                // above use 0 to 100.
                case "Systems.ModifySystemHealth":
                case "Systems.ModifySystemPowerLevel": {
                    AddStringEntry(cue, "System", stringEntryPrefab);
                    AddIntSliderEntry(cue, "Value", -100, 100);
                    break;
                }
                
                case "Systems.SetReinforced":
                case "Systems.SetExposed": {
                    AddStringEntry(cue, "System", stringEntryPrefab);
                    AddBoolEntry(cue, "Value");
                    break;
                }
                
                case "Systems.ModifyRandomSystemHealth":
                case "Systems.ModifyAllSystemsHealth": {
                    AddIntSliderEntry(cue, "Value", -100, 100);
                    break;
                }
                
                case "Repairs.AssignRepairCrew": {
                    AddStringEntry(cue, "System", stringEntryPrefab);
                    AddStringEntry(cue, "CrewId", stringEntryPrefab);
                    break;
                }
                
                case "Repairs.FulfillHelpRequest": {
                    AddStringEntry(cue, "CrewId", stringEntryPrefab);
                    break;
                }
                
                case "Repairs.SetRepairSpeed": {
                    AddFloatSliderEntry(cue, "Value", 0, 2);
                    break;
                }
                
                case "CrewStations.SetConnected":
                case "CrewStations.SetLoggedIn": {
                    AddStringEntry(cue, "Station", stringEntryPrefab);
                    AddBoolEntry(cue, "Value");
                    break;
                }
                
                case "CrewStations.SetHealth": {
                    AddStringEntry(cue, "Station", stringEntryPrefab);
                    AddIntSliderEntry(cue, "Value", 0, 100);
                    break;
                }
                
                case "CrewStations.ModifyHealth": {
                    AddStringEntry(cue, "Station", stringEntryPrefab);
                    AddIntSliderEntry(cue, "Value", -100, 100);
                    break;
                }
                
                case "CrewStations.ModifyRandomCrewStationHealth":
                case "CrewStations.ModifyAllCrewStationsHealth": {
                    AddIntSliderEntry(cue, "Value", -100, 100);
                    break;
                }
                
                case "CrewStations.SetOverlay": {
                    AddStringEntry(cue, "Station", stringEntryPrefab);
                    AddStringEntry(cue, "Overlay", stringEntryPrefab);
                    break;
                }
                
                case "ControlCenter.StartSpecialProcedure": {
                    AddStringEntry(cue, "Title", stringEntryPrefab);
                    // Integer slider from 1 to 5 tasks; a stored 0 or 6 still parses and is passed
                    // to the slider unclamped.
                    AddIntSliderEntry(cue, "TasksPerCrew", 1, 5);
                    AddStringEntry(cue, "CueCardId", stringEntryPrefab);
                    break;
                }
                
                case "Inventory.AddSlot": {
                    AddStringEntry(cue, "Id", stringEntryPrefab);
                    AddIntSliderEntry(cue, "Quantity", 0, 100);
                    AddIntSliderEntry(cue, "Capacity", 1, 100);
                    // Capacity and the auto-create threshold start at 1, while Quantity may be 0.
                    AddIntSliderEntry(cue, "CreateAutomaticallyIfLessThan", 1, 100);
                    break;
                }
                
                case "Inventory.AddItem":
                case "Inventory.RemoveItem": {
                    AddStringEntry(cue, "Id", stringEntryPrefab);
                    AddIntSliderEntry(cue, "Quantity", 1, 100);
                    break;
                }
                
                case "Inventory.SetItemQuantity": {
                    AddStringEntry(cue, "Id", stringEntryPrefab);
                    AddIntSliderEntry(cue, "Quantity", 0, 100);
                    break;
                }
                
                case "Scripts.TriggerCueCardOnLabeledCharacters": {
                    AddArrayEntry(cue, "Labels", arrayEntryPrefab);
                    // CueCardId and Cues are both optional; only the Labels array reports a
                    // missing key.
                    AddStringEntry(cue, "CueCardId", stringEntryPrefab, false);
                    // A missing Cues key becomes an empty JSON array, edited through the array
                    // mode of the JSON prefab.
                    AddJsonEntry(cue, "Cues", jsonEntryPrefab, false, true);
                    break;
                }
                
                case "Scripts.UpdateCounter": {
                    AddStringEntry(cue, "Id", stringEntryPrefab);
                    AddIntEntry(cue, "Delta");
                    break;
                }
                
                case "Scripts.SetCounter": {
                    AddStringEntry(cue, "Id", stringEntryPrefab);
                    AddIntEntry(cue, "Value");
                    break;
                }
                
                case "Scripts.SetTimer": {
                    AddStringEntry(cue, "Id", stringEntryPrefab);
                    AddIntEntry(cue, "Minutes");
                    AddIntEntry(cue, "Seconds");
                    AddStringEntry(cue, "CueCardId", stringEntryPrefab);
                    break;
                }
                
                case "Scripts.SetTimerRunning": {
                    AddStringEntry(cue, "Id", stringEntryPrefab);
                    AddBoolEntry(cue, "Value");
                    break;
                }

                case "Hyperdrive.TriggerHyperjump": {
                    AddStringEntry(cue, "LocationId", stringEntryPrefab);
                    AddStringEntry(cue, "HyperspaceVideoId", stringEntryPrefab);
                    AddFloatEntry(cue, "Duration");
                    AddBoolEntry(cue, "PerformValidationChecks", false, "Perform validation checks");
                    break;
                }

                case "Hyperdrive.ExitHyperspace": {
                    AddStringEntry(cue, "LocationId", stringEntryPrefab);
                    AddBoolEntry(cue, "SkipExitHyperspaceEffect", false, "Skip the \"Exit Hyperspace\" effect");
                    break;
                }

                case "Mission.UpdateObjectiveStatus": {
                    AddStringEntry(cue, "Id", stringEntryPrefab);
                    AddStringEntry(cue, "Status", stringEntryPrefab);
                    break;
                }
                
                case "Hyperdrive.SetStarMap": {
                    AddStringEntry(cue, "Id", stringEntryPrefab);
                    AddStringEntry(cue, "AutoLoadLocation", stringEntryPrefab);
                    break;
                }
                
                case "Alerts.RegisterEvent": {
                    AddStringEntry(cue, "Type", stringEntryPrefab);
                    AddStringEntry(cue, "Value", stringEntryPrefab);
                    break;
                }

                case "Hyperdrive.SetTasksPerCrew": {
                    AddIntSliderEntry(cue, "Value", 1, 5);
                    break;
                }

                // Unknown types get both a visible error row and a log entry naming the type.
                default:
                    AddErrorEntry("Error", "Unrecognized cue type: " + cue.type);
                    Debug.LogError("No Cue UI Handler for cue type: " + cue.type);
                    break;
            }
        }

        /// <summary>
        /// Spawns the placeholder row; it reads no cue data, so it cannot fail on missing data.
        /// </summary>
        private void AddNoEntry() {
            var spawnedUi = Instantiate(noEntryPrefab, container);
            _spawnedElements.Add(spawnedUi.gameObject);
        }

        /// <param name="addErrorEntryForMissingKey">
        /// Used to generate error UI that tells the script writer the key is missing. When false, an empty UI element
        /// will still get created but the value will be empty.
        /// </param>
        private void AddStringEntry(Cue cue, string key, CuePropertyUiStringEntry prefab, bool addErrorEntryForMissingKey = true) {
            // With error rows off, TryGetToken stays silent for a missing key, but a missing cue
            // data object still adds its own "Cue data is missing." row, and execution then
            // continues below to add an empty editor as well.
            if (!TryGetToken(cue, key, out var token, addErrorEntryForMissingKey)) {
                if (addErrorEntryForMissingKey) {
                    // UI element for the error was already generated in TryGetToken
                    return;
                }

                token = new JValue(string.Empty);
            }
            
            // JToken.ToString turns a string token into its raw text and any other token into its
            // JSON form, so a number 5 is shown as "5" and an object as indented JSON.
            string value = token.ToString();
            var spawnedUi = Instantiate(prefab, container);
            // The editor receives the cue and key as well as the value.
            spawnedUi.Populate(cue, key, value);
            _spawnedElements.Add(spawnedUi.gameObject);
        }

        /// <summary>
        /// Unlike the other readers, a missing key is not an error: the default is stored into the
        /// cue data first, so the toggle always appears when cue data exists.
        /// </summary>
        private void AddBoolEntry(Cue cue, string key, bool defaultValue = false, string userFriendlyLabelText = "") {
            if (!TryGetCueData(cue, out var jObj, key)) {
                return;
            }
            
            // ??= only replaces a key that is absent (the indexer returns C# null); a key present
            // with a JSON null value is left alone and reaches the parse step below.
            jObj[key] ??= defaultValue;
            
            var value = jObj[key];
            if (value == null) {
                AddErrorEntry(key, "Entry missing from the JSON.");
            }
            else if (!bool.TryParse(value.ToString(), out bool valueAsBoolean)) {
                AddErrorEntry(key, $"Expected a boolean value but got '{value}'.");
            }
            else {
                var spawnedUi = Instantiate(boolTogglePrefab, container);
                spawnedUi.Populate(cue, key, valueAsBoolean, userFriendlyLabelText);
                _spawnedElements.Add(spawnedUi.gameObject);
            }
        }

        /// <summary>
        /// Numeric entry with no missing-key option: an absent key always yields an error row and
        /// no editor.
        /// </summary>
        private void AddFloatEntry(Cue cue, string key) {
            if (!TryGetToken(cue, key, out JToken token)) {
                return;
            }
            
            // A boolean or non-numeric string fails here and is shown back in the error text
            // instead of becoming 0.
            if (!float.TryParse(token.ToString(), out float valueAsFloat)) {
                AddErrorEntry(key, $"Expected a number but got '{token}'.");
            }
            else {
                var spawnedUi = Instantiate(floatEntryPrefab, container);
                spawnedUi.Populate(cue, key, valueAsFloat);
                _spawnedElements.Add(spawnedUi.gameObject);
            }
        }
        
        /// <summary>
        /// Same flow as AddFloatEntry but requiring an integer text, so 3.0 stored as a float token
        /// is rejected.
        /// </summary>
        private void AddIntEntry(Cue cue, string key) {
            if (!TryGetToken(cue, key, out JToken token)) {
                return;
            }
            
            if (!int.TryParse(token.ToString(), out int valueAsInt)) {
                AddErrorEntry(key, $"Expected an integer but got '{token}'.");
            }
            else {
                var spawnedUi = Instantiate(intEntryPrefab, container);
                spawnedUi.Populate(cue, key, valueAsInt);
                _spawnedElements.Add(spawnedUi.gameObject);
            }
        }
        
        /// <summary>
        /// The only reader that can both skip the missing-key error and supply a numeric fallback;
        /// min and max are passed through to the slider as its range.
        /// </summary>
        private void AddFloatSliderEntry(Cue cue, string key, float min, float max, bool addErrorEntryForMissingKey = true, float? defaultValueWhenMissing = null) {
            float valueAsFloat;
            if (!TryGetToken(cue, key, out JToken token, addErrorEntryForMissingKey)) {
                if (addErrorEntryForMissingKey) {
                    // UI element for the error was already generated in TryGetToken
                    return;
                }

                // Fallback value, clamped: with no explicit default it is min, e.g. 0 for a 0 to 1
                // slider; an explicit 5 on a 0 to 1 slider becomes 1.
                valueAsFloat = Mathf.Clamp(defaultValueWhenMissing ?? min, min, max);
            }
            else if (!float.TryParse(token.ToString(), out valueAsFloat)) {
                AddErrorEntry(key, $"Expected a number but got '{token}'.");
                return;
            }
            
            // Reached both from a parsed value and from the clamped fallback.
            var spawnedUi = Instantiate(floatSliderEntryPrefab, container);
            spawnedUi.Populate(cue, key, valueAsFloat, min, max);
            _spawnedElements.Add(spawnedUi.gameObject);
        }
        
        /// <summary>
        /// Integer slider with mandatory key: a missing key or non-integer text stops before any
        /// slider is created.
        /// </summary>
        private void AddIntSliderEntry(Cue cue, string key, int min, int max) {
            if (!TryGetToken(cue, key, out JToken token)) {
                return;
            }
            
            if (!int.TryParse(token.ToString(), out int valueAsInt)) {
                AddErrorEntry(key, $"Expected an integer but got '{token}'.");
            }
            else {
                var spawnedUi = Instantiate(intSliderEntryPrefab, container);
                spawnedUi.Populate(cue, key, valueAsInt, min, max);
                _spawnedElements.Add(spawnedUi.gameObject);
            }
        }

        /// <summary>
        /// Reads the path through typed deserialization of the whole cue data rather than through
        /// the JObject indexer used by the other helpers.
        /// </summary>
        private void AddRelativePathEntry(Cue cue, string key, string basePath, string extensionLabel, string[] extensions) {
            // A failed deserialization stops here with an error row and no picker.
            if (!cue.Data.TryDeserializeObject(out MultipurposeStringPathCue deserializedCue)) {
                AddErrorEntry(key, $"Expected cue data with a string '{key}' value.");
                return;
            }
            
            string relativePath = deserializedCue.path;
            // Empty or whitespace paths are reported but still get a picker with an empty value,
            // so the writer can pick a file from the error state.
            if (string.IsNullOrWhiteSpace(relativePath)) {
                AddErrorEntry(key, $"Missing or empty '{key}' value.");
                relativePath = string.Empty;
            }

            // The picker gets the base folder and the extension filter along with the current
            // relative value.
            var spawnedUi = Instantiate(relativePathEntryPrefab, container);
            spawnedUi.Populate(cue, key, relativePath, basePath, extensionLabel, extensions);
            _spawnedElements.Add(spawnedUi.gameObject);
        }

        /// <summary>
        /// Array editor; a missing cue data object always reports an error, while a missing key
        /// reports one only when the flag is true.
        /// </summary>
        private void AddArrayEntry(Cue cue, string key, CuePropertyUiArrayEntry prefab, bool addErrorEntryForMissingKey = true) {
            if (!TryGetCueData(cue, out var jObj, key)) {
                return;
            }
            
            // Only a real JArray is accepted; a single string or object under the key is rejected
            // rather than wrapped in an array.
            var token = jObj[key];
            JArray jArray;
            // Absent key: either an error row with no editor, or, when optional, an empty list
            // editor.
            if (token == null) {
                if (addErrorEntryForMissingKey) {
                    AddErrorEntry(key, "Entry missing from the JSON.");
                    return;
                }
                
                jArray = new JArray();
            }
            else if (!(token is JArray jArr)) {
                AddErrorEntry(key, $"Expected an array value for '{key}'.");
                return;
            }
            else {
                jArray = jArr;
            }

            // Items become display strings with JToken.ToString, so string items appear without
            // quotes and object items as JSON text; C# null items stay null.
            var values = jArray.AsValueEnumerable()
                .Select(x => x == null ? null : x.ToString())
                .ToArray();
            
            var spawnedUi = Instantiate(prefab, container);
            spawnedUi.Populate(cue, key, values);
            _spawnedElements.Add(spawnedUi.gameObject);
        }

        /// <summary>
        /// Vector3 editor: every outcome after a cue-data check spawns an editor, possibly next to
        /// an error row.
        /// </summary>
        private void AddVector3Entry(Cue cue, string key) {
            if (!TryGetCueData(cue, out var jObj, key)) {
                return;
            }

            var token = jObj[key];
            // Starting value for the editor when the key is missing or malformed, so the writer
            // always gets fields to fill in.
            var vector3 = Vector3.zero;
            if (token == null) {
                AddErrorEntry(key, "Entry missing from the JSON.");
            }
            else {
                // Components are read by the exact names X, Y and Z; for example
                // {"X":1,"Y":2,"Z":3} yields (1, 2, 3).
                try {
                    float x = token.Value<float>("X");
                    float y = token.Value<float>("Y");
                    float z = token.Value<float>("Z");
                    vector3 = new Vector3(x, y, z);
                }
                catch {
                    AddErrorEntry(key, $"Expected an object with numeric X, Y, and Z values for '{key}'.");
                }
            }
            
            // Spawned even after an error row, unlike the scalar helpers, which skip the editor on
            // bad input.
            var spawnedUi = Instantiate(vector3EntryPrefab, container);
            spawnedUi.Populate(cue, key, vector3);
            _spawnedElements.Add(spawnedUi.gameObject);
        }

        /// <summary>
        /// Raw JSON editor for nested structures; expectArray controls both the empty fallback and
        /// which populate method receives the text.
        /// </summary>
        private void AddJsonEntry(Cue cue, string key, CuePropertyUiJsonEntry prefab, bool addErrorEntryForMissingKey = true, bool expectArray = false) {
            if (!TryGetToken(cue, key, out var token, addErrorEntryForMissingKey)) {
                if (addErrorEntryForMissingKey) {
                    // UI element for the error was already generated in TryGetToken
                    return;
                }

                // Optional missing key becomes [] or {} so the editor starts with valid JSON of
                // the expected kind.
                token = expectArray ? new JArray() : new JObject();
            }
            
            string json = token.ToString();
            var spawnedUi = Instantiate(prefab, container);
            // A present token of the wrong kind is not checked here; its JSON text is passed to
            // the chosen populate method unchanged.
            if (expectArray) {
                spawnedUi.PopulateArray(cue, key, json);
            }
            else {
                spawnedUi.Populate(cue, key, json);
            }

            _spawnedElements.Add(spawnedUi.gameObject);
        }
        
        /// <summary>
        /// Error rows are tracked in the same list as editors, so they are cleared on the next
        /// rebuild too.
        /// </summary>
        private void AddErrorEntry(string key, string message = "Entry missing from the JSON.") {
            var spawnedUi = Instantiate(errorPrefab, container);
            spawnedUi.Populate(key, message);
            _spawnedElements.Add(spawnedUi.gameObject);
        }
        
        /// <summary>
        /// Shared first step of every reader; it reports a missing data object itself, so callers
        /// only return when it fails.
        /// </summary>
        private bool TryGetCueData(Cue cue, out JObject jObj, string keyForError) {
            // The null-conditional also turns a null cue into a missing-data error rather than an
            // exception.
            jObj = cue?.Data;
            if (jObj == null) {
                AddErrorEntry(keyForError, "Cue data is missing.");
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Returns true only when cue data exists and the key maps to a non-null JToken; on false,
        /// token is null and at most one error row has been added.
        /// </summary>
        private bool TryGetToken(Cue cue, string key, out JToken token, bool addErrorEntry = true) {
            token = null;
            
            if (!TryGetCueData(cue, out var jObj, key)) {
                return false;
            }

            // The JObject indexer returns null for an absent key but a JValue for an explicit JSON
            // null, so a null value counts as present here.
            token = jObj[key];
            if (token != null) {
                return true;
            }
            
            // Callers that pass false rely on this silence to supply their own fallback for the
            // missing key.
            if (addErrorEntry) {
                AddErrorEntry(key, "Entry missing from the JSON.");
            }
                
            return false;
        }
    }
}
