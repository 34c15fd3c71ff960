/*
 * Tracks how many campfire upgrades have been bought, and applies each one to the campfire.
 * CanUpgrade runs an ordered chain of checks, and the first failing check supplies the reason.
 * TryUpgrade then spends the cost, swaps the model when a prefab is set, raises max health and
 * light radius, and advances the count. The count is both the number bought and the index of the
 * next upgrade, so Level and NextUpgrade derive from it. RestoreSavedCount sets the count and
 * model from a save, and ConfiguredRadius computes the radius a given count adds. Changed fires
 * after a successful purchase or restore.
 */
using System;
using UnityEngine;

namespace TheLastFort
{
    /// <summary>Coordinates campfire level, model, light range and durability.</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Campfire))]
    public sealed class CampfireUpgrades : MonoBehaviour
    {
        [SerializeField] private Campfire campfire;
        [SerializeField] private CampfireVisual visual;
        [SerializeField] private CampfireUpgradeConfig configuration;

        /// <summary>
        /// Ranges from 0 to configuration.UpgradeCount. Restores reject values outside this range.
        /// </summary>
        private int purchasedUpgradeCount;
        /// <summary>
        /// Set only for the duration of TryUpgrade, so CanUpgrade refuses any call made meanwhile,
        /// such as one from a handler of the wallet's Changed event fired by TrySpend.
        /// </summary>
        private bool isPurchasing;

        public Campfire Campfire => campfire;
        public CampfireUpgradeConfig Configuration => configuration;
        /// <summary>
        /// One-based: with no upgrades bought the level is 1, and after two purchases it is 3.
        /// </summary>
        public int Level => purchasedUpgradeCount + 1;
        public event Action Changed;
        public CampfireUpgradeConfig.Upgrade NextUpgrade =>
            configuration != null ? configuration.GetUpgrade(purchasedUpgradeCount) : null;
        /// <summary>
        /// False when no configuration is assigned, so a missing config never reads as fully
        /// upgraded.
        /// </summary>
        public bool IsMaxLevel => configuration != null && purchasedUpgradeCount >= configuration.UpgradeCount;
        /// <summary>
        /// Zero means nothing bought and UpgradeCount means everything bought; both ends are
        /// accepted.
        /// </summary>
        public bool CanRestoreCount(int count) => configuration != null && count >= 0 && count <= configuration.UpgradeCount;

        public float ConfiguredRadius(int count)
        {
            // Starts from the campfire's current radius, not a base value, then adds the first
            // count upgrades. Example: current 5 with upgrades of +2 and +3 and count 2 gives 10.
            // Requires a non-null configuration.
            float radius = campfire.LightRadius;
            for (int index = 0; index < count; index++)
            {
                radius += configuration.GetUpgrade(index).AdditionalLightRadius;
            }

            return radius;
        }

        /// <summary>
        /// Restores the model of the last bought upgrade that has a model prefab, as live play shows
        /// it, and the count. It leaves health and light radius as they are. If no bought upgrade
        /// has a model prefab, the current model is kept.
        /// </summary>
        public void RestoreSavedCount(int count)
        {
            // Rejects the count before any model change, so a bad value leaves count and model
            // untouched.
            if (!CanRestoreCount(count))
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }

            if (count > 0)
            {
                CampfireUpgradeConfig.Upgrade savedUpgrade = configuration.GetUpgrade(count - 1);
                // An upgrade without a model prefab kept the model before it in live play.
                CampfireUpgradeConfig.Upgrade modelUpgrade = savedUpgrade;
                // Walks back from the saved upgrade to the nearest earlier one with a prefab.
                // Example: with count 3, index 2 without a prefab and index 1 with one, the model
                // of index 1 is used. If none has a prefab, the loop ends at index 0 with a null
                // prefab, passes the check below, and the model stays.
                for (int index = count - 2; index >= 0 && modelUpgrade != null && modelUpgrade.ModelPrefab == null; index--)
                {
                    modelUpgrade = configuration.GetUpgrade(index);
                }

                // && binds tighter than ||. A missing upgrade always fails (a missing saved one
                // leaves modelUpgrade null), while a prefab fails only when there is no visual or
                // SetModel refuses it.
                if (modelUpgrade == null || modelUpgrade.ModelPrefab != null &&
                    (visual == null || !visual.SetModel(modelUpgrade.ModelPrefab)))
                {
                    throw new InvalidOperationException("Не удалось восстановить модель уровня костра.");
                }
            }

            // Only the count is set here; health and radius are expected to come from their own
            // saved values.
            purchasedUpgradeCount = count;
            Changed?.Invoke();
        }

        public bool CanUpgrade(CurrencyWallet wallet, out string reason)
        {
            // Empty means allowed. Each branch below writes a non-empty message, and the result is
            // just whether the message is still empty.
            reason = string.Empty;
            // The tutorial's own reason is returned as is, ahead of every other check.
            if (TutorialController.Active != null && !TutorialController.Active.AllowFireUpgrade(this, out reason))
            {
                return false;
            }

            if (!DayNightCycle.BuildingManagementAllowed)
            {
                reason = "Улучшения доступны только днём.";
            }
            else if (isPurchasing)
            {
                reason = "Улучшение выполняется.";
            }
            else if (!isActiveAndEnabled || campfire == null || campfire.Health == null)
            {
                reason = "Костёр недоступен.";
            }
            else if (!campfire.IsBurning)
            {
                reason = "Погасший костёр нельзя улучшить.";
            }
            else if (configuration == null)
            {
                reason = "Не назначены настройки улучшений.";
            }
            else if (IsMaxLevel)
            {
                reason = "Достигнут максимальный уровень.";
            }
            else if (NextUpgrade == null || !NextUpgrade.IsValid || !AreResultingStatsValid())
            {
                reason = "Проверьте параметры следующего улучшения.";
            }
            else if (NextUpgrade.ModelPrefab != null && (visual == null || !visual.CanReplaceModel))
            {
                reason = "Не настроена замена модели костра.";
            }
            else if (wallet == null)
            {
                reason = "Кошелёк недоступен.";
            }
            else if (!wallet.CanAfford(NextUpgrade.Cost))
            {
                reason = "Недостаточно пепла.";
            }

            return reason.Length == 0;
        }

        public bool TryUpgrade(CurrencyWallet wallet, out string reason)
        {
            // Purchases change the wallet and stats, so outside play mode they are refused before
            // any check runs.
            if (!Application.IsPlaying(gameObject))
            {
                reason = "Покупка доступна во время игры.";
                return false;
            }

            if (!CanUpgrade(wallet, out reason))
            {
                return false;
            }

            // Captured before the count changes, because NextUpgrade reads the count.
            CampfireUpgradeConfig.Upgrade upgrade = NextUpgrade;
            isPurchasing = true;
            try
            {
                // TrySpend re-checks affordability itself, so a failed spend changes nothing.
                if (!wallet.TrySpend(upgrade.Cost))
                {
                    reason = "Недостаточно пепла.";
                    return false;
                }

                if (upgrade.ModelPrefab != null && !visual.SetModel(upgrade.ModelPrefab))
                {
                    // Refunds the spent cost when the model swap fails, so the wallet ends as it
                    // began and no stats change.
                    wallet.Add(upgrade.Cost);
                    reason = "Не удалось заменить модель костра.";
                    return false;
                }

                // Stats change only after payment and the model swap have both succeeded.
                campfire.Health.IncreaseMaxHealth(upgrade.AdditionalMaxHealth);
                campfire.SetLightRadius(campfire.LightRadius + upgrade.AdditionalLightRadius);
                purchasedUpgradeCount++;
            }
            finally
            {
                // Clears the guard on every exit, including the early returns and any exception.
                isPurchasing = false;
            }

            reason = string.Empty;
            // Raised after the guard is cleared, so handlers see a finished purchase.
            Changed?.Invoke();
            return true;
        }

        private bool AreResultingStatsValid()
        {
            // Sums can become infinite on overflow, or NaN if a value is already bad; either one
            // makes the next upgrade invalid.
            float newMaximum = campfire.Health.MaxHealth + NextUpgrade.AdditionalMaxHealth;
            float newRadius = campfire.LightRadius + NextUpgrade.AdditionalLightRadius;
            return !float.IsNaN(newMaximum) && !float.IsInfinity(newMaximum) &&
                   !float.IsNaN(newRadius) && !float.IsInfinity(newRadius);
        }

        /// <summary>
        /// Editor Reset fills the references. Passing true lets an inactive child visual be found
        /// too.
        /// </summary>
        private void Reset()
        {
            campfire = GetComponent<Campfire>();
            visual = GetComponentInChildren<CampfireVisual>(true);
        }
    }
}
