/*
 * Lets the user drag a sensor blip to a new spot, confirm or edit the target coordinates in a
 * popup, and then move the dragged object or the whole selection. During a drag, the indicator
 * copies the blip and follows the pointer. On release inside the sensor area, the drop point
 * becomes a world position through fdSensors.CalculateSensorPoint. That position fills the input
 * fields and opens the popup next to the pointer. _draggedObject carries the object from the end
 * of the drag to the confirm button, where positions are sent through
 * CharacterState.CmdSetPosition.
 */
using System.Collections.Generic;
using System.Globalization;
using VALVATOR.NPCs;
using VALVATOR.NPCs.Spawning;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector.UI
{
    public class FdSensorScreenMoveUi : MonoBehaviour
    {
        [SerializeField]
        private FdSensors fdSensors;

        [SerializeField]
        private FdSensorScreenUi fdSensorScreenUi;

        [SerializeField]
        private RectTransform sensorArea;

        [SerializeField]
        private RectTransform blipContainer;

        [SerializeField]
        private DragToMoveIndicator dragToMoveIndicator;

        [SerializeField]
        private RectTransform moveConfirmationPopup;

        [SerializeField]
        private RectTransform popupContainer;

        [SerializeField]
        private Image moveConfirmationObjectSprite;

        [SerializeField]
        private TextMeshProUGUI objectNameLabel;

        [SerializeField]
        private TMP_InputField xInputField;

        [SerializeField]
        private TMP_InputField yInputField;

        [SerializeField]
        private TMP_InputField zInputField;

        [SerializeField]
        private Button confirmMoveButton;

        [SerializeField]
        private Sprite multiSelectionSprite;

        /// <summary>
        /// Set only by an accepted drop in OnMoveBlipEndDrag and cleared in OnDestroy. It stays set
        /// after a confirm, so pressing confirm again reuses the same object.
        /// </summary>
        private SpawnedObject _draggedObject;
        /// <summary>
        /// True from OnMoveBlipBeginDrag until OnMoveBlipEndDrag or OnDestroy.
        /// </summary>
        internal bool IsBlipBeingDragged { get; private set; }

        /// <summary>
        /// The listener added here is removed in OnDestroy, so it lives exactly as long as this
        /// component.
        /// </summary>
        private void Awake() => confirmMoveButton.onClick.AddListener(OnMoveConfirmed);

        /// <summary>
        /// Resets the drag state and hides the indicator and popup as the component goes away.
        /// </summary>
        private void OnDestroy()
        {
            confirmMoveButton.onClick.RemoveListener(OnMoveConfirmed);

            IsBlipBeingDragged = false;
            _draggedObject = null;
            dragToMoveIndicator.SetVisible(false);
            popupContainer.gameObject.SetActive(false);
        }

        /// <summary>
        /// Hides the indicator and popup so neither shows before the first drag.
        /// </summary>
        private void Start()
        {
            dragToMoveIndicator.SetVisible(false);
            popupContainer.gameObject.SetActive(false);
        }

        internal void SetCounterZoom(Vector3 counterZoom) => dragToMoveIndicator.SetLocalScale(counterZoom);

        internal void OnMoveBlipBeginDrag(FdSensorBlipUi draggedBlip)
        {
            IsBlipBeingDragged = true;
            // The blip's look is copied and the indicator is placed before it is shown, so it
            // never appears at a stale position.
            dragToMoveIndicator.CopyFromBlip(draggedBlip);
            MoveDragIndicatorToMousePoint();
            dragToMoveIndicator.SetVisible(true);
        }

        internal void OnMoveBlipDrag() => MoveDragIndicatorToMousePoint();

        internal void OnMoveBlipEndDrag(SpawnedObject draggedObject)
        {
            IsBlipBeingDragged = false;
            // Records the final pointer position before hiding the indicator.
            MoveDragIndicatorToMousePoint();
            dragToMoveIndicator.SetVisible(false);

            // A drop outside the sensor area cancels silently: no popup opens and _draggedObject
            // keeps its previous value.
            bool isInsideSensorArea = RectTransformUtility.RectangleContainsScreenPoint(sensorArea, Input.mousePosition);
            if (!isInsideSensorArea) { return; }

            // UpdateMoveConfirmationUI reads both state components without null checks, so objects
            // lacking either are rejected here.
            if (draggedObject == null || draggedObject.CharacterState == null || draggedObject.NpcAppearanceState == null)
            {
                Debug.LogWarning("[FdSensorScreenMoveUi] Cannot show move confirmation for object with missing state components.");
                return;
            }

            _draggedObject = draggedObject;
            // The pointer gives only two axes, so the third comes from the object's current
            // position. Top-down uses y, other views use z; for an object at (5, 3, 8) viewed
            // top-down, the hidden value is 3.
            float hiddenCoordinate = GetHiddenCoordinateForViewAngle(draggedObject, fdSensorScreenUi.TopDownView);
            Vector3 spawnCoordinates =
                fdSensors.CalculateSensorPoint(blipContainer, hiddenCoordinate, Input.mousePosition, fdSensorScreenUi.ViewAngleDegrees);
            bool draggedObjectInSelection = IsDraggedObjectInSelection(draggedObject);

            UpdateMoveConfirmationUI(draggedObject, draggedObjectInSelection);

            // The Y field shows world z and the Z field shows world y; OnMoveConfirmed swaps them
            // back. With "0.#", 3.96 shows as "4" and 7.04 as "7".
            xInputField.text = spawnCoordinates.x.ToString("0.#", CultureInfo.CurrentCulture);
            yInputField.text = spawnCoordinates.z.ToString("0.#", CultureInfo.CurrentCulture);
            zInputField.text = spawnCoordinates.y.ToString("0.#", CultureInfo.CurrentCulture);

            PositionMoveConfirmationPopup();
            popupContainer.gameObject.SetActive(true);
        }

        private float GetHiddenCoordinateForViewAngle(SpawnedObject draggedObject, bool topDown) =>
            topDown ? draggedObject.transform.position.y : draggedObject.transform.position.z;

        private void OnMoveConfirmed()
        {
            // Nothing to move until a drop has been accepted.
            if (_draggedObject == null) { return; }

            // All three fields must parse; on any failure the warning is logged and the popup
            // stays open for correction.
            if (!TryParseFloat(xInputField.text, out float newX) ||
                !TryParseFloat(yInputField.text, out float newY) ||
                !TryParseFloat(zInputField.text, out float newZ))
            {
                Debug.LogWarning(
                    "[FdSensorScreenMoveUi] Invalid input in the move confirmation popup: " +
                    $"x = {xInputField.text}, y = {yInputField.text}, z = {zInputField.text}.");
                return;
            }

            // Rewrites the fields in normalized one-decimal form without raising the input fields'
            // change events.
            xInputField.SetTextWithoutNotify(newX.ToString("0.#", CultureInfo.CurrentCulture));
            yInputField.SetTextWithoutNotify(newY.ToString("0.#", CultureInfo.CurrentCulture));
            zInputField.SetTextWithoutNotify(newZ.ToString("0.#", CultureInfo.CurrentCulture));

            // Undoes the field swap: the Y field becomes world z and the Z field becomes world y.
            Vector3 draggedNewPosition = new(newX, newZ, newY);

            // Case 1: Drag a object outside of the current selection
            if (!IsDraggedObjectInSelection(_draggedObject))
            {
                // The dragged object moves alone and then becomes the only selected object.
                var draggedCharacter = _draggedObject.CharacterState;
                if (draggedCharacter != null) { draggedCharacter.CmdSetPosition(draggedNewPosition); }
                fdSensors.SelectCharacters(new List<SpawnedObject> { _draggedObject });
            }
            // Case 2: Drag an object in the range of a selection with only one object
            else if ((fdSensors.SelectedObjects?.Count ?? 0) <= 1)
            {
                var character = _draggedObject.CharacterState;
                if (character == null) { return; }

                character.CmdSetPosition(draggedNewPosition);
            }
            // Case 3: Drag an object in a selection of multiple objects
            else
            {
                if (fdSensors.SelectedObjects == null) { return; }

                // The offset is taken from the dragged object's current position and added to
                // every selected object, which keeps their layout. Moving the dragged object from
                // (0, 0, 0) to (2, 0, 1) shifts another one at (5, 1, 5) to (7, 1, 6); the dragged
                // object, being in the selection, lands exactly on its new position.
                Vector3 prevDragPos = _draggedObject.transform.position;
                var deltaPosition = draggedNewPosition - prevDragPos;
                foreach (var obj in fdSensors.SelectedObjects)
                {
                    // Null entries and objects without CharacterState are skipped, not moved.
                    if (obj?.CharacterState == null) { continue; }
                    var objNewPosition = obj.transform.position + deltaPosition;
                    obj.CharacterState.CmdSetPosition(objNewPosition);
                }
            }

            // Reached only after a move; the early return in case 2 leaves the popup open.
            popupContainer.gameObject.SetActive(false);
        }

        /// <summary>
        /// Tries the user's culture first, then invariant culture. In a culture using "." for
        /// grouping, "2.5" fails the first parse and the invariant parse yields 2.5.
        /// </summary>
        private static bool TryParseFloat(string text, out float result) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out result)
            || float.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result);

        private void MoveDragIndicatorToMousePoint()
        {
            // The camera argument is null, and the boolean result is discarded, so the indicator
            // is placed at whatever localPoint holds.
            _ = RectTransformUtility.ScreenPointToLocalPointInRectangle(
                blipContainer,
                Input.mousePosition,
                null,
                out Vector2 localPoint);
            dragToMoveIndicator.SetAnchoredPosition(localPoint);
        }

        /// <summary>
        /// Linear scan of the selection by equality; false when there is no sensor component or no
        /// selection.
        /// </summary>
        private bool IsDraggedObjectInSelection(SpawnedObject draggedObject)
        {
            if (fdSensors?.SelectedObjects == null) { return false; }
            foreach (var selectedObject in fdSensors.SelectedObjects)
            {
                if (selectedObject == draggedObject) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Shows the single object's name and sensor sprite when it is outside the selection or is
        /// the only selected object; otherwise shows the multi-selection label and sprite.
        /// </summary>
        private void UpdateMoveConfirmationUI(SpawnedObject draggedObject, bool draggedObjectInSelection)
        {
            if (!draggedObjectInSelection)
            {
                objectNameLabel.text = draggedObject.CharacterState.CharacterName;

                moveConfirmationObjectSprite.sprite = draggedObject.NpcAppearanceState.SensorSprite;

                // SensorSpriteColor is parsed as an HTML colour string; an unparseable value falls
                // back to DefaultSpriteColor.
                moveConfirmationObjectSprite.color =
                    ColorUtility.TryParseHtmlString(
                        draggedObject.NpcAppearanceState.SensorSpriteColor,
                        out Color spriteColor)
                        ? spriteColor
                        : DefaultSpriteColor;
                return;
            }

            // Reached only when the object is in the selection, so the count is at least 1 here.
            if (fdSensors?.SelectedObjects?.Count <= 1)
            {
                objectNameLabel.text = draggedObject.CharacterState.CharacterName;

                moveConfirmationObjectSprite.sprite = draggedObject.NpcAppearanceState.SensorSprite;

                moveConfirmationObjectSprite.color =
                    ColorUtility.TryParseHtmlString(
                        draggedObject.NpcAppearanceState.SensorSpriteColor,
                        out Color spriteColor)
                        ? spriteColor
                        : DefaultSpriteColor;
                return;
            }

            objectNameLabel.text = "Multiple Objects";
            moveConfirmationObjectSprite.sprite = multiSelectionSprite;
            moveConfirmationObjectSprite.color = DefaultSpriteColor;
        }

        private void PositionMoveConfirmationPopup()
        {
            Vector3 mousePos = Input.mousePosition;
            Vector3 localPoint = popupContainer.InverseTransformPoint(mousePos);
            // Limits the popup centre so its edges stay PopupBuffer units inside the container.
            // With a container 1000 wide and a popup 300 wide, maxX = (700 × 0.5) − 20 = 330.
            float maxX = ((popupContainer.rect.width - moveConfirmationPopup.rect.width) * 0.5f) - PopupBuffer;
            float maxY = ((popupContainer.rect.height - moveConfirmationPopup.rect.height) * 0.5f) - PopupBuffer;
            localPoint.x = Mathf.Clamp(localPoint.x, -maxX, maxX);
            localPoint.y = Mathf.Clamp(localPoint.y, -maxY, maxY);
            moveConfirmationPopup.anchoredPosition = localPoint;
        }

        /// <summary>
        /// Light grey used for the multi-selection sprite and when a sprite colour fails to parse.
        /// </summary>
        private static readonly Color DefaultSpriteColor = new(0.816f, 0.816f, 0.816f, 1.0f);

        /// <summary>
        /// Margin kept between the popup and the container edges, in the container's local units.
        /// </summary>
        private const int PopupBuffer = 20;
    }
}
