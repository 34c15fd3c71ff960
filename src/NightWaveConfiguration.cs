/*
 * Describes what attacks the camp each night: a list of nights, each a list of waves, where a wave
 * sets how many enemies of each kind appear, where they spawn around the campfire and from which
 * directions. GetNight turns a 1-based day number into a night entry, falling back to the last
 * night when repetition is on, and the prefab for each enemy kind comes from GetEnemyPrefab. Enemy
 * health and damage multipliers grow linearly with the day. Night and Wave each expose
 * TryValidate, which reports the first problem as a message and returns false; IsValid runs the
 * same check without the message.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheLastFort
{
    [CreateAssetMenu(
        menuName = "The Last Fort/Night Waves",
        fileName = "NightWaves")]
    public sealed class NightWaveConfiguration : ScriptableObject
    {
        /// <summary>
        /// The flag bits are not in compass order: the four main sides use bits 0 to 3 (North,
        /// East, South, West) and the diagonals use bits 4 to 7 (NorthEast, SouthEast, SouthWest,
        /// NorthWest). DirectionMask depends on exactly this layout, and Unity stores enum values
        /// as integers, so changing a bit changes the meaning of existing assets.
        /// </summary>
        [System.Flags]
        public enum SpawnSides
        {
            [InspectorName("Не выбрано")] None = 0,
            [InspectorName("Север (+Z)")] North = 1 << 0,
            [InspectorName("Запад (−X)")] West = 1 << 3,
            [InspectorName("Восток (+X)")] East = 1 << 1,
            [InspectorName("Юг (−Z)")] South = 1 << 2,
            [InspectorName("Северо-запад (−X, +Z)")] NorthWest = 1 << 7,
            [InspectorName("Северо-восток (+X, +Z)")] NorthEast = 1 << 4,
            [InspectorName("Юго-запад (−X, −Z)")] SouthWest = 1 << 6,
            [InspectorName("Юго-восток (+X, −Z)")] SouthEast = 1 << 5,
            [InspectorName("Все восемь направлений")] All = North | West | East | South | NorthWest | NorthEast | SouthWest | SouthEast
        }

        public enum SpawnMode
        {
            [InspectorName("Выбранные стороны")] SelectedSides,
            [InspectorName("Случайная сторона для всей волны")] RandomSide,
            [InspectorName("Со всех сторон")] AllSides
        }

        [Serializable]
        public sealed class Wave
        {
            [SerializeField]
            [Min(0)]
            [InspectorName("Обычные")]
            [Tooltip("Количество обычных скелетов во всей волне.")]
            private int regularCount = 4;

            [SerializeField]
            [Min(0)]
            [InspectorName("Разрушители")]
            private int siegeCount;

            [SerializeField]
            [Min(0)]
            [InspectorName("Быстрые")]
            private int fastCount;

            [SerializeField]
            [Min(0)]
            [InspectorName("Громилы")]
            private int heavyCount;

            [SerializeField]
            [Min(0.1f)]
            [Tooltip("Расстояние между врагами при одновременном появлении волны, в метрах.")]
            private float spawnSpacing = 0.9f;

            [SerializeField]
            [Min(0f)]
            [Tooltip("Пауза перед волной. Следующая волна ждёт уничтожения предыдущей.")]
            private float delayBefore = 3f;

            [SerializeField]
            [InspectorName("Стороны нападения")]
            [Tooltip("Для режима «Выбранные стороны». Волна появляется одновременно со всех отмеченных сторон. Общее число врагов делится поровну; разница не больше одного.")]
            private SpawnSides sides = SpawnSides.North;

            [SerializeField]
            [InspectorName("Режим направлений")]
            private SpawnMode spawnMode = SpawnMode.SelectedSides;

            public int SiegeCount { get { return siegeCount; } }
            public int FastCount { get { return fastCount; } }
            public int HeavyCount { get { return heavyCount; } }
            public int RegularCount { get { return regularCount; } }
            public int EnemyCount { get { return regularCount + siegeCount + fastCount + heavyCount; } }
            public float SpawnSpacing { get { return spawnSpacing; } }
            public float DelayBefore { get { return delayBefore; } }
            public SpawnMode Mode { get { return spawnMode; } }
            /// <summary>
            /// Counts set bits among the eight known directions only, so flags outside All never
            /// add to the count.
            /// </summary>
            public int SelectedDirectionCount { get { int count = 0; for (int i = 0; i < 8; i++) { if (((int)sides & DirectionMask(i)) != 0) count++; } return count; } }
            /// <summary>
            /// Walks the directions clockwise from north and returns the angle of the index-th
            /// selected one in 45-degree steps. Example: with North, South and West selected, index
            /// 0 gives 0, index 1 gives 180, index 2 gives 270, and index 3 throws.
            /// </summary>
            public float GetSelectedDirectionAngle(int index)
            { for (int i = 0; i < 8; i++) { if (((int)sides & DirectionMask(i)) != 0) { if (index-- == 0) return i * 45f; } } throw new ArgumentOutOfRangeException(nameof(index)); }
            /// <summary>
            /// Maps a direction index from 0 to 7 (N, NE, E, SE, S, SW, W, NW) to its flag: even
            /// indices take bits 0 to 3, odd ones bits 4 to 7. Example: index 3 gives 1 &lt;&lt; 5,
            /// SouthEast; index 6 gives 1 &lt;&lt; 3, West.
            /// </summary>
            private static int DirectionMask(int index)
            { return 1 << (index % 2 == 0 ? index / 2 : 4 + index / 2); }

            [SerializeField]
            [Min(0.5f)]
            [Tooltip("Расстояние от костра до точки появления, в метрах.")]
            private float spawnDistance = 56f;

            [SerializeField]
            [Min(0.1f)]
            [Tooltip("Глубина группы: противники появляются на разном расстоянии от лагеря, одновременно.")]
            private float spawnDepth = 8f;

            [SerializeField]
            [Range(0f, 180f)]
            [Tooltip("Максимальная ширина группы в градусах. Если враги не помещаются, добавляются ряды дальше от костра.")]
            private float sectorWidth = 35f;

            public float SpawnDistance { get { return spawnDistance; } }
            public float SpawnDepth { get { return spawnDepth; } }
            public float SectorWidth { get { return sectorWidth; } }

            public bool IsValid { get { string ignored; return TryValidate(out ignored); } }

            public bool TryValidate(out string reason)
            {
                reason = string.Empty;
                // The sum is taken as a long because EnemyCount adds the four counts as int and
                // would wrap; totals above int.MaxValue are rejected below.
                long total = (long)regularCount + siegeCount + fastCount + heavyCount;
                // The checks run as one chain, so only the first failing rule is reported.
                if (regularCount < 0 || siegeCount < 0 || fastCount < 0 || heavyCount < 0)
                    reason = "Количество врагов каждого типа не может быть отрицательным.";
                else if (total == 0L) reason = "Добавьте хотя бы одного врага в волну.";
                else if (total > int.MaxValue)
                    reason = "Суммарное количество врагов превышает допустимое целое число.";
                else if (spawnSpacing < 0.1f || !Positive(spawnSpacing))
                    reason = "Расстояние между врагами должно быть не меньше 0,1 м.";
                else if (!Positive(spawnDistance) || !Positive(spawnDepth))
                    reason = "Расстояние появления и глубина группы должны быть больше нуля.";
                else if (delayBefore < 0f || Single.IsNaN(delayBefore) || Single.IsInfinity(delayBefore))
                    reason = "Пауза перед волной должна быть неотрицательной.";
                else if (!(sectorWidth >= 0f) || !(sectorWidth <= 180f)) reason = "Ширина группы должна быть от 0 до 180 градусов.";
                else if (!Enum.IsDefined(typeof(SpawnMode), spawnMode)) reason = "Выберите режим направлений.";
                else if (spawnMode == SpawnMode.SelectedSides && SelectedDirectionCount == 0) reason = "Выберите хотя бы одну сторону нападения.";
                else if (spawnMode == SpawnMode.SelectedSides && (sides & ~SpawnSides.All) != 0) reason = "В направлениях нападения есть неизвестные флаги.";
                return reason.Length == 0;
            }

            private static bool Positive(float value)
            {
                return value > 0f && !Single.IsNaN(value) && !Single.IsInfinity(value);
            }
        }

        [Serializable]
        public sealed class Night
        {
            [SerializeField]
            [Tooltip("Размер списка задаёт количество волн этой ночи.")]
            private List<Wave> waves = new List<Wave>();

            /// <summary>
            /// A null list counts as zero waves, and GetWave returns null for any index outside the
            /// list instead of throwing.
            /// </summary>
            public int WaveCount { get { return waves == null ? 0 : waves.Count; } }
            public Wave GetWave(int index)
            {
                return index < 0 || index >= WaveCount ? null : waves[index];
            }

            public bool IsValid { get { string ignored; return TryValidate(out ignored); } }

            public bool TryValidate(out string reason)
            {
                reason = string.Empty;
                // An empty night keeps this message, because the loop below then has nothing to
                // check.
                if (WaveCount == 0) reason = "Добавьте хотя бы одну волну.";
                for (int index = 0; index < WaveCount; index++)
                {
                    // Preset so that a null wave still gets a message; for a real wave TryValidate
                    // overwrites it. Only the first bad wave is reported, numbered from 1 in the
                    // message.
                    string waveReason = "Не заданы настройки волны.";
                    if (waves[index] == null || !waves[index].TryValidate(out waveReason))
                    {
                        reason = "Волна " + (index + 1) + ": " + waveReason;
                        break;
                    }
                }
                return reason.Length == 0;
            }
        }

        [Header("Enemy Prefabs")]
        [SerializeField] private SkeletonAttacker enemyPrefab;
        [SerializeField] private SkeletonAttacker siegePrefab;
        [SerializeField] private SkeletonAttacker fastPrefab;
        [SerializeField] private SkeletonAttacker heavyPrefab;

        /// <summary>
        /// Unknown kinds return null, as does any prefab field left unassigned.
        /// </summary>
        public SkeletonAttacker GetEnemyPrefab(EnemyKind kind)
        {
            switch (kind)
            {
                case EnemyKind.Skeleton: return enemyPrefab;
                case EnemyKind.Siege: return siegePrefab;
                case EnemyKind.Fast: return fastPrefab;
                case EnemyKind.Heavy: return heavyPrefab;
                default: return null;
            }
        }

        [SerializeField]
        [Tooltip("Отдельные настройки для ночей 1, 2 и далее.")]
        private List<Night> nights = new List<Night>();

        [SerializeField]
        [Tooltip("После последней настроенной ночи повторять её волны в следующие дни.")]
        private bool repeatLastNight = true;

        [SerializeField]
        [Min(0)]
        [Tooltip("Победа после этой ночи. 0 — бесконечная оборона без сюжетной цели. Повтор волн настраивается отдельно.")]
        private int victoryAfterNight;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Прибавка к HP врагов за каждую ночь после первой. Ночь 1 = ×1, ночь 5 при 0.12 = ×1.48.")]
        private float healthScalePerNight = 0.12f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Прибавка к урону врагов за каждую ночь после первой.")]
        private float damageScalePerNight = 0.05f;

        public int VictoryAfterNight { get { return victoryAfterNight; } }
        public int NightCount { get { return nights.Count; } }

        public float HealthMultiplier(int dayNumber)
        {
            // Day numbers of 1 or less give ×1 because of the Max, so a zero or negative day never
            // shrinks enemies.
            return 1f + Mathf.Max(0, dayNumber - 1) * healthScalePerNight;
        }

        public float DamageMultiplier(int dayNumber)
        {
            // Example: day 3 with the default 0.05 gives 1 + 2 × 0.05 = 1.1.
            return 1f + Mathf.Max(0, dayNumber - 1) * damageScalePerNight;
        }

        public Night GetNight(int dayNumber)
        {
            // Days are 1-based, so day 1 reads nights[0]. Past the end of the list, the last night
            // is reused when repeatLastNight is on and null is returned otherwise; with three
            // nights, day 5 returns nights[2] or null. Day 0 or less, or an empty list, also gives
            // null.
            int nightIndex = dayNumber - 1;
            if (nightIndex < 0 || nights.Count == 0) return null;
            if (nightIndex >= nights.Count)
                return repeatLastNight ? nights[nights.Count - 1] : null;

            return nights[nightIndex];
        }
    }
}
