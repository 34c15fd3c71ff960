/*
 * Shows a card for each squad the commander has selected and draws the box-selection rectangle.
 * Rebuild runs on enable and on every SelectionChanged event. It grows a pool of cards cloned from
 * the template, binds the first cards to the selected squads and hides the rest, and it never
 * destroys cards. LateUpdate places the selection frame from the camera's screen rectangle every
 * frame. At most every 0.1 unscaled seconds it also refreshes the visible cards, so health and
 * state stay current between selection changes. OnDisable unsubscribes and hides the window and
 * the frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheLastFort
{
    public sealed class SquadSelectionHUD : MonoBehaviour
    {
        [SerializeField] private SquadCommander commander;
        [SerializeField] private CanvasGroup window;
        [SerializeField] private RectTransform content;
        [SerializeField] private SquadSelectionCard cardTemplate;
        [SerializeField] private RectTransform selectionFrame;
        [SerializeField] private Canvas canvas;

        private readonly List<SquadSelectionCard> cards = new List<SquadSelectionCard>();
        private float refreshAt;

        private void Awake()
        {
            // Any missing reference disables the component, which keeps LateUpdate from running
            // against null fields.
            if (commander == null || window == null || content == null || cardTemplate == null || selectionFrame == null || canvas == null)
            {
                Debug.LogError("В префабе не настроены панель выбранных отрядов, шаблон карточки или рамка выделения.", this);
                enabled = false;
            }
        }

        private void OnEnable()
        {
            if (commander == null)
            {
                return;
            }
            commander.SelectionChanged += Rebuild;
            Rebuild();
        }

        private void Rebuild()
        {
            if (window == null || content == null || cardTemplate == null)
            {
                return;
            }
            // The template stays inactive so that only its clones show. The clones copy that
            // inactive state, and the loop below activates the ones it needs.
            cardTemplate.gameObject.SetActive(false);
            IReadOnlyList<SoldierSquad> selected = commander.SelectedSquads;
            SetVisible(selected.Count > 0);
            // The pool only grows. Selecting 5 squads and then 2 keeps 5 cards, binds the first 2
            // and deactivates the other 3.
            while (cards.Count < selected.Count)
            {
                SquadSelectionCard card = Instantiate(cardTemplate, content);
                cards.Add(card);
            }
            for (int index = 0; index < cards.Count; index++)
            {
                bool active = index < selected.Count;
                if (active)
                {
                    cards[index].Bind(selected[index]);
                }
                cards[index].gameObject.SetActive(active);
            }
        }

        private void LateUpdate()
        {
            StrategyCameraController camera = commander.CameraController;
            // The frame is hidden while the time scale is zero, even during an active box
            // selection.
            bool selecting = camera != null && camera.IsBoxSelecting && Time.timeScale > 0f;
            if (selectionFrame.gameObject.activeSelf != selecting)
            {
                selectionFrame.gameObject.SetActive(selecting);
            }
            if (selecting)
            {
                Rect rect = camera.BoxSelectionRect;
                RectTransform parent = (RectTransform)selectionFrame.parent;
                // Overlay canvases need a null camera for the screen-to-local conversion. Other
                // render modes use the canvas's world camera.
                Camera uiCamera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
                Vector2 first;
                Vector2 second;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, rect.min, uiCamera, out first);
                RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, rect.max, uiCamera, out second);
                // The frame is placed at the min corner's point and sized to span to the max
                // corner. With a canvas scale of 1 on an overlay canvas, a screen rectangle from
                // (100,50) to (300,200) gives a size of (200,150).
                selectionFrame.position = parent.TransformPoint(new Vector3(first.x, first.y, 0f));
                selectionFrame.sizeDelta = second - first;
            }
            // The throttle uses unscaled time, so cards keep refreshing while the game is paused.
            if (Time.unscaledTime < refreshAt)
            {
                return;
            }
            refreshAt = Time.unscaledTime + 0.1f;
            foreach (SquadSelectionCard card in cards)
            {
                if (card.gameObject.activeSelf)
                {
                    card.Refresh();
                }
            }
        }

        private void SetVisible(bool visible)
        {
            window.alpha = visible ? 1f : 0f;
            window.interactable = visible;
            window.blocksRaycasts = visible;
        }

        private void OnDisable()
        {
            if (commander != null)
            {
                commander.SelectionChanged -= Rebuild;
            }
            if (window != null)
            {
                SetVisible(false);
            }
            if (selectionFrame != null)
            {
                selectionFrame.gameObject.SetActive(false);
            }
        }
    }
}
