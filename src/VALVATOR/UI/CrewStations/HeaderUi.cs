/*
 * Header bar of a crew station. Init stores the station name, shows it in upper case, dispatches a
 * request for this ship's header image and resizes the header for the station's module count.
 * Everything else is driven by signals, and each handler first drops signals for other ships. The
 * handlers update the logo, the ticker text, the alert colours and the menu button. The header's
 * show/hide effect follows this station's login state. It starts hidden in Start.
 */
using System.Collections.Generic;
using BitWave_Labs.AnimatedTextReveal;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.Config.CrewStations;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using EditorAttributes;
using Mirror;
using Template.Scripts.UI;
using Template.Scripts.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VALVATOR.UI.CrewStations
{
    public class HeaderUi : MonoBehaviour
    {
        [SerializeField]
        protected AssignedShip assignedShip;
        [SerializeField]
        private Image logo;
        [SerializeField]
        private ShowAndHideEffect showAndHideEffect;
        [Header("Layout")]
        [SerializeField]
        private RectTransform headerBackground;
        [SerializeField]
        private RectTransform statusTickerBackground;
        /// <summary>
        /// Fixed pool of tab buttons. ResizeHeader activates the first N for N modules, and
        /// ModuleButtons exposes the whole list to the module UI.
        /// </summary>
        [SerializeField]
        private List<StationModuleTabButtonUi> moduleButtons = new List<StationModuleTabButtonUi>();
        /// <summary>
        /// Pixel sizes used by ResizeHeader. Each visible module adds moduleButtonWidth to both the
        /// header's right inset and the ticker width.
        /// </summary>
        [Header("Dynamic Sizing")]
        [SerializeField]
        private int headerBaseRight = 62;
        [SerializeField]
        private int statusTickerBackgroundBaseWidth = 103;
        [SerializeField]
        private int moduleButtonWidth = 161;
        [Header("Text")]
        [SerializeField]
        private TextMeshProUGUI stationNameText;
        [SerializeField]
        private TextMeshProUGUI selectedModuleText;
        [SerializeField]
        private AnimatedTextReveal selectedModuleTextReveal;
        [SerializeField]
        private TickerTape statusTicker;
        [Header("Menu Button")]
        [SerializeField]
        private Button menuButton;
        [SerializeField]
        private ScaleOnClick scaleOnClick;
        [SerializeField, ReadOnly]
        private bool showMenuButton;
        [Header("Alerts")]
        [SerializeField]
        private Color greenAlertColor = Color.green;
        [SerializeField]
        private Color yellowAlertColor = Color.yellow;
        [SerializeField]
        private Color redAlertColor = Color.red;
        [SerializeField]
        private Image[] alertImages;
        [SerializeField]
        private PolygonButton helpButton;
        [Header("Green Alert Color Block")]
        [SerializeField]
        private ColorBlock greenAlertColorBlock;
        [Header("Yellow Alert Color Block")]
        [SerializeField]
        private ColorBlock yellowAlertColorBlock;
        [Header("Red Alert Color Block")]
        [SerializeField]
        private ColorBlock redAlertColorBlock;
        /// <summary>
        /// Used only by the ResizeHeader context-menu entry, to preview a layout in the editor.
        /// </summary>
        [Header("Debugging")]
        public int testModuleCount = 3;
        private string _stationName;
        private bool _loggedIn;
        /// <summary>
        /// The status and the special procedure are kept separately. This lets the ticker fall back
        /// to the status once the special procedure is cleared.
        /// </summary>
        private string _status;
        private string _specialProcedure;

        public List<StationModuleTabButtonUi> ModuleButtons => moduleButtons;

        private void Awake()
        {
            Signals.Get<HeaderImageChangedSignal>().AddListener(OnHeaderImageReceived);
            Signals.Get<StatusTextChangedSignal>().AddListener(OnStatusTextChanged);
            Signals.Get<ControlCenterSpecialProcedureChangedSignal>().AddListener(OnSpecialProcedureChanged);
            Signals.Get<CrewStationLoginChangedSignal>().AddListener(OnLoginChanged);
            Signals.Get<AlertLevelChangedSignal>().AddListener(OnAlertLevelChanged);
            Signals.Get<AllowMenuButtonOnCrewStationsChangedSignal>().AddListener(OnAllowMenuButtonOnCrewStationsChanged);
        }

        private void OnDestroy()
        {
            Signals.Get<HeaderImageChangedSignal>().RemoveListener(OnHeaderImageReceived);
            Signals.Get<StatusTextChangedSignal>().RemoveListener(OnStatusTextChanged);
            Signals.Get<ControlCenterSpecialProcedureChangedSignal>().RemoveListener(OnSpecialProcedureChanged);
            Signals.Get<CrewStationLoginChangedSignal>().RemoveListener(OnLoginChanged);
            Signals.Get<AlertLevelChangedSignal>().RemoveListener(OnAlertLevelChanged);
            Signals.Get<AllowMenuButtonOnCrewStationsChangedSignal>().RemoveListener(OnAllowMenuButtonOnCrewStationsChanged);
        }

        private void Start()
        {
            // Starts hidden. OnLoginChanged shows it once this station reports logged in.
            showAndHideEffect.Hide(true);
        }

        internal void Init(CrewStationDetails crewStationConfig)
        {
            _stationName = crewStationConfig.name;
            stationNameText.text = crewStationConfig.name.ToUpper();
            Signals.Get<RequestHeaderImageCommandSignal>().Dispatch(assignedShip.Id, crewStationConfig.name, (NetworkConnectionToClient)null);
            ResizeHeader(crewStationConfig.modules.Count);
        }

        [ContextMenu("ResizeHeader")]
        private void TestResizeHeader()
        {
            ResizeHeader(testModuleCount);
        }

        private void ResizeHeader(int moduleCount)
        {
            // Clamped to the buttons available. For example, 5 modules with 3 buttons uses 3, and
            // a negative count becomes 0.
            moduleCount = Mathf.Clamp(moduleCount, 0, moduleButtons.Count);
            // Worked example with the defaults and 3 modules: moduleWidth is 483 and
            // newHeaderRight is 545.
            var moduleWidth = moduleCount * moduleButtonWidth;
            var newHeaderRight = headerBaseRight + moduleWidth;

            // Anchors are (0 to 1,-1)
            // left bottom right top
            // This line uses right
            var backgroundOffsetMax = headerBackground.offsetMax;
            // offsetMax.x is the negative right inset, so with 3 modules it becomes -545. A larger
            // value pulls the background's right edge further left.
            backgroundOffsetMax.x = -newHeaderRight;
            headerBackground.offsetMax = backgroundOffsetMax;

            var tickerSize = statusTickerBackground.sizeDelta;
            // With the same 3 modules, the ticker width becomes 103 + 483 = 586.
            tickerSize.x = statusTickerBackgroundBaseWidth + moduleWidth;
            statusTickerBackground.sizeDelta = tickerSize;

            for (var i = 0; i < moduleButtons.Count; i++)
            {
                // A null entry is skipped but keeps its index, so it still takes one of the
                // moduleCount slots.
                if (moduleButtons[i] == null)
                {
                    continue;
                }

                moduleButtons[i].gameObject.SetActive(i < moduleCount);
            }
        }

        internal void UpdateSelectedModuleText(string moduleLabel)
        {
            UpdateSelectedModuleTextAsync(moduleLabel).Forget();
        }

        private async UniTask UpdateSelectedModuleTextAsync(string moduleLabel)
        {
            // A null or empty label leaves the previous text and skips the reveal.
            if (string.IsNullOrEmpty(moduleLabel))
            {
                return;
            }

            selectedModuleText.text = moduleLabel.ToUpper();

            // The reveal animation plays after the new text is set. Callers start it with Forget
            // and do not wait for it.
            await selectedModuleTextReveal.FadeTextAsync(true);
        }

        private void OnHeaderImageReceived(int targetObjectId, Sprite newSprite)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            logo.sprite = newSprite;
        }

        private void OnLoginChanged(int targetObjectId, string station, bool value)
        {
            if (targetObjectId != assignedShip.Id || station != _stationName)
            {
                return;
            }

            // A repeated value is ignored, so the show/hide animation is not replayed. _loggedIn
            // starts false, so an initial false does nothing.
            if (_loggedIn == value)
            {
                return;
            }

            _loggedIn = value;

            if (value)
            {
                showAndHideEffect.Show(false);
            }
            else
            {
                showAndHideEffect.Hide(false);
            }
        }

        private void OnStatusTextChanged(int targetObjectId, string value)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            _status = value;

            UpdateTicker();
        }

        private void OnSpecialProcedureChanged(int targetObjectId, string value)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            _specialProcedure = value;

            UpdateTicker();
        }

        private void UpdateTicker()
        {
            // A non-empty special procedure takes priority. Otherwise the status is shown, or an
            // empty string when the status is null.
            statusTicker.SetText(string.IsNullOrEmpty(_specialProcedure) ? _status ?? string.Empty : _specialProcedure);
        }

        private void OnAlertLevelChanged(int targetObjectId, string alertLevel)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            var color = greenAlertColor;
            var colorBlock = greenAlertColorBlock;
            // Compared in lower case, so "RED" and "Red" both match. An unlisted level keeps the
            // green defaults set above.
            switch (alertLevel.ToLower())
            {
                case "yellow":
                    color = yellowAlertColor;
                    colorBlock = yellowAlertColorBlock;
                    break;
                case "red":
                    color = redAlertColor;
                    colorBlock = redAlertColorBlock;
                    break;
                case "green":
                    // Already set.
                    break;
            }

            foreach (var image in alertImages)
            {
                image.color = color;
            }

            foreach (var moduleButton in moduleButtons)
            {
                // The module tabs and the help button take the same alert ColorBlock, keeping them
                // matched to the alert image colour.
                moduleButton.Button.ColorBlock = colorBlock;
            }

            helpButton.ColorBlock = colorBlock;
        }

        private void OnAllowMenuButtonOnCrewStationsChanged(int targetObjectId, bool value)
        {
            if (targetObjectId != assignedShip.Id)
            {
                return;
            }

            // The menu button stays visible either way. The flag only switches its interactability
            // and its scale-on-click effect.
            showMenuButton = value;
            menuButton.interactable = showMenuButton;
            scaleOnClick.enabled = showMenuButton;
        }
    }
}
