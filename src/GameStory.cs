/*
 * Runs the story dialogues and the victory screen on top of the day/night cycle. Cycle.Changed
 * only marks an evaluation as pending, except on defeat, where the windows close at once. Update
 * then waits until the pause menu is closed, no chapter is open and daylight is ready before it
 * picks a chapter. Opening a chapter or the victory window freezes time. Finishing a chapter
 * records it in StoryProgress, restores time and asks the run save controller to save. A chapter
 * finished during the victory phase goes straight to the victory window.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace TheLastFort
{
    /// <summary>
    /// Управляет тремя настраиваемыми диалогами сюжета и победным итогом.
    /// </summary>
    [DefaultExecutionOrder(30)]
    public sealed class GameStory : MonoBehaviour
    {
        [SerializeField] private StoryConfiguration configuration;
        [SerializeField] private DayNightHUD dayNightHud;
        [SerializeField] private CampfireUpgradePanel buildingPanel;
        [SerializeField] private GamePauseMenu pauseMenu;
        [SerializeField] private CanvasGroup dialogueWindow;
        [SerializeField] private CanvasGroup victoryWindow;
        [SerializeField] private TMP_Text chapterText;
        [SerializeField] private TMP_Text speakerText;
        [SerializeField] private Image speakerPortrait;
        [SerializeField] private TMP_Text lineText;
        [SerializeField] private TMP_Text progressText;
        [SerializeField] private TMP_Text nextText;
        [SerializeField] private TMP_Text victoryTitle;
        [SerializeField] private TMP_Text victoryDescription;
        [SerializeField] private Button nextButton;
        [SerializeField] private Button skipButton;
        [SerializeField] private Button newCampButton;
        [SerializeField] private Button menuButton;
        /// <summary>
        /// Per-run flags for which chapters were seen; they decide which dialogue EvaluateAfterDawn
        /// opens next and are saved after each completed chapter.
        /// </summary>
        private StoryProgress progress = new StoryProgress();
        /// <summary>
        /// Non-null while a dialogue is on screen; EvaluateAfterDawn and Update use it to avoid
        /// opening a second chapter over the first.
        /// </summary>
        private StoryConfiguration.Chapter chapter;
        /// <summary>
        /// 0, 1 or 2, chosen by EvaluateAfterDawn; Complete maps it to the beginning, middle or
        /// ending flag.
        /// </summary>
        private int chapterIndex;
        private int lineIndex;
        private bool evaluationPending;
        /// <summary>
        /// True only between a Freeze and its Release, so previousTimeScale is captured once and
        /// restored once.
        /// </summary>
        private bool ownsFreeze;
        private float previousTimeScale;
        private DayNightCycle Cycle => dayNightHud != null ? dayNightHud.Cycle : null;
        public static GameStory Active { get; private set; }
        /// <summary>
        /// Counts as open while a chapter is shown or the victory window is visible, which a
        /// disabled component never reports.
        /// </summary>
        public bool IsOpen =>
            isActiveAndEnabled && (chapter != null ||
                (victoryWindow != null && victoryWindow.alpha > 0f));

        public bool BeginningSeen => progress.beginningSeen;

        /// <summary>
        /// Both directions go through StoryProgress.Copy, so the run save reads and writes progress
        /// only through these two calls.
        /// </summary>
        public StoryProgress CaptureProgress() => StoryProgress.Copy(progress);

        public void RestoreProgress(StoryProgress saved) => progress = StoryProgress.Copy(saved);

        private void Awake()
        {
            // Every reference except newCampButton is required; if any is missing the component
            // disables itself before registering as Active.
            if (configuration == null || dayNightHud == null || buildingPanel == null||
                pauseMenu==null ||
                dialogueWindow == null || victoryWindow == null||
                chapterText == null || speakerText == null || speakerPortrait==null || lineText == null ||
                progressText == null || nextText == null || victoryTitle == null ||
                victoryDescription == null || nextButton == null || skipButton == null ||
                menuButton==null)
            {
                Debug.LogError("Не настроены сюжетные окна и ссылки GameStory в префабе UI.", this);
                enabled = false;
                return;
            }

            Active = this;

            // Старую кнопку строительства заменяет верхняя панель, но кнопка в префабе пока осталась.
            if (newCampButton != null) newCampButton.gameObject.SetActive(false);
            Visible(dialogueWindow, false);
            Visible(victoryWindow, false);
        }

        private void Start()
        {
            // Without a cycle there is nothing to react to, so no button listeners or cycle
            // subscription are added.
            if (Cycle == null) { enabled = false; return; }
            nextButton.onClick.AddListener(Next);
            skipButton.onClick.AddListener(Complete);
            menuButton.onClick.AddListener(ReturnToMenu);
            Cycle.Changed += Evaluate;
            // Runs one evaluation at start, so the opening chapter can appear on day 1 without
            // waiting for a cycle change.
            Evaluate();
        }

        /// <summary>
        /// Called on every cycle change. It only sets the pending flag, except on defeat, where it
        /// evaluates at once so any open dialogue closes immediately.
        /// </summary>
        private void Evaluate()
        {
            evaluationPending = true;
            if (Cycle != null && Cycle.Phase == DayNightCycle.GamePhase.Defeated)
                EvaluateAfterDawn();
        }

        private void EvaluateAfterDawn()
        {
            evaluationPending = false;
            // Nothing is opened while VictoryAfterNight is zero, and the pending flag stays
            // cleared.
            if (!isActiveAndEnabled || Cycle == null || Cycle.VictoryAfterNight == 0)
                return;

            if (Cycle.Phase == DayNightCycle.GamePhase.Defeated)
            {
                chapter = null;
                // Drops ownership without restoring the saved time scale, so a later Release
                // leaves Time.timeScale untouched.
                ownsFreeze = false;
                Visible(dialogueWindow, false);
                Visible(victoryWindow, false);
                return;
            }

            if (chapter != null)
                return;

            // In the victory phase the ending dialogue plays once (index 2); after that only the
            // victory window appears.
            if (Cycle.Phase == DayNightCycle.GamePhase.Victory)
            {
                if (!progress.endingSeen)
                    Open(configuration.ending, 2);
                else
                    ShowVictory();
                return;
            }

            if (Cycle.Phase != DayNightCycle.GamePhase.Day)
                return;

            // On day 1 the beginning takes priority. With middleDay 3, the middle chapter opens on
            // the first day from 3 on while middleSeen is false.
            if (Cycle.DayNumber == 1 && !progress.beginningSeen)
                Open(configuration.beginning, 0);
            else if (Cycle.DayNumber >= configuration.middleDay && !progress.middleSeen)
                Open(configuration.middle, 1);
        }

        private void Open(StoryConfiguration.Chapter value, int index)
        {
            chapter = value;
            chapterIndex = index;
            lineIndex = 0;
            // A missing or empty chapter is completed at once, so its flag is still set and it is
            // not offered again.
            if (chapter == null || chapter.lines == null || chapter.lines.Length == 0)
            {
                Complete();
                return;
            }

            buildingPanel.Close();
            Freeze();
            // Moved to the last sibling so it draws above the other UI in the same parent.
            dialogueWindow.transform.SetAsLastSibling();
            Visible(dialogueWindow, true);
            RefreshLine();
        }

        /// <summary>
        /// Replaces {0} with the victory night and {1} with the days left. With VictoryAfterNight 5
        /// on day 3, {1} becomes 5 - 3 + 1 = 3. On day 7 it is clamped to 0.
        /// </summary>
        private string Format(string value)
        {
            return (value ?? string.Empty)
                .Replace("{0}", Cycle.VictoryAfterNight.ToString())
                .Replace("{1}", Mathf.Max(0, Cycle.VictoryAfterNight - Cycle.DayNumber + 1).ToString());
        }

        private void RefreshLine()
        {
            var line = chapter.lines[lineIndex];
            chapterText.text = chapter.title;
            // A null entry in lines shows an empty speaker and text. The portrait is hidden when
            // the configuration has no sprite for the speaker.
            speakerText.text = line != null ? line.speaker : string.Empty;
            speakerPortrait.sprite = configuration.GetPortrait(line != null ? line.speaker : null);
            speakerPortrait.enabled = speakerPortrait.sprite != null;
            lineText.text = line != null ? Format(line.text) : string.Empty;
            // Shown one-based, for example "2 / 5" for the second of five lines.
            progressText.text = (lineIndex + 1) + " / " + chapter.lines.Length;
            nextText.text = "Нажмите на экран, чтобы продолжить";
        }

        private void Next()
        {
            // Clicks are ignored while the pause menu is open, so the dialogue cannot move behind
            // it.
            if (pauseMenu.IsOpen)
                return;

            if (chapter == null) return;
            // Moving past the last line finishes the chapter instead of reading out of range.
            if (++lineIndex >= chapter.lines.Length) Complete();
            else RefreshLine();
        }

        private void Complete()
        {
            if (pauseMenu.IsOpen)
                return;

            // Any index other than 0 or 1 marks the ending as seen.
            if (chapterIndex == 0) progress.beginningSeen = true;
            else if (chapterIndex == 1) progress.middleSeen = true;
            else progress.endingSeen = true;

            chapter = null;
            Visible(dialogueWindow, false);
            // Time is restored before saving. If the phase is Victory, ShowVictory then freezes
            // again and captures the restored scale.
            Release();
            SaveProgress();

            if (Cycle.Phase == DayNightCycle.GamePhase.Victory)
                ShowVictory();
        }

        private void Update()
        {
            // Evaluation waits for the pause menu to close and for any open chapter to finish,
            // keeping the pending flag until then.
            if (!evaluationPending || Cycle == null || pauseMenu.IsOpen || chapter != null)
                return;

            if (Cycle.Phase == DayNightCycle.GamePhase.Day ||
                Cycle.Phase == DayNightCycle.GamePhase.Victory)
            {
                // During day or victory, the check runs only once DaylightReady is true, so the
                // dialogue opens after dawn rather than at the phase switch.
                if (Cycle.DaylightReady)
                    EvaluateAfterDawn();
            }
            else
            {
                // In any other phase the request is dropped. The next cycle change will set it
                // again.
                evaluationPending = false;
            }
        }

        private void ShowVictory()
        {
            buildingPanel.Close();
            victoryTitle.text = configuration.title;
            victoryDescription.text = Format(configuration.victoryFormat);
            Freeze();
            victoryWindow.transform.SetAsLastSibling();
            Visible(victoryWindow, true);
        }

        private void Freeze()
        {
            // A second Freeze while already frozen, as from dialogue to victory, keeps the
            // original time scale instead of saving zero.
            if (!ownsFreeze)
            {
                previousTimeScale = Time.timeScale;
                ownsFreeze = true;
            }

            Time.timeScale = 0f;
        }

        private void Release()
        {
            if (!ownsFreeze) return;
            Time.timeScale = previousTimeScale;
            ownsFreeze = false;
        }

        private void SaveProgress()
        {
            if (RunSaveController.Active != null) RunSaveController.Active.SaveStoryProgress();
        }

        private void ReturnToMenu()
        {
            if (RunSaveController.Active != null) RunSaveController.Active.ReturnToMenu();
        }

        /// <summary>
        /// Hides a group by alpha and also turns off input and raycast blocking, so a hidden window
        /// cannot catch clicks.
        /// </summary>
        private static void Visible(CanvasGroup group, bool value)
        {
            if (group == null) return;
            group.alpha = value ? 1f : 0f;
            group.interactable = group.blocksRaycasts = value;
        }

        private void OnDestroy()
        {
            if (Cycle != null) Cycle.Changed -= Evaluate;
            if (Active == this) Active = null;
        }

        private void OnDisable()
        {
            // While the run save controller reports a reload, time is not restored; ownership is
            // only dropped.
            if (!RunSaveController.IsReloading) Release();
            else ownsFreeze = false;
            Visible(dialogueWindow, false);
            Visible(victoryWindow, false);
        }
    }
}
