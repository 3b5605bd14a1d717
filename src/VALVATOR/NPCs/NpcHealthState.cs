/*
 * Tracks an NPC's health, shields and three targetable subsystems (shields, engines, weapons) on
 * the server, and sends them to clients as synchronized variables whose hooks rebroadcast each
 * change as a signal carrying the object's id. Weapon hits enter through ApplyWeaponHit and become
 * either damage, which is split between shields and health, or healing, whose overflow spills into
 * shields. Health is written only in SetHealth, which also moves the subsystem percentages in step
 * with the change, so hits, cues and the regen loop all wear down and repair subsystems the same
 * way. Scripted cues arrive as signals carrying a target id and a JSON payload. Every instance
 * hears every cue and ignores ids other than its own. Initialize must run on the server before
 * hits or regen make sense, because it sets the maxima, the cached reciprocal of max health and
 * the count of targetable systems.
 */
using System;
using Cysharp.Threading.Tasks;
using VALVATOR.Config;
using VALVATOR.CoreTypes.Messaging;
using VALVATOR.Networking;
using VALVATOR.NPCs.Spawning;
using VALVATOR.Scripting;
using VALVATOR.Setup;
using VALVATOR.Weapons;
using deVoid.Utils;
using Mirror;
using Template.Scripts.Utilities;
using UnityEngine;

namespace VALVATOR.NPCs
{
    public partial class NpcHealthState : CharacterHealthBase, IWeaponHitConsumer
    {
        /// <summary>
        /// Every field below is written only on the server, through its Network-prefixed property,
        /// so that Mirror sends it to clients and runs the named hook there.
        /// </summary>
        [Header("Health")]
        [SerializeField, ReadOnly, SyncVar(hook = nameof(HealthChangedHook))] private float health = 100;
        /// <summary>
        /// Lowering this does not clamp the current health. The next SetHealth or ChangeHealth
        /// clamps it to the new maximum.
        /// </summary>
        [SerializeField, ReadOnly, SyncVar(hook = nameof(MaxHealthChangedHook))] private float maxHealth = 100;
        /// <summary>
        /// Amount per second. Regen applies it in steps of RegenInterval, so a rate of 4 adds 2 per
        /// tick.
        /// </summary>
        [SerializeField, ReadOnly, SyncVar(hook = nameof(HealthRegenPerSecondChangedHook))] private float healthRegenPerSecond;
        [SerializeField, ReadOnly, SyncVar(hook = nameof(HealthRegenEnabledChangedHook))] private bool healthRegenEnabled;

        [Header("Shields")]
        [SerializeField, ReadOnly, SyncVar(hook = nameof(ShieldsChangedHook))] private float shields = 100;
        /// <summary>
        /// As with max health, lowering this leaves the current shields untouched until the next
        /// SetShields or ChangeShields clamps them.
        /// </summary>
        [SerializeField, ReadOnly, SyncVar(hook = nameof(MaxShieldsChangedHook))] private float maxShields = 100;
        [SerializeField, ReadOnly, SyncVar(hook = nameof(ShieldsRegenPerSecondChangedHook))] private float shieldsRegenPerSecond;
        [SerializeField, ReadOnly, SyncVar(hook = nameof(ShieldsRegenEnabledChangedHook))] private bool shieldsRegenEnabled;

        [Header("Targetable Systems")]
        [SerializeField, ReadOnly, SyncVar(hook = nameof(TargetableShieldsChangedHook))] private bool targetableShields;
        [SerializeField, ReadOnly, SyncVar(hook = nameof(ShieldGeneratorOnlineChangedHook))] private bool shieldGeneratorOnline;
        /// <summary>
        /// Condition of the shield subsystem from 0 to 1. It moves with health changes in
        /// UpdateTargetableSystemHealth, and crossing below 0.2 takes the generator offline and
        /// empties the shields.
        /// </summary>
        [SerializeField, ReadOnly, Range(0f, 1f), SyncVar(hook = nameof(ShieldsSystemPercentChangedHook))] private float shieldsSystemPercent = 1f;
        [Space(10f)]
        [SerializeField, ReadOnly, SyncVar(hook = nameof(TargetableEnginesChangedHook))] private bool targetableEngines;
        [SerializeField, ReadOnly, SyncVar(hook = nameof(EnginesOnlineChangedHook))] private bool enginesOnline;
        /// <summary>
        /// Engine condition from 0 to 1. The engines are online while it is at least 0.2, but only
        /// when it changes inside UpdateTargetableSystemHealth.
        /// </summary>
        [SerializeField, ReadOnly, Range(0f, 1f), SyncVar(hook = nameof(EnginesSystemPercentChangedHook))] private float enginesSystemPercent = 1f;
        [Space(10f)]
        [SerializeField, ReadOnly, SyncVar(hook = nameof(TargetableWeaponsChangedHook))] private bool targetableWeapons;
        [SerializeField, ReadOnly, SyncVar(hook = nameof(WeaponsOnlineChangedHook))] private bool weaponsOnline;
        /// <summary>
        /// Weapon condition from 0 to 1. Initialize seeds it from the health ratio, the same way it
        /// seeds the engines.
        /// </summary>
        [SerializeField, ReadOnly, Range(0f, 1f), SyncVar(hook = nameof(WeaponsSystemPercentChangedHook))] private float weaponsSystemPercent = 1f;

        [Header("Damage Absorption")]
        [SerializeField, ReadOnly, SyncVar(hook = nameof(DamageAbsorptionEnabledChangedHook))] private bool damageAbsorptionEnabled;

        /// <summary>
        /// Number of subsystems that Initialize made targetable, from 0 to 3.
        /// UpdateTargetableSystemHealth multiplies a focused hit by this count, so a hit aimed at
        /// one system gives that system the whole share that Random would spread over all of them.
        /// </summary>
        private int _targetableSystemsCount;

        /// <summary>
        /// Cached 1 / maxHealth, or 0 when maxHealth is 0. It turns an absolute health delta into a
        /// subsystem fraction without dividing by zero. SetMaxHealth keeps it in step.
        /// </summary>
        private float _maxHealthFraction;

        /// <summary>
        /// Length of one regen tick. Per-second rates are multiplied by this value in Regen.
        /// </summary>
        private const float
            RegenInterval = 0.5f; // seconds

        public float Health => health;
        public float MaxHealth => maxHealth;
        public float HealthRegenPerSecond => healthRegenPerSecond;
        public bool HealthRegenEnabled => healthRegenEnabled;
        public float Shields => shields;
        public float MaxShields => maxShields;
        public float ShieldsRegenPerSecond => shieldsRegenPerSecond;
        public bool ShieldsRegenEnabled => shieldsRegenEnabled;
        public bool TargetableShields => targetableShields;
        public bool ShieldGeneratorOnline => shieldGeneratorOnline;
        public float ShieldsSystemPercent => shieldsSystemPercent;
        public bool TargetableEngines => targetableEngines;
        public bool EnginesOnline => enginesOnline;
        public float EnginesSystemPercent => enginesSystemPercent;
        public bool TargetableWeapons => targetableWeapons;

        public bool WeaponsOnline => weaponsOnline;
        public float WeaponsSystemPercent => weaponsSystemPercent;
        public bool DamageAbsorptionEnabled => damageAbsorptionEnabled;

        /// <summary>
        /// Raised on the server with the hit's source and the damage left after absorption, before
        /// that damage is split between shields and health.
        /// </summary>
        public event Action<SpawnedObject, float> OnDamaged;
        /// <summary>
        /// Raised from the engines-online hook, so it fires on every instance where Mirror runs
        /// that hook, and also when RefreshHooks replays it.
        /// </summary>
        public event Action<bool> OnEnginesOnlineChanged;

        /// <summary>
        /// Subscribes every cue handler to its global signal. Because each NPC subscribes, each
        /// handler checks the target id before acting.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            Signals.Get<CharacterSetHealthCommandSignal>().AddListener(CmdSetHealth);
            Signals.Get<CharacterChangeHealthCommandSignal>().AddListener(CmdChangeHealth);
            Signals.Get<CharacterSetMaxHealthCommandSignal>().AddListener(CmdSetMaxHealth);
            Signals.Get<CharacterSetHealthRegenPerSecondCommandSignal>().AddListener(CmdSetHealthRegenPerSecond);
            Signals.Get<CharacterSetHealthRegenEnabledCommandSignal>().AddListener(CmdSetHealthRegenEnabled);

            Signals.Get<CharacterSetWeaponsPercentCommandSignal>().AddListener(CmdSetWeaponsPercent);
            Signals.Get<CharacterSetShieldsPercentCommandSignal>().AddListener(CmdSetShieldsPercent);
            Signals.Get<CharacterSetEnginesPercentCommandSignal>().AddListener(CmdSetEnginesPercent);
            Signals.Get<CharacterSetDamageAbsorptionEnabledCommandSignal>().AddListener(CmdSetDamageAbsorptionEnabled);

            Signals.Get<CharacterSetShieldsCommandSignal>().AddListener(CmdSetShields);
            Signals.Get<CharacterChangeShieldsCommandSignal>().AddListener(CmdChangeShields);
            Signals.Get<CharacterSetMaxShieldsCommandSignal>().AddListener(CmdSetMaxShields);
            Signals.Get<CharacterSetShieldsRegenPerSecondCommandSignal>().AddListener(CmdSetShieldsRegenPerSecond);
            Signals.Get<CharacterSetShieldsRegenEnabledCommandSignal>().AddListener(CmdSetShieldsRegenEnabled);

            Signals.Get<RefreshHookSignal>().AddListener(RefreshHooks);
        }

        /// <summary>
        /// Removes the same listeners that Awake added. Without this, the static signals would keep
        /// calling handlers on a destroyed component.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            Signals.Get<CharacterSetHealthCommandSignal>().RemoveListener(CmdSetHealth);
            Signals.Get<CharacterChangeHealthCommandSignal>().RemoveListener(CmdChangeHealth);
            Signals.Get<CharacterSetMaxHealthCommandSignal>().RemoveListener(CmdSetMaxHealth);
            Signals.Get<CharacterSetHealthRegenPerSecondCommandSignal>().RemoveListener(CmdSetHealthRegenPerSecond);
            Signals.Get<CharacterSetHealthRegenEnabledCommandSignal>().RemoveListener(CmdSetHealthRegenEnabled);

            Signals.Get<CharacterSetWeaponsPercentCommandSignal>().RemoveListener(CmdSetWeaponsPercent);
            Signals.Get<CharacterSetShieldsPercentCommandSignal>().RemoveListener(CmdSetShieldsPercent);
            Signals.Get<CharacterSetEnginesPercentCommandSignal>().RemoveListener(CmdSetEnginesPercent);
            Signals.Get<CharacterSetDamageAbsorptionEnabledCommandSignal>().RemoveListener(CmdSetDamageAbsorptionEnabled);

            Signals.Get<CharacterSetShieldsCommandSignal>().RemoveListener(CmdSetShields);
            Signals.Get<CharacterChangeShieldsCommandSignal>().RemoveListener(CmdChangeShields);
            Signals.Get<CharacterSetMaxShieldsCommandSignal>().RemoveListener(CmdSetMaxShields);
            Signals.Get<CharacterSetShieldsRegenPerSecondCommandSignal>().RemoveListener(CmdSetShieldsRegenPerSecond);
            Signals.Get<CharacterSetShieldsRegenEnabledCommandSignal>().RemoveListener(CmdSetShieldsRegenEnabled);

            Signals.Get<RefreshHookSignal>().RemoveListener(RefreshHooks);
        }

        /// <summary>
        /// The regen loop runs only on the server, because it writes synchronized values. Clients
        /// only receive the results.
        /// </summary>
        private void Start()
        {
            if (ValvatorNetworkManager.IsServer)
            {
                Regen().Forget();
            }
        }

        /// <summary>
        /// Replays every hook with its current value as both old and new. Listeners that subscribed
        /// after the values arrived then get the full current state for this object. Ids other than
        /// this object's are ignored.
        /// </summary>
        private void RefreshHooks(int targetObjectId)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            AliveChangedHook(Alive, Alive);
            HealthChangedHook(health, health);
            MaxHealthChangedHook(maxHealth, maxHealth);
            HealthRegenPerSecondChangedHook(healthRegenPerSecond, healthRegenPerSecond);
            HealthRegenEnabledChangedHook(healthRegenEnabled, healthRegenEnabled);

            DamageAbsorptionEnabledChangedHook(damageAbsorptionEnabled, damageAbsorptionEnabled);

            ShieldsChangedHook(shields, shields);
            MaxShieldsChangedHook(maxShields, maxShields);
            ShieldsRegenPerSecondChangedHook(shieldsRegenPerSecond, shieldsRegenPerSecond);
            ShieldsRegenEnabledChangedHook(shieldsRegenEnabled, shieldsRegenEnabled);

            TargetableShieldsChangedHook(targetableShields, targetableShields);
            ShieldGeneratorOnlineChangedHook(shieldGeneratorOnline, shieldGeneratorOnline);
            ShieldsSystemPercentChangedHook(shieldsSystemPercent, shieldsSystemPercent);
            TargetableEnginesChangedHook(targetableEngines, targetableEngines);
            EnginesOnlineChangedHook(enginesOnline, enginesOnline);
            EnginesSystemPercentChangedHook(enginesSystemPercent, enginesSystemPercent);
            TargetableWeaponsChangedHook(targetableWeapons, targetableWeapons);
            WeaponsOnlineChangedHook(weaponsOnline, weaponsOnline);
            WeaponsSystemPercentChangedHook(weaponsSystemPercent, weaponsSystemPercent);
        }

        /// <summary>
        /// Server-side reset from a character config. Returns with a warning if the server is not
        /// active.
        /// </summary>
        [Server]
        internal override void Initialize(CharacterConfig characterConfig)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcHealthState::Initialize(VALVATOR.Config.CharacterConfig)' called when server was not active");
                return;
            }

            base.Initialize(characterConfig);

            // This must come first, because SetHealth returns early for a dead NPC and would
            // otherwise ignore the configured health.
            SetAlive(true);

            // Max health is set before health because SetHealth clamps to maxHealth, and because
            // SetMaxHealth fills _maxHealthFraction, which the SetHealth call below uses. The same
            // order holds for shields.
            SetMaxHealth(characterConfig.health.MaxValue);
            SetHealth(characterConfig.health.Value);
            SetHealthRegenRate(characterConfig.health.RegenPerSecond);
            SetHealthRegenEnabled(characterConfig.health.RegenEnabled);

            SetMaxShields(characterConfig.shields.MaxValue);
            SetShields(characterConfig.shields.Value);
            SetShieldsRegenRate(characterConfig.shields.RegenPerSecond);
            SetShieldsRegenEnabled(characterConfig.shields.RegenEnabled);

            // The count is rebuilt from zero below, so re-initializing an NPC does not add to a
            // previous count.
            _targetableSystemsCount = 0;

            // The starting condition of engines and weapons comes from the health ratio, and that
            // of the shield system from the shield ratio. For example, health 60 of 80 gives 0.75.
            // A zero maximum divides by 1 instead, which gives 0 because the value was clamped to
            // 0.
            var enginesPercent = health / (maxHealth > 0 ? maxHealth : 1);
            var shieldsPercent = shields / (maxShields > 0 ? maxShields : 1);

            // A targetable shield system starts online only if its seeded condition is at least
            // 0.2. A non-targetable shield generator is brought online only when there are shields
            // to generate. If maxShields is 0, the generator flag is left as it was.
            if (characterConfig.targetableSystems.Shields.HasValue && characterConfig.targetableSystems.Shields.Value)
            {
                NetworktargetableShields = true;
                NetworkshieldsSystemPercent = shieldsPercent;
                _targetableSystemsCount++;
                NetworkshieldGeneratorOnline = shieldsSystemPercent >= 0.2f;
            }
            else if (maxShields > 0)
            {
                NetworkshieldGeneratorOnline = true;
            }

            // Engines that cannot be targeted are always online.
            if (characterConfig.targetableSystems.Engines.HasValue && characterConfig.targetableSystems.Engines.Value)
            {
                NetworktargetableEngines = true;
                NetworkenginesSystemPercent = enginesPercent;
                _targetableSystemsCount++;
                NetworkenginesOnline = enginesSystemPercent >= 0.2f;
            }
            else
            {
                NetworkenginesOnline = true;
            }

            // Weapons are seeded from enginesPercent, the health ratio, and not from the shield
            // ratio.
            if (characterConfig.targetableSystems.Weapons.HasValue && characterConfig.targetableSystems.Weapons.Value)
            {
                NetworktargetableWeapons = true;
                NetworkweaponsSystemPercent = enginesPercent;
                _targetableSystemsCount++;
                NetworkweaponsOnline = weaponsSystemPercent >= 0.2f;
            }
            else
            {
                NetworkweaponsOnline = true;
            }
        }

        /// <summary>
        /// Server-only loop that ticks every RegenInterval. It runs while the component is active
        /// and the NPC is alive, and stops for good when either stops being true. The delay is
        /// cancelled when the object is destroyed.
        /// </summary>
        [Server]
        private async UniTaskVoid Regen()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'Cysharp.Threading.Tasks.UniTaskVoid VALVATOR.NPCs.NpcHealthState::Regen()' called when server was not active");
                return;
            }

            var ct = this.GetCancellationTokenOnDestroy();
            while (isActiveAndEnabled && Alive)
            {
                // When TimeState reports time as not running, the tick is skipped but the loop
                // keeps waiting, so regen resumes when time runs again.
                if (TimeState.TimeRunning)
                {
                    if (healthRegenEnabled)
                    {
                        // Regen restores health first. Health changes already repair the
                        // subsystems in proportion through SetHealth, so systems heal alongside
                        // health.
                        if (health < maxHealth)
                        {
                            ChangeHealth(healthRegenPerSecond * RegenInterval);
                        }
                        else if (shieldsSystemPercent < 1 || enginesSystemPercent < 1 || weaponsSystemPercent < 1)
                        {
                            var fractionPerSystem = healthRegenPerSecond * RegenInterval;
                            fractionPerSystem *= 3;
                            UpdateTargetableSystemHealth(fractionPerSystem, WeaponTarget.Random);
                        }
                    }

                    // Shields regenerate only while the generator is online. A targetable shield
                    // system below 0.2 condition therefore blocks shield regen until health regen
                    // brings it back up.
                    if (shieldsRegenEnabled && shields < maxShields && shieldGeneratorOnline)
                    {
                        ChangeShields(shieldsRegenPerSecond * RegenInterval);
                    }
                }

                await UniTask.Delay(TimeSpan.FromSeconds(RegenInterval), cancellationToken: ct);
            }
        }

        /// <summary>
        /// Server entry point for a weapon hit. It does nothing once the NPC is dead. impactPoint
        /// is not used here.
        /// </summary>
        [Server]
        public void ApplyWeaponHit(SpawnedObject source, Vector3 impactPoint, Weapon details,
            WeaponTarget targetSystem)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcHealthState::ApplyWeaponHit(VALVATOR.NPCs.Spawning.SpawnedObject,UnityEngine.Vector3,VALVATOR.Weapons.Weapon,VALVATOR.Weapons.WeaponTarget)' called when server was not active");
                return;
            }

            if (!Alive)
            {
                return;
            }

            // A positive configured effect value means damage, and zero or negative means healing.
            // The sign is flipped so that damage arrives as a negative number. For example, an
            // effect value of 10 becomes -10 and goes to ApplyDamage.
            var effectValue = details.config.effectValue;
            effectValue *= -1f;
            if (effectValue < 0)
            {
                ApplyDamage(effectValue, source, targetSystem);
            }
            else
            {
                ApplyHealing(effectValue);
            }
        }

        /// <summary>
        /// effectValue is negative here. It is negated back into a positive damage amount before
        /// shields and health take their shares.
        /// </summary>
        private void ApplyDamage(float effectValue, SpawnedObject source, WeaponTarget targetSystem)
        {
            var effectiveDamage = -effectValue;
            if (damageAbsorptionEnabled)
            {
                // With absorption on, only a quarter of the damage lands. For example, 20 becomes
                // 5, and OnDamaged reports the 5.
                effectiveDamage *= 0.25f;
            }

            // The shields' share is a fixed fraction of the damage, capped at the shields that
            // remain. Whatever the shields cannot take falls through to health, so with no shields
            // left, health takes the full amount.
            var shieldsDamage = effectiveDamage * CoreTypes.ShieldConstants.ShieldAbsorptionFactor;
            if (shieldsDamage > shields)
            {
                shieldsDamage = shields;
            }
            var healthDamage = effectiveDamage - shieldsDamage;

            // Shields are reduced before health. Only the health change carries the hit's target
            // system, so aimed hits wear down subsystems only through the health share.
            ChangeShields(-shieldsDamage);
            ChangeHealth(-healthDamage, targetSystem);
            OnDamaged?.Invoke(source, effectiveDamage);
        }

        /// <summary>
        /// Healing that would push health past its maximum goes to shields instead. For example,
        /// health 90 of 100 healed by 15 restores 10 health and 5 shields, and SetShields clamps
        /// the shields to maxShields.
        /// </summary>
        private void ApplyHealing(float effectValue)
        {
            var overFlow = Mathf.Max(0, health + effectValue - maxHealth);
            ChangeHealth(effectValue - overFlow);
            ChangeShields(overFlow);
        }

        /// <summary>
        /// Cue handler that sets health to an absolute value parsed from JSON. It ignores other ids
        /// and dead NPCs, and logs an error when parsing fails.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetHealth(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            if (!Alive)
            {
                return;
            }

            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var parsed))
            {
                SetHealth(parsed.value);
            }
            else
            {
                Debug.LogError($"[{nameof(NpcHealthState)}] Failed to parse Set Health cue: {data}");
            }
        }

        /// <summary>
        /// Like CmdSetHealth, but the parsed value is added to the current health, and the result
        /// is still clamped by SetHealth.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdChangeHealth(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            if (!Alive)
            {
                return;
            }

            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var parsed))
            {
                ChangeHealth(parsed.value);
            }
            else
            {
                Debug.LogError($"[{nameof(NpcHealthState)}] Failed to parse Change Health cue: {data}");
            }
        }

        /// <summary>
        /// The only place health is written. A null value falls back to the config default. The
        /// target is clamped to the range 0 to maxHealth, and the actual change is passed to the
        /// subsystems before the write. For example, with max 100, going from health 80 to 50 gives
        /// a change of -30, which moves each targetable system by -0.3 under Random.
        /// </summary>
        [Server]
        private void SetHealth(float? newValue, WeaponTarget targetSystem = WeaponTarget.Random)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcHealthState::SetHealth(System.Nullable`1<System.Single>,VALVATOR.Weapons.WeaponTarget)' called when server was not active");
                return;
            }

            if (!Alive)
            {
                return;
            }

            var target = Mathf.Clamp(newValue ?? NpcHealthConfig.DefaultValue, 0f, maxHealth);
            var healthDelta = target - health;

            // The change is measured after clamping, so a hit larger than the remaining health
            // only wears down subsystems by the health actually lost.
            UpdateTargetableSystemHealth(healthDelta, targetSystem);

            Networkhealth = target;
            // Reaching 0 marks the NPC dead. From then on this method, ApplyWeaponHit and the
            // health cues return early, and the regen loop exits.
            if (health <= 0)
            {
                SetAlive(false);
            }
        }

        /// <summary>
        /// Turns a health change into subsystem condition changes. Under Random, every targetable
        /// system moves by delta / maxHealth. An aimed target moves only its matching system, by
        /// that amount times the number of targetable systems. For example, three systems, a change
        /// of -10 and max 100 with AllEngines gives engines -0.3 and the other systems 0. Each
        /// result is clamped to the range 0 to 1.
        /// </summary>
        [Server]
        private void UpdateTargetableSystemHealth(float delta, WeaponTarget targetSystem)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcHealthState::UpdateTargetableSystemHealth(System.Single,VALVATOR.Weapons.WeaponTarget)' called when server was not active");
                return;
            }

            var fractionPerSystem = delta * _maxHealthFraction;

            if (targetableEngines)
            {
                var fractionChange = targetSystem switch
                {
                    WeaponTarget.Random => fractionPerSystem,
                    WeaponTarget.AllEngines => fractionPerSystem * _targetableSystemsCount,
                    _ => 0
                };
                var target = Mathf.Clamp01(enginesSystemPercent + fractionChange);
                // Only a real change is written, so tiny float noise or a value already at its
                // limit does not resend the value or trigger the hook.
                if (!Mathf.Approximately(enginesSystemPercent, target))
                {
                    NetworkenginesSystemPercent = target;
                    // The online flag is recomputed only when the condition changes, with 0.2 as
                    // the threshold in both directions.
                    NetworkenginesOnline = enginesSystemPercent >= 0.2f;
                }
            }

            if (targetableWeapons)
            {
                var fractionChange = targetSystem switch
                {
                    WeaponTarget.Random => fractionPerSystem,
                    WeaponTarget.AllWeapons => fractionPerSystem * _targetableSystemsCount,
                    _ => 0
                };
                var target = Mathf.Clamp01(weaponsSystemPercent + fractionChange);
                if (!Mathf.Approximately(weaponsSystemPercent, target))
                {
                    NetworkweaponsSystemPercent = target;
                    NetworkweaponsOnline = weaponsSystemPercent >= 0.2f;
                }
            }

            if (targetableShields)
            {
                var fractionChange = targetSystem switch
                {
                    WeaponTarget.Random => fractionPerSystem,
                    WeaponTarget.AllShields => fractionPerSystem * _targetableSystemsCount,
                    _ => 0
                };
                var target = Mathf.Clamp01(shieldsSystemPercent + fractionChange);
                if (!Mathf.Approximately(shieldsSystemPercent, target))
                {
                    NetworkshieldsSystemPercent = target;
                    NetworkshieldGeneratorOnline = shieldsSystemPercent >= 0.2f;
                    // When the generator goes offline, any stored shields are dropped to 0 at
                    // once. Shield regen also stops, because Regen requires the generator to be
                    // online.
                    if (!shieldGeneratorOnline && shields > 0)
                    {
                        SetShields(0);
                    }
                }
            }
        }

        /// <summary>
        /// Relative form of SetHealth. It goes through the same clamp, subsystem update and death
        /// check, and passes along the hit's target system.
        /// </summary>
        [Server]
        private void ChangeHealth(float delta, WeaponTarget targetSystem = WeaponTarget.Random)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcHealthState::ChangeHealth(System.Single,VALVATOR.Weapons.WeaponTarget)' called when server was not active");
                return;
            }

            SetHealth(health + delta, targetSystem);
        }

        /// <summary>
        /// Runs where Mirror invokes the hook, and from RefreshHooks. It broadcasts the new value
        /// with this object's id.
        /// </summary>
        private void HealthChangedHook(float oldValue, float newValue)
        {
            Signals.Get<CharacterHealthChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetMaxHealth(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var parsed))
            {
                SetMaxHealth(parsed.value);
            }
            else
            {
                Debug.LogError($"[{nameof(NpcHealthState)}] Failed to parse Set Max Health cue: {data}");
            }
        }

        /// <summary>
        /// Null falls back to the config default, and negative values become 0. The reciprocal is
        /// cached here because UpdateTargetableSystemHealth uses it on every health change.
        /// </summary>
        [Server]
        private void SetMaxHealth(float? newValue)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcHealthState::SetMaxHealth(System.Nullable`1<System.Single>)' called when server was not active");
                return;
            }

            NetworkmaxHealth = Mathf.Max(0f, newValue ?? NpcHealthConfig.DefaultMaxValue);
            if (maxHealth <= 0)
            {
                _maxHealthFraction = 0;
            }
            else
            {
                _maxHealthFraction = 1f / maxHealth;
            }
        }

        private void MaxHealthChangedHook(float oldValue, float newValue)
        {
            Signals.Get<CharacterMaxHealthChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetHealthRegenPerSecond(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var parsed))
            {
                SetHealthRegenRate(parsed.value);
            }
            else
            {
                Debug.LogError($"[{nameof(NpcHealthState)}] Failed to parse Set Health Regen Per Second cue: {data}");
            }
        }

        /// <summary>
        /// Null falls back to the config default. The value is stored as given, without clamping.
        /// </summary>
        [Server]
        private void SetHealthRegenRate(float? newValue)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcHealthState::SetHealthRegenRate(System.Nullable`1<System.Single>)' called when server was not active");
                return;
            }

            NetworkhealthRegenPerSecond = newValue ?? NpcHealthConfig.DefaultRegenPerSecond;
        }

        private void HealthRegenPerSecondChangedHook(float oldValue, float newValue)
        {
            Signals.Get<CharacterHealthRegenRateChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetHealthRegenEnabled(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            if (JsonHelper.TryDeserializeObject<MultipurposeBoolValueCue>(data, out var parsed))
            {
                SetHealthRegenEnabled(parsed.value);
            }
            else
            {
                Debug.LogError($"[{nameof(NpcHealthState)}] Failed to parse Set Health Regen Enabled cue: {data}");
            }
        }

        /// <summary>
        /// A null value means enabled.
        /// </summary>
        [Server]
        private void SetHealthRegenEnabled(bool? newValue)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcHealthState::SetHealthRegenEnabled(System.Nullable`1<System.Boolean>)' called when server was not active");
                return;
            }

            NetworkhealthRegenEnabled = newValue ?? true;
        }

        private void HealthRegenEnabledChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<CharacterHealthRegenEnabledChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetShields(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var parsed))
            {
                SetShields(parsed.value);
            }
            else
            {
                Debug.LogError($"[{nameof(NpcHealthState)}] Failed to parse Set Shields cue: {data}");
            }
        }

        [Command(requiresAuthority = false)]
        private void CmdChangeShields(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var parsed))
            {
                ChangeShields(parsed.value);
            }
            else
            {
                Debug.LogError($"[{nameof(NpcHealthState)}] Failed to parse Change Shields cue: {data}");
            }
        }

        /// <summary>
        /// Clamps to the range 0 to maxShields. Null falls back to the config default, which may
        /// exceed a small maximum and is then clamped down.
        /// </summary>
        [Server]
        private void SetShields(float? newValue)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcHealthState::SetShields(System.Nullable`1<System.Single>)' called when server was not active");
                return;
            }

            Networkshields = Mathf.Clamp(newValue ?? NpcHealthConfig.DefaultValue, 0f, maxShields);
        }

        /// <summary>
        /// Relative form of SetShields, with the same clamp. Unlike health changes, it never
        /// touches subsystem condition.
        /// </summary>
        [Server]
        private void ChangeShields(float delta)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcHealthState::ChangeShields(System.Single)' called when server was not active");
                return;
            }

            SetShields(shields + delta);
        }

        private void ShieldsChangedHook(float oldValue, float newValue)
        {
            Signals.Get<CharacterShieldsChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        /// <summary>
        /// Cue handler for the shield maximum. Like the other non-health cues, it does not check
        /// whether the NPC is alive.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetMaxShields(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var parsed))
            {
                SetMaxShields(parsed.value);
            }
            else
            {
                Debug.LogError($"[{nameof(NpcHealthState)}] Failed to parse Set Max Shields cue: {data}");
            }
        }

        [Server]
        private void SetMaxShields(float? newValue)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcHealthState::SetMaxShields(System.Nullable`1<System.Single>)' called when server was not active");
                return;
            }

            NetworkmaxShields = Mathf.Max(0f, newValue ?? NpcHealthConfig.DefaultMaxValue);
        }

        private void MaxShieldsChangedHook(float oldValue, float newValue)
        {
            Signals.Get<CharacterMaxShieldsChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetShieldsRegenPerSecond(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var parsed))
            {
                SetShieldsRegenRate(parsed.value);
            }
            else
            {
                Debug.LogError($"[{nameof(NpcHealthState)}] Failed to parse Set Shields Regen Per Second cue: {data}");
            }
        }

        [Server]
        private void SetShieldsRegenRate(float? newValue)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcHealthState::SetShieldsRegenRate(System.Nullable`1<System.Single>)' called when server was not active");
                return;
            }

            NetworkshieldsRegenPerSecond = newValue ?? NpcHealthConfig.DefaultRegenPerSecond;
        }

        private void ShieldsRegenPerSecondChangedHook(float oldValue, float newValue)
        {
            Signals.Get<CharacterShieldsRegenRateChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetShieldsRegenEnabled(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            if (JsonHelper.TryDeserializeObject<MultipurposeBoolValueCue>(data, out var parsed))
            {
                SetShieldsRegenEnabled(parsed.value);
            }
            else
            {
                Debug.LogError($"[{nameof(NpcHealthState)}] Failed to parse Set Shields Regen Enabled cue: {data}");
            }
        }

        /// <summary>
        /// A null value means enabled.
        /// </summary>
        [Server]
        private void SetShieldsRegenEnabled(bool? newValue)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcHealthState::SetShieldsRegenEnabled(System.Nullable`1<System.Boolean>)' called when server was not active");
                return;
            }

            NetworkshieldsRegenEnabled = newValue ?? true;
        }

        private void ShieldsRegenEnabledChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<CharacterShieldsRegenEnabledChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetDamageAbsorptionEnabled(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            if (JsonHelper.TryDeserializeObject<MultipurposeBoolValueCue>(data, out var parsed))
            {
                SetDamageAbsorptionEnabled(parsed.value);
            }
            else
            {
                Debug.LogError($"[{nameof(NpcHealthState)}] Failed to parse Set Damage Absorption Enabled cue: {data}");
            }
        }

        /// <summary>
        /// When enabled, ApplyDamage cuts every incoming hit to a quarter before splitting it.
        /// </summary>
        [Server]
        private void SetDamageAbsorptionEnabled(bool newValue)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcHealthState::SetDamageAbsorptionEnabled(System.Boolean)' called when server was not active");
                return;
            }

            NetworkdamageAbsorptionEnabled = newValue;
        }

        private void DamageAbsorptionEnabledChangedHook(bool oldValue, bool newValue)
        {
            Signals.Get<CharacterDamageAbsorptionEnabledChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        private void TargetableShieldsChangedHook(bool oldValue, bool newValue)
        {
        }

        private void ShieldGeneratorOnlineChangedHook(bool oldValue, bool newValue)
        {
        }

        /// <summary>
        /// Sets the shield system's condition directly, clamped to the range 0 to 1. The
        /// generator-online flag is not recomputed here, because that flag is only assigned in
        /// Initialize and UpdateTargetableSystemHealth.
        /// </summary>
        [Server]
        private void SetShieldsPercent(float newValue)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcHealthState::SetShieldsPercent(System.Single)' called when server was not active");
                return;
            }

            NetworkshieldsSystemPercent = Mathf.Clamp01(newValue);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetShieldsPercent(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var parsed))
            {
                SetShieldsPercent(parsed.value);
            }
            else
            {
                Debug.LogError($"[{nameof(NpcHealthState)}] Failed to parse Set Shields Percent cue: {data}");
            }
        }

        private void ShieldsSystemPercentChangedHook(float oldValue, float newValue)
        {
            Signals.Get<CharacterShieldsPercentChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        private void TargetableEnginesChangedHook(bool oldValue, bool newValue)
        {
        }

        private void EnginesOnlineChangedHook(bool oldValue, bool newValue)
        {
            OnEnginesOnlineChanged?.Invoke(newValue);
        }

        /// <summary>
        /// Direct engine condition set, clamped to the range 0 to 1. As with shields, enginesOnline
        /// keeps its value until a health change moves the condition through
        /// UpdateTargetableSystemHealth.
        /// </summary>
        [Server]
        private void SetEnginesPercent(float newValue)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcHealthState::SetEnginesPercent(System.Single)' called when server was not active");
                return;
            }

            NetworkenginesSystemPercent = Mathf.Clamp01(newValue);
        }

        [Command(requiresAuthority = false)]
        private void CmdSetEnginesPercent(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var parsed))
            {
                SetEnginesPercent(parsed.value);
            }
            else
            {
                Debug.LogError($"[{nameof(NpcHealthState)}] Failed to parse Set Engines Percent cue: {data}");
            }
        }

        private void EnginesSystemPercentChangedHook(float oldValue, float newValue)
        {
            Signals.Get<CharacterEnginesPercentChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }

        private void TargetableWeaponsChangedHook(bool oldValue, bool newValue)
        {
        }

        private void WeaponsOnlineChangedHook(bool oldValue, bool newValue)
        {
        }

        /// <summary>
        /// Direct weapon condition set, clamped to the range 0 to 1. weaponsOnline is left as it
        /// is.
        /// </summary>
        [Server]
        private void SetWeaponsPercent(float newValue)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void VALVATOR.NPCs.NpcHealthState::SetWeaponsPercent(System.Single)' called when server was not active");
                return;
            }

            NetworkweaponsSystemPercent = Mathf.Clamp01(newValue);
        }

        /// <summary>
        /// Cue handler for the weapon condition. It expects the same float cue shape as the other
        /// percent cues, on a 0 to 1 scale.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdSetWeaponsPercent(int targetObjectId, string data)
        {
            if (spawnedObject.Id != targetObjectId)
            {
                return;
            }

            if (JsonHelper.TryDeserializeObject<MultipurposeFloatValueCue>(data, out var parsed))
            {
                SetWeaponsPercent(parsed.value);
            }
            else
            {
                Debug.LogError($"[{nameof(NpcHealthState)}] Failed to parse Set Weapons Percent cue: {data}");
            }
        }

        /// <summary>
        /// Broadcasts the weapon condition with this object's id. It runs on hook invocation and on
        /// RefreshHooks.
        /// </summary>
        private void WeaponsSystemPercentChangedHook(float oldValue, float newValue)
        {
            Signals.Get<CharacterWeaponsPercentChangedSignal>().Dispatch(spawnedObject.Id, newValue);
        }
    }
}
