/*
 * Runs an archer on a tower that picks the nearest living, illuminated SkeletonAttacker within a
 * flat radius, turns to face it and fires one arrow per attack cycle. Update works as a small
 * state machine: before release it revalidates the target each frame, at the windup point it
 * spawns the arrow and plays the sound, and after release it only plays out the rest of the cycle.
 * Configure overrides range, damage and interval. OnDisable clears the cycle and hides the archer,
 * and OnEnable shows the archer again.
 */
using UnityEngine;

namespace TheLastFort
{
    /// <summary>
    /// Боевое поведение башни: лучник на площадке стреляет по ближайшему освещённому монстру
    /// в радиусе атаки. Урон и интервал задаются из конфигурации уровней башни.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WatchtowerShooter : MonoBehaviour
    {
        [SerializeField, Min(0.1f), Tooltip("Радиус на XZ. При наличии BuildingUpgrades параметры берутся из конфигурации уровней.")]
        private float attackRange = 24f;
        [SerializeField] private Transform archerMount;
        [SerializeField] private ArrowProjectile arrowPrefab;
        [SerializeField, Min(0.1f), Tooltip("Без BuildingUpgrades. Для улучшаемой башни используйте конфигурацию уровней.")]
        private float attackInterval = 1.5f;
        [SerializeField, Min(0.1f), Tooltip("Без BuildingUpgrades. Для улучшаемой башни используйте конфигурацию уровней.")]
        private float arrowDamage = 20f;

        [Header("Лучник на площадке")]
        [SerializeField] private Transform archerRoot;
        [SerializeField] private SkeletonAnimation archerAnimation;
        [SerializeField] private Transform archerArrowSpawn;
        [SerializeField, Tooltip("Внешний вид движения и доля замаха. Урон и интервал задаются уровнями башни.")]
        private SoldierConfiguration archerConfiguration;

        private SkeletonAttacker attackTarget;
        private float attackTime;
        private float cycleDuration;
        private float windup;
        private bool shot;

        public float AttackRange => attackRange;

        /// <summary>
        /// Overwrites the inspector values with level data; archerHeight moves only the mount's
        /// local Y.
        /// </summary>
        public void Configure(float range, float damage, float interval, float archerHeight)
        {
            attackRange = range;
            arrowDamage = damage;
            attackInterval = interval;
            if (archerMount != null)
                archerMount.localPosition = new Vector3(
                    archerMount.localPosition.x,
                    archerHeight,
                    archerMount.localPosition.z);
        }

        private void Awake()
        {
            // Any missing reference or an invalid configuration disables the component, so Update
            // can use these fields without null checks.
            if (archerMount == null || arrowPrefab == null
                || archerRoot == null || archerAnimation == null || archerArrowSpawn == null
                || archerConfiguration == null || !archerConfiguration.IsValid)
            {
                Debug.LogError("Башне нужны лучник с ригом, профиль анимации, точка вылета и префаб стрелы.", this);
                enabled = false;
                return;
            }
            archerAnimation.Configure(archerConfiguration.animation, true);
        }

        private void OnEnable()
        {
            if (archerRoot != null)
                archerRoot.gameObject.SetActive(true);
        }

        private void OnDisable()
        {
            attackTarget = null;
            shot = false;
            attackTime = 0f;
            if (archerAnimation != null) archerAnimation.SetIdle();
            if (archerRoot != null) archerRoot.gameObject.SetActive(false);
        }

        private void Update()
        {
            // Nothing advances while time is paused, including target searches.
            if (Time.timeScale <= 0f) return;
            // Once the arrow is out, the target is no longer checked, so the swing finishes even
            // if the enemy dies or leaves range. The next target is sought on the frame after the
            // cycle ends.
            if (shot)
            {
                attackTime += Time.deltaTime;
                archerAnimation.SetAttack(attackTime, windup, cycleDuration);
                if (attackTime >= cycleDuration)
                {
                    shot = false;
                    attackTarget = null;
                    archerAnimation.SetIdle();
                }
                return;
            }
            // Before release, a target that died, went dark or left range is dropped, and the new
            // search restarts the cycle from zero.
            if (!CanAttack(attackTarget)) attackTarget = null;
            if (attackTarget == null)
            {
                attackTarget = FindTarget();
                if (attackTarget == null) { archerAnimation.SetIdle(); return; }
                attackTime = 0f;
                cycleDuration = attackInterval;
                // The release point is a fraction of the interval: an interval of 1.5 with an
                // impact fraction of 0.4 fires at 0.6 seconds.
                windup = cycleDuration * archerConfiguration.attackImpactFraction;
                shot = false;
            }
            // Turning uses only the horizontal offset so the archer stays upright.
            var flatToTarget = attackTarget.transform.position - archerRoot.position;
            flatToTarget.y = 0f;
            if (flatToTarget.sqrMagnitude > 0.0001f)
                archerRoot.rotation = Quaternion.LookRotation(flatToTarget, Vector3.up);
            attackTime += Time.deltaTime;
            // The shot flag makes the release happen once per cycle even if several frames pass
            // the windup point.
            if (!shot && attackTime >= windup)
            {
                shot = true;
                archerAnimation.ApplyAttackImpact(windup, cycleDuration);
                // Aims at the target's AimPosition; if that coincides with the spawn point, the
                // spawn's own rotation is used.
                var direction = attackTarget.AimPosition - archerArrowSpawn.position;
                var aim = direction.sqrMagnitude > 0.0001f
                    ? Quaternion.LookRotation(direction, Vector3.up)
                    : archerArrowSpawn.rotation;
                Instantiate(arrowPrefab, archerArrowSpawn.position, aim)
                    .Launch(attackTarget, arrowDamage, null, false, 0f, 0f);
                GameAudioDirector.Play(GameSound.Arrow, archerArrowSpawn.position);
            }
            archerAnimation.SetAttack(attackTime, windup, cycleDuration);
            // A frame long enough to cross both the windup point and the cycle end fires and
            // finishes in the same Update.
            if (attackTime >= cycleDuration)
            {
                shot = false;
                attackTarget = null;
                archerAnimation.SetIdle();
            }
        }

        private bool CanAttack(SkeletonAttacker enemy)
        {
            if (enemy == null || !enemy.IsAlive || !enemy.IsIlluminated) return false;
            var offset = enemy.transform.position - transform.position;
            offset.y = 0f;
            // Range is inclusive and ignores height, matching FindTarget.
            return offset.sqrMagnitude <= attackRange * attackRange;
        }

        private SkeletonAttacker FindTarget()
        {
            SkeletonAttacker best = null;
            // Starting at range squared filters out anything beyond attackRange. Because only
            // strictly larger distances are skipped, a tie goes to the later enemy in
            // ActiveEnemies.
            var bestDistance = attackRange * attackRange;
            foreach (var enemy in SkeletonAttacker.ActiveEnemies)
            {
                if (enemy == null || !enemy.IsAlive || !enemy.IsIlluminated) continue;
                var offset = enemy.transform.position - transform.position;
                offset.y = 0f;
                var distance = offset.sqrMagnitude;
                if (distance > bestDistance) continue;
                bestDistance = distance;
                best = enemy;
            }
            return best;
        }

        private void OnValidate()
        {
            // Keeps the inspector values at the same minimums as the Min attributes.
            attackRange = Mathf.Max(0.1f, attackRange);
            attackInterval = Mathf.Max(0.1f, attackInterval);
            arrowDamage = Mathf.Max(0.1f, arrowDamage);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.5f, 0.8f, 1f);
            var previous = transform.position + Vector3.right * attackRange;
            // Draws the attack range as a 64-segment circle on the XZ plane at the tower's height.
            for (var i = 1; i <= 64; i++)
            {
                var angle = i * Mathf.PI * 2f / 64f;
                var point = transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * attackRange;
                Gizmos.DrawLine(previous, point);
                previous = point;
            }
        }
    }
}
