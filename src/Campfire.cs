/*
 * Models the defended campfire, whose lit circle shrinks in steps as its health falls. A step's
 * size comes from CampfireDefenseSettings.DamagePerHit, and FireStage and MaxFireStage are current
 * and maximum health rounded up to whole steps. For example, with 100 max health, 20 HP per step
 * and 45 current, the stage is 3 of 5 and a 6 m radius becomes 3.6 m. ContainsPoint tests only
 * horizontal distance, and a campfire that is not burning lights nothing.
 */
using UnityEngine;
namespace TheLastFort
{
    /// <summary>
    /// Центральная цель обороны.
    /// </summary>
    [DisallowMultipleComponent, RequireComponent(typeof(Health))]
    public sealed class Campfire : MonoBehaviour
    {
        [SerializeField,Tooltip("Здоровье защищаемого костра.")] private Health health;
        [SerializeField,Min(0.1f),Tooltip("Радиус освещённого круга при полном здоровье в мировых метрах на плоскости XZ.")] private float lightRadius=6f;
        [SerializeField] private CampfireDefenseSettings defenseSettings;

        public Health Health => health;
        public float LightRadius => lightRadius;
        public CampfireDefenseSettings DefenseSettings => defenseSettings;
        /// <summary>
        /// Rounding up keeps any remaining health at least one stage, so the light goes out only
        /// when health reaches 0.
        /// </summary>
        public int FireStage => health!=null && defenseSettings!=null && defenseSettings.DamagePerHit>0f ? Mathf.CeilToInt(health.CurrentHealth/defenseSettings.DamagePerHit) : 0;
        public int MaxFireStage => health!=null && defenseSettings!=null && defenseSettings.DamagePerHit>0f ? Mathf.CeilToInt(health.MaxHealth/defenseSettings.DamagePerHit) : 0;
        public float EffectiveLightRadius => IsBurning && MaxFireStage>0 ? lightRadius*Mathf.Clamp01(FireStage/(float)MaxFireStage) : 0f;
        public bool IsBurning => isActiveAndEnabled && health!=null && health.IsAlive;

        private void Reset() => health=GetComponent<Health>();
        private void Awake() { if(health==null) health=GetComponent<Health>(); }

        public bool ContainsPoint(Vector3 worldPosition)
        {
            if(!IsBurning)return false;
            var delta=worldPosition-transform.position;float radius=EffectiveLightRadius;
            // Squared distances on X and Z are compared, so height is ignored and no square root
            // is needed.
            return delta.x*delta.x+delta.z*delta.z<=radius*radius;
        }

        public void SetLightRadius(float radius)
        {
            if(float.IsNaN(radius)||float.IsInfinity(radius))return;
            // Non-finite input is ignored, and anything below 0.1 is raised to 0.1.
            lightRadius=Mathf.Max(0.1f,radius);
        }

        private void OnValidate()
        {
            if(health==null)health=GetComponent<Health>();
            lightRadius=float.IsNaN(lightRadius)||float.IsInfinity(lightRadius)?0.1f:Mathf.Max(0.1f,lightRadius);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color=new Color(1f,.65f,.15f,1f);
            // The gizmo draws the effective radius rather than the configured one, so it collapses
            // to a point when the fire is out.
            const int segments=64;float radius=EffectiveLightRadius;
            var previous=transform.position+Vector3.right*radius;
            for(int i=1;i<=segments;i++)
            {
                float angle=i*Mathf.PI*2f/segments;
                var next=transform.position+new Vector3(Mathf.Cos(angle),0f,Mathf.Sin(angle))*radius;
                Gizmos.DrawLine(previous,next);previous=next;
            }
        }
    }
    [CreateAssetMenu(menuName="The Last Fort/Campfire Defense",fileName="CampfireDefense")]
    public sealed class CampfireDefenseSettings : ScriptableObject
    {
        [SerializeField,Min(1f),Tooltip("Размер ступени огня и секции HP. Урон врагов настраивается отдельно в их профилях."),InspectorName("HP в одной условной единице")] private float damagePerHit=20f;

        public float DamagePerHit => damagePerHit;
        /// <summary>
        /// Health is clamped to 0 and the step to at least 1, so a negative value gives 0 units and
        /// division by zero cannot happen.
        /// </summary>
        public int GetHealthUnits(float health) => Mathf.CeilToInt(Mathf.Max(0f,health)/Mathf.Max(1f,damagePerHit));
        private void OnValidate() => damagePerHit=Mathf.Max(1f,damagePerHit);
    }
}
