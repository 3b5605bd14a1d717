/*
 * Turns an NPC's shared motion state into commands for the steering controllers on its autonomous
 * vehicle. Initialize caches the per-NPC state objects from the SpawnedObject and subscribes to
 * the motion-state events. It then replays the current values so the vehicle matches any state set
 * earlier, and OnDestroy removes the same subscriptions. A state change starts one controller and
 * calls Stop on the others; target-based states first look up the target's GameObject through a
 * signal. A loop started in Initialize scans spawned objects while the NPC meanders and sends an
 * attack cue for a random enemy in range.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.Config;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs.Combat;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using VALVATOR.Setup;
using EditorAttributes;
using ExtensionMethods;
using PrimeTween;
using UnityEngine;
using UnitySteer.Behaviors;
using ZLinq;
using Random = UnityEngine.Random;

namespace VALVATOR.NPCs.Steering
{
	public class NpcMotion : MonoBehaviour
	{
		public SpawnedObject SpawnedObject => _spawnedObject;
		/// <summary>
		/// Set in OnMotionStateChanged to the state that was current before the latest change; on
		/// the first change it holds the enum's default value.
		/// </summary>
		public CharacterMotionStateEnum PreviousMotionState => _prevMotionState;

		/// <summary>
		/// Inspector-only mirrors of the last values pushed to the controllers, written by
		/// SetTowed, SetRoot and SetEnginesOnline.
		/// </summary>
		[SerializeField, ReadOnly] private bool beingTowed;
		[SerializeField, ReadOnly] private bool rooted;
		[SerializeField, ReadOnly] private bool enginesOnline;

		/// <summary>
		/// Maps a normalized turn speed, clamped to [0,1], to the vehicle's TurnTime.
		/// </summary>
		[Header("Turn Speed"), SerializeField] private AnimationCurve turnTimeCurve;

		/// <summary>
		/// Each motion state starts at most one of these controllers; the state handlers below call
		/// Stop on the rest.
		/// </summary>
		[Header("Motion Mode Controllers"), SerializeField]
		private MeanderBase meanderControl;

		[SerializeField] private PursuitBase followControl;
		[SerializeField] private CombatMotionBase combatMotionControl;
		[SerializeField] private GoToPointBase goToPointControl;
		[SerializeField] private PursuitBase ramControl;
		[SerializeField] private PatrolBase patrolControl;
		[SerializeField] private WarpOutBase warpOutControl;
		[SerializeField] private TowHandler towHandler;

		private SpawnedObject _spawnedObject;
		private NpcHealthState _npcHealthState;
		private NpcMotionState _npcMotionState;
		private NpcAffiliationState _npcAffiliationState;
		private NpcCombatState _npcCombatState;
		private AutonomousVehicle _vehicle;
		private MotionBehaviorHandler _motionBehaviorHandler;

		private CharacterMotionStateEnum _currentMotionState;
		private CharacterMotionStateEnum _prevMotionState;

		/// <summary>
		/// Scales normalized speed into world units: a normalized speed of 0.5 gives 50 for both
		/// MaxSpeed and MaxForce.
		/// </summary>
		private const float NpcMaxSpeed = 100f;
		/// <summary>
		/// Seconds between aggro scans; the first scan is offset by half of this.
		/// </summary>
		private const float CheckAggroRangeInterval = 1f;

		/// <summary>
		/// Must run before the event handlers, since they read the cached state objects and the
		/// vehicle set here.
		/// </summary>
		public void Initialize(SpawnedObject spawnedObject, AutonomousVehicle autonomousVehicle, MotionBehaviorHandler motionBehaviorHandler, bool warpIn, Vector3 warpInPosition)
		{
			_spawnedObject = spawnedObject;

			_npcHealthState = spawnedObject.NpcHealthState;
			_npcMotionState = spawnedObject.NpcMotionState;
			_npcAffiliationState = spawnedObject.NpcAffiliationState;
			_npcCombatState = spawnedObject.NpcCombatState;

			_vehicle = autonomousVehicle;
			_motionBehaviorHandler = motionBehaviorHandler;

			// Each subscription here is matched by a removal in OnDestroy; adding an event means
			// updating both places.
			_npcMotionState.OnMotionStateChangedEvent += OnMotionStateChanged;
			_npcMotionState.OnCanMoveChangedEvent += SetCanMove;
			_npcMotionState.OnNormalizedSpeedChangedEvent += SetNormalizedSpeed;
			_npcMotionState.OnTowedChangedEvent += SetTowed;
			_npcMotionState.OnRootedChangedEvent += SetRoot;
			_npcMotionState.OnEnginesOnlineChangedEvent += SetEnginesOnline;

			ramControl.OnArrivedEvent += _motionBehaviorHandler.OnRamArrived;

			towHandler.OnBeingTowedEvent += _motionBehaviorHandler.OnTractorBeamed;

			// Replays the current state so the vehicle and controllers reflect values set before
			// these subscriptions existed.
			OnMotionStateChanged(_npcMotionState.CurrentMotionState);
			SetNormalizedSpeed(_npcMotionState.NormalizedSpeed);
			SetNormalizedTurnSpeed(_npcMotionState.NormalizedTurnSpeed);
			SetTowed(_npcMotionState.BeingTowed, _npcMotionState.TowingObject);
			SetRoot(_npcMotionState.Rooted);

			// When warping in, movement is enabled only after WarpIn finishes, so the vehicle
			// cannot steer during the tween.
			if (warpIn)
			{
				WarpIn(warpInPosition).Forget();
			}
			else
			{
				SetCanMove(_npcMotionState.CanMove);
			}

			// Fire-and-forget; the loop ends by itself once this component is destroyed or its
			// object becomes inactive.
			CheckAggroRange().Forget();
		}

		/// <summary>
		/// Places the root far behind the warp point along its forward axis and tweens it to the
		/// point over one second, with movement disabled. Meandering NPCs then wait a random 2 to 4
		/// seconds. If the SpawnedObject or its transform is missing, only the CanMove restore
		/// runs.
		/// </summary>
		private async UniTaskVoid WarpIn(Vector3 warpInPosition)
		{
			if (_npcMotionState.SpawnedObject != null && _npcMotionState.SpawnedObject.transform != null)
			{
				Transform rootTransform = _npcMotionState.SpawnedObject.transform;
				// With forward (0,0,1) and a warp point at the origin, the start is (0,0,-100000).
				Vector3 startPos = warpInPosition + (rootTransform.forward * -100000f);

				SetCanMove(false);
				rootTransform.position = startPos;

				await Tween.Custom(0f, 1f, 1f, newVal =>
				{
					Vector3 p = Vector3.Lerp(startPos, warpInPosition, newVal);
					rootTransform.position = p;
				});

				// Snaps to the exact target so the final position does not depend on the tween's
				// last reported value.
				rootTransform.position = warpInPosition;

				if (_npcMotionState.CurrentMotionState == CharacterMotionStateEnum.Meandering)
				{
					await UniTask.Delay(TimeSpan.FromSeconds(Random.Range(2f, 4f)));
				}
			}

			// Reads CanMove at the end, so a change made during the warp is the one applied.
			SetCanMove(_npcMotionState.CanMove);
		}

		private void OnDestroy()
		{
			// These fields stay null if Initialize never ran, so the unsubscription is skipped in
			// that case.
			if (_npcMotionState != null)
			{
				_npcMotionState.OnMotionStateChangedEvent -= OnMotionStateChanged;
				_npcMotionState.OnCanMoveChangedEvent -= SetCanMove;
				_npcMotionState.OnNormalizedSpeedChangedEvent -= SetNormalizedSpeed;
				_npcMotionState.OnTowedChangedEvent -= SetTowed;
				_npcMotionState.OnRootedChangedEvent -= SetRoot;
				_npcMotionState.OnEnginesOnlineChangedEvent -= SetEnginesOnline;
			}

			if (_motionBehaviorHandler != null)
			{
				ramControl.OnArrivedEvent -= _motionBehaviorHandler.OnRamArrived;
				towHandler.OnBeingTowedEvent -= _motionBehaviorHandler.OnTractorBeamed;
			}
		}

		/// <summary>
		/// Stops every controller, leaving the vehicle with no active motion mode.
		/// </summary>
		public void OnDespawn()
		{
			meanderControl.Stop();
			followControl.Stop();
			combatMotionControl.Stop();
			goToPointControl.Stop();
			ramControl.Stop();
			patrolControl.Stop();
			warpOutControl.Stop();
		}

		private void SetCanMove(bool newCanMove)
		{
			_vehicle.CanMove = newCanMove;
		}

		/// <summary>
		/// MaxForce is set to the same value as MaxSpeed.
		/// </summary>
		private void SetNormalizedSpeed(float newNormalizedSpeed)
		{
			float speed = newNormalizedSpeed * NpcMaxSpeed;
			_vehicle.MaxSpeed = speed;
			_vehicle.MaxForce = speed;
		}

		private void SetNormalizedTurnSpeed(float newNormalizedTurnSpeed)
		{
			// A value of 1.5 is clamped to 1 before the curve is evaluated.
			newNormalizedTurnSpeed = Mathf.Clamp01(newNormalizedTurnSpeed);
			float turnSpeed = turnTimeCurve.Evaluate(newNormalizedTurnSpeed);
			_vehicle.TurnTime = turnSpeed;
		}

		/// <summary>
		/// Pushes the tow state to the tow handler first and then to every controller.
		/// </summary>
		private void SetTowed(bool newBeingTowed, SpawnedObject newTowingObject)
		{
			beingTowed = newBeingTowed;
			towHandler.SetTowed(beingTowed, newTowingObject);

			meanderControl.SetBeingTowed(beingTowed);
			followControl.SetBeingTowed(beingTowed);
			combatMotionControl.SetBeingTowed(beingTowed);
			goToPointControl.SetBeingTowed(beingTowed);
			ramControl.SetBeingTowed(beingTowed);
			patrolControl.SetBeingTowed(beingTowed);
			warpOutControl.SetBeingTowed(beingTowed);
		}

		private void SetRoot(bool newRooted)
		{
			rooted = newRooted;
			meanderControl.SetRooted(rooted);
			followControl.SetRooted(rooted);
			combatMotionControl.SetRooted(rooted);
			goToPointControl.SetRooted(rooted);
			ramControl.SetRooted(rooted);
			patrolControl.SetRooted(rooted);
			warpOutControl.SetRooted(rooted);
		}

		private void SetEnginesOnline(bool newEnginesOnline)
		{
			enginesOnline = newEnginesOnline;
			meanderControl.SetEnginesOnline(enginesOnline);
			followControl.SetEnginesOnline(enginesOnline);
			combatMotionControl.SetEnginesOnline(enginesOnline);
			goToPointControl.SetEnginesOnline(enginesOnline);
			ramControl.SetEnginesOnline(enginesOnline);
			patrolControl.SetEnginesOnline(enginesOnline);
			warpOutControl.SetEnginesOnline(enginesOnline);
		}

		/// <summary>
		/// Records the previous state before switching. Target states read TargetId or TargetPoint
		/// from the motion state at this moment. An enum value with no case throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		private void OnMotionStateChanged(CharacterMotionStateEnum newMotionState)
		{
			_prevMotionState = _currentMotionState;
			_currentMotionState = newMotionState;

			switch (newMotionState)
			{
				case CharacterMotionStateEnum.Meandering:
					Meander();
					break;

				case CharacterMotionStateEnum.Following:
					FollowTarget(_npcMotionState.TargetId);
					break;

				case CharacterMotionStateEnum.Attacking:
					AttackTarget(_npcMotionState.TargetId);
					break;

				case CharacterMotionStateEnum.GoingToPoint:
					GoToPoint(_npcMotionState.TargetPoint);
					break;

				case CharacterMotionStateEnum.None:
					HoldPosition();
					break;

				case CharacterMotionStateEnum.Ramming:
					RamTarget(_npcMotionState.TargetId);
					break;

				case CharacterMotionStateEnum.Patrolling:
					Patrol(_npcMotionState.Waypoints);
					break;

				case CharacterMotionStateEnum.WarpingOut:
					WarpOut();
					break;

				default:
					throw new ArgumentOutOfRangeException(nameof(newMotionState), newMotionState, null);
			}
		}

		/// <summary>
		/// Forwards a controller's arrival to the shared motion state.
		/// </summary>
		internal void OnArrivedAtDestination()
		{
			_npcMotionState.OnArrivedAtDestination();
		}

		private void Meander()
		{
			meanderControl.BeginMeander();
			followControl.Stop();
			combatMotionControl.Stop();
			goToPointControl.Stop();
			ramControl.Stop();
			patrolControl.Stop();
			warpOutControl.Stop();
		}

		/// <summary>
		/// Refuses to target itself. Otherwise the actual switch happens in the signal callback, so
		/// if the target cannot be resolved, no controller is stopped.
		/// </summary>
		private void FollowTarget(int targetId)
		{
			if (targetId == _npcMotionState.SpawnedObject.Id)
			{
				Debug.LogWarning($"[NpcMotion] Unable to follow target with ID {targetId} because that's this NPC.", gameObject);
				return;
			}

			Signals.Get<RequestSpawnedGameObjectSignal>().Dispatch(targetId, FollowTargetInternal);
		}

		/// <summary>
		/// Uses the first DetectableObject in the target's hierarchy. A missing target or one with
		/// no DetectableObject is logged, and the current controllers are left running.
		/// </summary>
		private void FollowTargetInternal(int targetId, GameObject target)
		{
			if (target == null)
			{
				Debug.LogError($"[NpcMotion] Unable to follow target with ID {targetId} (not found).", gameObject);
				return;
			}

			DetectableObject[] detectableObjects = target.GetComponentsInChildren<DetectableObject>();

			if (detectableObjects.Length == 0)
			{
				Debug.LogError($"[NpcMotion] Unable to follow target with ID {targetId} (not found).", gameObject);
				return;
			}

			meanderControl.Stop();
			followControl.FollowTarget(detectableObjects[0]);
			combatMotionControl.Stop();
			goToPointControl.Stop();
			ramControl.Stop();
			patrolControl.Stop();
			warpOutControl.Stop();
		}

		/// <summary>
		/// Same lookup and self-check as FollowTarget, but it hands the target to the ram
		/// controller.
		/// </summary>
		private void RamTarget(int targetId)
		{
			if (targetId == _npcMotionState.SpawnedObject.Id)
			{
				Debug.LogWarning($"[NpcMotion] Unable to ram target with ID {targetId} because that's this NPC.", gameObject);
				return;
			}

			Signals.Get<RequestSpawnedGameObjectSignal>().Dispatch(targetId, RamTargetInternal);
		}

		private void RamTargetInternal(int targetId, GameObject target)
		{
			if (target == null)
			{
				Debug.LogError($"[NpcMotion] Unable to ram target with ID {targetId} (not found).", gameObject);
				return;
			}

			DetectableObject[] detectableObjects = target.GetComponentsInChildren<DetectableObject>();

			if (detectableObjects.Length == 0)
			{
				Debug.LogError($"[NpcMotion] Unable to ram target with ID {targetId} (not found).", gameObject);
				return;
			}

			meanderControl.Stop();
			followControl.Stop();
			combatMotionControl.Stop();
			goToPointControl.Stop();
			ramControl.FollowTarget(detectableObjects[0]);
			patrolControl.Stop();
			warpOutControl.Stop();
		}

		/// <summary>
		/// Same lookup and self-check as FollowTarget, but it hands the target to the combat
		/// controller.
		/// </summary>
		private void AttackTarget(int targetId)
		{
			if (targetId == _npcMotionState.SpawnedObject.Id)
			{
				Debug.LogWarning($"[NpcMotion] Unable to attack target with ID {targetId} because that's this NPC.", gameObject);
				return;
			}

			Signals.Get<RequestSpawnedGameObjectSignal>().Dispatch(targetId, AttackTargetInternal);
		}

		private void AttackTargetInternal(int targetId, GameObject target)
		{
			if (target == null)
			{
				Debug.LogWarning($"[NpcMotion] Unable to attack target with ID {targetId} (not found).", gameObject);
				return;
			}

			DetectableObject[] detectableObjects = target.GetComponentsInChildren<DetectableObject>();

			if (detectableObjects.Length == 0)
			{
				Debug.LogError($"[NpcMotion] Unable to attack target with ID {targetId} (not found).", gameObject);
				return;
			}

			meanderControl.Stop();
			followControl.Stop();
			combatMotionControl.AttackTarget(detectableObjects[0]);
			goToPointControl.Stop();
			ramControl.Stop();
			patrolControl.Stop();
			warpOutControl.Stop();
		}

		/// <summary>
		/// Handles the None state: every controller stops and none is started.
		/// </summary>
		private void HoldPosition()
		{
			meanderControl.Stop();
			followControl.Stop();
			combatMotionControl.Stop();
			goToPointControl.Stop();
			ramControl.Stop();
			patrolControl.Stop();
			warpOutControl.Stop();
		}

		private void GoToPoint(Vector3 newPoint)
		{
			meanderControl.Stop();
			followControl.Stop();
			combatMotionControl.Stop();
			goToPointControl.GoToPoint(newPoint);
			ramControl.Stop();
			patrolControl.Stop();
			warpOutControl.Stop();
		}

		private void Patrol(List<Vector3> waypoints)
		{
			meanderControl.Stop();
			followControl.Stop();
			combatMotionControl.Stop();
			goToPointControl.Stop();
			ramControl.Stop();
			patrolControl.BeginPatrol(waypoints);
			warpOutControl.Stop();
		}

		/// <summary>
		/// Passes the vehicle and this NPC's own id to the warp-out controller.
		/// </summary>
		private void WarpOut()
		{
			meanderControl.Stop();
			followControl.Stop();
			combatMotionControl.Stop();
			goToPointControl.Stop();
			ramControl.Stop();
			patrolControl.Stop();
			warpOutControl.WarpOut(_vehicle, _npcMotionState.SpawnedObject.Id);
		}

		/// <summary>
		/// Waits half an interval, then scans once per interval while the NPC is eligible.
		/// </summary>
		private async UniTask CheckAggroRange()
		{
			await UniTask.Delay(TimeSpan.FromSeconds(CheckAggroRangeInterval / 2f));

			int myId = _npcMotionState.SpawnedObject.Id;
			List<int> targetIdsWithinAggroRange = new();

			// Unity's overloaded null check makes the loop end after this component is destroyed.
			while (this != null && gameObject.activeInHierarchy)
			{
				await UniTask.Delay(TimeSpan.FromSeconds(CheckAggroRangeInterval));

				if (EligibleToAggro())
				{
					// First, get all valid targets within aggro range of this NPC
					targetIdsWithinAggroRange.Clear();

					foreach (SpawnedObject spawnedObject in SpawnedObject.AllSpawnedObjects)
					{
						// Skips this NPC itself and any destroyed entries.
						if (spawnedObject == _npcMotionState.SpawnedObject || spawnedObject == null)
						{
							// Don't check against own ID or null spawned objects
							continue;
						}

						// An object counts as an enemy if any label in this NPC's Enemies appears
						// in its Labels; objects without an affiliation state are skipped.
						if (!_npcAffiliationState.Enemies.AsValueEnumerable().Any(enemy => spawnedObject.NpcAffiliationState?.Labels.Contains(enemy) ?? false))
						{
							// Don't check against non-enemy spawned objects
							continue;
						}

						Vector3 myPosition = transform.position;
						Vector3 otherPosition = spawnedObject.transform.position;
						float distSqr = (otherPosition - myPosition).sqrMagnitude;
						// The range is scaled by the target's Detectability and squared so it can
						// be compared with the squared distance. With AggroRange 200 and
						// Detectability 0.5 the range is 100, or 10000 squared; a target 90 units
						// away (8100) qualifies.
						float aggroRangeSqr = _npcMotionState.AggroRange * spawnedObject.CharacterState.Detectability;
						aggroRangeSqr *= aggroRangeSqr;

						if (distSqr < aggroRangeSqr)
						{
							targetIdsWithinAggroRange.Add(spawnedObject.Id);
						}
					}

					// Sends at most one cue per scan, using the chosen target id and this NPC's
					// id. While the state is Attacking, EligibleToAggro returns false, so scanning
					// pauses until the NPC meanders again.
					if (targetIdsWithinAggroRange.Count > 0)
					{
						// Then, pick a target ID at random and execute an attack cue on it
						int targetId = targetIdsWithinAggroRange.GetRandomItem();
						Cue.CreateAndExecute("Character.SetMotionState", new { state = CharacterMotionStateEnum.Attacking, Id = targetId }, myId);
					}
				}
			}
		}

		/// <summary>
		/// Requires running time, all cached states present, a living NPC that can attack, and the
		/// Meandering state.
		/// </summary>
		private bool EligibleToAggro()
		{
			return TimeState.TimeRunning &&
					_npcCombatState != null &&
					_npcHealthState != null &&
					_npcHealthState.Alive &&
					_npcMotionState != null &&
					_npcAffiliationState != null &&
					_npcCombatState.CanAttack &&
					_npcMotionState.CurrentMotionState == CharacterMotionStateEnum.Meandering;
		}
	}
}
