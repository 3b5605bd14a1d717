/*
 * Shows a name tag that follows a spawned object on screen. Show binds the tag to an object,
 * subscribes to its sprite changes, and caches the manager, camera and canvas. LateUpdate then
 * places the tag over the object and fades and scales it by camera distance. The label and icon
 * depend on whether the manager's assigned ship has identified the object; sprite, identification
 * and ignore-identification events refresh them. Hide unsubscribes and clears the binding.
 */
using System.Collections.Generic;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs.Spawning;
using Template.Scripts.Utilities;
using VALVATOR.UI;
using EditorAttributes;
using Template.Scripts.UI;
using deVoid.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityUtilities;

namespace VALVATOR.UI
{
    public class NameTagUi : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI label;
        [SerializeField] private Image icon;
        [SerializeField] private ShowAndHideEffect showAndHideEffect;
        [SerializeField] private CanvasGroup distanceAlphaCanvasGroup;

        [SerializeField] private Sprite fallbackSprite;
        [SerializeField] private Sprite unidentifiedSprite;

        [SerializeField] private Color defaultTextColor = Color.white;

        [Header("Distance-Driven Visuals")]
        [SerializeField] private Vector2 alphaDistanceRange = new Vector2(20, 100);
        [SerializeField] private Vector2 alphaRange = new Vector2(0, 1);
        [SerializeField] private Vector2 scaleDistanceRange = new Vector2(100, 1000);
        [SerializeField] private Vector2 scaleRange = new Vector2(1, 0.5f);

        [Space(10)]
        [SerializeField] [ReadOnly] private SpawnedObject assignedObject;

        private ViewscreenNameTagManager _manager;
        private Camera _camera;
        private RectTransform _canvasRectTransform;
        private RectTransform _myRectTransform;

        private bool _shown;
        /// <summary>
        /// Kept apart from assignedObject so the tag can still tell the manager which object it
        /// showed after that reference becomes null.
        /// </summary>
        private int _assignedObjectId;
        /// <summary>
        /// Result of the last refresh, which lets the identification handler skip work when the
        /// status has not changed.
        /// </summary>
        private bool _assignedObjectIsIdentified;

        /// <summary>
        /// Half the character's Size. It pushes both alpha fade distances outward, so larger
        /// objects fade further away.
        /// </summary>
        private float _targetRadius;

        private const string UnidentifiedObjectName = "Unidentified Object";

        private void Awake()
        {
            _myRectTransform = GetComponent<RectTransform>();

            // The distance-faded group stays inactive until positioning finds the object in front
            // of the camera.
            distanceAlphaCanvasGroup.gameObject.SetActive(false);

            // These listeners live for the component's whole lifetime, not just while shown, and
            // are removed in OnDestroy. The handlers ignore events about other objects.
            Signals.Get<CharacterIdentifiedByChangedSignal>().AddListener(OnCharacterIdentifiedByChanged);
            Signals.Get<CharacterIgnoreIdentificationOnNameTagChangedSignal>().AddListener(OnIgnoreIdentificationChanged);
        }

        private void OnDestroy()
        {
            Signals.Get<CharacterIdentifiedByChangedSignal>().RemoveListener(OnCharacterIdentifiedByChanged);
            Signals.Get<CharacterIgnoreIdentificationOnNameTagChangedSignal>().RemoveListener(OnIgnoreIdentificationChanged);
        }

        private void LateUpdate()
        {
            // LateUpdate runs after Update, so the tag tracks where objects ended up this frame.
            PositionOverAssignedObject();
            UpdateSizeAndAlpha();
        }

        internal void Show(SpawnedObject newAssignedObject, ViewscreenNameTagManager manager, Camera cam, RectTransform canvasRectTransform)
        {
            // Rebinding a tag that is already shown first detaches from the previous object's
            // sprite event, so that object stops refreshing this tag.
            if (assignedObject != null && assignedObject.NpcAppearanceState != null)
            {
                assignedObject.NpcAppearanceState.OnSpriteChangedEvent -= OnSpriteChanged;
            }

            assignedObject = newAssignedObject;

            // Unlike the guarded unsubscribe above, this line needs a non-null object with a
            // non-null NpcAppearanceState.
            assignedObject.NpcAppearanceState.OnSpriteChangedEvent += OnSpriteChanged;
            _assignedObjectId = assignedObject.Id;
            _manager = manager;
            _camera = cam;
            _canvasRectTransform = canvasRectTransform;

            if (assignedObject.CharacterState != null)
            {
                // Example: Size 4 gives a radius of 2, moving the default alpha distances from
                // 20..100 to 22..102.
                _targetRadius = assignedObject.CharacterState.Size * 0.5f;
            }
            else
            {
                _targetRadius = 0;
            }

            RefreshNameAndSprite();
            SetColor(assignedObject.NpcAppearanceState.SensorSpriteColor);
            showAndHideEffect.Show(false);
            _shown = true;
        }

        internal void SetColor(string hexColor)
        {
            var color = defaultTextColor;

            // A string that does not parse falls back to defaultTextColor. The label and the icon
            // always share the chosen colour.
            if (ColorUtility.TryParseHtmlString(hexColor, out Color outColor))
            {
                color = outColor;
            }

            label.color = color;
            icon.color = color;
        }

        private void RefreshNameAndSprite()
        {
            // IgnoreIdentificationOnNameTag treats the object as identified. Otherwise the
            // assigned ship's id must be in the object's IdentifiedBy list.
            _assignedObjectIsIdentified = assignedObject.NpcAppearanceState.IgnoreIdentificationOnNameTag || IsAssignedObjectIdentified();

            // When the ignore flag makes the object count as identified, CharacterState is read
            // here, so it must be present.
            string displayString = _assignedObjectIsIdentified
                ? assignedObject.CharacterState.CharacterName
                : UnidentifiedObjectName;
            label.SetText(TextUtility.RemoveBracketedText(displayString).ToUpperInvariant());

            // Identified objects show their sensor sprite, or fallbackSprite when none is set.
            // Unidentified objects always show unidentifiedSprite.
            icon.sprite = _assignedObjectIsIdentified
                ? assignedObject.NpcAppearanceState.SensorSprite != null
                    ? assignedObject.NpcAppearanceState.SensorSprite
                    : fallbackSprite
                : unidentifiedSprite;
        }

        internal void Hide(bool immediately = false)
        {
            if (assignedObject != null && assignedObject.NpcAppearanceState != null)
            {
                assignedObject.NpcAppearanceState.OnSpriteChangedEvent -= OnSpriteChanged;
            }

            showAndHideEffect.Hide(immediately);
            // The distance-faded group is switched off at once, whether or not the hide effect
            // animates.
            distanceAlphaCanvasGroup.gameObject.SetActive(false);
            _shown = false;
            // With the reference cleared and _shown false, LateUpdate does nothing and does not
            // ask the manager to hide the tag again.
            assignedObject = null;
        }

        private void PositionOverAssignedObject()
        {
            // A destroyed Unity object compares equal to null. If the object is destroyed while
            // the tag is shown, the tag asks the manager to hide it using the cached id.
            if (assignedObject == null)
            {
                if (_shown)
                    _manager.HideNameTag(_assignedObjectId);
                return;
            }

            Vector3 spriteCenter = _camera.WorldToViewportPoint(assignedObject.transform.position);

            // Viewport z is depth in front of the camera. A negative z means the object is behind
            // the camera, where the projected x and y are not meaningful, so the distance visuals
            // are hidden.
            bool isBehindCamera = spriteCenter.z < 0;
            distanceAlphaCanvasGroup.gameObject.SetActive(!isBehindCamera);

            Vector2 canvasSize = _canvasRectTransform.sizeDelta;
            // Shifts viewport 0..1 so that 0.5 becomes 0, then scales by the canvas size. Example:
            // x 0.75 on a canvas 1920 wide gives 480. The result is correct when the tag is
            // anchored at the canvas centre.
            Vector2 newPosition = new Vector2((spriteCenter.x - 0.5f) * canvasSize.x,
                (spriteCenter.y - 0.5f) * canvasSize.y);
            _myRectTransform.anchoredPosition = newPosition;
        }

        private void UpdateSizeAndAlpha()
        {
            if (assignedObject == null)
            {
                return;
            }

            Vector3 delta = assignedObject.transform.position - _camera.transform.position;
            float distanceSqrd = delta.sqrMagnitude;

            // With the defaults the limit is max(100, 1000) = 1000, squared to 1,000,000 so it can
            // be compared with sqrMagnitude. Anything farther takes alphaRange.y and scaleRange.y
            // directly, with no square root.
            float alphaMaxDistance = Mathf.Max(alphaDistanceRange.y, scaleDistanceRange.y);
            alphaMaxDistance *= alphaMaxDistance;
            if (distanceSqrd > alphaMaxDistance)
            {
                distanceAlphaCanvasGroup.alpha = alphaRange.y;
                _myRectTransform.localScale = Vector3.one * scaleRange.y;
                return;
            }

            float distance = Mathf.Sqrt(distanceSqrd);
            // The alpha inputs include the target radius: with the defaults and radius 2, alpha
            // runs from alphaRange.x at 22 units to alphaRange.y at 102.
            float alpha = MathHelper.MapClamped(distance,
                alphaDistanceRange.x + _targetRadius,
                alphaDistanceRange.y + _targetRadius,
                alphaRange.x,
                alphaRange.y);

            // Scale ignores the target radius. With the defaults it goes from 1 at 100 units to
            // 0.5 at 1000.
            float scale = MathHelper.MapClamped(distance,
                scaleDistanceRange.x,
                scaleDistanceRange.y,
                scaleRange.x,
                scaleRange.y);

            distanceAlphaCanvasGroup.alpha = alpha;
            _myRectTransform.localScale = Vector3.one * scale;
        }

        private void OnSpriteChanged(Sprite value)
        {
            RefreshNameAndSprite();
        }

        /// <summary>
        /// Recomputes the status from the character state instead of using the event's list, and
        /// refreshes only when the status changes.
        /// </summary>
        private void OnCharacterIdentifiedByChanged(int targetObjectId, List<int> identifiedBy)
        {
            if (assignedObject == null || assignedObject.Id != targetObjectId)
            {
                return;
            }

            bool newIdentifiedStatus = IsAssignedObjectIdentified();
            if (newIdentifiedStatus == _assignedObjectIsIdentified)
            {
                return;
            }

            _assignedObjectIsIdentified = newIdentifiedStatus;
            RefreshNameAndSprite();
        }

        private void OnIgnoreIdentificationChanged(int targetObjectId, bool value)
        {
            if (assignedObject == null || assignedObject.Id != targetObjectId)
            {
                return;
            }

            // Always refreshes, because the ignore flag feeds straight into the identified status.
            RefreshNameAndSprite();
        }

        private bool IsAssignedObjectIdentified()
        {
            // An object without CharacterState counts as unidentified. This needs the _manager
            // that Show sets.
            return assignedObject.CharacterState != null
                && assignedObject.CharacterState.IdentifiedBy.Contains(_manager.AssignedShip.Id);
        }
    }
}
