using System.Collections.Generic;
using UnityEngine;

namespace TheLastFort
{
    /// <summary>
    /// Keeps a static registry of enabled sections so that breach and line-of-sight checks can
    /// query every wall without a scene search.
    /// </summary>
    public sealed class WallSection : MonoBehaviour
    {
        [SerializeField] private Health health;
        [SerializeField] private BoxCollider solidCollider;
        [SerializeField] private GameObject[] levelVisuals;
        [SerializeField] private GameObject rubble;
        [SerializeField] private Transform healthBarAnchor;

        private int level;
        private bool wasAlive = true;
        private const float BreachNeighbourDistance = 1.85f;

        public Health Health => health;
        public bool IsAlive => isActiveAndEnabled && health != null && health.IsAlive;

        /// <summary>
        /// Holds enabled sections, including ones that are already destroyed. TryGetBreachWaypoint
        /// relies on dead sections staying in this set.
        /// </summary>
        private static readonly HashSet<WallSection> active = new();
        /// <summary>
        /// This is a single shared hit buffer. A wall's ray reports no more than 32 hits.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[32];

        public static IReadOnlyCollection<WallSection> Active => active;

        private void OnEnable()
        {
            active.Add(this);
            if (health != null) health.Changed += OnChanged;
            // Capturing the state on enable means a section that is enabled while already dead
            // does not later count as a fresh death and collapse its neighbours.
            wasAlive = IsAlive;
            Refresh();
        }

        private void OnDisable()
        {
            active.Remove(this);
            if (health != null) health.Changed -= OnChanged;
        }

        public Vector3 ClosestPoint(Vector3 point) => solidCollider.ClosestPoint(point);
        public void TakeDamage(float amount)
        {
            if (IsAlive) health.TakeDamage(amount);
        }

        public void ApplyLevel(int index, BuildingLevelConfiguration.Level settings)
        {
            level = index;
            solidCollider.size = new Vector3(
                solidCollider.size.x,
                settings.wallHeight,
                settings.wallThickness);
            solidCollider.center = new Vector3(0f, settings.wallHeight * 0.5f, 0f);
            if (healthBarAnchor != null)
                healthBarAnchor.localPosition = new Vector3(0f, settings.wallHeight + 0.5f, 0f);
            // A level change rebuilds the section at full health, so it counts as alive again for
            // the next breach check.
            health.RestoreSavedState(settings.maximumHealth, settings.maximumHealth);
            wasAlive = true;
            Refresh();
        }

        private void OnChanged(float current, float maximum)
        {
            // This holds the aliveness after the change. The name compares it with the state
            // recorded before.
            var wasActive = IsAlive;
            Refresh();
            // Гибель считается один раз независимо от того, кто наносит урон
            if (wasAlive && !wasActive && !clearingBreachGap) ClearAdjacentBreachGap();
            wasAlive = wasActive;
            // При полном разрушении стена пропадает между кадрами — пересобрать сетку после пролома,
            // иначе отряд не выберет сознательный вылаз
            if (SquadNavigationGrid.Active != null) SquadNavigationGrid.Active.Invalidate();
        }

        /// <summary>
        /// Collapsing a neighbour raises its own Changed event. Without this guard, each collapsed
        /// neighbour would collapse the next one, and the whole wall would fall in a chain. With
        /// it, one death takes down at most one section on each side. RestoreHealth sets it too.
        /// </summary>
        private static bool clearingBreachGap;

        /// <summary>При разрушении секции обрушивает ближайшие живые секции слева и справа,
        /// чтобы пролом был достаточно широким для прохода.</summary>
        private void ClearAdjacentBreachGap()
        {
            clearingBreachGap = true;
            try
            {
                WallSection left = null, right = null;
                // Searching starts at the squared limit, 1.85² = 3.4225, so only sections within
                // 1.85 on XZ qualify.
                float bestLeft = BreachNeighbourDistance * BreachNeighbourDistance, bestRight = bestLeft;
                var origin = transform.position;
                var axis = transform.right; axis.y = 0f;
                // A vertical right axis has no horizontal part, so world X is used instead.
                // Normalize runs in both cases.
                if (axis.sqrMagnitude < 0.0001f) axis = Vector3.right; axis.Normalize();
                foreach (var candidate in active)
                {
                    if (candidate == null || candidate == this || !candidate.IsAlive) continue;
                    var offset = candidate.transform.position - origin; offset.y = 0f;
                    var distance = offset.sqrMagnitude;
                    // Sections at nearly the same XZ position are skipped, because they have no
                    // meaningful side.
                    if (distance > BreachNeighbourDistance * BreachNeighbourDistance || distance < 0.0001f) continue;
                    // A negative projection on the local right axis counts as left. A section
                    // exactly perpendicular (dot 0) counts as right.
                    if (Vector3.Dot(offset, axis) < 0f)
                    {
                        if (distance < bestLeft) { bestLeft = distance; left = candidate; }
                    }
                    else if (distance < bestRight) { bestRight = distance; right = candidate; }
                }
                left?.CollapseForBreach();
                right?.CollapseForBreach();
            }
            finally { clearingBreachGap = false; }
        }

        /// <summary>
        /// Loads saved current health. A section that was already down in the save is no fresh
        /// death, so it collapses none of its neighbours.
        /// </summary>
        public void RestoreHealth(float current)
        {
            clearingBreachGap = true;
            try { health.RestoreSavedState(health.MaxHealth, current); }
            finally { clearingBreachGap = false; }
        }

        private void CollapseForBreach()
        {
            if (!IsAlive || health == null) return;
            // This kills the section by setting current health to 0 directly, rather than through
            // TakeDamage.
            health.RestoreSavedState(health.MaxHealth, 0f);
        }

        private void Refresh()
        {
            bool alive = health != null && health.IsAlive;
            if (solidCollider != null) solidCollider.enabled = alive;
            if (levelVisuals != null && levelVisuals.Length > 0)
            {
                // An out-of-range level shows the last visual instead of hiding all of them.
                int visibleLevel = Mathf.Clamp(level, 0, levelVisuals.Length - 1);
                for (var i = 0; i < levelVisuals.Length; i++)
                    if (levelVisuals[i] != null) levelVisuals[i].SetActive(alive && i == visibleLevel);
            }
            if (rubble != null) rubble.SetActive(!alive);
        }

        /// <summary>Проверяет, перекрывает ли живая стена прямую линию стрелка до цели.</summary>
        public static bool BlocksAttack(Vector3 from, Vector3 to)
        {
            // Стрелу считаем выпущенной с высоты тела, поэтому проверка не стартует из-под каменного основания
            from.y += 0.9f;
            to.y += 0.9f;
            var offset = to - from;
            var count = Physics.RaycastNonAlloc(from, offset.normalized, hits, offset.magnitude,
                ~0, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++)
            {
                var wall = hits[i].collider.GetComponent<WallSection>();
                if (wall != null && wall.IsAlive) return true;
            }
            // A full buffer may leave more hits unchecked, so it is treated as blocked.
            return count == hits.Length;
        }

        /// <summary>Ближайшая точка с внутренней стороны стены. Монстр идёт к этой точке через пролом.</summary>
        public static bool TryGetBreachWaypoint(Vector3 from, Vector3 campfire, out Vector3 waypoint)
            => TryGetBreachWaypoint(from, campfire, out waypoint, out _);

        /// <summary>
        /// Picks the dead section nearest to the monster on XZ. It returns a point 2.2 inward from
        /// it toward the campfire, plus that section's position.
        /// </summary>
        public static bool TryGetBreachWaypoint(Vector3 from, Vector3 campfire, out Vector3 waypoint, out Vector3 wallPosition)
        {
            waypoint = default;
            wallPosition = default;
            const float breachStandOff = 2.2f;
            const float insideBreachLimit = 1.5f;
            const float sameDirectionCosine = 0.2f;
            float best = float.PositiveInfinity;
            var found = false;
            // When the monster is within 0.1 of the campfire, the direction filter below is
            // skipped.
            var toEscape = from - campfire; toEscape.y = 0f;
            // Не выбираем пролом за спиной, но уже находящемуся в проломе монстру всегда даём путь.
            foreach (var wall in active)
            {
                if (wall == null || wall.IsAlive) continue;
                var position = wall.transform.position;
                var towardCampfire = campfire - position; towardCampfire.y = 0f;
                if (towardCampfire.sqrMagnitude < 0.0001f) continue;
                var escapeDirection = -towardCampfire;
                // A breach is accepted only when it lies within about 78° (cos 0.2) of the
                // monster's direction from the campfire.
                if (toEscape.sqrMagnitude > 0.01f
                    && Vector3.Dot(toEscape.normalized, escapeDirection.normalized) < sameDirectionCosine)
                    continue;
                var escapeLine = escapeDirection.normalized;
                // Breaches that the monster is already more than 1.5 past on the campfire side are
                // rejected.
                if (Vector3.Dot(from - position, escapeLine) < -insideBreachLimit) continue;
                var point = position + towardCampfire.normalized * breachStandOff;
                // Ranking uses distance to the wall, not to the waypoint.
                var distance = HorizontalDistanceSq(from, position);
                if (distance >= best) continue;
                best = distance;
                wallPosition = position;
                waypoint = point;
                found = true;
            }
            return found;
        }

        private static float HorizontalDistanceSq(Vector3 a, Vector3 b)
        {
            var dx = a.x - b.x;
            var dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        /// <summary>
        /// Clears the registry at play start, so stale sections do not survive when domain reload
        /// is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRegistry() => active.Clear();
    }
}
