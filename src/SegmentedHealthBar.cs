/*
 * Shows health as a row of prefab segments on a world-space canvas. The value is read from a wall
 * perimeter, a squad or a single Health, in that order of priority, and the bar redraws on their
 * change events. The bar hides when the owner is dead, when its soldier belongs to a squad, or
 * when full and showWhenFull is off. Each frame it follows the squad centre, faces the camera and
 * yields to the pause menu's world bar hiding.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TheLastFort
{
    /// <summary>
    /// Пошаговая полоса здоровья. Каждая секция соответствует одному удару
    /// из настроек обороны CampfireDefenseSettings.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SegmentedHealthBar : MonoBehaviour
    {
        [SerializeField] private Health health;
        [SerializeField] private SoldierSquad squad;
        [SerializeField] private WallPerimeter perimeter;
        [SerializeField, Tooltip("Одна секция соответствует одному удару из настроек обороны.")]
        private CampfireDefenseSettings stepSettings;
        [SerializeField] private Canvas barCanvas;
        [SerializeField] private bool showWhenFull = true;
        [SerializeField] private Vector3 squadOffset = new Vector3(0f, 2.2f, 0f);
        [SerializeField] private Color healthyColor = new Color(0.48f, 0.65f, 0.43f, 1f);
        [SerializeField] private Color criticalColor = new Color(0.75f, 0.29f, 0.23f, 1f);
        [SerializeField, Tooltip("Заранее созданные секции. При большом HP несколько единиц объединяются в одну секцию.")]
        private Image[] segments;

        private Camera viewCamera;
        /// <summary>
        /// Set only when health is on a SoldierUnit; a soldier in a squad hides its own bar.
        /// </summary>
        private SoldierUnit ownerSoldier;
        /// <summary>
        /// Computed in Refresh and reused by LateUpdate each frame, which itself never reads
        /// health.
        /// </summary>
        private bool visible;

        private void Awake()
        {
            // Any one of the three sources is enough.
            bool hasHealth = health != null || squad != null || perimeter != null;
            if (!hasHealth || stepSettings == null || barCanvas == null || segments == null || segments.Length == 0)
            {
                Debug.LogError("Полоске здоровья нужны Health или отряд, настройки единиц, Canvas и секции из префаба.", this);
                enabled = false;
                return;
            }

            if (health != null) ownerSoldier = health.GetComponent<SoldierUnit>();
            viewCamera = Camera.main;
            Refresh();
        }

        private void OnEnable()
        {
            // Handlers are added on enable and removed on disable, so a disabled bar receives no
            // events.
            if (health != null) health.Changed += OnChanged;
            if (squad != null) squad.HealthChanged += Refresh;
            if (perimeter != null) perimeter.Changed += Refresh;
            if (ownerSoldier != null) ownerSoldier.SquadChanged += Refresh;
            Refresh();
        }

        private void OnDisable()
        {
            if (health != null) health.Changed -= OnChanged;
            if (squad != null) squad.HealthChanged -= Refresh;
            if (perimeter != null) perimeter.Changed -= Refresh;
            if (ownerSoldier != null) ownerSoldier.SquadChanged -= Refresh;
            // Disabling hides the canvas at once; LateUpdate does not run on a disabled component.
            if (barCanvas != null) barCanvas.enabled = false;
        }

        /// <summary>
        /// The Health event passes the values, but Refresh reads them again from the source.
        /// </summary>
        private void OnChanged(float current, float maximum)
        {
            Refresh();
        }

        private void Refresh()
        {
            if (barCanvas == null || stepSettings == null || segments == null || segments.Length == 0) return;

            // The perimeter is checked first, then the squad, then health, so with several
            // assigned only the first is shown.
            float current = perimeter != null ? perimeter.CurrentHealth :
                squad != null ? squad.CurrentHealth : health != null ? health.CurrentHealth : 0f;
            float maximum = perimeter != null ? perimeter.MaximumHealth :
                squad != null ? squad.MaxHealth : health != null ? health.MaxHealth : 0f;
            bool alive = perimeter != null ? perimeter.LivingSections > 0 :
                squad != null ? squad.LivingCount > 0 : health != null && health.isActiveAndEnabled && health.IsAlive;
            bool inSquad = ownerSoldier != null && ownerSoldier.Squad != null;
            visible = alive && maximum > 0f && !inSquad && (showWhenFull || current < maximum);
            barCanvas.enabled = visible;
            if (!visible) return;

            // At least one segment is used, even when the settings return zero units.
            int visibleSegments = Mathf.Max(1, stepSettings.GetHealthUnits(maximum));
            int maximumSegments = Mathf.Min(segments.Length, visibleSegments);
            // If the units fit in the prefab segments, each segment is one hit. Otherwise the
            // maximum is divided evenly. With maximum 200 and 10 segments each covers 20, so
            // current 50 lights segments 0, 1 and 2.
            float damagePerSegment = visibleSegments <= segments.Length
                ? stepSettings.DamagePerHit : maximum / maximumSegments;
            float ratio = current / maximum;
            // The colour moves from critical at zero health to healthy at full; every segment
            // shares it.
            Color color = Color.Lerp(criticalColor, healthyColor, ratio);

            for (int i = 0; i < segments.Length; i++)
            {
                if (segments[i] == null) continue;
                // Segments beyond the count are deactivated, and active segments are lit only
                // while current exceeds their starting threshold.
                segments[i].gameObject.SetActive(i < maximumSegments);
                if (i < maximumSegments)
                {
                    segments[i].color = color;
                    segments[i].enabled = current > i * damagePerSegment;
                }
            }
        }

        private void LateUpdate()
        {
            // World bars hide while the pause menu asks for it, without changing the stored
            // visibility.
            if (barCanvas != null) barCanvas.enabled = visible && !GamePauseMenu.HidesWorldBars;
            if (!visible || GamePauseMenu.HidesWorldBars) return;
            // A squad bar follows the centre of its living members plus the offset.
            if (squad != null) transform.position = squad.LivingCenter + squadOffset;
            if (viewCamera == null) viewCamera = Camera.main;
            // The canvas copies the camera rotation so it always faces the view; the camera is
            // looked up again if it was missing.
            if (viewCamera != null) barCanvas.transform.rotation = viewCamera.transform.rotation;
        }
    }
}
