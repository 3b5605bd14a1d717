/*
 * Adapts the shared sensor blip to the weapons screen. Init requires a WeaponsSensorScreenUi,
 * which then provides range-based smoothing, blip visibility, in-range gating of the blip's button
 * and tooltip, and a top-down position relative to the assigned ship. If the cast fails, an error
 * is logged and each override falls back to the base behavior.
 */
using UnityEngine;
using UnityEngine.UI;
using VALVATOR.NPCs;
using VALVATOR.NPCs.Spawning;
using VALVATOR.UI.Shared;

namespace VALVATOR.UI.CrewStations.Weapons
{
    public class WeaponsSensorBlipUi : SensorBlipUiBase
    {
        /// <summary>
        /// Null when Init received a different screen type or null. Each override checks for that
        /// before using it.
        /// </summary>
        protected WeaponsSensorScreenUi SensorScreenUi;

        protected override float GetSmoothTime()
        {
            if (SensorScreenUi == null) return base.GetSmoothTime();
            float maxRange = SensorScreenUi.GetMaxRange();
            // The smoothing time grows with sensor range. A range of 1000 or less gives 0.167,
            // 3000 or more gives 0.5, and 2000 gives 0.3335, because InverseLerp clamps to 0–1.
            return Mathf.Lerp(0.167f, 0.5f, Mathf.InverseLerp(1000f, 3000f, maxRange));
        }

        public override void Init(SpawnedObject spawnedObject, Vector3 counterZoom, SensorScreenUiBase sensorScreenUi)
        {
            base.Init(spawnedObject, counterZoom, sensorScreenUi);

            SensorScreenUi = sensorScreenUi as WeaponsSensorScreenUi;
            if (SensorScreenUi == null)
            {
                Debug.LogError($"[WeaponsSensorBlipUi] Expected WeaponsSensorScreenUi but received {sensorScreenUi?.GetType().Name ?? "null"}");
            }
        }

        protected override void UpdateBlip()
        {
            if (SensorScreenUi != null && TargetSpawnedObject != null)
            {
                // The player ship's own blip stays visible even when ShowBlips is off. Setting
                // alpha to 0 hides the blip without disabling it.
                bool shouldShowBlips = IsPlayerShip || SensorScreenUi.ShowBlips;
                canvasGroup.alpha = shouldShowBlips ? 1f : 0f;
                
                // While the target is out of range, the method returns before base.UpdateBlip, so
                // the base update is skipped entirely. The button and tooltip are switched off
                // only on the first such frame.
                if (!SensorScreenUi.IsWithinRange(TargetSpawnedObject))
                {
                    if (!button.interactable) return;
                    button.interactable = false;
                    tooltip.enabled = false;
                    return;
                }

                if (!button.interactable)
                {
                    button.interactable = true;
                    tooltip.enabled = true;
                }
            }

            // Also reached when the screen or the target is missing, so the base behavior still
            // runs in that case.
            base.UpdateBlip();
        }

        protected override bool ShouldShowIdentifiedSprite()
        {
            // The IdentifiedBy check comes first, so even the player's own ship reports
            // unidentified while that set is null.
            if (TargetSpawnedObject == null || TargetSpawnedObject.CharacterState == null || TargetSpawnedObject.CharacterState.IdentifiedBy == null) return false;
            if (SensorScreenUi == null) return false;

            // The player's own ship always uses the identified sprite once the checks above pass.
            if (IsPlayerShip && TargetSpawnedObject.Id == SensorScreenUi.AssignedShipId) return true;

            return TargetSpawnedObject.CharacterState.IdentifiedBy.Contains(SensorScreenUi.AssignedShipId);
        }

        protected override Vector2 CalculateTargetAnchoredPosition()
        {
            if (SensorScreenUi == null || TargetSpawnedObject == null)
            {
                return base.CalculateTargetAnchoredPosition();
            }

            Vector3 shipPos = SensorScreenUi.GetReferencePosition();
            // The vertical offset is computed but not used. Only x and z feed the result, which
            // gives a top-down map with world z as screen up.
            Vector3 relativePos = new Vector3(
                TargetSpawnedObject.transform.position.x - shipPos.x,
                TargetSpawnedObject.transform.position.y - shipPos.y,
                TargetSpawnedObject.transform.position.z - shipPos.z
            );

            RectTransform blipContainer = SensorScreenUi.GetBlipContainer();
            if (blipContainer == null) return base.CalculateTargetAnchoredPosition();

            float containerWidth = blipContainer.rect.width;
            float containerHeight = blipContainer.rect.height;
            float maxRange = SensorScreenUi.GetMaxRange();
            
            // Half the container spans maxRange, so a target at full range sits on the edge.
            // Example: a width of 800 and a range of 2000 give 0.2 px per unit, so a target 1000
            // units along x lands 200 px right.
            float pixelsPerUnitX = (containerWidth * 0.5f) / maxRange;
            float pixelsPerUnitY = (containerHeight * 0.5f) / maxRange;

            return new Vector2(
                relativePos.x * pixelsPerUnitX,
                relativePos.z * pixelsPerUnitY
            );
        }
    }
}
