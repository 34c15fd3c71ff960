/*
 * Answers line-of-sight questions for combat with one raycast along the segment. FirstHit collects
 * every collider the ray crosses, skips hits that must not block, and keeps the nearest remaining
 * hit. ClearShot uses that result to decide whether the nearest blocker is the intended target.
 */
using UnityEngine;

namespace TheLastFort
{
    /// <summary>Resolves whether weapons and watchtowers have a line of sight to a target.</summary>
    public static class CombatVisibility
    {
        /// <summary>
        /// One buffer shared by every call, so no array is allocated per ray. Only the first 64
        /// hits a ray reports are examined.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[64];

        /// <summary>Finds the first visible physical hit, excluding triggers and the firer itself.</summary>
        public static bool FirstHit(Vector3 from, Vector3 to, SoldierUnit owner, out RaycastHit result)
        {
            result = default;
            Vector3 offset = to - from;
            // Points closer than 0.001 units apart give no direction, so they report no hit.
            if (offset.sqrMagnitude < 0.000001f)
            {
                return false;
            }

            // Casts on every layer and includes triggers, so trigger colliders on units can still
            // count; other triggers are filtered out below.
            int count = Physics.RaycastNonAlloc(
                from, offset.normalized, hits, offset.magnitude, ~0, QueryTriggerInteraction.Collide);
            // RaycastNonAlloc does not return hits in order, so the nearest hit is tracked by
            // distance.
            float closest = float.PositiveInfinity;
            for (int index = 0; index < count; index++)
            {
                Collider candidate = hits[index].collider;
                // Anything under a campfire never blocks a shot.
                if (candidate.GetComponentInParent<Campfire>() != null)
                {
                    continue;
                }

                var soldier = candidate.GetComponentInParent<SoldierUnit>();
                var enemy = candidate.GetComponentInParent<SkeletonAttacker>();
                // A hit is skipped when it is the firer itself, a dead soldier, a dead skeleton,
                // or a trigger that belongs to neither. Triggers on living units do block.
                if (soldier != null && soldier == owner || soldier != null && !soldier.IsAlive ||
                    enemy != null && !enemy.IsAlive || candidate.isTrigger && soldier == null && enemy == null)
                {
                    continue;
                }

                if (hits[index].distance < closest)
                {
                    closest = hits[index].distance;
                    result = hits[index];
                }
            }

            return closest < float.PositiveInfinity;
        }

        /// <summary>Returns true when the first physical hit is the requested living enemy.</summary>
        public static bool ClearShot(Vector3 from, SkeletonAttacker target, SoldierUnit owner)
        {
            // A target that is dead or not illuminated is never a clear shot.
            if (target == null || !target.IsAlive || !target.IsIlluminated)
            {
                return false;
            }

            // A ray with no blocking hit counts as clear; otherwise the nearest blocker must
            // belong to this very target.
            return !FirstHit(from, target.AimPosition, owner, out RaycastHit result) ||
                   result.collider.GetComponentInParent<SkeletonAttacker>() == target;
        }
    }
}
