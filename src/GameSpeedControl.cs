/*
 * Lets the player pick a game speed of 1, 2 or 3 by buttons or by the 1–3 keys on the main row or
 * numpad, and keeps the label and button sprites matching Time.timeScale. CanChange blocks changes
 * while time is stopped, the pause menu or story is open, or the game has ended. Refresh runs
 * every frame, so a time scale set elsewhere is reflected here too. The controls are hidden
 * whenever changes are blocked or the building panel is open.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

namespace TheLastFort
{
    public sealed class GameSpeedControl : MonoBehaviour
    {
        [SerializeField] private GameObject controls;
        [SerializeField] private Button[] speedButtons;
        [SerializeField] private TMP_Text speedText;
        [SerializeField] private string speedFormat = "×{0}";
        [SerializeField] private CampfireUpgradePanel buildingPanel;
        [SerializeField] private Sprite normalSprite;
        [SerializeField] private Sprite activeSprite;
        /// <summary>
        /// Keeps the exact delegates added in OnEnable so OnDisable can remove those same
        /// instances.
        /// </summary>
        private readonly UnityAction[] speedActions = new UnityAction[3];
        private int selectedSpeed = 1;

        /// <summary>
        /// A time scale of 0 counts as stopped, which blocks any speed change.
        /// </summary>
        private bool CanChange => Time.timeScale > 0f
            && (GamePauseMenu.Active == null || !GamePauseMenu.Active.IsOpen)
            && (GameStory.Active == null || !GameStory.Active.IsOpen)
            && (DayNightCycle.Active == null || (DayNightCycle.Active.Phase != DayNightCycle.GamePhase.Defeated
                && DayNightCycle.Active.Phase != DayNightCycle.GamePhase.Victory));

        private void Awake()
        {
            // Exactly three non-null buttons are required, and button i sets speed i + 1.
            if (controls == null || speedButtons == null || speedButtons.Length != 3 ||
                speedText == null || buildingPanel == null || normalSprite == null || activeSprite == null)
            {
                DisableInvalidControl();
                return;
            }

            foreach (Button button in speedButtons)
            {
                if (button == null)
                {
                    DisableInvalidControl();
                    return;
                }
            }
        }

        private void DisableInvalidControl()
        {
            Debug.LogError(
                "Не настроены три кнопки скорости, оформление и ссылки в префабе UI.",
                this);
            enabled = false;
        }

        private void OnEnable()
        {
            if (speedButtons != null)
            {
                for (int index = 0; index < Mathf.Min(speedActions.Length, speedButtons.Length); index++)
                {
                    // A per-iteration copy, so each lambda keeps its own speed. Index 0 calls
                    // SetSpeed(1), and index 2 calls SetSpeed(3).
                    int speed = index + 1;
                    speedActions[index] = () => SetSpeed(speed);
                    if (speedButtons[index] != null)
                    {
                        speedButtons[index].onClick.AddListener(speedActions[index]);
                    }
                }
            }

            Refresh();
        }

        private void OnDisable()
        {
            if (speedButtons != null)
            {
                for (int index = 0; index < Mathf.Min(speedActions.Length, speedButtons.Length); index++)
                {
                    if (speedButtons[index] != null && speedActions[index] != null)
                    {
                        speedButtons[index].onClick.RemoveListener(speedActions[index]);
                    }
                }
            }
        }

        public void SetSpeed(int speed)
        {
            // Requests outside 1–3, such as 4, or made while changes are blocked, are ignored.
            if (!CanChange || speed < 1 || speed > 3)
            {
                return;
            }

            selectedSpeed = speed;
            Time.timeScale = speed;
            Refresh();
        }

        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            if (Application.isFocused && CanChange && keyboard != null)
            {
                // Because of the else-if chain, at most one speed is set per frame, and the lowest
                // key wins if several are pressed.
                if (keyboard.digit1Key.wasPressedThisFrame || keyboard.numpad1Key.wasPressedThisFrame)
                {
                    SetSpeed(1);
                }
                else if (keyboard.digit2Key.wasPressedThisFrame || keyboard.numpad2Key.wasPressedThisFrame)
                {
                    SetSpeed(2);
                }
                else if (keyboard.digit3Key.wasPressedThisFrame || keyboard.numpad3Key.wasPressedThisFrame)
                {
                    SetSpeed(3);
                }
            }

            // Runs every frame, so blocking conditions and outside time scale changes show up even
            // without input.
            Refresh();
        }

        private void Refresh()
        {
            // While time is stopped the last selection is kept. Otherwise it is derived from the
            // time scale: 1.6 becomes 2, 5 becomes 3, and 0.4 rounds to 0 and is raised to 1.
            if (Time.timeScale > 0f)
            {
                selectedSpeed = Mathf.Clamp(Mathf.RoundToInt(Time.timeScale), 1, 3);
            }

            if (speedText != null)
            {
                speedText.text = string.Format(speedFormat, selectedSpeed);
            }

            bool interactable = CanChange && buildingPanel != null && !buildingPanel.IsOpen;
            // Calls SetActive only when the state actually differs.
            if (controls != null && controls.activeSelf != interactable)
            {
                controls.SetActive(interactable);
            }

            if (speedButtons != null)
            {
                for (int index = 0; index < speedButtons.Length; index++)
                {
                    // The button whose position matches the selected speed gets the active sprite.
                    RefreshButton(speedButtons[index], selectedSpeed == index + 1, interactable);
                }
            }
        }

        private void RefreshButton(Button button, bool selected, bool interactable)
        {
            if (button == null)
            {
                return;
            }

            button.interactable = interactable;
            if (button.image != null)
            {
                button.image.sprite = selected ? activeSprite : normalSprite;
            }
        }
    }
}
