/*
 * Drives the day and night HUD from a DayNightCycle. Refresh rewrites the phase text, status line,
 * icon and start-night button every frame, and also whenever the cycle raises Changed. The start
 * button asks the cycle to begin the night and closes the building panel if that succeeds. Awake
 * disables the component when required references are missing. OnEnable and OnDisable add and
 * remove the same two handlers as a pair.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TheLastFort
{
    public sealed class DayNightHUD : MonoBehaviour
    {
        [SerializeField]
        private DayNightCycle cycle;

        [SerializeField]
        private CampfireUpgradePanel buildingPanel;

        [SerializeField]
        private TMP_Text phaseText;

        [SerializeField]
        private TMP_Text statusText;

        [SerializeField]
        private Button startNightButton;

        [SerializeField]
        private Image phaseIcon;

        [SerializeField]
        private Sprite dayIcon;

        [SerializeField]
        private Sprite nightIcon;

        [SerializeField]
        private string dayFormat = "День {0} · Подготовка";

        [SerializeField]
        private string nightFormat = "Ночь {0} · Волна {1}/{2}";

        [SerializeField]
        private string delayFormat = "До волны: {0} с";

        [SerializeField]
        private string enemiesFormat = "Врагов осталось: {0}";

        [SerializeField]
        private string disabledSpawnsText = "Появление противников отключено.";

        [SerializeField]
        private string defeatedText = "Костёр погас";

        [SerializeField]
        private string victoryText = "Лагерь выстоял";

        public DayNightCycle Cycle => cycle;

        public RectTransform StartNightButtonRect =>
            startNightButton == null
                ? null
                : (RectTransform)startNightButton.transform;

        private void Awake()
        {
            if (cycle == null)
            {
                Debug.LogError(
                    "В сцене не назначен цикл дня и ночи в поле Cycle компонента DayNightHUD.",
                    this);
                // A disabled behaviour gets no Update calls, so Refresh never runs every frame
                // against missing references.
                enabled = false;
                return;
            }

            if (phaseText == null || statusText == null || startNightButton == null)
            {
                Debug.LogError(
                    "В префабе UI не назначены Phase Text, Status Text или Start Night Button компонента DayNightHUD.",
                    this);
                enabled = false;
            }
        }

        private void OnEnable()
        {
            // This guard matters if the component is enabled again later with a reference still
            // unassigned.
            if (cycle == null || startNightButton == null)
            {
                return;
            }

            cycle.Changed += Refresh;
            startNightButton.onClick.AddListener(StartNight);
            Refresh();
        }

        private void OnDisable()
        {
            if (cycle != null)
            {
                cycle.Changed -= Refresh;
            }

            if (startNightButton != null)
            {
                startNightButton.onClick.RemoveListener(StartNight);
            }
        }

        /// <summary>
        /// Polling every frame keeps the countdown and the enemy count current even between Changed
        /// events.
        /// </summary>
        private void Update()
        {
            Refresh();
        }

        private void StartNight()
        {
            // The panel is closed only when the cycle actually accepted the start. Refresh runs in
            // either case so the button state matches the result.
            if (cycle.TryStartNight() && buildingPanel != null)
            {
                buildingPanel.Close();
            }

            Refresh();
        }

        public void Refresh()
        {
            if (cycle == null || phaseText == null || statusText == null ||
                startNightButton == null)
            {
                return;
            }

            var day = cycle.Phase == DayNightCycle.GamePhase.Day;
            if (phaseIcon != null)
            {
                // Victory reuses the day icon, while night and Defeated use the night icon. The
                // image is hidden when the chosen sprite is unassigned.
                phaseIcon.sprite = day || cycle.Phase ==
                    DayNightCycle.GamePhase.Victory
                    ? dayIcon
                    : nightIcon;
                phaseIcon.enabled = phaseIcon.sprite != null;
            }

            // SetActive is called only when the state differs, because Refresh runs every frame.
            if (startNightButton.gameObject.activeSelf != day)
            {
                startNightButton.gameObject.SetActive(day);
            }

            // The building panel may stay open only during Day. It is closed in every other phase,
            // including Victory and Defeated.
            if (!day && buildingPanel != null && buildingPanel.IsOpen)
            {
                buildingPanel.Close();
            }

            // Both end states show a single message with an empty status and stop here, so no day
            // or night text overwrites it.
            if (cycle.Phase == DayNightCycle.GamePhase.Defeated ||
                cycle.Phase == DayNightCycle.GamePhase.Victory)
            {
                phaseText.text = cycle.Phase == DayNightCycle.GamePhase.Victory
                    ? victoryText
                    : defeatedText;
                statusText.text = string.Empty;
                return;
            }

            if (day)
            {
                phaseText.text = string.Format(dayFormat, cycle.DayNumber);
                // When the night can start, the status shows the active save controller's Status
                // only if it reports an error, and is empty otherwise. When the night cannot
                // start, the status shows the reason from CanStartNight, and the button is not
                // interactable.
                var canStart = cycle.CanStartNight(out var reason);
                statusText.text = canStart
                    ? RunSaveController.Active != null &&
                      RunSaveController.Active.HasError
                        ? RunSaveController.Active.Status
                        : string.Empty
                    : reason;
                startNightButton.interactable = canStart;
                return;
            }

            phaseText.text = string.Format(
                nightFormat,
                cycle.DayNumber,
                cycle.WaveNumber,
                cycle.WaveCount);

            // Status priority: spawning disabled with enemies still pending, then a countdown
            // before the wave starts, and otherwise the living enemy count.
            if (!cycle.SpawningEnabled && cycle.PendingEnemies > 0)
            {
                statusText.text = disabledSpawnsText;
            }
            else if (!cycle.WaveStarted && cycle.PendingEnemies > 0 &&
                     cycle.SecondsUntilSpawn > 0f)
            {
                // CeilToInt rounds partial seconds up. For example, 2.3 s left shows 3 and 0.2 s
                // shows 1, so the countdown never displays 0 while it is still waiting.
                statusText.text = string.Format(
                    delayFormat,
                    Mathf.CeilToInt(cycle.SecondsUntilSpawn));
            }
            else
            {
                statusText.text = string.Format(
                    enemiesFormat,
                    cycle.LivingEnemies);
            }
        }
    }
}
