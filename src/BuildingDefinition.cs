/*
 * Describes a building that can be constructed: its role, display name, description, cost, icon
 * and the prefab that gets placed. The data is read through read-only properties. The definition
 * is usable only when it has a prefab and a positive cost.
 */
using UnityEngine;

namespace TheLastFort
{
    [CreateAssetMenu(menuName = "The Last Fort/Building", fileName = "Building")]
    public sealed class BuildingDefinition : ScriptableObject
    {
        public enum BuildingRole { None, Walls, Barracks, Tower }

        [SerializeField] private BuildingRole role;
        [SerializeField] private string displayName;
        [SerializeField, TextArea(2, 5)] private string description;
        [SerializeField, Min(1)] private int cost = 150;
        [SerializeField] private Sprite icon;
        [SerializeField, Tooltip("Префаб готовой постройки с точкой опоры в локальном нуле.")]
        private GameObject prefab;

        public BuildingRole Role => role;

        public string DisplayName => displayName;

        public string Description => description;

        public Sprite Icon => icon;

        public int Cost => cost;

        public GameObject Prefab => prefab;

        /// <summary>
        /// Cost has a Min(1) attribute, but this check still rejects values entered below it.
        /// </summary>
        public bool IsValid => prefab != null && cost > 0;
    }
}
