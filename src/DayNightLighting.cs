/*
 * Blends the sun, ambient light, fog and a skybox copy between night and day settings using one
 * daylight value from 0 to 1. Update moves daylight toward 1 during Day or Victory and toward 0
 * otherwise, at a rate set by transitionDuration. Apply then writes every blended value into
 * RenderSettings, the sun light and the skybox copy. Apply also tells the cycle whether full
 * daylight has been reached. Awake copies the skybox material and remembers the previous global
 * skybox, which OnDisable puts back.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace TheLastFort
{
    public sealed class DayNightLighting : MonoBehaviour
    {
        [SerializeField]
        private DayNightCycle cycle;

        [SerializeField]
        private Light sun;

        [SerializeField]
        private Material skyboxMaterial;

        [SerializeField]
        private Color dayAmbient = new(0.48f, 0.52f, 0.56f);

        [SerializeField]
        private Color nightAmbient = new(0.16f, 0.21f, 0.30f);

        [SerializeField]
        private Color daySunColor = new(1f, 0.94f, 0.84f);

        [SerializeField]
        private Color nightSunColor = new(0.62f, 0.72f, 0.92f);

        [Min(0f), SerializeField]
        private float daySunIntensity = 1.85f;

        [Min(0f), SerializeField]
        private float nightSunIntensity = 0.38f;

        [SerializeField]
        private Vector3 dayLightRotation = new(48f, -35f, 0f);

        [SerializeField]
        private Vector3 nightLightRotation = new(42f, 130f, 0f);

        [Range(0f, 1f), SerializeField]
        private float dayShadowStrength = 0.45f;

        [Range(0f, 1f), SerializeField]
        private float nightShadowStrength = 0.22f;

        [Min(0f), SerializeField]
        private float transitionDuration = 1.2f;

        /// <summary>
        /// Property IDs are looked up once and shared by all instances, which avoids string lookups
        /// on every frame.
        /// </summary>
        private static readonly int DaylightId =
            Shader.PropertyToID("_Daylight");

        private static readonly int SkyTimeId = Shader.PropertyToID("_SkyTime");

        private static readonly int SunDirectionId =
            Shader.PropertyToID("_SunDirection");

        private static readonly int MoonDirectionId =
            Shader.PropertyToID("_MoonDirection");

        [Header("Landscape Haze")]
        [SerializeField]
        private bool distanceFog = true;

        [Min(0f), SerializeField]
        private float fogStart = 70f;

        [Min(1f), SerializeField]
        private float fogEnd = 220f;

        [SerializeField]
        private Color dayFogColor = new(0.66f, 0.77f, 0.83f);

        [SerializeField]
        private Color nightFogColor = new(0.18f, 0.24f, 0.34f);

        /// <summary>
        /// 1 means full day and 0 means full night. Every Lerp in Apply runs from the night value
        /// to the day value using this factor.
        /// </summary>
        private float daylight = 1f;
        /// <summary>
        /// The first Update snaps to the target instead of fading, so a scene that begins at night
        /// does not start with a visible fade from day.
        /// </summary>
        private bool firstUpdate = true;
        private Material runtimeSkybox;
        private Material previousSkybox;

        private void Awake()
        {
            if (cycle == null || sun == null || skyboxMaterial == null)
            {
                Debug.LogError(
                    "Смене освещения нужны цикл дня и ночи, направленный источник света и материал неба.",
                    this);
                enabled = false;
                return;
            }

            previousSkybox = RenderSettings.skybox;
            // The copy makes the per-frame SetFloat and SetVector calls change only this instance,
            // not the assigned material.
            runtimeSkybox = new Material(skyboxMaterial);
        }

        private void OnEnable()
        {
            // runtimeSkybox is null when Awake stopped early, and then the global skybox is left
            // untouched.
            if (runtimeSkybox != null)
            {
                RenderSettings.skybox = runtimeSkybox;
            }
        }

        private void Start()
        {
            Apply();
        }

        private void Update()
        {
            if (cycle == null)
            {
                return;
            }

            var victory = cycle.Phase == DayNightCycle.GamePhase.Victory;
            var target = cycle.Phase == DayNightCycle.GamePhase.Day || victory ? 1f : 0f;
            // Unscaled time keeps the Victory fade moving even if Time.timeScale is zero.
            var delta = victory ? Time.unscaledDeltaTime : Time.deltaTime;
            // The step per frame is delta divided by transitionDuration. With 1.2 s and a 0.1 s
            // frame, daylight moves about 0.083, so a full swing takes 1.2 s. A duration of 0
            // snaps straight to the target.
            daylight = !firstUpdate && transitionDuration > 0f
                ? Mathf.MoveTowards(daylight, target, delta / transitionDuration)
                : target;
            firstUpdate = false;
            Apply();
        }

        private void Apply()
        {
            RenderSettings.ambientMode = AmbientMode.Trilight;
            if (cycle != null)
            {
                // Ready requires a Day or Victory phase and daylight of at least 0.999, which
                // allows a little float error near 1.
                cycle.SetDaylightReady(
                    (cycle.Phase == DayNightCycle.GamePhase.Day ||
                     cycle.Phase == DayNightCycle.GamePhase.Victory) &&
                    daylight >= 0.999f);
            }
            RenderSettings.ambientLight = Color.Lerp(nightAmbient, dayAmbient, daylight);
            RenderSettings.fog = distanceFog;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogStartDistance = fogStart;
            // The end distance is kept at least 1 past the start. For example, start 70 with end
            // 50 gives an end of 71.
            RenderSettings.fogEndDistance = Mathf.Max(fogStart + 1f, fogEnd);
            RenderSettings.fogColor = Color.Lerp(nightFogColor, dayFogColor, daylight);

            if (sun == null)
            {
                return;
            }

            sun.intensity = Mathf.Lerp(nightSunIntensity, daySunIntensity, daylight);
            sun.color = Color.Lerp(nightSunColor, daySunColor, daylight);
            var day = Quaternion.Euler(dayLightRotation);
            var night = Quaternion.Euler(nightLightRotation);
            // Rotation blends from the night angles at 0 to the day angles at 1.
            sun.transform.rotation = Quaternion.Slerp(night, day, daylight);
            sun.shadows = LightShadows.Soft;
            sun.shadowStrength = Mathf.Lerp(nightShadowStrength, dayShadowStrength, daylight);
            // Shadow type, bias and near plane are reapplied on every call, so any change to them
            // on the Light is overwritten.
            sun.shadowBias = 0.12f;
            sun.shadowNormalBias = 0.6f;
            sun.shadowNearPlane = 1f;

            if (runtimeSkybox != null)
            {
                runtimeSkybox.SetFloat(DaylightId, daylight);
                runtimeSkybox.SetFloat(SkyTimeId, Time.time);
                // Sun and moon directions come from the fixed day and night rotations, not the
                // current blended one. Each is negated to point from the scene toward the light.
                runtimeSkybox.SetVector(
                    SunDirectionId,
                    -(day * Vector3.forward));
                runtimeSkybox.SetVector(
                    MoonDirectionId,
                    -(night * Vector3.forward));
            }
        }

        private void OnDisable()
        {
            // The previous skybox is restored only if the global skybox is still this copy, so a
            // skybox set by other code afterwards is left alone.
            if (runtimeSkybox != null && RenderSettings.skybox == runtimeSkybox)
            {
                RenderSettings.skybox = previousSkybox;
            }
        }

        private void OnDestroy()
        {
            if (runtimeSkybox != null)
            {
                // The copy was created with new Material in Awake, so it is destroyed here along
                // with its owner.
                Destroy(runtimeSkybox);
            }
        }
    }
}
