/*
 * Splits a shield budget across four regions (front, back, left and right) and keeps their sum
 * equal to that budget, which scales with the lower of the Shields system's power and health
 * percentages. A staggered loop recomputes the budget every second and rebalances the regions. A
 * user increase moves points one at a time, using unallocated budget first and otherwise pulling
 * from other regions. Every change ends by pushing the four levels to defenseState. Raising
 * shields turns stealth off through StealthController, and enabling stealth lowers shields, so the
 * two stay mutually exclusive.
 */
using Cysharp.Threading.Tasks;
using VALVATOR.Audio;
using VALVATOR.Config;
using EditorAttributes;
using VALVATOR.Networking;
using VALVATOR.Ship.Systems;
using VALVATOR.Scripting;
using UnityEngine;

namespace VALVATOR.Ship.Defense
{
    public class ShieldController : MonoBehaviour
    {
        // ReSharper disable InconsistentNaming
        [SerializeField] private CoreTypes.IdentifiableObject spawnedObject;

        [SerializeField] private StealthController stealthController;
        [SerializeField] private SystemHealthController systemHealthController;
        [SerializeField] private PowerController powerController;
        [SerializeField] private DefenseState defenseState;
        
        [SerializeField, ReadOnly] private bool shieldsUp;
        [SerializeField, Range(0, CoreTypes.ShieldConstants.MaxIndividualShieldLevel)] private int frontShields;
        [SerializeField, Range(0, CoreTypes.ShieldConstants.MaxIndividualShieldLevel)] private int backShields;
        [SerializeField, Range(0, CoreTypes.ShieldConstants.MaxIndividualShieldLevel)] private int leftShields;
        [SerializeField, Range(0, CoreTypes.ShieldConstants.MaxIndividualShieldLevel)] private int rightShields;
        /// <summary>
        /// These two fields are derived, not edited: maxLevelSum is the budget and currentLevelSum
        /// is the sum of the four regions, and CalculateMaxAndCurrentLevels refreshes both.
        /// </summary>
        [SerializeField, ReadOnly] private int maxLevelSum;
        [SerializeField, ReadOnly] private int currentLevelSum;

        private DefenseConfig _defenseConfig;
        private AppearanceConfig _appearanceConfig;
        
        /// <summary>
        /// Holds the minimum of power and health percent, clamped to 0..1. It stays 0 until the
        /// first slow update, which means a budget of zero.
        /// </summary>
        private float _constraintPercent;
        
        /// <summary>
        /// Key under which the power and health controllers are queried for this system.
        /// </summary>
        private const string SystemId = "Shields";
        private const int SlowUpdateInterval = 1000;
        private const int SlowUpdateFrameStagger = 19;
        
        public bool ShieldsUp => shieldsUp;
        
        internal void Initialize(DefenseConfig defenseConfig, AppearanceConfig appearanceConfig)
        {
            _defenseConfig = defenseConfig;
            _appearanceConfig = appearanceConfig;
            
            defenseState.Initialize(defenseConfig, appearanceConfig);
            
            SlowUpdateAsync().Forget();
        }
        
        #region SlowUpdate

        private async UniTaskVoid SlowUpdateAsync()
        {
            var token = this.GetCancellationTokenOnDestroy();
            
            // The 19-frame wait offsets this loop's ticks from the moment Initialize runs.
            await UniTask.DelayFrame(SlowUpdateFrameStagger, PlayerLoopTiming.Update, token);
            
            while (!token.IsCancellationRequested)
            {
                // Runs right after the stagger and then every 1000 ms, so a change in power or
                // health reaches the shield levels within about a second.
                UpdateCurrentShieldLevels();
                
                await UniTask.Delay(SlowUpdateInterval, false, PlayerLoopTiming.Update, token);
            }
        }
        
        #endregion

        #region Shields Up/Down

        public void SetShieldsUp(bool value)
        {
            var previousValue = shieldsUp;
            
            shieldsUp = value;
            defenseState.SetShieldsUp(shieldsUp);
            
            // defenseState is updated even when the value is unchanged. The sound, the alert and
            // the stealth shutdown happen only on an actual change.
            if (previousValue == value) return;

            Cue.CreateAndExecute("Audio.PlaySoundEffect", new { id = shieldsUp ? "ShieldsUp" : "ShieldsDown" }, spawnedObject.Id);
            Cue.CreateAndExecute("Alerts.RegisterEvent", new { type = shieldsUp ? "Good" : "Bad", value = $"Shields {(shieldsUp ? "Raised" : "Lowered")}" }, spawnedObject.Id);
            
            // SetStealthOn(false) does not call back into this method, because it lowers shields
            // only when stealth is being enabled.
            if (value) stealthController.SetStealthOn(false);
        }
        
        #endregion
        
        #region Shield Levels

        public void EqualizeShields()
        {
            // Integer division drops the remainder, and BalanceLevels then hands it to the lowest
            // regions with ties in the order front, left, right, back. With a sum of 10 and a
            // budget of 10, each region gets 2, then front and left rise to 3.
            var equalValue = currentLevelSum / 4; // 4 shield regions
            
            frontShields = Mathf.Min(equalValue, CoreTypes.ShieldConstants.MaxIndividualShieldLevel);
            backShields = Mathf.Min(equalValue, CoreTypes.ShieldConstants.MaxIndividualShieldLevel);
            leftShields = Mathf.Min(equalValue, CoreTypes.ShieldConstants.MaxIndividualShieldLevel);
            rightShields = Mathf.Min(equalValue, CoreTypes.ShieldConstants.MaxIndividualShieldLevel);
            
            BalanceLevels();
        }
        
        private void UpdateCurrentShieldLevels()
        {
            var powerPercent = powerController.GetPowerPercentForSystem(SystemId);
            var healthPercent = systemHealthController.GetHealthPercentForSystem(SystemId);

            // The weaker limit wins: power 0.8 and health 0.5 give 0.5, so half of the total
            // shield level is available.
            var minimumPercent = Mathf.Min(powerPercent, healthPercent);
                
            _constraintPercent = Mathf.Clamp01(minimumPercent);
            
            BalanceLevels();
        }
        
        private void BalanceLevels()
        {
            CalculateMaxAndCurrentLevels();
            
            // Over budget, the highest region loses a point per pass. Under budget, the lowest
            // region gains one. The loops update currentLevelSum themselves instead of recomputing
            // it on each pass.
            if (currentLevelSum > maxLevelSum)
            {
                while (currentLevelSum > maxLevelSum)
                {
                    DecreaseHighestShieldLevel();
                    currentLevelSum--;
                }
            }
            else if (currentLevelSum < maxLevelSum)
            {
                while (currentLevelSum < maxLevelSum)
                {
                    IncreaseLowestShieldLevel();
                    currentLevelSum++;
                }
            }
            
            SyncShieldLevels();
        }
        
        private void SyncShieldLevels()
        {
            defenseState.SetCurrentShieldLevels(frontShields, backShields, leftShields, rightShields);
        }

        internal void UserIncreaseShieldRegion(CoreTypes.ShieldRegion region)
        {
            // Each branch raises its region by at most three points and does not run
            // BalanceLevels. The next slow update rebalances only if the sum no longer matches the
            // budget.
            switch (region)
            {
                case CoreTypes.ShieldRegion.Front:
                    UserIncreaseFrontShields();
                    break;
                case CoreTypes.ShieldRegion.Back:
                    UserIncreaseBackShields();
                    break;
                case CoreTypes.ShieldRegion.Left:
                    UserIncreaseLeftShields();
                    break;
                case CoreTypes.ShieldRegion.Right:
                    UserIncreaseRightShields();
                    break;
                default:
                    Debug.LogError($"[ShieldController] Invalid shield region: {region}");
                    break;
            }
            
            SyncShieldLevels();
        }
        
        /// <summary>
        /// Runs up to three steps, each adding one point to front. A step uses unallocated budget
        /// if there is any, otherwise it takes a point from back, then right, then left. A step
        /// whose donor is at 0 with no spare budget does nothing, and the method stops once front
        /// reaches the cap. Example with no spare budget: front 1, back 2, right 2 and left 2 end
        /// as front 4 with each donor at 1.
        /// </summary>
        private void UserIncreaseFrontShields()
        {
            if (frontShields == CoreTypes.ShieldConstants.MaxIndividualShieldLevel) return;
            
            // If the previous balance filled the budget, no unallocated power is left, and a donor
            // region pays for the increase.
            if (UnallocatedPowerAvailable())
            {
                IncreaseFrontShields();
            }
            else if (backShields > 0)
            {
                DecreaseBackShields();
                IncreaseFrontShields();
            }
            
            if (frontShields == CoreTypes.ShieldConstants.MaxIndividualShieldLevel) return;
            
            if (UnallocatedPowerAvailable())
            {
                IncreaseFrontShields();
            }
            else if (rightShields > 0)
            {
                DecreaseRightShields();
                IncreaseFrontShields();
            }
            
            if (frontShields == CoreTypes.ShieldConstants.MaxIndividualShieldLevel) return;
            
            if (UnallocatedPowerAvailable())
            {
                IncreaseFrontShields();
            }
            else if (leftShields > 0)
            {
                DecreaseLeftShields();
                IncreaseFrontShields();
            }
        }
        
        /// <summary>
        /// Follows the same three-step pattern as front, with donors front, then left, then right.
        /// </summary>
        private void UserIncreaseBackShields()
        {
            if (backShields == CoreTypes.ShieldConstants.MaxIndividualShieldLevel) return;
            
            if (UnallocatedPowerAvailable())
            {
                IncreaseBackShields();
            }
            else if (frontShields > 0)
            {
                DecreaseFrontShields();
                IncreaseBackShields();
            }
            
            if (backShields == CoreTypes.ShieldConstants.MaxIndividualShieldLevel) return;
            
            if (UnallocatedPowerAvailable())
            {
                IncreaseBackShields();
            }
            else if (leftShields > 0)
            {
                DecreaseLeftShields();
                IncreaseBackShields();
            }
            
            if (backShields == CoreTypes.ShieldConstants.MaxIndividualShieldLevel) return;
            
            if (UnallocatedPowerAvailable())
            {
                IncreaseBackShields();
            }
            else if (rightShields > 0)
            {
                DecreaseRightShields();
                IncreaseBackShields();
            }
        }
        
        /// <summary>
        /// Follows the same three-step pattern, with donors right, then back, then front.
        /// </summary>
        private void UserIncreaseLeftShields()
        {
            if (leftShields == CoreTypes.ShieldConstants.MaxIndividualShieldLevel) return;
            
            if (UnallocatedPowerAvailable())
            {
                IncreaseLeftShields();
            }
            else if (rightShields > 0)
            {
                DecreaseRightShields();
                IncreaseLeftShields();
            }
            
            if (leftShields == CoreTypes.ShieldConstants.MaxIndividualShieldLevel) return;
            
            if (UnallocatedPowerAvailable())
            {
                IncreaseLeftShields();
            }
            else if (backShields > 0)
            {
                DecreaseBackShields();
                IncreaseLeftShields();
            }
            
            if (leftShields == CoreTypes.ShieldConstants.MaxIndividualShieldLevel) return;
            
            if (UnallocatedPowerAvailable())
            {
                IncreaseLeftShields();
            }
            else if (frontShields > 0)
            {
                DecreaseFrontShields();
                IncreaseLeftShields();
            }
        }
        
        /// <summary>
        /// Follows the same three-step pattern, with donors left, then back, then front.
        /// </summary>
        private void UserIncreaseRightShields()
        {
            if (rightShields == CoreTypes.ShieldConstants.MaxIndividualShieldLevel) return;

            if (UnallocatedPowerAvailable())
            {
                IncreaseRightShields();
            }
            else if (leftShields > 0)
            {
                DecreaseLeftShields();
                IncreaseRightShields();
            }
            
            if (rightShields == CoreTypes.ShieldConstants.MaxIndividualShieldLevel) return;
            
            if (UnallocatedPowerAvailable())
            {
                IncreaseRightShields();
            }
            else if (backShields > 0)
            {
                DecreaseBackShields();
                IncreaseRightShields();
            }
            
            if (rightShields == CoreTypes.ShieldConstants.MaxIndividualShieldLevel) return;
            
            if (UnallocatedPowerAvailable())
            {
                IncreaseRightShields();
            }
            else if (frontShields > 0)
            {
                DecreaseFrontShields();
                IncreaseRightShields();
            }
        }
        
        private void DecreaseHighestShieldLevel()
        {
            var maxFrontBack = Mathf.Max(frontShields, backShields);
            var maxLeftRight = Mathf.Max(leftShields, rightShields);
            var overallMax = Mathf.Max(maxFrontBack, maxLeftRight);
            
            // The tie order is back, right, left, then front. If back and front both hold the
            // maximum, back is reduced, and front is reduced only when no other region holds the
            // maximum.
            if (backShields == overallMax)
            {
                DecreaseBackShields();
                return;
            }
            
            if (rightShields == overallMax)
            {
                DecreaseRightShields();
                return;
            }
            
            if (leftShields == overallMax)
            {
                DecreaseLeftShields();
                return;
            }
            
            DecreaseFrontShields();
        }
        
        private void IncreaseLowestShieldLevel()
        {
            var minFrontBack = Mathf.Min(frontShields, backShields);
            var minLeftRight = Mathf.Min(leftShields, rightShields);
            var overallMin = Mathf.Min(minFrontBack, minLeftRight);
            
            // The tie order is front, left, then right. Back gains only when it alone holds the
            // minimum.
            if (frontShields == overallMin)
            {
                IncreaseFrontShields();
                return;
            }
            
            if (leftShields == overallMin)
            {
                IncreaseLeftShields();
                return;
            }
            
            if (rightShields == overallMin)
            {
                IncreaseRightShields();
                return;
            }
            
            IncreaseBackShields();
        }

        private void IncreaseFrontShields()
        {
            // Each increment and decrement helper keeps its region within
            // 0..MaxIndividualShieldLevel and ignores a step past either bound.
            if (frontShields >= CoreTypes.ShieldConstants.MaxIndividualShieldLevel) return;
            
            frontShields++;
        }
        
        private void IncreaseBackShields()
        {
            if (backShields >= CoreTypes.ShieldConstants.MaxIndividualShieldLevel) return;
            
            backShields++;
        }
        
        private void IncreaseLeftShields()
        {
            if (leftShields >= CoreTypes.ShieldConstants.MaxIndividualShieldLevel) return;
            
            leftShields++;
        }
        
        private void IncreaseRightShields()
        {
            if (rightShields >= CoreTypes.ShieldConstants.MaxIndividualShieldLevel) return;
            
            rightShields++;
        }
        
        private void DecreaseFrontShields()
        {
            if (frontShields <= 0) return;
            
            frontShields--;
        }
        
        private void DecreaseBackShields()
        {
            if (backShields <= 0) return;
            
            backShields--;
        }
        
        private void DecreaseLeftShields()
        {
            if (leftShields <= 0) return;
            
            leftShields--;
        }
        
        private void DecreaseRightShields()
        {
            if (rightShields <= 0) return;
            
            rightShields--;
        }
        
        private bool UnallocatedPowerAvailable()
        { 
            // Recomputes both sums first, so the answer reflects any steps already taken in the
            // current user increase.
            CalculateMaxAndCurrentLevels();

            return currentLevelSum < maxLevelSum;
        }
        
        private void CalculateMaxAndCurrentLevels()
        {
            // InverseLerp over 0..1 returns _constraintPercent unchanged, so the budget is that
            // fraction of MaxTotalShieldLevel, truncated toward zero by the int cast.
            maxLevelSum = (int)Mathf.Lerp(0, CoreTypes.ShieldConstants.MaxTotalShieldLevel, Mathf.InverseLerp(0f, 1f, _constraintPercent));
            currentLevelSum = frontShields + backShields + leftShields + rightShields;
        }
        
        #endregion
        
        #region Debug

        /// <summary>
        /// Inspector buttons that go through the same path as a player request, including the sync.
        /// </summary>
        [Button("Increase Front Shields")] private void DebugIncreaseFrontShields() => UserIncreaseShieldRegion(CoreTypes.ShieldRegion.Front);
        [Button("Increase Back Shields")] private void DebugIncreaseBackShields() => UserIncreaseShieldRegion(CoreTypes.ShieldRegion.Back);
        [Button("Increase Left Shields")] private void DebugIncreaseLeftShields() => UserIncreaseShieldRegion(CoreTypes.ShieldRegion.Left);
        [Button("Increase Right Shields")] private void DebugIncreaseRightShields() => UserIncreaseShieldRegion(CoreTypes.ShieldRegion.Right);
        
        #endregion
        
        #region Getters
        
        /// <summary>
        /// Each getter divides the level by 6, so a level of 3 reads as 0.5.
        /// </summary>
        internal float GetNormalizedFrontShields() => frontShields / 6f;
        internal float GetNormalizedBackShields() => backShields / 6f;
        internal float GetNormalizedLeftShields() => leftShields / 6f;
        internal float GetNormalizedRightShields() => rightShields / 6f;
        
        #endregion
        
    }
}
