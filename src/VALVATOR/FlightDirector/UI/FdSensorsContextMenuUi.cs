/*
 * Builds and places a right-click context menu over the sensor display, with commands for a
 * clicked blip or for the empty background. A blip right-click comes in through
 * OnBlipRightClickSignal and a background right-click through the background button's event. Both
 * paths hide every item, show the items that the clicked object and the current fdSensors
 * selection allow, and then open the menu at the mouse. Showing items sets four group flags, which
 * UpdateDividers reads, so items must be chosen before OpenMenu runs. Each menu button closes the
 * menu and then either changes the sensor click mode and dispatches a click, or executes a named
 * Cue; clearing the stage first goes through a confirmation popup.
 */
using System.Collections.Generic;
using System.Linq;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using deVoid.Utils;
using Template.Scripts.UI;
using UnityEngine;
using UnityEngine.UI;
using ZLinq;

namespace VALVATOR.FlightDirector.UI
{
    public class FdSensorsContextMenuUi : MonoBehaviour
    {
        [SerializeField] AssignedShip assignedShip;
        [SerializeField] GameObject container;
        [SerializeField] RectTransform menu;
        [SerializeField] Canvas canvas;
        [SerializeField] CanvasScaler canvasScaler;
        /// <summary>
        /// Source of the current selection (SelectedObjects, SelectedObject) and the receiver of
        /// click-mode changes and point commands.
        /// </summary>
        [SerializeField] FdSensors fdSensors;
        [SerializeField] FdTargetEditDetailsUi targetEditDetailsUi;
        /// <summary>
        /// Passed with the stored mouse position to the go-to-point and patrol-to-point commands.
        /// </summary>
        [SerializeField] RectTransform blipContainer;

        /// <summary>
        /// Its right-click stands for a right-click on empty sensor space, which opens the
        /// background variant of the menu.
        /// </summary>
        [SerializeField] MultiClickableButton sensorBackgroundButton;

        /// <summary>
        /// Hidden at once in Start, and shown only by the clear-stage button.
        /// </summary>
        [SerializeField] ShowAndHideEffect clearStageConfirmationPopup;
        [SerializeField] Button clearStageConfirmationButton;

        [Header("Menu Items")] [SerializeField]
        Button targetDetailsButton;

        /// <summary>
        /// Dividers sit between groups in this order: target details, divider1, NPC commands,
        /// divider2, guidance, divider3, then warp out, delete and clear stage.
        /// </summary>
        [SerializeField] GameObject divider1;

        [SerializeField] Button attackButton;
        [SerializeField] Button followButton;
        [SerializeField] Button ramButton;
        [SerializeField] Button patrolToBlipButton;
        [SerializeField] Button patrolToBackgroundPointButton;
        [SerializeField] Button goToPointButton;

        [SerializeField] GameObject divider2;

        [SerializeField] Button guidanceButton;

        [SerializeField] GameObject divider3;

        [SerializeField] Button warpOutButton;

        [SerializeField] Button deleteButton;
        [SerializeField] Button clearStageButton;

        /// <summary>
        /// Dispatched with the right-clicked blip's object; this class listens to it while enabled.
        /// </summary>
        public class OnBlipRightClickSignal : ASignal<SpawnedObject>
        {
        }

        public class OnBlipDoubleClickSignal : ASignal<SpawnedObject>
        {
        }

        /// <summary>
        /// Set by OpenMenu; while it is false, Update skips the outside-click check.
        /// </summary>
        private bool _isOpen;
        /// <summary>
        /// The object that the command handlers act on. It is the clicked blip for a blip menu and
        /// fdSensors.SelectedObject for the background menu, so it can be null; the handlers that
        /// use it return early in that case.
        /// </summary>
        private SpawnedObject _spawnedObject;
        /// <summary>
        /// Captured when the background menu opens, so point commands use the spot that was
        /// right-clicked rather than where the menu button was pressed.
        /// </summary>
        private Vector3 _storedMousePosition;

        /// <summary>
        /// Group visibility flags, cleared by HideAllMenuItems and set while items are shown;
        /// UpdateDividers uses them to decide which separators appear.
        /// </summary>
        private bool _targetDetailsShown;
        private bool _npcCommandMenuItemsShown;
        private bool _viewscreenMenuItemsShown;
        private bool _stageMenuItemsShown;

        /// <summary>
        /// Every subscription made here has a matching removal in OnDisable, so the handlers do not
        /// stack up when the object is enabled again.
        /// </summary>
        void OnEnable()
        {
            Signals.Get<OnBlipRightClickSignal>().AddListener(OnBlipRightClick);
            sensorBackgroundButton.OnRightClick += OnSensorBackgroundRightClick;
            clearStageConfirmationButton.onClick.AddListener(OnClearStateConfirmationButton);

            // these don't get added all the time, but adding these lets us removeeven if
            // they didn't get added. This avoids a second assignment or complicating
            // the OnDisable method.
            targetDetailsButton.onClick.AddListener(OnTargetDetailsButton);
            attackButton.onClick.AddListener(OnAttackButton);
            followButton.onClick.AddListener(OnFollowButton);
            ramButton.onClick.AddListener(OnRamButton);
            patrolToBlipButton.onClick.AddListener(OnPatrolToBlipButton);
            patrolToBackgroundPointButton.onClick.AddListener(OnPatrolToBackgroundPointButton);
            goToPointButton.onClick.AddListener(OnGoToPointButton);
            guidanceButton.onClick.AddListener(OnGuidanceButton);
            warpOutButton.onClick.AddListener(OnWarpOutButton);
            deleteButton.onClick.AddListener(OnDeleteButton);
            clearStageButton.onClick.AddListener(OnClearStageButton);
        }

        void OnDisable()
        {
            Signals.Get<OnBlipRightClickSignal>().RemoveListener(OnBlipRightClick);
            sensorBackgroundButton.OnRightClick -= OnSensorBackgroundRightClick;
            clearStageConfirmationButton.onClick.RemoveListener(OnClearStateConfirmationButton);

            targetDetailsButton.onClick.RemoveListener(OnTargetDetailsButton);
            attackButton.onClick.RemoveListener(OnAttackButton);
            followButton.onClick.RemoveListener(OnFollowButton);
            ramButton.onClick.RemoveListener(OnRamButton);
            patrolToBlipButton.onClick.RemoveListener(OnPatrolToBlipButton);
            patrolToBackgroundPointButton.onClick.RemoveListener(OnPatrolToBackgroundPointButton);
            goToPointButton.onClick.RemoveListener(OnGoToPointButton);
            guidanceButton.onClick.RemoveListener(OnGuidanceButton);
            warpOutButton.onClick.RemoveListener(OnWarpOutButton);
            deleteButton.onClick.RemoveListener(OnDeleteButton);
            clearStageButton.onClick.RemoveListener(OnClearStageButton);
        }

        void Start()
        {
            clearStageConfirmationPopup.Hide(true);
        }

        /// <summary>
        /// Closes the open menu when a mouse press or a new touch lands outside the menu rect;
        /// presses inside it reach the buttons instead.
        /// </summary>
        void Update()
        {
            if (!_isOpen) return;

            // Left and right presses are both checked, so right-clicking elsewhere also dismisses
            // the menu.
            if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
            {
                Vector2 screenPoint = Input.mousePosition;
                if (!IsScreenPointInRect(menu, screenPoint))
                {
                    CloseMenu();
                }
            }

            // Only the first touch is tested.
            if (Input.touchCount > 0)
            {
                var touch = Input.GetTouch(0);
                // Only the frame in which a touch begins counts; a finger that is held or moving
                // does not trigger a close.
                if (touch.phase != TouchPhase.Began)
                {
                    return;
                }
                
                if (!IsScreenPointInRect(menu, touch.position))
                {
                    CloseMenu();
                }
            }
        }

        /// <summary>
        /// Items are chosen before OpenMenu, because OpenMenu sets the dividers from the flags that
        /// this step sets.
        /// </summary>
        private void OnSensorBackgroundRightClick()
        {
            HideAllMenuItems();
            ShowMenuItemsForSensorBackground();
            OpenMenu();
        }

        /// <summary>
        /// When no item applies, the menu is not opened, and a menu that is already open is closed
        /// so it does not keep showing items for the previous object.
        /// </summary>
        private void OnBlipRightClick(SpawnedObject spawnedObject)
        {
            HideAllMenuItems();
            var anyItemsShown = ShowMenuItemsForBlip(spawnedObject);

            if (anyItemsShown)
            {
                OpenMenu();
            }
            else if (_isOpen)
            {
                CloseMenu();
            }
        }

        /// <summary>
        /// Stores the clicked object and shows items based on both that object and the current
        /// selection. Returns true if at least one item is shown.
        /// </summary>
        private bool ShowMenuItemsForBlip(SpawnedObject spawnedObject)
        {
            var anyItemsShown = false;

            _spawnedObject = spawnedObject;

            // Target Details @note: user can edit characters but not player ship
            if (!_spawnedObject.IsPlayerShip)
            {
                targetDetailsButton.gameObject.SetActive(true);
                anyItemsShown = true;
                _targetDetailsShown = true;
            }
            else
            {
                targetDetailsButton.gameObject.SetActive(false);
                _targetDetailsShown = false;
            }

            // Validations
            var anySelectedObjectCanAttack = false;
            // Null entries are skipped, and a missing combat state counts as unable to attack.
            foreach (var selectedObject in fdSensors.SelectedObjects)
            {
                if (selectedObject != null && selectedObject.NpcCombatState?.CanAttack == true)
                {
                    anySelectedObjectCanAttack = true;
                    break;
                }
            }

            var anySelectedObjectCanMove = false;
            foreach (var selectedObject in fdSensors.SelectedObjects)
            {
                if (selectedObject != null && selectedObject.NpcMotionState?.CanMove == true)
                {
                    anySelectedObjectCanMove = true;
                    break;
                }
            }

            // True only when the selection is exactly the clicked blip. For example, with
            // selection {A}, right-clicking A hides the NPC commands because A would be targeting
            // itself, while right-clicking B shows them if A can act.
            var onlyTheObjectRightClicked =
                fdSensors.SelectedObjects.Count == 1 &&
                fdSensors.SelectedObjects[0].Id == _spawnedObject.Id;

            // Attack / Follow / Ram / Patrol to Blip
            var showAttack = anySelectedObjectCanAttack && !onlyTheObjectRightClicked;
            attackButton.gameObject.SetActive(showAttack);
            if (showAttack)
            {
                anyItemsShown = true;
                _npcCommandMenuItemsShown = true;
            }

            // Follow, ram and patrol-to-blip share one condition.
            var showMovementButtons = anySelectedObjectCanMove && !onlyTheObjectRightClicked;
            followButton.gameObject.SetActive(showMovementButtons);
            ramButton.gameObject.SetActive(showMovementButtons);
            patrolToBlipButton.gameObject.SetActive(showMovementButtons);
            if (showMovementButtons)
            {
                anyItemsShown = true;
                _npcCommandMenuItemsShown = true;
            }

            // Guidance @note: user cannot request their own guidance
            if (_spawnedObject.Id != assignedShip.Id)
            {
                guidanceButton.gameObject.SetActive(true);
                anyItemsShown = true;
                _viewscreenMenuItemsShown = true;
            }

            // Warp out
            if (anySelectedObjectCanMove)
            {
                warpOutButton.gameObject.SetActive(true);
                anyItemsShown = true;
                _stageMenuItemsShown = true;
            }

            // Delete
            var showDelete = ConditionallyShowDeleteSelectedObjectsButton();
            if (showDelete)
            {
                anyItemsShown = true;
                _stageMenuItemsShown = true;
            }

            return anyItemsShown;
        }

        /// <summary>
        /// Shows delete when at least one selected object is not the player ship, and returns
        /// whether it did; an empty selection leaves the button hidden and returns false.
        /// </summary>
        private bool ConditionallyShowDeleteSelectedObjectsButton()
        {
            var anyItemsShown = false;
            var atLeastOneSelectedIsNotPlayerShip = false;
            foreach (var selectedObject in fdSensors.SelectedObjects)
            {
                if (!selectedObject.IsPlayerShip)
                {
                    atLeastOneSelectedIsNotPlayerShip = true;
                    break;
                }
            }
            deleteButton.gameObject.SetActive(atLeastOneSelectedIsNotPlayerShip);
            if (atLeastOneSelectedIsNotPlayerShip)
            {
                anyItemsShown = true;
                _stageMenuItemsShown = true;
            }

            return anyItemsShown;
        }


        /// <summary>
        /// Background variant: there is no clicked blip, so commands fall back to the sensor's
        /// single selected object, which may be null.
        /// </summary>
        private void ShowMenuItemsForSensorBackground()
        {
            _spawnedObject = fdSensors.SelectedObject;

            _storedMousePosition = Input.mousePosition;

            var hasMovableSelectedObject =
                fdSensors.SelectedObjects.AsValueEnumerable().Any(obj => obj != null && obj.NpcMotionState?.CanMove == true);
            if (hasMovableSelectedObject)
            {
                goToPointButton.gameObject.SetActive(true);
                patrolToBackgroundPointButton.gameObject.SetActive(true);
                _npcCommandMenuItemsShown = true;

                // Warp out is placed here without its own flag; the stage flag is set just below
                // in any case.
                warpOutButton.gameObject.SetActive(true);
            }

            // Clear stage is always shown, so the background menu always has at least one item.
            clearStageButton.gameObject.SetActive(true);
            _stageMenuItemsShown = true;

            ConditionallyShowDeleteSelectedObjectsButton();
        }

        /// <summary>
        /// Shows a separator only where it divides visible groups. For example, with target
        /// details, NPC commands and guidance visible but no stage items: divider1 is on, divider2
        /// is on (commands plus guidance), and divider3 is off.
        /// </summary>
        private void UpdateDividers()
        {
            var anyItemsShown = _npcCommandMenuItemsShown || _viewscreenMenuItemsShown || _stageMenuItemsShown;
            
            var showDivider1 = _targetDetailsShown && anyItemsShown;
            var showDivider2 = _npcCommandMenuItemsShown && (_viewscreenMenuItemsShown || _stageMenuItemsShown);
            var showDivider3 = _stageMenuItemsShown && (_targetDetailsShown || _npcCommandMenuItemsShown || _viewscreenMenuItemsShown);

            // Prevent two consecutive dividers
            if (showDivider1 && showDivider2 && !_npcCommandMenuItemsShown)
            {
                showDivider2 = false;
            }
            if (showDivider2 && showDivider3 && !_viewscreenMenuItemsShown)
            {
                showDivider3 = false;
            }

            divider1.SetActive(showDivider1);
            divider2.SetActive(showDivider2);
            divider3.SetActive(showDivider3);
        }

        void OpenMenu()
        {
            UpdateDividers();

            _isOpen = true;
            container.SetActive(true);

            // Converts screen pixels to canvas reference units by averaging the x and y ratios.
            // For example, with a 1920x1080 reference on a 3840x2160 screen, the factor is 0.5 and
            // a mouse at (1000, 500) places the menu at (500, 250).
            var scaleFactorX = canvasScaler.referenceResolution.x / Screen.width;
            var scaleFactorY = canvasScaler.referenceResolution.y / Screen.height;
            var scaleFactor = (scaleFactorX + scaleFactorY) * 0.5f;
            menu.anchoredPosition = Input.mousePosition * scaleFactor;
        }

        void CloseMenu()
        {
            container.SetActive(false);
        }

        /// <summary>
        /// Every item, divider and group flag starts off, so each open builds the menu from
        /// scratch.
        /// </summary>
        void HideAllMenuItems()
        {
            _targetDetailsShown = false;
            _npcCommandMenuItemsShown = false;
            _viewscreenMenuItemsShown = false;
            _stageMenuItemsShown = false;
            
            targetDetailsButton.gameObject.SetActive(false);
            divider1.SetActive(false);
            attackButton.gameObject.SetActive(false);
            followButton.gameObject.SetActive(false);
            ramButton.gameObject.SetActive(false);
            patrolToBlipButton.gameObject.SetActive(false);
            patrolToBackgroundPointButton.gameObject.SetActive(false);
            goToPointButton.gameObject.SetActive(false);
            divider2.SetActive(false);
            guidanceButton.gameObject.SetActive(false);
            divider3.SetActive(false);
            warpOutButton.gameObject.SetActive(false);
            deleteButton.gameObject.SetActive(false);
            clearStageButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// A null rect counts as outside, which makes Update close the menu.
        /// </summary>
        private bool IsScreenPointInRect(RectTransform rt, Vector2 screenPoint)
        {
            if (rt == null) return false;

            // Determine the canvas camera for converting screen point to local point.
            var cam = (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                ? canvas.worldCamera
                : null;

            // This returns true if the screenPoint lies within the rect's bounds.
            return RectTransformUtility.RectangleContainsScreenPoint(rt, screenPoint, cam);
        }

        /// <summary>
        /// Passes a one-item list holding only the clicked object before opening the edit panel.
        /// </summary>
        void OnTargetDetailsButton()
        {
            CloseMenu();

            // ensure object selected
            if (_spawnedObject == null) return;

            List<SpawnedObject> spawnedObjects = new List<SpawnedObject>();
            spawnedObjects.Add(_spawnedObject);
            
            fdSensors.SelectCharacters(spawnedObjects);
            targetEditDetailsUi.OpenPanel();
        }

        /// <summary>
        /// Sets the sensor click mode, then dispatches a click on the stored object with
        /// BlipType.Unknown, reusing the sensor's normal click path to pick the target. Follow, ram
        /// and patrol-to-blip work the same way with their own modes.
        /// </summary>
        void OnAttackButton()
        {
            CloseMenu();

            // ensure object selected
            if (_spawnedObject == null) return;

            fdSensors.SetClickMode(FdSensors.SensorClickMode.AttackTargetSelection);
            Signals.Get<CharacterClickedSignal>().Dispatch(_spawnedObject.Id, BlipType.Unknown);
        }

        void OnFollowButton()
        {
            CloseMenu();

            // ensure object selected
            if (_spawnedObject == null) return;

            fdSensors.SetClickMode(FdSensors.SensorClickMode.FollowTargetSelection);
            Signals.Get<CharacterClickedSignal>().Dispatch(_spawnedObject.Id, BlipType.Unknown);
        }

        void OnRamButton()
        {
            CloseMenu();

            // ensure object selected
            if (_spawnedObject == null) return;

            fdSensors.SetClickMode(FdSensors.SensorClickMode.RamTargetSelection);
            Signals.Get<CharacterClickedSignal>().Dispatch(_spawnedObject.Id, BlipType.Unknown);
        }

        void OnPatrolToBlipButton()
        {
            CloseMenu();

            // ensure object selected
            if (_spawnedObject == null) return;

            fdSensors.SetClickMode(FdSensors.SensorClickMode.PatrolWaypointSelection);
            Signals.Get<CharacterClickedSignal>().Dispatch(_spawnedObject.Id, BlipType.Unknown);
        }

        /// <summary>
        /// Uses the position stored when the background menu opened, not the current mouse
        /// position.
        /// </summary>
        void OnPatrolToBackgroundPointButton()
        {
            CloseMenu();

            // ensure object selected
            if (_spawnedObject == null) return;

            fdSensors.SetClickMode(FdSensors.SensorClickMode.PatrolWaypointSelection);
            fdSensors.CharacterPatrolToPoint(blipContainer, _storedMousePosition);
        }

        void OnGoToPointButton()
        {
            CloseMenu();

            // ensure object selected
            if (_spawnedObject == null) return;

            fdSensors.SetClickMode(FdSensors.SensorClickMode.FollowTargetSelection);
            fdSensors.CharacterGoToPoint(blipContainer, _storedMousePosition);
        }

        void OnGuidanceButton()
        {
            CloseMenu();

            // ensure object selected
            if (_spawnedObject == null) return;

            // Executed on the assigned ship, with the target blip's id carried as the cue's int
            // value.
            Cue.CreateAndExecute("Helm.ShowGuidance", new MultipurposeIntValueCue { value = _spawnedObject.Id }, assignedShip.Id);
        }

        /// <summary>
        /// Works from the selection, not from _spawnedObject, so it needs no null check on that
        /// field.
        /// </summary>
        void OnWarpOutButton()
        {
            CloseMenu();

            // NOTE: allows for multiple selection, but will ignore the player ship (in case it is in the selection)
            foreach (var selectedObject in fdSensors.SelectedObjects)
            {
                if (selectedObject.IsPlayerShip)
                {
                    continue;
                }
                
                // One cue per selected object, with the Departing state passed by its enum name.
                Cue.CreateAndExecute("Character.SetMotionState",
                    new NpcMotionState.SetStateCue { state = CharacterMotionStateEnum.Departing.ToString() },
                    selectedObject.Id);
            }
        }

        void OnClearStageButton()
        {
            CloseMenu();

            // NOTE: a confirmation is required to prevent accidental clearing of the stage
            // this popup needs to be hid by the stage
            clearStageConfirmationPopup.Show();
        }

        /// <summary>
        /// Runs only from the popup's confirm button; the cue is executed against the assigned
        /// ship.
        /// </summary>
        void OnClearStateConfirmationButton()
        {
            clearStageConfirmationPopup.Hide();

            Cue.CreateAndExecute("Stage.ClearStage", new EmptyCue(), assignedShip.Id);
        }
        
        void OnDeleteButton()
        {
            CloseMenu();
            
            // NOTE: allows for multiple selection, but will ignore the player ship (in case it is in the selection)
            foreach (var selectedObject in fdSensors.SelectedObjects)
            {
                if (selectedObject.IsPlayerShip)
                {
                    continue;
                }
                
                // One delete cue per selected object, each addressed to that object's id.
                Cue.CreateAndExecute("Stage.DeleteCharacter", new EmptyCue(), selectedObject.Id);
            }
        }
    }
}
