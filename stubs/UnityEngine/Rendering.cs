// Stand-in for the Unity engine: camera projection, and lights, materials, renderers, screen, quality and cursor
// settings that store what they are given.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;

        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (camera.gameObject.tag == "MainCamera") return camera;
                return null;
            }
        }

        /// <summary>
        /// In this stub the rect is always the whole screen; in Unity the pixel rect follows the
        /// camera's viewport rect.
        /// </summary>
        public Rect pixelRect => new Rect(0f, 0f, Screen.width, Screen.height);
        public int pixelHeight => Screen.height;
        private float TanHalf => Mathf.Sin(fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Cos(fieldOfView * 0.5f * Mathf.Deg2Rad);
        private float Aspect => Screen.width / (float)Screen.height;

        public Ray ScreenPointToRay(Vector3 p)
        {
            float x = (p.x / Screen.width * 2f - 1f) * TanHalf * Aspect;
            float y = (p.y / Screen.height * 2f - 1f) * TanHalf;
            // The ray starts at the camera's position here, whereas Unity starts it on the near
            // clip plane.
            return new Ray(transform.position, transform.rotation * new Vector3(x, y, 1f));
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float z = local.z;
            if (Math.Abs(z) < 1e-6f) z = 1e-6f;
            float x = (local.x / (z * TanHalf * Aspect) + 1f) * 0.5f * Screen.width;
            float y = (local.y / (z * TanHalf) + 1f) * 0.5f * Screen.height;
            return new Vector3(x, y, local.z);
        }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f, range = 10f, spotAngle = 30f, innerSpotAngle = 21f;
        public float shadowBias, shadowNearPlane, shadowNormalBias, shadowStrength = 1f;
        public LightShadows shadows;
        public LightType type = LightType.Point;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }

        /// <summary>
        /// Any name gives a new shader in this stub, whereas Unity's Shader.Find returns null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        private Dictionary<int, object> properties = new Dictionary<int, object>();
        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader == null ? "Material" : shader.name;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            properties = new Dictionary<int, object>(source.properties);
        }

        /// <summary>
        /// True only for properties set on this material, whereas Unity asks whether the shader
        /// declares the property.
        /// </summary>
        public bool HasProperty(int id) => properties.ContainsKey(id);
        public Color GetColor(int id) => properties.TryGetValue(id, out object v) && v is Color c ? c : default;
        public void SetColor(int id, Color c) => properties[id] = c;
        public void SetFloat(int id, float v) => properties[id] = v;
        public void SetVector(int id, Vector4 v) => properties[id] = v;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public bool HasColor(int id) => values.TryGetValue(id, out object v) && v is Color;
        public Color GetColor(int id) => values.TryGetValue(id, out object v) && v is Color c ? c : default;
        public void SetColor(int id, Color c) => values[id] = c;
        public void SetFloat(int id, float v) => values[id] = v;
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            foreach (var pair in other.values) values[pair.Key] = pair.Value;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = Array.Empty<Material>();
        [NonSerialized] private readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        public void GetPropertyBlock(MaterialPropertyBlock b) => GetPropertyBlock(b, -1);
        public void GetPropertyBlock(MaterialPropertyBlock b, int materialIndex)
        {
            if (blocks.TryGetValue(materialIndex, out MaterialPropertyBlock stored)) b.CopyFrom(stored);
            else b.CopyFrom(new MaterialPropertyBlock());
        }

        public void SetPropertyBlock(MaterialPropertyBlock b) => SetPropertyBlock(b, -1);
        public void SetPropertyBlock(MaterialPropertyBlock b, int materialIndex)
        {
            var copy = new MaterialPropertyBlock();
            if (b != null) copy.CopyFrom(b);
            blocks[materialIndex] = copy;
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Sprite : Object { }

    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; }
        public static bool fog { get; set; }
        public static Color ambientLight { get; set; }
        public static Color fogColor { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; }
        public static FogMode fogMode { get; set; }
        public static Material skybox { get; set; }
    }

    public static class QualitySettings
    {
        private static int level = 2;
        /// <summary>
        /// A fixed list of three names here; in Unity the list comes from the project's quality
        /// settings.
        /// </summary>
        public static string[] names => new[] { "Низкое", "Среднее", "Высокое" };
        public static int GetQualityLevel() => level;
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => level = Mathf.Clamp(index, 0, names.Length - 1);
        public static int vSyncCount { get; set; } = 1;
        internal static void Reset() => level = 2;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;
        public static bool fullScreen { get; set; } = true;

        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720 },
            new Resolution { width = 1600, height = 900 },
            new Resolution { width = 1920, height = 1080 },
        };

        /// <summary>
        /// Width and height change at once in this stub, whereas Unity applies a new resolution
        /// only when the current frame ends.
        /// </summary>
        public static void SetResolution(int w, int h, FullScreenMode mode)
        {
            width = w;
            height = h;
            fullScreen = mode != FullScreenMode.Windowed;
        }

        internal static void Reset() => SetResolution(1280, 720, FullScreenMode.FullScreenWindow);
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        /// <summary>
        /// Draws nothing, whereas Unity draws the line in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 a, Vector3 b) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox, Trilight, Flat }
}
