/*
 * Holds an ordered asset list of campfire upgrades, each with a cost, health and light-radius
 * bonuses, and an optional replacement model.
 */
using UnityEngine;
namespace TheLastFort
{
    [CreateAssetMenu(menuName="The Last Fort/Campfire Upgrades",fileName="CampfireUpgrades")]
    public sealed class CampfireUpgradeConfig : ScriptableObject
    {
        [System.Serializable]
        public sealed class Upgrade
        {
            [SerializeField]private string title;
            [SerializeField,TextArea(2,5)]private string description;
            [SerializeField,Min(1)]private int cost=100;
            [SerializeField,Min(.1f),Tooltip("Прибавка к максимальному и текущему HP. Ранее полученный урон сохраняется.")]private float additionalMaxHealth=50f;
            [SerializeField,Min(.1f)]private float additionalLightRadius=1f;
            [SerializeField,Tooltip("Необязательно. Новый визуальный префаб этого уровня. Пусто — сохранить текущую модель.")]private GameObject modelPrefab;
            public string Title=>title;public string Description=>description;public int Cost=>cost;
            public float AdditionalMaxHealth=>additionalMaxHealth;public float AdditionalLightRadius=>additionalLightRadius;
            public GameObject ModelPrefab=>modelPrefab;
            /// <summary>
            /// Only the cost and the two bonuses are checked; the title, description and model may
            /// be empty.
            /// </summary>
            public bool IsValid=>cost>0&&IsPositiveFinite(additionalMaxHealth)&&IsPositiveFinite(additionalLightRadius);
            private static bool IsPositiveFinite(float value)=>value>0f&&!float.IsNaN(value)&&!float.IsInfinity(value);
        }
        [SerializeField] private System.Collections.Generic.List<Upgrade> upgrades=new System.Collections.Generic.List<Upgrade>();
        public int UpgradeCount=>upgrades.Count;
        /// <summary>
        /// An out-of-range index returns null rather than throwing; for example, an index equal to
        /// UpgradeCount gives null.
        /// </summary>
        public Upgrade GetUpgrade(int index)=>index<0||index>=upgrades.Count?null:upgrades[index];
    }
}
