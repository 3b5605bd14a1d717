/*
 * Flight-director version of a sensor blip. On top of SensorBlipUiBase, it dispatches right-click
 * and double-click as context-menu signals carrying the target object. It also hands drags to the
 * owning FdSensorScreenUi's move methods. Init casts the given screen to FdSensorScreenUi, and the
 * overrides consult that screen for the assigned ship id, identification-view state, top-down view
 * and world-to-anchor projection. The sprite is refreshed whenever the identification-view signal
 * fires.
 */
using deVoid.Utils;
using EditorAttributes;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Template.Scripts.UI;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Networking;
using VALVATOR.NPCs.Spawning;
using VALVATOR.UI.Shared;
using VALVATOR.Utilities;

namespace VALVATOR.FlightDirector.UI
{
    public class FdSensorBlipUi : SensorBlipUiBase, IDragHandler, IBeginDragHandler, IEndDragHandler
    {
        [Header("Child Class References")] 
        [SerializeField] private MultiClickableButton multiClickableButton;
        [SerializeField] private ButtonDoubleClickListener doubleClickListener;

        /// <summary>
        /// This is set in Init. It stays null, with an error logged, when the screen passed in is
        /// not an FdSensorScreenUi.
        /// </summary>
        private FdSensorScreenUi _fdSensorScreenUi;

        protected override void OnEnable()
        {
            // The base enable runs first, then this class adds its own listeners. OnDisable
            // mirrors this order.
            base.OnEnable();
            multiClickableButton.OnRightClick += OnRightClick;
            doubleClickListener.onDoubleClick.AddListener(OnDoubleClick);
            
            Signals.Get<IdentificationViewChangedSignal>().AddListener(OnIdentificationViewToggled);
        }   
        
        protected override void OnDisable()
        {
            base.OnDisable();
            multiClickableButton.OnRightClick -= OnRightClick;
            doubleClickListener.onDoubleClick.RemoveListener(OnDoubleClick);
            
            Signals.Get<IdentificationViewChangedSignal>().RemoveListener(OnIdentificationViewToggled);
        }

        public override void Init(SpawnedObject spawnedObject, Vector3 counterZoom, SensorScreenUiBase sensorScreenUi)
        {
            // Init handles registration from the base
            base.Init(spawnedObject, counterZoom, sensorScreenUi);
            
            _fdSensorScreenUi = sensorScreenUi as FdSensorScreenUi;
            
            if (_fdSensorScreenUi == null)
            {
                Debug.LogError("[FdSensorBlipUi] Expected FdSensorScreenUi but received " + (sensorScreenUi?.GetType().Name ?? "null"));
            }
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // Begin passes the blip itself, drag passes nothing, and end passes the target object.
            _fdSensorScreenUi.OnMoveBlipBeginDrag(this);
        }

        public void OnDrag(PointerEventData eventData)
        {
            _fdSensorScreenUi.OnMoveBlipDrag();
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            _fdSensorScreenUi.OnMoveBlipEndDrag(TargetSpawnedObject);   
        }

        private void OnRightClick()
        {
            if (TargetSpawnedObject != null)
            {
                // Nothing is dispatched while the blip has no target.
                Signals.Get<FdSensorsContextMenuUi.OnBlipRightClickSignal>().Dispatch(TargetSpawnedObject);
            }
        }

        private void OnDoubleClick()
        {
            if (TargetSpawnedObject != null)
            {
                Signals.Get<FdSensorsContextMenuUi.OnBlipDoubleClickSignal>().Dispatch(TargetSpawnedObject);
            }
        }
        
        
        protected override bool ShouldShowIdentifiedSprite()
        {
            // Without identification data, the blip is drawn as unidentified.
            if (TargetSpawnedObject == null || TargetSpawnedObject.CharacterState == null ||
                TargetSpawnedObject.CharacterState.IdentifiedBy == null)
                return false;
            if (_fdSensorScreenUi == null) return false;
            // The player's own ship always shows as identified. Otherwise, with the view on and
            // AssignedShipId 5, an IdentifiedBy containing 5 shows identified, and one without 5
            // does not.
            if (IsPlayerShip && TargetSpawnedObject.Id == _fdSensorScreenUi.AssignedShipId) return true;
            
            // If the ID view is toggled off, show everything as identified
            if (!_fdSensorScreenUi.IdentificationViewActive) return true;

            // Otherwise, hide the overlay for objects this ship hasn't identified yet
            return TargetSpawnedObject.CharacterState.IdentifiedBy.Contains(_fdSensorScreenUi.AssignedShipId);
        }

        private void OnIdentificationViewToggled()
        {
            // Only the sprite is re-evaluated here. Position and rotation are left alone.
            UpdateSprite();
        }

        protected override void RotateTowardTargetRot()
        {
            // Only player-ship blips rotate; other blips keep their current rotation.
            if(!IsPlayerShip) return;
            
            if (_fdSensorScreenUi.TopDownView)
            {
                // Just use the ship's Y heading for the blip rotation
                var shipYaw = TargetSpawnedObject.transform.rotation.eulerAngles.y;
                // SmoothDampAngle with a 0.5 s smoothing time takes the short way around, so a
                // turn from 350 to 10 degrees goes through 0.
                CurrentZ = Mathf.SmoothDampAngle(CurrentZ, shipYaw, ref RotationVelocity, 0.5f);
            }
            else
            {
                // Outside the top-down view, the blip eases back to 0 degrees.
                CurrentZ = Mathf.SmoothDampAngle(CurrentZ, 0, ref RotationVelocity, 0.5f);
            }
            // The angle is negated so that a clockwise heading seen from above turns the blip
            // clockwise on screen.
            rectTransform.rotation = Quaternion.Euler(0, 0, CurrentZ * -1);
        }

        protected override Vector2 CalculateTargetAnchoredPosition()
        {
            if (_fdSensorScreenUi == null || TargetSpawnedObject == null)
            {
                // The base position is used until both the screen and the target are available.
                return base.CalculateTargetAnchoredPosition();
            }

            return _fdSensorScreenUi.ProjectWorldToAnchoredPosition(TargetSpawnedObject.transform.position, 0.25f);
        }
    }
}
