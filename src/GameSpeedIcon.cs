/*
 * UI graphic that draws a speed icon as plain colored triangles, centered in its rect, with no
 * texture coordinates. With arrows set to 0 it draws two vertical bars as a pause sign. With 1 to
 * 3 it draws that many right-pointing triangles side by side. Changing arrows only changes the
 * shape once the mesh is rebuilt.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TheLastFort
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class GameSpeedIcon : MaskableGraphic
    {
        [SerializeField, Range(0, 3), Tooltip("0 — пауза, 1–3 — количество стрелок скорости.")]
        private int arrows = 1;

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect bounds = GetPixelAdjustedRect();
            // The icon height is capped at 0.8 of the width. A 100 x 50 rect gives a height of 50,
            // while a 50 x 100 rect gives 40.
            float height = Mathf.Min(bounds.height, bounds.width * 0.8f);
            float top = bounds.center.y - height * 0.5f;
            if (arrows == 0)
            {
                float width = height * 0.24f;
                for (int side = 0; side < 2; side++)
                {
                    // The bars span -0.34h to -0.10h and +0.10h to +0.34h from the center, leaving
                    // a symmetric gap of 0.2h between them.
                    float left = bounds.center.x + (side == 0 ? -height * 0.34f : height * 0.10f);
                    int start = mesh.currentVertCount;
                    mesh.AddVert(new Vector3(left, top, 0), color, Vector2.zero);
                    mesh.AddVert(new Vector3(left, top + height, 0), color, Vector2.zero);
                    mesh.AddVert(new Vector3(left + width, top + height, 0), color, Vector2.zero);
                    mesh.AddVert(new Vector3(left + width, top, 0), color, Vector2.zero);
                    mesh.AddTriangle(start, start + 1, start + 2);
                    mesh.AddTriangle(start, start + 2, start + 3);
                }

                return;
            }

            int count = Mathf.Clamp(arrows, 1, 3);
            float gap = height * 0.10f;
            // Each arrow is at most 0.65h wide and narrows to fit. With a width of 100, h = 80 and
            // three arrows, the gap is 8 and the arrow width is min(52, 84 / 3) = 28, for a total
            // width of 100.
            float arrowWidth = Mathf.Min(height * 0.65f, (bounds.width - gap * (count - 1)) / count);
            float totalWidth = arrowWidth * count + gap * (count - 1);
            float startX = bounds.center.x - totalWidth * 0.5f;
            for (int index = 0; index < count; index++)
            {
                float left = startX + index * (arrowWidth + gap);
                int start = mesh.currentVertCount;
                mesh.AddVert(new Vector3(left, top, 0), color, Vector2.zero);
                mesh.AddVert(new Vector3(left, top + height, 0), color, Vector2.zero);
                // The tip sits at the vertical center of the right edge, so each triangle points
                // right.
                mesh.AddVert(new Vector3(left + arrowWidth, bounds.center.y, 0), color, Vector2.zero);
                mesh.AddTriangle(start, start + 1, start + 2);
            }
        }
    }
}
