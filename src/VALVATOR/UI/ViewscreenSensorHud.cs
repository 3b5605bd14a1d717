/*
 * Places a selection marker over the assigned ship's current sensor target, as the viewscreen
 * camera sees it. A target id change selects or clears the SpawnedObject. Reveal shows the panel
 * and types in either the name and classification or an unidentified label, depending on whether
 * the assigned ship's id is in the target's IdentifiedBy list, and identification changes run
 * Reveal again. Each LateUpdate moves the marker to the target's projected position and hides it
 * when the target is gone or behind the camera. Nothing appears until the highlight signal has
 * turned _highlightTarget on.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using BitWave_Labs.AnimatedTextReveal;
using Cysharp.Threading.Tasks;
using deVoid.Utils;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs.Spawning;
using EditorAttributes;
using Template.Scripts.UI;
using TMPro;
using UnityEngine;

namespace VALVATOR.UI
{
    public class ViewscreenSensorHud : MonoBehaviour
    {
        [SerializeField] private AssignedShip assignedShip;
        [SerializeField] private Camera viewscreenCamera;
        [SerializeField] private RectTransform selectionIndicator;
        [SerializeField] private ShowAndHideEffect showAndHideEffect;
        [SerializeField] private RectTransform canvasRectTransform;
        [SerializeField] private TextMeshProUGUI targetName, targetClassification, unidentifiedObject;
        [SerializeField] private AnimatedTextReveal targetNameTypingEffect, targetClassificationTypingEffect, unidentifiedObjectTypingEffect;
        
        [Space(10)]
        [SerializeField, ReadOnly] private int selectionId;
        [SerializeField, ReadOnly] private SpawnedObject selectedObject;
        bool _highlightTarget;
        bool _shown;
        bool _targetIsIdentified;
        CancellationTokenSource _cts;

        /// <summary>
        /// The second line is set smaller with a TextMeshPro size tag; Reveal upper-cases the whole
        /// string before display.
        /// </summary>
        const string UnidentifiedObjectName = "  Unidentified\n<size=90%>Object"; // hack for font size

        void Awake()
        {
            Signals.Get<SensorsCurrentTargetIdChangedSignal>().AddListener(OnSensorTargetIdChanged);
            Signals.Get<CharacterIdentifiedByChangedSignal>().AddListener(OnCharacterIdentifiedByChanged);
            Signals.Get<HighlightSensorsTargetOnViewscreenChangedSignal>().AddListener(OnHighlightTargetChangedSignal);
        }

        void OnDestroy()
        {
            Signals.Get<SensorsCurrentTargetIdChangedSignal>().RemoveListener(OnSensorTargetIdChanged);
            Signals.Get<CharacterIdentifiedByChangedSignal>().RemoveListener(OnCharacterIdentifiedByChanged);
            Signals.Get<HighlightSensorsTargetOnViewscreenChangedSignal>().RemoveListener(OnHighlightTargetChangedSignal);
        }

        void Start()
        {
            // Start hidden
            showAndHideEffect.Hide(true);
        }

        void OnSensorTargetIdChanged(int targetObjectId, int value)
        {
            if(targetObjectId != assignedShip.Id)
                return;
            
            // A repeat of the current id does nothing, so identification status is not rechecked
            // here.
            if(value == selectionId)
                return;
            
            selectionId = value;

            // Any id of -1 or lower means the sensors have no target.
            if(selectionId <= -1)
            {
                selectedObject = null;
                Hide();
                return;
            }
            
            selectedObject = SpawnedObject.GetSpawnedObjectById(selectionId);
            // The identification state is cached so OnCharacterIdentifiedByChanged can tell when
            // it actually flips.
            _targetIsIdentified = IsTargetIdentified();
            Reveal();
        }

        // list of who was identified by
        void OnCharacterIdentifiedByChanged(int id, List<int> identifiedBy)
        {
            // Ignores identification updates for any character other than the selected one.
            if (selectedObject == null || selectedObject.Id != id)
                return;

            bool isTargetIdentified = IsTargetIdentified();
            // The text is re-typed only when this ship's identified state changes, not on every
            // change to the list.
            if(isTargetIdentified == _targetIsIdentified)
                return;
            
            _targetIsIdentified = isTargetIdentified;
            Reveal();
        }

        void LateUpdate()
        {
            PositionOverSelectedObject();
        }

        void PositionOverSelectedObject()
        {
            if (selectedObject == null)
            {
                if(_shown)
                    Hide();
                
                return;
            }
            
            // Convert world position to viewport space (0–1 range)
            var viewportPos = viewscreenCamera.WorldToViewportPoint(selectedObject.transform.position);

            // Hidden while behind the camera; the check below shows it again once the target is
            // back in front.
            if(IsTargetBehindCamera(viewportPos))
            {
                if(_shown)
                    Hide();
                
                return;
            }

            // Brings the panel back after it was hidden for being behind the camera, but only
            // while highlighting is on.
            if(!_shown && _highlightTarget)
                Reveal();
            
            // Convert viewport position to canvas anchored position
            Vector2 canvasSize = canvasRectTransform.sizeDelta;
            // Viewport is mapped to an offset from the canvas centre: viewport (0.75, 0.5) on a
            // 1920 by 1080 canvas gives (480, 0).
            Vector2 anchoredPosition = new Vector2(
                (viewportPos.x - 0.5f) * canvasSize.x,
                (viewportPos.y - 0.5f) * canvasSize.y
            );

            // Update the UI element position
            selectionIndicator.anchoredPosition = anchoredPosition;
        }

        bool IsTargetBehindCamera(Vector3? viewportPos = null)
        {
            // Callers without a viewport point get it computed from the selected object's current
            // position, which needs selectedObject to be non-null.
            viewportPos ??= viewscreenCamera.WorldToViewportPoint(selectedObject.transform.position);
            
            return viewportPos.Value.z < 0;
        }

        void Reveal()
        {
            if(!_highlightTarget)
                return;
            
            // Does not reveal while the target is behind the camera; LateUpdate reveals it once it
            // comes into view.
            if(IsTargetBehindCamera())
                return;
            
            // cancel any currently running reveal
            CancelReveal();
            
            // Each reveal gets its own token, so the next CancelReveal stops these typing effects
            // before new text is set.
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            token.ThrowIfCancellationRequested();
            
            // turn on the viewscreen
            showAndHideEffect.Show();
            _shown = true;

            // Reveal based on whether they've been identified
            if(_targetIsIdentified)
            {
                // Identified targets show their name and classification and clear the unidentified
                // label.
                targetName.text = selectedObject.CharacterState.CharacterName.ToUpper(CultureInfo.CurrentCulture);
                targetClassification.text = selectedObject.CharacterState.Classification.ToUpper(CultureInfo.CurrentCulture);
                unidentifiedObject.text = string.Empty;
                
                targetNameTypingEffect.FadeTextAsync(show: true, token).Forget();
                targetClassificationTypingEffect.FadeTextAsync(show: true, token).Forget();   
            }
            else
            {
                targetName.text = string.Empty;
                targetClassification.text = string.Empty;
                // Unidentified targets show only the fixed label, and name and classification are
                // left empty.
                unidentifiedObject.text = UnidentifiedObjectName.ToUpper(CultureInfo.CurrentCulture);
                
                unidentifiedObjectTypingEffect.FadeTextAsync(show: true, token).Forget();
            }
        }
        
        /// <summary>
        /// Cancels and disposes the previous token and stops all three fades, whether or not a
        /// reveal was running.
        /// </summary>
        void CancelReveal()
        {
            if(_cts != null)
            {
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }
            
            targetNameTypingEffect.StopFade();
            targetClassificationTypingEffect.StopFade();
            unidentifiedObjectTypingEffect.StopFade();
        }

        /// <summary>
        /// No-op when already hidden, so repeated calls from LateUpdate do not restart the hide
        /// effect.
        /// </summary>
        void Hide(bool immediately = false)
        {
            if(!_shown)
                return;
            
            _shown = false;
            showAndHideEffect.Hide(immediately);
        }
        
        bool IsTargetIdentified()
        {
            // True only if this assigned ship's id is in the target's list of identifiers.
            return selectedObject.CharacterState.IdentifiedBy.Contains(assignedShip.Id);
        }
        
        void OnHighlightTargetChangedSignal(int targetObjectId, bool newValue)
        {
            if(targetObjectId != assignedShip.Id)
                return;
            
            _highlightTarget = newValue;
            
            if(selectedObject == null)
                return;
            
            // turn on or off
            if(_highlightTarget)
                Reveal();
            else
            {
                // Hides the panel; the selection is kept, so turning highlighting back on reveals
                // the same target.
                Hide();
            }
        }

    }
}
