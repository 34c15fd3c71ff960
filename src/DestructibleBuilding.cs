/*
 * Keeps a building's collider and tower shooter in step with its health. Health changes, enabling
 * and disabling all call Refresh, which enables both only while the building is alive and tells
 * the navigation grid to rebuild. Enabled buildings are registered in a static set that other code
 * can read through Active.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheLastFort
{
    /// <summary>Coordinates a building's collider and active behaviors with its wearable health.</summary>
    public sealed class DestructibleBuilding : MonoBehaviour
    {
        /// <summary>
        /// Holds enabled buildings, whether alive or not; callers can check IsAlive themselves.
        /// </summary>
        private static readonly HashSet<DestructibleBuilding> active =
            new HashSet<DestructibleBuilding>();

        [SerializeField] private Health health;
        [SerializeField] private Collider solidCollider;
        [SerializeField] private WatchtowerShooter shooter;

        public static IReadOnlyCollection<DestructibleBuilding> Active => active;
        /// <summary>
        /// A disabled building, or one without health, counts as dead.
        /// </summary>
        public bool IsAlive => isActiveAndEnabled && health != null && health.IsAlive;
        public bool IsTower => shooter != null;

        /// <summary>Returns the point on the building's collider nearest to the given position.</summary>
        public Vector3 ClosestPoint(Vector3 point)
        {
            // Requires solidCollider to be assigned.
            return solidCollider.ClosestPoint(point);
        }

        public void TakeDamage(float amount)
        {
            // Damage to a dead or disabled building is ignored.
            if (IsAlive)
            {
                health.TakeDamage(amount);
            }
        }

        private void OnEnable()
        {
            active.Add(this);
            if (health != null)
            {
                health.Changed += OnChanged;
            }

            // Applies the current state immediately, since no Changed event may arrive before the
            // first hit.
            Refresh();
        }

        private void OnDisable()
        {
            active.Remove(this);
            if (health != null)
            {
                health.Changed -= OnChanged;
            }

            // A disabled building counts as destroyed, so its collider and shooter go with it.
            Refresh();
        }

        /// <summary>
        /// Both values are ignored; Refresh reads IsAlive itself.
        /// </summary>
        private void OnChanged(float current, float maximum)
        {
            Refresh();
        }

        private void Refresh()
        {
            if (solidCollider != null)
            {
                solidCollider.enabled = IsAlive;
            }

            if (shooter != null)
            {
                shooter.enabled = IsAlive;
            }

            // Any change to a collider can alter walkable space, so the grid is invalidated after
            // every refresh.
            if (SquadNavigationGrid.Active != null)
            {
                SquadNavigationGrid.Active.Invalidate();
            }
        }

        /// <summary>
        /// Clears the static set when play starts, so entries left from an earlier play session
        /// without a domain reload are dropped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRegistry()
        {
            active.Clear();
        }
    }
}
