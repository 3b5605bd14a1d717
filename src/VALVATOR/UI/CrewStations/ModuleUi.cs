/*
 * Shows a crew station's modules as sliding canvases with a row of tab buttons. InitAsync must run
 * first: it loads one canvas prefab per configured module from Resources and gives each tab its
 * icon, requesting custom icons by signal and matching replies by a transfer id. It then wires tab
 * clicks to SelectModule and parks every canvas but the first offscreen right. SelectModule slides
 * the old and new canvases left or right depending on which index is larger, updates the tab
 * selection, and reports the direction and label through the two callbacks. Login signals for the
 * matching ship and station show or hide the panel, and Cleanup undoes the tab wiring and destroys
 * the canvases.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.Audio;
using VALVATOR.Config.CrewStations;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Ship.CrewStations;
using Mirror;
using Template.Scripts.UI;
using UnityEngine;
using UnityEngine.Events;

namespace VALVATOR.UI.CrewStations
{
    public class ModuleUi : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private ShowAndHideEffect showAndHideEffect;

        [Header("Positioning")]
        [SerializeField] private Transform onscreenCenter;
        [SerializeField] private Transform offscreenLeft;
        [SerializeField] private Transform offscreenRight;

        [Header("Module Canvases")]
        [SerializeField] private Transform moduleCanvasParent;

        /// <summary>
        /// Indexed like crewStationDetails.modules. A module whose prefab failed to load or lacked
        /// StationModuleCanvasUi keeps a null slot, so later indexes still line up.
        /// </summary>
        private readonly List<StationModuleCanvasUi> _moduleCanvases = new();
        private int _selectedModuleIndex;
        private CrewStationDetails _crewStationDetails;
        private List<StationModuleTabButtonUi> _moduleButtons;
        /// <summary>
        /// Pending custom icon requests, keyed by the transfer id sent with each request; an entry
        /// is removed when its reply arrives.
        /// </summary>
        private Dictionary<Guid, StationModuleTabButtonUi> _moduleIconRequests = new();

        internal Action<ModuleTransitionDirection> OnModuleSelectionChanged;
        internal Action<string> OnModuleTextChanged;

        /// <summary>
        /// Last login state applied, so repeated signals with the same value do nothing.
        /// </summary>
        private bool _loggedIn;

        public enum ModuleTransitionDirection
        {
            Left,
            Right
        }

        private void Awake()
        {
            Signals.Get<CrewStationLoginChangedSignal>().AddListener(OnLoginChanged);
            Signals.Get<CrewStationRequestTabButtonAttentionIndicatorSignal>()
                .AddListener(OnRequestTabButtonAttention);
            Signals.Get<ModuleIconChangedSignal>().AddListener(OnModuleIconReceived);
        }

        private void OnDestroy()
        {
            Signals.Get<CrewStationLoginChangedSignal>().RemoveListener(OnLoginChanged);
            Signals.Get<CrewStationRequestTabButtonAttentionIndicatorSignal>()
                .RemoveListener(OnRequestTabButtonAttention);
            Signals.Get<ModuleIconChangedSignal>().RemoveListener(OnModuleIconReceived);
        }

        private void Start()
        {
            // The panel starts hidden and appears only once a login signal for this station
            // arrives.
            showAndHideEffect.Hide(true);
        }

        internal async UniTask InitAsync(
            CrewStationDetails crewStationDetails,
            List<StationModuleTabButtonUi> moduleButtons
        )
        {
            _crewStationDetails = crewStationDetails;
            _moduleButtons = moduleButtons;

            // Canvases must exist before InitializeModules runs, because it indexes
            // _moduleCanvases by module position.
            await LoadModuleCanvasesAsync();
            InitializeModules();
        }

        internal void Cleanup()
        {
            UnsubscribeFromModuleButtons();
            DestroyModuleCanvases();
        }

        private async UniTask LoadModuleCanvasesAsync()
        {
            _moduleCanvases.Clear();

            // Each prefab load is awaited before the next starts, so canvases are instantiated in
            // module order.
            for (var i = 0; i < _crewStationDetails.modules.Count; i++)
            {
                var moduleConfig = _crewStationDetails.modules[i];
                // The module id doubles as the Resources path of its canvas prefab.
                var resourcePath = moduleConfig.id;
                var request = Resources.LoadAsync<GameObject>(resourcePath);
                await request;

                if (request.asset is not GameObject prefab)
                {
                    Debug.LogError(
                        $"[ModuleUi] Failed to load module canvas prefab at Resources path: {resourcePath}");
                    _moduleCanvases.Add(null);
                    continue;
                }

                var moduleCanvasObject = Instantiate(prefab, moduleCanvasParent);
                var moduleCanvasUi = moduleCanvasObject.GetComponent<StationModuleCanvasUi>();

                if (moduleCanvasUi == null)
                {
                    Debug.LogError(
                        $"[ModuleUi] Prefab at Resources path {resourcePath} does not have StationModuleCanvasUi component");
                    Destroy(moduleCanvasObject);
                    _moduleCanvases.Add(null);
                    continue;
                }

                // Records the index and resets the instance, hidden, to the parent's origin before
                // it is added to the list.
                var moduleIcon = moduleCanvasUi.InitAndGetModuleIcon(i);

                _moduleCanvases.Add(moduleCanvasUi);

                // Tab buttons are matched to modules by index; extra modules keep their canvas but
                // get no icon.
                if (i < _moduleButtons.Count)
                {
                    // A non-empty customIconPath replaces the prefab's icon; the button receives
                    // it later, in OnModuleIconReceived.
                    if (!string.IsNullOrEmpty(moduleConfig.customIconPath))
                        FetchCustomModuleIcon(_moduleButtons[i], moduleConfig.customIconPath);
                    else
                        _moduleButtons[i].SetIcon(moduleIcon);
                }
                else
                {
                    Debug.LogWarning(
                        $"[ModuleUi] More modules in config than tab buttons. Module index {i} will not have its icon assigned to a button.");
                }

                // Initialize crew station module controller
                var controller = moduleCanvasObject.GetComponent<CrewStationModuleController>();
                if (controller != null)
                {
                    controller.Initialize(moduleConfig, _crewStationDetails);
                }
            }
        }

        private void FetchCustomModuleIcon(StationModuleTabButtonUi moduleTabButtonUi, string moduleIconPath)
        {
            Debug.Log($"[ModuleUi] Fetching custom module icon from path: {moduleIconPath}");
            // A fresh Guid per request lets replies that arrive in any order reach the right tab
            // button.
            var transferId = Guid.NewGuid();
            _moduleIconRequests.Add(transferId, moduleTabButtonUi);
            Signals.Get<RequestModuleIconCommandSignal>().Dispatch(assignedShip.Id, (moduleIconPath, transferId), null);
        }

        private void OnModuleIconReceived(int targetObjectId, Guid transferId, Sprite newSprite)
        {
            // Replies for other ships are ignored. For this ship, only ids still pending in
            // _moduleIconRequests are applied, each at most once, because the entry is removed.
            if (targetObjectId != assignedShip.Id)
                return;

            if (!_moduleIconRequests.Remove(transferId, out var moduleTabButton))
            {
                Debug.LogError($"[ModuleUi] Received module icon for unknown transfer ID: {transferId}");
                return;
            }

            moduleTabButton.SetIcon(newSprite);
        }

        private void DestroyModuleCanvases()
        {
            foreach (var moduleCanvas in _moduleCanvases)
            {
                if (moduleCanvas != null)
                    Destroy(moduleCanvas.gameObject);
            }

            _moduleCanvases.Clear();
        }

        private void InitializeModules()
        {
            for (var i = 0; i < _crewStationDetails.modules.Count; i++)
            {
                // Copies the loop variable so each listener selects its own module index rather
                // than the final value of i.
                var index = i;
                if (i < _moduleButtons.Count)
                    _moduleButtons[i].Button.onClick.AddListener(() => { SelectModule(index); });

                // Move to direct position
                _moduleCanvases[i]?.Transition(
                    onscreenCenter,
                    i == 0
                        ? onscreenCenter
                        : offscreenRight,
                    i == 0,
                    false
                );
            }

            // Without animation, the first canvas is placed onscreen while the others move
            // offscreen right and are disabled. When _selectedModuleIndex is already 0, this call
            // moves no canvas; it only marks tab 0 selected and reports the first label.
            SelectModule(0, false);

            // The panel stays hidden after setup; OnLoginChanged shows it.
            showAndHideEffect.Hide(true);
        }

        private void UnsubscribeFromModuleButtons()
        {
            if (_crewStationDetails == null || _moduleButtons == null)
                return;

            // Bounded by both counts, so it covers exactly the buttons that InitializeModules
            // subscribed.
            for (var i = 0; i < _crewStationDetails.modules.Count && i < _moduleButtons.Count; i++)
            {
                _moduleButtons[i].Button.onClick.RemoveAllListeners();
            }
        }

        private void SelectModule(int index, bool animate = true)
        {
            // An out-of-range index, or a call before InitAsync, leaves the selection unchanged.
            if (_crewStationDetails == null || index < 0 ||
                index >= _crewStationDetails.modules.Count)
                return;

            // A higher index slides the current canvas out to the left and brings the new one in
            // from the right. A lower index mirrors this: going from tab 2 to tab 0, the old
            // canvas exits right and the new one enters from the left. Selecting the current index
            // moves nothing but still refreshes the tab and label.
            if (index > _selectedModuleIndex)
            {
                OnModuleSelectionChanged?.Invoke(ModuleTransitionDirection.Right);

                var prevModule = _moduleCanvases[_selectedModuleIndex];
                prevModule?.Transition(
                    onscreenCenter,
                    offscreenLeft,
                    false,
                    animate
                );
                var newModule = _moduleCanvases[index];
                newModule?.Transition(
                    offscreenRight,
                    onscreenCenter,
                    true,
                    animate
                );
            }
            else if (index < _selectedModuleIndex)
            {
                OnModuleSelectionChanged?.Invoke(ModuleTransitionDirection.Left);

                var prevModule = _moduleCanvases[_selectedModuleIndex];
                prevModule?.Transition(
                    onscreenCenter,
                    offscreenRight,
                    false,
                    animate
                );
                var newModule = _moduleCanvases[index];
                newModule?.Transition(
                    offscreenLeft,
                    onscreenCenter,
                    true,
                    animate
                );
            }

            // Update Tab Buttons
            _moduleButtons[_selectedModuleIndex].SetSelected(false);
            _selectedModuleIndex = index;
            _moduleButtons[_selectedModuleIndex].SetSelected(true);

            OnModuleTextChanged?.Invoke(_crewStationDetails.modules[index].label);

            // The module sound plays only for animated switches such as tab clicks, not for the
            // silent resets during setup and login.
            if (animate)
                Signals.Get<CrewStationSoundEffectController.PlayCrewStationSoundEffectSignal>()
                    .Dispatch(CrewStationSoundEffectController.CrewStationSoundEffectType.Module);
        }

        private void OnLoginChanged(int targetObjectId, string station, bool value)
        {
            if (targetObjectId != assignedShip.Id || _crewStationDetails == null ||
                station != _crewStationDetails.name)
                return;

            if (_loggedIn == value)
                return;

            _loggedIn = value;

            // Logging in always returns to the first module, without animation, before showing the
            // panel.
            if (value)
            {
                SelectModule(0, false);
                showAndHideEffect.Show(false);
            }
            else
            {
                showAndHideEffect.Hide(false);
            }
        }

        private void OnRequestTabButtonAttention(int tabButtonIndex)
        {
            // Indexes outside the tab list are ignored.
            if (tabButtonIndex < 0 || tabButtonIndex >= _moduleButtons.Count)
                return;

            _moduleButtons[tabButtonIndex].RequestAttention();
        }
    }
}
