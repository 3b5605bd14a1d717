/*
 * Tracks whether a networked character is alive, and runs its spawn and death cue cards on the
 * server. Damage requests arrive through a signal whose listener is a Mirror command, so a call
 * from a client runs on the server. There it is matched to this character's spawned-object id,
 * parsed from JSON and turned into a one-off weapon hit. SetAlive changes the synced flag; on
 * death it schedules a delayed spawn-on-death cue, fires the onDied cue cards and raises
 * OnDiedServer. The sync hook dispatches a signal and raises OnDiedClient. Initialize must run
 * before SetAlive(false), since the death path reads the stored config without a null check.
 */
using System;
using Cysharp.Threading.Tasks;
using VALVATOR.Config;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Scripting;
using VALVATOR.Weapons;
using deVoid.Utils;
using Mirror;
using Template.Scripts.Utilities;
using UnityEngine;
using CharacterDamageData = VALVATOR.Scripting.MultipurposeFloatValueCue;

namespace VALVATOR.NPCs
{
    public partial class CharacterHealthBase : NetworkBehaviour
    {
        [SerializeField] protected Spawning.SpawnedObject spawnedObject;

        private CharacterConfig _characterConfig;

        /// <summary>
        /// Synced by Mirror; AliveChangedHook runs when a changed value arrives.
        /// </summary>
        [SyncVar(hook = nameof(AliveChangedHook))]
        [SerializeField][ReadOnly]
        private bool alive = true;

        /// <summary>
        /// Seconds per slot in the death delay, with one slot per initial death sound plus one
        /// extra.
        /// </summary>
        private const float GapBetweenInitialDeathEffects = 0.5f;
        private const float HideModelDelay = 0.2f;

        public bool Alive => alive;
        public event Action OnDiedServer;
        public event Action OnDiedClient;

        protected virtual void Awake()
        {
            // Every instance listens, so each one receives every damage request and CmdApplyDamage
            // filters by target id.
            Signals.Get<CharacterApplyDamageCommandSignal>().AddListener(CmdApplyDamage);
        }

        protected virtual void OnDestroy()
        {
            Signals.Get<CharacterApplyDamageCommandSignal>().RemoveListener(CmdApplyDamage);
        }

        [Server]
        internal virtual void Initialize(CharacterConfig characterConfig)
        {
            _characterConfig = characterConfig;

            // Missing behavior or onSpawned data skips this; each listed id triggers one cue card,
            // passed this object's id.
            if (_characterConfig.behavior?.onSpawned?.cueCardIds is not null)
            {
                foreach (var cueCardId in _characterConfig.behavior.onSpawned.cueCardIds)
                {
                    Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile", new { id = cueCardId }, spawnedObject.Id);
                }
            }
        }

        [Server]
        protected void SetAlive(bool value)
        {
            alive = value;

            if (alive)
                return;

            // Not awaited, so the cue cards and OnDiedServer below fire before the delayed spawn.
            SpawnOnDeathCueAsync().Forget();

            if (_characterConfig.behavior?.onDied?.cueCardIds is not null)
            {
                foreach (var cueCardId in _characterConfig.behavior.onDied.cueCardIds)
                {
                    Cue.CreateAndExecute("Scripts.TriggerCueCardFromFile", new { id = cueCardId }, spawnedObject.Id);
                }
            }

            OnDiedServer?.Invoke();
        }

        protected void AliveChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<CharacterAliveChangedSignal>().Dispatch(spawnedObject.Id, newValue);

            // The signal fires for both directions, but OnDiedClient only fires when the flag is
            // false.
            if (!alive)
            {
                OnDiedClient?.Invoke();
            }
        }

        [Command(requiresAuthority = false)]
        private void CmdApplyDamage(int targetObjectId, string data)
        {
            // Only the targeted character acts on a request, and a dead character ignores damage.
            if (spawnedObject.Id != targetObjectId)
                return;

            if (!Alive)
                return;

            if (JsonHelper.TryDeserializeObject(data, out CharacterDamageData characterDamageData))
            {
                // A random point 100 units from this character is passed to ApplyWeaponHit along
                // with a throwaway weapon whose effect value is the parsed damage.
                Vector3 uniqueRandomSphere = transform.position + UnityEngine.Random.onUnitSphere * 100.0f;
                var weaponConfig = new WeaponConfig { effectValue = characterDamageData.value };
                var weaponStyle = new WeaponStyle();
                var weapon = new Weapon(weaponConfig, weaponStyle);

                spawnedObject.ApplyWeaponHit(null, uniqueRandomSphere, weapon, WeaponTarget.Enemies);
            }
            else
            {
                Debug.LogError($"[{nameof(CharacterHealthBase)}] Failed to parse Apply Damage cue: {data}", gameObject);
            }
        }

        [Server]
        private async UniTask SpawnOnDeathCueAsync()
        {
            if (_characterConfig.spawnOnDeathCue is not null)
            {
                var cancellationToken = this.GetCancellationTokenOnDestroy();

                // Three initial death sounds give 0.5 × 4 = 2 seconds, then 0.2 more before the
                // spawn, 2.2 in all; destroying this object cancels both delays, so nothing
                // spawns.
                var fullFirstDeathSoundsDuration = GapBetweenInitialDeathEffects * (_characterConfig.appearance.initialDeathSounds.Count + 1);
                var fullDeathTask = UniTask.Delay(TimeSpan.FromSeconds(fullFirstDeathSoundsDuration), cancellationToken: cancellationToken);

                await fullDeathTask;

                var modelHideTask = UniTask.Delay(TimeSpan.FromSeconds(HideModelDelay), cancellationToken: cancellationToken);

                await modelHideTask;

                // Only the conversion and cue creation are guarded; a failure there is logged
                // rather than thrown.
                try
                {
                    var data = _characterConfig.spawnOnDeathCue.ToObject(_characterConfig.spawnOnDeathCue, transform.position);
                    Cue.CreateAndExecute("Stage.SpawnCharacter", data, spawnedObject.Id);
                } catch (Exception e)
                {
                    Debug.LogError($"[CharacterHealthBase] Failed to serialize Spawn On Death Cue data: {e.Message}");
                }
            }
        }
    }
}
