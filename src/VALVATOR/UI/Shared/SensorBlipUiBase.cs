/*
 * Keeps one sensor-screen marker on one spawned object. Init, called with the object, an
 * inverse-zoom scale and the owning screen, cancels pending work, binds the target, and sets
 * scale, visibility, sprite and color. It then snaps to position and starts three tasks, delayed
 * one frame, for size, tooltip and sprite. Each LateUpdate eases the marker toward the target's
 * x/z position and, for the player's ship, its yaw, and deactivates it once the target is dead or
 * gone. While enabled it listens to global signals keyed by object id and ignores ids other than
 * its target's.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Ship;
using EditorAttributes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace VALVATOR.UI.Shared
{
	public class SensorBlipUiBase : MonoBehaviour
	{
		[Header("Base Class")] [SerializeField] [EditorAttributes.ReadOnly]
		protected float size;

		[SerializeField] protected bool showBracketedNameText;

		[SerializeField] private BlipType blipType;

		[Header("Sprites")]
		[SerializeField] protected Sprite unidentifiedSprite;
		[SerializeField] [ReadOnly] private Sprite assignedSprite;

		[Header("UI References")] [SerializeField]
		protected Button button;

		[SerializeField] protected Tooltip tooltip;
		[SerializeField] protected Image image;
		[SerializeField] protected CanvasGroup canvasGroup;
		[SerializeField] protected RectTransform rectTransform;
		[SerializeField] protected Gradient2 gradient;

		/// <summary>
		/// Per-target state. CurrentZ and RotationVelocity carry SmoothDampAngle state between
		/// frames.
		/// </summary>
		protected SpawnedObject TargetSpawnedObject;
		protected float RotationVelocity;
		protected float CurrentZ;
		protected bool IsPlayerShip;

		/// <summary>
		/// SmoothDamp velocity, carried across frames so the easing keeps its momentum.
		/// </summary>
		private Vector2 _velocity = Vector2.zero;
		private CancellationTokenSource _asyncUpdateCts;
		/// <summary>
		/// Compared against a squared distance, so 700 means about 26.5 UI units. Farther moves
		/// jump instead of easing.
		/// </summary>
		private const float SqrSnapThreshold = 700f;
		private const string UnidentifiedTooltip = "Unidentified Object";

		protected const float SmoothTime = 0.5f;
		public float Size => size;
		public RectTransform RectTransform => rectTransform;
		public Image Image => image;
		public Gradient2 Gradient => gradient;

		protected virtual float GetSmoothTime() => SmoothTime;
		protected virtual float GetSnapThreshold() => SqrSnapThreshold;

		private void Awake()
		{
			// Stays hidden until UpdateSprite assigns a sprite and re-enables it.
			image.enabled = false;
		}

		protected virtual void OnEnable()
		{
			_asyncUpdateCts = new CancellationTokenSource();
			button.onClick.AddListener(OnButtonClick);
			Signals.Get<CharacterSensorSpriteChangedSignal>().AddListener(AssignSprite);
			Signals.Get<CharacterSensorSpriteColorChangedSignal>().AddListener(SetColor);
			Signals.Get<CharacterIdentifiedByChangedSignal>().AddListener(OnIdentifiedByChanged);
			Signals.Get<CharacterSizeChangedSignal>().AddListener(OnCharacterSizeChanged);

			// Signals sent while disabled were missed, so the color is reapplied for a target kept
			// from before.
			if (TargetSpawnedObject != null && TargetSpawnedObject.NpcAppearanceState != null)
			{
				ApplyCurrentColor();
			}
		}

		protected virtual void OnDisable()
		{
			CancelAsyncUpdates();
			button.onClick.RemoveListener(OnButtonClick);
			Signals.Get<CharacterSensorSpriteChangedSignal>().RemoveListener(AssignSprite);
			Signals.Get<CharacterSensorSpriteColorChangedSignal>().RemoveListener(SetColor);
			Signals.Get<CharacterIdentifiedByChangedSignal>().RemoveListener(OnIdentifiedByChanged);
			Signals.Get<CharacterSizeChangedSignal>().RemoveListener(OnCharacterSizeChanged);
		}

		public virtual void Init(SpawnedObject spawnedObject, Vector3 counterZoom, SensorScreenUiBase sensorScreenUi)
		{
			// 1. State setup
			gameObject.SetActive(true);
			// SetActive above may already have run OnEnable and made a source. This cancels it and
			// any delayed tasks left from a previous target before a fresh source is created.
			ResetAsyncUpdates();
			TargetSpawnedObject = spawnedObject;
			// Only objects carrying a ShipController get rotated in RotateTowardTargetRot.
			IsPlayerShip = spawnedObject.GetComponent<ShipController>() != null;

			// 2. Visual setup
			rectTransform.localScale = counterZoom;
			HandleShowBlipState(sensorScreenUi.ShowBlips);

			// 3. Asset assignment 
			if (spawnedObject.NpcAppearanceState != null)
			{
				if (spawnedObject.NpcAppearanceState.SensorSprite != null)
				{
					AssignSprite(spawnedObject.Id, spawnedObject.NpcAppearanceState.SensorSprite);
				}

				if (spawnedObject.NpcAppearanceState.SensorSpriteColor != null)
					ApplyCurrentColor();
			}

			// Snapping avoids a visible slide from the position the pooled marker had for its
			// previous target.
			GoToTargetPos();

			// 4. Kick off async updates
			var token = _asyncUpdateCts.Token;
			// Each task waits a frame, then checks the token and that the target is unchanged
			// before applying anything.
			UpdateSize(spawnedObject, token).Forget();
			UpdateTooltip(spawnedObject, token).Forget();
			UpdateSpriteAsync(token).Forget();
		}

		private void LateUpdate() => UpdateBlip();

		protected virtual void UpdateBlip()
		{
			// Any failure here, including death, deactivates the marker on every frame until Init
			// runs again.
			if (TargetSpawnedObject != null && TargetSpawnedObject.CharacterHealthState.Alive && TargetSpawnedObject.gameObject != null)
			{
				MoveTowardTargetPos();
				RotateTowardTargetRot();
			}
			else
			{
				OnDespawned();
			}
		}

		private void GoToTargetPos()
		{
			rectTransform.anchoredPosition = CalculateTargetAnchoredPosition();
		}

		private void MoveTowardTargetPos()
		{
			var target = CalculateTargetAnchoredPosition();

			var diff = rectTransform.anchoredPosition - target;
			var sqrDiff = diff.sqrMagnitude;

			// Example: a diff of (20,15) gives 625, below 700, so the marker eases. A diff of
			// (30,0) gives 900, so it jumps.
			if (sqrDiff < GetSnapThreshold())
			{
				rectTransform.anchoredPosition = Vector2.SmoothDamp(rectTransform.anchoredPosition, target, ref _velocity, GetSmoothTime());
			}
			else
			{
				rectTransform.anchoredPosition = target;
			}
		}

		/// <summary>
		/// World y is ignored. A world position of (100, y, -40) maps to (25, -10).
		/// </summary>
		protected virtual Vector2 CalculateTargetAnchoredPosition() =>
			new Vector2(TargetSpawnedObject.transform.position.x, TargetSpawnedObject.transform.position.z) * 0.25f;
		
		protected virtual void RotateTowardTargetRot()
		{
			if (!IsPlayerShip) return;

			var desiredZ = TargetSpawnedObject.transform.rotation.eulerAngles.y;

			//Rotation Reminder: x = pitch, y = yaw, z = roll

			CurrentZ = Mathf.SmoothDampAngle(CurrentZ, desiredZ, ref RotationVelocity, SmoothTime);

			// rotation.z = CurrentZ, but its negative since it rotations in the opposite way in UI
			rectTransform.rotation = Quaternion.Euler(0, 0, CurrentZ * -1);
		}


		private async UniTaskVoid UpdateSize(SpawnedObject spawnedObject, CancellationToken cancellationToken)
		{
			try
			{
				await UniTask.DelayFrame(1, PlayerLoopTiming.Update, cancellationToken);
			}
			catch (System.OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				return;
			}

			// this == null uses Unity's destroyed-object check, so the continuation stops if the
			// marker was destroyed during the delay.
			if (this == null || cancellationToken.IsCancellationRequested) return;
			// A pooled marker may have been re-initialised for another object during the delay.
			// The stale result is then dropped.
			if (TargetSpawnedObject != spawnedObject || spawnedObject == null || rectTransform == null) return;

			ApplySize(spawnedObject.CharacterState.Size);
		}

		private void OnCharacterSizeChanged(int id, float newSize)
		{
			if (TargetSpawnedObject == null || id != TargetSpawnedObject.Id) return;
			ApplySize(newSize);
		}

		private void ApplySize(float newSize)
		{
			// Example: size 150.5 gives an InverseLerp of 0.5 and a sizeDelta of 62.5. Size 500
			// clamps to 300, giving 100, and 0 clamps to 1, giving 25.
			size = Mathf.Clamp(newSize, SensorScreenUiBase.MinCharacterSize, SensorScreenUiBase.MaxCharacterSize);

			var blipSizeDelta = Mathf.Lerp(SensorScreenUiBase.MinBlipSizeDelta, SensorScreenUiBase.MaxBlipSizeDelta,
				Mathf.InverseLerp(SensorScreenUiBase.MinCharacterSize, SensorScreenUiBase.MaxCharacterSize, size));
			rectTransform.sizeDelta = Vector2.one * blipSizeDelta;
		}


		private void OnButtonClick()
		{
			// Sends the target id with this marker's type so listeners can tell which screen's
			// marker was clicked.
			Signals.Get<CharacterClickedSignal>().Dispatch(TargetSpawnedObject.Id, blipType);
		}

		private void AssignSprite(int id, Sprite newValue)
		{
			// The sprite is stored even while unidentified, so it can show later when
			// identification changes.
			if (id != TargetSpawnedObject.Id) return;


			assignedSprite = newValue;
			UpdateSprite();
		}

		private void OnIdentifiedByChanged(int id, List<int> newIdentifiedBy)
		{
			if (id != TargetSpawnedObject.Id) return;
			UpdateSprite();
			// The tooltip goes through the delayed path with the current token, so disabling
			// cancels it.
			UpdateTooltip(TargetSpawnedObject, _asyncUpdateCts.Token).Forget();
		}

		protected void UpdateSprite()
		{
			if (image == null) return;
			
			// The base rule always returns false, so the unidentified sprite shows unless a
			// subclass overrides ShouldShowIdentifiedSprite.
			image.sprite = ShouldShowIdentifiedSprite() ? assignedSprite : unidentifiedSprite;
			image.enabled = true;
		}

		protected virtual bool ShouldShowIdentifiedSprite()
		{
			return false;
		}


		private void SetColor(int id, string hexColor)
		{
			if (TargetSpawnedObject == null || id != TargetSpawnedObject.Id) return;
			ApplyColor(hexColor);
		}

		private void ApplyCurrentColor()
		{
			if (TargetSpawnedObject == null || TargetSpawnedObject.NpcAppearanceState == null) return;
			ApplyColor(TargetSpawnedObject.NpcAppearanceState.SensorSpriteColor);
		}

		private void ApplyColor(string hexColor)
		{
			if (gradient == null) return;
			// A blank color leaves the previous gradient in place.
			if (string.IsNullOrWhiteSpace(hexColor)) return;
			gradient.EffectGradient = hexColor.GetGradientForHexColor();
		}

		private async UniTaskVoid UpdateTooltip(SpawnedObject spawnedObject, CancellationToken cancellationToken)
		{
			try
			{
				await UniTask.DelayFrame(1, PlayerLoopTiming.Update, cancellationToken);
			}
			catch (System.OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				return;
			}

			if (this == null || cancellationToken.IsCancellationRequested) return;
			if (TargetSpawnedObject != spawnedObject || spawnedObject == null || tooltip == null) return;

			// While unidentified, the fixed text hides the name.
			if (!ShouldShowIdentifiedSprite())
			{
				tooltip.SetText(UnidentifiedTooltip);
				return;
			}

			var tooltipText = spawnedObject.CharacterState.CharacterName;

			if (!showBracketedNameText)
			{
				// Bracketed parts of the name are stripped unless showBracketedNameText is set.
				tooltipText = Template.Scripts.Utilities.TextUtility.RemoveBracketedText(tooltipText);
			}

			tooltip.SetText(tooltipText);
		}

		private async UniTaskVoid UpdateSpriteAsync(CancellationToken cancellationToken)
		{
			try
			{
				await UniTask.DelayFrame(1, PlayerLoopTiming.Update, cancellationToken);
			}
			catch (System.OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
				return;
			}

			if (this == null || cancellationToken.IsCancellationRequested) return;
			UpdateSprite();
		}

		private void ResetAsyncUpdates()
		{
			CancelAsyncUpdates();
			_asyncUpdateCts = new CancellationTokenSource();
		}

		private void CancelAsyncUpdates()
		{
			// After Cancel and Dispose the field is nulled, so a second call from OnDisable or
			// ResetAsyncUpdates does nothing.
			if (_asyncUpdateCts == null) return;
			_asyncUpdateCts.Cancel();
			_asyncUpdateCts.Dispose();
			_asyncUpdateCts = null;
		}


		/// <summary>
		/// Called every frame by UpdateBlip once the target is gone, and also by the screen when it
		/// returns the marker to its pool.
		/// </summary>
		public virtual void OnDespawned()
		{
			if (gameObject != null)
			{
				gameObject.SetActive(false);
			}
		}

		protected virtual void HandleShowBlipState(bool showBlips)
		{
			// Only the hidden state changes anything. Alpha drops to 0, while the button, signals
			// and movement keep running.
			if (showBlips) return;
			if (canvasGroup == null) return;
			canvasGroup.alpha = 0;
		}
	}
}
