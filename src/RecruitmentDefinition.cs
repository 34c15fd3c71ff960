/*
 * Describes one squad type the player can recruit: its identity and text, squad size, cost,
 * required barracks level, spacing and the prefabs to spawn. IsValid accepts the asset only when
 * typeId is set, both prefabs are assigned, the soldier's configuration is valid, and both prefabs
 * carry the same typeId.
 */
using UnityEngine;

namespace TheLastFort
{
    [CreateAssetMenu(
        menuName = "The Last Fort/Squad Recruitment",
        fileName = "Recruitment")]
    public sealed class RecruitmentDefinition : ScriptableObject
    {
        public string typeId = "swords";

        public string displayName = "Мечники";

        [TextArea]
        public string description;

        [Min(1f)]
        public int size = 3;

        [Min(1f)]
        public int cost = 150;

        [Min(1f)]
        public int barracksLevel = 1;

        [Min(0.5f)]
        public float spacing = 0.9f;

        public SoldierUnit soldierPrefab;
        public SoldierSquad squadPrefab;

        public bool IsValid
        {
            get
            {
                // The null checks come first because && stops at the first false, which keeps
                // Configuration from being read on a missing prefab.
                return !string.IsNullOrEmpty(typeId) &&
                    soldierPrefab != null &&
                    squadPrefab != null &&
                    soldierPrefab.Configuration != null &&
                    soldierPrefab.Configuration.IsValid &&
                    soldierPrefab.Configuration.typeId == typeId &&
                    squadPrefab.UnitTypeId == typeId &&
                    size > 0 &&
                    cost > 0;
            }
        }
    }
}
