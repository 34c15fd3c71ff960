/*
 * Drives one melee enemy. Each frame it re-applies its archetype profile if that asset has
 * changed, then picks what to hit: a nearby soldier, a tower, or, for siege units, a planned
 * wall-then-tower sequence. It walks toward that target on the shared navigation grid and runs a
 * timed swing that deals damage once, at the impact point of the swing. All live instances sit in
 * a static set that is used for ring-slot spacing and crowd separation. SetTarget must supply a
 * burning campfire before the enemy acts, and CaptureState with RestoreBehavior carries the random
 * factors, attack timing and siege plan across saves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheLastFort
{
    /// <summary>
    /// Per-enemy controller that reads every tunable value from its EnemyArchetype and reports
    /// death through the static Killed event.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Health))]
    public sealed class SkeletonAttacker : MonoBehaviour
    {
        [SerializeField] private Health health;
        /// <summary>
        /// Campfire the enemy besieges. While it is null or not burning, Update only resets the
        /// swing, and its position is the centre of the attack ring.
        /// </summary>
        [SerializeField] private Campfire target;
        [SerializeField] private SkeletonAnimation skeletonAnimation;
        /// <summary>
        /// Every tuning value comes from this asset. Awake logs an error and disables the component
        /// if it is missing or fails IsValid.
        /// </summary>
        [SerializeField] private EnemyArchetype archetype;
        /// <summary>
        /// Local-space offset that AimPosition converts to world space through TransformPoint, so
        /// it follows the enemy's rotation and scale.
        /// </summary>
        [SerializeField] private Vector3 aimOffset = new(0f, 1.1f, 0f);
        /// <summary>
        /// appliedProfile and appliedRevision record which asset and revision were last applied, so
        /// RefreshProfile can spot an edit. profileValid caches the result of that application.
        /// </summary>
        private ActorConfiguration appliedProfile;
        private int appliedRevision;
        private bool profileValid;
        private CapsuleCollider bodyCollider;
        /// <summary>
        /// Recomputed from scratch each Update. At most one of these and soldierTarget decides
        /// reach, strike point and damage.
        /// </summary>
        private WallSection wallTarget;
        private DestructibleBuilding buildingTarget;
        /// <summary>
        /// The siege plan is built once, on demand, and then advances one way: Wall, then Tower,
        /// then Campfire.
        /// </summary>
        private bool hasSiegePlan;
        private enum SiegeStage { Wall, Tower, Campfire }
        private SiegeStage siegeStage;
        private WallSection siegeWall;
        private DestructibleBuilding siegeTower;
        /// <summary>
        /// Set by OpenBreach. breachPoint lies 2.5 units from the broken wall toward the campfire.
        /// </summary>
        private bool hasBreach;
        private Vector3 breachPoint;
        /// <summary>
        /// World positions of the planned wall and tower, kept so a restored save can find the same
        /// objects again by matching position.
        /// </summary>
        private Vector3 siegeWallPosition;
        private Vector3 siegeTowerPosition;
        private bool siegeHasTower;
        /// <summary>
        /// True for a frame in which RedirectThroughBreach returned a breach waypoint. Walk then
        /// skips pathfinding, walkability checks and separation.
        /// </summary>
        private bool approachBreach;
        private bool attacking;
        private bool hitApplied;
        private float attackTime;
        /// <summary>
        /// Damage multiplier taken from the day-night cycle whenever the profile is applied.
        /// </summary>
        private float nightDamageFactor = 1f;
        private SoldierUnit soldierTarget;
        /// <summary>
        /// Guards OnDied so Killed fires only once even if Died is raised again.
        /// </summary>
        private bool deathHandled;
        public EnemyArchetype Configuration => archetype;

        /// <summary>
        /// Re-applies the archetype when forced or when the asset or its Revision differs from the
        /// cached values. Otherwise it returns the cached validity. For example, if an edit bumps
        /// Revision from 3 to 4, the next Update re-applies the profile without refilling health.
        /// </summary>
        private bool RefreshProfile(bool fullHealth = false)
        {
            if (archetype == null) return false;
            if (fullHealth || appliedProfile != archetype || appliedRevision != archetype.Revision)
            {
                if (bodyCollider == null) bodyCollider = GetComponent<CapsuleCollider>();
                appliedProfile = archetype;
                appliedRevision = archetype.Revision;
                // fullHealth is passed through, so a forced refresh from Awake also refills.
                profileValid = archetype.ApplyTo(health, bodyCollider, skeletonAnimation, false, fullHealth);
                // Night scaling runs only after a successful apply, because it reads
                // archetype.maximumHealth.
                if (profileValid) ApplyNightScaling(fullHealth);
            }
            return profileValid;
        }

        // The current night scaling is derived separately from authored values.
        private void ApplyNightScaling(bool refill)
        {
            // Both multipliers fall back to 1 when no DayNightCycle is active.
            float sizeFactor = DayNightCycle.Active != null ? DayNightCycle.Active.EnemyHealthMultiplier : 1f;
            nightDamageFactor = DayNightCycle.Active != null ? DayNightCycle.Active.EnemyDamageMultiplier : 1f;
            float target = archetype.maximumHealth * sizeFactor;
            // On refill, maximum and current health both become the scaled maximum.
            if (refill || health == null) { if (health != null) health.RestoreSavedState(target, target); return; }
            // The 0.01 tolerance stops a revision bump from rewriting health that is already
            // scaled.
            if (Mathf.Abs(health.MaxHealth - target) <= 0.01f) return;
            // Keeps the health fraction. Max 100 with current 40 and a 1.5 multiplier gives a
            // target of 150, a ratio of 0.4 and a new current of 60.
            float ratio = health.MaxHealth > 0f ? health.CurrentHealth / health.MaxHealth : 1f;
            health.RestoreSavedState(target, target * ratio);
        }
        public float BodyRadius => archetype != null ? archetype.bodyRadius : 0f;
        public EnemyKind Kind => archetype != null ? archetype.kind : EnemyKind.Skeleton;
        public bool IsSiege => archetype != null && archetype.canAttackWalls;
        public int KillReward => archetype != null ? archetype.killReward : 0;
        /// <summary>
        /// Swing length is the authored interval times this enemy's random factor, so 1.2 × 1.1
        /// gives 1.32 seconds.
        /// </summary>
        private float AttackDuration => archetype.attackInterval * intervalFactor;
        /// <summary>
        /// Static event, cleared in ResetRegistry together with the registry.
        /// </summary>
        public static event Action<SkeletonAttacker> Killed;
        public static IReadOnlyCollection<SkeletonAttacker> ActiveEnemies => activeEnemies;
        public bool IsAlive => isActiveAndEnabled && health != null && health.IsAlive;
        /// <summary>
        /// Used at night to decide whether the darkness damage multiplier applies.
        /// </summary>
        public bool IsIlluminated => target != null && target.ContainsPoint(transform.position);
        public bool IsAttacking => IsAlive && attacking;
        public Vector3 AimPosition => transform.TransformPoint(aimOffset);
        public Health Health => health;
        public void TakeDamage(float amount) { if (IsAlive) health.TakeDamage(amount); }

        /// <summary>
        /// Assigning a campfire discards the siege plan, the route and the current swing, then
        /// rolls new per-enemy randomness.
        /// </summary>
        public void SetTarget(Campfire campfire)
        {
            target = campfire;
            hasSiegePlan = false;
            ResetAttack();
            route.Clear();
            repathAt = 0f;
            if (target == null || archetype == null) return;
            EnemyArchetype settings = archetype;
            // A variation of 0.1 gives a speed factor between 0.9 and 1.1. The attack interval
            // factor works the same way.
            movementFactor = 1f + UnityEngine.Random.Range(-settings.MovementSpeedVariation, settings.MovementSpeedVariation);
            intervalFactor = 1f + UnityEngine.Random.Range(-settings.AttackIntervalVariation, settings.AttackIntervalVariation);
            attackPause = UnityEngine.Random.Range(0f, settings.MaximumFirstAttackDelay);
            // Random sign that decides which way Walk tries its sideways detours first.
            sidePreference = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            AssignAttackPosition(settings);
            // Random walk phase, so that a group spawned together does not step in sync.
            if (skeletonAnimation != null) skeletonAnimation.SetWalkPhase(UnityEngine.Random.value);
        }

        public EnemySnapshot CaptureState()
        {
            // A swing in progress is saved as its remaining time, stored as pause. With a duration
            // of 1.5 and attackTime 0.6, the enemy waits 0.9 after loading and then starts a fresh
            // swing.
            float pause = attacking ? Mathf.Max(0f, AttackDuration - attackTime) : attackPause;
            return new EnemySnapshot
            {
                position = transform.position,
                rotation = transform.rotation,
                maximum = health.MaxHealth,
                current = health.CurrentHealth,
                hasBehavior = true,
                profileBehaviorFactors = true,
                siege = Kind == EnemyKind.Siege,
                kind = Kind,
                movementFactor = movementFactor,
                intervalFactor = intervalFactor,
                attackPause = pause,
                attackPosition = attackPosition,
                hasAttackPosition = hasAttackPosition,
                hasSiegePlan = hasSiegePlan,
                siegeStage = (int)siegeStage,
                siegeWallPosition = siegeWallPosition,
                siegeHasTower = siegeHasTower,
                siegeTowerPosition = siegeTowerPosition
            };
        }

        // The siege plan is explicitly restored here.
        public void RestoreBehavior(EnemySnapshot data)
        {
            // Snapshots without behaviour data keep the factors rolled in SetTarget.
            if (!data.hasBehavior) return;
            // When the flag is off, the saved factors are divided by the archetype's legacy
            // multipliers. A saved 1.2 with a multiplier of 1.2 becomes 1.0.
            movementFactor = data.profileBehaviorFactors ? data.movementFactor : data.movementFactor / archetype.LegacyMovementMultiplier;
            intervalFactor = data.profileBehaviorFactors ? data.intervalFactor : data.intervalFactor / archetype.LegacyIntervalMultiplier;
            attackPause = data.attackPause;
            attackPosition = data.attackPosition;
            hasAttackPosition = data.hasAttackPosition;
            // Non-siege enemies ignore any saved plan.
            if (IsSiege && data.hasSiegePlan)
            {
                hasSiegePlan = true;
                siegeStage = (SiegeStage)data.siegeStage;
                siegeWallPosition = data.siegeWallPosition;
                siegeTowerPosition = data.siegeTowerPosition;
                // Past the wall stage, the breach is reopened at the saved wall position, and a
                // zero position is treated as no wall. OpenBreach also clears hasAttackPosition,
                // which was just restored.
                if (siegeStage != SiegeStage.Wall && siegeWallPosition != Vector3.zero) OpenBreach(siegeWallPosition);
                siegeHasTower = data.siegeHasTower;
                // References are rebuilt by matching positions to within 0.001 squared distance.
                // If nothing matches, SelectSiegeTarget finds no living wall or tower and moves on
                // to the next stage.
                foreach (WallSection wall in WallSection.Active)
                    if ((wall.transform.position - siegeWallPosition).sqrMagnitude < 0.001f) { siegeWall = wall; break; }
                foreach (DestructibleBuilding building in DestructibleBuilding.Active)
                    if (building.IsTower && (building.transform.position - siegeTowerPosition).sqrMagnitude < 0.001f) { siegeTower = building; break; }
            }
        }

        private readonly List<Vector3> route = new();
        private float movementFactor = 1f, intervalFactor = 1f;

        /// <summary>
        /// Places the enemy on a ring at 98% of AttackDistance around the campfire. Slots are tried
        /// evenly around the circle, starting from the enemy's current bearing plus up to 12
        /// degrees of jitter.
        /// </summary>
        private void AssignAttackPosition(EnemyArchetype settings)
        {
            Vector3 direction = transform.position - target.transform.position; direction.y = 0f;
            float distance = settings.AttackDistance * 0.98f;
            // Slot count is the ring circumference divided by the spacing, with at least 6. A
            // distance of 3 and a spacing of 1 give floor(18.85), which is 18 slots.
            int slots = Mathf.Max(6, Mathf.FloorToInt(2f * Mathf.PI * distance / settings.EnemySpacing));
            float preferred = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg + UnityEngine.Random.Range(-12f, 12f);
            float best = float.PositiveInfinity;
            SquadNavigationGrid grid = SquadNavigationGrid.Active;
            hasAttackPosition = false;
            for (int index = 0; index < slots; index++) {
                float angle = (preferred + index * 360f / slots) * Mathf.Deg2Rad;
                Vector3 candidate = target.transform.position + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * distance;
                // Unwalkable slots are skipped. If every slot is skipped, hasAttackPosition stays
                // false and Update tries again once repathAt has passed.
                if (grid != null && !grid.IsWalkable(candidate)) continue;
                // Cost is the travel distance plus 100 per unit of overlap with slots already held
                // by other living enemies at the same campfire. A neighbour 0.4 away with a
                // spacing of 1 adds 60.
                float cost = HorizontalDistance(transform.position, candidate);
                foreach (SkeletonAttacker other in activeEnemies) {
                    if (other == this || !other.IsAlive || other.target != target || !other.hasAttackPosition) continue;
                    float spacing = HorizontalDistance(candidate, other.attackPosition);
                    if (spacing < settings.EnemySpacing) cost += (settings.EnemySpacing - spacing) * 100f;
                }
                if (cost < best) { best = cost; attackPosition = candidate; hasAttackPosition = true; }
            }
        }

        private void Awake()
        {
            if (health == null) health = GetComponent<Health>();
            // A missing or invalid profile disables the component, so Update never runs.
            if (archetype == null || !archetype.IsValid)
            {
                Debug.LogError("Не настроен профиль врага: " + (archetype != null ? archetype.ValidationIssue : "не назначен ScriptableObject"), this);
                enabled = false; return;
            }
            bodyCollider = GetComponent<CapsuleCollider>();
            // The forced refresh fills health to the night-scaled maximum.
            RefreshProfile(true);
        }

        private void Update()
        {
            // An invalid profile leaves the enemy idle until the asset becomes valid again.
            if (!RefreshProfile())
            {
                if (skeletonAnimation != null && skeletonAnimation.isActiveAndEnabled) skeletonAnimation.SetIdle();
                return;
            }
            // No behaviour while the game is paused.
            if (Time.timeScale <= 0f) return;
            if (!IsAlive || target == null || !target.IsBurning || archetype == null) { ResetAttack(); return; }
            EnemyArchetype settings = archetype;
            SoldierUnit previousSoldier = soldierTarget;
            // Siege units ignore soldiers entirely.
            if (IsSiege) soldierTarget = null;
            else if (soldierTarget == null || !soldierTarget.IsAlive || HorizontalDistance(soldierTarget.transform.position, transform.position) > settings.SoldierDetectionRange) {
                soldierTarget = null;
                float best = settings.SoldierDetectionRange;
                foreach (SoldierUnit soldier in SoldierUnit.Active) {
                    if (soldier == null || !soldier.IsAlive) continue;
                    float distance = HorizontalDistance(soldier.transform.position, transform.position);
                    if (distance < best) { best = distance; soldierTarget = soldier; }
                }
            }
            // A change of soldier restarts the swing, the route and a random first-attack delay.
            if (previousSoldier != soldierTarget) { ResetAttack(); route.Clear(); repathAt = 0f; attackPause = UnityEngine.Random.Range(0f, settings.MaximumFirstAttackDelay); }
            WallSection previousWall = wallTarget; DestructibleBuilding previousBuilding = buildingTarget;
            wallTarget = null; buildingTarget = null;
            if (IsSiege) SelectSiegeTarget();
            // Ordinary enemies with no soldier go for the nearest living tower, measured to its
            // closest surface point.
            if (!IsSiege && soldierTarget == null) {
                float best = settings.BuildingDetectionRange;
                foreach (DestructibleBuilding building in DestructibleBuilding.Active) {
                    if (building == null || !building.IsAlive || !building.IsTower) continue;
                    float distance = HorizontalDistance(transform.position, building.ClosestPoint(transform.position));
                    // The current tower counts as 0.5 nearer, so a rival has to be more than 0.5
                    // closer to take over. This keeps the choice from flipping every frame.
                    if (building == previousBuilding) distance -= 0.5f;
                    if (distance < best) { best = distance; buildingTarget = building; }
                }
            }
            if (previousWall != wallTarget || previousBuilding != buildingTarget) { ResetAttack(); route.Clear(); repathAt = 0f; attackPause = UnityEngine.Random.Range(0f, settings.MaximumFirstAttackDelay); }
            bool hasEnemyTarget = wallTarget != null || buildingTarget != null || soldierTarget != null;
            // Priority order is wall, then building, then soldier, then campfire. Each has its own
            // reach and strike point.
            float reach = wallTarget != null ? archetype.wallAttackReach : buildingTarget != null ? settings.BuildingAttackReach : soldierTarget != null ? settings.SoldierAttackDistance : settings.AttackDistance;
            Vector3 strikePoint = wallTarget != null ? wallTarget.ClosestPoint(transform.position) : buildingTarget != null ? buildingTarget.ClosestPoint(transform.position) : soldierTarget != null ? soldierTarget.transform.position : target.transform.position;
            Vector3 toStrike = strikePoint - transform.position; toStrike.y = 0f;
            float distanceToTarget = toStrike.magnitude;
            // The enemy always faces the strike point, even while walking toward it.
            if (distanceToTarget > 0.001f) transform.rotation = Quaternion.LookRotation(toStrike, Vector3.up);
            // With a breach in play and no enemy target, the ring slot moves to the breach side of
            // the campfire.
            if (IsSiege && hasBreach || WallSection.TryGetBreachWaypoint(transform.position, target.transform.position, out _)) { if (!hasEnemyTarget) PreferBreachAttackSlot(settings); }
            if (!hasEnemyTarget && !hasAttackPosition && Time.time >= repathAt) AssignAttackPosition(settings);

            // When attacking the campfire, the enemy must stand within 0.2 of its slot before it
            // swings.
            bool pathStop = !hasEnemyTarget && hasAttackPosition && HorizontalDistance(transform.position, attackPosition) > 0.2f;
            // Walls between the enemy and the strike point stop the attack, unless the wall itself
            // is the target.
            bool blocked = wallTarget == null && WallSection.BlocksAttack(transform.position, strikePoint);
            if (distanceToTarget > reach + 0.01f || pathStop || blocked)
            {
                ResetAttack();
                // For structures the stop distance is min(0.8 × reach, agent radius + 0.15). A
                // reach of 1.5 and a radius of 0.32 give 0.47. Other targets stop at 95% of reach.
                float wallStop = (wallTarget != null || buildingTarget != null) ? Mathf.Min(reach * 0.8f, (SquadNavigationGrid.Active != null ? SquadNavigationGrid.Active.AgentRadius : 0.32f) + 0.15f) : reach * 0.95f;
                Vector3 goal = !hasEnemyTarget && hasAttackPosition ? attackPosition : strikePoint - toStrike.normalized * wallStop;
                goal = RedirectThroughBreach(goal);
                Walk(goal, settings); return;
            }
            if (!attacking)
            {
                // The first-attack delay counts down only while the enemy stands in range and
                // idle.
                if (attackPause > 0f) {
                    attackPause = Mathf.Max(0f, attackPause - Time.deltaTime);
                    if (skeletonAnimation != null) skeletonAnimation.SetIdle(); return;
                }
                GameAudioDirector.Play(GameSound.Swing, transform.position);
                attacking = true; attackTime = 0f; hitApplied = false;
            }
            attackTime += Time.deltaTime;
            // Impact moment within the swing. A duration of 1.32 and a fraction of 0.5 put the hit
            // at 0.66 seconds.
            float impactTime = AttackDuration * archetype.attackImpactFraction;
            if (!hitApplied && attackTime >= impactTime)
            {
                hitApplied = true;
                if (skeletonAnimation != null) skeletonAnimation.ApplyAttackImpact(impactTime, AttackDuration);
                // Damage lands only if the target is still in reach at impact. Otherwise the swing
                // plays out with no hit.
                if (distanceToTarget <= reach + 0.01f) {
                    float packFactor = nightDamageFactor;
                    // At night, outside the campfire's light, the darkness multiplier stacks on
                    // the night damage factor.
                    if (DayNightCycle.Active != null && DayNightCycle.Active.Phase == DayNightCycle.GamePhase.Night && !IsIlluminated)
                        packFactor *= settings.darknessDamageMultiplier;
                    // The first living target in priority order takes the hit. Walls take siege
                    // damage, towers take siege damage only from siege units, and the campfire is
                    // hit only when there is no other target.
                    if (wallTarget != null && wallTarget.IsAlive) wallTarget.TakeDamage(archetype.siegeDamage * packFactor);
                    else if (buildingTarget != null && buildingTarget.IsAlive) buildingTarget.TakeDamage((IsSiege ? settings.siegeDamage : settings.DamagePerHit) * packFactor);
                    else if (soldierTarget != null && soldierTarget.IsAlive) soldierTarget.TakeDamage(settings.DamagePerHit * packFactor);
                    else if (!hasEnemyTarget && target.IsBurning) target.Health.TakeDamage(settings.DamagePerHit * packFactor);
                }
            }
            if (skeletonAnimation != null) skeletonAnimation.SetAttack(attackTime, impactTime, AttackDuration);
            // attackPause is not reset after a swing, so the next swing starts on the following
            // frame.
            if (attackTime >= AttackDuration) attacking = false;
        }

        // Choose one wall and one tower, then a reachable opening through the
        // wall.
        private void SelectSiegeTarget()
        {
            // The plan is created lazily on first use. A destroyed stage object advances the stage
            // in the same frame.
            if (!hasSiegePlan) CreateSiegePlan();
            if (siegeStage == SiegeStage.Wall)
            {
                if (siegeWall != null && siegeWall.IsAlive)
                {
                    wallTarget = siegeWall;
                    return;
                }
                // A dead or missing wall opens a breach at its position, then control falls
                // through to the tower stage.
                OpenBreach(siegeWall != null ? siegeWall.transform.position : siegeWallPosition);
                siegeStage = SiegeStage.Tower;
            }
            if (siegeStage == SiegeStage.Tower)
            {
                if (siegeHasTower && siegeTower != null && siegeTower.IsAlive)
                {
                    buildingTarget = siegeTower;
                    return;
                }
                // In the Campfire stage no structure is set, so Update goes after the campfire.
                siegeStage = SiegeStage.Campfire;
            }
        }
        private void OpenBreach(Vector3 wallPos)
        {
            // Without a wall position or a campfire there is nothing to orient the breach by.
            if (wallPos == Vector3.zero && target == null) return;
            hasBreach = true; siegeWallPosition = wallPos;
            // The breach points from the wall toward the campfire, or behind the enemy's facing if
            // there is no campfire.
            Vector3 outward = target != null ? target.transform.position - wallPos : -transform.forward;
            outward.y = 0f;
            if (outward.sqrMagnitude < 0.0001f) outward = Vector3.forward;
            breachPoint = wallPos + outward.normalized * 2.5f;
            // Clears the slot and the route so both are recomputed around the opening, and
            // invalidates the shared grid.
            hasAttackPosition = false; route.Clear(); repathAt = 0f;
            if (SquadNavigationGrid.Active != null) SquadNavigationGrid.Active.Invalidate();
        }
        /// <summary>
        /// Swaps the goal for a breach waypoint while the enemy is still outside the walls or
        /// blocked. Returns the goal unchanged when already attacking a wall or when no breach
        /// applies.
        /// </summary>
        private Vector3 RedirectThroughBreach(Vector3 goal)
        {
            approachBreach = false;
            if (target == null || wallTarget != null) return goal;
            Vector3 preferred, goalWaypoint;
            // Siege units use their own breach. Others ask WallSection for a shared one.
            if (IsSiege && hasBreach) { preferred = breachPoint; goalWaypoint = siegeWallPosition; }
            else if (!WallSection.TryGetBreachWaypoint(transform.position, target.transform.position, out preferred, out goalWaypoint)) return goal;
            float breachDistance = HorizontalDistance(transform.position, preferred);
            float wallDistance = HorizontalDistance(transform.position, goalWaypoint);
            // Within 0.85 of the breach point, the enemy is treated as through it.
            if (breachDistance < 0.85f) return goal;
            float targetDistance = HorizontalDistance(transform.position, target.transform.position);
            float preferredDistanceToTarget = HorizontalDistance(preferred, target.transform.position);
            Vector3 wallDirection = goalWaypoint - target.transform.position; wallDirection.y = 0f;
            // wallDirection runs from the campfire to the wall. With the campfire at the origin
            // and the wall at z=10, an enemy at z=12 scores 2, which counts as beyond the wall. An
            // enemy at z=8 scores -2, which counts as inside.
            bool beyondWall = wallDirection.sqrMagnitude < 0.0001f ||
                              Vector3.Dot(transform.position - goalWaypoint, wallDirection.normalized) > -0.85f;
            bool blocked = WallSection.BlocksAttack(transform.position, goal) ||
                           WallSection.BlocksAttack(transform.position, target.transform.position);
            if (beyondWall || targetDistance > preferredDistanceToTarget + 0.35f || blocked)
            {
                approachBreach = true; repathAt = 0f;
                // Far from the wall (more than 2.2), the enemy aims 0.6 past the wall toward the
                // breach point. Closer in, it heads for the breach point itself.
                return wallDistance > 2.2f ? goalWaypoint + (preferred - goalWaypoint).normalized * 0.6f : preferred;
            }
            return goal;
        }
        /// <summary>
        /// Moves the ring slot onto the line from the campfire toward the breach wall.
        /// </summary>
        private void PreferBreachAttackSlot(EnemyArchetype settings)
        {
            if (target == null) return;
            Vector3 breachGoal, wallGoal = hasBreach ? siegeWallPosition : default;
            if (!hasBreach && !WallSection.TryGetBreachWaypoint(transform.position, target.transform.position, out breachGoal, out wallGoal)) return;
            // A zero wall position is treated as no breach.
            if (wallGoal == Vector3.zero) return;
            Vector3 outward = wallGoal - target.transform.position; outward.y = 0f;
            if (outward.sqrMagnitude < 0.0001f) return;
            attackPosition = target.transform.position + outward.normalized * (settings.AttackDistance * 0.98f);
            hasAttackPosition = true;
        }
        /// <summary>
        /// Builds a bounding box over all wall positions and takes its corner nearest the enemy.
        /// The wall nearest that corner and the tower nearest it in the same quadrant become the
        /// plan.
        /// </summary>
        private void CreateSiegePlan()
        {
            hasSiegePlan = true;
            siegeWall = null; siegeTower = null; siegeHasTower = false;
            Bounds castle = default;
            bool haveCastle = false;
            foreach (WallSection wall in WallSection.Active)
            {
                if (wall == null) continue;
                if (!haveCastle) { castle = new Bounds(wall.transform.position, Vector3.zero); haveCastle = true; }
                else castle.Encapsulate(wall.transform.position);
            }
            Vector3 corner = transform.position;
            if (haveCastle)
            {
                float closest = float.PositiveInfinity;
                // Bit 0 of index selects min or max x, and bit 1 selects min or max z, giving the
                // four corners.
                for (int index = 0; index < 4; index++)
                {
                    Vector3 candidate = new((index & 1) == 0 ? castle.min.x : castle.max.x,
                        transform.position.y, (index & 2) == 0 ? castle.min.z : castle.max.z);
                    float distance = HorizontalDistance(transform.position, candidate);
                    if (distance < closest) { closest = distance; corner = candidate; }
                }
                float nearest = float.PositiveInfinity;
                foreach (WallSection wall in WallSection.Active)
                {
                    if (wall == null) continue;
                    float cost = HorizontalDistance(corner, wall.transform.position);
                    if (cost < nearest) { nearest = cost; siegeWall = wall; }
                }
                // A wall that is already dead opens a breach at once. A wall that is no closer to
                // the campfire than the enemy is skipped, since the enemy is already inside.
                if (siegeWall != null && (!siegeWall.IsAlive || HorizontalDistance(transform.position, target.transform.position) <=
                    HorizontalDistance(siegeWall.transform.position, target.transform.position)))
                {
                    if (!siegeWall.IsAlive) OpenBreach(siegeWall.transform.position);
                    siegeWall = null;
                }
            }
            float best = float.PositiveInfinity;
            foreach (DestructibleBuilding building in DestructibleBuilding.Active)
            {
                if (building == null || !building.IsAlive || !building.IsTower) continue;
                Vector3 towerPosition = building.transform.position;
                // A tower counts only if it lies on the same side of the box centre as the chosen
                // corner on both the x and z axes.
                if (haveCastle && (towerPosition.x >= castle.center.x != corner.x >= castle.center.x ||
                    towerPosition.z >= castle.center.z != corner.z >= castle.center.z)) continue;
                float cost = HorizontalDistance(corner, towerPosition);
                if (cost < best) { best = cost; siegeTower = building; }
            }
            if (siegeWall != null) siegeWallPosition = siegeWall.transform.position;
            if (siegeTower != null) { siegeHasTower = true; siegeTowerPosition = siegeTower.transform.position; }
            // With no usable wall, the plan starts at the tower stage.
            siegeStage = siegeWall != null ? SiegeStage.Wall : SiegeStage.Tower;
        }

        /// <summary>
        /// Moves one step toward the goal along a grid path, with crowd separation and sideways
        /// detours. Without a grid the enemy stands still.
        /// </summary>
        private void Walk(Vector3 goal, EnemyArchetype settings)
        {
            SquadNavigationGrid grid = SquadNavigationGrid.Active;
            if (grid == null) return;

            // A new path is found when the timer expires, when the goal moves more than 1 unit, or
            // on any breach approach.
            if (Time.time >= repathAt || (goal - routeGoal).sqrMagnitude > 1f || approachBreach)
            {
                routeGoal = goal; waypoint = 0;
                // The repath time is jittered by ±15% so a crowd does not repath all in the same
                // frame.
                repathAt = Time.time + settings.EnemyRepathInterval * UnityEngine.Random.Range(0.85f, 1.15f);
                route.Clear();
                // A breach approach skips pathfinding and heads straight for the goal, which also
                // serves as the fallback route.
                bool found = !approachBreach && grid.FindPath(transform.position, goal, route);
                if (!found || route.Count == 0) { route.Clear(); route.Add(goal); }
            }
            while (waypoint < route.Count && HorizontalDistance(transform.position, route[waypoint]) < (waypoint == route.Count - 1 ? 0.02f : 0.18f)) waypoint++;
            if (waypoint >= route.Count) return;

            Vector3 toWaypoint = route[waypoint] - transform.position; toWaypoint.y = 0f;
            float remaining = toWaypoint.magnitude; Vector3 direction = toWaypoint.normalized;
            Vector3 push = Vector3.zero;
            foreach (SkeletonAttacker other in activeEnemies) {
                if (other == this || !other.IsAlive) continue;
                Vector3 away = transform.position - other.transform.position; away.y = 0f;
                float distance = away.magnitude; float minimum = Mathf.Max(settings.EnemySpacing, BodyRadius + other.BodyRadius);
                // Push strength falls off linearly. With a minimum gap of 1 and a distance of
                // 0.25, the push weight is 0.75.
                if (distance > 0.001f && distance < minimum) push += away / distance * (1f - distance / minimum);
            }
            if (!approachBreach) direction = (direction + push * settings.SeparationStrength).normalized;
            // The step is clamped to the remaining distance so the enemy never overshoots the
            // waypoint.
            float step = Mathf.Min(settings.MovementSpeed * movementFactor * Time.deltaTime, remaining);
            for (int attempt = 0; attempt < 5; attempt++) {
                // Attempts try 0, then 40 and -40, then 80 and -80 degrees, signed by
                // sidePreference. A breach approach scales these to 14 and 28 degrees.
                float angle = attempt == 0 ? 0f : ((attempt + 1) / 2) * 40f * ((attempt % 2 == 1 ? sidePreference : -sidePreference));
                if (approachBreach && attempt > 0) angle *= 0.35f;
                Vector3 delta = Quaternion.AngleAxis(angle, Vector3.up) * direction * step;
                Vector3 position = transform.position + delta;
                if (!approachBreach && (!grid.IsWalkable(position) || !grid.SegmentClear(transform.position, position))) continue;
                if (!approachBreach) { bool clear = true;
                // Rejects a step that brings the enemy closer to a neighbour already inside the
                // minimum gap. Steps that widen the gap are allowed, so overlapping enemies can
                // drift apart.
                foreach (SkeletonAttacker other in activeEnemies) { if (other == this || !other.IsAlive) continue; float current = HorizontalDistance(transform.position, other.transform.position); float after = HorizontalDistance(position, other.transform.position); if (after < Mathf.Max(settings.EnemySpacing*0.65f, BodyRadius+other.BodyRadius) && after < current - 0.001f) { clear = false; break; } }
                if (!clear) continue; }
                transform.position = position;
                if (delta.sqrMagnitude > 0.000001f) transform.rotation = Quaternion.LookRotation(delta, Vector3.up);
                if (skeletonAnimation != null) skeletonAnimation.SetWalk(delta.magnitude); return;
            }
            if (approachBreach && step > 0.0001f)
            {
                // Keep closing the distance along the breach lane rather than
                // waiting for sideways alternatives.
                transform.position += direction * step;
                if (direction.sqrMagnitude > 0.000001f) transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
                if (skeletonAnimation != null) skeletonAnimation.SetWalk(step);
            }
        }
        private void ResetAttack()
        {
            attacking = hitApplied = false;
            attackTime = 0f;
            if (skeletonAnimation != null) skeletonAnimation.SetIdle();
        }

        /// <summary>
        /// OnDied disables the component at the start of a death animation, so a dying enemy leaves
        /// the registry at that point and stops affecting slots and spacing.
        /// </summary>
        private void OnDisable()
        {
            activeEnemies.Remove(this);
            // A death plays its animation and Destroy()s the object. If the
            // player then saves, the deferred destroy can still be pending and
            // the enemy would be counted twice in its snapshot.
            if (health != null) health.Died -= OnDied;
            ResetAttack();
        }
        /// <summary>
        /// Ignores height by copying b's y into a. For example, (0,5,0) and (3,0,4) are 5 apart.
        /// </summary>
        private static float HorizontalDistance(Vector3 a, Vector3 b) { a.y = b.y; return Vector3.Distance(a, b); }

        private float attackPause; private Vector3 attackPosition; private bool hasAttackPosition;
        private float sidePreference;
        private int waypoint; private float repathAt; private Vector3 routeGoal;
        /// <summary>
        /// Registry of enabled enemies, shared by slot choice and separation.
        /// </summary>
        private static readonly HashSet<SkeletonAttacker> activeEnemies = new();

        /// <summary>
        /// Configures the animation from the archetype, registers the enemy, and subscribes to
        /// death. OnDisable undoes the last two.
        /// </summary>
        private void OnEnable()
        {
            if (skeletonAnimation != null && archetype != null) skeletonAnimation.Configure(archetype.animation, false);
            activeEnemies.Add(this);
            if (health != null) health.Died += OnDied;
        }

        private void OnDied()
        {
            if (deathHandled) return;
            deathHandled = true;
            Killed?.Invoke(this);
            // With an active animation, the component stops and the object is destroyed after the
            // death clip. Otherwise the object is deactivated and destroyed at once.
            if (skeletonAnimation != null && skeletonAnimation.isActiveAndEnabled)
            {
                skeletonAnimation.PlayDeath();
                enabled = false;
                Destroy(gameObject, skeletonAnimation.DeathDuration);
            }
            else { gameObject.SetActive(false); Destroy(gameObject); }
        }

        /// <summary>
        /// Clears the static registry and event when the subsystem registers, so entries from a
        /// previous play session do not carry over when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRegistry() { activeEnemies.Clear(); Killed = null; }
    }
}
