/*
 * Declares the typed message classes that ship systems exchange through the deVoid signal hub.
 * Each class has an empty body and only fixes the argument types that a dispatch carries to its
 * listeners. Most come in pairs: a Command signal whose payload is a leading int and one string,
 * and a Changed signal that reports the result with a concrete type such as float, bool or Sprite.
 * Request signals either carry a Mirror client connection and pair with a Changed signal holding a
 * Sprite, or carry a callback that a listener invokes to answer a query on the spot. Save and load
 * signals use the same callback shape, and each load signal pairs its data with
 * LoadSnapshotOptions.
 */
using System;
using System.Collections.Generic;
using deVoid.Utils;
using Mirror;
using UnityEngine;

namespace VALVATOR.CoreTypes.Messaging
{
    /// <summary>
    /// The temperature travels as a string here, while ReactorTemperatureChangedSignal reports a
    /// float, so whatever links the two has to convert the text. This string-in, typed-out shape
    /// repeats for most Set commands below.
    /// </summary>
    public class SetReactorTemperatureCommandSignal : ASignal<int, string> {}
    public class ReactorTemperatureChangedSignal : ASignal<int, float>{}
    
    /// <summary>
    /// Carries only the leading int, with no string argument, and ReactorBlowoutChangedSignal
    /// reports the outcome as a bool.
    /// </summary>
    public class BlowoutReactorCommandSignal : ASignal<int> {}
    public class ReactorBlowoutChangedSignal : ASignal<int, bool>{}

    /// <summary>
    /// The warning flag and its seconds arrive on separate signals, so a listener that shows a
    /// countdown must subscribe to both and combine them itself.
    /// </summary>
    public class ReactorShowBlowoutWarningChangedSignal : ASignal<int, bool> {}
    public class ReactorBlowoutWarningSecondsChangedSignal : ASignal<int, float>{}

    public class ReactorBlowoutNameChangedSignal : ASignal<int, string> {}

    public class RepairCrewNameChangedSignal : ASignal<int, string> {}

    /// <summary>
    /// Carries the requesting client's Mirror connection next to the int, which lets the handler
    /// tell which client asked; RepairCrewSpriteChangedSignal carries only the int and the Sprite.
    /// </summary>
    public class RequestRepairCrewSpriteCommandSignal : ASignal<int, NetworkConnectionToClient> {}
    public class RepairCrewSpriteChangedSignal : ASignal<int, Sprite>{}
    
    /// <summary>
    /// Adds a string between the int and the connection so one request type can ask for different
    /// button sprites. The matching Changed signal has no string, only the int and the Sprite.
    /// </summary>
    public class RequestRepairGizmoButtonSpriteCommandSignal : ASignal<int, string, NetworkConnectionToClient> {}
    public class RepairGizmoButtonSpriteChangedSignal : ASignal<int, Sprite>{}
    
    public class RequestRepairShipSpriteCommandSignal : ASignal<int, NetworkConnectionToClient> {}
    public class RepairShipSpriteChangedSignal : ASignal<int, Sprite>{}
    
    /// <summary>
    /// The walkability mask is delivered with the Sprite type, like the other repair images, not as
    /// a separate data type.
    /// </summary>
    public class RequestRepairWalkabilityMaskCommandSignal : ASignal<int, NetworkConnectionToClient> {}
    public class RepairWalkabilityMaskChangedSignal : ASignal<int, Sprite>{}

    public class AssignRepairCrewCommandSignal : ASignal<int, string> {}
    /// <summary>
    /// The Changed signal carries two strings after the int, while the command carries only one.
    /// </summary>
    public class RepairCrewAssignmentChangedSignal : ASignal<int, string, string>{}
    public class SetRepairCrewStatusCommandSignal : ASignal<int, string> {}
    public class RepairCrewStatusChangedSignal : ASignal<int, string, string>{}
    public class FulfillRepairCrewHelpRequestCommandSignal : ASignal<int, string> {}
    /// <summary>
    /// Reports a bool per string key, so one dispatch changes the help-requested state of a single
    /// entry only.
    /// </summary>
    public class RepairCrewHelpRequestedChangedSignal : ASignal<int, string, bool>{}
    public class SetRepairSpeedCommandSignal : ASignal<int, string> {}
    public class RepairSpeedChangedSignal : ASignal<int, float>{}

    public class SetShieldsUpCommandSignal : ASignal<int, string> {}
    public class ShieldsUpChangedSignal : ASignal<int, bool> {}

    public class IncreaseShieldRegionCommandSignal : ASignal<int, int> {}
    /// <summary>
    /// Reports the whole region set at once as a List&lt;int&gt;, not one region per dispatch.
    /// IncreaseShieldRegionCommandSignal differs from most commands because its second argument is
    /// a typed int rather than a string.
    /// </summary>
    public class ShieldRegionsChangedSignal : ASignal<int, List<int>> {}
    /// <summary>
    /// Takes only the leading int; the new region values arrive through ShieldRegionsChangedSignal.
    /// </summary>
    public class EqualizeShieldsCommandSignal : ASignal<int> {}

    /// <summary>
    /// Has no leading int. The dispatcher passes a callback and a listener answers by invoking it
    /// with a bool, so nothing is returned if no listener is registered at the time of the
    /// dispatch.
    /// </summary>
    public class RequestShieldsUpSignal : ASignal<Action<bool>> {}

    public class ShipImpactSignal : ASignal<int, Vector3> {}

    public class SetDamageMultiplierCommandSignal : ASignal<int, string> {}
    public class DamageMultiplierChangedSignal : ASignal<int, float>{}

    public class SetStealthOnCommandSignal : ASignal<int, string> {}
    public class StealthOnChangedSignal : ASignal<int, bool>{}
   
    /// <summary>
    /// The Guid appears in both the request and TopDownShipSpriteChangedSignal, so a client with
    /// several outstanding requests can match each returned Sprite to the one it asked for.
    /// </summary>
    public class RequestTopDownShipSpriteCommandSignal : ASignal<int, Guid, NetworkConnectionToClient> {}
    public class TopDownShipSpriteChangedSignal : ASignal<int, Guid, Sprite>{}

    public class SetHasStealthCommandSignal : ASignal<int, string> {}
    public class HasStealthChangedSignal : ASignal<int, bool>{}
    
    public class SetStealthLabelCommandSignal : ASignal<int, string> {}
    public class StealthLabelChangedSignal : ASignal<int, string>{}

    public class SetStealthDetectabilityCommandSignal : ASignal<int, string> {}
    public class StealthDetectabilityChangedSignal : ASignal<int, float>{}

    /// <summary>
    /// Same callback shape as RequestShieldsUpSignal: the answer is a bool handed to the caller's
    /// Action by a listener.
    /// </summary>
    public class RequestStealthedSignal : ASignal<Action<bool>> {}

    public class SetStatusTextCommandSignal : ASignal<int, string> {}
    public class StatusTextChangedSignal : ASignal<int, string>{}

    public class SetAlertLevelCommandSignal : ASignal<int, string> {}
    public class AlertLevelChangedSignal : ASignal<int, string>{}
    
    /// <summary>
    /// The four special procedure commands share the same argument types, so only the signal type
    /// tells a listener which step is requested.
    /// </summary>
    public class StartSpecialProcedureCommandSignal : ASignal<int, string> {}
    public class CancelSpecialProcedureCommandSignal : ASignal<int, string> {}
    public class AssistSpecialProcedureCommandSignal : ASignal<int, string> {}
    public class CompleteSpecialProcedureCommandSignal : ASignal<int, string> {}
    
    public class SetControlCenterGizmoStateCommandSignal : ASignal<int, string> {}
    
    /// <summary>
    /// The request names its sprite with a string, but ControlCenterSpriteChangedSignal carries a
    /// Guid in that position instead.
    /// </summary>
    public class RequestControlCenterSpriteCommandSignal : ASignal<int, string, NetworkConnectionToClient> {}
    public class ControlCenterSpriteChangedSignal : ASignal<int, Guid, Sprite>{}
    public class ControlCenterSpecialProcedureChangedSignal : ASignal<int, string>{}
    /// <summary>
    /// Progress is reported as a float, the task list as a single string and the current position
    /// in it as an int index.
    /// </summary>
    public class ControlCenterProgressChangedSignal : ASignal<int, float>{}
    public class ControlCenterTasksChangedSignal : ASignal<int, string>{}
    public class ControlCenterCurrentTaskIndexChangedSignal : ASignal<int, int>{}
    
    /// <summary>
    /// Every inventory command takes its whole argument as one string after the int.
    /// </summary>
    public class AddInventorySlotCommandSignal : ASignal<int, string> {}
    public class RemoveInventorySlotCommandSignal : ASignal<int, string> {}
    public class AddInventoryItemCommandSignal : ASignal<int, string> {}
    public class RemoveInventoryItemCommandSignal : ASignal<int, string> {}
    public class SetInventoryItemQuantityCommandSignal : ASignal<int, string> {}
    public class CreateInventoryItemFromBlueprintCommandSignal : ASignal<int, string> {}
    public class DisassembleInventoryItemCommandSignal : ASignal<int, string> {}
    
    /// <summary>
    /// Unlike the commands above, the three synthesis signals carry no leading int.
    /// </summary>
    public class SynthesisCombineCompletedSignal : ASignal<string> {}
    public class SynthesisFailedItemConsumedSignal : ASignal<string, string, int> {}
    public class SynthesisDisassembleCompletedSignal : ASignal<string> {}
    public class InventorySlotRemovedSignal : ASignal<int, string> {}
    public class RequestInventoryIconSpriteSignal : ASignal<int, string> {}
    /// <summary>
    /// Queries by string key; the callback receives a bool and an int.
    /// </summary>
    public class RequestInventoryItemQuantitySignal : ASignal<string, Action<bool, int>> {}

    public class SetHyperdriveLabelCommandSignal : ASignal<int, string> {}
    public class HyperdriveLabelChangedSignal : ASignal<int, string>{}
    
    public class SetHyperjumpLabelCommandSignal : ASignal<int, string> {}
    public class HyperjumpLabelChangedSignal : ASignal<int, string>{}
    
    public class SetHyperjumpVideoIdCommandSignal : ASignal<int, string> {}
    public class HyperjumpVideoIdChangedSignal : ASignal<int, string>{}
    
    /// <summary>
    /// Charge and threshold both travel as strings in the commands and as floats in the Changed
    /// signals.
    /// </summary>
    public class SetHyperdriveChargeCommandSignal : ASignal<int, string> {}
    public class HyperdriveChargeChangedSignal : ASignal<int, float>{}
    
    public class SetHyperdriveChargeThresholdCommandSignal : ASignal<int, string> {}
    public class HyperdriveChargeThresholdChangedSignal : ASignal<int, float>{}
    
    public class SetHyperjumpDurationCommandSignal : ASignal<int, string> {}
    public class HyperjumpDurationChangedSignal : ASignal<int, float>{}
    
    /// <summary>
    /// The per-crew task count arrives as a string and is reported back as an int.
    /// </summary>
    public class SetHyperjumpPreparationTasksPerCrewCommandSignal : ASignal<int, string> {}
    public class HyperjumpPreparationTasksPerCrewChangedSignal : ASignal<int, int>{}
    
    /// <summary>
    /// Takes only the leading int, with no argument.
    /// </summary>
    public class TriggerPrepareForHyperjumpCommandSignal : ASignal<int> {}
    
    public class SetPreparedForHyperjumpCommandSignal : ASignal<int, string> {}
    /// <summary>
    /// Reports a HyperjumpPreparation value rather than a primitive, while the Set command still
    /// takes a string.
    /// </summary>
    public class HyperjumpPreparationChangedSignal : ASignal<int, HyperjumpPreparation>{}

    public class HyperjumpingToChangedSignal : ASignal<int, string> {}
    
    /// <summary>
    /// Entering and leaving hyperspace are separate command types with the same argument shape.
    /// </summary>
    public class TriggerHyperjumpCommandSignal : ASignal<int, string> {}
    public class TriggerExitHyperspaceCommandSignal : ASignal<int, string> {}
    
    public class SetStarMapCommandSignal : ASignal<int, string> {}
    /// <summary>
    /// The star map is exchanged as a JSON string in both the command and the Changed signal.
    /// </summary>
    public class StarMapJsonChangedSignal : ASignal<int, string>{}

    public class SetStarMapCurrentLocationCommandSignal : ASignal<int, string> {}
    public class StarMapCurrentLocationChangedSignal : ASignal<int, string>{}
    
    public class StarMapSpriteChangedSignal : ASignal<int, Guid, Sprite>{}
    /// <summary>
    /// The Guid pairs each request with its reply in StarMapSpriteChangedSignal, as with the
    /// top-down ship sprites.
    /// </summary>
    public class RequestStarMapSpriteCommandSignal : ASignal<int, Guid, NetworkConnectionToClient> {}

    public class StarMapListChangedSignal : ASignal<int, string>{}
    
    /// <summary>
    /// The three location queries share one callback shape, an Action&lt;string&gt;, and differ
    /// only by signal type.
    /// </summary>
    public class RequestCurrentStarMapLocationSignal : ASignal<Action<string>> {}
    public class RequestPreviousStarMapLocationSignal : ASignal<Action<string>> {}
    public class RequestJumpingToStarMapLocationSignal : ASignal<Action<string>> {}
    
    public class SetMissionBriefingCommandSignal : ASignal<int, string> {}
    public class MissionBriefingChangedSignal : ASignal<int, string>{}
    
    /// <summary>
    /// Each of the four objective commands takes one string; all of them report through the single
    /// MissionObjectivesJsonChangedSignal, which carries the full list as JSON.
    /// </summary>
    public class SetMissionObjectivesCommandSignal : ASignal<int, string> {}
    public class AddMissionObjectiveCommandSignal : ASignal<int, string> {}
    public class RemoveMissionObjectiveCommandSignal : ASignal<int, string> {}
    public class UpdateMissionObjectiveStatusCommandSignal : ASignal<int, string> {}
    
    public class MissionObjectivesJsonChangedSignal : ASignal<int, string>{}
    
    public class RegisterEventCommandSignal : ASignal<int, string> {}
    /// <summary>
    /// Reports two strings after the int, one more than RegisterEventCommandSignal carries.
    /// </summary>
    public class OnEventRegisteredSignal : ASignal<int, string, string> {}
    
    public class SetShowEventHudOnViewscreenCommandSignal : ASignal<int, string> {}
    public class ShowEventHudOnViewscreenChangedSignal : ASignal<int, bool>{}
    
    public class SetShowEventHudOnFdSensorsCommandSignal : ASignal<int, string> {}
    public class ShowEventHudOnFdSensorsChangedSignal : ASignal<int, bool>{}

    /// <summary>
    /// The viewscreen and flight director HUD filters are separate signal types with the same
    /// shape, each carrying JSON text.
    /// </summary>
    public class ViewscreenEventHudFilterJsonChangedSignal : ASignal<int, string>{}
    public class FdEventHudFilterJsonChangedSignal : ASignal<int, string>{}
    
    /// <summary>
    /// The snapshot commands and Requested signals have no leading int. LoadSnapshotRequestedSignal
    /// adds LoadSnapshotOptions, and LoadLastAutosaveRequestedSignal uses the argument-free
    /// ASignal.
    /// </summary>
    public class SaveSnapshotCommandSignal : ASignal<string> {}
    public class LoadSnapshotCommandSignal : ASignal<string> {}
    public class LoadLastAutosaveCommandSignal : ASignal<string> {}

    public class SaveSnapshotRequestedSignal : ASignal<string> {}
    public class LoadSnapshotRequestedSignal : ASignal<string, Saving.LoadSnapshotOptions> {}
    public class LoadLastAutosaveRequestedSignal : ASignal {}
    
    /// <summary>
    /// On save, the dispatcher supplies a callback and a listener hands back its ShipSaveData
    /// through it. On load, the data arrives with LoadSnapshotOptions for the listener to apply.
    /// </summary>
    public class RequestSaveShipDataSignal : ASignal<Action<Saving.ShipSaveData>> {}
    public class RequestLoadShipDataSignal : ASignal<Saving.ShipSaveData, Saving.LoadSnapshotOptions> {}

    /// <summary>
    /// The ship Guid is saved and restored on its own, and its load signal takes no
    /// LoadSnapshotOptions, unlike the data loads below.
    /// </summary>
    public class RequestSaveShipGuidSignal : ASignal<Action<Guid>> {}
    public class RequestLoadShipGuidSignal : ASignal<Guid> {}

    public class RequestSaveEnvironmentDataSignal : ASignal<Action<Saving.EnvironmentSaveData>> { }
    public class RequestLoadEnvironmentDataSignal : ASignal<Saving.EnvironmentSaveData, Saving.LoadSnapshotOptions> { }
    
    public class RequestSaveVideoDataSignal : ASignal<Action<Saving.VideoSaveData>> { }
    public class RequestLoadVideoDataSignal : ASignal<Saving.VideoSaveData, Saving.LoadSnapshotOptions> { }
    
    public class RequestSaveVisualEffectsDataSignal : ASignal<Action<Saving.VisualEffectsSaveData>> { }
    public class RequestLoadVisualEffectsDataSignal : ASignal<Saving.VisualEffectsSaveData, Saving.LoadSnapshotOptions> { }
    
    public class RequestSaveMusicDataSignal : ASignal<Action<Saving.MusicSaveData>> { }
    public class RequestLoadMusicDataSignal : ASignal<Saving.MusicSaveData, Saving.LoadSnapshotOptions> { }
    
    public class RequestSaveVolumeDataSignal : ASignal<Action<Saving.VolumeSaveData>> { }
    public class RequestLoadVolumeDataSignal : ASignal<Saving.VolumeSaveData, Saving.LoadSnapshotOptions> { }
    
    public class RequestSaveTimersDataSignal : ASignal<Action<Saving.TimersSaveData>> { }
    public class RequestLoadTimersDataSignal : ASignal<Saving.TimersSaveData, Saving.LoadSnapshotOptions> { }
    
    public class RequestSaveSpawnedObjectDataSignal : ASignal<Action<Saving.SpawnedObjectSaveData>> { }
    
    public class RequestSaveServerDataSignal : ASignal<Action<Saving.ServerSaveData>> { }
    public class RequestLoadServerDataSignal : ASignal<Saving.ServerSaveData, Saving.LoadSnapshotOptions> { }
    
    public class RequestSaveCounterDataSignal : ASignal<Action<Saving.CounterSaveData>> { }
    public class RequestLoadCounterDataSignal : ASignal<Saving.CounterSaveData, Saving.LoadSnapshotOptions> { }
    
    public class RequestSaveRepairsDataSignal : ASignal<Action<Saving.RepairsSaveData>> { }
    public class RequestLoadRepairsDataSignal : ASignal<Saving.RepairsSaveData, Saving.LoadSnapshotOptions> { }
    
    public class RequestSavePowerDataSignal : ASignal<Action<Saving.PowerSaveData>> { }
    public class RequestLoadPowerDataSignal : ASignal<Saving.PowerSaveData, Saving.LoadSnapshotOptions> { }
    
    public class RequestSaveMailDataSignal : ASignal<Action<Saving.MailSaveData>> { }
    public class RequestLoadMailDataSignal : ASignal<Saving.MailSaveData, Saving.LoadSnapshotOptions> { }
    
    /// <summary>
    /// The four range values are saved as bare floats rather than through a save-data type.
    /// </summary>
    public class RequestSaveMaxSensorRangeSignal : ASignal<Action<float>> { }
    public class RequestLoadMaxSensorRangeSignal : ASignal<float, Saving.LoadSnapshotOptions> { }
    
    public class RequestSaveMaxCommRangeSignal : ASignal<Action<float>> { }
    public class RequestLoadMaxCommRangeSignal : ASignal<float, Saving.LoadSnapshotOptions> { }
    
    public class RequestSaveMaxWeaponsRangeSignal : ASignal<Action<float>> { }
    public class RequestLoadMaxWeaponsRangeSignal : ASignal<float, Saving.LoadSnapshotOptions> { }
    
    public class RequestSaveMaxTractorBeamRangeSignal : ASignal<Action<float>> { }
    public class RequestLoadMaxTractorBeamRangeSignal : ASignal<float, Saving.LoadSnapshotOptions> { }
    
    /// <summary>
    /// Status text and alert level are saved as plain strings with the same callback-and-options
    /// pattern.
    /// </summary>
    public class RequestSaveStatusSignal : ASignal<Action<string>> { }
    public class RequestLoadStatusSignal : ASignal<string, Saving.LoadSnapshotOptions> { }
   
    public class RequestSaveAlertLevelSignal : ASignal<Action<string>> { }
    public class RequestLoadAlertLevelSignal : ASignal<string, Saving.LoadSnapshotOptions> { }
    
    public class RequestSaveDefenseDataSignal : ASignal<Action<Saving.DefenseSaveData>> { }
    public class RequestLoadDefenseDataSignal : ASignal<Saving.DefenseSaveData, Saving.LoadSnapshotOptions> { }
    
    public class RequestSaveInventoryDataSignal : ASignal<Action<Saving.InventorySaveData>> { }
    public class RequestLoadInventoryDataSignal : ASignal<Saving.InventorySaveData, Saving.LoadSnapshotOptions> { }
    
    public class RequestSaveHelmDataSignal : ASignal<Action<Saving.HelmSaveData>> { }
    public class RequestLoadHelmDataSignal : ASignal<Saving.HelmSaveData, Saving.LoadSnapshotOptions> { }
    
    public class RequestSaveHyperdriveDataSignal : ASignal<Action<Saving.HyperdriveSaveData>> { }
    public class RequestLoadHyperdriveDataSignal : ASignal<Saving.HyperdriveSaveData, Saving.LoadSnapshotOptions> { }
    
    public class RequestSaveMissionDataSignal : ASignal<Action<Saving.MissionSaveData>> { }
   
    public class DeleteMailToShipCommandSignal : ASignal<int, string> {}
    /// <summary>
    /// Reports the whole message list on each change rather than a single message.
    /// </summary>
    public class MailMessagesChangedSignal : ASignal<int, List<MailMessage>> {}
    public class ResetMailCommandSignal : ASignal<int> {}
    public class SendMailToShipCommandSignal : ASignal<int, string> {}
    public class SetCallStatusCommandSignal : ASignal<int, string> {}
    /// <summary>
    /// Each mail command, including encryption, takes one string after the int.
    /// </summary>
    public class SetMailEncryptionCommandSignal : ASignal<int, string> {}

    /// <summary>
    /// The crew station signals put a string between the int and the value, so one signal type
    /// serves every station that string can name.
    /// </summary>
    public class CrewStationConnectedChangedSignal : ASignal<int, string, bool> {}
    public class CrewStationHealthChangedSignal : ASignal<int, string, float> {}
    /// <summary>
    /// Carries only a bool, with no leading int or station string.
    /// </summary>
    public class CrewStationHelpOverlayChanged : ASignal<bool> {}
    public class CrewStationInitSignal : ASignal<string> {}
    public class CrewStationLoginChangedSignal : ASignal<int, string, bool> {}
    public class CrewStationNoControlsChangedSignal : ASignal<int, string, bool> {}
    public class CrewStationOverlayChangedSignal : ASignal<int, string, string> {}
    /// <summary>
    /// Takes only the leading int.
    /// </summary>
    public class CrewStationRequestTabButtonAttentionIndicatorSignal : ASignal<int> {}
    public class ModifyAllCrewStationHealthCommandSignal : ASignal<int, string> {}
    public class ModifyCrewStationHealthCommandSignal : ASignal<int, string> {}
    public class ModifyRandomCrewStationHealthCommandSignal : ASignal<int, string> {}
    /// <summary>
    /// The connected and logged-in counts are answered through Action&lt;int&gt; callbacks rather
    /// than Changed signals.
    /// </summary>
    public class RequestCrewStationConnectedCountSignal : ASignal<Action<int>> {}
    public class RequestCrewStationLoggedInCountSignal : ASignal<Action<int>> {}
    /// <summary>
    /// Keyed by string; the callback receives two bools.
    /// </summary>
    public class RequestCrewStationLoggedInStateSignal : ASignal<string, Action<bool, bool>> {}
    public class RequestCrewStationModuleAvailableSignal : ASignal<string, Action<bool>> {}
    public class RequestCrewStationSpriteSignal : ASignal<string, Action<Sprite>> {}
    public class SetAllCrewStationOverlaysCommandSignal : ASignal<int, string> {}
    /// <summary>
    /// Carries the client's Mirror connection with the station string, which lets the handler link
    /// that connection to the station.
    /// </summary>
    public class SetCrewStationConnectedCommandSignal : ASignal<int, string, NetworkConnectionToClient> {}
    public class SetCrewStationHealthCommandSignal : ASignal<int, string> {}
    public class SetCrewStationLoggedInCommandSignal : ASignal<int, string> {}
    public class SetCrewStationOverlayCommandSignal : ASignal<int, string> {}

    public class AddFlightDirectorNoteCommandSignal : ASignal<int, string> {}
    public class AllowMenuButtonOnCrewStationsChangedSignal : ASignal<int, bool> {}
    public class ClearFlightDirectorNotesCommandSignal : ASignal<int> {}
    /// <summary>
    /// Reports all notes at once as a List&lt;string&gt;, while AddFlightDirectorNoteCommandSignal
    /// adds one string at a time.
    /// </summary>
    public class FlightDirectorNotesChangedSignal : ASignal<int, List<string>> {}
    public class HeaderImageChangedSignal : ASignal<int, Sprite> {}
    public class LoginImageChangedSignal : ASignal<int, Sprite> {}
    public class ModuleIconChangedSignal : ASignal<int, Guid, Sprite> {}
    public class RequestHeaderImageCommandSignal : ASignal<int, string, NetworkConnectionToClient> {}
    public class RequestLoginImageCommandSignal : ASignal<int, string, NetworkConnectionToClient> {}
    /// <summary>
    /// Packs the path and transfer Guid into one named tuple that fills a single argument slot. The
    /// Guid comes back in ModuleIconChangedSignal next to the Sprite.
    /// </summary>
    public class RequestModuleIconCommandSignal : ASignal<int, (string path, Guid transferId), NetworkConnectionToClient> {}

    public class CurrentCommRangeChangedSignal : ASignal<int, float> {}
    public class CurrentSensorRangeChangedSignal : ASignal<int, float> {}
    /// <summary>
    /// Has the same argument types as RequestSensorSpriteSignal, but because the two are separate
    /// types, a listener on one is not invoked by a dispatch of the other.
    /// </summary>
    public class FdRequestSensorSpriteSignal : ASignal<string, Action<Sprite>> {}
    public class HighlightSensorsTargetOnViewscreenChangedSignal : ASignal<int, bool> {}
    /// <summary>
    /// Carries no arguments at all.
    /// </summary>
    public class IdentificationViewChangedSignal : ASignal {}
    public class MaxCommRangeChangedSignal : ASignal<int, float> {}
    public class MaxSensorRangeChangedSignal : ASignal<int, float> {}
    public class RequestSensorSpriteSignal : ASignal<string, Action<Sprite>> {}
    public class SensorBlipVisibilityChangedSignal : ASignal<int, bool> {}
    /// <summary>
    /// The target id is reported as an int but set through a string command.
    /// </summary>
    public class SensorsCurrentTargetIdChangedSignal : ASignal<int, int> {}
    public class SetHighlightSensorsTargetOnViewscreenCommandSignal : ASignal<int, string> {}
    public class SetMaxCommRangeCommandSignal : ASignal<int, string> {}
    public class SetMaxSensorRangeCommandSignal : ASignal<int, string> {}
    public class SetSensorBlipVisibilityCommandSignal : ASignal<int, string> {}
    public class SetSensorsCurrentTargetIdCommandSignal : ASignal<int, string> {}

    public class ExposedSystemListChangedSignal : ASignal<int, string> {}
    public class ModifyAllSystemsHealthCommandSignal : ASignal<int, string> {}
    public class ModifyRandomSystemHealthCommandSignal : ASignal<int, string> {}
    public class ModifySystemHealthCommandSignal : ASignal<int, string> {}
    public class ModifySystemPowerCommandSignal : ASignal<int, string> {}
    public class ReinforcedSystemListChangedSignal : ASignal<int, string> {}
    /// <summary>
    /// Answers with a float through the callback, without a string key.
    /// </summary>
    public class RequestReactorTemperatureSignal : ASignal<Action<float>> {}
    /// <summary>
    /// Health and power queries share the shape of a string key plus an Action&lt;bool, float&gt;.
    /// </summary>
    public class RequestSystemHealthSignal : ASignal<string, Action<bool, float>> {}
    public class RequestSystemPowerSignal : ASignal<string, Action<bool, float>> {}
    public class SetSystemExposedCommandSignal : ASignal<int, string> {}
    public class SetSystemHealthCommandSignal : ASignal<int, string> {}
    public class SetSystemPowerCommandSignal : ASignal<int, string> {}
    public class SetSystemReinforcedCommandSignal : ASignal<int, string> {}
    /// <summary>
    /// Power has its own percent signal of the same shape, SystemPowerPercentChangedSignal.
    /// </summary>
    public class SystemHealthPercentChangedSignal : ASignal<int, string, float> {}

    /// <summary>
    /// Counter signals carry no leading int, while the timer signals next to them do.
    /// </summary>
    public class CounterChangedSignal : ASignal<string, int> {}
    public class CounterRemovedSignal : ASignal<string> {}
    public class RemoveAllCountersCommandSignal : ASignal<string> {}
    public class RemoveAllTimersCommandSignal : ASignal<int, string> {}
    public class RemoveCounterCommandSignal : ASignal<string> {}
    public class RemoveTimerCommandSignal : ASignal<int, string> {}
    public class RequestCounterValueSignal : ASignal<string, Action<bool, int>> {}
    public class RequestTimerSecondsRemainingSignal : ASignal<string, Action<bool, int>> {}
    public class SetCounterCommandSignal : ASignal<string> {}
    public class SetTimerCommandSignal : ASignal<int, string> {}
    public class SetTimerRunningCommandSignal : ASignal<int, string> {}
    /// <summary>
    /// Packs id, remaining seconds and the running flag into one named tuple so a single dispatch
    /// reports the full timer state.
    /// </summary>
    public class TimerChangedSignal : ASignal<int, (string id, int secondsRemaining, bool running)> {}
    /// <summary>
    /// Carries two strings after the int for each timer update.
    /// </summary>
    public class TimerCueCardIdChangedSignal : ASignal<int, string, string> {}
    public class TimerRemovedSignal : ASignal<int, string> {}
    public class UpdateCounterCommandSignal : ASignal<string> {}

    public class ActivateTractorBeamCommandSignal : ASignal<int, string> {}
    /// <summary>
    /// Tractor beam cooldown and wind-up are single floats, while the weapon versions below add a
    /// string before the float.
    /// </summary>
    public class ActivateTractorBeamCooldownChangedSignal : ASignal<int, float> {}
    public class ActivateTractorBeamWindUpChangedSignal : ASignal<int, float> {}
    /// <summary>
    /// Ammo, label and loaded-weapon signals carry a string between the int and the value, so each
    /// dispatch updates one entry.
    /// </summary>
    public class AmmoChangedSignal : ASignal<int, string, int> {}
    public class AmmoLabelChangedSignal : ASignal<int, string, string> {}
    public class CurrentTractorBeamRangeChangedSignal : ASignal<int, float> {}
    public class CurrentWeaponsRangeChangedSignal : ASignal<int, float> {}
    /// <summary>
    /// Takes only the leading int, with no argument.
    /// </summary>
    public class DeactivateTractorBeamCommandSignal : ASignal<int> {}
    public class FireWeaponCommandSignal : ASignal<int, string> {}
    public class FireWeaponCooldownChangedSignal : ASignal<int, string, float> {}
    public class FireWeaponWindUpChangedSignal : ASignal<int, string, float> {}
    public class LoadedWeaponIdChangedSignal : ASignal<int, string, string> {}
    public class LoadedWeaponLabelChangedSignal : ASignal<int, string, string> {}
    public class MaxAmmoChangedSignal : ASignal<int, string, int> {}
    public class MaxTractorBeamRangeChangedSignal : ASignal<int, float> {}
    public class MaxWeaponsRangeChangedSignal : ASignal<int, float> {}
    public class SetMaxTractorBeamRangeCommandSignal : ASignal<int, string> {}
    public class SetMaxWeaponsRangeCommandSignal : ASignal<int, string> {}
    /// <summary>
    /// Tractor beam ammo, max ammo and target are plain ints with no string key, unlike the weapon
    /// signals.
    /// </summary>
    public class TractorBeamAmmoChangedSignal : ASignal<int, int> {}
    public class TractorBeamMaxAmmoChangedSignal : ASignal<int, int> {}
    public class TractorBeamTargetChangedSignal : ASignal<int, int> {}

} // namespace VALVATOR.CoreTypes.Messaging
