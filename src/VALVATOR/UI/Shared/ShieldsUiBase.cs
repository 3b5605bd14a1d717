/*
 * Drives a shield display for the assigned ship. Four segment widgets fade with the shields-up
 * state and take per-region levels, and a click inside the ship's elliptical outline asks for the
 * clicked region to be raised. Changes arrive as global signals filtered by the assigned ship's
 * id, while local actions update the view at once and execute a cue for the ship. FetchShipImage
 * requests the top-down sprite with a fresh requester id, and only a reply carrying that id is
 * applied. The shield container is then resized to the sprite's aspect and the ship image is
 * shown.
 */
using Mirror;
using System;
using System.Collections.Generic;
using VALVATOR.Audio;
using VALVATOR.Config.CrewStations;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using VALVATOR.UI.CrewStations.Defense;
using deVoid.Utils;
using EditorAttributes;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Template.Scripts.UI;

namespace VALVATOR.UI.Shared
{
  public class ShieldsUiBase : MonoBehaviour
  {
    [SerializeField] protected AssignedShip assignedShip;
    [SerializeField] private float animationDuration = 0.5f;
    [SerializeField] private Image shipImage;
    [SerializeField] private ShowAndHideEffect shipShowAndHideEffect;
    [SerializeField] private List<Sprite> shieldSprites = new ();
    [SerializeField] private RectTransform shieldsContainer;
    [SerializeField] private ShieldButtonPointerRelay shieldButton;
    [Space(10)]
    [SerializeField, ReadOnly] private bool shieldsOn;
    [SerializeField] private ShieldSegmentUi frontShields, backShields, leftShields, rightShields;

    /// <summary>
    /// Empty while no sprite request is outstanding; set by FetchShipImage and cleared once the
    /// matching reply is applied.
    /// </summary>
    private Guid _pendingShipSpriteRequesterId = Guid.Empty;

    protected virtual void Awake()
    {
      shieldButton.Clicked += OnShieldButtonPointerClick;
      Signals.Get<ShieldsUpChangedSignal>().AddListener(OnShieldStateChanged);
      Signals.Get<ShieldRegionsChangedSignal>().AddListener(OnShieldRegionsChanged);
      Signals.Get<TopDownShipSpriteChangedSignal>().AddListener(OnShipSpriteChanged);
      // Each segment receives the same sprite list before RefreshShields draws them later in this
      // Awake.
      frontShields.Init(shieldSprites);
      backShields.Init(shieldSprites);
      leftShields.Init(shieldSprites);
      rightShields.Init(shieldSprites);
      RefreshShields();
    }

    protected virtual void OnDestroy()
    {
      shieldButton.Clicked -= OnShieldButtonPointerClick;
      Signals.Get<ShieldsUpChangedSignal>().RemoveListener(OnShieldStateChanged);
      Signals.Get<ShieldRegionsChangedSignal>().RemoveListener(OnShieldRegionsChanged);
      Signals.Get<TopDownShipSpriteChangedSignal>().RemoveListener(OnShipSpriteChanged);
    }

    protected virtual void Start()
    {
      // The ship starts hidden, and OnShipSpriteChanged shows it once a requested sprite arrives.
      shipShowAndHideEffect.Hide(true);
    }

    public void Init(DefenseModuleSettings settings)
    {
    }

    protected void FetchShipImage()
    {
      if (assignedShip == null)
      {
        return;
      }

      // A new id on every call means a reply to an earlier request, or to another requester, is
      // ignored.
      _pendingShipSpriteRequesterId = Guid.NewGuid();
      Signals.Get<RequestTopDownShipSpriteCommandSignal>()
              .Dispatch(assignedShip.Id, _pendingShipSpriteRequesterId, null);
    }

    protected void OnShieldSwitch(bool newState)
    {
      // The view changes locally first, and the cue then carries the new state for the assigned
      // ship.
      SetShields(newState);
      Cue.CreateAndExecute(
        "Defense.SetShieldsUp",
        new MultipurposeBoolValueCue { value = newState },
        assignedShip.Id);
    }

    protected void OnEqualizeButtonClicked()
    {
      Cue.CreateAndExecute(
              "Defense.EqualizeShields",
              new EmptyCue(),
              assignedShip.Id);
    }

    private void OnShieldStateChanged(int targetObjectId, bool value)
    {
      if (assignedShip.Id != targetObjectId)
      {
        return;
      }

      SetShields(value);
    }

    private void OnShieldRegionsChanged(int targetObjectId, List<int> regionLevels)
    {
      if (assignedShip.Id != targetObjectId)
      {
        return;
      }

      // The list is read by position as front, back, left and right, and it must hold at least
      // four entries or the indexing throws.
      frontShields.SetLevel(regionLevels[0]);
      backShields.SetLevel(regionLevels[1]);
      leftShields.SetLevel(regionLevels[2]);
      rightShields.SetLevel(regionLevels[3]);
    }

    protected virtual void SetShields(bool newState, bool fastForward = false)
    {
      shieldsOn = newState;
      frontShields.Fade(newState, animationDuration, fastForward);
      backShields.Fade(newState, animationDuration, fastForward);
      leftShields.Fade(newState, animationDuration, fastForward);
      rightShields.Fade(newState, animationDuration, fastForward);
    }

    private void RefreshShields()
    {
      frontShields.Refresh();
      backShields.Refresh();
      leftShields.Refresh();
      rightShields.Refresh();
    }

    private void OnShieldButtonPointerClick(PointerEventData eventData)
    {
      if (!shieldsOn)
      {
        return;
      }

      if (!TryGetShieldRegionClicked(eventData, out var region))
      {
        return;
      }

      Signals.Get<CrewStationSoundEffectController.PlayCrewStationSoundEffectSignal>().Dispatch(CrewStationSoundEffectController.CrewStationSoundEffectType.Shield);

      Signals.Get<IncreaseShieldRegionCommandSignal>()
             .Dispatch(assignedShip.Id, (int)region);
    }

    private bool TryGetShieldRegionClicked(PointerEventData eventData, out ShieldRegion region)
    {
      var rectTransform = shieldButton.GetComponent<RectTransform>();
      var canvas = shieldButton.GetComponentInParent<Canvas>();
      // Prefer the camera that pressed; otherwise use the canvas camera, or null for a
      // screen-space overlay canvas, as RectTransformUtility expects for overlay.
      var eventCamera = eventData.pressEventCamera != null
        ? eventData.pressEventCamera
        : (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null);

      if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, eventData.position, eventCamera, out var localPoint))
      {
        Debug.LogWarning("[ShieldUi] Unable to resolve shield click position; ignoring click.");
        region = default;
        return false;
      }

      var rect = rectTransform.rect;
      float halfWidth = rect.width * 0.5f;
      float halfHeight = rect.height * 0.5f;

      if (halfWidth <= 0f || halfHeight <= 0f)
      {
        Debug.LogWarning("[ShieldUi] Shield button rect has invalid size; ignoring click.");
        region = default;
        return false;
      }

      // With a centred pivot, dividing by the half extents maps the rect onto -1..1 on each axis,
      // so the test below checks against the inscribed ellipse.
      float normalizedX = localPoint.x / halfWidth;
      float normalizedY = localPoint.y / halfHeight;

      // Ignore clicks outside of the elliptical hit area.
      if ((normalizedX * normalizedX) + (normalizedY * normalizedY) > 1f)
      {
        region = default;
        return false;
      }

      // Diagonals: compare relative axis influence.
      if (Mathf.Abs(normalizedX) >= Mathf.Abs(normalizedY))
      {
        region = normalizedX < 0f ? ShieldRegion.Left : ShieldRegion.Right;
        return true;
      }

      region = normalizedY < 0f ? ShieldRegion.Rear : ShieldRegion.Front;
      return true;
    }

    private void OnShipSpriteChanged(int targetObjectId, Guid requesterId, Sprite newSprite)
    {
      if (assignedShip == null || targetObjectId != assignedShip.Id)
      {
        return;
      }

      // Replies that arrive with no request outstanding, or that carry a different requester id,
      // are dropped.
      if (_pendingShipSpriteRequesterId == Guid.Empty || requesterId != _pendingShipSpriteRequesterId)
      {
        return;
      }

      if (shipImage == null)
      {
        Debug.LogWarning($"[ShieldsUi] Cannot apply ship sprite because shipImage is missing on '{name}'.");
        return;
      }

      // The id is cleared only after shipImage is confirmed present, so a reply that cannot be
      // applied leaves the request open.
      _pendingShipSpriteRequesterId = Guid.Empty;

      shipImage.sprite = newSprite;
      ResizeShieldsContainer();

      if (shipShowAndHideEffect != null)
      {
        shipShowAndHideEffect.Show();
      }
    }

    [ContextMenu("Resize Shields Container")]
    private void ResizeShieldsContainer()
    {
      if (shipImage == null || shieldsContainer == null)
      {
        return;
      }

      var sprite = shipImage.sprite;
      if (sprite == null || sprite.rect.height <= 0f)
      {
        return;
      }

      // Example: a 200×400 sprite in a 300-high container gives an aspect of 0.5 and a width of
      // 150; only the width changes.
      float aspectRatio = sprite.rect.width / sprite.rect.height;
      float newWidth = shieldsContainer.rect.height * aspectRatio;

      shieldsContainer.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, newWidth);
    }
  }
}
