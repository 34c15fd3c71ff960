/*
 * Drives the main menu scene. It resets time, audio pause and the cursor on entry, shows Continue
 * only when a checkpoint exists, and loads the battle scene for Continue or a new game. A new game
 * over existing data first asks for confirmation. Escape closes that confirmation or the settings
 * panel.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

namespace TheLastFort
{
    /// <summary>
    /// Настраивает кнопки отдельной сцены главного меню и загружает боевую сцену.
    /// </summary>
    public sealed class MainMenuController : MonoBehaviour
    {
        /// <summary>
        /// Public so other scenes can return to the menu by this path.
        /// </summary>
        public const string MenuScenePath = "Assets/Scenes/MainMenu.unity";

        [SerializeField] private GameSettingsPanel settingsPanel;
        [SerializeField]
        private string gameScenePath = "Assets/Scenes/SampleScene.unity";
        [SerializeField] private Button continueButton;
        [SerializeField] private Button newGameButton;
        [SerializeField] private Button settingsButton;
        [SerializeField] private Button quitButton;
        [SerializeField] private CanvasGroup confirmWindow;
        [SerializeField] private Button confirmButton;
        [SerializeField] private Button cancelButton;
        [SerializeField] private TMP_Text statusText;
        private bool confirming;

        private void Awake()
        {
            // Вход в меню всегда оставляет курсор в обычном режиме, даже после боевой сцены.
            Time.timeScale = 1f;
            // Also unpauses audio, so sound stopped by a pause in battle plays again in the menu.
            AudioListener.pause = false;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            ConfirmVisible(false);
            RefreshContinueButton();
            // Continue is optional, and every other button is expected to be assigned.
            if (continueButton != null) continueButton.onClick.AddListener(Continue);
            newGameButton.onClick.AddListener(NewGame);
            settingsButton.onClick.AddListener(settingsPanel.Open);
            quitButton.onClick.AddListener(Application.Quit);
            confirmButton.onClick.AddListener(StartNewGame);
            cancelButton.onClick.AddListener(() => ConfirmVisible(false));
        }

        private void OnEnable() => RefreshContinueButton();

        private void Start()
        {
            RefreshContinueButton();
            StartCoroutine(RefreshContinueWhenReady());
        }

        /// <summary>
        /// Refreshes the Continue button on each of the five frames after Start.
        /// </summary>
        private System.Collections.IEnumerator RefreshContinueWhenReady()
        {
            // Несколько кадров после старта кнопка обновляется повторно,
            // чтобы меню не показало устаревшее состояние кнопки.
            for (int frame = 0; frame < 5; frame++)
            {
                yield return null;
                RefreshContinueButton();
            }
        }

        private void RefreshContinueButton()
        {
            if (continueButton == null) return;

            bool available = RunSaveFiles.HasCheckpoint;
            continueButton.interactable = available;
            // With no checkpoint the button is hidden, not just greyed out. SetActive is called
            // only when the state actually changes.
            if (continueButton.gameObject.activeSelf != available)
                continueButton.gameObject.SetActive(available);

            if (statusText == null) return;
            // Legacy resume data without a checkpoint gets a notice; otherwise the status line
            // stays empty.
            statusText.text = available ? string.Empty :
                RunSaveFiles.HasLegacyResume ? "Не найдено сохранение начала дня. Старые данные сохранены." :
                string.Empty;
        }

        private void Update()
        {
            if (Keyboard.current == null || !Keyboard.current.escapeKey.wasPressedThisFrame)
                return;

            // Escape closes the confirmation window first; the settings panel reacts only when no
            // confirmation is shown.
            if (confirming)
            {
                ConfirmVisible(false);
                return;
            }

            // An open dropdown absorbs the first Escape. Only when CloseDropdowns reports nothing
            // closed does the panel cancel.
            if (settingsPanel.IsOpen && !settingsPanel.CloseDropdowns())
                settingsPanel.Cancel();
        }

        private void Continue()
        {
            // The checkpoint is checked again on click. If it disappeared, the button is refreshed
            // instead of loading.
            if (!RunSaveFiles.HasCheckpoint)
            {
                RefreshContinueButton();
                return;
            }

            SceneManager.LoadScene(gameScenePath);
        }

        private void NewGame()
        {
            // Either a checkpoint or legacy data requires confirmation, since starting deletes
            // both through DeleteProgress.
            if (RunSaveFiles.HasCheckpoint || RunSaveFiles.HasLegacyResume)
                ConfirmVisible(true);
            else
                StartNewGame();
        }

        private void StartNewGame()
        {
            try
            {
                // Progress is deleted before loading. If either step throws, the window closes and
                // the error is shown in the status text, or logged when there is none.
                RunSaveFiles.DeleteProgress();
                SceneManager.LoadScene(gameScenePath);
            }
            catch (System.Exception exception)
            {
                ConfirmVisible(false);
                if (statusText != null) statusText.text = "Не удалось начать игру: " + exception.Message;
                else Debug.LogException(exception, this);
            }
        }

        private void ConfirmVisible(bool value)
        {
            confirming = value;
            confirmWindow.alpha = value ? 1f : 0f;
            confirmWindow.interactable = confirmWindow.blocksRaycasts = value;
            // Moved to the last sibling so the window covers the rest of the menu.
            if (value) confirmWindow.transform.SetAsLastSibling();
        }
    }
}
