/*
 * Fills one UI card with a squad's name, portrait, health and state. Bind stores the squad and
 * draws it at once. Refresh can then be called again and again to redraw from the squad's current
 * values, and does nothing until a squad is bound. Health is shown in units that the settings
 * object computes from the squad's raw health values.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TheLastFort
{
    public sealed class SquadSelectionCard : MonoBehaviour
    {
        [SerializeField] private Image portrait;
        [SerializeField] private TMP_Text nameText;
        [SerializeField] private TMP_Text healthText;
        [SerializeField] private TMP_Text stateText;
        [SerializeField] private RectTransform healthFill;
        [SerializeField] private Image stateIcon;
        [SerializeField] private Sprite waitingIcon;
        [SerializeField] private Sprite movingIcon;
        [SerializeField] private Sprite combatIcon;
        [SerializeField] private CampfireDefenseSettings stepSettings;
        [SerializeField] private string healthFormat = "{0}/{1}";
        [SerializeField] private string waitingText = "Ожидание";
        [SerializeField] private string movingText = "Движение";
        [SerializeField] private string combatText = "Бой";
        [SerializeField] private string regroupingText = "Перестроение";

        private SoldierSquad squad;

        public void Bind(SoldierSquad target)
        {
            squad = target;
            Refresh();
        }

        public void Refresh()
        {
            if (squad == null)
            {
                return;
            }
            nameText.text = squad.DisplayName;
            portrait.sprite = squad.Portrait;
            portrait.enabled = squad.Portrait != null;
            int maxUnits = stepSettings.GetHealthUnits(squad.MaxHealth);
            // Current units are clamped to the range from zero to the maximum, so the text and the
            // bar never go past full or below empty; if the settings return 12 current units for
            // 10 maximum, the card shows 10/10.
            int currentUnits = Mathf.Clamp(stepSettings.GetHealthUnits(squad.CurrentHealth), 0, maxUnits);
            // A maximum of zero gives a ratio of 0 rather than a division by zero; 3 of 10 units
            // gives 0.3.
            float ratio = maxUnits > 0 ? (float)currentUnits / maxUnits : 0f;
            healthText.text = string.Format(healthFormat, currentUnits, maxUnits);
            // Only the right anchor moves, so the fill stretches from the parent's left edge
            // across the ratio of its width; a ratio of 0.3 covers 30%.
            healthFill.anchorMax = new Vector2(ratio, 1f);
            if (stateIcon != null)
            {
                // Regrouping has no icon of its own and falls through to waitingIcon, although the
                // text switch below gives it separate text.
                stateIcon.sprite = squad.State == SoldierSquad.SquadState.Combat ? combatIcon
                    : squad.State == SoldierSquad.SquadState.Moving ? movingIcon : waitingIcon;
                // The icon is hidden when the chosen sprite is not assigned.
                stateIcon.enabled = stateIcon.sprite != null;
            }
            switch (squad.State)
            {
                case SoldierSquad.SquadState.Combat: stateText.text = combatText; break;
                case SoldierSquad.SquadState.Moving: stateText.text = movingText; break;
                case SoldierSquad.SquadState.Regrouping: stateText.text = regroupingText; break;
                default: stateText.text = waitingText; break;
            }
        }
    }
}
