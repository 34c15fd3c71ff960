/*
 * Treats several WallSection components as one wall: it sums their health, counts living sections
 * and raises one Changed event whenever any section's health changes or a level is applied.
 * ApplyLevel and RestoreHealth update the sections first, then invalidate the active navigation
 * grid so paths use the new colliders. CaptureHealth, CanRestore and RestoreHealth form a save
 * round trip indexed by section position.
 */
using System;
using UnityEngine;

namespace TheLastFort
{
    // Путь: Assets/Scripts/WallPerimeter.cs
    // Версия стен: прочность и уровень у сегментов, но один контур для боя и навигации.
    public sealed class WallPerimeter : MonoBehaviour
    {
        [SerializeField] private WallSection[] sections;

        public WallSection[] Sections => sections;
        public event Action Changed;

        /// <summary>
        /// Totals skip null slots, so an empty slot adds nothing.
        /// </summary>
        public float CurrentHealth
        {
            get
            {
                var total = 0f;
                foreach (var section in sections)
                {
                    if (section != null)
                    {
                        total += section.Health.CurrentHealth;
                    }
                }
                return total;
            }
        }

        public float MaximumHealth
        {
            get
            {
                var total = 0f;
                foreach (var section in sections)
                {
                    if (section != null)
                    {
                        total += section.Health.MaxHealth;
                    }
                }
                return total;
            }
        }

        public int LivingSections
        {
            get
            {
                var alive = 0;
                foreach (var section in sections)
                {
                    if (section != null && section.IsAlive)
                    {
                        alive++;
                    }
                }
                return alive;
            }
        }

        /// <summary>
        /// Each section's health event is relayed while the perimeter is enabled; OnDisable removes
        /// the same handlers.
        /// </summary>
        private void OnEnable()
        {
            foreach (var section in sections)
            {
                if (section != null)
                {
                    section.Health.Changed += OnChanged;
                }
            }
        }

        private void OnDisable()
        {
            foreach (var section in sections)
            {
                if (section != null)
                {
                    section.Health.Changed -= OnChanged;
                }
            }
        }

        private void OnChanged(float current, float maximum) => Changed?.Invoke();

        public void ApplyLevel(int level, BuildingLevelConfiguration.Level settings)
        {
            foreach (var section in sections)
            {
                if (section != null)
                {
                    section.ApplyLevel(level, settings);
                }
            }
            // Moved section colliders are synced into physics before the grid rebuilds walkability
            // from them.
            Physics.SyncTransforms();
            if (SquadNavigationGrid.Active != null)
            {
                SquadNavigationGrid.Active.Invalidate();
            }
            Changed?.Invoke();
        }

        public float[] CaptureHealth()
        {
            // One value per slot in section order; a null slot records 0 so indices stay aligned
            // with the array.
            var values = new float[sections.Length];
            for (var index = 0; index < sections.Length; index++)
            {
                values[index] = sections[index] != null ? sections[index].Health.CurrentHealth : 0f;
            }
            return values;
        }

        /// <summary>
        /// Accepts only an array of the same length whose every value is a finite number from 0 to
        /// maximum; an empty array passes only for an empty section list.
        /// </summary>
        public bool CanRestore(float[] values, float maximum)
        {
            if (values == null || values.Length != sections.Length)
            {
                return false;
            }
            foreach (var value in values)
            {
                if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f || value > maximum)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Expects values already accepted by CanRestore. Each section keeps its current maximum
        /// and takes only the saved current health; a restored death collapses no neighbour.
        /// </summary>
        public void RestoreHealth(float[] values)
        {
            for (var index = 0; index < sections.Length; index++)
            {
                if (sections[index] != null) sections[index].RestoreHealth(values[index]);
            }
            if (SquadNavigationGrid.Active != null)
            {
                SquadNavigationGrid.Active.Invalidate();
            }
            Changed?.Invoke();
        }
    }
}
