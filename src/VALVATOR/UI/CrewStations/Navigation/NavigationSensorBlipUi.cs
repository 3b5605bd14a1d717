/*
 * Draws one contact on the navigation sensor screen. It places the blip from the target's offset
 * to the assigned ship, decides whether the identified sprite applies, and turns clicking on or
 * off by sensor range. Each override depends on the screen cast made in Init, and most of them
 * fall back to base behaviour when that cast fails. Only the player's own blip turns: it follows
 * its heading in top-down view and eases back to upright in side view.
 */
using VALVATOR.Ship.Shared;
using VALVATOR.UI.Shared;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations.Navigation
{
    public class NavigationSensorBlipUi : SensorBlipUiBase
    {
        private NavigationSensorScreenUi _navigationSensorScreenUi;

        public override void Init(NPCs.Spawning.SpawnedObject spawnedObject, Vector3 counterZoom, SensorScreenUiBase sensorScreenUi)
        {
            base.Init(spawnedObject, counterZoom, sensorScreenUi);
            // The cast yields null for any other screen type, so the error is logged and the blip
            // carries on with base behaviour.
            _navigationSensorScreenUi = sensorScreenUi as NavigationSensorScreenUi;
            if (_navigationSensorScreenUi == null)
            {
                Debug.LogError("[NavigationSensorBlipUi] Expected NavigationSensorScreenUi but received " + (sensorScreenUi?.GetType().Name ?? "null"));
            }
        }

        protected override void UpdateBlip()
        {
            if (_navigationSensorScreenUi != null && TargetSpawnedObject != null)
            {
                // Hiding uses alpha rather than deactivation, so the blip keeps updating while
                // invisible; the player's own ship is shown whatever the toggle says.
                var showBlips = IsPlayerShip || _navigationSensorScreenUi.ShowBlips;
                canvasGroup.alpha = showBlips ? 1f : 0f;
                // this overrides the base class's behavior
                if (!_navigationSensorScreenUi.IsWithinSensorRange(TargetSpawnedObject))
                {
                    // Out of range, the button and tooltip are switched off once and
                    // base.UpdateBlip is skipped entirely; the interactable check stops the same
                    // state being rewritten every frame.
                    if (button.interactable)
                    {
                        button.interactable = false;
                        tooltip.enabled = false;
                    }
                    return;
                }

                if (!button.interactable)
                {
                    button.interactable = true;
                    tooltip.enabled = true;
                }
            }

            base.UpdateBlip();
        }

            protected override bool ShouldShowIdentifiedSprite()
        {
            if (TargetSpawnedObject == null || TargetSpawnedObject.CharacterState == null || TargetSpawnedObject.CharacterState.IdentifiedBy == null)
            {
                return false;
            }

            if (_navigationSensorScreenUi == null)
            {
                return false;
            }

            // The player's ship counts as identified only when it is the ship this screen is
            // assigned to; any other target needs the assigned ship id in its IdentifiedBy set.
            if (IsPlayerShip && TargetSpawnedObject.Id == _navigationSensorScreenUi.AssignedShipId)
            {
                return true;
            }
            return TargetSpawnedObject.CharacterState.IdentifiedBy.Contains(_navigationSensorScreenUi.AssignedShipId);
        }

        protected override Vector2 CalculateTargetAnchoredPosition()
        {
            if (_navigationSensorScreenUi == null || TargetSpawnedObject == null)
            {
                return base.CalculateTargetAnchoredPosition();
            }

            var referencePosition = _navigationSensorScreenUi.GetReferencePosition();
            // Offsets are taken from the assigned ship's position, so the assigned ship itself
            // always passes a zero offset to the projection.
            var relative = TargetSpawnedObject.transform.position - referencePosition;
            return _navigationSensorScreenUi.ProjectWorldToAnchoredPosition(relative, _navigationSensorScreenUi.GetNavigationSensorScale());
        }

        protected override void RotateTowardTargetRot()
        {
            if (!IsPlayerShip) return;

            if (_navigationSensorScreenUi != null && _navigationSensorScreenUi.TopDownView)
            {
                // Only rotate around Z in top-down view
                var targetZ = TargetSpawnedObject.transform.rotation.eulerAngles.y; // Y rotation corresponds to Z rotation in top-down
                CurrentZ = Mathf.SmoothDampAngle(CurrentZ, targetZ, ref RotationVelocity, 0.5f);
            }
            else
            {
                // Side view - no rotation needed
                CurrentZ = Mathf.SmoothDampAngle(CurrentZ, 0f, ref RotationVelocity, 0.5f);
            }
            // The Y heading is negated because Unity yaw turns clockwise seen from above, while a
            // positive UI Z rotation turns counterclockwise; the 0.5 s smooth time eases heading
            // changes instead of snapping.
            rectTransform.rotation = Quaternion.Euler(0, 0, CurrentZ * -1);
        }
    }
}
