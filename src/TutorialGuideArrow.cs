/*
 * Draws a flat arrow graphic and, after other updates each frame, moves it to point at either a UI
 * RectTransform or a world position seen through a camera. PointAtUi and PointAtWorld each select
 * one mode, store the target and show the arrow, while Hide clears both modes and deactivates it.
 * LateUpdate turns the target into a screen point, and PlaceAtScreen maps it into the parent rect
 * and bobs the arrow above it, or below and flipped when the target is near the top.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Animated pointer. Tracks UI elements and world-space targets.
/// </summary>
namespace TheLastFort {
[RequireComponent(typeof(CanvasRenderer))]
public sealed class TutorialGuideArrow : MaskableGraphic {
    [SerializeField, Min(0f)] private float bobAmplitude = 12f;
    [SerializeField, Min(0f)] private float bobSpeed = 5f;
    [SerializeField, Min(0f)] private float gap = 28f;
    /// <summary>
    /// Fraction of screen height above which the arrow sits below its target; with .78 on a
    /// 1080-pixel screen, targets above y 842.4 flip it.
    /// </summary>
    [SerializeField, Range(.5f, .95f)] private float flipNearTop = .78f;

    private RectTransform canvasRect;
    private RectTransform uiTarget;
    private Vector3 worldPoint;
    private Camera worldCamera;
    private bool trackingUi, trackingWorld;

    protected override void Awake() {
        base.Awake();
        // Not a raycast target, so the arrow does not intercept clicks meant for the element it
        // points at.
        raycastTarget = false;
        // Positions are computed in the parent's space; if the parent is not a RectTransform,
        // LateUpdate does nothing.
        canvasRect = transform.parent as RectTransform;
    }

    public void Hide() {
        trackingUi = trackingWorld = false;
        uiTarget = null;
        worldCamera = null;
        if (gameObject.activeSelf) gameObject.SetActive(false);
    }

    public void PointAtUi(RectTransform target) {
        if (target == null || !target.gameObject.activeInHierarchy) { Hide(); return; }
        trackingUi = true; trackingWorld = false; uiTarget = target; worldCamera = null;
        Show();
    }

    public void PointAtWorld(Vector3 world, Camera camera) {
        if (camera == null) { Hide(); return; }
        trackingWorld = true; trackingUi = false; uiTarget = null;
        worldPoint = world; worldCamera = camera;
        Show();
    }

    private void Show() {
        if (!gameObject.activeSelf) gameObject.SetActive(true);
        // Moved to the last sibling so it draws over its siblings, only when it is not last
        // already.
        if (transform.parent != null && transform.GetSiblingIndex() != transform.parent.childCount - 1)
            transform.SetAsLastSibling();
    }

    private void LateUpdate() {
        if (!isActiveAndEnabled || canvasRect == null) return;
        if (trackingUi) {
            if (uiTarget == null || !uiTarget.gameObject.activeInHierarchy) { Hide(); return; }
            // A null camera assumes a Screen Space Overlay canvas. The alpha a world point behind
            // the camera took away is given back.
            canvasRenderer.SetAlpha(1f);
            PlaceAtScreen(RectTransformUtility.WorldToScreenPoint(null, uiTarget.TransformPoint(uiTarget.rect.center)));
        } else if (trackingWorld && worldCamera != null) {
            Vector3 screen = worldCamera.WorldToScreenPoint(worldPoint);
            // A point behind the camera is hidden by alpha alone, so tracking resumes once it is
            // in front again.
            if (screen.z <= 0f) { canvasRenderer.SetAlpha(0f); return; }
            canvasRenderer.SetAlpha(1f);
            PlaceAtScreen(screen);
        } else Hide();
    }

    private void PlaceAtScreen(Vector2 screen) {
        bool below = screen.y > Screen.height * flipNearTop;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screen, null, out Vector2 local)) return;
        float bob = Mathf.Sin(Time.unscaledTime * bobSpeed) * bobAmplitude;
        // With gap 28 and amplitude 12 the offset swings between 16 and 40 above the target, or
        // between -16 and -40 below it; unscaled time keeps the bob moving while the time scale is
        // zero.
        float yOffset = (below ? -gap : gap) + bob * (below ? -1f : 1f);
        rectTransform.anchoredPosition = local + new Vector2(0f, yOffset);
        transform.localEulerAngles = new Vector3(0f, 0f, below ? 180f : 0f);
    }

    /// <summary>
    /// Builds an arrow with its tip at the bottom centre, barbs at full width at 55% of the height
    /// and a shaft 44% of the width wide up to the top, so unrotated it points down; three
    /// triangles fan the head from the tip and two fill the shaft.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper mesh) {
        mesh.Clear();
        Rect r = GetPixelAdjustedRect();
        float cx = r.center.x, head = r.width * .22f;
        int b = mesh.currentVertCount;
        mesh.AddVert(new Vector3(cx, r.yMin), color, Vector2.zero);
        mesh.AddVert(new Vector3(r.xMin, r.yMin + r.height * .55f), color, Vector2.zero);
        mesh.AddVert(new Vector3(cx - head, r.yMin + r.height * .55f), color, Vector2.zero);
        mesh.AddVert(new Vector3(cx - head, r.yMax), color, Vector2.zero);
        mesh.AddVert(new Vector3(cx + head, r.yMax), color, Vector2.zero);
        mesh.AddVert(new Vector3(cx + head, r.yMin + r.height * .55f), color, Vector2.zero);
        mesh.AddVert(new Vector3(r.xMax, r.yMin + r.height * .55f), color, Vector2.zero);
        mesh.AddTriangle(b, b + 1, b + 2); mesh.AddTriangle(b, b + 2, b + 5); mesh.AddTriangle(b, b + 5, b + 6);
        mesh.AddTriangle(b + 2, b + 3, b + 4); mesh.AddTriangle(b + 2, b + 4, b + 5);
    }
}
}
