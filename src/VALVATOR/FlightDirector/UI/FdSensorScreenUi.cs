/*
 * Draws the flight director's sensor screen on top of the shared sensor screen base: blips for
 * spawned objects, range rings around the player ship, box selection, and a top-down or side view.
 * Range values reach it through global signals filtered to the player ship's id and are cached in
 * fields, so UpdateRangeIndicators can redraw all four rings whenever a value or a ring mode
 * changes. Pointer events from the sensor area handler run box selection, whose result is passed
 * to fdSensors. Blip drag and spawn-tray drag calls are forwarded to the move and spawn
 * sub-panels.
 */
using System.Collections.Generic;
using deVoid.Utils;
using UnityEngine;
using Cysharp.Threading.Tasks;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Ship;
using VALVATOR.UI.Shared;
using EditorAttributes;
using UnityEngine.EventSystems;
using PrimeTween;
using UnityEngine.UI;

namespace VALVATOR.FlightDirector.UI
{
    /// <summary>
    /// Listeners are added in OnEnable and removed in OnDisable using the same method references,
    /// so any new signal or event must be added to both methods.
    /// </summary>
    public class FdSensorScreenUi : SensorScreenUiBase
    {
        // ── Child Class References ────────────────────────────────────────

        [Header("Child Class References")]
        [SerializeField]
        private FdSensors fdSensors;
        /// <summary>
        /// Rectangle that shows the box-selection drag; its anchoredPosition and sizeDelta are also
        /// the values used to test which blips the box contains.
        /// </summary>
        [SerializeField]
        private RectTransform selectionArea;
        [SerializeField]
        private FdSensorAreaClickHandler sensorAreaClickHandler;
        [SerializeField]
        private FdSensorScreenMoveUi moveUi;
        [SerializeField]
        private FdSensorScreenSpawnUi spawnUi;

        /// <summary>
        /// Each ring RectTransform is paired with a RingRangeMode that decides whether it shows the
        /// maximum range, the current range, or nothing.
        /// </summary>
        [SerializeField]
        private RectTransform shipSensorRangeIndicator;
        [SerializeField]
        private RingRangeMode shipSensorRingRangeMode;
        [SerializeField]
        private RectTransform shipWeaponRangeIndicator;
        [SerializeField]
        private RingRangeMode shipWeaponRingRangeMode;
        [SerializeField]
        private RectTransform shipCommRangeIndicator;
        [SerializeField]
        private RingRangeMode shipCommRingRangeMode;
        [SerializeField]
        private RectTransform shipTractorBeamRangeIndicator;
        [SerializeField]
        private RingRangeMode shipTractorBeamRingRangeMode;

        // ── Top / Side View ───────────────────────────────────────────────

        [Header("Top / Side View")]
        [SerializeField]
        private Transform background;
        [SerializeField]
        private float viewTransitionDuration = 0.3f;
        [SerializeField]
        private Button sideViewButton;
        [SerializeField]
        private Button topViewButton;
        /// <summary>
        /// Set while a top/side view tween runs and cleared in its completion callback; button
        /// clicks are ignored until then.
        /// </summary>
        private bool _viewTransitionInProgress;

        // ── Identification View ───────────────────────────────────────────

        [Header("Identification View")]
        [SerializeField]
        private Toggle identificationViewToggle;
        /// <summary>
        /// True only between a left-button pointer down that starts a box selection and the
        /// matching pointer up.
        /// </summary>
        private bool _isSelectingArea;
        /// <summary>
        /// Start corner of the selection box, in the local space of selectionArea's parent.
        /// </summary>
        private Vector2 _selectionStartPos;

        // Tracks the character ID to auto-select when it spawns.
        private string _autoSelectCharacterId;
        /// <summary>
        /// Time.time when the watch began; auto-select is dropped once more than
        /// AutoSelectCharacterTimeout seconds have passed.
        /// </summary>
        private float _autoSelectCharacterTime;
        /// <summary>
        /// One second: a character that spawns later than this after WatchForAutoSelectCharacter
        /// was called is not auto-selected.
        /// </summary>
        private const float AutoSelectCharacterTimeout = 1f;

        /// <summary>
        /// Set only when the player ship spawns and cleared when it despawns; LateUpdate and the
        /// range handlers use null to mean no player ship is tracked.
        /// </summary>
        private SensorBlipUiBase _playerShipBlip;
        private SpawnedObject _playerShip;
        /// <summary>
        /// Each radius field holds the last size given to its ring, which is half of the chosen
        /// range value.
        /// </summary>
        private float _sensorRadius;
        private float _maxSensorRange;
        private float _currentSensorRange;
        private float _weaponRadius;
        private float _maxWeaponsRange;
        private float _currentWeaponsRange;
        private float _commRadius;
        private float _maxCommRange;
        private float _currentCommRange;
        private float _tractorBeamRadius;
        private float _maxTractorBeamRange;
        private float _currentTractorBeamRange;

        /// <summary>
        /// Returns -1 when fdSensors is null.
        /// </summary>
        public int AssignedShipId => fdSensors?.AssignedShip.Id ?? -1;

        /// <summary>
        /// Set by the identification toggle and read through IdentificationViewActive after
        /// IdentificationViewChangedSignal fires.
        /// </summary>
        private bool _identificationViewActive;

        public bool IdentificationViewActive => _identificationViewActive;

        /// <summary>
        /// Explicit values keep inspector-serialized modes stable, since Unity stores enum fields
        /// as integers; PlayerPrefs stores mode names as strings instead.
        /// </summary>
        public enum RingRangeMode
        {
            Max = 0,
            Current = 1,
            Hide = 2,
        }

        // ── Lifecycle ─────────────────────────────────────────────────────

        protected override void OnEnable()
        {
            // Base setup runs first, then one listener per range signal, four maximum and four
            // current.
            base.OnEnable();
            Signals.Get<MaxSensorRangeChangedSignal>()
                .AddListener(MaxSensorRangeChanged);
            Signals.Get<CurrentSensorRangeChangedSignal>()
                .AddListener(CurrentSensorRangeChanged);
            Signals.Get<MaxWeaponsRangeChangedSignal>()
                .AddListener(MaxWeaponsRangeChanged);
            Signals.Get<CurrentWeaponsRangeChangedSignal>()
                .AddListener(CurrentWeaponsRangeChanged);
            Signals.Get<MaxCommRangeChangedSignal>()
                .AddListener(MaxCommRangeChanged);
            Signals.Get<CurrentCommRangeChangedSignal>()
                .AddListener(CurrentCommRangeChanged);
            Signals.Get<MaxTractorBeamRangeChangedSignal>()
                .AddListener(MaxTractorBeamRangeChanged);
            Signals.Get<CurrentTractorBeamRangeChangedSignal>()
                .AddListener(CurrentTractorBeamRangeChanged);

            // The view buttons and identification toggle are always dereferenced, so they must be
            // assigned in the inspector.
            sideViewButton.onClick.AddListener(OnSideViewButton);
            topViewButton.onClick.AddListener(OnTopViewButton);
            identificationViewToggle.onValueChanged.AddListener(OnIdentificationViewToggled);

            // The area click handler is optional; without it box selection never starts.
            if (sensorAreaClickHandler != null)
            {
                sensorAreaClickHandler.OnSensorAreaPointerDownEvent += OnSensorAreaPointerDown;
                sensorAreaClickHandler.OnSensorAreaDragEvent += OnSensorAreaDrag;
                sensorAreaClickHandler.OnSensorAreaPointerUpEvent += OnSensorAreaPointerUp;
            }
        }

        protected override void OnDisable()
        {
            // Removes every listener added in OnEnable so a disabled screen gets no signals or
            // pointer events.
            base.OnDisable();
            Signals.Get<MaxSensorRangeChangedSignal>()
                .RemoveListener(MaxSensorRangeChanged);
            Signals.Get<CurrentSensorRangeChangedSignal>()
                .RemoveListener(CurrentSensorRangeChanged);
            Signals.Get<MaxWeaponsRangeChangedSignal>()
                .RemoveListener(MaxWeaponsRangeChanged);
            Signals.Get<CurrentWeaponsRangeChangedSignal>()
                .RemoveListener(CurrentWeaponsRangeChanged);
            Signals.Get<MaxCommRangeChangedSignal>()
                .RemoveListener(MaxCommRangeChanged);
            Signals.Get<CurrentCommRangeChangedSignal>()
                .RemoveListener(CurrentCommRangeChanged);
            Signals.Get<MaxTractorBeamRangeChangedSignal>()
                .RemoveListener(MaxTractorBeamRangeChanged);
            Signals.Get<CurrentTractorBeamRangeChangedSignal>()
                .RemoveListener(CurrentTractorBeamRangeChanged);

            sideViewButton.onClick.RemoveListener(OnSideViewButton);
            topViewButton.onClick.RemoveListener(OnTopViewButton);
            identificationViewToggle.onValueChanged.RemoveListener(OnIdentificationViewToggled);

            if (sensorAreaClickHandler != null)
            {
                sensorAreaClickHandler.OnSensorAreaPointerDownEvent -= OnSensorAreaPointerDown;
                sensorAreaClickHandler.OnSensorAreaDragEvent -= OnSensorAreaDrag;
                sensorAreaClickHandler.OnSensorAreaPointerUpEvent -= OnSensorAreaPointerUp;
            }
        }

        private void Start()
        {
            //Hide selection area by default
            selectionArea.gameObject.SetActive(false);
            // Starts in top-down view at 0 degrees, so only the side-view button is shown,
            // matching what OnTopSideViewToggled sets after a switch back to top-down.
            TopDownView = true;
            viewAngleDegrees = 0f;
            topViewButton.gameObject.SetActive(false);
            sideViewButton.gameObject.SetActive(true);
        }

        protected override void LateUpdate()
        {
            // Base update runs first, so the rings are placed at the blip's position as it stands
            // after that update in the same frame.
            base.LateUpdate();

            // All four rings are centred on the player ship blip; with no player ship they keep
            // their last position.
            if (_playerShipBlip != null)
            {
                shipSensorRangeIndicator.anchoredPosition = _playerShipBlip.RectTransform.anchoredPosition;
                shipWeaponRangeIndicator.anchoredPosition = _playerShipBlip.RectTransform.anchoredPosition;
                shipCommRangeIndicator.anchoredPosition = _playerShipBlip.RectTransform.anchoredPosition;
                shipTractorBeamRangeIndicator.anchoredPosition = _playerShipBlip.RectTransform.anchoredPosition;
            }
        }

        protected override void OnCharacterSpawned(SpawnedObject spawnedObject)
        {
            base.OnCharacterSpawned(spawnedObject);
            // Only the player ship gets range rings; every spawned object still goes on to the
            // auto-select check.
            if (spawnedObject.IsPlayerShip)
            {
                _playerShip = spawnedObject;
                // Reads the blip the base call just registered for this object.
                _playerShipBlip = activeBlips[spawnedObject];
                var ship = spawnedObject.GetComponent<ShipController>();
                _maxSensorRange = ship.SensorsState.MaxSensorRange;
                _maxWeaponsRange = ship.ShipWeaponsController.MaxWeaponsRange;
                _maxCommRange = ship.CommunicationsState.MaxCommRange;

                // Draws the rings from the maximum ranges read from the ship; the current-range
                // fields keep whatever they last held until a current-range signal for this ship
                // arrives.
                UpdateRangeIndicators();

                // Apply initial active state from PlayerPrefs so a ring set to Hide stays hidden.
                var sensorPrefValue = PlayerPrefs.GetString("Sensor Range Ring Mode", RingRangeMode.Max.ToString());
                // A missing preference key defaults to Max, and the stored name is compared
                // ignoring case, so only a stored Hide keeps a ring inactive; the ring mode fields
                // themselves are not changed here.
                shipSensorRangeIndicator.gameObject.SetActive(!sensorPrefValue.Equals(RingRangeMode.Hide.ToString(), System.StringComparison.OrdinalIgnoreCase));
                var weaponsPrefValue = PlayerPrefs.GetString("Weapons Range Ring Mode", RingRangeMode.Max.ToString());
                shipWeaponRangeIndicator.gameObject.SetActive(!weaponsPrefValue.Equals(RingRangeMode.Hide.ToString(), System.StringComparison.OrdinalIgnoreCase));
                var commPrefValue = PlayerPrefs.GetString("Comm Range Ring Mode", RingRangeMode.Max.ToString());
                shipCommRangeIndicator.gameObject.SetActive(!commPrefValue.Equals(RingRangeMode.Hide.ToString(), System.StringComparison.OrdinalIgnoreCase));
                var tractorBeamPrefValue = PlayerPrefs.GetString("Tractor Beam Range Ring Mode", RingRangeMode.Max.ToString());
                shipTractorBeamRangeIndicator.gameObject.SetActive(!tractorBeamPrefValue.Equals(RingRangeMode.Hide.ToString(), System.StringComparison.OrdinalIgnoreCase));
            }

            // Runs without awaiting; the task checks for itself whether this object is the one
            // being watched for.
            TryAutoSelectCharacterAsync(spawnedObject).Forget();
        }

        protected override void OnCharacterDespawned(SpawnedObject spawnedObject)
        {
            // This check runs before the base call so it reads activeBlips as it stood when the
            // despawn came in.
            if (activeBlips[spawnedObject] == _playerShipBlip)
            {
                _playerShip = null;
                _playerShipBlip = null;
                shipSensorRangeIndicator.gameObject.SetActive(false);
                shipWeaponRangeIndicator.gameObject.SetActive(false);
                shipCommRangeIndicator.gameObject.SetActive(false);
                shipTractorBeamRangeIndicator.gameObject.SetActive(false);
            }

            // Base cleanup runs last, after the ring state has been reset.
            base.OnCharacterDespawned(spawnedObject);
        }

        // ── Auto-select character ─────────────────────────────────────────

        private async UniTaskVoid TryAutoSelectCharacterAsync(SpawnedObject spawnedObject)
        {
            // Wait a few frames so the blip is fully initialised
            await UniTask.DelayFrame(3);

            // The object may have been destroyed or left without character state during the
            // three-frame wait.
            if (spawnedObject == null || spawnedObject.CharacterState == null)
            {
                return;
            }

            // Time is measured after the frame delay; for example, a watch started at 10.0 s
            // passes at 10.8 s and fails at 11.2 s.
            if (Time.time > _autoSelectCharacterTime + AutoSelectCharacterTimeout)
            {
                return;
            }

            // Only the character whose id was last passed to WatchForAutoSelectCharacter is
            // selected.
            if (spawnedObject.CharacterState.CharacterId != _autoSelectCharacterId)
            {
                return;
            }

            //Clear the ID to avoid auto-selecting for later spawns of the same character
            _autoSelectCharacterId = null;
            // Replaces the current selection with just this character.
            fdSensors.SelectCharacters(new List<SpawnedObject> { spawnedObject });
        }

        /// <summary>
        /// Watches for a character with the specific CharacterId to auto-select when it spawns (within the timeout).
        /// </summary>
        internal void WatchForAutoSelectCharacter(string characterId)
        {
            // A new call replaces any earlier id and restarts the one-second window.
            _autoSelectCharacterId = characterId;
            _autoSelectCharacterTime = Time.time;
        }

        // ── Zoom ──────────────────────────────────────────────────────────

        protected override void Zoom()
        {
            // After the base zoom, the move panel gets the new CounterZoom so its drag visuals
            // match the zoom level.
            base.Zoom();
            if (moveUi != null)
            {
                moveUi.SetCounterZoom(CounterZoom);
            }
        }

        // ── Move UI ───────────────────────────────────────────────────────

        internal void OnMoveBlipBeginDrag(FdSensorBlipUi draggedBlip)
        {
            // The move panel owns all blip-drag state; the screen only passes calls through.
            moveUi.OnMoveBlipBeginDrag(draggedBlip);
        }

        internal void OnMoveBlipDrag()
        {
            moveUi.OnMoveBlipDrag();
        }

        internal void OnMoveBlipEndDrag(SpawnedObject draggedObject)
        {
            moveUi.OnMoveBlipEndDrag(draggedObject);
        }

        // ── Spawn UI ──────────────────────────────────────────────────────

        internal void OnSpawnBlipBeginDrag(FdSpawnTrayItemUi draggedCharacter)
        {
            // Spawn-tray drags are handled entirely by the spawn panel.
            spawnUi.OnBlipBeginDrag(draggedCharacter);
        }

        internal void OnSpawnBlipDrag()
        {
            spawnUi.OnBlipDrag();
        }

        internal void OnSpawnBlipEndDrag(FdSpawnTrayItemUi draggedCharacter)
        {
            spawnUi.OnBlipEndDrag(draggedCharacter);
        }

        // ── Sensor Area Click Handling ────────────────────────────────────

        public void OnSensorAreaPointerDown(PointerEventData eventData)
        {
            // Right and middle clicks never start a box selection.
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return; //Ignore non-left clicks
            }

            // A blip drag in progress takes priority, so no selection box starts during a move.
            if (moveUi.IsBlipBeingDragged)
            {
                return;
            }

            _isSelectingArea = true;
            // Screen Space Overlay canvases need a null camera for screen-to-local conversion;
            // other render modes use the canvas's world camera.
            Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                selectionArea.parent as RectTransform, eventData.position, cam, out _selectionStartPos);
            // The box starts at zero size at the press point and is shown at once.
            selectionArea.anchoredPosition = _selectionStartPos;
            selectionArea.sizeDelta = Vector2.zero;
            selectionArea.gameObject.SetActive(true);
        }

        private void OnSensorAreaDrag(PointerEventData eventData)
        {
            if (!_isSelectingArea)
            {
                return;
            }

            Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                selectionArea.parent as RectTransform, eventData.position, cam, out Vector2 currentPos);
            // Size is the absolute difference and the position is the lower-left corner; for
            // example, start (100,50) and pointer (60,80) give diff (-40,30), size (40,30) and
            // position (60,50).
            Vector2 diff = currentPos - _selectionStartPos;
            selectionArea.sizeDelta = new Vector2(Mathf.Abs(diff.x), Mathf.Abs(diff.y));
            Vector2 newPos = _selectionStartPos;
            // Dragging left or down moves that corner to the pointer, so the size stays positive
            // in every direction.
            if (diff.x < 0)
            {
                newPos.x = currentPos.x;
            }
            if (diff.y < 0)
            {
                newPos.y = currentPos.y;
            }
            selectionArea.anchoredPosition = newPos;
        }

        private void OnSensorAreaPointerUp(PointerEventData eventData)
        {
            if (!_isSelectingArea)
            {
                return;
            }

            _isSelectingArea = false;
            // The box's anchoredPosition is used as the rect's corner and its sizeDelta as width
            // and height, which matches the corner logic in OnSensorAreaDrag.
            Rect selectionRect = new Rect(selectionArea.anchoredPosition.x, selectionArea.anchoredPosition.y, selectionArea.sizeDelta.x, selectionArea.sizeDelta.y);

            List<SpawnedObject> selectedCharacters = new List<SpawnedObject>();
            foreach (KeyValuePair<SpawnedObject, SensorBlipUiBase> item in activeBlips)
            {
                SpawnedObject spawnedObject = item.Key;
                var blip = item.Value;
                // A blip counts as selected when its anchored position lies inside the rect,
                // including the player ship's own blip.
                if (selectionRect.Contains(blip.RectTransform.anchoredPosition))
                {
                    selectedCharacters.Add(spawnedObject);
                }
            }

            //Hide selection area
            selectionArea.gameObject.SetActive(false);

            // An empty box, such as a plain click, leaves the current selection unchanged.
            if (selectedCharacters.Count == 0)
            {
                return;
            }

            // With either Control key held, the boxed characters are added one by one to the
            // existing selection; otherwise they replace it.
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            {
                foreach (var character in selectedCharacters)
                {
                    fdSensors.AddToSelection(character);
                }
            }
            else
            {
                fdSensors.SelectCharacters(selectedCharacters);
            }
        }

        // ── Range Change Handlers ─────────────────────────────────────────

        private void MaxSensorRangeChanged(int targetObjectId, float value)
        {
            // Range signals are global, so values for any object other than the tracked player
            // ship are ignored, as they are when no player ship exists.
            if (_playerShip == null || _playerShip.Id != targetObjectId)
            {
                return;
            }

            // The value is always cached, even while the ring shows another mode, so a later mode
            // switch draws it at once.
            _maxSensorRange = value;
            // A redraw is needed only when the ring is showing this kind of value; each of the
            // other range handlers follows the same pattern.
            if (shipSensorRingRangeMode == RingRangeMode.Max)
            {
                UpdateRangeIndicators();
            }
        }

        private void CurrentSensorRangeChanged(int targetObjectId, float value)
        {
            if (_playerShip == null || _playerShip.Id != targetObjectId)
            {
                return;
            }

            _currentSensorRange = value;
            if (shipSensorRingRangeMode == RingRangeMode.Current)
            {
                UpdateRangeIndicators();
            }
        }

        private void MaxWeaponsRangeChanged(int targetObjectId, float value)
        {
            if (_playerShip == null || _playerShip.Id != targetObjectId)
            {
                return;
            }

            _maxWeaponsRange = value;
            if (shipWeaponRingRangeMode == RingRangeMode.Max)
            {
                UpdateRangeIndicators();
            }
        }

        private void CurrentWeaponsRangeChanged(int targetObjectId, float value)
        {
            if (_playerShip == null || _playerShip.Id != targetObjectId)
            {
                return;
            }

            _currentWeaponsRange = value;
            if (shipWeaponRingRangeMode == RingRangeMode.Current)
            {
                UpdateRangeIndicators();
            }
        }

        private void MaxCommRangeChanged(int targetObjectId, float value)
        {
            if (_playerShip == null || _playerShip.Id != targetObjectId)
            {
                return;
            }

            _maxCommRange = value;
            if (shipCommRingRangeMode == RingRangeMode.Max)
            {
                UpdateRangeIndicators();
            }
        }

        private void CurrentCommRangeChanged(int targetObjectId, float value)
        {
            if (_playerShip == null || _playerShip.Id != targetObjectId)
            {
                return;
            }

            _currentCommRange = value;
            if (shipCommRingRangeMode == RingRangeMode.Current)
            {
                UpdateRangeIndicators();
            }
        }

        private void MaxTractorBeamRangeChanged(int targetObjectId, float value)
        {
            if (_playerShip == null || _playerShip.Id != targetObjectId)
            {
                return;
            }

            _maxTractorBeamRange = value;
            if (shipTractorBeamRingRangeMode == RingRangeMode.Max)
            {
                UpdateRangeIndicators();
            }
        }

        private void CurrentTractorBeamRangeChanged(int targetObjectId, float value)
        {
            if (_playerShip == null || _playerShip.Id != targetObjectId)
            {
                return;
            }

            _currentTractorBeamRange = value;
            if (shipTractorBeamRingRangeMode == RingRangeMode.Current)
            {
                UpdateRangeIndicators();
            }
        }

        private void UpdateRangeIndicators()
        {
            // Sensor Range
            if (shipSensorRingRangeMode == RingRangeMode.Max)
            {
                shipSensorRangeIndicator.gameObject.SetActive(true);
                // The ring's size is half the range value; for example, a maximum sensor range of
                // 400 gives a sizeDelta of 200 by 200.
                _sensorRadius = _maxSensorRange * 0.5f;
            }
            else if (shipSensorRingRangeMode == RingRangeMode.Current)
            {
                shipSensorRangeIndicator.gameObject.SetActive(true);
                _sensorRadius = _currentSensorRange * 0.5f;
            }
            else
            {
                shipSensorRangeIndicator.gameObject.SetActive(false);
            }
            // The size is written in every mode; in Hide the ring is inactive and keeps the last
            // radius.
            shipSensorRangeIndicator.sizeDelta = new Vector2(_sensorRadius, _sensorRadius);

            // Weapons Range
            if (shipWeaponRingRangeMode == RingRangeMode.Max)
            {
                shipWeaponRangeIndicator.gameObject.SetActive(true);
                _weaponRadius = _maxWeaponsRange * 0.5f;
            }
            else if (shipWeaponRingRangeMode == RingRangeMode.Current)
            {
                shipWeaponRangeIndicator.gameObject.SetActive(true);
                _weaponRadius = _currentWeaponsRange * 0.5f;
            }
            else
            {
                shipWeaponRangeIndicator.gameObject.SetActive(false);
            }
            shipWeaponRangeIndicator.sizeDelta = new Vector2(_weaponRadius, _weaponRadius);

            // Comm Range
            if (shipCommRingRangeMode == RingRangeMode.Max)
            {
                shipCommRangeIndicator.gameObject.SetActive(true);
                _commRadius = _maxCommRange * 0.5f;
            }
            else if (shipCommRingRangeMode == RingRangeMode.Current)
            {
                shipCommRangeIndicator.gameObject.SetActive(true);
                _commRadius = _currentCommRange * 0.5f;
            }
            else
            {
                shipCommRangeIndicator.gameObject.SetActive(false);
            }
            shipCommRangeIndicator.sizeDelta = new Vector2(_commRadius, _commRadius);

            // Tractor Beam Range
            if (shipTractorBeamRingRangeMode == RingRangeMode.Max)
            {
                shipTractorBeamRangeIndicator.gameObject.SetActive(true);
                _tractorBeamRadius = _maxTractorBeamRange * 0.5f;
            }
            else if (shipTractorBeamRingRangeMode == RingRangeMode.Current)
            {
                shipTractorBeamRangeIndicator.gameObject.SetActive(true);
                _tractorBeamRadius = _currentTractorBeamRange * 0.5f;
            }
            else
            {
                shipTractorBeamRangeIndicator.gameObject.SetActive(false);
            }
            shipTractorBeamRangeIndicator.sizeDelta = new Vector2(_tractorBeamRadius, _tractorBeamRadius);
        }

        // ── Top / Side View ───────────────────────────────────────────────

        private void OnSideViewButton() => OnTopSideViewToggled(false);

        private void OnTopViewButton() => OnTopSideViewToggled(true);

        private void OnTopSideViewToggled(bool isTopDown)
        {
            // Clicks during a running tween are dropped rather than queued.
            if (_viewTransitionInProgress)
            {
                return;
            }

            // Asking for the view already shown does nothing.
            if (TopDownView == isTopDown)
            {
                return;
            }

            // Both buttons are hidden while the tween runs, so neither can be pressed
            // mid-transition.
            _viewTransitionInProgress = true;
            topViewButton.gameObject.SetActive(false);
            sideViewButton.gameObject.SetActive(false);

            // Top-down is 0 degrees and side view is 90 degrees about the X axis.
            float targetAngle = isTopDown ? 0f : 90f;
            Quaternion targetRotation = Quaternion.Euler(targetAngle, 0f, 0f);

            // The background rotation and the viewAngleDegrees tween use the same duration, so
            // they end together.
            Tween.Rotation(background, targetRotation, viewTransitionDuration);
            // viewAngleDegrees moves smoothly between 0 and 90 during the tween, while TopDownView
            // keeps the old value until the tween completes.
            Tween.Custom(viewAngleDegrees, targetAngle, viewTransitionDuration, (newVal) => viewAngleDegrees = newVal)
                .OnComplete(() =>
                {
                    // On completion the flag flips and only the button for the other view is
                    // shown.
                    TopDownView = isTopDown;
                    _viewTransitionInProgress = false;
                    topViewButton.gameObject.SetActive(!TopDownView);
                    sideViewButton.gameObject.SetActive(TopDownView);
                });
        }

        // ── Identification Toggle ─────────────────────────────────────────

        private void OnIdentificationViewToggled(bool value)
        {
            // The value is stored before the signal fires, so listeners reading
            // IdentificationViewActive see the new state.
            _identificationViewActive = value;
            Signals.Get<IdentificationViewChangedSignal>()
                .Dispatch();
        }

        // ── Range Ring Mode ───────────────────────────────────────────────

        internal void SetSensorRingRangeMode(RingRangeMode mode)
        {
            // Each setter stores the mode and redraws all four rings straight away from the cached
            // range values.
            shipSensorRingRangeMode = mode;
            UpdateRangeIndicators();
        }

        internal void SetWeaponRingRangeMode(RingRangeMode mode)
        {
            shipWeaponRingRangeMode = mode;
            UpdateRangeIndicators();
        }

        internal void SetCommRingRangeMode(RingRangeMode mode)
        {
            shipCommRingRangeMode = mode;
            UpdateRangeIndicators();
        }

        internal void SetTractorBeamRingRangeMode(RingRangeMode mode)
        {
            shipTractorBeamRingRangeMode = mode;
            UpdateRangeIndicators();
        }
    }
}
