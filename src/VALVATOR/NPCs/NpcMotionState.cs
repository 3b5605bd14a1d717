/*
 * Holds an NPC's networked movement settings and its current motion state on the server, and
 * mirrors them to clients through Mirror SyncVars. Outside scripts drive it through Signals whose
 * listeners are the Cmd methods. Each one parses a JSON cue, drops it unless the object id matches
 * this NPC, and calls a server-only setter that writes the SyncVar and raises a C# event for
 * server-side listeners. On clients, SyncVar hooks rebroadcast speed, turn speed and motion state
 * as Signals keyed by the NPC id. Each server frame, Update checks whether a pursued or fled
 * target has died and, after a two-second wait, drops the NPC to ManualOverride.
 */
using System;
using Cysharp.Threading.Tasks;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs.Spawning;
using VALVATOR.NPCs.Steering;
using VALVATOR.Scripting;
using deVoid.Utils;
using Mirror;
using PrimeTween;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.NPCs
{
    public partial class NpcMotionState : NetworkBehaviour
    {
        /// <summary>
        /// Raised with the towed flag and the towing object each time CmdSetBeingTowed runs for
        /// this NPC, even when the values have not changed.
        /// </summary>
        public event Action<bool, SpawnedObject> OnTowedChangedEvent;
        public event Action<bool> OnRootedChangedEvent;
        public event Action<bool> OnEnginesOnlineChangedEvent;
        
        [SerializeField]
        private SpawnedObject  spawnedObject;
        
        [SerializeField]
        private NpcHealthState npcHealthState;
        
        [SerializeField]
        private NpcMotionLoader motionLoader;

        /// <summary>
        /// Synced to clients without a hook and written only by SetCanMove, which turns a missing
        /// cue value into false.
        /// </summary>
        [Space(10)]
        [SyncVar]
        [ReadOnly]
        [SerializeField]
        private bool            canMove;

        /// <summary>
        /// SetNormalizedSpeed keeps this within 0..1. The hook rebroadcasts each change as a
        /// Signal.
        /// </summary>
        [SyncVar(hook = nameof(OnNormalizedSpeedChanged))] 
        [ReadOnly]
        [SerializeField]
        private float           normalizedSpeed;

        [SyncVar(hook = nameof(OnNormalizedTurnSpeedChanged))]
        [ReadOnly]
        [SerializeField]
        private float           normalizedTurnSpeed;

        /// <summary>
        /// Never negative: SetAggroRange clamps at zero and uses the config default when no value
        /// is given.
        /// </summary>
        [SyncVar]
        [ReadOnly]
        [SerializeField]
        private float           aggroRange;

        /// <summary>
        /// Network copy of the motion state as an int. Its hook writes currentMotionState on
        /// clients, so currentMotionState itself needs no SyncVar.
        /// </summary>
        [SyncVar(hook = nameof(OnMotionStateIntChanged))] 
        private int _motionStateInt;

        [ReadOnly]
        [SerializeField]
        private CharacterMotionStateEnum currentMotionState;

        /// <summary>
        /// Synced id of the pursue, attack or flee target. A cue id of -1 is replaced with the
        /// player ship id before it is stored.
        /// </summary>
        [SyncVar]
        [ReadOnly]
        [SerializeField]
        private int             targetId;
        
        /// <summary>
        /// Not synced. It is assigned only in CmdSetMotionState from targetId, and read by
        /// TargetIsDead and the gizmo.
        /// </summary>
        [ReadOnly]
        [SerializeField]
        private SpawnedObject     target;
        
        [SyncVar]
        [ReadOnly]
        [SerializeField] 
        private Vector3         targetPoint;
        
        /// <summary>
        /// Replaced only by a WaypointFollowing cue with at least one point, so an empty list in a
        /// cue keeps the previous route.
        /// </summary>
        [SyncVar]
        [ReadOnly]
        [SerializeField]
        private System.Collections.Generic.List<Vector3> waypoints;
        
        [SyncVar]
        [ReadOnly]
        [SerializeField]
        private bool            enginesOnline;
        
        [SyncVar]
        [ReadOnly]
        [SerializeField]
        private bool            beingTowed;
        
        /// <summary>
        /// Unlike beingTowed, this reference is not a SyncVar and is set only where
        /// CmdSetBeingTowed runs.
        /// </summary>
        [ReadOnly]
        [SerializeField]
        private SpawnedObject     towingObject;
        
        [SyncVar]
        [ReadOnly]
        [SerializeField]
        private bool            rooted;

        /// <summary>
        /// Set while a two-second delayed re-check is pending, so Update does not schedule a new
        /// delay on every frame that the target stays dead.
        /// </summary>
        private bool _waitingToFindNewTarget;

        public SpawnedObject SpawnedObject => spawnedObject;
        public bool CanMove => canMove;
        public float NormalizedSpeed => normalizedSpeed;
        public float NormalizedTurnSpeed => normalizedTurnSpeed;
        public float AggroRange => aggroRange;
        public CharacterMotionStateEnum CurrentMotionState => currentMotionState;
        public int TargetId => targetId;
        public SpawnedObject Target => target;
        public Vector3 TargetPoint => targetPoint;
        public System.Collections.Generic.List<Vector3> Waypoints => waypoints;
        public bool EnginesOnline => enginesOnline;
        public bool BeingTowed => beingTowed;
        public SpawnedObject TowingObject => towingObject;
        public bool Rooted => rooted;

        /// <summary>
        /// Subscribes the command methods to global Signals. Every NPC hears every signal, so each
        /// handler begins by comparing the payload's object id with its own.
        /// </summary>
        private void Awake()
        {
            Signals.Get<CharacterSetCanMoveCommandSignal>().AddListener(CmdSetCanMove);
            Signals.Get<CharacterSetNormalizedSpeedCommandSignal>().AddListener(CmdSetNormalizedSpeed);
            Signals.Get<CharacterSetNormalizedTurnSpeedCommandSignal>().AddListener(CmdSetNormalizedTurnSpeed);
            Signals.Get<CharacterSetMotionStateCommandSignal>().AddListener(CmdSetMotionState);
            Signals.Get<CharacterSetAggroRangeCommandSignal>().AddListener(CmdSetAggroRange);
            Signals.Get<CharacterSetRotationCommandSignal>().AddListener(CmdSetRotation);
            Signals.Get<CharacterRotateToFaceCommandSignal>().AddListener(CmdRotateToFace);
            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
            spawnedObject.NpcHealthState.OnDiedServer += OnDied;
        }

        /// <summary>
        /// The engines-online link is made only here, so only the server reacts to it. OnDestroy
        /// removes it on every instance, which C# allows even when the handler was never added.
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();
            npcHealthState.OnEnginesOnlineChanged += SetEnginesOnline;
        }

        private void OnDestroy()
        {
            Signals.Get<CharacterSetCanMoveCommandSignal>().RemoveListener(CmdSetCanMove);
            Signals.Get<CharacterSetNormalizedSpeedCommandSignal>().RemoveListener(CmdSetNormalizedSpeed);
            Signals.Get<CharacterSetNormalizedTurnSpeedCommandSignal>().RemoveListener(CmdSetNormalizedTurnSpeed);
            Signals.Get<CharacterSetMotionStateCommandSignal>().RemoveListener(CmdSetMotionState);
            Signals.Get<CharacterSetAggroRangeCommandSignal>().RemoveListener(CmdSetAggroRange);
            Signals.Get<CharacterSetRotationCommandSignal>().RemoveListener(CmdSetRotation);
            Signals.Get<CharacterRotateToFaceCommandSignal>().RemoveListener(CmdRotateToFace);
            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
            spawnedObject.NpcHealthState.OnDiedServer -= OnDied;
            npcHealthState.OnEnginesOnlineChanged -= SetEnginesOnline;
        }

        /// <summary>
        /// Replays the motion-state and speed hooks with the current value as both old and new, so
        /// listeners get a fresh Signal for this NPC without any change. Turn speed is not
        /// replayed.
        /// </summary>
        private void RefreshHooks(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            OnMotionStateIntChanged(_motionStateInt, _motionStateInt);
            OnNormalizedSpeedChanged(normalizedSpeed, normalizedSpeed); 
        }

        private void Update()
        {

            if (!isServer)
            {
                return;
            }

            HandleLossOfTarget();
        }

        /// <summary>
        /// Handles Fleeing and Pursuing the same way. While the target lives it returns. Otherwise
        /// it starts one two-second delay, re-checks the target, and sets ManualOverride if the
        /// target is still dead. The callback checks only the target and not the current state.
        /// </summary>
        [Server]
        private void HandleLossOfTarget()
        {
            if (currentMotionState == CharacterMotionStateEnum.Fleeing)
            {
                if (!TargetIsDead())
                {
                    return;
                }
                if (_waitingToFindNewTarget)
                {
                    return;
                }
                _waitingToFindNewTarget = true;
                Tween.Delay(2f, null, false, true).OnComplete(delegate
                {
                    _waitingToFindNewTarget = false;
                    if (!TargetIsDead())
                    {
                        return;
                    }
                    SetMotionState(CharacterMotionStateEnum.ManualOverride);
                }, true);
            }
            else if (currentMotionState == CharacterMotionStateEnum.Pursuing)
            {
                if (!TargetIsDead())
                {
                    return;
                }
                if (_waitingToFindNewTarget)
                {
                    return;
                }
                _waitingToFindNewTarget = true;
                Tween.Delay(2f, null, false, true).OnComplete(delegate
                {
                    _waitingToFindNewTarget = false;
                    if (!TargetIsDead())
                    {
                        return;
                    }
                    SetMotionState(CharacterMotionStateEnum.ManualOverride);
                }, true);
            }
        }

        /// <summary>
        /// A missing or destroyed target counts as dead, because Unity's overloaded == treats
        /// destroyed objects as null. A target with no CharacterHealthState counts as alive, so it
        /// never triggers the loss handling.
        /// </summary>
        private bool TargetIsDead()
        {
            return target == null || (target.CharacterHealthState != null && !target.CharacterHealthState.Alive);
        }

        /// <summary>
        /// On death the server puts the NPC in None. OnCombatTargetAcquired ignores NPCs in None,
        /// so a dead NPC does not go back to attacking through it.
        /// </summary>
        [Server]
        private void OnDied()
        {
            SetMotionState(CharacterMotionStateEnum.None);
        }

        /// <summary>
        /// Applies speed, turn speed and movement first. If the config has no initial state, it
        /// logs and returns before the motion state, aggro range and motion loader are set up.
        /// Enum.Parse here is case-sensitive and throws on an unknown name, unlike the lenient
        /// parsing in CmdSetMotionState.
        /// </summary>
        [Server]
        internal void Initialize(NpcMotionConfig motionConfig, NpcBehaviorConfig behaviorConfig, bool warpIn, Vector3 warpInPosition)
        {
            SetNormalizedSpeed(motionConfig.NormalizedSpeed);
            SetNormalizedTurnSpeed(motionConfig.NormalizedTurnSpeed);
            SetCanMove(motionConfig.CanMove);
            string initialState = motionConfig.initialState;
            if (initialState == null)
            {
                Debug.LogError("[NpcMotionState] Invalid initial state!", gameObject);
                return;
            }
            CharacterMotionStateEnum newMotionState = Enum.Parse<CharacterMotionStateEnum>(initialState);
            SetMotionState(newMotionState);
            SetAggroRange(motionConfig.AggroRange);
            motionLoader.Initialize(behaviorConfig, warpIn, warpInPosition);
        }

        /// <summary>
        /// Arrival drops the NPC to None, which also turns later OnCombatTargetAcquired calls into
        /// no-ops until another state is set.
        /// </summary>
        [Server]
        internal void OnArrivedAtDestination()
        {
            SetMotionState(CharacterMotionStateEnum.None);
        }

        /// <summary>
        /// Switches to Attacking through a Character.SetMotionState cue that carries the new target
        /// id, rather than calling SetMotionState directly. It is ignored while the NPC is in None.
        /// </summary>
        [Server]
        internal void OnCombatTargetAcquired(int newTargetId)
        {
            if (currentMotionState == CharacterMotionStateEnum.None)
            {
                return;
            }
            Cue.CreateAndExecute("Character.SetMotionState", new { state = CharacterMotionStateEnum.Attacking, Id = newTargetId }, spawnedObject.Id);
        }

        /// <summary>
        /// Only an attacking NPC reacts here. Pursuing and Fleeing NPCs keep their state and are
        /// handled by HandleLossOfTarget instead.
        /// </summary>
        [Server]
        internal void OnCombatTargetLost()
        {
            if (currentMotionState != CharacterMotionStateEnum.Attacking)
            {
                return;
            }
            SetMotionState(CharacterMotionStateEnum.ManualOverride);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetCanMove(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            MultipurposeBoolValueCue cue;
            if (JsonHelper.TryDeserializeObject(data, out cue))
            {
                SetCanMove(cue.value);
                return;
            }
            Debug.LogError("[NpcMotionState] Failed to parse Character Set Can Move cue: " + data);
        }

        /// <summary>
        /// A null value means false.
        /// </summary>
        [Server]
        private void SetCanMove(bool? value)
        {
            canMove = value ?? false;
            OnCanMoveChangedEvent?.Invoke(canMove);
        }

        /// <summary>
        /// Clamps to 0..1 and treats a missing value as 0: 1.5 becomes 1, and -0.2 becomes 0. The
        /// C# event fires on every call, even when the value is unchanged.
        /// </summary>
        [Server]
        private void SetNormalizedSpeed(float? value)
        {
            normalizedSpeed = Mathf.Clamp01(value ?? 0.0f);
            OnNormalizedSpeedChangedEvent?.Invoke(normalizedSpeed);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetNormalizedSpeed(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            MultipurposeFloatValueCue cue;
            if (JsonHelper.TryDeserializeObject(data, out cue))
            {
                SetNormalizedSpeed(cue.value);
                return;
            }
            Debug.LogError("[NpcMotionState] Failed to parse Character Set Normalized Speed cue: " + data);
        }

        /// <summary>
        /// SyncVar hook, also called by RefreshHooks. It rebroadcasts the speed with this NPC's id.
        /// </summary>
        private void OnNormalizedSpeedChanged(float oldValue, float newValue)
        {
            Signals.Get<CharacterNormalizedSpeedChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        /// <summary>
        /// Uses the same clamp as SetNormalizedSpeed but raises no C# event. Other code learns of
        /// the change only through the SyncVar hook's Signal.
        /// </summary>
        [Server]
        private void SetNormalizedTurnSpeed(float? value)
        {
            normalizedTurnSpeed = Mathf.Clamp01(value ?? 0.0f);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetNormalizedTurnSpeed(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            MultipurposeFloatValueCue cue;
            if (JsonHelper.TryDeserializeObject(data, out cue))
            {
                SetNormalizedTurnSpeed(cue.value);
                return;
            }
            Debug.LogError("[NpcMotionState] Failed to parse Character Set Normalized TurnSpeed cue: " + data);
        }

        private void OnNormalizedTurnSpeedChanged(float oldValue, float newValue)
        {
            Signals.Get<CharacterNormalizedTurnSpeedChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        /// <summary>
        /// An empty state is dropped silently, with no log. The state name is parsed
        /// case-insensitively, and IsDefined rejects numeric strings such as "99", which TryParse
        /// would accept as an undefined value.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetMotionState(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            SetStateCue cue;
            if (JsonHelper.TryDeserializeObject(data, out cue))
            {
                if (string.IsNullOrEmpty(cue.state))
                {
                    return;
                }
                CharacterMotionStateEnum parsedCharacterMotionState;
                if (!Enum.TryParse(cue.state, true, out parsedCharacterMotionState) || !Enum.IsDefined(typeof(CharacterMotionStateEnum), parsedCharacterMotionState))
                {
                    Debug.LogError("[NpcMotionState] Failed to parse Character Set Motion State cue: " + data);
                    return;
                }
                // States that need a target or a destination take that data from the cue only when
                // it is present. Otherwise the previous target, point or route stays. The state is
                // still set, so Pursuing with no Id keeps chasing the old target.
                switch (parsedCharacterMotionState)
                {
                    case CharacterMotionStateEnum.Pursuing:
                    case CharacterMotionStateEnum.Attacking:
                    case CharacterMotionStateEnum.Fleeing:
                        if (cue.Id != null)
                        {
                            this.targetId = cue.Id.Value;
                            // With Id -1, the stored id becomes the player ship's id, and target
                            // is looked up from that id.
                            if (targetId == -1)
                            {
                                this.targetId = SpawnedObject.GetPlayerShipId();
                            }
                            target = SpawnedObject.GetSpawnedObjectById(this.targetId);
                        }
                        break;
                    case CharacterMotionStateEnum.PointGoalNavigation:
                        if (cue.Point != null)
                        {
                            targetPoint = cue.Point.Value;
                        }
                        break;
                    case CharacterMotionStateEnum.WaypointFollowing:
                        if (cue.waypoints.Count > 0)
                        {
                            waypoints = cue.waypoints;
                        }
                        break;
                }
                SetMotionState(parsedCharacterMotionState);
                return;
            }
            Debug.LogError("[NpcMotionState] Failed to parse Character Set Motion State cue: " + data);
        }

        /// <summary>
        /// Writes both the server's enum and the synced int that clients read through
        /// OnMotionStateIntChanged, then raises the C# event for server-side listeners.
        /// </summary>
        [Server]
        private void SetMotionState(CharacterMotionStateEnum newMotionState)
        {
            currentMotionState = newMotionState;
            _motionStateInt = (int)newMotionState;
            OnMotionStateChangedEvent?.Invoke(currentMotionState);
        }
        public event Action<CharacterMotionStateEnum> OnMotionStateChangedEvent;
        /// <summary>
        /// Client-side counterpart of SetMotionState. It converts the synced int back to the enum
        /// and dispatches the change Signal. RefreshHooks also calls it with the current value.
        /// </summary>
        private void OnMotionStateIntChanged(int oldValue, int newValue)
        {
            currentMotionState = (CharacterMotionStateEnum)newValue;
            Signals.Get<CharacterMotionStateChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
        public event Action<bool> OnCanMoveChangedEvent;
        public event Action<float> OnNormalizedSpeedChangedEvent; 

        /// <summary>
        /// A missing value falls back to NpcMotionConfig.DefaultAggroRange, and negative values
        /// become zero: -5 gives 0, and 30 stays 30.
        /// </summary>
        [Server]
        private void SetAggroRange(float? value)
        {
            aggroRange = Mathf.Max(0.0f, value ?? NpcMotionConfig.DefaultAggroRange);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetAggroRange(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            MultipurposeFloatValueCue cue;
            if (JsonHelper.TryDeserializeObject(data, out cue))
            {
                SetAggroRange(cue.value);
                return;
            }
            Debug.LogError("[NpcMotionState] Failed to parse Character Set Aggro Range cue: " + data);
        }

        [Server]
        private void SetRotation(Vector3 value)
        {
            SetRotationInternal(value).Forget();
        }

        /// <summary>
        /// Applies the Euler rotation now, and again after yielding once to Unity's player loop, so
        /// the requested rotation replaces any other write made to the transform in between.
        /// </summary>
        [Server]
        private async UniTaskVoid SetRotationInternal(Vector3 value)
        {
            spawnedObject.transform.rotation = Quaternion.Euler(value);
            await UniTask.Yield();
            spawnedObject.transform.rotation = Quaternion.Euler(value);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetRotation(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            MultipurposeVector3ValueCue cue;
            if (JsonHelper.TryDeserializeObject(data, out cue))
            {
                SetRotation(cue.value);
                return;
            }
            Debug.LogError("[NpcMotionState] Failed to parse Set Character Rotation cue: " + data);
        }

        /// <summary>
        /// Ignores an empty label. The NPC position is passed with its y and z components
        /// exchanged, and the returned Euler angles go straight to SetRotation.
        /// </summary>
        [Server]
        private void RotateToFace(string targetLabel)
        {
            if (string.IsNullOrEmpty(targetLabel))
            {
                return;
            }
            Vector3 npcPosition = new Vector3(spawnedObject.transform.position.x, spawnedObject.transform.position.z, spawnedObject.transform.position.y);
            Vector3 desiredRotation = SpawnManagerRelay.TryResolveRotateToFace(targetLabel, npcPosition, Vector3.zero);
            SetRotation(desiredRotation);
        }

        [Command(requiresAuthority = false)]
        private void CmdRotateToFace(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            MultipurposeStringValueCue cue;
            if (JsonHelper.TryDeserializeObject(data, out cue))
            {
                RotateToFace(cue.value);
                return;
            }
            Debug.LogError("[NpcMotionState] Failed to parse Rotate Character to Face cue: " + data);
        }

        /// <summary>
        /// Public, unlike the other commands, and not tied to a Signal. It stores the synced flag
        /// and the unsynced towing reference, then notifies listeners.
        /// </summary>
        [Command(requiresAuthority = false)]
        public void CmdSetBeingTowed(int targetObjectId, SpawnedObject newTowingObject, bool newValue)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            beingTowed = newValue;
            towingObject = newTowingObject;
            OnTowedChangedEvent?.Invoke(beingTowed, towingObject);
        }

        /// <summary>
        /// Writes the synced rooted flag and raises OnRootedChangedEvent, but only for the NPC
        /// whose id matches.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRooted(int targetObjectId, bool newValue)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }
            rooted = newValue;
            OnRootedChangedEvent?.Invoke(rooted);
        }

        /// <summary>
        /// Subscribed on the server to the health state's engines-online event. It stores the
        /// synced flag and forwards it to listeners.
        /// </summary>
        [Server]
        private void SetEnginesOnline(bool newValue)
        {
            enginesOnline = newValue;
            OnEnginesOnlineChangedEvent?.Invoke(enginesOnline);
        }

        /// <summary>
        /// In the editor, draws a green line to the target while attacking. Each reference is
        /// null-checked because the target may already be destroyed.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (currentMotionState == CharacterMotionStateEnum.Attacking && transform != null && target != null && target.transform != null)
            {
                Gizmos.color = Color.green;
                Gizmos.DrawLine(transform.position, target.transform.position);
            }
        }
        
        /// <summary>
        /// JSON payload for motion-state cues. Id and Point are nullable, so an absent field can be
        /// told apart from 0 or the origin. Waypoints start as an empty list, so a cue without them
        /// leaves the current route.
        /// </summary>
        [Serializable]
        public class SetStateCue
        {
            public string state;

            public int? Id;
            public Vector3? Point;
            public System.Collections.Generic.List<Vector3> waypoints = new System.Collections.Generic.List<Vector3>();
        }
    }
}
