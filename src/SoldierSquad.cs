/*
 * Runs a group of SoldierUnit children as one squad. It tracks their health through roster slots
 * that outlive individual units, moves them along a checkpoint route built from the shared
 * navigation grid, and places each member in a grid or single-file formation slot. MoveTo picks a
 * leader near the living centre and plans the route. Update advances the waypoint once every
 * marching member reaches its slot, and re-plans when the squad is blocked or stalled. In the day
 * phase, empty slots are refilled from the recovery prefab. CaptureState and RestoreState carry
 * the roster, poses and any active move through SquadSnapshot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheLastFort
{
    /// <summary>
    /// Runs before components left at the default execution order, so member destinations are set
    /// before default-order scripts update in the same frame.
    /// </summary>
    [DefaultExecutionOrder(-20)]
    public sealed class SoldierSquad : MonoBehaviour
    {
        public enum SquadState { Waiting, Moving, Combat, Regrouping }
        /// <summary>
        /// Roster entry that stays after its unit dies. Unit may be null or dead, and MaximumHealth
        /// keeps the last known maximum so the squad total does not shrink on losses.
        /// </summary>
        private sealed class MemberSlot { public SoldierUnit Unit; public float MaximumHealth; }

        [SerializeField] private string displayName = "Отряд мечников";
        [SerializeField] private string unitTypeId = "swords";
        [SerializeField] private Sprite portrait;
        [Header("Day Recovery")]
        [SerializeField, Tooltip("Бесплатно восстанавливать здоровье и состав днём. Разбитые отряды сохраняются и ждут восстановления.")] private bool recoverDuringDay = true;
        [SerializeField, Min(0.5f), Tooltip("Радиус поиска свободного места для возвращающихся бойцов.")] private float recoverySearchRadius = 4f;
        [SerializeField, Min(0.1f)] private float recoveryRetryInterval = 0.5f;
        [SerializeField] private SoldierUnit recoveryPrefab;
        [Header("Formation")]
        [SerializeField, Min(0.3f)] private float formationSpacing = 0.9f;
        [SerializeField, Min(1f)] private float cohesionRadius = 2.6f;
        [SerializeField, Min(0.5f)] private float combatRadius = 3f;
        [SerializeField, Range(0.1f, 1f)] private float marchSpeedRatio = 0.8f;
        [SerializeField, Min(0.1f)] private float repathInterval = 0.8f;
        [SerializeField, Min(0.4f)] private float compressedSpacing = 0.7f;
        [SerializeField, Min(0.4f)] private float checkpointSpacing = 1.2f;
        [SerializeField, Min(0.1f)] private float checkpointArrival = 0.35f;
        [SerializeField, Min(0.5f)] private float stalledRepathDelay = 2f;

        /// <summary>
        /// Attached units, dead ones included. Day recovery is the only place that prunes dead or
        /// null entries from this list.
        /// </summary>
        private readonly List<SoldierUnit> members = new List<SoldierUnit>();
        /// <summary>
        /// Order used to hand out formation slots, with the leader first when one was chosen.
        /// </summary>
        private readonly List<SoldierUnit> marchOrder = new List<SoldierUnit>();
        private readonly List<MemberSlot> roster = new List<MemberSlot>();
        /// <summary>
        /// Last slot given to each member. Update and ShouldWait measure progress against it.
        /// </summary>
        private readonly Dictionary<SoldierUnit, Vector3> destinations = new Dictionary<SoldierUnit, Vector3>();
        /// <summary>
        /// rawRoute is filled by FindPath, checkpoints is that path resampled from the leader's
        /// position, and reservedSlots holds the slots already taken during one AssignDestinations
        /// pass.
        /// </summary>
        private readonly List<Vector3> rawRoute = new List<Vector3>(), checkpoints = new List<Vector3>(), reservedSlots = new List<Vector3>();
        /// <summary>
        /// Index of the checkpoint the squad is currently heading for.
        /// </summary>
        private int waypoint;
        private Vector3 anchor, forward, goal;
        private bool hasOrder, formationDirty;
        /// <summary>
        /// bestRemaining and lastProgressAt detect a stalled march. recoveryAt throttles day
        /// recovery.
        /// </summary>
        private float repathAt, lastProgressAt, bestRemaining, recoveryAt;
        private string saveId; private string ownerSlot;

        /// <summary>
        /// Falls back to the scene-derived key whenever no id has been stored.
        /// </summary>
        public string UnitTypeId => unitTypeId; public string SaveId => !string.IsNullOrEmpty(saveId) ? saveId : SceneSaveKey.For(transform);
        /// <summary>
        /// Anchor reports the live centre of the living members, not the private anchor field.
        /// </summary>
        public event Action HealthChanged; public bool IsSelected { get; private set; } public Vector3 Anchor => LivingCenter; public bool IsMoving => hasOrder;
        public string DisplayName => displayName; public Sprite Portrait => portrait;

        /// <summary>
        /// Combat wins as soon as any living member is engaged. Otherwise Moving holds while a
        /// squad order is active, Regrouping while only individual members still move, and Waiting
        /// in all other cases.
        /// </summary>
        public SquadState State
        {
            get
            {
                bool moving = false;
                foreach (var member in members)
                {
                    if (member == null || !member.IsAlive) continue;
                    if (member.IsEngaged) return SquadState.Combat;
                    moving |= member.IsMoving;
                }
                return hasOrder ? SquadState.Moving : moving ? SquadState.Regrouping : SquadState.Waiting;
            }
        }

        public float MarchSpeedRatio => marchSpeedRatio;
        public Vector3 LivingCenter
        {
            get
            {
                Vector3 sum = Vector3.zero; int count = 0;
                foreach (var m in members) if (m != null && m.IsAlive) { sum += m.transform.position; count++; }
                // With no living member, the last formation anchor stands in for the centre.
                return count > 0 ? sum / count : anchor;
            }
        }
        public int LivingCount { get { int count = 0; foreach (var m in members) if (m != null && m.IsAlive) count++; return count; } }
        /// <summary>
        /// Sums over members, not the roster, so units pruned by day recovery stop counting.
        /// </summary>
        public float CurrentHealth { get { float sum = 0f; foreach (var m in members) if (m != null && m.Health != null) sum += m.Health.CurrentHealth; return sum; } }
        /// <summary>
        /// Counts every roster slot, dead ones included. For example, five slots of 100 with two
        /// dead still give 500.
        /// </summary>
        public float MaxHealth { get { float sum = 0f; foreach (var slot in roster) sum += slot.MaximumHealth; return sum; } }

        private void Awake()
        {
            saveId = SceneSaveKey.For(transform);
            anchor = transform.position; forward = transform.forward;
            // Passing true also collects inactive child units.
            foreach (var unit in GetComponentsInChildren<SoldierUnit>(true)) Add(unit);
        }

        private void Start()
        {
            if (recoverDuringDay && recoveryPrefab == null) Debug.LogError("Для дневного восстановления отряда назначьте Recovery Prefab.", this);
            // Skips the initial form-up when an order already exists. Otherwise the squad forms a
            // grid around the leader's current position.
            if (!hasOrder) { SoldierUnit leader = ChooseLeader(); if (leader != null) anchor = leader.transform.position; BuildMarchOrder(leader); AssignDestinations(false); }
        }

        public void Add(SoldierUnit unit)
        {
            // Null and already-attached units are ignored.
            if (unit == null || members.Contains(unit)) return;
            // The slot's maximum is taken at join time, or zero when the unit has no Health
            // component.
            roster.Add(new MemberSlot { Unit = unit, MaximumHealth = unit.Health != null ? unit.Health.MaxHealth : 0f });
            AttachMember(unit); marchOrder.Add(unit);
            formationDirty = true;
            HealthChanged?.Invoke();
        }

        private void AttachMember(SoldierUnit unit)
        {
            // Does not touch the roster. Callers create or fill the slot themselves. The unit
            // inherits the squad's current selection state.
            members.Add(unit); unit.AssignSquad(this); unit.SetSelected(IsSelected);
            if (unit.Health != null) unit.Health.Changed += OnMemberHealthChanged;
        }

        /// <summary>
        /// Ignores its arguments and refreshes the maximum of every slot whose unit still has
        /// Health. Slots without a unit keep their stored value.
        /// </summary>
        private void OnMemberHealthChanged(float current, float maximum)
        {
            foreach (var slot in roster)
                if (slot.Unit != null && slot.Unit.Health != null) slot.MaximumHealth = slot.Unit.Health.MaxHealth;
            HealthChanged?.Invoke();
        }
        private void OnDestroy() { foreach (var m in members) if (m != null && m.Health != null) m.Health.Changed -= OnMemberHealthChanged; }

        public void MemberDied()
        {
            formationDirty = true;
            HealthChanged?.Invoke();
            // When the last living member dies, the route and order are dropped, the anchor
            // returns to the squad transform, and the squad is deselected.
            if (LivingCount == 0) { hasOrder = false; anchor = transform.position; checkpoints.Clear(); destinations.Clear(); marchOrder.Clear(); SetSelected(false); }
        }

        public void ConfigureRecoveryPrefab(SoldierUnit prefab) => recoveryPrefab = prefab;
        /// <summary>
        /// Without a saved id, a fresh GUID in "N" format (32 hex digits, no dashes) becomes the
        /// save id.
        /// </summary>
        public void SetOwnership(string slotId, string savedId = null) { ownerSlot = slotId; saveId = string.IsNullOrEmpty(savedId) ? Guid.NewGuid().ToString("N") : savedId; }

        public SquadSnapshot CaptureState()
        {
            var snap = new SquadSnapshot{id=SaveId,ownerSlot=ownerSlot,displayName=displayName,unitTypeId=unitTypeId,home=transform.position,rotation=transform.rotation,moving=hasOrder,goal=goal};
            foreach (var slot in roster)
            {
                bool alive = slot.Unit != null && slot.Unit.IsAlive;
                // Dead slots are written with zero health at the squad's own pose, so a restore
                // keeps the same slot count.
                snap.members.Add(new SquadMemberSnapshot{alive=alive,maximum=slot.MaximumHealth,current=alive?slot.Unit.Health.CurrentHealth:0f,position=alive?slot.Unit.transform.position:transform.position,rotation=alive?slot.Unit.transform.rotation:transform.rotation});
            }
            return snap;
        }
        public bool CanRestoreMembers => recoveryPrefab != null && recoveryPrefab.Configuration != null && recoveryPrefab.Configuration.IsValid && CanRestoreType(recoveryPrefab.Configuration.typeId);
        /// <summary>
        /// An empty type id matches only a squad whose unitTypeId is "swords".
        /// </summary>
        public bool CanRestoreType(string type) => !string.IsNullOrEmpty(type) ? unitTypeId == type : unitTypeId == "swords";
        /// <summary>
        /// Throws before changing anything if no prefab is set. It then destroys the current
        /// members and rebuilds one roster slot per saved member. Dead entries become empty slots
        /// that day recovery can refill later.
        /// </summary>
        public void RestoreState(SquadSnapshot data)
        {
            if (recoveryPrefab == null) throw new InvalidOperationException("Не назначен префаб бойца сохранённого отряда.");
            foreach (var member in members)
            {
                if (member == null) continue;
                if (member.Health != null) member.Health.Changed -= OnMemberHealthChanged;
                // Destroy is deferred to the end of the frame, so the object is deactivated first
                // to take it out of play at once.
                member.gameObject.SetActive(false); Destroy(member.gameObject);
            }
            members.Clear(); roster.Clear(); marchOrder.Clear(); destinations.Clear(); checkpoints.Clear(); hasOrder = false; IsSelected = false;
            saveId = data.id; ownerSlot = data.ownerSlot; displayName = data.displayName; transform.SetPositionAndRotation(data.home, data.rotation); forward = transform.forward; anchor = data.home;
            foreach (var info in data.members)
            {
                // The slot starts from the prefab's maximum. The saved maximum and current health
                // are then applied to the spawned unit.
                var slot = new MemberSlot{MaximumHealth=recoveryPrefab.MaximumHealth}; roster.Add(slot);
                if (!info.alive) continue;
                var unit = Instantiate(recoveryPrefab, info.position, info.rotation, transform);
                recoveryPrefab.Configuration.RestoreHealth(unit.Health, info.maximum, info.current); slot.Unit = unit; AttachMember(unit);
            }
            var leader = ChooseLeader(); if (leader != null) anchor = leader.transform.position; BuildMarchOrder(leader);
            // A saved move is resumed by planning a fresh route from the new leader to the saved
            // goal.
            if (data.moving && LivingCount > 0) MoveTo(data.goal); else AssignDestinations(false);
            formationDirty = true; HealthChanged?.Invoke();
        }

        /// <summary>
        /// Runs at most once per retry interval and only in the Day phase. It prunes dead members
        /// from the members list, heals living slot units to full, and respawns units into empty
        /// slots at free spots near the leader. A slot that finds no spot stays empty until the
        /// next attempt.
        /// </summary>
        private void RecoverDuringDay()
        {
            var cycle = DayNightCycle.Active;
            if (!recoverDuringDay || cycle == null || cycle.Phase != DayNightCycle.GamePhase.Day || Time.time < recoveryAt) return;
            // The interval is clamped to at least 0.1 s, so a tiny setting cannot make this run
            // every frame.
            recoveryAt = Time.time + Mathf.Max(0.1f, recoveryRetryInterval);
            // Iterates backwards so RemoveAt does not skip the entry that shifts into the removed
            // index.
            for (int i = members.Count - 1; i >= 0; i--)
            {
                var unit = members[i];
                if (unit == null || !unit.IsAlive) { if (unit != null && unit.Health != null) unit.Health.Changed -= OnMemberHealthChanged; members.RemoveAt(i); }
            }
            var leader = ChooseLeader();
            Vector3 reference = leader != null ? leader.transform.position : transform.position;
            bool restored = false;
            foreach (var slot in roster)
            {
                if (slot.Unit != null && slot.Unit.IsAlive) slot.Unit.Health.RestoreFullHealth();
                else if (recoveryPrefab != null && FindRecoveryPosition(reference, out var position))
                {
                    // Removes the dead unit's object before a new unit takes over its slot.
                    if (slot.Unit != null) { slot.Unit.gameObject.SetActive(false); Destroy(slot.Unit.gameObject); }
                    var unit = Instantiate(recoveryPrefab, position, transform.rotation, transform);
                    slot.Unit = unit; slot.MaximumHealth = unit.Health.MaxHealth; AttachMember(unit); restored = true;
                }
            }
            // When nothing was respawned, the formation and march order are left untouched.
            if (!restored) return;
            leader = ChooseLeader();
            // The anchor is only moved while idle, so an active march keeps its current
            // checkpoint.
            if (!hasOrder && leader != null) anchor = leader.transform.position;
            BuildMarchOrder(leader); formationDirty = true; HealthChanged?.Invoke();
        }

        /// <summary>
        /// Scans rings spaced by the formation step out to recoverySearchRadius and returns the
        /// first walkable sample clear of every living active unit. With radius 4 and spacing 0.9,
        /// rings = ceil(4.44) = 5 with radii 0, 0.9, 1.8, 2.7, 3.6 and 4.0 (the last one capped).
        /// Ring 0 is a single sample at the origin, and ring 1 takes ceil(2π·0.9/0.9) = 7 samples.
        /// </summary>
        private bool FindRecoveryPosition(Vector3 origin, out Vector3 position)
        {
            position = origin;
            var navigation = SquadNavigationGrid.Active;
            if (navigation == null || recoveryPrefab == null) return false;
            float step = Mathf.Max(0.3f, formationSpacing);
            int rings = Mathf.CeilToInt(recoverySearchRadius / step);
            for (int ring = 0; ring <= rings; ring++)
            {
                float radius = Mathf.Min(ring * step, recoverySearchRadius);
                int samples = ring == 0 ? 1 : Mathf.Max(6, Mathf.CeilToInt(Mathf.PI * 2f * radius / step));
                for (int sample = 0; sample < samples; sample++)
                {
                    float angle = sample * Mathf.PI * 2f / samples;
                    Vector3 candidate = origin + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * radius;
                    if (!navigation.IsWalkable(candidate)) continue;
                    bool free = true;
                    foreach (var other in SoldierUnit.Active)
                    {
                        if (other == null || !other.IsAlive) continue;
                        // The required gap is the larger of the ring step and the two body radii
                        // added together.
                        float required = Mathf.Max(step, recoveryPrefab.BodyRadius + other.BodyRadius);
                        if (HorizontalSquared(other.transform.position, candidate) < required * required) { free = false; break; }
                    }
                    if (free) { position = candidate; return true; }
                }
            }
            return false;
        }

        public bool NeedsRegroup(Vector3 point) => HorizontalSquared(LivingCenter, point) > cohesionRadius * cohesionRadius;
        /// <summary>
        /// A weapon range can widen the engage distance but never shrinks it below combatRadius.
        /// </summary>
        public bool CanEngage(Vector3 point, float weaponRange = 0f) { float range = Mathf.Max(combatRadius, weaponRange); return HorizontalSquared(LivingCenter, point) <= range * range; }
        /// <summary>
        /// True when the unit is more than cohesionRadius from some mate that is farther from its
        /// own slot than this unit is, with arrival² as margin. Squared distances are compared
        /// throughout. For example, with arrival 0.35 a unit 1 m from its slot (own = 1) waits for
        /// a mate 3 m away and 2 m from its slot, because 1 + 0.1225 &lt; 4.
        /// </summary>
        public bool ShouldWait(SoldierUnit unit)
        {
            if (!hasOrder || !destinations.TryGetValue(unit, out var destination)) return false;
            float own = HorizontalSquared(unit.transform.position, destination);
            foreach (var mate in members)
            {
                if (mate == null || mate == unit || !mate.IsAlive || !destinations.TryGetValue(mate, out var mateDestination)) continue;
                float separation = HorizontalSquared(unit.transform.position, mate.transform.position);
                if (separation > cohesionRadius * cohesionRadius && own + checkpointArrival * checkpointArrival < HorizontalSquared(mate.transform.position, mateDestination)) return true;
            }
            return false;
        }

        public void SetSelected(bool value)
        {
            IsSelected = value;
            foreach (var member in members) if (member != null) member.SetSelected(value);
        }

        /// <summary>
        /// Picks the living member on walkable ground nearest the living centre. Returns null when
        /// there is no grid or no member stands on a walkable cell.
        /// </summary>
        private SoldierUnit ChooseLeader()
        {
            var navigation = SquadNavigationGrid.Active; var center = LivingCenter; SoldierUnit best = null; float bestDistance = float.PositiveInfinity;
            foreach (var member in members)
            {
                if (member == null || !member.IsAlive || navigation == null || !navigation.IsWalkable(member.transform.position)) continue;
                float distance = HorizontalSquared(member.transform.position, center);
                if (distance < bestDistance) { bestDistance = distance; best = member; }
            }
            return best;
        }

        private void BuildMarchOrder(SoldierUnit leader)
        {
            // The leader goes first, then the other living members in attach order.
            marchOrder.Clear(); if (leader != null) marchOrder.Add(leader);
            foreach (var member in members) if (member != null && member.IsAlive && member != leader) marchOrder.Add(member);
        }

        /// <summary>
        /// The goal is stored even when planning fails. On failure the squad forms up in place
        /// around the leader and the call returns false. Combat is cancelled for every member about
        /// to march.
        /// </summary>
        public bool MoveTo(Vector3 destination)
        {
            goal = destination; var leader = ChooseLeader(); if (leader == null) return false;
            BuildMarchOrder(leader); foreach (var member in marchOrder) member.CancelCombat();
            if (PlanRoute(leader)) return true;
            hasOrder = false; anchor = leader.transform.position; AssignDestinations(false); return false;
        }

        /// <summary>
        /// Splits each path leg into ceil(length / checkpointSpacing) equal steps, so a 3 m leg at
        /// spacing 1.2 adds points at 1, 2 and 3 m. Points within 0.05 m horizontally of the
        /// previous checkpoint (0.0025 squared) are dropped.
        /// </summary>
        private bool PlanRoute(SoldierUnit leader)
        {
            repathAt = Time.time + repathInterval;
            var navigation = SquadNavigationGrid.Active;
            Vector3 from = leader.transform.position;
            // When FindPath fails, the old checkpoints and order are kept, and the caller decides
            // what to do.
            if (navigation == null || !navigation.FindPath(from, goal, rawRoute)) return false;
            checkpoints.Clear(); checkpoints.Add(from); Vector3 previous = from;
            foreach (var next in rawRoute)
            {
                float length = Vector3.Distance(previous, next); int steps = Mathf.Max(1, Mathf.CeilToInt(length / checkpointSpacing));
                for (int step = 1; step <= steps; step++)
                {
                    Vector3 point = Vector3.Lerp(previous, next, step / (float)steps);
                    if (HorizontalSquared(checkpoints[checkpoints.Count - 1], point) > 0.0025f) checkpoints.Add(point);
                }
                previous = next;
            }
            // A route that collapses to the start point yields no order, but the call still
            // returns true and the squad forms up there.
            waypoint = checkpoints.Count > 1 ? 1 : 0; hasOrder = checkpoints.Count > 1; anchor = checkpoints[waypoint];
            if (hasOrder) forward = (anchor - checkpoints[0]).normalized;
            AssignDestinations(hasOrder); return true;
        }

        private void Update()
        {
            // Nothing moves while the game is paused.
            if (Time.timeScale <= 0f) return;
            RecoverDuringDay();
            if (LivingCount == 0 || SquadNavigationGrid.Active == null) return;
            // Dead members are removed before reassigning, so slot indices stay compact.
            if (formationDirty) { marchOrder.RemoveAll(member => member == null || !member.IsAlive); AssignDestinations(hasOrder); }
            if (!hasOrder) return;
            bool arrived = true, blocked = false;
            float remaining = 0f;
            foreach (var member in marchOrder)
            {
                // Members without a destination are skipped and cannot hold the squad back.
                if (member == null || !member.IsAlive || !destinations.TryGetValue(member, out var destination)) continue;
                float distance = Mathf.Sqrt(HorizontalSquared(member.transform.position, destination));
                remaining += distance;
                arrived &= distance <= checkpointArrival;
                blocked |= member.NavigationBlocked || !SquadNavigationGrid.Active.IsWalkable(destination);
            }
            // Only an improvement of more than 0.05 m in total remaining distance resets the stall
            // timer.
            if (remaining < bestRemaining - 0.05f) { bestRemaining = remaining; lastProgressAt = Time.time; }
            if (arrived)
            {
                waypoint++;
                // Past the last checkpoint the order ends, and the following call forms a grid at
                // the final point facing the last travel direction.
                if (waypoint >= checkpoints.Count) { hasOrder = false; anchor = checkpoints[checkpoints.Count - 1]; } else { anchor = checkpoints[waypoint]; forward = (anchor - checkpoints[waypoint - 1]).normalized; }
                AssignDestinations(hasOrder); return;
            }
            // Re-plans only after repathInterval, and only when the squad is blocked or has made
            // no progress for stalledRepathDelay. The grid is invalidated first so the new path
            // sees fresh walkability. If planning fails, the squad keeps its old route and tries
            // again next interval.
            if (Time.time >= repathAt && (blocked || Time.time - lastProgressAt >= stalledRepathDelay))
            {
                var navigation = SquadNavigationGrid.Active; navigation.Invalidate(); var leader = ChooseLeader();
                if (leader != null) { BuildMarchOrder(leader); PlanRoute(leader); }
                repathAt = Time.time + repathInterval;
            }
        }

        /// <summary>
        /// Walks back along the checkpoints from the current waypoint by the given distance and
        /// clamps at the first checkpoint. With 1.2 m legs, going 2.1 back crosses one full leg and
        /// then 0.9 into the next.
        /// </summary>
        private Vector3 TrailPoint(float behind)
        {
            Vector3 point = checkpoints[waypoint];
            for (int index = waypoint; index > 0; index--)
            {
                Vector3 previous = checkpoints[index - 1];
                float segment = Vector3.Distance(point, previous);
                if (behind <= segment) return Vector3.MoveTowards(point, previous, behind);
                behind -= segment; point = previous;
            }
            return point;
        }

        /// <summary>
        /// While marching, member i goes in single file i·compressedSpacing behind the current
        /// checkpoint. While idle, members fill a grid of ceil(√n) files centred on the anchor.
        /// With n = 5: files = 3 and rows = 2. The front row takes lateral offsets -1, 0, 1 and
        /// sits +0.5 along forward. The back row has 2 columns at -0.5 and 0.5 and sits -0.5. All
        /// offsets are scaled by formationSpacing.
        /// </summary>
        private void AssignDestinations(bool marching)
        {
            formationDirty = false;
            var navigation = SquadNavigationGrid.Active;
            if (navigation == null || LivingCount == 0) return;
            reservedSlots.Clear(); destinations.Clear();
            int files = Mathf.CeilToInt(Mathf.Sqrt(LivingCount)), rows = Mathf.CeilToInt(LivingCount / (float)files);
            var right = Vector3.Cross(Vector3.up, forward).normalized; int marchIndex = 0;
            foreach (var member in marchOrder)
            {
                if (member == null || !member.IsAlive) continue;
                int row = marchIndex / files, columns = Mathf.Min(files, LivingCount - row * files);
                Vector3 slot = marching
                    ? TrailPoint(marchIndex * compressedSpacing)
                    : anchor + (right * ((marchIndex % files) - (columns - 1) * 0.5f) - forward * (row - (rows - 1) * 0.5f)) * formationSpacing;
                // Fallback search: rings 0–3 at multiples of compressedSpacing and 12 angles 30°
                // apart around the source, each reachable by a clear segment. The score favours
                // nearness to the ideal slot and weights distance from the member by 0.2. If every
                // candidate fails, the member keeps its current position.
                if (!SlotAvailable(slot, navigation))
                {
                    Vector3 source = marching ? TrailPoint(marchIndex * compressedSpacing) : anchor;
                    Vector3 best = member.transform.position; float bestScore = float.PositiveInfinity;
                    for (int ring = 0; ring < 4; ring++)
                    for (int step = 0; step < 12; step++)
                    {
                        float angle = step * Mathf.PI / 6f;
                        Vector3 candidate = source + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring * compressedSpacing;
                        if (!SlotAvailable(candidate, navigation) || !navigation.SegmentClear(source, candidate)) continue;
                        float score = HorizontalSquared(candidate, slot) + HorizontalSquared(candidate, member.transform.position) * 0.2f;
                        if (score < bestScore) { bestScore = score; best = candidate; }
                    }
                    slot = best;
                }
                // Reserving the slot keeps later members from taking a point too close to it.
                reservedSlots.Add(slot); destinations[member] = slot; member.SetFormationDestination(slot, marching); marchIndex++;
            }
            // Resets stall tracking, so the first measurement against the new slots counts as
            // progress.
            lastProgressAt = Time.time; bestRemaining = float.PositiveInfinity;
        }

        private bool SlotAvailable(Vector3 point, SquadNavigationGrid navigation)
        {
            if (!navigation.IsWalkable(point)) return false;
            // A point is refused within √0.65 · compressedSpacing of a reserved slot, which is
            // about 0.56 m at the default 0.7.
            foreach (var used in reservedSlots) if (HorizontalSquared(used, point) < compressedSpacing * compressedSpacing * 0.65f) return false;
            return true;
        }
        /// <summary>
        /// Copies b's height into a, so only the horizontal distance is measured.
        /// </summary>
        private static float HorizontalSquared(Vector3 a, Vector3 b) { a.y = b.y; return (a - b).sqrMagnitude; }
    }
}
