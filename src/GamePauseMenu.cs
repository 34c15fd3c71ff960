/*
 * Runs the in-game pause menu. Opening it saves the run, stops time and the audio listener, and
 * keeps their previous values for restoring on resume. Its windows offer settings, reloading to
 * the start of the day, resetting progress and quitting, with a confirmation window for reload and
 * reset. Escape acts on the topmost layer: dropdowns, confirmation, settings, pause window,
 * building panel. After a defeat, pausing is closed off and only the new-camp confirmation
 * remains.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

namespace TheLastFort
{
    [DefaultExecutionOrder(50)]
    /// <summary>Пауза с кнопкой в углу, остановкой времени, подтверждением сброса и настройками.</summary>
    public sealed class GamePauseMenu : MonoBehaviour
    {
        [SerializeField] private GameSettings settings;
        [SerializeField] private RunSaveController saves;
        [SerializeField] private CampfireUpgradePanel buildingPanel;
        [SerializeField] private CanvasGroup pauseWindow;
        [SerializeField] private CanvasGroup settingsWindow;
        [SerializeField] private CanvasGroup confirmWindow;
        [SerializeField] private TMP_Text statusText;
        [SerializeField] private TMP_Text confirmText;
        [SerializeField] private Button pauseButton;
        [SerializeField] private Button resumeButton;
        [SerializeField] private Button settingsButton;
        [SerializeField] private Button loadButton;
        [SerializeField] private Button resetButton;
        [SerializeField] private Button quitButton;
        [SerializeField] private Button confirmButton;
        [SerializeField] private Button cancelConfirmButton;
        [SerializeField] private GameSettingsPanel settingsPanel;

        public static GamePauseMenu Active { get; private set; }
        public bool IsOpen { get { return paused; } }
        /// <summary>Нужно ли скрывать панели мира: открыта пауза, история или наступило поражение.</summary>
        public static bool HidesWorldBars { get { return (Active != null && Active.IsOpen) || (GameStory.Active != null && GameStory.Active.IsOpen) || (DayNightCycle.Active != null && DayNightCycle.Active.Phase == DayNightCycle.GamePhase.Defeated); } }
        /// <summary>
        /// paused also stays true while the post-defeat confirmation is shown; confirmReset picks
        /// ResetProgress over Reload in Confirm.
        /// </summary>
        private bool paused;
        private bool confirming;
        private bool confirmReset;
        private bool confirmingAfterDefeat;
        private float previousTimeScale;
        private bool previousAudioPause;
        private bool settingsOpen { get { return settingsPanel != null && settingsPanel.IsOpen; } }

        private void Awake()
        {
            // Any missing reference disables the menu, and Active is then not set.
            if (settings == null || saves == null || buildingPanel == null || pauseWindow == null || settingsWindow == null ||
                confirmWindow == null || pauseButton == null || resumeButton == null || settingsButton == null ||
                loadButton == null || resetButton == null || quitButton == null || settingsPanel == null ||
                confirmButton == null || cancelConfirmButton == null || statusText == null || confirmText == null)
            {
                Debug.LogError("Не настроены ссылки меню паузы и настроек в префабе UI.", this);
                enabled = false;
                return;
            }

            Active = this;
            Visible(pauseWindow, false);
            Visible(settingsWindow, false);
            Visible(confirmWindow, false);
        }

        private void Start()
        {
            pauseButton.onClick.AddListener(OpenPause);
            resumeButton.onClick.AddListener(Resume);
            settingsButton.onClick.AddListener(OpenSettings);
            loadButton.onClick.AddListener(ConfirmLoad);
            resetButton.onClick.AddListener(ConfirmReset);
            quitButton.onClick.AddListener(Quit);
            confirmButton.onClick.AddListener(Confirm);
            cancelConfirmButton.onClick.AddListener(CancelConfirm);
        }

        private void Update()
        {
            // Save errors are shown only while the pause window itself is the top view.
            if (paused && !settingsOpen && !confirming) statusText.text = saves.HasError ? saves.Status : string.Empty;
            bool defeated = DayNightCycle.Active != null && DayNightCycle.Active.Phase == DayNightCycle.GamePhase.Defeated;
            // The corner pause button is hidden after a defeat, while paused and while the
            // building panel is open.
            bool pauseVisible = !defeated && !paused && !buildingPanel.IsOpen;
            if (pauseButton.gameObject.activeSelf != pauseVisible) pauseButton.gameObject.SetActive(pauseVisible);
            pauseButton.interactable = !defeated;

            if (defeated)
            {
                // После поражения пауза закрывается; Escape только отменяет подтверждение нового лагеря.
                if (confirmingAfterDefeat)
                {
                    if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) CancelConfirm();
                }
                else if (paused) Hide(false);
                return;
            }

            // Escape handles one layer per press, in this order: open dropdowns, confirmation,
            // settings, pause window, building panel. Otherwise it opens the pause menu, unless
            // the building panel consumed the input this frame.
            if (Keyboard.current == null || !Keyboard.current.escapeKey.wasPressedThisFrame) return;
            if (settingsOpen && settingsPanel.CloseDropdowns()) return;
            if (confirming) { CancelConfirm(); return; }
            if (settingsOpen) { settingsPanel.Cancel(); return; }
            if (paused) { Resume(); return; }
            if (buildingPanel.IsOpen) { buildingPanel.Close(); return; }
            if (buildingPanel.BlocksSelectionThisFrame) return;
            OpenPause();
        }

        public void OpenPause()
        {
            // Returning early when already paused keeps the saved time scale from being
            // overwritten with 0.
            if (paused || (DayNightCycle.Active != null && DayNightCycle.Active.Phase == DayNightCycle.GamePhase.Defeated)) return;
            saves.SaveCurrent();
            previousTimeScale = Time.timeScale;
            previousAudioPause = AudioListener.pause;
            paused = true;
            Time.timeScale = 0f;
            AudioListener.pause = true;
            pauseWindow.transform.SetAsLastSibling();
            Visible(pauseWindow, true);
            statusText.text = saves.HasError ? saves.Status : string.Empty;
            // Reload is offered only when a save exists.
            loadButton.interactable = saves.HasSave;
        }

        private void Resume() { Hide(true); }

        /// <summary>
        /// Hide(false) closes the windows but leaves time and audio stopped; the defeat path and
        /// reloads depend on this.
        /// </summary>
        private void Hide(bool resume)
        {
            if (settingsOpen) settingsPanel.Cancel();
            paused = confirming = false;
            Visible(pauseWindow, false);
            Visible(settingsWindow, false);
            Visible(confirmWindow, false);
            if (resume) { Time.timeScale = previousTimeScale; AudioListener.pause = previousAudioPause; }
        }

        private static void Visible(CanvasGroup group, bool value)
        {
            if (group == null) return;
            group.alpha = value ? 1f : 0f;
            group.interactable = value;
            group.blocksRaycasts = value;
        }

        private void Quit()
        {
            // Returns to the main menu only after a successful save; otherwise the error stays on
            // screen.
            if (!saves.SaveCurrent()) { statusText.text = saves.HasError ? saves.Status : string.Empty; return; }
            saves.ReturnToMenu();
        }
        private void ConfirmReset() { ShowConfirm(true); }
        private void ConfirmLoad() { ShowConfirm(false); }

        /// <summary>Запрашивает подтверждение сброса прогресса после поражения.</summary>
        public void ConfirmNewCamp() { confirmingAfterDefeat = true; paused = true; ShowConfirm(true); }

        /// <summary>
        /// reset true asks about wiping progress; false asks about reloading the start of the day.
        /// </summary>
        private void ShowConfirm(bool reset)
        {
            confirming = true;
            confirmReset = reset;
            confirmText.text = reset ? "Сбросить прогресс лагеря?\nПостройки, отряды и пепел будут удалены. Настройки останутся."
                : "Вернуться к началу дня?\nПодготовка и ход текущей ночи будут сброшены.";
            confirmWindow.transform.SetAsLastSibling();
            Visible(confirmWindow, true);
        }

        private void CancelConfirm()
        {
            confirming = false;
            Visible(confirmWindow, false);
            // Cancelling the post-defeat confirmation also clears paused, without resuming time.
            if (confirmingAfterDefeat) { confirmingAfterDefeat = false; Hide(false); }
        }

        private void Confirm()
        {
            // Nothing more is done here on success; a failure closes the confirmation and shows
            // the save error.
            if (!(confirmReset ? saves.ResetProgress() : saves.Reload(false))) { CancelConfirm(); statusText.text = saves.HasError ? saves.Status : string.Empty; }
        }

        private void OpenSettings() { settingsPanel.Open(); }

        /// <summary>
        /// Losing window focus or being paused by the system opens the pause menu, which also
        /// saves.
        /// </summary>
        private void OnApplicationFocus(bool focused)
        {
            if (!focused && isActiveAndEnabled) OpenPause();
        }

        private void OnApplicationPause(bool value)
        {
            if (value && isActiveAndEnabled) OpenPause();
        }

        private void OnDisable()
        {
            // Time and audio are restored unless the confirmation came after a defeat or a reload
            // is under way.
            if (paused) Hide(!confirmingAfterDefeat && !RunSaveController.IsReloading);
        }

        private void OnDestroy() { if (Active == this) Active = null; }
    }
}
