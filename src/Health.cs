/*
 * Tracks hit points for one object and announces every change through C# events and a serialized
 * UnityEvent. Setup is lazy: Initialize fills current health from the maximum once, and Awake plus
 * each mutating method call it, so damage or healing applied before Awake still starts from a full
 * bar. Once health reaches zero, damage, healing and maximum increases are ignored; only
 * RestoreFullHealth or RestoreSavedState bring the object back.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace TheLastFort
{
    [DisallowMultipleComponent]
    public sealed class Health : MonoBehaviour
    {
        [SerializeField]
        [Min(1f)]
        [Tooltip("Стартовое HP для объектов без профиля. У бойцов и врагов максимум задаёт профиль, у построек — BuildingUpgrades.")]
        private float maxHealth = 100f;

        [SerializeField]
        private UnityEvent onDied = new UnityEvent();

        private float currentHealth;
        private bool initialized;

        public float MaxHealth { get { return maxHealth; } }
        public float CurrentHealth { get { return initialized ? currentHealth : maxHealth; } }
        public float NormalizedHealth { get { return CurrentHealth / maxHealth; } }
        public bool IsAlive { get { return CurrentHealth > 0f; } }

        public event Action<float, float> Changed;
        public event Action Died;
        public event Action<float> Damaged;

        private void Awake()
        {
            Initialize();
        }

        public void TakeDamage(float amount)
        {
            Initialize();
            if (!IsAlive || !IsPositiveFinite(amount)) return;

            // Damage is capped at what remains: with 30 HP left, a 50-point hit applies 30, leaves
            // 0 and reports 30 through Damaged.
            float applied = Mathf.Min(currentHealth, amount);
            currentHealth -= applied;
            // Because dead objects return early above, Died and onDied fire only on the hit that
            // crosses zero, and they fire after Damaged and Changed.
            bool diedNow = !IsAlive;

            Damaged?.Invoke(applied);
            Changed?.Invoke(currentHealth, maxHealth);

            if (diedNow)
            {
                Died?.Invoke();
                onDied.Invoke();
            }
        }

        public void Heal(float amount)
        {
            Initialize();
            if (!IsAlive || !IsPositiveFinite(amount)) return;

            // Healing is clamped to the maximum, and SetCurrentHealth raises Changed only when the
            // value actually moves, so healing a full object raises nothing.
            SetCurrentHealth(Mathf.Min(maxHealth, currentHealth + amount));
        }

        public void RestoreFullHealth()
        {
            Initialize();
            // There is no IsAlive check here, so this also revives a dead object.
            SetCurrentHealth(maxHealth);
        }

        /// <summary>
        /// Загружает сохранённые текущий и максимальный показатели.
        /// </summary>
        public void RestoreSavedState(float maximum, float current)
        {
            // Arguments are checked before any field changes; current may be 0, which loads the
            // object dead, and Changed fires even if nothing differs.
            if (!IsPositiveFinite(maximum) || float.IsNaN(current) ||
                float.IsInfinity(current) || current < 0f || current > maximum)
                throw new ArgumentOutOfRangeException(nameof(current));
            maxHealth = maximum;
            currentHealth = current;
            initialized = true;
            Changed?.Invoke(currentHealth, maxHealth);
        }

        /// <summary>
        /// Увеличивает максимум еще живого объекта без полного ремонта.
        /// Текущий запас увеличивается только на добавленную величину:
        /// повреждения не исчезают.
        /// </summary>
        public bool IncreaseMaxHealth(float amount)
        {
            Initialize();
            // The sum is checked too, so an increase that would overflow to infinity is refused
            // with false. Example: max 100, current 60, amount 50 gives max 150 and current 110.
            if (!IsAlive || !IsPositiveFinite(amount) ||
                !IsPositiveFinite(maxHealth + amount)) return false;
            maxHealth += amount;
            currentHealth = Mathf.Min(maxHealth, currentHealth + amount);
            Changed?.Invoke(currentHealth, maxHealth);
            return true;
        }

        private void Initialize()
        {
            if (initialized) return;
            // Zero, negative, NaN or infinite maxima fall back to 1, and positive values under 1
            // are raised to 1.
            maxHealth = IsPositiveFinite(maxHealth)
                ? Mathf.Max(1f, maxHealth) : 1f;
            currentHealth = maxHealth;
            initialized = true;
        }

        private void SetCurrentHealth(float value)
        {
            if (currentHealth == value) return;
            currentHealth = value;
            Changed?.Invoke(currentHealth, maxHealth);
        }

        private static bool IsPositiveFinite(float value)
        {
            return value > 0f && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private void OnValidate()
        {
            maxHealth = IsPositiveFinite(maxHealth)
                ? Mathf.Max(1f, maxHealth) : 1f;
            // Editor changes to the maximum pull already-initialized current health into the new
            // range.
            if (initialized)
                SetCurrentHealth(Mathf.Clamp(currentHealth, 0f, maxHealth));
        }
    }
}
