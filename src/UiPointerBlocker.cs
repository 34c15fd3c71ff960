using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Tells gameplay whether a screen position is covered by UI graphics. Only hits from graphic raycasters count,
/// and one optional graphic can be ignored.
/// </summary>
namespace TheLastFort {
public sealed class UiPointerBlocker {
    private readonly EventSystem eventSystem;
    private readonly Graphic ignoredGraphic;
    private readonly PointerEventData pointer;
    private readonly List<RaycastResult> hits = new List<RaycastResult>();

    public UiPointerBlocker(EventSystem eventSystem, Graphic ignoredGraphic = null) {
        this.eventSystem = eventSystem;
        this.ignoredGraphic = ignoredGraphic;
        // The pointer and hit list are reused for every query to avoid allocating per call.
        pointer = new PointerEventData(eventSystem);
    }

    public bool IsBlocked(Vector2 position) {
        pointer.Reset();
        pointer.position = position;
        eventSystem.RaycastAll(pointer, hits);
        bool blocked = false;
        foreach (RaycastResult hit in hits) {
            // Only hits from graphic raycasters block, so physics raycaster hits on world objects
            // do not.
            if (!(hit.module is GraphicRaycaster)) continue;
            if (ignoredGraphic != null && hit.gameObject == ignoredGraphic.gameObject) continue;
            blocked = true;
            break;
        }
        // Clearing stops this query's hits from lingering until the next call.
        hits.Clear();
        return blocked;
    }
}
}
