/*
 * Builds an NPC's steering stack at spawn. It configures the behavior handler, creates the vehicle
 * prefab under prefabParent, and binds the vehicle to the spawned object's transform and
 * rigidbody. It then creates the motion prefab as a child of the vehicle, initializes the steering
 * components, and passes everything to the NpcMotion on that prefab.
 */
using VALVATOR.Config;
using VALVATOR.NPCs.Spawning;
using UnityEngine;
using UnitySteer.Behaviors;

namespace VALVATOR.NPCs.Steering
{
	public class NpcMotionLoader : MonoBehaviour
	{
		[SerializeField] private SpawnedObject spawnedObject;
		[SerializeField] private Rigidbody characterRigidbody;
		[SerializeField] private Transform prefabParent;
		[SerializeField] private MotionBehaviorHandler motionBehaviorHandler;

		[Header("Motion Prefabs"), SerializeField]
		private Transform vehiclePrefab;

		[SerializeField] private Transform motion3dPrefab;

		public void Initialize(NpcBehaviorConfig behaviorConfig, bool warpIn, Vector3 warpInPosition)
		{
			motionBehaviorHandler.Initialize(behaviorConfig);

			Transform vehicle = Instantiate(vehiclePrefab, prefabParent);
			AutonomousVehicle autonomousVehicle = vehicle.GetComponent<AutonomousVehicle>();
			autonomousVehicle.Initialize(spawnedObject.transform, characterRigidbody);
			// The motion prefab is placed under the vehicle before InitializeSteeringComponents
			// runs; swapping these calls would run that step before the child exists.
			Transform motionInstance = Instantiate(motion3dPrefab, vehicle);
			autonomousVehicle.InitializeSteeringComponents();

			// NpcMotion must be on the motion prefab's root object, because GetComponent searches
			// only that object.
			NpcMotion motion = motionInstance.GetComponent<NpcMotion>();
			motion.Initialize(spawnedObject, autonomousVehicle, motionBehaviorHandler, warpIn, warpInPosition);
		}
	}
}
