/*
 * Places arrow markers on a circle around a centre point to show where the coming wave will
 * attack, using the preview from the cycle's TryGetAttackPreview. Each LateUpdate chooses how many
 * markers to show from the wave's spawn mode, positions and turns them inward, and bobs them up
 * and down. All markers are hidden when no preview is available or when the component is disabled.
 */
using UnityEngine;

namespace TheLastFort
{
    [DisallowMultipleComponent]
    public sealed class EnemyApproachMarkers : MonoBehaviour
    {
        [SerializeField]
        private DayNightCycle cycle;

        [SerializeField]
        [Tooltip("Готовые стрелки в префабе. Для нападения со всех сторон используются все стрелки.")]
        private Transform[] markers;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Смещение стрелок от места появления врагов в сторону костра.")]
        private float inwardOffset = 1f;

        [SerializeField]
        [Min(0f)]
        private float groundOffset = 0.06f;

        [SerializeField]
        [Min(1f)]
        [Tooltip("Расстояние указателей от костра. Дальность появления врагов задаётся отдельно в волнах.")]
        private float markerRadius = 28f;

        [SerializeField]
        [Min(0f)]
        private float bobHeight = 0.25f;

        [SerializeField]
        [Min(0f)]
        private float bobSpeed = 2f;

        private void Awake()
        {
            if (cycle == null || markers == null || markers.Length == 0)
            {
                Debug.LogError(
                    "Отметкам нападения нужны цикл дня и ночи и стрелки в префабе.",
                    this);
                enabled = false;
            }
        }

        private void LateUpdate()
        {
            if (cycle == null ||
                !cycle.TryGetAttackPreview(
                    out var center,
                    out var wave,
                    out var centerAngle))
            {
                Hide();
                return;
            }

            var allSides = wave.Mode
                == NightWaveConfiguration.SpawnMode.AllSides;
            var selectedSides = wave.Mode
                == NightWaveConfiguration.SpawnMode.SelectedSides;
            // AllSides shows every marker. SelectedSides shows the smaller of the direction count
            // and the enemy count, so 4 directions with 3 enemies shows 3. Any other mode shows a
            // single marker at centerAngle.
            var visibleCount = allSides
                ? markers.Length :
                  selectedSides
                      ? Mathf.Min(
                            wave.SelectedDirectionCount,
                            wave.EnemyCount)
                      : 1;
            // Markers stay inside the spawn ring. With a spawn distance of 20 and an offset of 1,
            // the radius is 19; with a spawn distance of 40, it is capped at markerRadius, 28. It
            // never goes below 0.
            var radius = Mathf.Min(
                markerRadius,
                Mathf.Max(0f, wave.SpawnDistance - inwardOffset));
            for (var i = 0; i < markers.Length; i++)
            {
                var marker = markers[i];
                if (marker == null)
                {
                    continue;
                }

                // Only the first visibleCount slots are used, so extra markers are hidden and
                // directions beyond the array length get no marker.
                var visible = i < visibleCount;
                if (marker.gameObject.activeSelf != visible)
                {
                    marker.gameObject.SetActive(visible);
                }

                if (!visible)
                {
                    continue;
                }

                // AllSides spreads markers evenly, so 8 markers sit 45 degrees apart.
                var angle = allSides
                    ? i * 360f / markers.Length
                    : selectedSides
                    ? wave.GetSelectedDirectionAngle(i)
                    : centerAngle;
                var radians = angle * Mathf.Deg2Rad;
                // The angle is measured from +Z toward +X, so 0 degrees points along +Z and 90
                // degrees along +X.
                var horizontal = new Vector3(
                    Mathf.Sin(radians),
                    0f,
                    Mathf.Cos(radians)) * radius;
                // A yaw of angle plus 180 degrees turns each marker's forward toward the centre.
                // Every marker bobs in the same phase, rising by up to bobHeight above
                // groundOffset and dipping by the same amount below it.
                marker.SetPositionAndRotation(
                    center + horizontal + Vector3.up *
                        (groundOffset + Mathf.Sin(Time.time * bobSpeed) * bobHeight),
                    Quaternion.Euler(0f, angle + 180f, 0f));
            }
        }

        private void OnDisable()
        {
            Hide();
        }

        private void Hide()
        {
            // Hide can run from OnDisable even after Awake found no markers, so the null check is
            // needed.
            if (markers == null)
            {
                return;
            }

            foreach (var marker in markers)
            {
                if (marker != null && marker.gameObject.activeSelf)
                {
                    marker.gameObject.SetActive(false);
                }
            }
        }
    }
}
