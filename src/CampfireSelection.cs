using UnityEngine;
using UnityEngine.EventSystems;

namespace TheLastFort
{
    [DisallowMultipleComponent]
    public sealed class CampfireSelection : MonoBehaviour
    {
        [SerializeField] private Camera worldCamera;
        [SerializeField] private StrategyCameraController cameraController;
        [SerializeField] private CampfireUpgradePanel panel;
        [SerializeField] private EventSystem eventSystem;
        /// <summary>
        /// Optional: each use is null-checked, so without it taps still open buildings and the
        /// campfire, but squads are never selected, ordered or cleared.
        /// </summary>
        [SerializeField] private SquadCommander squadCommander;
        /// <summary>
        /// ~0 sets every bit, so by default the raycast considers all layers.
        /// </summary>
        [SerializeField] private LayerMask selectableLayers = ~0;
        [SerializeField, Min(0.1f)] private float maxDistance = 100f;
        private UiPointerBlocker ui;

        private void Awake()
        {
            // The squad commander is not required here, but these four references are used every
            // frame, so the component disables itself rather than throwing in each Update.
            if (worldCamera == null || cameraController == null || panel == null || eventSystem == null)
            {
                Debug.LogError(        "Не назначены камера с управлением, EventSystem или панель выбора костра.",
                    this);
                enabled = false;
                return;
            }

            // Built once and reused; it relies on the panel being assigned, which the check above
            // guarantees.
            ui = new UiPointerBlocker(eventSystem, panel.CameraPassThroughBackdrop);
        }

        private void Update()
        {
            // Одиночное касание или ЛКМ-клик: сначала живой юнит, затем слот здания,
            // затем костёр. Остальное — приказ отряду (касание) или отмена выделения.
            if (Time.timeScale <= 0f || !Application.isFocused || panel.BlocksSelectionThisFrame ||
                !cameraController.TryConsumeTap(out var screenPoint)) return;
            // A tap that lands on UI, as judged by the blocker and the panel's pass-through
            // backdrop, is dropped so it does not also act on the world.
            if (ui.IsBlocked(screenPoint)) return;
            Ray ray = worldCamera.ScreenPointToRay(screenPoint);
            // Trigger colliders are ignored, so only solid colliders on selectableLayers within
            // maxDistance count.
            if (Physics.Raycast(ray, out RaycastHit hit, maxDistance, selectableLayers,
                    QueryTriggerInteraction.Ignore))
            {
                // GetComponentInParent lets a hit on a child collider resolve to the object above
                // it. A dead soldier, or a live one with no commander, falls through to the checks
                // below.
                var unit = hit.collider.GetComponentInParent<SoldierUnit>();
                if (unit != null && unit.IsAlive && squadCommander != null)
                {
                    squadCommander.Select(unit.Squad, cameraController.TapWasTouch);
                    panel.Close();
                    return;
                }
                // Ночью здания не выбираются: тап обрабатывается как приказ отряду
                // или отмена выделения.
                if (!DayNightCycle.BuildingManagementAllowed)
                {
                    if (squadCommander != null)
                    {
                        if (cameraController.TapWasTouch && squadCommander.HasSelection)
                            squadCommander.OrderAt(screenPoint);
                        else
                            squadCommander.ClearSelection();
                    }
                    return;
                }

                var slot = hit.collider.GetComponentInParent<BuildingSlot>();
                if (slot != null)
                {
                    // A slot that is not selectable still consumes the tap: nothing opens and the
                    // squad selection is kept.
                    if (slot.IsSelectable)
                    {
                        if (squadCommander != null)
                            squadCommander.ClearSelection();
                        panel.Open(slot);
                    }
                    return;
                }
                var camp = hit.collider.GetComponentInParent<CampfireUpgrades>();
                if (camp != null)
                {
                    if (squadCommander != null)
                        squadCommander.ClearSelection();
                    panel.Open(camp);
                    return;
                }
            }
            // Reached when nothing is hit or the hit is none of the three kinds; only a touch tap
            // with a selection becomes an order, while a mouse click always clears.
            if (squadCommander != null)
            {
                if (cameraController.TapWasTouch && squadCommander.HasSelection)
                    squadCommander.OrderAt(screenPoint);
                else
                    squadCommander.ClearSelection();
            }
        }

        /// <summary>
        /// Keeps values typed in the inspector at 0.1 or more, so the raycast length stays
        /// positive.
        /// </summary>
        private void OnValidate()
        {
            maxDistance = Mathf.Max(0.1f, maxDistance);
        }
    }
}
