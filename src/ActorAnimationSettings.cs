/*
 * Holds the tunable numbers for fighter profiles and checks them. ActorAnimationSettings keeps the
 * procedural walk, idle, hit and death animation values. IsValid tests those values, and Validate
 * pulls them back into range. ActorConfiguration is an abstract ScriptableObject profile that owns
 * one such settings object. In the editor, its OnValidate clamps the animation values and bumps
 * Revision. At runtime, ApplyTo refuses an invalid profile. Otherwise it rescales Health, sizes a
 * CapsuleCollider from world-metre dimensions and hands the animation settings to a
 * SkeletonAnimation.
 */
using System;
using UnityEngine;

namespace TheLastFort
{
    /// <summary>
    /// Единые параметры процедурной анимации человека и скелета. Значения — локальные метры модели,
    /// кроме angle-параметров в градусах.
    /// </summary>
    [Serializable]
    public sealed class ActorAnimationSettings
    {
        [Header("Ходьба — темп от фактического перемещения")]
        [Tooltip("Расстояние за полный цикл шага в локальных метрах модели. Масштаб модели учитывается автоматически.")]
        [Min(0.1f), InspectorName("Длина цикла шага, локальные метры")] public float strideLength = 1.1f;
        /// <summary>
        /// The 0.5–0.8 range here is the same range that IsValid requires and that Validate clamps
        /// to.
        /// </summary>
        [Range(0.5f, 0.8f), InspectorName("Доля опоры шага")] public float stanceFraction = 0.55f;
        [Min(0f), InspectorName("Высота подъёма стопы")] public float footLift = 0.065f;
        [Min(0f), InspectorName("Приседание корпуса")] public float hipDrop = 0.065f;
        [Min(0f), InspectorName("Покачивание корпуса")] public float hipBob = 0.035f;
        /// <summary>
        /// Degrees. Validate clamps to the same 0–40 range, but IsValid only rejects negative or
        /// infinite values.
        /// </summary>
        [Range(0f, 40f), InspectorName("Размах рук")] public float armSwing = 18f;
        /// <summary>
        /// A 0–1 multiplier. Validate applies Clamp01 to it.
        /// </summary>
        [Range(0f, 1f), InspectorName("Размах руки с оружием")] public float swordArmSwing = 0.35f;
        /// <summary>
        /// The 0.1 floor here matches the Mathf.Max in Validate, so this value stays strictly
        /// positive.
        /// </summary>
        [Min(0.1f), InspectorName("Плавность переходов")] public float blendSpeed = 14f;

        [Header("Ожидание")]
        [InspectorName("Анимация ожидания")] public bool animateIdle = true;
        [Min(0.1f), InspectorName("Цикл ожидания, с")] public float idleCycleDuration = 3.2f;
        [Min(0f)] public float idleBreathingHeight = 0.006f;
        [Range(0f, 5f), InspectorName("Покачивание в ожидании")] public float idleBodySway = 1.2f;
        [Range(0f, 10f), InspectorName("Движение рук в ожидании")] public float idleArmSway = 2.5f;
        [Range(0f, 10f), InspectorName("Поворот головы в ожидании")] public float idleHeadTurn = 3f;
        [InspectorName("Разные фазы ожидания")] public bool desynchronizeIdle = true;

        [Header("Поза попадания — время задаёт цикл атаки")]
        [Range(-90f, 90f), InspectorName("Наклон руки при попадании")] public float impactArmPitch = -30f;
        /// <summary>
        /// Degrees. IsValid only requires this and impactArmPitch to be finite; Validate clamps
        /// them to their Range limits.
        /// </summary>
        [Range(-180f, 180f), InspectorName("Поворот кисти при попадании")] public float impactWristYaw = 90f;

        [Header("Смерть")]
        [Min(0.1f), InspectorName("Длительность падения, с")] public float fallDuration = 0.75f;
        [Min(0.1f), InspectorName("Минимальное время до удаления, с"), Tooltip("Персонаж удаляется не раньше окончания падения. Фактическое время — большее из этих двух значений.")]
        public float deathDuration = 1.1f;
        /// <summary>
        /// Local model metres, like the other height values in this class.
        /// </summary>
        [Min(0f), InspectorName("Высота корпуса после падения")] public float fallenHipHeight = 0.42f;

        /// <summary>
        /// NaN fails every check here, because any comparison with NaN is false. Upper limits are
        /// not enforced, so armSwing = 50 passes this check, while Validate would clamp it to 40.
        /// </summary>
        public bool IsValid =>
            Positive(strideLength) && Positive(blendSpeed) && Positive(idleCycleDuration) &&
            Positive(fallDuration) && Positive(deathDuration) &&
            stanceFraction >= 0.5f && stanceFraction <= 0.8f &&
            Nonnegative(footLift) && Nonnegative(hipDrop) && Nonnegative(hipBob) &&
            Nonnegative(armSwing) && Nonnegative(swordArmSwing) && Nonnegative(idleBreathingHeight) &&
            Nonnegative(idleBodySway) && Nonnegative(idleArmSway) && Nonnegative(idleHeadTurn) &&
            Nonnegative(fallenHipHeight) &&
            !float.IsNaN(impactArmPitch) && !float.IsInfinity(impactArmPitch) &&
            !float.IsNaN(impactWristYaw) && !float.IsInfinity(impactWristYaw);

        /// <summary>
        /// Rejects zero, negatives, NaN and +∞. It reuses Nonnegative for the infinity check.
        /// </summary>
        private static bool Positive(float value) => value > 0f && Nonnegative(value);
        private static bool Nonnegative(float value) => value >= 0f && !float.IsInfinity(value);

        /// <summary>Приводит значения к безопасным диапазонам.</summary>
        public void Validate()
        {
            // Each floor or clamp below repeats the Min or Range attribute on its field, so any
            // value entered past those limits is pulled back to them.
            strideLength = Mathf.Max(0.1f, strideLength);
            stanceFraction = Mathf.Clamp(stanceFraction, 0.5f, 0.8f);
            footLift = Mathf.Max(0f, footLift);
            hipDrop = Mathf.Max(0f, hipDrop);
            hipBob = Mathf.Max(0f, hipBob);
            armSwing = Mathf.Clamp(armSwing, 0f, 40f);
            swordArmSwing = Mathf.Clamp01(swordArmSwing);
            blendSpeed = Mathf.Max(0.1f, blendSpeed);
            idleCycleDuration = Mathf.Max(0.1f, idleCycleDuration);
            idleBreathingHeight = Mathf.Max(0f, idleBreathingHeight);
            idleBodySway = Mathf.Clamp(idleBodySway, 0f, 5f);
            idleArmSway = Mathf.Clamp(idleArmSway, 0f, 10f);
            idleHeadTurn = Mathf.Clamp(idleHeadTurn, 0f, 10f);
            impactArmPitch = Mathf.Clamp(impactArmPitch, -90f, 90f);
            impactWristYaw = Mathf.Clamp(impactWristYaw, -180f, 180f);
            fallDuration = Mathf.Max(0.1f, fallDuration);
            deathDuration = Mathf.Max(0.1f, deathDuration);
            fallenHipHeight = Mathf.Max(0f, fallenHipHeight);
        }
    }

    /// <summary>
    /// Общие параметры бойца. Компоненты применяют профиль при создании и после смены профиля.
    /// </summary>
    public abstract class ActorConfiguration : ScriptableObject
    {
        /// <summary>
        /// Appears in the error logged by ApplyTo when the profile fails validation.
        /// </summary>
        [InspectorName("Название")] public string displayName;
        [Header("Основные параметры"), Min(1f), InspectorName("Максимум HP")] public float maximumHealth = 60f;
        [Min(0f), InspectorName("Скорость, м/с")] public float movementSpeed = 2.5f;
        [Min(0f), InspectorName("Урон за попадание")] public float damage = 20f;
        [Min(0.1f), InspectorName("Полный цикл атаки, с")] public float attackInterval = 1.2f;
        /// <summary>
        /// Multiplied by attackInterval in AttackWindup. ValidationIssue rejects values outside
        /// 0.05–0.95 and NaN.
        /// </summary>
        [Range(0.05f, 0.95f), InspectorName("Момент попадания в цикле"), Tooltip("Доля полного цикла: 0.3 означает попадание на 30% цикла. Логика и анимация используют один таймер.")] public float attackImpactFraction = 0.3f;
        [Min(0.1f), InspectorName("Дальность атаки, м")] public float attackRange = 1.3f;
        [Min(0.1f), InspectorName("Дальность обнаружения, м")] public float detectionRange = 4f;

        [Header("Перемещение и габариты")]
        [Min(0.1f), Tooltip("Радиус тела в мировых метрах. Используется для разделения бойцов и физического коллайдера."), InspectorName("Радиус тела, м")] public float bodyRadius = 0.25f;
        /// <summary>
        /// ValidationIssue also requires this to be at least twice bodyRadius; for example, 1.85 ≥
        /// 0.5 with the defaults.
        /// </summary>
        [Min(0.2f), InspectorName("Высота тела, м")] public float bodyHeight = 1.85f;
        [Min(0.1f), InspectorName("Обновление пути, с")] public float repathInterval = 0.65f;
        [Range(0f, 2f), InspectorName("Сила разделения бойцов")] public float separationStrength = 0.85f;

        /// <summary>
        /// If this is null, the profile is invalid and ApplyTo refuses it.
        /// </summary>
        [InspectorName("Анимация")] public ActorAnimationSettings animation = new ActorAnimationSettings();

        /// <summary>
        /// Time from the start of an attack cycle to the hit. With the defaults, 1.2 × 0.3 = 0.36
        /// s.
        /// </summary>
        public float AttackWindup => attackInterval * attackImpactFraction;

        /// <summary>Увеличивается при каждом изменении профиля в инспекторе.</summary>
        public int Revision { get; private set; }

        /// <summary>
        /// Clamps the nested animation values, then increments Revision so components holding this
        /// profile can see that it changed. Revision is a property, not a serialized field, so it
        /// counts from zero after each load.
        /// </summary>
        protected virtual void OnValidate()
        {
            if (animation != null) animation.Validate();
            Revision++;
        }

        /// <summary>
        /// Применяет полный профиль. HP восстанавливается полностью при fullHealth, иначе при смене
        /// максимума сохраняется прежняя доля здоровья.
        /// </summary>
        public bool ApplyTo(Health health, CapsuleCollider body, SkeletonAnimation visual, bool ranged, bool fullHealth)
        {
            // An invalid profile leaves health and the collider untouched, passes null settings to
            // the visual and returns false.
            if (!IsValid)
            {
                Debug.LogError("Проверьте профиль «" + displayName + "»: " + ValidationIssue, health);
                if (visual != null) visual.Configure(null, ranged);
                return false;
            }
            // With fullHealth, both maximum and current health are set to maximumHealth. Otherwise
            // health is rescaled only when the maximum differs, keeping the same fraction: 30/60
            // becomes 50/100.
            if (fullHealth) health.RestoreSavedState(maximumHealth, maximumHealth);
            else if (health.MaxHealth != maximumHealth) RestoreHealth(health, health.MaxHealth, health.CurrentHealth);
            // The collider is sized even when no visual is supplied.
            ConfigureBody(body);
            if (visual != null) visual.Configure(animation, ranged);
            return true;
        }

        /// <summary>
        /// Checks run in group order, and the first failing group decides the message; an empty
        /// string means valid. NaN in attackImpactFraction needs its own test because the range
        /// comparisons are false for NaN. Subclasses can override this to add their own checks.
        /// </summary>
        public virtual string ValidationIssue =>
            !Positive(maximumHealth) || !Nonnegative(movementSpeed) || !Nonnegative(damage) ? "Проверьте HP, скорость и урон." :
            !Positive(attackInterval) || attackInterval < 0.1f || attackImpactFraction < 0.05f || attackImpactFraction > 0.95f || float.IsNaN(attackImpactFraction) ? "Проверьте длительность и момент попадания атаки." :
            !Positive(attackRange) || !Positive(detectionRange) ? "Проверьте дальности атаки и обнаружения." :
            !Positive(bodyRadius) || !Positive(bodyHeight) || bodyHeight < bodyRadius * 2f || !Positive(repathInterval) || !Nonnegative(separationStrength) ? "Проверьте габариты и перемещение." :
            animation == null || !animation.IsValid ? "Проверьте настройки анимации." :
            string.Empty;

        /// <summary>
        /// Validity is defined only by ValidationIssue returning an empty string, so an override of
        /// ValidationIssue also changes this result.
        /// </summary>
        public bool IsValid => ValidationIssue.Length == 0;

        /// <summary>
        /// Converts world-metre radius and height into the collider's local units by dividing by
        /// lossyScale. The radius uses the larger of |x| and |z|, and the 0.0001 floor avoids
        /// dividing by zero. Example: at scale 2, a 0.25 m radius becomes 0.125 and a 1.85 m height
        /// becomes 0.925.
        /// </summary>
        public void ConfigureBody(CapsuleCollider body)
        {
            if (body == null) return;
            Vector3 scale = body.transform.lossyScale;
            float horizontalScale = Mathf.Max(0.0001f, Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)));
            float radius = bodyRadius / horizontalScale;
            float verticalScale = Mathf.Max(0.0001f, Mathf.Abs(scale.y));
            float height = bodyHeight / verticalScale;
            body.height = height;
            body.radius = radius;
            body.height = height;
            // Keeps the centre's x and z, and raises y to half the local height.
            body.center = new Vector3(body.center.x, body.height * 0.5f, body.center.z);
        }

        /// <summary>
        /// Keeps the saved health fraction, clamped to 0–1. Example: 40/80 with maximumHealth 60
        /// gives 30. A saved maximum of zero or less restores zero health.
        /// </summary>
        public void RestoreHealth(Health health, float savedMaximum, float savedCurrent)
        {
            float fraction = savedMaximum > 0f ? Mathf.Clamp01(savedCurrent / savedMaximum) : 0f;
            health.RestoreSavedState(maximumHealth, maximumHealth * fraction);
        }

        /// <summary>
        /// NaN fails both helpers, because comparisons with NaN are false.
        /// </summary>
        protected static bool Positive(float value) => value > 0f && !float.IsInfinity(value);
        protected static bool Nonnegative(float value) => value >= 0f && !float.IsInfinity(value);
    }
}
