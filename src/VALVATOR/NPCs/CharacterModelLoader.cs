/*
 * Loads a networked character's visual model and keeps it in step with the character's synced
 * state. When the appearance state reports a model, a signal request returns the prefab. The
 * prefab is instantiated once under modelParent and scaled, either to fit a bounding object or,
 * for a procedural planet, by radius. It is then wired to colliders, launch points, trails and the
 * client death event. Child components implementing the consumer interfaces are collected at load,
 * then fed motion, combat, attack, colour and size updates from signals, each filtered by this
 * character's spawned-object id. Subscriptions made in Awake and during loading are undone in
 * OnDestroy.
 */
using System;
using System.Collections.Generic;
using VALVATOR.AddressableScripts;
using VALVATOR.CoreTypes;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.NPCs.Combat;
using VALVATOR.Visuals.Effects;
using deVoid.Utils;
using Mirror;
using UnityEngine;
using ZLinq;
using Random = UnityEngine.Random;

namespace VALVATOR.NPCs
{
    public class CharacterModelLoader : MonoBehaviour
    {
        [SerializeField] private CharacterStateBase characterState;
        [SerializeField] private CharacterHealthBase healthState;
        [SerializeField] private NpcMotionState motionState;
        [SerializeField] private NpcCombatState combatState;
        [SerializeField] private NpcAppearanceState appearanceState;
        [SerializeField] private CombatBase combatComponent;
        [SerializeField] private Transform modelParent;
        [SerializeField] private GameObject boundingObject;
        [SerializeField] private ModelPositionSmoother positionSmoother;
        [SerializeField] private VisualEffectScaler visualEffectScaler;
        [SerializeField] private DelayedTrailRendererStarter delayedTrailRendererStarter;
        [SerializeField] private GameObject audioPlayerPrefab;

        /// <summary>
        /// Filled from the clone's children in OnCharacterModelReceived; the empty arrays keep the
        /// loops valid before that.
        /// </summary>
        private ISizeConsumer[] _sizeConsumers = Array.Empty<ISizeConsumer>();
        private INpcVisualStateConsumer[] _visualStateConsumers = Array.Empty<INpcVisualStateConsumer>();
        private INpcLightConsumer[] _lightConsumers = Array.Empty<INpcLightConsumer>();

        private Bounds _targetBounds;
        private Bounds _boundingBounds;

        /// <summary>
        /// Kept so RefreshModels can repeat the last request.
        /// </summary>
        private string _model;

        private string _exhaustStyle;

        private NpcAppearanceController _appearanceController;
        /// <summary>
        /// Stored so the same delegate instance can be removed from OnDiedClient in OnDestroy.
        /// </summary>
        private Action _onDiedHandler;

        /// <summary>
        /// Set at the end of the first load; later model callbacks are ignored, and the state
        /// handlers stay idle until it is true.
        /// </summary>
        private bool _modelLoaded;
        private GameObject _clone;
        /// <summary>
        /// Fit ratio from ScaleToFitWithinBounds, reused by OnSizeChanged to rescale visual
        /// effects; the planet path never sets it.
        /// </summary>
        private float _scaleFactor;

        // Landscape scaling support
        private float _planetOriginalRadius = 0f;
        /// <summary>
        /// The original radius, sky height and cloud radii are captured once at load, so later
        /// resizes scale from the authored ratios rather than from already-scaled values.
        /// </summary>
        private SpaceGraphicsToolkit.Landscape.SgtSphereLandscape _planetaryLandscape;
        private SpaceGraphicsToolkit.Sky.SgtSky _planetSky;
        private SpaceGraphicsToolkit.Cloud.SgtCloud _planetCloud;
        private SpaceGraphicsToolkit.Ocean.SgtOcean _planetOcean;
        private float _skyOriginalHeight;
        private float _cloudOriginalOuterRadius;
        private float _cloudOriginalInnerRadius;

        public Transform ModelParent => modelParent;
        /// <summary>
        /// Assigned only when the model has an appearance controller; otherwise it stays null.
        /// </summary>
        public Action<float> OnSpeedChangedHandler { get; private set; }


        private void Awake()
        {
            appearanceState.OnModelSetOnClient += OnModelSet;
            appearanceState.OnSizeChanged += OnSizeChanged;
            Signals.Get<RefreshModelsOnClientViewscreenSignal>().AddListener(RefreshModels);
            Signals.Get<CharacterMotionStateChangedSignal>().AddListener(OnCharacterMotionStateChanged);
            Signals.Get<CharacterCombatStateChangedSignal>().AddListener(OnCharacterCombatStateChanged);
            Signals.Get<CharacterAttackEventSignal>().AddListener(OnCharacterAttack);
            Signals.Get<CharacterSensorSpriteColorChangedSignal>().AddListener(OnCharacterSensorSpriteColorChanged);
        }

        void OnDestroy()
        {
            // Guarded because the serialized reference may be unassigned or already destroyed.
            if (appearanceState != null)
            {
                appearanceState.OnModelSetOnClient -= OnModelSet;
                appearanceState.OnSizeChanged -= OnSizeChanged;
            }

            // These subscriptions exist only if a loaded model had an appearance controller.
            if (_appearanceController != null)
            {
                healthState.OnDiedClient -= _onDiedHandler;

                if (appearanceState != null)
                {
                    appearanceState.OnMovedByFlightDirectorEvent -= _appearanceController.OnMovedByFlightDirector;
                }
            }

            Signals.Get<RefreshModelsOnClientViewscreenSignal>().RemoveListener(RefreshModels);
            Signals.Get<CharacterMotionStateChangedSignal>().RemoveListener(OnCharacterMotionStateChanged);
            Signals.Get<CharacterCombatStateChangedSignal>().RemoveListener(OnCharacterCombatStateChanged);
            Signals.Get<CharacterAttackEventSignal>().RemoveListener(OnCharacterAttack);
            Signals.Get<CharacterSensorSpriteColorChangedSignal>().RemoveListener(OnCharacterSensorSpriteColorChanged);
        }

        private void OnModelSet(string model, string exhaustStyle)
        {
            // Empty names are ignored, which also stops RefreshModels from requesting anything
            // before a model has been set.
            if (string.IsNullOrEmpty(model))
                return;

            _model = model;

            _exhaustStyle = exhaustStyle;
            // Passes OnCharacterModelReceived as the callback that receives the prefab.
            Signals.Get<RequestModelSignal>().Dispatch(model, OnCharacterModelReceived);
        }

        private void RefreshModels()
        {
            // Re-requests the last model; once a model is loaded, the callback returns at its
            // first check, so the current clone is kept.
            OnModelSet(_model, _exhaustStyle);
        }

        private void OnCharacterModelReceived(GameObject model)
        {
            // Only the first model received is instantiated.
            if (_modelLoaded)
                return;

            _clone = Instantiate(model, modelParent);

            delayedTrailRendererStarter.StartTrailRenderers();
            
            _appearanceController = _clone.GetComponentInChildren<NpcAppearanceController>();

            // Renderers the controller lists are left out of both boxes used for fitting.
            var excludeFromBounds = new List<MeshRenderer>();
            if (_appearanceController != null)
            {
                excludeFromBounds = _appearanceController.ExcludeFromBounds;
                appearanceState.OnMovedByFlightDirectorEvent += _appearanceController.OnMovedByFlightDirector;
            }

            // Uses the size at load time; later changes arrive through OnSizeChanged.
            ScaleModel(_clone, characterState.Size, excludeFromBounds);

            positionSmoother.DetachAndFollow($"{characterState.CharacterName}'s Model");

            if (_appearanceController != null)
            {
                if (_appearanceController.CustomColliders.HasCustomColliders)
                {
                    // The custom colliders are reparented to this object before the character
                    // state is given them.
                    _appearanceController.CustomColliders.SetParent(transform);
                    characterState.SetCustomColliders(_appearanceController.CustomColliders);
                }

                _appearanceController.SetTrailGradient(_exhaustStyle);

                combatComponent.SetLaunchPoints(_appearanceController.LaunchPoints);
                
                _onDiedHandler = () =>
                {
                    // The sound lists are copied when the death fires, not when the handler is
                    // subscribed.
                    _appearanceController.PlayDeathEffect(
                        characterState.Size,
                        audioPlayerPrefab,
                        appearanceState.InitialDeathSoundList.StringList.AsValueEnumerable().ToArray(),
                        appearanceState.FinalDeathSoundList.StringList.AsValueEnumerable().ToArray()
                    );
                };
                healthState.OnDiedClient += _onDiedHandler;

                // Motion signals are ignored until loading finishes, so the current state is read
                // here; trails emit unless the character is stopped or motionState is unassigned.
                _appearanceController.SetTrailEmit(motionState != null && motionState.CurrentMotionState != CharacterMotionStateEnum.Stopped);
                OnSpeedChangedHandler = newSpeed =>
                {
                    // Speeds at or below 0.01 count as stopped.
                    _appearanceController.SetTrailEmit(newSpeed > 0.01f);
                };
            }

            _sizeConsumers = _clone.GetComponentsInChildren<ISizeConsumer>();
            foreach (var consumer in _sizeConsumers)
            {
                consumer.SetSize(characterState.Size);
            }

            // Called even when _appearanceController is null, so these consumers receive null for
            // models without one.
            foreach (var consumer in _clone.GetComponentsInChildren<INpcAppearanceControllerConsumer>())
            {
                consumer.SetNpcAppearanceController(_appearanceController);
            }

            _visualStateConsumers = _clone.GetComponentsInChildren<INpcVisualStateConsumer>();
            // Consumers start from the current motion and combat states, for the same reason as
            // the trail above.
            foreach (var consumer in _visualStateConsumers)
            {
                if (motionState != null)
                {
                    consumer.SetNpcMotionState(motionState.CurrentMotionState);
                }

                if (combatState != null)
                {
                    consumer.SetNpcCombatState(combatState.CurrentCombatState);
                }
            }

            _lightConsumers = _clone.GetComponentsInChildren<INpcLightConsumer>();
            foreach (var consumer in _lightConsumers)
            {
                consumer.SetNpcColor(appearanceState.SensorSpriteColor);
            }

            // Set last, so the signal handlers stay idle until every consumer list is filled.
            _modelLoaded = true;
        }

        private void OnCharacterMotionStateChanged(int id, int newValue)
        {
            // The signals are shared by all characters; only events for this character's id pass,
            // and only after loading.
            if (!_modelLoaded || motionState == null || motionState.SpawnedObject == null || motionState.SpawnedObject.Id != id)
                return;

            var newState = (CharacterMotionStateEnum)newValue;
            _appearanceController?.SetTrailEmit(newState != CharacterMotionStateEnum.Stopped);

            foreach (var consumer in _visualStateConsumers)
            {
                consumer.SetNpcMotionState(newState);
            }
        }

        private void OnCharacterCombatStateChanged(int id, int newValue)
        {
            // Matches on the motion state's spawned object, as the motion handler does.
            if (!_modelLoaded || motionState == null || motionState.SpawnedObject == null || motionState.SpawnedObject.Id != id)
                return;

            var newState = (CharacterCombatStateEnum)newValue;
            foreach (var consumer in _visualStateConsumers)
            {
                consumer.SetNpcCombatState(newState);
            }
        }

        private void OnCharacterAttack(int id)
        {
            // Unlike the other handlers, this one matches on the combat state's spawned object.
            if (!_modelLoaded || combatState == null || combatState.SpawnedObject == null || combatState.SpawnedObject.Id != id)
                return;

            foreach (var consumer in _visualStateConsumers)
            {
                consumer.TriggerNpcAttack();
            }
        }

        private void OnCharacterSensorSpriteColorChanged(int id, string newColor)
        {
            if (!_modelLoaded || motionState == null || motionState.SpawnedObject == null || motionState.SpawnedObject.Id != id)
                return;

            foreach (var consumer in _lightConsumers)
            {
                consumer.SetNpcColor(newColor);
            }
        }

        private void ScaleModel(GameObject target, float characterSize, List<MeshRenderer> excludeFromBounds)
        {
            // Check if the character uses a procedural landscape (planet or moon)
            _planetaryLandscape = target.GetComponentInChildren<SpaceGraphicsToolkit.Landscape.SgtSphereLandscape>();
            
            // A sphere landscape anywhere in the model selects radius-based sizing instead of
            // bounds fitting.
            if (_planetaryLandscape != null)
            {
                ScaleProceduralPlanet(target, _planetaryLandscape, characterSize);
            }
            else
            {
                // Regular NPC scaling using bounds
                ScaleToFitWithinBounds(target, boundingObject, excludeFromBounds);
            }
        }

        private void ScaleToFitWithinBounds(GameObject target, GameObject boundingObj, List<MeshRenderer> excludeFromBounds)
        {
            // Both boxes come from GetBounds, so each one starts at its object's pivot.
            _targetBounds = GetBounds(target, excludeFromBounds);
            _boundingBounds = GetBounds(boundingObj, excludeFromBounds);

            // Compute the scale factor to fit the target within the boundingObject
            Vector3 targetSize = _targetBounds.size;
            Vector3 boundingSize = _boundingBounds.size;

            // A flat or empty box on any axis would divide by zero; the model is then left
            // unscaled and _scaleFactor keeps its previous value.
            if (targetSize.x == 0 || targetSize.y == 0 || targetSize.z == 0 || boundingSize.x == 0 || boundingSize.y == 0 || boundingSize.z == 0)
                return;

            // The smallest axis ratio keeps proportions and fits every axis: a 2×4×1 model in a
            // 1×1×1 box gives min(0.5, 0.25, 1) = 0.25.
            _scaleFactor = Mathf.Min(boundingSize.x / targetSize.x, boundingSize.y / targetSize.y, boundingSize.z / targetSize.z);
            target.transform.localScale *= _scaleFactor;
            // The effect scale includes the character size, e.g. 0.25 × 2 = 0.5, matching what
            // OnSizeChanged later computes.
            float scaleFactor = _scaleFactor * characterState.Size;

            // Adjust the position so the model is centered within the bounding object
            Vector3 positionDifference = (_boundingBounds.center - _targetBounds.center) * _scaleFactor / characterState.Size;
            // The world-space centre offset is multiplied by the fit ratio and divided by the
            // character size before it is added to the local position.
            var targetPosition = target.transform.localPosition;

            // Apply the adjustment
            targetPosition += positionDifference;

            target.transform.localPosition = targetPosition;
            
            visualEffectScaler.SetScale(scaleFactor);
        }

        private static Bounds GetBounds(GameObject target, List<MeshRenderer> excludeFromBounds)
        {
            // Starts as a zero-size box at the pivot, so the pivot is always inside the result
            // even when the renderers lie elsewhere.
            Bounds combinedBounds = new Bounds(target.transform.position, Vector3.zero);
            // Inactive renderers are included; a null exclusion list excludes nothing.
            foreach (var renderer in target.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (excludeFromBounds == null || !excludeFromBounds.Contains(renderer))
                    combinedBounds.Encapsulate(renderer.bounds);
            }
            return combinedBounds;
        }

        private void ScaleProceduralPlanet(GameObject target, SpaceGraphicsToolkit.Landscape.SgtSphereLandscape landscape, float characterSize)
        {
            // Adjust parent scale so that the running effects layered around it stay the same relative scale
            target.transform.parent.localScale = Vector3.one / characterSize;

            // Store original radius and get references to related components
            _planetOriginalRadius = landscape.Radius;
            // Size 4 sets the parent scale to 0.25 and the radius to 2, so radius times parent
            // scale is 0.5 for any size.
            _planetSky = target.GetComponentInChildren<SpaceGraphicsToolkit.Sky.SgtSky>();
            _planetCloud = target.GetComponentInChildren<SpaceGraphicsToolkit.Cloud.SgtCloud>();
            _planetOcean = target.GetComponentInChildren<SpaceGraphicsToolkit.Ocean.SgtOcean>();

            // The sky height and cloud radii are read before UpdatePlanetSize overwrites them.
            if (_planetSky != null)
            {
                _skyOriginalHeight = _planetSky.Height;
            }

            if (_planetCloud != null)
            {
                _cloudOriginalOuterRadius = _planetCloud.OuterRadius;
                _cloudOriginalInnerRadius = _planetCloud.InnerRadius;
            }

            UpdatePlanetSize(landscape, characterSize);
        }

        private void OnSizeChanged(float newValue)
        {
            // Size changes that arrive before the model exists are skipped; the load reads
            // characterState.Size instead.
            if (_clone == null)
                return;

            foreach (var consumer in _sizeConsumers)
            {
                consumer.SetSize(newValue);
            }

            // For procedural planets, update child component radii proportionally
            if (_planetaryLandscape != null)
            {
                UpdatePlanetSize(_planetaryLandscape, newValue);
            }
            else
            {
                // Non-planet models are resized through modelParent, and the fit scale on the
                // clone itself is left as it was.
                modelParent.localScale = Vector3.one * newValue;

                float scaleFactor = _scaleFactor * newValue;
                visualEffectScaler.SetScale(scaleFactor);
            }
        }

        private void UpdatePlanetSize(SpaceGraphicsToolkit.Landscape.SgtSphereLandscape landscape, float characterSize)
        {
            // Radius is half the character size
            float newRadius = characterSize * 0.5f;
            
            // Only update if changed to avoid constant rebuilds
            if (!Mathf.Approximately(landscape.Radius, newRadius))
            {
                landscape.Radius = newRadius;
                landscape.MarkForRebuild();
            }

            // Scale atmosphere components proportionally to the original ratios
            if (_planetOriginalRadius > 0f)
            {
                // Update sky radius
                if (_planetSky != null)
                {
                    // The whole atmosphere block is skipped while the stored original radius is
                    // zero, which avoids dividing by it; the sky's inner radius follows the new
                    // planet radius.
                    _planetSky.InnerMeshRadius = newRadius;
                    // Keeps the authored height-to-radius ratio: an original radius of 10 with
                    // height 1 gives 0.1, so a new radius of 2 gets height 0.2.
                    _planetSky.Height = newRadius * (_skyOriginalHeight / _planetOriginalRadius);
                    _planetSky.MarkLutDirty();
                }

                // Update cloud radii
                if (_planetCloud != null)
                {
                    // Both cloud radii keep their authored ratios to the planet radius.
                    _planetCloud.OuterRadius = newRadius * (_cloudOriginalOuterRadius / _planetOriginalRadius);
                    _planetCloud.InnerRadius = newRadius * (_cloudOriginalInnerRadius / _planetOriginalRadius);
                }

                // Update ocean radius
                if (_planetOcean != null)
                {
                    // The ocean takes the new planet radius directly.
                    _planetOcean.Radius = newRadius;
                }
            }

        }
    }
}
