/*
 * Drives the campfire's flame, ground circle and overhead spot light from the Campfire's burning
 * flag, fire stage and effective light radius. Refresh runs on enable and in every LateUpdate, and
 * because of ExecuteAlways it also runs in the editor, so changes show without entering play mode.
 * The fire stage becomes a ratio to referenceFireStage that scales flame size and light intensity,
 * while the radius sets the circle size and the cone angles.
 */
using UnityEngine;

namespace TheLastFort
{
    /// <summary>
    /// Отображает состояние костра: масштаб пламени, круг освещённой области на земле
    /// и прожектор над огнём в зависимости от ступени огня и радиуса света.
    /// </summary>
    [ExecuteAlways, DisallowMultipleComponent]
    public sealed class CampfirePresentation : MonoBehaviour
    {
        [SerializeField] private Campfire campfire;
        [SerializeField, Tooltip("Только горящая часть визуала. Поленья и модель остаются после уничтожения.")]
        private GameObject flameVisual;
        [SerializeField] private Light areaLight;
        [SerializeField, Tooltip("Круг на земле. Его размер берётся из Light Radius костра.")]
        private Transform lightArea;
        [SerializeField, Min(0.1f), Tooltip("Высота источника света над костром в мировых метрах.")] private float lightHeight = 48f;
        [SerializeField, Min(0f), Tooltip("Яркость у основания костра при опорной ступени огня. Сохраняется при изменении высоты источника.")]
        private float groundIlluminance = 0.65f;
        [SerializeField] private Color lightColor = new(1f, 0.75f, 0.49f);
        [SerializeField, Range(0f, 0.95f), Tooltip("Доля радиуса, после которой яркость плавно убывает до нуля.")]
        private float lightFadeStart = 0.85f;
        [SerializeField, Range(0f, 1f)] private float shadowStrength = 0.65f;
        [SerializeField, Min(0f)] private float areaGroundOffset = 0.02f;
        [SerializeField, Min(1), Tooltip("Ступень огня, соответствующая базовому размеру пламени и Light Intensity.")]
        private int referenceFireStage = 5;
        [SerializeField] private Vector3 baseFlameScale = Vector3.one;
        [SerializeField, Range(0f, 1f), Tooltip("Нижняя граница масштаба высоты: слабое пламя остаётся видно над поленьями и чашей.")]
        private float minimumFlameHeightScale = 0.45f;
        private Renderer areaRenderer;
        private MaterialPropertyBlock areaProperties;
        private static readonly int FadeStartId = Shader.PropertyToID("_FadeStart");

        private void OnEnable() => Refresh();
        private void LateUpdate() => Refresh();

        /// <summary>
        /// Reapplies the attribute limits whenever inspector values change, keeping lightHeight
        /// above zero for the divisions and angle math in Refresh.
        /// </summary>
        private void OnValidate()
        {
            lightHeight = Mathf.Max(0.1f, lightHeight);
            groundIlluminance = Mathf.Max(0f, groundIlluminance);
            lightFadeStart = Mathf.Clamp(lightFadeStart, 0f, 0.95f);
            shadowStrength = Mathf.Clamp01(shadowStrength);
            areaGroundOffset = Mathf.Max(0f, areaGroundOffset);
            referenceFireStage = Mathf.Max(1, referenceFireStage);
            minimumFlameHeightScale = Mathf.Clamp01(minimumFlameHeightScale);
        }

        private void Refresh()
        {
            if (campfire == null) return;
            var burning = campfire.IsBurning;
            // Stage 2 with referenceFireStage 5 gives 0.4; the Max guard prevents division by
            // zero.
            var stageRatio = (float)campfire.FireStage / Mathf.Max(1, referenceFireStage);
            var radius = campfire.EffectiveLightRadius;
            var firePosition = campfire.transform.position;

            if (flameVisual != null && flameVisual.activeSelf != burning) flameVisual.SetActive(burning);
            // Width grows with the square root of the ratio, and height rises from
            // minimumFlameHeightScale: ratio 0.4 gives about 0.63 wide and 0.45 + 0.55 × 0.4 =
            // 0.67 tall. Above the reference stage, LerpUnclamped lets height exceed 1.
            if (flameVisual != null)
                flameVisual.transform.localScale = Vector3.Scale(baseFlameScale,
                    new Vector3(
                        Mathf.Sqrt(stageRatio),
                        Mathf.LerpUnclamped(minimumFlameHeightScale, 1f, stageRatio),
                        Mathf.Sqrt(stageRatio)));
            if (lightArea != null)
            {
                lightArea.SetPositionAndRotation(firePosition + Vector3.up * areaGroundOffset, Quaternion.identity);
                // Dividing by the parent's lossy scale ties the circle's world size to the radius
                // alone: radius 15 gives a local XZ scale of 3 under an unscaled parent. A
                // near-zero parent axis yields 0 through DivideScale.
                var parentScale = lightArea.parent != null ? lightArea.parent.lossyScale : Vector3.one;
                lightArea.localScale = new Vector3(
                    DivideScale(radius * 0.2f, parentScale.x),
                    DivideScale(1f, parentScale.y),
                    DivideScale(radius * 0.2f, parentScale.z));
                if (lightArea.gameObject.activeSelf != burning) lightArea.gameObject.SetActive(burning);
                if (areaRenderer == null || areaRenderer.transform != lightArea)
                    areaRenderer = lightArea.GetComponent<Renderer>();
                if (areaRenderer != null)
                {
                    areaProperties ??= new();
                    // Reads the existing block first so other per-renderer properties are kept
                    // while only _FadeStart is written.
                    areaRenderer.GetPropertyBlock(areaProperties);
                    areaProperties.SetFloat(FadeStartId, lightFadeStart);
                    areaRenderer.SetPropertyBlock(areaProperties);
                }
            }
            if (areaLight != null)
            {
                areaLight.enabled = burning;
                if (!burning) return;
                areaLight.type = LightType.Spot;
                // Rotating 90 degrees about X points the spot straight down from lightHeight above
                // the fire.
                areaLight.transform.SetPositionAndRotation(firePosition + Vector3.up * lightHeight,
                    Quaternion.Euler(90f, 0f, 0f));
                // Конус расширяется от источника к земле и использует полный радиус освещённого круга.
                areaLight.spotAngle = Mathf.Min(179f, 2f * Mathf.Atan(radius / lightHeight) * Mathf.Rad2Deg);
                // The inner cone reaches the fade-start fraction of the radius, so brightness
                // falls off over the outer band. Radius 10 and height 48 give a full angle near
                // 23.5°, and with fade start 0.85 an inner angle near 20°.
                areaLight.innerSpotAngle = 2f * Mathf.Atan(radius * lightFadeStart / lightHeight) * Mathf.Rad2Deg;
                // Range is twice the slant distance to the circle's edge: height 48 and radius 10
                // give about 98.
                areaLight.range = Mathf.Sqrt(lightHeight * lightHeight + radius * radius) * 2f;
                areaLight.color = lightColor;
                // Свет затухает обратно пропорционально квадрату расстояния.
                // Поэтому для соблюдения стабильной яркости у основания на старой и новой высоте
                // требуется квадратичное отношение высот.
                areaLight.intensity = groundIlluminance * lightHeight * lightHeight * stageRatio;
                areaLight.shadows = LightShadows.Soft;
                areaLight.shadowStrength = shadowStrength;
                areaLight.enabled = burning;
            }
        }

        /// <summary>
        /// Returns 0 instead of dividing by a zero or near-zero scale; the absolute value ignores
        /// mirroring.
        /// </summary>
        private static float DivideScale(float value, float scale)
            => Mathf.Abs(scale) > 0.0001f ? value / Mathf.Abs(scale) : 0f;
    }
}
