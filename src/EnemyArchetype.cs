/*
 * Holds the tuning for one enemy type as an asset, extending the shared actor settings with
 * enemy-only values: kill reward, darkness bonus, reach to the campfire, towers and walls,
 * per-individual randomness and crowd spacing. The read-only properties expose both these fields
 * and inherited ones (movementSpeed, attackInterval, damage, attackRange, detectionRange,
 * separationStrength, repathInterval) under enemy-facing names, so callers read everything from
 * one surface. ValidationIssue yields an empty string when the asset is usable and otherwise the
 * first problem found, running the inherited checks before the enemy-specific ones.
 */
using System;
using UnityEngine;

namespace TheLastFort
{
    [CreateAssetMenu(
        menuName = "The Last Fort/Units/Enemy Profile",
        fileName = "EnemyProfile")]
    public sealed class EnemyArchetype : ActorConfiguration
    {
        [InspectorName("Тип врага")]
        public EnemyKind kind;

        [InspectorName("Осадное поведение")]
        [Tooltip("Угол стены со стороны подхода → башня этого угла → костёр. Не отвлекается на воинов и соседние секции.")]
        public bool canAttackWalls;

        [Min(0)]
        [InspectorName("Пепел за убийство")]
        public int killReward = 10;

        [Min(1f)]
        [InspectorName("Множитель урона в темноте")]
        [Tooltip("Ночью вне освещённой области костра. Применяется в момент попадания ко всем целям, включая стены.")]
        public float darknessDamageMultiplier = 1.5f;

        [Header("Цели")]
        [Min(0.1f)]
        [InspectorName("Дальность удара по костру, м")]
        public float campfireAttackDistance = 1.8f;

        [Min(0.1f)]
        [Tooltip("Для обычных врагов: радиус агро на сторожевые вышки. Казармы и прочие постройки игнорируются. Разрушитель заранее выбирает башню на стороне подхода.")]
        [InspectorName("Обнаружение вышек, м")]
        public float buildingDetectionRange = 5f;

        [Min(0.1f)]
        [InspectorName("Дальность удара по постройке, м")]
        public float buildingAttackReach = 1.2f;

        [Min(0f)]
        [InspectorName("Осадный урон стенам и башням")]
        public float siegeDamage = 40f;

        [Min(0.1f)]
        [InspectorName("Дальность удара по стене, м")]
        public float wallAttackReach = 1f;

        [Header("Различия между бойцами одного типа")]
        [Range(0f, 0.4f)]
        [Tooltip("Доля разброса базовой скорости: 0.12 означает ±12%. 0 — одинаковая скорость всех врагов типа.")]
        [InspectorName("Разброс скорости")]
        public float movementSpeedVariation = 0.12f;

        [Range(0f, 0.4f)]
        [Tooltip("Доля разброса полного цикла атаки. Визуальная анимация и момент попадания масштабируются вместе с циклом.")]
        [InspectorName("Разброс интервала атаки")]
        public float attackIntervalVariation = 0.18f;

        [Min(0f)]
        [Tooltip("Случайная задержка перед первым замахом. 0 — атаковать сразу после подхода.")]
        [InspectorName("Задержка первой атаки, до секунд")]
        public float maximumFirstAttackDelay = 0.9f;

        [Min(0.1f)]
        [InspectorName("Расстояние между врагами, м")]
        public float enemySpacing = 0.8f;

        /// <summary>
        /// Serialized but hidden from the inspector, so values already stored in an asset are kept;
        /// nothing in this class applies them, and they are exposed only through the read-only
        /// Legacy properties below.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private float movementMultiplier = 1f;

        [SerializeField]
        [HideInInspector]
        private float attackIntervalMultiplier = 1f;

        public float LegacyMovementMultiplier { get { return movementMultiplier; } }
        public float LegacyIntervalMultiplier { get { return attackIntervalMultiplier; } }

        public float MovementSpeed { get { return movementSpeed; } }
        public float AttackInterval { get { return attackInterval; } }
        public float DamagePerHit { get { return damage; } }
        /// <summary>
        /// These are two different reaches: AttackDistance is the campfire reach declared here,
        /// while SoldierAttackDistance comes from the inherited attackRange.
        /// </summary>
        public float AttackDistance { get { return campfireAttackDistance; } }
        public float SoldierAttackDistance { get { return attackRange; } }
        public float SoldierDetectionRange { get { return detectionRange; } }
        public float BuildingDetectionRange { get { return buildingDetectionRange; } }
        public float BuildingAttackReach { get { return buildingAttackReach; } }
        public float MovementSpeedVariation { get { return movementSpeedVariation; } }
        public float AttackIntervalVariation { get { return attackIntervalVariation; } }
        public float MaximumFirstAttackDelay { get { return maximumFirstAttackDelay; } }
        public float EnemySpacing { get { return enemySpacing; } }
        public float SeparationStrength { get { return separationStrength; } }
        public float EnemyRepathInterval { get { return repathInterval; } }

        public override string ValidationIssue
        {
            get
            {
                // An empty string means valid; any message from the base checks is returned as is,
                // so the enemy checks below only report once the shared values pass.
                string common = base.ValidationIssue;
                if (common.Length > 0) return common;
                // Values below 1 are rejected so darkness can only raise damage; 1 means no bonus,
                // and a value such as 0.8 fails here.
                if (!Positive(darknessDamageMultiplier) || darknessDamageMultiplier < 1f)
                    return "Множитель урона в темноте должен быть не меньше 1.";
                // Enum.IsDefined rejects kind values that match no declared EnemyKind member, such
                // as an integer written into the asset outside the enum.
                if (!Enum.IsDefined(typeof(EnemyKind), kind) || killReward < 0)
                    return "Проверьте тип врага и награду.";
                if (!Positive(campfireAttackDistance) ||
                    !Positive(buildingDetectionRange) || !Positive(buildingAttackReach))
                    return "Проверьте дальности взаимодействия с постройками.";
                // Siege damage and wall reach are checked only for wall attackers; other enemies
                // may hold any values in those fields.
                if (canAttackWalls &&
                    (!Nonnegative(siegeDamage) || !Positive(wallAttackReach)))
                    return "Проверьте атаку стен.";
                // The Range and Min attributes only restrict inspector editing, so values set from
                // code or in the asset text are bounded again here, including the 0.4 ceiling on
                // both variations.
                if (!Nonnegative(maximumFirstAttackDelay) || !Positive(enemySpacing) ||
                    !Nonnegative(movementSpeedVariation) || movementSpeedVariation > 0.4f ||
                    !Nonnegative(attackIntervalVariation) || attackIntervalVariation > 0.4f)
                    return "Проверьте случайный разброс параметров и расстояние между врагами.";
                return string.Empty;
            }
        }
    }
}
