/*
 * Runs one soldier each frame. Update re-applies the configuration profile when it has changed,
 * then does one of three things: regroups with its squad, fights the nearest skeleton it can
 * engage, or walks toward its formation point. Combat and movement share private state (enemy,
 * attack timing, the local path and its waypoint index, the repath timer, the blocked flag), which
 * CancelCombat and SetFormationDestination reset. Walking goes straight when the navigation grid
 * reports a clear segment, and otherwise follows a grid path rebuilt at most once per repath
 * interval, pushed apart from nearby living soldiers. A static set holds enabled soldiers; they
 * join it in OnEnable and leave it in OnDisable.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheLastFort
{
    /// <summary>
    /// RequireComponent makes Unity add a Health, which Awake looks up whenever the serialized
    /// field is empty.
    /// </summary>
    [RequireComponent(typeof(Health))]
    public sealed class SoldierUnit : MonoBehaviour
    {
        [SerializeField] private Health health;
        [SerializeField] private SkeletonAnimation skeletonAnimation;
        [SerializeField] private GameObject selectionRing;
        [SerializeField] private SoldierConfiguration configuration;
        /// <summary>
        /// The last applied configuration object and its Revision, compared each frame so that
        /// swapping the asset or bumping its revision triggers a re-apply.
        /// </summary>
        private ActorConfiguration appliedProfile;
        private int appliedRevision;
        /// <summary>
        /// Cached result of the last ApplyTo call, returned by RefreshProfile until the profile
        /// changes again.
        /// </summary>
        private bool profileValid;
        private CapsuleCollider bodyCollider;

        public SoldierConfiguration Configuration => configuration;

        /// <summary>
        /// Calls ApplyTo only when forced, when the configuration object was replaced, or when its
        /// Revision differs; otherwise it returns the cached validity. A null configuration returns
        /// false, which makes Update idle the animation and stop.
        /// </summary>
        private bool RefreshProfile(bool fullHealth = false)
        {
            if (configuration == null) return false;
            if (fullHealth || appliedProfile != configuration || appliedRevision != configuration.Revision)
            {
                if (bodyCollider == null) bodyCollider = GetComponent<CapsuleCollider>();
                appliedProfile = configuration;
                appliedRevision = configuration.Revision;
                profileValid = configuration.ApplyTo(health, bodyCollider, skeletonAnimation, configuration.ranged, fullHealth);
            }
            return profileValid;
        }

        /// <summary>
        /// Unlike the private accessors below, this returns 0 instead of dereferencing a missing
        /// configuration.
        /// </summary>
        public float MaximumHealth => configuration != null ? configuration.maximumHealth : 0f;

        /// <summary>
        /// These accessors read the configuration directly and assume one is assigned; Awake
        /// disables the component when it is not.
        /// </summary>
        private float movementSpeed => configuration.movementSpeed;
        private float detectionRange => configuration.detectionRange;
        private float maximumChaseDistance => configuration.maximumChaseDistance;
        private float attackDistance => configuration.attackRange;
        private float attackInterval => configuration.attackInterval;
        private float attackWindup => configuration.AttackWindup;
        private float damage => configuration.damage;
        private float bodyRadius => configuration.bodyRadius;
        private float repathInterval => configuration.repathInterval;
        private float arrivalDistance => configuration.arrivalDistance;
        private float separationStrength => configuration.separationStrength;
        private bool ranged => configuration.ranged;

        [Header("Visual References")]
        [SerializeField] private Transform arrowSpawn;
        [SerializeField] private ArrowProjectile arrowPrefab;
        /// <summary>
        /// Falls back to one unit above the pivot when no spawn point is set.
        /// </summary>
        private Vector3 ShotOrigin => arrowSpawn != null ? arrowSpawn.position : transform.position + Vector3.up;
        public event Action SquadChanged;
        /// <summary>
        /// Shared by every soldier: Walk uses it for separation, and other code reads it through
        /// Active.
        /// </summary>
        private static readonly HashSet<SoldierUnit> active = new();
        public static IReadOnlyCollection<SoldierUnit> Active => active;

        public SoldierSquad Squad { get; private set; }
        /// <summary>
        /// Requires the component to be enabled, so a unit disabled by Awake's checks or by Die
        /// counts as dead.
        /// </summary>
        public bool IsAlive => isActiveAndEnabled && health != null && health.IsAlive;
        public float MovementSpeed => movementSpeed;
        public float AttackDamage => damage;
        public float AttackRange => attackDistance;
        public bool IsRanged => ranged;
        public float BodyRadius => bodyRadius;
        public bool IsEngaged => enemy != null && enemy.IsAlive;
        public bool IsAttacking => IsAlive && attacking;
        public bool IsMoving => IsAlive && moving;
        public Health Health => health;
        public bool NavigationBlocked => navigationBlocked;

        /// <summary>
        /// Used when the unit stands on a cell the grid reports as unwalkable. It snaps the unit to
        /// the projected point, makes that point its guard position, drops its target and restarts
        /// its waypoint index. If projection fails, the unit stays where it is.
        /// </summary>
        public void ResolveConstructionOverlap()
        {
            var grid = SquadNavigationGrid.Active;
            if (!IsAlive || grid == null || grid.IsWalkable(transform.position)) return;
            if (!grid.TryProject(transform.position, out Vector3 safe)) return;
            transform.position = safe;
            guardPosition = safe;
            CancelCombat();
            waypoint = 0;
        }

        public void AssignSquad(SoldierSquad squad)
        {
            // The event fires only on a real change, so assigning the same squad again is silent.
            if (Squad == squad) return;
            Squad = squad;
            SquadChanged?.Invoke();
        }
        public void SetSelected(bool value)
        {
            // The ring is shown only while the unit is alive.
            if (selectionRing != null) selectionRing.SetActive(value && IsAlive);
        }

        /// <summary>
        /// Setting repathAt to 0 makes the next blocked Walk call rebuild its path at once.
        /// </summary>
        public void CancelCombat()
        {
            enemy = null;
            attacking = false;
            hitApplied = false;
            localPath.Clear();
            repathAt = 0f;
            navigationBlocked = false;
        }

        /// <summary>
        /// A destination that moved more than 0.01 on the ground plane discards the current path.
        /// Moving stays true while the group marches; otherwise it is true only beyond
        /// arrivalDistance. For example, with arrivalDistance 0.5, a point 0.3 away and groupMoving
        /// false, the unit does not move.
        /// </summary>
        public void SetFormationDestination(Vector3 point, bool groupMoving)
        {
            if (PlanarDistance(point, destination) > 0.01f)
            {
                localPath.Clear();
                waypoint = 0;
                repathAt = 0f;
                navigationBlocked = false;
            }
            destination = point;
            destination.y = transform.position.y;
            moving = groupMoving || PlanarDistance(point, transform.position) > arrivalDistance;
            if (Squad != null) guardPosition = Squad.Anchor;
        }

        /// <summary>
        /// Filled by the grid's FindPath; waypoint indexes the next unreached entry.
        /// </summary>
        private readonly List<Vector3> localPath = new();
        private int waypoint;
        private float repathAt;
        private Vector3 destination;
        /// <summary>
        /// Leash centre for chasing when there is no squad; it is reset to the squad anchor or the
        /// current position on arrival.
        /// </summary>
        private Vector3 guardPosition;
        private bool moving;
        private SkeletonAttacker enemy;
        private float attackTime;
        private bool attacking;
        private bool hitApplied;
        private bool navigationBlocked;

        public void TakeDamage(float amount)
        {
            if (IsAlive) health.TakeDamage(amount);
        }

        /// <summary>
        /// Any failed check disables the component, and Update then does not run for this unit.
        /// </summary>
        private void Awake()
        {
            if (health == null) health = GetComponent<Health>();
            if (configuration == null || !configuration.IsValid)
            {
                Debug.LogError(
                    "Не настроен профиль бойца: " +
                    (configuration != null ? configuration.ValidationIssue : "не назначен ScriptableObject"), this);
                enabled = false; return;
            }
            bodyCollider = GetComponent<CapsuleCollider>();
            // Passing true applies the profile with full health.
            RefreshProfile(true);

            if (ranged)
            {
                if (arrowSpawn == null || arrowPrefab == null)
                {
                    Debug.LogError("Лучнику нужны префаб стрелы и точка выстрела.", this);
                    enabled = false; return;
                }
            }

            // Starting the destination at the current position keeps the unit from walking before
            // it gets orders.
            guardPosition = destination = transform.position;
            SetSelected(false);
        }

        private void OnEnable()
        {
            if (skeletonAnimation != null && configuration != null)
                skeletonAnimation.Configure(configuration.animation, configuration.ranged);
            active.Add(this);
            // Paired with the unsubscribe in OnDisable, so a disabled unit neither stays in the
            // registry nor reacts to death twice.
            if (health != null) health.Died += Die;
        }

        private void OnDisable()
        {
            active.Remove(this);
            if (health != null) health.Died -= Die;
        }

        /// <summary>
        /// Clears the static set when play starts, so entries from a previous play session cannot
        /// carry over.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRegistry() => active.Clear();

        /// <summary>
        /// Rejects null or dead candidates, and candidates within reach when a wall section blocks
        /// the attack. Ranged units also need a clear shot. The last check is the leash: the squad
        /// decides it (ranged units pass their reach), or else the candidate must be within
        /// maximumChaseDistance of the guard position.
        /// </summary>
        private bool CanEngage(SkeletonAttacker candidate)
        {
            if (candidate == null || !candidate.IsAlive) return false;
            if (PlanarDistance(candidate.transform.position, transform.position) <= attackDistance + 0.1f &&
                WallSection.BlocksAttack(transform.position, candidate.transform.position)) return false;
            if (ranged && !CombatVisibility.ClearShot(ShotOrigin, candidate, this)) return false;
            return Squad != null
                ? Squad.CanEngage(candidate.transform.position, ranged ? attackDistance : 0f)
                : PlanarDistance(candidate.transform.position, guardPosition) <= maximumChaseDistance;
        }

        private void Update()
        {
            if (!RefreshProfile())
            {
                if (skeletonAnimation != null && skeletonAnimation.isActiveAndEnabled) skeletonAnimation.SetIdle();
                return;
            }
            // A time scale of zero pauses all behaviour, including attack timing.
            if (!IsAlive || Time.timeScale <= 0f) return;
            // Regrouping overrides combat: the target is dropped and the unit heads for its
            // formation point.
            if (Squad != null && Squad.NeedsRegroup(transform.position))
            {
                if (enemy != null) CancelCombat();
                FollowFormation();
                return;
            }

            // While marching, a unit only takes targets already in attack reach. With attack 1.5
            // and detection 8, a marching unit ignores a skeleton 5 away.
            float searchRange = (Squad != null ? Squad.IsMoving : moving)
                ? attackDistance : detectionRange;
            // CanEngage returns false for a null enemy, which short-circuits before enemy is
            // dereferenced and forces a rescan.
            if (!CanEngage(enemy) || PlanarDistance(enemy.transform.position, transform.position) > searchRange + 0.1f)
            {
                var previous = enemy;
                enemy = null;
                // Starting at searchRange means only candidates strictly closer than the range are
                // picked.
                float nearest = searchRange;
                foreach (var candidate in SkeletonAttacker.ActiveEnemies)
                {
                    if (!CanEngage(candidate)) continue;
                    float candidateDistance = PlanarDistance(candidate.transform.position, transform.position);
                    if (candidateDistance < nearest)
                    {
                        nearest = candidateDistance;
                        enemy = candidate;
                    }
                }
                // Switching targets restarts the attack cycle.
                if (previous != enemy) attacking = false;
            }

            if (enemy != null && enemy.IsAlive)
            {
                Vector3 direction = enemy.transform.position - transform.position;
                direction.y = 0f;
                if (direction.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
                if (direction.magnitude > attackDistance)
                {
                    attacking = false;
                    // Stopping at 90% of reach leaves the unit inside range instead of on its
                    // edge.
                    Walk(enemy.transform.position, attackDistance * 0.9f);
                }
                else
                {
                    if (!attacking)
                    {
                        if (!ranged) GameAudioDirector.Play(GameSound.Swing, transform.position);
                        attacking = true;
                        attackTime = 0f;
                        hitApplied = false;
                    }
                    attackTime += Time.deltaTime;
                    // Capping the impact at the interval makes the hit land inside the cycle. With
                    // windup 0.6 and interval 0.5, the impact comes at 0.5.
                    float impactTime = Mathf.Min(attackWindup, attackInterval);
                    // hitApplied limits damage to one hit per cycle.
                    if (!hitApplied && attackTime >= impactTime)
                    {
                        hitApplied = true;
                        if (skeletonAnimation != null) skeletonAnimation.ApplyAttackImpact(impactTime, attackInterval);
                        // Range is checked again at impact, so a target that stepped away takes no
                        // damage.
                        if (enemy.IsAlive && PlanarDistance(enemy.transform.position, transform.position) <= attackDistance + 0.1f)
                        {
                            if (!ranged) enemy.TakeDamage(damage);
                            else if (arrowPrefab != null && arrowSpawn != null && CombatVisibility.ClearShot(ShotOrigin, enemy, this))
                            {
                                var arrow = Instantiate(arrowPrefab,
                                    ShotOrigin,
                                    Quaternion.LookRotation(enemy.AimPosition - ShotOrigin, Vector3.up));
                                arrow.Launch(enemy, damage, this, true, configuration.projectileSpeed, configuration.projectileLifetime);
                                GameAudioDirector.Play(GameSound.Arrow, ShotOrigin);
                            }
                        }
                    }
                    if (skeletonAnimation != null) skeletonAnimation.SetAttack(attackTime, impactTime, attackInterval);
                    // Ending the cycle lets the next frame start a new one, with a fresh swing
                    // sound for melee units.
                    if (attackTime >= attackInterval) attacking = false;
                }
            }
            else { attacking = false; FollowFormation(); }
        }

        private void FollowFormation()
        {
            if (Squad != null && Squad.ShouldWait(this))
            {
                navigationBlocked = false;
                if (skeletonAnimation != null) skeletonAnimation.SetIdle();
                return;
            }
            // Walk returns false only on arrival; then movement stops and the guard position moves
            // to the squad anchor or the current spot.
            if (moving && Walk(destination, arrivalDistance)) return;
            moving = false;
            guardPosition = Squad != null ? Squad.Anchor : transform.position;
            if (skeletonAnimation != null) skeletonAnimation.SetIdle();
        }

        /// <summary>
        /// Returns false only when within stopDistance (plus tolerance); it returns true while
        /// still travelling, without a grid, or when blocked, so callers keep treating the unit as
        /// moving.
        /// </summary>
        private bool Walk(Vector3 point, float stopDistance)
        {
            Vector3 aim = point - transform.position; aim.y = 0f;
            float distanceLeft = aim.magnitude;
            // The tolerance absorbs the float error of the last step, which stops exactly at stopDistance.
            if (distanceLeft <= stopDistance + 0.001f)
            {
                navigationBlocked = false;
                return false;
            }
            var grid = SquadNavigationGrid.Active;
            if (grid == null)
            {
                if (skeletonAnimation != null) skeletonAnimation.SetIdle();
                return true;
            }
            Vector3 waypointTarget = point;
            // A clear straight segment skips pathfinding entirely.
            if (!grid.SegmentClear(transform.position, point))
            {
                // Pathfinding is throttled to once per repathInterval.
                if (Time.time >= repathAt)
                {
                    repathAt = Time.time + repathInterval;
                    waypoint = 0;
                    grid.FindPath(transform.position, point, localPath);
                }
                // Skips waypoints already within arrivalDistance.
                while (waypoint < localPath.Count &&
                    PlanarDistance(transform.position, localPath[waypoint]) <= arrivalDistance)
                    waypoint++;
                // An empty or used-up path marks the unit blocked, and it waits for the next
                // repath.
                if (waypoint >= localPath.Count)
                {
                    navigationBlocked = true;
                    if (skeletonAnimation != null) skeletonAnimation.SetIdle();
                    return true;
                }
                waypointTarget = localPath[waypoint];
            }
            Vector3 toWaypoint = waypointTarget - transform.position; toWaypoint.y = 0f;
            float waypointDistance = toWaypoint.magnitude;
            toWaypoint.Normalize();
            Vector3 separation = Vector3.zero;
            // Each living soldier closer than the two body radii adds a push weighted 1 −
            // distance/minimum. For radii 0.4 + 0.4 = 0.8 at distance 0.2, the weight is 0.75.
            foreach (var other in active)
            {
                if (other == this || !other.IsAlive) continue;
                Vector3 away = transform.position - other.transform.position; away.y = 0f;
                float minimum = bodyRadius + other.bodyRadius;
                // Units at the same point get opposite nudges chosen by instance ID, so they
                // separate instead of cancelling out.
                if (away.sqrMagnitude < 0.0001f)
                    away = (GetInstanceID() < other.GetInstanceID() ? Vector3.right : Vector3.left) * 0.01f;
                if (away.sqrMagnitude >= minimum * minimum) continue;
                separation += away.normalized * (1f - away.magnitude / minimum);
            }
            Vector3 desired = (toWaypoint + separation * separationStrength).normalized;
            // The step is capped so the unit neither passes stopDistance nor overshoots the
            // waypoint. At speed 3 and a frame time of 0.02, the step is 0.06 unless less distance
            // remains.
            float advance = Mathf.Min(
                movementSpeed * (Squad != null && Squad.IsMoving ? Squad.MarchSpeedRatio : 1f) * Time.deltaTime,
                Mathf.Min(distanceLeft - stopDistance, waypointDistance));
            Vector3 next = transform.position + desired * advance;
            // If the separated step is not walkable, the unit retries along the plain waypoint
            // direction.
            if (!grid.IsWalkable(next) || !grid.SegmentClear(transform.position, next))
            {
                next = transform.position + toWaypoint * advance;
                if (!grid.IsWalkable(next) || !grid.SegmentClear(transform.position, next))
                {
                    navigationBlocked = true;
                    // repathAt is not advanced here, so the next call still passes the throttle
                    // check and runs FindPath on the invalidated grid.
                    if (Time.time >= repathAt)
                    {
                        grid.Invalidate();
                        localPath.Clear();
                    }
                    if (skeletonAnimation != null) skeletonAnimation.SetIdle();
                    return true;
                }
                desired = toWaypoint;
            }
            // Frame-rate independent smoothing: at a frame time of 1/60 the factor is about 0.18.
            transform.rotation = Quaternion.Slerp(transform.rotation,
                Quaternion.LookRotation(desired, Vector3.up),
                1f - Mathf.Exp(-12f * Time.deltaTime));
            transform.position = next;
            navigationBlocked = false;
            if (skeletonAnimation != null) skeletonAnimation.SetWalk(advance);
            return true;
        }

        /// <summary>
        /// Copying b.y into the local copy a ignores height; the caller's vectors are unchanged.
        /// </summary>
        private static float PlanarDistance(Vector3 a, Vector3 b)
        {
            a.y = b.y;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// With an active skeleton animation, the death clip plays and the object is destroyed
        /// after its duration. Disabling the component also removes the unit from the registry and
        /// unsubscribes it. The collider is switched off in both branches.
        /// </summary>
        private void Die()
        {
            SetSelected(false);
            Squad?.MemberDied();
            if (skeletonAnimation != null && skeletonAnimation.isActiveAndEnabled)
            {
                skeletonAnimation.PlayDeath();
                enabled = false;
                Destroy(gameObject, skeletonAnimation.DeathDuration);
            }
            else Destroy(gameObject);
            var body = GetComponent<Collider>();
            if (body != null) body.enabled = false;
        }
    }
}
