/*
 * Runs one scripted cue against a target object. Each Execute call first passes a per-frame
 * execution cap that is shared by every Cue. It then resolves an optional condition by id and
 * evaluates it against the target. If the condition holds, the cue's type string is routed to a
 * matching action. Most types become a deVoid signal, dispatched with the target id, the cue's
 * data as text, or both. The Scripts.Trigger*FromFile types and Scripts.WaitForSeconds are awaited
 * through ScriptUtility, and Temp.Awaited waits on a two-step handshake with a listener. The
 * static CreateAndExecute helpers build a throwaway Cue from a cue type and any object serialised
 * to a JObject. A failed condition uses that same path to raise an alert cue.
 */
using System;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting.Conditions;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace VALVATOR.Scripting
{
    /// <summary>
    /// Instances read the type, Data, Condition and conditionId members, which this class uses but
    /// does not declare. The static guard fields below are shared by every instance, and static
    /// fields are never part of what gets serialised.
    /// </summary>
    [Serializable]
    public class Cue : MessageBase
    {
        /// <summary>
        /// Cap on Execute calls admitted in one Unity frame across all cues. Call 256 in a frame is
        /// admitted; call 257 and later are refused until Time.frameCount changes.
        /// </summary>
        private const int MaxCueExecutionsPerFrame = 256;
        /// <summary>
        /// Lock object held around the guard state, so the read, reset and increment in
        /// TryBeginExecution happen as one step.
        /// </summary>
        private static readonly object ExecutionGuardLock = new object();
        /// <summary>
        /// Frame that the counter below belongs to. It starts at -1, which no frame count equals,
        /// so the very first call resets the counter.
        /// </summary>
        private static int _executionGuardFrame = -1;
        /// <summary>
        /// Number of Execute attempts in _executionGuardFrame, counting refused attempts as well as
        /// admitted ones.
        /// </summary>
        private static int _executionGuardCount;
        /// <summary>
        /// Set after the first refusal in a frame, so a runaway loop writes one error per frame
        /// instead of one per blocked cue.
        /// </summary>
        private static bool _executionGuardLogged;

        /// <summary>
        /// Internal ID of the cue
        /// </summary>
        public string id;

        /// <summary>
        /// Returns early without yielding when the frame cap refuses the cue or its condition
        /// fails. Otherwise it performs the action for type and then yields once, so a successful
        /// run never completes synchronously. A type matching no case dispatches nothing and still
        /// reaches that yield. Awaiting this task waits for nested script triggers, WaitForSeconds
        /// and Temp.Awaited. For signal-based actions it waits only for the dispatch, since
        /// Dispatch returns no task for any work a listener starts.
        /// </summary>
        public async UniTask Execute(int targetObjectId)
        {
            // The guard runs before the condition check, so cues whose conditions later fail still
            // count toward the per-frame cap.
            if (!TryBeginExecution(targetObjectId))
            {
                return;
            }

            // Resolution is attempted on every call, but its result is stored in Condition; once
            // Condition is non-null, later calls skip the lookup.
            ResolveConditionId();

            // A null Condition means the cue runs unconditionally. Any non-null one, including the
            // placeholder from ResolveConditionId, is awaited through ConditionUtilities with the
            // target id before any action runs.
            if (Condition != null && !await ConditionUtilities.EvaluateAsync(Condition, targetObjectId))
            {
                Debug.Log("[Cue] Skipping Cue because its conditions are not met.");
                // The alert is fired through CreateAndExecute, which does not wait. Its new cue's
                // Execute still starts at once on this call stack, so it counts against the same
                // frame's cap as the cue it reports. The anonymous object becomes JSON such as
                // {"type":"FailedCondition","value":"Skipping Debug.Log Cue because its conditions
                // are not met."}, which reaches the Alerts.RegisterEvent case as text.
                CreateAndExecute("Alerts.RegisterEvent",
                    new
                    {
                        type = "FailedCondition",
                        value = $"Skipping {type} Cue because its conditions are not met.",
                    },
                    targetObjectId);
                // Returns without the trailing yield, so a skipped cue completes as soon as its
                // condition has been evaluated.
                return;
            }

            // Every action receives Data as text. A null Data becomes the empty string; otherwise
            // its ToString form is passed on, so each handler gets the payload as a string rather
            // than a structured value.
            var dataString = Data != null ? Data.ToString() : string.Empty;

            // Case labels are exact, case-sensitive string matches, and C# matches a null string
            // against no case label. So a null or unknown type runs no action at all.
            switch (type)
            {
                // The three FromFile cases look up another cue, cue card or script by the id held
                // in the data text and await it. This cue therefore finishes only after the nested
                // run does.
                case "Scripts.TriggerCueFromFile":
                    await ScriptUtility.Instance.TriggerCueById(dataString, targetObjectId);
                    break;
                case "Scripts.TriggerCueCardFromFile":
                    await ScriptUtility.Instance.TriggerCueCardById(dataString, targetObjectId);
                    break;
                case "Scripts.TriggerScriptFromFile":
                    await ScriptUtility.Instance.TriggerScriptById(dataString, targetObjectId);
                    break;
                // Unlike its neighbours, this case passes only the data text; the cue's target
                // object id is not handed on.
                case "Scripts.TriggerCueCardOnLabeledCharacters":
                    await ScriptUtility.Instance.TriggerCueCardOnLabeledCharacters(dataString);
                    break;
                // Awaited through ScriptUtility with the data text as its argument, so anything
                // awaiting this cue pauses for as long as ExecuteWaitForSecondsCue takes.
                case "Scripts.WaitForSeconds":
                    await ScriptUtility.Instance.ExecuteWaitForSecondsCue(dataString);
                    break;
                // From here on the cases fire and forget. Signals.Get returns the signal instance
                // for that type, and Dispatch hands the arguments to whatever listeners it has.
                // Execute does not wait on any work those listeners start.
                case "Scripts.FlightDirectorNote":
                    Signals.Get<AddFlightDirectorNoteCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Scripts.ClearFlightDirectorNotes":
                    Signals.Get<ClearFlightDirectorNotesCommandSignal>().Dispatch(targetObjectId);
                    break;
                // The counter cases send only the data text with no target id; RemoveAllCounters
                // still passes the data along.
                case "Scripts.UpdateCounter":
                    Signals.Get<UpdateCounterCommandSignal>().Dispatch(dataString);
                    break;
                case "Scripts.SetCounter":
                    Signals.Get<SetCounterCommandSignal>().Dispatch(dataString);
                    break;
                case "Scripts.RemoveCounter":
                    Signals.Get<RemoveCounterCommandSignal>().Dispatch(dataString);
                    break;
                case "Scripts.RemoveAllCounters":
                    Signals.Get<RemoveAllCountersCommandSignal>().Dispatch(dataString);
                    break;
                // Timer cases, unlike the counter cases, include the target object id alongside
                // the data.
                case "Scripts.SetTimer":
                    Signals.Get<SetTimerCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Scripts.SetTimerRunning":
                    Signals.Get<SetTimerRunningCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Scripts.RemoveTimer":
                    Signals.Get<RemoveTimerCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Scripts.RemoveAllTimers":
                    Signals.Get<RemoveAllTimersCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                // This case sends the data to DebugLogCommandSignal rather than writing to the
                // Unity console here.
                case "Debug.Log":
                    Signals.Get<DebugLogCommandSignal>().Dispatch(dataString);
                    break;
                // Audio cases pass the target id plus the data, except the two StopAll cases,
                // which carry only the target id.
                case "Audio.SetVolume":
                    Signals.Get<SetVolumeCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Audio.SetMusicAlbum":
                    Signals.Get<SetMusicAlbumCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Audio.SetMusicPlaylist":
                    Signals.Get<SetMusicPlaylistCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Audio.PlaySoundEffect":
                    Signals.Get<PlaySoundEffectCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Audio.StopSoundEffect":
                    Signals.Get<StopSoundEffectCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Audio.StopAllSoundEffects":
                    Signals.Get<StopAllSoundEffectsCommandSignal>().Dispatch(targetObjectId);
                    break;
                case "Audio.StopAllLoopingSoundEffects":
                    Signals.Get<StopAllLoopingSoundEffectsCommandSignal>().Dispatch(targetObjectId);
                    break;
                case "Audio.PlayRandomSoundEffect":
                    Signals.Get<PlayRandomSoundEffectCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                // Visual cases follow the same target-plus-data pattern. StopVideo,
                // StopViewscreenOverlay, the two hyperspace effects and ShakeViewscreenCamera take
                // no data.
                case "Visuals.SetSkybox":
                    Signals.Get<SetSkyboxCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Visuals.SetSkyboxExposure":
                    Signals.Get<SetSkyboxExposureCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Visuals.SetSkyboxRotation":
                    Signals.Get<SetSkyboxRotationCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Visuals.PlayVideo":
                    Signals.Get<PlayVideoCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Visuals.StopVideo":
                    Signals.Get<StopVideoCommandSignal>().Dispatch(targetObjectId);
                    break;
                case "Visuals.SetViewscreenOverlay":
                    Signals.Get<SetViewscreenOverlayCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Visuals.StopViewscreenOverlay":
                    Signals.Get<StopViewscreenOverlayCommandSignal>().Dispatch(targetObjectId);
                    break;
                case "Visuals.PlayHyperjumpEffect":
                    Signals.Get<PlayHyperjumpEffectCommandSignal>().Dispatch(targetObjectId);
                    break;
                case "Visuals.PlayExitHyperspaceEffect":
                    Signals.Get<PlayExitHyperspaceEffectCommandSignal>().Dispatch(targetObjectId);
                    break;
                case "Visuals.SetSpaceMotionEffects":
                    Signals.Get<SetSpaceMotionEffectsCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Visuals.SetInfiniteAsteroidField":
                    Signals.Get<SetInfiniteAsteroidFieldCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Visuals.SetInfiniteGasCloud":
                    Signals.Get<SetInfiniteGasCloudCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Visuals.SetHeadlight":
                    Signals.Get<SetHeadlightCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Visuals.SetStageLightIntensity":
                    Signals.Get<SetStageLightIntensityCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Visuals.SetStageLightRotation":
                    Signals.Get<SetStageLightRotationCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Visuals.SetBloom":
                    Signals.Get<SetBloomCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Visuals.SetVignette":
                    Signals.Get<SetVignetteCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Visuals.SetLensFlares":
                    Signals.Get<SetLensFlaresCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Visuals.SetChromaticAberration":
                    Signals.Get<SetChromaticAberrationCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Visuals.ShakeViewscreenCamera":
                    Signals.Get<ShakeViewscreenCameraCommandSignal>().Dispatch(targetObjectId);
                    break;
                case "Visuals.SetViewscreenCameraPosition":
                    Signals.Get<SetViewscreenCameraPositionCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                // Stage cases vary in shape. SetTimeRunning, SpawnCharacter and the snapshot and
                // autosave cases pass only the data; DeleteCharacter passes only the target id;
                // SetSpawnTray passes both; ClearStage passes nothing.
                case "Stage.SetTimeRunning":
                    Signals.Get<SetTimeRunningCommandSignal>().Dispatch(dataString);
                    break;
                case "Stage.SpawnCharacter":
                    Signals.Get<SpawnCharacterCommandSignal>().Dispatch(dataString);
                    break;
                case "Stage.DeleteCharacter":
                    Signals.Get<DeleteCharacterCommandSignal>().Dispatch(targetObjectId);
                    break;
                case "Stage.ClearStage":
                    Signals.Get<ClearStageCommandSignal>().Dispatch();
                    break;
                case "Stage.SetSpawnTray":
                    Signals.Get<SetSpawnTrayCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Stage.SaveSnapshot":
                    Signals.Get<SaveSnapshotCommandSignal>().Dispatch(dataString);
                    break;
                case "Stage.LoadSnapshot":
                    Signals.Get<LoadSnapshotCommandSignal>().Dispatch(dataString);
                    break;
                case "Stage.LoadLastAutosave":
                    Signals.Get<LoadLastAutosaveCommandSignal>().Dispatch(dataString);
                    break;
                // Every Character case from here to RemoveEnemy passes the target id and the data
                // text, with no data-free variants.
                case "Character.SetName":
                    Signals.Get<CharacterSetNameCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetClassification":
                    Signals.Get<CharacterSetClassificationCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetDescription":
                    Signals.Get<CharacterSetDescriptionCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetDetails":
                    Signals.Get<CharacterSetDetailsCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetSize":
                    Signals.Get<CharacterSetSizeCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetSensorSprite":
                    Signals.Get<CharacterSetSensorSpriteCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetSensorSpriteColor":
                    Signals.Get<CharacterSetSensorSpriteColorCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetIdentifiedBy":
                    Signals.Get<CharacterSetIdentifiedByCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetDeepScannedBy":
                    Signals.Get<CharacterSetDeepScannedByCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetDetectability":
                    Signals.Get<CharacterSetDetectabilityCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetNameTagVisibility":
                    Signals.Get<CharacterSetNameTagVisibilityCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetHealth":
                    Signals.Get<CharacterSetHealthCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.ChangeHealth":
                    Signals.Get<CharacterChangeHealthCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.ApplyDamage":
                    Signals.Get<CharacterApplyDamageCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetMaxHealth":
                    Signals.Get<CharacterSetMaxHealthCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetHealthRegenPerSecond":
                    Signals.Get<CharacterSetHealthRegenPerSecondCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetHealthRegenEnabled":
                    Signals.Get<CharacterSetHealthRegenEnabledCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetDamageAbsorptionEnabled":
                    Signals.Get<CharacterSetDamageAbsorptionEnabledCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetWeaponsPercent":
                    Signals.Get<CharacterSetWeaponsPercentCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetShieldsPercent":
                    Signals.Get<CharacterSetShieldsPercentCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetEnginesPercent":
                    Signals.Get<CharacterSetEnginesPercentCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetShields":
                    Signals.Get<CharacterSetShieldsCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.ChangeShields":
                    Signals.Get<CharacterChangeShieldsCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetMaxShields":
                    Signals.Get<CharacterSetMaxShieldsCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetShieldsRegenPerSecond":
                    Signals.Get<CharacterSetShieldsRegenPerSecondCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetShieldsRegenEnabled":
                    Signals.Get<CharacterSetShieldsRegenEnabledCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetCanMove":
                    Signals.Get<CharacterSetCanMoveCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetNormalizedSpeed":
                    Signals.Get<CharacterSetNormalizedSpeedCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetNormalizedTurnSpeed":
                    Signals.Get<CharacterSetNormalizedTurnSpeedCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetMotionState":
                    Signals.Get<CharacterSetMotionStateCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetAggroRange":
                    Signals.Get<CharacterSetAggroRangeCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.RotateToFace":
                    Signals.Get<CharacterRotateToFaceCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetRotation":
                    Signals.Get<CharacterSetRotationCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetCanAttack":
                    Signals.Get<CharacterSetCanAttackCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetCombatState":
                    Signals.Get<CharacterSetCombatStateCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetWeaponsRange":
                    Signals.Get<CharacterSetWeaponsRangeCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetLabels":
                    Signals.Get<CharacterSetLabelsCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.AddLabel":
                    Signals.Get<CharacterAddLabelCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.RemoveLabel":
                    Signals.Get<CharacterRemoveLabelCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.SetEnemies":
                    Signals.Get<CharacterSetEnemiesCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.AddEnemy":
                    Signals.Get<CharacterAddEnemyCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Character.RemoveEnemy":
                    Signals.Get<CharacterRemoveEnemyCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                // Helm cases pass the target id and data, except Reorient, which passes only the
                // target id.
                case "Helm.SetFdOverrideThrottle":
                    Signals.Get<SetFdThrottleOverrideCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Helm.SetFdOverrideSteering":
                    Signals.Get<SetFdSteeringOverrideCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Helm.SetBoost":
                    Signals.Get<SetBoostingCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Helm.Reorient":
                    Signals.Get<ReorientCommandSignal>().Dispatch(targetObjectId);
                    break;
                case "Helm.SetThrottle":
                    Signals.Get<SetHelmThrottleStringCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Helm.SetShipPosition":
                    Signals.Get<SetShipPositionCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Helm.ShowGuidance":
                    Signals.Get<ShowGuidanceCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                // Sensors, Weapons and TractorBeam cases all pass the target id and data, apart
                // from TractorBeam.Deactivate, which passes only the target id.
                case "Sensors.SetMaxSensorRange":
                    Signals.Get<SetMaxSensorRangeCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Sensors.SetCurrentTargetId":
                    Signals.Get<SetSensorsCurrentTargetIdCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Sensors.HighlightSensorTargetOnViewscreen":
                    Signals.Get<SetHighlightSensorsTargetOnViewscreenCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Sensors.SetBlipVisibility":
                    Signals.Get<SetSensorBlipVisibilityCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Weapons.SetMaxWeaponsRange":
                    Signals.Get<SetMaxWeaponsRangeCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Weapons.FireWeapon":
                    Signals.Get<FireWeaponCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "TractorBeam.SetMaxRange":
                    Signals.Get<SetMaxTractorBeamRangeCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "TractorBeam.Activate":
                    Signals.Get<ActivateTractorBeamCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "TractorBeam.Deactivate":
                    Signals.Get<DeactivateTractorBeamCommandSignal>().Dispatch(targetObjectId);
                    break;
                // EqualizeShields is the only Defense case that sends no data.
                case "Defense.SetShieldsUp":
                    Signals.Get<SetShieldsUpCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Defense.SetStealthOn":
                    Signals.Get<SetStealthOnCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Defense.EqualizeShields":
                    Signals.Get<EqualizeShieldsCommandSignal>().Dispatch(targetObjectId);
                    break;
                case "Defense.SetDamageMultiplier":
                    Signals.Get<SetDamageMultiplierCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Defense.SetHasStealth":
                    Signals.Get<SetHasStealthCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Defense.SetStealthLabel":
                    Signals.Get<SetStealthLabelCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Defense.SetStealthDetectability":
                    Signals.Get<SetStealthDetectabilityCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                // Sits among the communications cases, but it is a Character action with the same
                // target-plus-data shape as the other Character cases.
                case "Character.SetCommSignal":
                    Signals.Get<CharacterSetCommSignalCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                // Communications cases pass the target id and data, except ResetMail, which passes
                // only the target id.
                case "Communications.SetCallStatus":
                    Signals.Get<SetCallStatusCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Communications.SendMailToShip":
                    Signals.Get<SendMailToShipCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Communications.DeleteMailToShip":
                    Signals.Get<DeleteMailToShipCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Communications.SetMailEncrypted":
                    Signals.Get<SetMailEncryptionCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Communications.ResetMail":
                    Signals.Get<ResetMailCommandSignal>().Dispatch(targetObjectId);
                    break;
                case "Communications.SetMaxCommRange":
                    Signals.Get<SetMaxCommRangeCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                // This signal takes a third argument, which is always passed as null from a cue.
                case "CrewStations.SetConnected":
                    Signals.Get<SetCrewStationConnectedCommandSignal>().Dispatch(targetObjectId, dataString, null);
                    break;
                case "CrewStations.SetLoggedIn":
                    Signals.Get<SetCrewStationLoggedInCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "CrewStations.SetHealth":
                    Signals.Get<SetCrewStationHealthCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "CrewStations.ModifyHealth":
                    Signals.Get<ModifyCrewStationHealthCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "CrewStations.ModifyRandomCrewStationHealth":
                    Signals.Get<ModifyRandomCrewStationHealthCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "CrewStations.ModifyAllCrewStationsHealth":
                    Signals.Get<ModifyAllCrewStationHealthCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "CrewStations.SetOverlay":
                    Signals.Get<SetCrewStationOverlayCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "CrewStations.SetAllOverlays":
                    Signals.Get<SetAllCrewStationOverlaysCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                // All Alerts cases pass the target id and data.
                case "Alerts.SetStatusText":
                    Signals.Get<SetStatusTextCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Alerts.SetAlertLevel":
                    Signals.Get<SetAlertLevelCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                // Among other callers, this is the case reached by the alert cue that a failed
                // condition creates, so the data here can be the JSON text of that alert object.
                case "Alerts.RegisterEvent":
                    Signals.Get<RegisterEventCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Alerts.ShowEventHudOnViewscreen":
                    Signals.Get<SetShowEventHudOnViewscreenCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Alerts.ShowEventHudOnFdSensors":
                    Signals.Get<SetShowEventHudOnFdSensorsCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                // BlowoutReactor is the only Systems case that sends no data.
                case "Systems.SetSystemHealth":
                    Signals.Get<SetSystemHealthCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Systems.ModifySystemHealth":
                    Signals.Get<ModifySystemHealthCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Systems.ModifyRandomSystemHealth":
                    Signals.Get<ModifyRandomSystemHealthCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Systems.ModifyAllSystemsHealth":
                    Signals.Get<ModifyAllSystemsHealthCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Systems.SetReinforced":
                    Signals.Get<SetSystemReinforcedCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Systems.SetExposed":
                    Signals.Get<SetSystemExposedCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Systems.SetSystemPowerLevel":
                    Signals.Get<SetSystemPowerCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Systems.ModifySystemPowerLevel":
                    Signals.Get<ModifySystemPowerCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Systems.SetReactorTemperature":
                    Signals.Get<SetReactorTemperatureCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Systems.BlowoutReactor":
                    Signals.Get<BlowoutReactorCommandSignal>().Dispatch(targetObjectId);
                    break;
                // Repairs and ControlCenter cases all pass the target id and data.
                case "Repairs.AssignRepairCrew":
                    Signals.Get<AssignRepairCrewCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Repairs.FulfillHelpRequest":
                    Signals.Get<FulfillRepairCrewHelpRequestCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Repairs.SetRepairSpeed":
                    Signals.Get<SetRepairSpeedCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "ControlCenter.StartSpecialProcedure":
                    Signals.Get<StartSpecialProcedureCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "ControlCenter.CancelSpecialProcedure":
                    Signals.Get<CancelSpecialProcedureCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "ControlCenter.AssistSpecialProcedure":
                    Signals.Get<AssistSpecialProcedureCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "ControlCenter.CompleteSpecialProcedure":
                    Signals.Get<CompleteSpecialProcedureCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "ControlCenter.SetGizmoState":
                    Signals.Get<SetControlCenterGizmoStateCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                // Inventory cases all pass the target id and data.
                case "Inventory.AddSlot":
                    Signals.Get<AddInventorySlotCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Inventory.RemoveSlot":
                    Signals.Get<RemoveInventorySlotCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Inventory.AddItem":
                    Signals.Get<AddInventoryItemCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Inventory.RemoveItem":
                    Signals.Get<RemoveInventoryItemCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Inventory.SetItemQuantity":
                    Signals.Get<SetInventoryItemQuantityCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Inventory.CreateItemFromBlueprint":
                    Signals.Get<CreateInventoryItemFromBlueprintCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Inventory.DisassembleItem":
                    Signals.Get<DisassembleInventoryItemCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                // Hyperdrive cases pass the target id and data, except TriggerPrepareForHyperjump,
                // which passes only the target id.
                case "Hyperdrive.SetHyperdriveLabel":
                    Signals.Get<SetHyperdriveLabelCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Hyperdrive.SetHyperjumpLabel":
                    Signals.Get<SetHyperjumpLabelCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Hyperdrive.SetHyperjumpVideoId":
                    Signals.Get<SetHyperjumpVideoIdCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Hyperdrive.SetHyperdriveCharge":
                    Signals.Get<SetHyperdriveChargeCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Hyperdrive.SetHyperdriveChargeThreshold":
                    Signals.Get<SetHyperdriveChargeThresholdCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Hyperdrive.SetHyperjumpDuration":
                    Signals.Get<SetHyperjumpDurationCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Hyperdrive.SetTasksPerCrew":
                    Signals.Get<SetHyperjumpPreparationTasksPerCrewCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Hyperdrive.TriggerPrepareForHyperjump":
                    Signals.Get<TriggerPrepareForHyperjumpCommandSignal>().Dispatch(targetObjectId);
                    break;
                case "Hyperdrive.SetPreparedForHyperjump":
                    Signals.Get<SetPreparedForHyperjumpCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Hyperdrive.TriggerHyperjump":
                    Signals.Get<TriggerHyperjumpCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Hyperdrive.ExitHyperspace":
                    Signals.Get<TriggerExitHyperspaceCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Hyperdrive.SetStarMap":
                    Signals.Get<SetStarMapCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Hyperdrive.SetStarMapCurrentLocation":
                    Signals.Get<SetStarMapCurrentLocationCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                // Mission cases all pass the target id and data.
                case "Mission.SetMissionBriefing":
                    Signals.Get<SetMissionBriefingCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Mission.SetObjectives":
                    Signals.Get<SetMissionObjectivesCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Mission.AddObjective":
                    Signals.Get<AddMissionObjectiveCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Mission.RemoveObjective":
                    Signals.Get<RemoveMissionObjectiveCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                case "Mission.UpdateObjectiveStatus":
                    Signals.Get<UpdateMissionObjectiveStatusCommandSignal>().Dispatch(targetObjectId, dataString);
                    break;
                // Unlike the signal cases above, this one waits on the listener. The signal
                // carries two completion sources: the code expects a listener to complete the
                // first to claim the work and the second when the work is finished.
                case "Temp.Awaited":
                    // Must be completed within one second for the work to count as claimed.
                    var workStarted = new UniTaskCompletionSource();
                    // Awaited with no time limit once the work has been claimed.
                    var completion = new UniTaskCompletionSource();

                    // Both completion sources travel as one tuple; the interpolated string yields
                    // the same text as dataString.
                    Signals.Get<TempAwaitedSignal>().Dispatch(targetObjectId, $"{dataString}", (workStarted, completion));
                    
                    // Stays false unless the start source is completed normally in time.
                    var workStartedOk = false;
                    try
                    {
                        // Timeout throws TimeoutException if workStarted is not completed within
                        // one second. SuppressCancellationThrow turns a cancellation into a true
                        // result instead of an exception. So the negated value is true only when
                        // the source completed normally in time. Example: a listener completing it
                        // 0.2 s after dispatch sets this to true; with no listener, the timeout
                        // fires at 1.0 s.
                        workStartedOk = !await workStarted.Task
                            .Timeout(TimeSpan.FromSeconds(1.0))
                            .SuppressCancellationThrow();
                    }
                    catch (TimeoutException)
                    {
                        // A timeout is treated as no listener having taken the work; only
                        // TimeoutException is caught here.
                        workStartedOk = false;
                    }
                    
                    // Once a listener has claimed the work, Execute stays suspended until the
                    // second source completes, however long that takes. A faulted or cancelled
                    // completion surfaces from this await.
                    if (workStartedOk)
                    {
                        await completion.Task;
                    }
                    else
                    {
                        // Nothing awaits the completion source in this branch, so the cue moves on
                        // without waiting for any later work.
                        Debug.LogWarning($"[Cue] No listener undertook the work, skipping.");
                    }
                    break;
            }

            // Reached by every case that did not return early, unknown types included. It hands
            // control back to the UniTask player loop before the returned task completes.
            await UniTask.Yield();
        }

        /// <summary>
        /// Counts this attempt against the current frame and reports whether the cue may run.
        /// Example: with 256 cues already admitted this frame, the next call raises the count to
        /// 257, logs one error naming this cue and returns false. A 258th call returns false
        /// without logging. The first call in the next frame resets the count and is admitted as
        /// number 1.
        /// </summary>
        private bool TryBeginExecution(int targetObjectId)
        {
            lock (ExecutionGuardLock)
            {
                // Time.frameCount advances once per frame, so the counting window is one frame
                // rather than a span of real time.
                var currentFrame = Time.frameCount;
                // A new frame clears the count and the logged flag together, so each frame gets
                // its own budget and at most one error.
                if (_executionGuardFrame != currentFrame)
                {
                    _executionGuardFrame = currentFrame;
                    _executionGuardCount = 0;
                    _executionGuardLogged = false;
                }

                // Incremented before the comparison, so the value tested includes this attempt.
                _executionGuardCount++;

                if (_executionGuardCount <= MaxCueExecutionsPerFrame)
                {
                    return true;
                }

                if (!_executionGuardLogged)
                {
                    _executionGuardLogged = true;
                    // The cue named in the message is the one refused at the moment the cap is
                    // first crossed in this frame.
                    Debug.LogError(
                        $"[Cue] Aborting cue execution after {MaxCueExecutionsPerFrame} cues in frame {currentFrame}. " +
                        $"This usually indicates a recursive cue loop. " +
                        $"Last blocked cue: '{type}' (id: '{id ?? "<no id>"}', targetObjectId: {targetObjectId}).");
                }

                // Refused cues are not queued: Execute returns and the cue's action never runs.
                return false;
            }
        }

        /// <summary>
        /// Turns conditionId into the Condition object that Execute evaluates, leaving an already
        /// set Condition untouched. A null, empty or whitespace id means the cue has no condition.
        /// </summary>
        private void ResolveConditionId()
        {
            if (Condition != null || string.IsNullOrWhiteSpace(conditionId))
            {
                return;
            }

            // Without ScriptUtility the id cannot be looked up. Rather than running the cue with
            // no condition, a placeholder condition is stored.
            if (ScriptUtility.Instance == null)
            {
                Debug.LogError($"[Cue] Cannot resolve ConditionId '{conditionId}' because ScriptUtility is unavailable.");
                // How the placeholder evaluates is up to ConditionUtilities. Because it is
                // non-null, the cue is gated by it, and later calls on this instance will not
                // retry the lookup.
                Condition = new JObject
                {
                    ["ConditionType"] = "__invalid__"
                };
                return;
            }

            // Whatever the lookup returns is stored. If it is null, Execute treats the cue as
            // unconditional, and the next Execute tries the lookup again.
            Condition = ScriptUtility.Instance.ResolveConditionId(conditionId);
        }

        /// <summary>
        /// Synchronous fire-and-forget entry point: the caller gets no task to await. A null or
        /// unserialisable dataObj is logged and dropped. targetObjectId defaults to 0 when omitted.
        /// Example: CreateAndExecute("Debug.Log", new { text = "hi" }) builds a Debug.Log cue whose
        /// data text is the JSON of that object.
        /// </summary>
        public static void CreateAndExecute(string cueType, object dataObj, int targetObjectId = 0)
        {
            if (dataObj == null)
            {
                Debug.LogError("[Cue] CreateAndExecute: dataObj is null.");
                return;
            }

            JObject cueData;
            try
            {
                // JObject.FromObject accepts only values that serialise to a JSON object. Strings,
                // numbers and collections fail here and are logged rather than thrown to the
                // caller.
                cueData = JObject.FromObject(dataObj);
            }
            catch (Exception e)
            {
                Debug.LogError("[Cue] Failed to serialize cue data: " + e.Message);
                return;
            }

            // Use the non-blocking async method
            CreateAndExecuteCueAsync(cueType, cueData, targetObjectId).Forget();
        }

        /// <summary>
        /// Awaitable counterpart of CreateAndExecute. It serialises dataObj the same way, and the
        /// caller can then await the cue's full Execute run, including any nested script or
        /// Temp.Awaited wait.
        /// </summary>
        public static async UniTask CreateAndExecuteCueAsync(string cueType, object dataObj, int targetObjectId)
        {
            if (dataObj == null)
            {
                Debug.LogError("[Cue] CreateAndExecuteCueAsync: dataObj is null.");
                return;
            }

            JObject cueData;
            try
            {
                cueData = JObject.FromObject(dataObj);
            }
            catch (Exception e)
            {
                Debug.LogError("[Cue] Failed to serialize cue data: " + e.Message);
                return;
            }

            // cueData is statically a JObject, so overload resolution picks the private JObject
            // overload below instead of this method. If its declared type were object, this call
            // would recurse into itself.
            await CreateAndExecuteCueAsync(cueType, cueData, targetObjectId);
        }

        /// <summary>
        /// Shared final step for both public helpers. It builds a Cue holding only the type and
        /// data; id is left unset, so a guard error for such a cue shows '&lt;no id&gt;'.
        /// </summary>
        private static async UniTask CreateAndExecuteCueAsync(string cueType, JObject data, int targetObjectId)
        {
            var newCue = new Cue
            {
                type = cueType,
                Data = data
            };

            // Execute applies the same per-frame cap and condition check here as for cues loaded
            // from scripts.
            await newCue.Execute(targetObjectId);
        }
    }
}
