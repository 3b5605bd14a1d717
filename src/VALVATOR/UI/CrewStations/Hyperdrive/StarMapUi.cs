/*
 * Hyperdrive star-map panel. It listens to three ship-scoped signals. JSON changes parse and
 * install a new StarMap, request its sprite, repair the selected and current ids, and redraw.
 * Current-location changes redraw the location markers. Sprite replies are applied only when they
 * match the outstanding request, and the first one reveals the map. Markers come from fixed pools
 * matched by index to the map's lists. Update watches the container size to keep connections
 * aligned. Selections from markers are stored and re-raised through SelectedLocationChangedEvent.
 */
using System;
using System.Linq;
using VALVATOR.Audio;
using VALVATOR.Config.CrewStations;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.CoreTypes.Universe;
using EditorAttributes;
using deVoid.Utils;
using UnityEngine;
using UnityEngine.UI;
using Template.Scripts.Utilities;
using Template.Scripts.UI;

namespace VALVATOR.UI.CrewStations.Hyperdrive
{
    public class StarMapUi : MonoBehaviour, IHyperdriveModuleSettingsConsumer
    {
        public event Action<Location> SelectedLocationChangedEvent;

        /// <summary>
        /// Its Id filters every incoming signal to this ship.
        /// </summary>
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private Image starMapImage;
        [SerializeField] private ShowAndHideEffect starMapShowAndHideEffect;
        /// <summary>
        /// Fixed pools: marker i draws location i and connection i. Entries beyond the pool size
        /// are not drawn.
        /// </summary>
        [SerializeField] private StarMapLocationUi[] locationMarkers;
        [SerializeField] private StarMapConnectionUi[] connectionMarkers;
        [SerializeField] private RectTransform connectionContainer;
        [Space(10)]
        [SerializeField][ReadOnly] private StarMap starMap;
        [SerializeField][ReadOnly] private string currentLocationId;
        [SerializeField][ReadOnly] private string selectedLocationId;
        /// <summary>
        /// Id of the outstanding sprite request. It is Guid.Empty when none is pending or the reply
        /// was applied.
        /// </summary>
        private Guid _pendingStarMapSpriteRequesterId;
        /// <summary>
        /// Star map id of the last sprite request, used to skip repeats.
        /// </summary>
        private string _lastImageRequestStarMapId;

        private Rect _prevConnectionContainerRect;
        /// <summary>
        /// Makes the show effect run once, on the first applied sprite.
        /// </summary>
        private bool _shownStarMap;
        public StarMap StarMap => starMap;

        /// <summary>
        /// Defaults apply until Init supplies settings.
        /// </summary>
        private HyperdriveModuleSettings _settings = new HyperdriveModuleSettings();

        private void Awake()
        {
            Signals.Get<StarMapJsonChangedSignal>().AddListener(OnStarMapJsonChanged);
            Signals.Get<StarMapCurrentLocationChangedSignal>().AddListener(OnCurrentLocationChanged);
            Signals.Get<StarMapSpriteChangedSignal>().AddListener(OnStarMapSpriteChanged);
            // A baseline rect, so Update redraws only after the size actually changes.
            _prevConnectionContainerRect = connectionContainer.rect;
            // Markers stay hidden until a star map arrives.
            HideAllLocationMarkers();
            HideAllConnectionMarkers();
            foreach (StarMapLocationUi starMapLocationUi in locationMarkers)
            {
                starMapLocationUi.OnLocationSelected += OnLocationSelected;
            }
        }

        private void OnDestroy()
        {
            Signals.Get<StarMapJsonChangedSignal>().RemoveListener(OnStarMapJsonChanged);
            Signals.Get<StarMapCurrentLocationChangedSignal>().RemoveListener(OnCurrentLocationChanged);
            Signals.Get<StarMapSpriteChangedSignal>().RemoveListener(OnStarMapSpriteChanged);

            foreach (StarMapLocationUi starMapLocationUi in locationMarkers)
            {
                starMapLocationUi.OnLocationSelected -= OnLocationSelected;
            }
        }

        private void Start()
        {
            // The map stays hidden until OnStarMapSpriteChanged applies a sprite.
            starMapShowAndHideEffect.Hide(true);
        }

        private void Update()
        {
            CheckForSizeChange();
        }

        public void Init(HyperdriveModuleSettings settings)
        {
            // Null settings fall back to defaults, and Validate runs on whichever object is kept.
            _settings = settings ?? new HyperdriveModuleSettings();
            _settings.Validate();
        }

        private void FetchStarMapImage()
        {
            if (assignedShip == null)
            {
                return;
            }

            string currentStarMapId = starMap.id;

            // Example: new JSON for the same map id keeps the existing sprite; a different id
            // sends a fresh request.
            if (currentStarMapId == _lastImageRequestStarMapId)
            {
                Debug.Log($"[{nameof(StarMapUi)}] Star Map ({currentStarMapId}) was requested last time.  Skipping duplicate request.");
                return;
            }

            _lastImageRequestStarMapId = currentStarMapId;
            // A new Guid per request makes replies to older requests fail the match in
            // OnStarMapSpriteChanged.
            _pendingStarMapSpriteRequesterId = Guid.NewGuid();

            Signals.Get<RequestStarMapSpriteCommandSignal>().Dispatch(assignedShip.Id, _pendingStarMapSpriteRequesterId, null);
        }

        private void OnStarMapJsonChanged(int targetObjectId, string newJson)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            // Empty or unparsable JSON leaves the previous map in place.
            if (string.IsNullOrEmpty(newJson))
            {
                return;
            }

            if (!JsonHelper.TryDeserializeObject(newJson, out StarMap newStarMap))
            {
                Debug.LogError($"[{nameof(StarMapUi)}] Failed to parse Star Map JSON.  Data: '{newJson}'.");
                return;
            }

            starMap = newStarMap;
            // Initialize runs before any lookups on the new map.
            starMap.Initialize();

            FetchStarMapImage();

            // Default to the first location when the current selection is not on this star map.
            if (!starMap.locations.Any(location => location.id == selectedLocationId))
            {
                // This also redraws markers and raises the selection event. For an empty map it
                // passes null, which clears selectedLocationId.
                OnLocationSelected(starMap.locations.Count > 0 ? starMap.locations[0] : null);
            }

            if (!starMap.locations.Any(location => location.id == currentLocationId))
            {
                // A current location that is missing from the new map is cleared, so no marker
                // shows "you are here" wrongly.
                currentLocationId = string.Empty;
            }

            PopulateStarMap();
        }

        private void OnCurrentLocationChanged(int targetObjectId, string value)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            // The value is stored unchecked; IsValidPathAvailable confirms it is on the map.
            currentLocationId = value;

            RedrawnLocationMarkers();
        }

        private void OnStarMapSpriteChanged(int targetObjectId, Guid requesterId, Sprite newSprite)
        {
            if (assignedShip == null || targetObjectId != assignedShip.Id)
            {
                return;
            }

            // An empty pending id means nothing is outstanding. A different id is a stale or
            // foreign reply.
            if (_pendingStarMapSpriteRequesterId == Guid.Empty || requesterId != _pendingStarMapSpriteRequesterId)
            {
                return;
            }

            if (starMapImage == null)
            {
                Debug.LogWarning($"[{nameof(StarMapUi)}] Cannot apply Star Map sprite because starMapImage is missing on '{name}'.");
                return;
            }

            // Clearing the id makes later replies with the same id fail the check above.
            _pendingStarMapSpriteRequesterId = Guid.Empty;
            starMapImage.sprite = newSprite;

            if (!_shownStarMap)
            {
                starMapShowAndHideEffect.Show(false);
                _shownStarMap = true;
            }
        }

        private void PopulateStarMap()
        {
            RedrawnLocationMarkers();
            RedrawConnectionMarkers();
        }

        private void RedrawnLocationMarkers()
        {
            HideAllLocationMarkers();
            // Example: 10 markers and 12 locations draw at most the first 10 locations.
            int availableMarkerCount = Mathf.Min(locationMarkers.Length, starMap.locations.Count);

            for (int i = 0; i < availableMarkerCount; i++)
            {
                // Hidden locations leave their marker hidden from the reset above.
                if (!starMap.locations[i].showOnStarMap)
                {
                    continue;
                }

                locationMarkers[i].Populate(starMap.locations[i], currentLocationId, selectedLocationId);
            }
        }

        private void RedrawConnectionMarkers()
        {
            HideAllConnectionMarkers();
            int availableMarkerCount = Mathf.Min(connectionMarkers.Length, starMap.connections.Count);

            for (int i = 0; i < availableMarkerCount; i++)
            {
                (Location from, Location to) = starMap.GetLocationsForConnection(starMap.connections[i]);

                // A connection is drawn only when both endpoints resolve and both are shown on the
                // map.
                if (from != null && to != null && from.showOnStarMap && to.showOnStarMap)
                {
                    connectionMarkers[i].Populate(from, to);
                }
            }
        }

        private void HideAllLocationMarkers()
        {
            foreach (StarMapLocationUi starMapLocationUi in locationMarkers)
            {
                starMapLocationUi.Hide();
            }
        }

        private void HideAllConnectionMarkers()
        {
            foreach (StarMapConnectionUi starMapConnectionUi in connectionMarkers)
            {
                starMapConnectionUi.Hide();
            }
        }

        private void CheckForSizeChange()
        {
            // container not set?
            if (connectionContainer == null)
            {
                return;
            }

            // The container size is the primary driver of marker layout. When it changes, we redraw the
            // connections immediately so they stay aligned with the locations.
            bool widthDiffers = !Mathf.Approximately(connectionContainer.rect.width, _prevConnectionContainerRect.width);
            bool heightDiffers = !Mathf.Approximately(connectionContainer.rect.height, _prevConnectionContainerRect.height);

            if (widthDiffers || heightDiffers)
            {
                RedrawConnectionMarkers();
            }

            // Storing the rect every frame means each change triggers exactly one redraw.
            _prevConnectionContainerRect = connectionContainer.rect;
        }

        // Whether the selected destination currently has a valid jump path.
        internal bool IsValidPathAvailable()
        {
            // Both ids must be set and present on the current map before neighbours are checked.
            if (string.IsNullOrEmpty(currentLocationId) || string.IsNullOrEmpty(selectedLocationId))
            {
                return false;
            }

            if (starMap == null)
            {
                return false;
            }

            if (!starMap.locations.Any(location => location.id == currentLocationId))
            {
                return false;
            }

            if (!starMap.locations.Any(location => location.id == selectedLocationId))
            {
                return false;
            }

            // A jump is only valid if the destination is directly connected to the current location on the star map.
            return starMap.GetNeighbors(currentLocationId).Any(neighbor => neighbor == selectedLocationId);
        }

        private void OnLocationSelected(Location value)
        {
            // A null location clears the selection to an empty string.
            selectedLocationId = value != null ? value.id : string.Empty;
            // Redrawing moves the selected ring to the new choice.
            RedrawnLocationMarkers();

            SelectedLocationChangedEvent?.Invoke(value);
        }
    }
}
