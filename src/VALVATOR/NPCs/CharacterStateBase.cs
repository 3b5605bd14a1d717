/*
 * Holds the networked identity and physical state of one NPC character: its id, name,
 * classification, description, comm signal, detectability, size, towability, and the lists of
 * object ids that have identified or deep-scanned it. The server fills these values from a
 * CharacterConfig in SetCharacterDetails. Later it changes them through Command methods, which
 * listen on global signals and carry small JSON cue payloads. Mirror synchronises the values to
 * clients, and each change hook re-dispatches a matching signal with this object's spawned id so
 * other systems can react. Identification and deep scans can also fire cue cards from the stored
 * behavior config, and a deep scan can randomly make the character attack the scanner.
 */
using System;
using System.Collections.Generic;
using Cue = VALVATOR.Scripting.Cue;
using Cysharp.Threading.Tasks;
using VALVATOR.Config;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Networking;
using VALVATOR.NPCs.Spawning;
using deVoid.Utils;
using VALVATOR.AddressableScripts;
using VALVATOR.CoreTypes;
using VALVATOR.Scripting;
using Mirror;
using Template.Scripts.Utilities;
using UnityEngine;
using Random = UnityEngine.Random;

namespace VALVATOR.NPCs
{
    public partial class CharacterStateBase : NetworkBehaviour
    {
        /// <summary>
        /// Synced config id; the hook announces it through CharacterIdChangedSignal.
        /// </summary>
        [Space(10)]
        [SyncVar(hook = nameof(CharacterIdChangedHook))]
        [SerializeField, ReadOnly] private string characterId = "";

        /// <summary>
        /// Display name; its hook also renames the root GameObject through UpdateName.
        /// </summary>
        [Space(10)]
        [SyncVar(hook = nameof(NameChangedHook))]
        [SerializeField, ReadOnly] private string characterName = "";

        /// <summary>
        /// Supplies the spawned Id that every Command compares against its target and that every
        /// signal carries.
        /// </summary>
        [SerializeField] protected SpawnedObject spawnedObject;
        
        [SyncVar(hook = nameof(ClassificationChangedHook))]
        [SerializeField, ReadOnly] private string classification = "";

        [SyncVar(hook = nameof(CommSignalChangedHook))]
        [SerializeField, ReadOnly] private bool commSignal;

        [SyncVar(hook = nameof(DescriptionChangedHook))]
        [SerializeField, ReadOnly] private string description = "";

        [SyncVar(hook = nameof(DetectabilityChangedHook))]
        [SerializeField, ReadOnly] private float detectability = 1.0f;

        /// <summary>
        /// No hook, so changes to this value raise no signal; read it through CanBeTowed.
        /// </summary>
        [SyncVar] [SerializeField, ReadOnly] private bool canBeTowed;
        
        /// <summary>
        /// Object that is renamed, scaled and moved as the character; it can differ from this
        /// component's GameObject.
        /// </summary>
        [SerializeField] private GameObject rootObject;
        /// <summary>
        /// Optional; SetBehavior skips it when unassigned.
        /// </summary>
        [SerializeField] private CollisionHandler collisionHandler;
        
        // identifiedByList and deepScannedByList
        [SerializeField] private SyncListInt identifiedByList;
        /// <summary>
        /// Both lists hold ids of the objects that scanned this character; their change callbacks
        /// are wired in Awake.
        /// </summary>
        [SerializeField] private SyncListInt deepScannedByList;
        
        [Header("Physics")]
        [SerializeField] private Collider defaultCollider;
        [SerializeField] private Rigidbody myRigidbody;
        /// <summary>
        /// When set, replaces defaultCollider; see SetCustomColliders.
        /// </summary>
        [SerializeField, ReadOnly] private CustomColliders customColliders;
        
        /// <summary>
        /// Kept between 1 and 3000 by SetSize.
        /// </summary>
        [SyncVar(hook = nameof(SizeChangedHook))]
        [SerializeField, ReadOnly] private float size = 1.0f;

        /// <summary>
        /// Cached on the server in SetCharacterDetails; while it is null, identify and deep-scan
        /// events add ids but trigger no cue cards or attacks.
        /// </summary>
        private NpcBehaviorConfig _behaviorConfig;
        
        /// <summary>
        /// JSON payload for CmdSetName; an empty or missing name is ignored.
        /// </summary>
        [Serializable]
        public class SetCharacterNameCue
        {
            public string name;
        }
        
        [Serializable]
        public class SetCharacterClassificationCue
        {
            public string classification;
        }
        
        [Serializable]
        public class SetCharacterDescriptionCue
        {
            public string description;
        }
        
        /// <summary>
        /// JSON payload for CmdSetDetails; each empty field is skipped, so a cue can update any
        /// subset of the three values but cannot clear one to empty.
        /// </summary>
        [Serializable]
        public class SetCharacterDetailsCue
        {
            public string name;
            public string classification;
            public string description;
        }

        /// <summary>
        /// A value of true adds id to the list and false removes it; an id of -1 stands for the
        /// player ship.
        /// </summary>
        [Serializable]
        public class SetCharacterIdentifiedByCue
        {
            public int id;
            public bool value;
        }
        
        [Serializable]
        public class SetCharacterDeepScannedByCue
        {
            public int id;
            public bool value;
        }
        
        #region Set Character Details
        
        public string CharacterId => characterId;
        
        /// <summary>
        /// Subscribes list callbacks and global command signals; each line has a matching removal
        /// in OnDestroy, so a destroyed character stops receiving signals meant for others.
        /// </summary>
        private void Awake()
        {
            identifiedByList.IntList.OnAdd += OnIdentifiedByAdded;
			identifiedByList.IntList.OnSet += OnIdentifiedByChanged;
			identifiedByList.IntList.OnRemove += OnIdentifiedByRemoved;
			identifiedByList.IntList.OnClear += OnIdentifiedByCleared;

			deepScannedByList.IntList.OnAdd += OnDeepScannedByAdded;
			deepScannedByList.IntList.OnSet += OnDeepScannedByChanged;
			deepScannedByList.IntList.OnRemove += OnDeepScannedByRemoved;
			deepScannedByList.IntList.OnClear += OnDeepScannedByCleared;
            
			// Every character instance listens to the same global signals, so each Cmd handler
			// first filters by target object id.
			Signals.Get<CharacterSetNameCommandSignal>().AddListener(CmdSetName);
			Signals.Get<CharacterSetClassificationCommandSignal>().AddListener(CmdSetClassification);
			Signals.Get<CharacterSetDescriptionCommandSignal>().AddListener(CmdSetDescription);
			Signals.Get<CharacterSetIdentifiedByCommandSignal>().AddListener(CmdSetIdentifiedBy);
			Signals.Get<CharacterSetDeepScannedByCommandSignal>().AddListener(CmdSetDeepScannedBy);
			Signals.Get<CharacterSetDetailsCommandSignal>().AddListener(CmdSetDetails);
			Signals.Get<CharacterSetSizeCommandSignal>().AddListener(CmdSetSize);
			Signals.Get<CharacterSetCommSignalCommandSignal>().AddListener(CmdSetCommSignal);
			Signals.Get<CharacterSetDetectabilityCommandSignal>().AddListener(CmdSetDetectability);
			Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
			
            // Clients learn the spawned Id later than Awake, so the root name is rebuilt once the
            // Id arrives.
            spawnedObject.OnIdSetOnClient += UpdateName;
        }

        private void OnDestroy()
        {
            identifiedByList.IntList.OnAdd -= OnIdentifiedByAdded;
            identifiedByList.IntList.OnSet -= OnIdentifiedByChanged;
            identifiedByList.IntList.OnRemove -= OnIdentifiedByRemoved;
            identifiedByList.IntList.OnClear -= OnIdentifiedByCleared;

            deepScannedByList.IntList.OnAdd -= OnDeepScannedByAdded;
            deepScannedByList.IntList.OnSet -= OnDeepScannedByChanged;
            deepScannedByList.IntList.OnRemove -= OnDeepScannedByRemoved;
            deepScannedByList.IntList.OnClear -= OnDeepScannedByCleared;

            Signals.Get<CharacterSetNameCommandSignal>().RemoveListener(CmdSetName);
            Signals.Get<CharacterSetClassificationCommandSignal>().RemoveListener(CmdSetClassification);
            Signals.Get<CharacterSetDescriptionCommandSignal>().RemoveListener(CmdSetDescription);
            Signals.Get<CharacterSetIdentifiedByCommandSignal>().RemoveListener(CmdSetIdentifiedBy);
            Signals.Get<CharacterSetDeepScannedByCommandSignal>().RemoveListener(CmdSetDeepScannedBy);
            Signals.Get<CharacterSetDetailsCommandSignal>().RemoveListener(CmdSetDetails);
            Signals.Get<CharacterSetSizeCommandSignal>().RemoveListener(CmdSetSize);
            Signals.Get<CharacterSetCommSignalCommandSignal>().RemoveListener(CmdSetCommSignal);
            Signals.Get<CharacterSetDetectabilityCommandSignal>().RemoveListener(CmdSetDetectability);
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);

            spawnedObject.OnIdSetOnClient -= UpdateName;
        }
        
        /// <summary>
        /// Mirror runs a SyncVar hook only when the value changes, so this calls every hook with
        /// equal old and new values to re-dispatch the current state to listeners. Size has no call
        /// here, so SizeChangedHook is not replayed.
        /// </summary>
        private void RefreshHooks(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId)
                return;
            
            identifiedByList.RefreshAllItems();
            deepScannedByList.RefreshAllItems();
            CharacterIdChangedHook(characterId, characterId);
            NameChangedHook(characterName, characterName);
            ClassificationChangedHook(classification, classification);
            DescriptionChangedHook(description, description);
            CommSignalChangedHook(commSignal, commSignal);
            DetectabilityChangedHook(detectability, detectability);
        }

        /// <summary>
        /// Produces names like "Drone [42]" for characterName "Drone" and Id 42.
        /// </summary>
        private void UpdateName()
        {
            rootObject.name = $"{characterName} [{spawnedObject.Id}]";
        }

        /// <summary>
        /// Ignored on clients. A non-null set takes over the default collider's trigger mode and
        /// disables the default collider; passing null turns the default collider back on.
        /// </summary>
        internal void SetCustomColliders(CustomColliders newCustomColliders)
        {
            if (!isServer)
                return;
            
            customColliders = newCustomColliders;
            if (customColliders != null)
            {
                customColliders.SetTrigger(defaultCollider.isTrigger);
                defaultCollider.enabled = false;
            }
            else
            {
                defaultCollider.enabled = true;
            }
        }

        /// <summary>
        /// Server-side setup from config. Missing optional values fall back to the config defaults,
        /// to no comm signal, and to towable. The behavior config is cached last, so identify and
        /// scan cue cards only run after this call.
        /// </summary>
        [Server]
        public virtual void SetCharacterDetails(CharacterConfig characterConfig, Vector3 warpInPosition, bool warpIn = false)
        {
            SetCharacterId(characterConfig.id);
            SetName(characterConfig.name);
            SetClassification(characterConfig.classification);
            SetDescription(characterConfig.description);
            SetSize(characterConfig.Size ?? CharacterConfig.DefaultSize);
            SetCommSignal(characterConfig.CommSignal ?? false);
            SetDetectability(characterConfig.Detectability ?? CharacterConfig.DefaultDetectability);
            SetCanBeTowed(characterConfig.CanBeTowed ?? true);
            SetPhysics(characterConfig.physics);
            SetBehavior(characterConfig.behavior);
            // The appearance state may be absent, so it is initialised only when present.
            spawnedObject.NpcAppearanceState?.Initialize(characterConfig.appearance);
            _behaviorConfig = characterConfig.behavior;
        }

        /// <summary>
        /// requiresAuthority is false, so any client may send this; it runs on the server. Data
        /// that fails to parse is logged and changes nothing.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetDetails(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;
            
            if (JsonHelper.TryDeserializeObject<SetCharacterDetailsCue>(data, out var cue))
            {
                if (!string.IsNullOrEmpty(cue.name))
                    SetName(cue.name);
                if (!string.IsNullOrEmpty(cue.classification))
                    SetClassification(cue.classification);
                if (!string.IsNullOrEmpty(cue.description))
                    SetDescription(cue.description);
            }
            else
            {
                Debug.LogError($"[CharacterStateBase] Failed to parse Set Character Details cue: {data}");
            }
        }

        [Command(requiresAuthority = false)]
        private void CmdSetName(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;
            
            if (JsonHelper.TryDeserializeObject<SetCharacterNameCue>(data, out var cue))
            {
                if (!string.IsNullOrEmpty(cue.name))
                    SetName(cue.name);
            }
            else
            {
                Debug.LogError($"[CharacterStateBase] Failed to parse Set Character Name cue: {data}");
            }
        }

        /// <summary>
        /// Writing through the Network-prefixed property, rather than the field, is what makes
        /// Mirror sync the value and run the hook.
        /// </summary>
        [Server]
        private void SetCharacterId(string newValue)
        {
            NetworkcharacterId = newValue;
        }

        private void CharacterIdChangedHook(string oldValue, string newValue)
        {
            Signals.Get<CharacterIdChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        
        [Server]
        private void SetName(string newValue)
        {
            NetworkcharacterName = newValue;
        }

        /// <summary>
        /// The signal is dispatched before the GameObject rename, so listeners see the new value.
        /// </summary>
        private void NameChangedHook(string oldValue, string newValue)
        {
            Signals.Get<CharacterNameChangedSignal>().Dispatch(spawnedObject.Id, newValue);
            UpdateName();
        }
        
        [Command(requiresAuthority = false)]
        private void CmdSetClassification(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;
            
            if (JsonHelper.TryDeserializeObject<SetCharacterClassificationCue>(data, out var cue))
            {
                if (!string.IsNullOrEmpty(cue.classification))
                    SetClassification(cue.classification);
            }
            else
            {
                Debug.LogError($"[CharacterStateBase] Failed to parse Set Character Classification cue: {data}");
            }
        }

        [Server]
        private void SetClassification(string newValue)
        {
            Networkclassification = newValue;
        }

        private void ClassificationChangedHook(string oldValue, string newValue)
        {
            Signals.Get<CharacterClassificationChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        
        [Command(requiresAuthority = false)]
        private void CmdSetDescription(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;
            
            if (JsonHelper.TryDeserializeObject<SetCharacterDescriptionCue>(data, out var cue))
            {
                if (!string.IsNullOrEmpty(cue.description))
                    SetDescription(cue.description);
            }
            else
            {
                Debug.LogError($"[CharacterStateBase] Failed to parse Set Character Description cue: {data}");
            }
        }

        [Server]
        private void SetDescription(string newValue)
        {
            Networkdescription = newValue;
        }

        private void DescriptionChangedHook(string oldValue, string newValue)
        {
            Signals.Get<CharacterDescriptionChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        #endregion

        #region Set CommSignal

        [Server]
        private void SetCommSignal(bool newValue)
        {
            NetworkcommSignal = newValue;
        }
        
        [Command(requiresAuthority = false)]
        private void CmdSetCommSignal(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;
            
            // Unlike the string setters, this applies whatever value parses, including false.
            if (JsonHelper.TryDeserializeObject<MultipurposeBoolValueCue>(data, out var cue))
            {
                SetCommSignal(cue.value);
            }
            else
            {
                Debug.LogError($"[CharacterStateBase] Failed to parse Set Character Comm Signal cue: {data}");
            }
        }
        
        private void CommSignalChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<CharacterCommSignalChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        /// <summary>
        /// Only SetCharacterDetails calls this; no Command changes towability.
        /// </summary>
        [Server]
        private void SetCanBeTowed(bool newValue)
        {
            NetworkcanBeTowed = newValue;
        }

        #endregion

        #region Set Identified By

        /// <summary>
        /// On true, adds the id and then runs the config's cue cards. The onIdentifiedSelf cards
        /// execute against this character's Id, and the onIdentifiedOther cards execute against the
        /// identifying object's id. Each call with true adds the id and runs the cards again. False
        /// only removes the id and triggers nothing.
        /// </summary>
        [Server]
        private void SetIdentifiedBy(int id, bool value)
        {
            if (value)
            {
                identifiedByList.Add(id);
                
                // Returns before the cue cards but after the add, so the list still records the
                // identification.
                if (_behaviorConfig == null)
                    return;
                
                if (_behaviorConfig.onIdentifiedSelf?.cueCardIds != null)
                {
                    foreach (string cueCardId in _behaviorConfig.onIdentifiedSelf.cueCardIds)
                    {
                        Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile",
                            new { id = cueCardId }, spawnedObject.Id);
                    }
                }
                
                if (_behaviorConfig.onIdentifiedOther?.cueCardIds != null)
                {
                    foreach (string cueCardId in _behaviorConfig.onIdentifiedOther.cueCardIds)
                    {
                        Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile",
                            new { id = cueCardId }, id);
                    }
                }
            }
            else
            {
                identifiedByList.Remove(id);
            }
        }

        /// <summary>
        /// All four list callbacks ignore their arguments and dispatch the whole current list, so
        /// listeners always get the full set rather than a change.
        /// </summary>
        private void OnIdentifiedByAdded(int index)
        {
            Signals.Get<CharacterIdentifiedByChangedSignal>().Dispatch(spawnedObject.Id, identifiedByList.Contents);
        }

        private void OnIdentifiedByChanged(int index, int oldValue)
        {
            Signals.Get<CharacterIdentifiedByChangedSignal>().Dispatch(spawnedObject.Id, identifiedByList.Contents);
        }

        private void OnIdentifiedByRemoved(int index, int value)
        {
            Signals.Get<CharacterIdentifiedByChangedSignal>().Dispatch(spawnedObject.Id, identifiedByList.Contents);
        }

        private void OnIdentifiedByCleared()
        {
            Signals.Get<CharacterIdentifiedByChangedSignal>().Dispatch(spawnedObject.Id, identifiedByList.Contents);
        }
        
        [Command(requiresAuthority = false)]
        private void CmdSetIdentifiedBy(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;
            
            if (JsonHelper.TryDeserializeObject<SetCharacterIdentifiedByCue>(data, out SetCharacterIdentifiedByCue cue))
            {
                int id = cue.id;
                // -1 is the placeholder for the player ship, resolved here on the server before
                // the list is changed.
                if(id == -1)
                    id = SpawnedObject.GetPlayerShipId();
                SetIdentifiedBy(id, cue.value);
            }
            else
            {
                Debug.LogError($"[CharacterStateBase] Failed to parse Set Character Identified By cue: {data}");
            }
        }

        #endregion

        #region Set Deep Scanned By

        /// <summary>
        /// Works like SetIdentifiedBy, using the deep-scan lists and cue-card sets, and may add a
        /// random attack on the scanner afterwards.
        /// </summary>
        [Server]
        private void SetDeepScannedBy(int id, bool value)
        {
            if (value)
            {
                deepScannedByList.Add(id);
                
                if (_behaviorConfig == null)
                    return;
                
                if (_behaviorConfig.onDeepScannedSelf?.cueCardIds != null)
                {
                    foreach (string cueCardId in _behaviorConfig.onDeepScannedSelf.cueCardIds)
                    {
                        Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile",
                            new { id = cueCardId }, spawnedObject.Id);
                    }
                }
                
                if (_behaviorConfig.onDeepScannedOther?.cueCardIds != null)
                {
                    foreach (string cueCardId in _behaviorConfig.onDeepScannedOther.cueCardIds)
                    {
                        Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile",
                            new { id = cueCardId }, id);
                    }
                }
                
                // A null or non-positive probability skips the roll. Example: with probability
                // 0.25, a roll of 0.1 starts an attack and a roll of 0.6 does not. Random.Range on
                // floats includes 1, so a probability of 1 always attacks.
                if (_behaviorConfig.AttackOnDeepScanProbability is > 0 &&
                    Random.Range(0f, 1f) <= _behaviorConfig.AttackOnDeepScanProbability)
                {
                    // Combat and motion states are both set to Attacking with the scanner's id as
                    // the target, both on this character.
                    Cue.CreateAndExecute("Character.SetCombatState",
                        new { state = CharacterCombatStateEnum.Attacking, Id = id }, spawnedObject.Id);
                    Cue.CreateAndExecute("Character.SetMotionState",
                        new { state = CharacterMotionStateEnum.Attacking, Id = id }, spawnedObject.Id);
                }
            }
            else
            {
                deepScannedByList.Remove(id);
            }
        }

        private void OnDeepScannedByAdded(int index)
        {
            Signals.Get<CharacterDeepScannedByChangedSignal>().Dispatch(spawnedObject.Id, deepScannedByList.Contents);
        }

        private void OnDeepScannedByChanged(int index, int oldValue)
        {
            Signals.Get<CharacterDeepScannedByChangedSignal>().Dispatch(spawnedObject.Id, deepScannedByList.Contents);
        }

        private void OnDeepScannedByRemoved(int index, int value)
        {
            Signals.Get<CharacterDeepScannedByChangedSignal>().Dispatch(spawnedObject.Id, deepScannedByList.Contents);
        }

        private void OnDeepScannedByCleared()
        {
            Signals.Get<CharacterDeepScannedByChangedSignal>().Dispatch(spawnedObject.Id, deepScannedByList.Contents);
        }
        
        [Command(requiresAuthority = false)]
        private void CmdSetDeepScannedBy(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;
            
            if (JsonHelper.TryDeserializeObject<SetCharacterDeepScannedByCue>(data, out SetCharacterDeepScannedByCue cue))
            {
                int id = cue.id;
                // Same -1 to player-ship substitution as for identification.
                if(id == -1)
                    id = SpawnedObject.GetPlayerShipId();
                SetDeepScannedBy(id, cue.value);
            }
            else
            {
                Debug.LogError($"[CharacterStateBase] Failed to parse Set Character Deep Scanned By cue: {data}");
            }
        }

        #endregion
        
        /// <summary>
        /// Clamp01 keeps the value within 0 and 1, so 1.5 is stored as 1 and -0.2 as 0.
        /// </summary>
        [Server]
        public void SetDetectability(float newValue)
        {
            Networkdetectability = Mathf.Clamp01(newValue);
        }
        
        [Command(requiresAuthority = false)]
        private void CmdSetDetectability(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;
            
            // The value is not checked here; SetDetectability clamps it.
            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var cue))
            {
                SetDetectability(cue.value);
            }
            else
            {
                Debug.LogError($"[CharacterState] Failed to parse Set Detectability Signal cue: {data}");
            }
        }
        
        private void DetectabilityChangedHook(float oldValue, float newValue)
        {
            Signals.Get<CharacterDetectabilityChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        
        /// <summary>
        /// Each physics setting is optional and overrides only when present; with a null config
        /// nothing changes. Solid true makes the collider non-trigger, and false makes it a
        /// trigger.
        /// </summary>
        [Server]
        private void SetPhysics(NpcPhysicsConfig physics)
        {
            if (physics != null && physics.Solid != null)
                defaultCollider.isTrigger = !(bool)physics.Solid;
            
            if (physics != null && physics.Mass != null)
                myRigidbody.mass = (float)physics.Mass;
            
            if (physics != null && physics.LinearDamping != null)
                myRigidbody.linearDamping = (float)physics.LinearDamping;
            
            if (physics != null && physics.AngularDamping != null)
                myRigidbody.angularDamping = (float)physics.AngularDamping;
        }

        /// <summary>
        /// The behavior config, which may be null, goes to the collision handler only when one is
        /// assigned.
        /// </summary>
        [Server]
        private void SetBehavior(NpcBehaviorConfig behavior)
        {
            if (collisionHandler != null)
            {
                collisionHandler.Initialize(behavior);
            }
        }
        
        /// <summary>
        /// Clamps to 1 to 3000, so 0.5 becomes 1 and 5000 becomes 3000. The scale is then set from
        /// the field, which already holds the clamped value, so the object is scaled evenly on all
        /// three axes on the server.
        /// </summary>
        [Server]
        private void SetSize(float newValue)
        {
            Networksize = Mathf.Clamp(newValue, 1f, 3000f);
            rootObject.transform.localScale = new Vector3(size, size, size);
        }
        
        /// <summary>
        /// Follows the same target filter and JSON parsing as the other Cmd handlers; range limits
        /// are left to SetSize.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetSize(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
                return;
            
            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var cue))
            {
                SetSize(cue.value);
            }
            else
            {
                Debug.LogError($"[CharacterState] Failed to parse Set Size Signal cue: {data}");
            }
        }

        /// <summary>
        /// Only dispatches the new size; it does not touch the transform.
        /// </summary>
        private void SizeChangedHook(float oldValue, float newValue)
        {
            Signals.Get<CharacterSizeChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        #region Set Position
        
        /// <summary>
        /// Unlike the signal-driven Commands, this has no target id check; it acts on the instance
        /// it is called on. The async work is fire-and-forget.
        /// </summary>
        [Command(requiresAuthority = false)]
        public void CmdSetPosition(Vector3 newValue)
        {
            SetPositionInternal(newValue).Forget();
        }
        
        /// <summary>
        /// Notifies the appearance state before moving. It then writes the position, waits one
        /// frame, and writes the same position again, so any change made to the position during
        /// that frame is overwritten by the requested value.
        /// </summary>
        [Server]
        private async UniTaskVoid SetPositionInternal(Vector3 newValue)
        {
            spawnedObject.NpcAppearanceState.CmdOnMovedByFlightDirector();
            rootObject.transform.position = newValue;
            await UniTask.Yield();
            rootObject.transform.position = newValue;
        }

        #endregion

        public bool CommSignal => commSignal;

        public float Detectability => detectability;

        public bool CanBeTowed => canBeTowed;

        public float Size => size;

        /// <summary>
        /// Both list accessors return the sync lists' Contents, the same list the change signals
        /// carry.
        /// </summary>
        public List<int> IdentifiedBy => identifiedByList.Contents;
        
        public List<int> DeepScannedBy => deepScannedByList.Contents;

        public string CharacterName => characterName;

        public string Classification => classification;

        public string Description => description;
    }
}
