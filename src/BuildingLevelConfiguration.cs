/*
 * Stores an ordered list of upgrade levels for a building as a ScriptableObject asset. Each Level
 * holds cost, prerequisites and stats for walls, barracks and towers. Get returns null for an
 * index outside the list.
 */
using System;
using UnityEngine;

namespace TheLastFort
{
    /// <summary>Данные уровней улучшения постройки.</summary>
    [CreateAssetMenu(menuName = "The Last Fort/Building Levels", fileName = "BuildingLevels")]
    public sealed class BuildingLevelConfiguration : ScriptableObject
    {
        /// <summary>
        /// A single record covers every building role. Barracks reads maximumSquads,
        /// recruitmentDiscount and bonusSquadSize, and the other fields apply to other roles.
        /// </summary>
        [Serializable]
        public sealed class Level
        {
            public string title;
            [TextArea] public string description;
            [Min(0), Tooltip("Цена улучшения на этот уровень. Цена первоначальной постройки задаётся в BuildingDefinition.")]
            public int cost;
            [Min(0), Tooltip("0 — без требования к стенам.")]
            public int requiredWallLevel;
            [Min(0), Tooltip("0 — без требования к казармам.")]
            public int requiredBarracksLevel;
            [Min(0), Tooltip("Для казарм. 0 — лимит из компонента Barracks.")]
            public int maximumSquads;
            [Range(0f,.5f), Tooltip("Для казарм: скидка на найм (0.25 = −25%).")]
            public float recruitmentDiscount;
            [Min(0), Tooltip("Для казарм: дополнительные бойцы в каждом новом отряде.")]
            public int bonusSquadSize;
            [Min(1), Tooltip("Костёр для улучшения на этот уровень. Начальные условия строительства задаются в ячейке.")]
            public int campfireLevel = 2;
            [Min(1)] public float maximumHealth = 100f;
            [Min(.1f)] public float wallHeight = 2.2f;
            [Min(.1f)] public float wallThickness = .45f;
            [Min(.1f)] public float attackRange = 24f;
            [Min(.1f)] public float damage = 20f;
            [Min(.1f)] public float attackInterval = 1.5f;
            [Min(0), Tooltip("Высота стоп лучника на площадке башни.")] public float archerHeight = 2.18f;
            [Min(.1f)] public float buildingHeight = 3f;
        }

        /// <summary>
        /// Starts as an empty array rather than null, so Count is 0 for a fresh asset.
        /// </summary>
        [SerializeField] private Level[] levels = Array.Empty<Level>();

        public int Count => levels.Length;

        /// <summary>
        /// Callers must handle the null returned for an index outside the list.
        /// </summary>
        public Level Get(int index)
        {
            return index < 0 || index >= levels.Length ? null : levels[index];
        }
    }
}
