// Stand-in for the Unity engine and its UI packages: events, the event system, canvases, UI controls and TextMeshPro.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        internal static void Run(Action call)
        {
            // As in Unity, a throwing listener is logged and the others still run.
            try
            {
                call();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        [NonSerialized] private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction a) => listeners.Add(a);
        public void RemoveListener(UnityAction a) => listeners.Remove(a);
        public void Invoke()
        {
            foreach (UnityAction listener in listeners.ToArray()) Run(() => listener());
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        [NonSerialized] private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> a) => listeners.Add(a);
        public void RemoveListener(UnityAction<T0> a) => listeners.Remove(a);
        public void Invoke(T0 value)
        {
            foreach (UnityAction<T0> listener in listeners.ToArray()) Run(() => listener(value));
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
    }

    public abstract class BaseRaycaster : UIBehaviour { }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
        public virtual void Reset() { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
        public BaseRaycaster module { get; set; }
        public GameObject gameObject { get; set; }
    }

    public sealed class EventSystem : UIBehaviour
    {
        private GameObject selected;

        /// <summary>There is no layout to hit, so no graphic is ever under the pointer.</summary>
        public void RaycastAll(PointerEventData e, List<RaycastResult> results) => results.Clear();

        /// <summary>
        /// Only remembers the object, whereas Unity's EventSystem also sends deselect and select
        /// events to the old and new selection.
        /// </summary>
        public void SetSelectedGameObject(GameObject g) => selected = g;
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public sealed class CanvasRenderer : Component
    {
        public float alphaValue = 1f;
        public void SetAlpha(float a) => alphaValue = a;
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Ignores the camera and always returns true, whereas Unity projects the point through the
        /// camera onto the rectangle's plane and returns false when it misses that plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }
}

namespace UnityEngine.UI
{
    public sealed class VertexHelper
    {
        private readonly List<Vector3> vertices = new List<Vector3>();
        private readonly List<int> indices = new List<int>();
        public int currentVertCount => vertices.Count;
        /// <summary>
        /// Keeps only the positions, dropping colour and UV.
        /// </summary>
        public void AddVert(Vector3 p, Color32 c, Vector4 uv0) => vertices.Add(p);
        public void AddTriangle(int a, int b, int c) => indices.AddRange(new[] { a, b, c });
        public void Clear()
        {
            vertices.Clear();
            indices.Clear();
        }
    }

    public abstract class Graphic : UIBehaviour
    {
        private static readonly List<Graphic> dirty = new List<Graphic>();
        [SerializeField] private Color m_Color = Color.white;
        public bool raycastTarget = true;

        /// <summary>The mesh the last rebuild produced.</summary>
        public VertexHelper mesh { get; } = new VertexHelper();

        public virtual Color color
        {
            get => m_Color;
            set
            {
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public RectTransform rectTransform => transform as RectTransform;
        public Rect GetPixelAdjustedRect() => rectTransform == null ? default : rectTransform.rect;

        protected override void Awake()
        {
            base.Awake();
            SetVerticesDirty();
        }

        public void SetVerticesDirty()
        {
            if (!dirty.Contains(this)) dirty.Add(this);
        }

        /// <summary>
        /// Only clears the mesh, whereas Unity's Graphic fills its rectangle with a quad in its
        /// colour by default.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();

        internal static void RebuildDirty()
        {
            foreach (Graphic graphic in dirty.ToArray())
            {
                if (graphic.destroyed) dirty.Remove(graphic);
                if (!graphic.isActiveAndEnabled) continue;
                dirty.Remove(graphic);
                graphic.OnPopulateMesh(graphic.mesh);
            }
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite;
    }

    public sealed class GraphicRaycaster : BaseRaycaster { }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public Graphic targetGraphic;
        public Image image => targetGraphic as Image ?? GetComponent<Image>();

        /// <summary>Whether a pointer can use it: active, interactable, and no parent group that blocks it.</summary>
        public bool IsInteractable()
        {
            // Unity checks only each parent group's interactable flag and stops at a group set to
            // ignore parent groups; this stub also treats an inactive control, or a group that
            // does not block raycasts, as non-interactable.
            if (!interactable || !isActiveAndEnabled) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && (!group.interactable || !group.blocksRaycasts)) return false;
            }

            return true;
        }
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; private set; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        public float minValue, maxValue = 1f;
        [SerializeField] private float m_Value;
        public SliderEvent onValueChanged { get; private set; } = new SliderEvent();

        public float value
        {
            get => m_Value;
            set
            {
                float clamped = Clamp(value);
                if (clamped == m_Value) return;
                m_Value = clamped;
                onValueChanged.Invoke(m_Value);
            }
        }

        private float Clamp(float v) => Mathf.Clamp(v, minValue, maxValue);

        public void SetValueWithoutNotify(float v) => m_Value = Clamp(v);
    }

    public class Toggle : Selectable
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        [SerializeField] private bool m_IsOn;
        public ToggleEvent onValueChanged { get; private set; } = new ToggleEvent();

        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value) return;
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool v) => m_IsOn = v;
    }
}

namespace TMPro
{
    using UnityEngine;
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = string.Empty;

        public virtual string text
        {
            get => m_text;
            set => m_text = value ?? string.Empty;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            public string text;
        }

        [Serializable] public class DropdownEvent : UnityEvent<int> { }
        public List<OptionData> options = new List<OptionData>();
        [SerializeField] private int m_Value;
        public DropdownEvent onValueChanged { get; private set; } = new DropdownEvent();
        public bool IsExpanded { get; private set; }

        public int value
        {
            get => m_Value;
            set
            {
                int clamped = Mathf.Clamp(value, 0, Math.Max(0, options.Count - 1));
                if (clamped == m_Value) return;
                m_Value = clamped;
                onValueChanged.Invoke(m_Value);
            }
        }

        public void SetValueWithoutNotify(int v) => m_Value = Mathf.Clamp(v, 0, Math.Max(0, options.Count - 1));

        public void AddOptions(List<string> labels)
        {
            foreach (string label in labels) options.Add(new OptionData { text = label });
        }

        public void ClearOptions()
        {
            options.Clear();
            m_Value = 0;
        }

        /// <summary>
        /// Only sets the flag, whereas the TextMeshPro dropdown builds its option list on Show and
        /// removes it on Hide.
        /// </summary>
        public void Show() => IsExpanded = true;
        public void Hide() => IsExpanded = false;
    }
}
