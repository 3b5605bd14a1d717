/*
 * Turns a weapon hit on a ship into system damage. ApplyWeaponHit plays a hit sound, scales the
 * weapon's effect value by DefenseState, passes it through ApplyShields, may shake the camera,
 * then spends the rest as random chunks on SystemHealthController. ApplyShields reports the hit
 * direction to DefenseState and, when shields are up, also damages the Shields system.
 */
using VALVATOR.CoreTypes;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using VALVATOR.Ship.Defense;
using VALVATOR.Weapons;
using UnityEngine;

namespace VALVATOR.Ship.Systems
{
  public class ShipDamageHandler : MonoBehaviour, IWeaponHitConsumer
  {
    /// <summary>
    /// Random.Range on ints excludes the upper bound, so with 80 a chunk is 1 to 79 before
    /// clamping.
    /// </summary>
    [Header("Settings")] [SerializeField] private int maxChunkSize = 80;

    [Header("Camera Shake")] [SerializeField]
    private int cameraShakeThreshold = 50;

    [SerializeField] private float cameraShakeCooldown = 2f;

    /// <summary>
    /// Starts far in the past so the first large hit can shake the camera at once.
    /// </summary>
    private float _lastCameraShakeTime = -1000f;

    [SerializeField]
    private SpawnedObject spawnedObject;

    [SerializeField] private SystemHealthController systemHealthController;
    [SerializeField] private ShieldController shieldController;
    [SerializeField] private DefenseState defenseState;
    [SerializeField] private Transform model;

    private const string ShieldSystemId = "Shields";

    // ==== IWeaponHitConsumer ======
    public void ApplyWeaponHit(SpawnedObject source, Vector3 impactPoint, Weapon details,
      WeaponTarget targetSystem)
    {
      Cue.CreateAndExecute(
        "Scripts.TriggerCueCardFromFile",
        new { id = "ShipDamageSoundEffect" },
        spawnedObject.Id
      );

      float rawIncomingDamage = details.config.effectValue *
                                defenseState.DamageMultiplier;

      if (defenseState.DamageAbsorptionEnabled)
      {
        // Absorption keeps a quarter of the damage before shields, e.g. 40 becomes 10.
        rawIncomingDamage *= 0.25f;
      }

      rawIncomingDamage = ApplyShields(rawIncomingDamage, impactPoint);

      // Camera shake for large hits
      if (rawIncomingDamage > cameraShakeThreshold && Time.time > _lastCameraShakeTime + cameraShakeCooldown)
      {
        _lastCameraShakeTime = Time.time;
        Cue.CreateAndExecute(
          "Scripts.TriggerCueCardFromFile",
          new { id = "CameraShake" },
          spawnedObject.Id
        );
      }

      // Apply random damage chunks to multiple systems
      int remainingDamage = (int)Mathf.Ceil(rawIncomingDamage);
      // Damage is rounded up, so 12.1 becomes 13, and each chunk hits one randomly chosen system;
      // 13 may go as 9 then 4, the last clamped to what remains. After 10 chunks the loop stops
      // and any damage left is not applied.
      int safetyCounter = 0;
      while (remainingDamage > 0 && safetyCounter < 10)
      {
        int chunk = Mathf.Clamp(Random.Range(1, maxChunkSize), 1, remainingDamage);
        systemHealthController.ModifyRandomSystemHealth(-chunk);
        remainingDamage -= chunk;
        safetyCounter++;
      }
    }

    private float ApplyShields(float incomingDamage, Vector3 hitPoint)
    {
      var damageAfterShields = incomingDamage;
      float shieldHitPercent = 0f;
      float verticalHitPercent = 0f;

      // Both angles are degrees from 0 to 180: up to 60 from forward is front, 120 or more is
      // back, and in between the angle to right picks right (up to 90) or left.
      var hitDirection = hitPoint - model.position;
      var forwardDirection = model.forward;
      var rightDirection = model.right;

      verticalHitPercent = Vector3.Angle(hitDirection, forwardDirection);
      shieldHitPercent = Vector3.Angle(hitDirection, rightDirection);

      defenseState.OnImpact(hitDirection);

      if (shieldController.ShieldsUp)
      {
        // A tenth of the damage, truncated to int, hurts the Shields system; it is not subtracted
        // from the returned damage.
        var rawHullDamage = (int)(damageAfterShields * .10f);
        systemHealthController.ModifySystemHealth(ShieldSystemId, -rawHullDamage);


        float rawShieldDamage;

        if (verticalHitPercent <= 60f)
        {
          rawShieldDamage = ShieldConstants.ShieldAbsorptionFactor * shieldController.GetNormalizedFrontShields() * damageAfterShields;
        }
        else if (verticalHitPercent >= 120f)
        {
          rawShieldDamage = ShieldConstants.ShieldAbsorptionFactor * shieldController.GetNormalizedBackShields() * damageAfterShields;
        }
        else if (shieldHitPercent <= 90f)
        {
          rawShieldDamage = ShieldConstants.ShieldAbsorptionFactor * shieldController.GetNormalizedRightShields() * damageAfterShields;
        }
        else
        {
          rawShieldDamage = ShieldConstants.ShieldAbsorptionFactor * shieldController.GetNormalizedLeftShields() * damageAfterShields;
        }

        // The side's absorption removes that fraction, e.g. if factor times strength is 0.4, 100
        // damage becomes 60.
        damageAfterShields -= rawShieldDamage;
      }

      return damageAfterShields;
    }
  }
}
