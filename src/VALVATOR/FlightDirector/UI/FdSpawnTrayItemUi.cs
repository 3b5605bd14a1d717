/*
 * A draggable spawn-tray entry for one character id. Init shows fallback visuals at once and then
 * asks the shared CharacterLoader for the character's config, applying the reply only if it still
 * belongs to the latest Init call. Dragging is forwarded to the sensor screen UI, which receives
 * this item, and a right-click reports the id to the tray UI. The name and color last applied are
 * exposed for other code to read.
 */
using VALVATOR.UI;
using VALVATOR.Config;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using Template.Scripts.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace VALVATOR.FlightDirector.UI
{
    public class FdSpawnTrayItemUi : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler
    {
        [SerializeField] MultiClickableButton multiClickableButton;
        [SerializeField] Image image;
        [SerializeField] AsyncSpriteSetter spriteSetter;
        [SerializeField] Tooltip tooltip;
        [SerializeField] protected Gradient2 gradient;

        /// <summary>
        /// Set by Init; the tray right-click reports this value.
        /// </summary>
        public string Id { get; private set; }
        public CharacterConfig CharacterConfig => _characterConfig;
        public Image Image => image;
        public Gradient2 Gradient => gradient;
        /// <summary>
        /// Cached in Awake, so it is available before Init.
        /// </summary>
        public RectTransform RectTransform { get; private set; }
        public string ResolvedName { get; private set; }
        public string ResolvedColorHex { get; private set; }

        private CharacterConfig _characterConfig;
        private FdSensorScreenUi _fdSensorScreenUi;
        /// <summary>
        /// Counts Init calls so that loader replies from earlier calls can be recognised and
        /// dropped.
        /// </summary>
        private int _initVersion;
        private FdSpawnTrayUi _fdSpawnTrayUi;

        /// <summary>
        /// Used whenever the config or its sensorSprite field is missing or blank.
        /// </summary>
        private const string FallbackSpritePath = "";
        private const string FallbackColor = "#FFFFFF";

        private void Awake()
        {
            RectTransform = GetComponent<RectTransform>();
        }

        void OnEnable()
        {
            multiClickableButton.OnRightClick += OnRightClick;
        }

        void OnDisable()
        {
            multiClickableButton.OnRightClick -= OnRightClick;
        }

        internal void Hide()
        {
            gameObject.SetActive(false);
        }

        internal void Init(string id, FdSensorScreenUi fdSensorScreenUi, FdSpawnTrayUi fdSpawnTrayUi,
            CharacterLoader characterLoader)
        {
            // Each call takes a new version. For example, Init("a") takes version 1 and Init("b")
            // takes version 2; a late reply for "a" carries 1, does not match 2, and is ignored.
            _initVersion++;
            int initVersion = _initVersion;

            Id = id;
            _fdSensorScreenUi = fdSensorScreenUi;
            _fdSpawnTrayUi = fdSpawnTrayUi;

            // Show something immediately (no missing image while loading)
            ApplyDisplay(FallbackSpritePath, id, FallbackColor);
            // The item becomes visible here even if the loader is missing or never replies.
            gameObject.SetActive(true);

            if (characterLoader == null)
            {
                Debug.LogWarning(
                    $"[FdSpawnTrayItemUi] CharacterLoader is missing. Showing fallback icon for '{id}'.", this.gameObject);
                return;
            }

            // Request the character config from the shared loader (cached + aside-loaded)
            characterLoader.RequestCharacterConfig(id, characterConfig =>
            {
                // Guard against destroyed object and stale replies when Init called multiple times
                if (this == null || initVersion != _initVersion)
                {
                    return;
                }
                ApplyDisplayForCharacterConfig(characterConfig);
            });
        }

        /// <summary>
        /// Stores the config even when it is null. Sprite, tooltip and color each fall back on
        /// their own, so a config with a name but no appearance still shows its name.
        /// </summary>
        private void ApplyDisplayForCharacterConfig(CharacterConfig characterConfig)
        {
            _characterConfig = characterConfig;
            
            if (characterConfig == null)
            {
                ApplyDisplay(FallbackSpritePath, Id, FallbackColor);
                return;
            }

            var spritePath = string.IsNullOrWhiteSpace(characterConfig.appearance?.sensorSprite)
                ? FallbackSpritePath
                : characterConfig.appearance.sensorSprite;

            var tooltipText = string.IsNullOrWhiteSpace(characterConfig?.name)
                ? Id
                : characterConfig!.name;

            var colorHex = string.IsNullOrWhiteSpace(characterConfig.appearance?.sensorSpriteColor)
                ? FallbackColor
                : characterConfig.appearance!.sensorSpriteColor;

            ApplyDisplay(spritePath, tooltipText, colorHex);
        }

        /// <summary>
        /// Sets ResolvedName and ResolvedColorHex together with the visuals, so those properties
        /// always match what is displayed.
        /// </summary>
        private void ApplyDisplay(string spritePath, string tooltipText, string colorHex)
        {
            ResolvedName = tooltipText;
            ResolvedColorHex = colorHex;

            spriteSetter.SetSprite(spritePath);
            tooltip.SetText(tooltipText);
            gradient.EffectGradient = ColorHelper.GetGradientForHexColor(colorHex);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            _fdSensorScreenUi.OnSpawnBlipBeginDrag(this);
        }

        public void OnDrag(PointerEventData eventData)
        {
            _fdSensorScreenUi.OnSpawnBlipDrag();
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            _fdSensorScreenUi.OnSpawnBlipEndDrag(this);
        }

        private void OnRightClick()
        {
            _fdSpawnTrayUi.OnSpawnTrayItemRightClicked(Id);
        }
    }
}
