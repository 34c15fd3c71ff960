/*
 * Each frame, sizes the card to its maximum size or to the parent rect minus margins on each side,
 * whichever is smaller.
 */
using UnityEngine;

namespace TheLastFort
{
    /// <summary>
    /// Ограничивает основную карточку меню, чтобы кнопки не растягивались на широком мониторе.
    /// </summary>
    public sealed class ResponsiveMenuCard : MonoBehaviour
    {
        [SerializeField] private RectTransform card;
        [SerializeField] private Vector2 maximumSize = new Vector2(760f, 880f);
        [SerializeField] private Vector2 margins = new Vector2(24f, 24f);

        private void LateUpdate()
        {
            if (card == null || !(card.parent is RectTransform parent)) return;

            // With a 1920×1080 parent and 24 margins the card stays 760×880. A 700-wide parent
            // gives 700 - 48 = 652.
            Vector2 size = new Vector2(
                Mathf.Min(maximumSize.x, parent.rect.width - margins.x * 2f),
                Mathf.Min(maximumSize.y, parent.rect.height - margins.y * 2f));
            // The size is assigned only when it differs, so layout is not dirtied every frame.
            if (card.sizeDelta != size) card.sizeDelta = size;
        }
    }
}
