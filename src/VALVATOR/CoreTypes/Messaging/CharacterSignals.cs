/*
 * Declares the deVoid signal types for character and stage traffic. Each is an empty subclass of
 * ASignal, and its type arguments fix the payload that listeners receive through Signals.Get<T>().
 * Command signals pass their argument as a string and leave the receiver to parse it, while
 * Changed signals report values in their real types.
 */
using System;
using System.Collections.Generic;
using deVoid.Utils;
using UnityEngine;

namespace VALVATOR.CoreTypes.Messaging
{
    /// <summary>
    /// Every CommandSignal here carries an int and a string, and the string is the raw argument
    /// whatever type the value finally has; ClearStageCommandSignal further down has no payload.
    /// </summary>
    public class CharacterAddEnemyCommandSignal : ASignal<int, string> {}
    public class CharacterAddLabelCommandSignal : ASignal<int, string> {}
    public class CharacterAliveChangedSignal : ASignal<int, bool> {}
    public class CharacterApplyDamageCommandSignal : ASignal<int, string> {}
    /// <summary>
    /// Carries only the int, with nothing else.
    /// </summary>
    public class CharacterAttackEventSignal : ASignal<int> {}
    public class CharacterChangeHealthCommandSignal : ASignal<int, string> {}
    public class CharacterChangeShieldsCommandSignal : ASignal<int, string> {}
    public class CharacterClassificationChangedSignal : ASignal<int, string> {}
    /// <summary>
    /// Pairs the int with a BlipType.
    /// </summary>
    public class CharacterClickedSignal : ASignal<int, BlipType> {}
    /// <summary>
    /// Combat and motion states travel as plain ints in their Changed signals, while their Set
    /// commands send strings.
    /// </summary>
    public class CharacterCombatStateChangedSignal : ASignal<int, int> {}
    public class CharacterCommSignalChangedSignal : ASignal<int, bool> {}
    public class CharacterDamageAbsorptionEnabledChangedSignal : ASignal<int, bool> {}
    /// <summary>
    /// The whole set arrives as one List&lt;int&gt;, not one entry at a time.
    /// </summary>
    public class CharacterDeepScannedByChangedSignal : ASignal<int, List<int>> {}
    public class CharacterDescriptionChangedSignal : ASignal<int, string> {}
    public class CharacterDespawnedSignal : ASignal<int> {}
    public class CharacterDetectabilityChangedSignal : ASignal<int, float> {}
    public class CharacterEnemiesChangedSignal : ASignal<int, List<string>> {}
    public class CharacterEnginesPercentChangedSignal : ASignal<int, float> {}
    public class CharacterHealthChangedSignal : ASignal<int, float> {}
    public class CharacterHealthRegenEnabledChangedSignal : ASignal<int, bool> {}
    public class CharacterHealthRegenRateChangedSignal : ASignal<int, float> {}
    /// <summary>
    /// Pairs the int with a separate string id.
    /// </summary>
    public class CharacterIdChangedSignal : ASignal<int, string> {}
    public class CharacterIdentifiedByChangedSignal : ASignal<int, List<int>> {}
    public class CharacterIgnoreIdentificationOnNameTagChangedSignal : ASignal<int, bool> {}
    public class CharacterLabelsChangedSignal : ASignal<int, List<string>> {}
    public class CharacterMaxHealthChangedSignal : ASignal<int, float> {}
    public class CharacterMaxShieldsChangedSignal : ASignal<int, float> {}
    public class CharacterMotionStateChangedSignal : ASignal<int, int> {}
    public class CharacterNameChangedSignal : ASignal<int, string> {}
    public class CharacterNormalizedSpeedChangedSignal : ASignal<int, float> {}
    public class CharacterNormalizedTurnSpeedChangedSignal : ASignal<int, float> {}
    public class CharacterRemoveEnemyCommandSignal : ASignal<int, string> {}
    public class CharacterRemoveLabelCommandSignal : ASignal<int, string> {}
    public class CharacterRotateToFaceCommandSignal : ASignal<int, string> {}
    public class CharacterSensorSpriteChangedSignal : ASignal<int, Sprite> {}
    public class CharacterSensorSpriteColorChangedSignal : ASignal<int, string> {}
    public class CharacterSetAggroRangeCommandSignal : ASignal<int, string> {}
    public class CharacterSetCanAttackCommandSignal : ASignal<int, string> {}
    public class CharacterSetCanMoveCommandSignal : ASignal<int, string> {}
    public class CharacterSetClassificationCommandSignal : ASignal<int, string> {}
    public class CharacterSetCombatStateCommandSignal : ASignal<int, string> {}
    public class CharacterSetCommSignalCommandSignal : ASignal<int, string> {}
    public class CharacterSetDamageAbsorptionEnabledCommandSignal : ASignal<int, string> {}
    public class CharacterSetDeepScannedByCommandSignal : ASignal<int, string> {}
    public class CharacterSetDescriptionCommandSignal : ASignal<int, string> {}
    public class CharacterSetDetailsCommandSignal : ASignal<int, string> {}
    public class CharacterSetDetectabilityCommandSignal : ASignal<int, string> {}
    public class CharacterSetEnemiesCommandSignal : ASignal<int, string> {}
    public class CharacterSetEnginesPercentCommandSignal : ASignal<int, string> {}
    public class CharacterSetHealthCommandSignal : ASignal<int, string> {}
    public class CharacterSetHealthRegenEnabledCommandSignal : ASignal<int, string> {}
    public class CharacterSetHealthRegenPerSecondCommandSignal : ASignal<int, string> {}
    public class CharacterSetIdentifiedByCommandSignal : ASignal<int, string> {}
    public class CharacterSetLabelsCommandSignal : ASignal<int, string> {}
    public class CharacterSetMaxHealthCommandSignal : ASignal<int, string> {}
    public class CharacterSetMaxShieldsCommandSignal : ASignal<int, string> {}
    public class CharacterSetMotionStateCommandSignal : ASignal<int, string> {}
    public class CharacterSetNameCommandSignal : ASignal<int, string> {}
    public class CharacterSetNameTagVisibilityCommandSignal : ASignal<int, string> {}
    public class CharacterSetNormalizedSpeedCommandSignal : ASignal<int, string> {}
    public class CharacterSetNormalizedTurnSpeedCommandSignal : ASignal<int, string> {}
    public class CharacterSetRotationCommandSignal : ASignal<int, string> {}
    public class CharacterSetSensorSpriteColorCommandSignal : ASignal<int, string> {}
    public class CharacterSetSensorSpriteCommandSignal : ASignal<int, string> {}
    public class CharacterSetShieldsCommandSignal : ASignal<int, string> {}
    public class CharacterSetShieldsPercentCommandSignal : ASignal<int, string> {}
    public class CharacterSetShieldsRegenEnabledCommandSignal : ASignal<int, string> {}
    public class CharacterSetShieldsRegenPerSecondCommandSignal : ASignal<int, string> {}
    public class CharacterSetSizeCommandSignal : ASignal<int, string> {}
    public class CharacterSetWeaponsPercentCommandSignal : ASignal<int, string> {}
    public class CharacterSetWeaponsRangeCommandSignal : ASignal<int, string> {}
    public class CharacterShieldsChangedSignal : ASignal<int, float> {}
    public class CharacterShieldsPercentChangedSignal : ASignal<int, float> {}
    public class CharacterShieldsRegenEnabledChangedSignal : ASignal<int, bool> {}
    public class CharacterShieldsRegenRateChangedSignal : ASignal<int, float> {}
    public class CharacterShowNameTagChangedSignal : ASignal<int, bool> {}
    public class CharacterSizeChangedSignal : ASignal<int, float> {}
    /// <summary>
    /// IdentifiableObject dispatches this with its id and GameObject each time OnIdChanged receives
    /// an id other than -1. A RefreshHookSignal naming that id also triggers it, so it can fire
    /// more than once for the same object.
    /// </summary>
    public class CharacterSpawnedSignal : ASignal<int, GameObject> {}
    public class CharacterWeaponsPercentChangedSignal : ASignal<int, float> {}

    /// <summary>
    /// Stage-level signals follow, and these carry no int key.
    /// </summary>
    public class ClearStageCommandSignal : ASignal {}
    /// <summary>
    /// A despawn can be queued either by a string character id or by the int dynamic id.
    /// </summary>
    public class QueueDespawnByCharacterIdSignal : ASignal<string> {}
    public class QueueDespawnByDynamicIdSignal : ASignal<int> {}
    public class RefreshModelsOnClientViewscreenSignal : ASignal {}
    public class RequestClearStageSignal : ASignal {}
    /// <summary>
    /// The Action in the payload is the reply channel: the listener hands back the GameObject by
    /// invoking it.
    /// </summary>
    public class RequestModelSignal : ASignal<string, Action<GameObject>> {}
    /// <summary>
    /// The reply Action receives the int as well as the GameObject.
    /// </summary>
    public class RequestSpawnedGameObjectSignal : ASignal<int, Action<int, GameObject>> {}
    public class SetSpawnTrayCommandSignal : ASignal<int, string> {}
    /// <summary>
    /// AssignedShip.SetId dispatches this with the new ship id, just before it dispatches
    /// RefreshHookSignal for the same id.
    /// </summary>
    public class ShipAssignedSignal : ASignal<int> {}
    /// <summary>
    /// Spawn tray contents arrive as a List&lt;string&gt;, while SetSpawnTrayCommandSignal sends
    /// them as a single string.
    /// </summary>
    public class SpawnTrayChangedSignal : ASignal<int, List<string>> {}
}
