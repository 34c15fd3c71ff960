/*
 * Runs a two-day guided tutorial. Each frame it checks whether guidance may show and tops up
 * tutorial funds. It then derives the current step from saved progress flags and live game state,
 * redraws a checklist panel, and points a guide arrow at the next world object or UI control. Day
 * 1 covers camera pan and rotation, the campfire, barracks, recruiting, and selecting and moving a
 * squad, then starting night; day 2 asks for walls and a second recruit. Other systems reach it
 * through Active to ask the Allow methods whether an action fits the current step, report
 * NightStarted, and capture or restore progress. Start validates every reference; while ready is
 * false the panel stays hidden and the Allow methods refuse actions on tutorial days.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TheLastFort
{
    /// <summary>
    /// Awake, Start and Update run after scripts with a lower execution order value.
    /// </summary>
    [DefaultExecutionOrder(40)]
    public sealed class TutorialController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this instance, so a
        /// newer controller is not wiped out by an older one being destroyed.
        /// </summary>
        public static TutorialController Active { get; private set; }
        private DayNightCycle Cycle => dayNightHud == null ? null : dayNightHud.Cycle;
        private bool Day1Active => Cycle != null && Cycle.DayNumber == 1 && !progress.completed;
        private bool Day2Active => Cycle != null && Cycle.DayNumber == 2 && progress.completed && !progress.day2Completed;
        private bool Guiding => Day1Active || Day2Active;
        /// <summary>
        /// Guidance also waits while the story window or pause menu is open, and, when
        /// VictoryAfterNight is nonzero, until the beginning story has been seen.
        /// </summary>
        private bool CanObserve => Guiding && ready && Cycle.Phase == DayNightCycle.GamePhase.Day && !story.IsOpen && (GamePauseMenu.Active == null || !GamePauseMenu.Active.IsOpen) && (Cycle.VictoryAfterNight == 0 || story.BeginningSeen);
        private Barracks TrainingBarracks => barracksSlot == null || barracksSlot.PlacedBuilding == null ? null : barracksSlot.PlacedBuilding.GetComponent<Barracks>();
        private bool WallsBuilt => wallsSlot != null && wallsSlot.IsBuilt;
        private bool Day2SquadReady => day2Squad != null;
        /// <summary>
        /// Day 2 has two steps: 0 until the walls slot is built, then 1 for recruiting.
        /// </summary>
        private int Day2Step => WallsBuilt ? 1 : 0;
        /// <summary>
        /// Position of the day 2 recruitment in the placed barracks' list, or -1 when there is no
        /// barracks or no match; the arrow uses it to point at that recruit type's button.
        /// </summary>
        private int Day2RecruitIndex
        {
            get
            {
                Barracks barracks = TrainingBarracks;
                if (barracks == null || configuration.day2Recruitment == null) return -1;
                for (int i = 0; i < barracks.RecruitmentCount; i++) if (barracks.GetRecruitment(i) == configuration.day2Recruitment) return i;
                return -1;
            }
        }
        /// <summary>
        /// Returns the first unmet condition in a fixed order, 0 to 8, matching the nine task
        /// texts. Steps 0-2 and 6-7 come from saved flags, steps 3-5 from live state. Example:
        /// camera moved and rotated, fire opened, campfire level 1 with campfireLevel 2 gives step
        /// 3.
        /// </summary>
        private int Day1Step
        {
            get
            {
                if (!progress.cameraMoved) return 0;
                if (!progress.cameraRotated) return 1;
                if (!progress.fireOpened) return 2;
                if (fire == null || fire.Level < configuration.campfireLevel) return 3;
                if (!barracksSlot.IsBuilt) return 4;
                if (trainedSquad == null) return 5;
                if (!progress.squadSelected) return 6;
                if (!progress.squadMoved) return 7;
                return 8;
            }
        }
        [SerializeField] private TutorialConfiguration configuration;
        [SerializeField] private DayNightHUD dayNightHud;
        [SerializeField] private GameStory story;
        [SerializeField] private CurrencyWallet wallet;
        [SerializeField] private CampfireUpgradePanel buildingPanel;
        [SerializeField] private BuildingSlot barracksSlot;
        [SerializeField] private BuildingSlot wallsSlot;
        [SerializeField] private SquadCommander commander;
        [SerializeField] private CanvasGroup window;
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text hintText;
        [SerializeField] private TMP_Text[] taskTexts;
        [SerializeField] private TutorialGuideArrow guideArrow;
        /// <summary>
        /// Task line colours for finished, current and not yet reached tasks.
        /// </summary>
        [SerializeField] private Color completedColor = new Color(0.58f, 0.76f, 0.52f);
        [SerializeField] private Color currentColor = new Color(1f, 0.75f, 0.39f);
        [SerializeField] private Color pendingColor = new Color(0.68f, 0.67f, 0.61f);
        /// <summary>
        /// Height added above world points so the arrow marks a spot over the object rather than
        /// its base.
        /// </summary>
        [SerializeField, Min(0f)] private float worldMarkerHeight = 2.2f;
        /// <summary>
        /// Panel size and hint position and height per chapter, applied by ApplyPanelLayout.
        /// </summary>
        [SerializeField] private Vector2 day1PanelSize = new Vector2(420f, 640f);
        [SerializeField] private Vector2 day2PanelSize = new Vector2(420f, 280f);
        [SerializeField] private float day1HintY = -458f;
        [SerializeField] private float day2HintY = -176f;
        [SerializeField] private float day1HintHeight = 160f;
        [SerializeField] private float day2HintHeight = 88f;
        private CampfireUpgrades fire;
        private TutorialProgress progress = new TutorialProgress();
        /// <summary>
        /// ready holds the result of Start's validation and can later be cleared by a failed day 1
        /// funds request; day2BudgetApplied makes the day 2 funds request happen once per instance.
        /// </summary>
        private bool ready, observing, day2BudgetApplied;
        /// <summary>
        /// Baselines taken on the first observed frame; camera progress is the cumulative pan or
        /// rotation minus these.
        /// </summary>
        private float panStart, rotationStart;
        /// <summary>
        /// Set by OnMoveOrder from the first move order given to the trained squad at step 7, with
        /// the squad's anchor at that moment.
        /// </summary>
        private bool moveIssued;
        private Vector3 moveStart;
        private SoldierSquad trainedSquad, day2Squad;
        private Camera worldCamera;
        private RectTransform panelRect, hintRect;
        /// <summary>
        /// Starting at -1 forces the first Update of either chapter to redraw the panel.
        /// </summary>
        private int lastStep = -1, lastChapter = -1;
        /// <summary>
        /// The panel is hidden at once; the first Update decides whether it should show.
        /// </summary>
        private void Awake() { Active = this; panelRect = window != null ? window.transform as RectTransform : null; hintRect = hintText != null ? hintText.rectTransform : null; Visible(false); }
        private void Start()
        {
            // Nine task texts are required because Day1Step ranges over 0 to 8 and indexes
            // taskTexts and configuration.tasks.
            ready = configuration != null && configuration.IsValid && Cycle != null && story != null && wallet != null && buildingPanel != null
                && barracksSlot != null && barracksSlot.Definition == configuration.barracks && wallsSlot != null && wallsSlot.Definition == configuration.walls
                && commander != null && commander.CameraController != null && window != null && titleText != null && hintText != null && taskTexts != null && taskTexts.Length == 9 && RunSaveController.Active != null;
            // A single unassigned task text disables the tutorial.
            if (ready) foreach (TMP_Text text in taskTexts) if (text == null) ready = false;
            fire = Cycle != null && Cycle.Campfire != null ? Cycle.Campfire.GetComponent<CampfireUpgrades>() : null;
            ready &= fire != null && fire.Configuration != null;
            // The loops below treat upgrade i as the step from level i+1, so the highest reachable
            // level is UpgradeCount + 1; with 3 upgrades, campfireLevel may be at most 4.
            if (ready) ready = configuration.campfireLevel <= fire.Configuration.UpgradeCount + 1;
            if (ready)
            {
                // The barracks prefab must offer both configured recruitments, found by typeId and
                // compared by reference, at a barracks level the prefab already has.
                Barracks barracks = configuration.barracks.Prefab.GetComponent<Barracks>();
                ready = barracks != null
                    && barracks.FindRecruitment(configuration.recruitment.typeId) == configuration.recruitment
                    && configuration.recruitment.barracksLevel <= barracks.Level
                    && barracks.FindRecruitment(configuration.day2Recruitment.typeId) == configuration.day2Recruitment
                    && configuration.day2Recruitment.barracksLevel <= barracks.Level;
                // Every upgrade between the current and target level must exist and be valid,
                // because RequiredDay1Budget sums their Cost unchecked. Example: Level 1 and
                // campfireLevel 3 check indices 0 and 1.
                for (int i = fire.Level - 1; ready && i < configuration.campfireLevel - 1; i++)
                    ready = fire.Configuration.GetUpgrade(i) != null && fire.Configuration.GetUpgrade(i).IsValid;
            }
            // Returning here skips the move order subscription; Update still runs but CanObserve
            // stays false.
            if (!ready) { Debug.LogError("Не настроены обучение, казарма, стены или ссылки учебной панели в префабе UI.", this); return; }
            if (guideArrow == null) Debug.LogWarning("Стрелка обучения не назначена: подсказки куда нажимать будут скрыты.", this);
            worldCamera = commander.CameraController != null ? commander.CameraController.GetComponent<Camera>() : null;
            // Removed again in OnDestroy.
            commander.MoveOrderIssued += OnMoveOrder;
            RefreshTrainingSquad();
            RefreshDay2Squad();
            // If the trained squad no longer exists, restored selection and movement flags are
            // cleared so a newly recruited squad must be selected and moved again.
            if (!progress.completed && trainedSquad == null) { progress.squadSelected = progress.squadMoved = false; }
            ApplyBudgetIfNeeded();
        }
        /// <summary>
        /// Called from Start and every Update. On day 1 the budget is recomputed and requested
        /// every call; a failure clears ready and so ends guidance. On day 2 funds are requested
        /// once and failure only logs a warning.
        /// </summary>
        private void ApplyBudgetIfNeeded()
        {
            if (!ready || RunSaveController.Active == null) return;
            if (Day1Active)
            {
                int required = RequiredDay1Budget();
                if (required < 0 || !RunSaveController.Active.EnsureTutorialFunds(required)) { ready = false; return; }
            }
            else if (Day2Active && !day2BudgetApplied)
            {
                day2BudgetApplied = true;
                // Summed in a long so a total above int.MaxValue is caught before the cast.
                long required = 0;
                if (!WallsBuilt) required += configuration.walls.Cost;
                if (!Day2SquadReady) required += configuration.day2Recruitment.cost;
                // Nothing is requested when both day 2 tasks are already done and the total is 0.
                if (required > int.MaxValue || required > 0 && !RunSaveController.Active.EnsureTutorialFunds((int)required))
                    Debug.LogWarning("Не удалось выделить пепел на задания второго дня.", this);
            }
        }
        /// <summary>
        /// Sums extraStartingAsh and the cost of each day 1 purchase not yet made. Example:
        /// campfire at level 1 with target 2 and no barracks gives extraStartingAsh + upgrade 0
        /// cost + barracks cost + recruitment cost. Returns -1 if the sum exceeds int.MaxValue.
        /// </summary>
        private int RequiredDay1Budget()
        {
            // A squad recruited since the last frame is found first, so its cost is not asked again.
            RefreshTrainingSquad();
            long required = configuration.extraStartingAsh;
            for (int i = fire.Level - 1; i < configuration.campfireLevel - 1; i++) required += fire.Configuration.GetUpgrade(i).Cost;
            if (!barracksSlot.IsBuilt) required += configuration.barracks.Cost;
            if (trainedSquad == null) required += configuration.recruitment.cost;
            if (required > int.MaxValue) { Debug.LogError("Стоимость обучения превышает допустимое количество пепла.", this); return -1; }
            return (int)required;
        }
        /// <summary>
        /// Caches the first squad of the tutorial recruit type in the placed barracks; while the
        /// cached reference compares non-null under Unity's overloaded equality, the search is
        /// skipped.
        /// </summary>
        private void RefreshTrainingSquad()
        {
            if (trainedSquad != null) return;
            Barracks barracks = TrainingBarracks;
            if (barracks == null) return;
            foreach (SoldierSquad squad in barracks.Squads) if (squad != null && squad.UnitTypeId == configuration.recruitment.typeId) { trainedSquad = squad; return; }
        }
        /// <summary>
        /// Same lookup for the day 2 recruit type, cached in day2Squad.
        /// </summary>
        private void RefreshDay2Squad()
        {
            if (day2Squad != null) return;
            Barracks barracks = TrainingBarracks;
            if (barracks == null || configuration.day2Recruitment == null) return;
            foreach (SoldierSquad squad in barracks.Squads) if (squad != null && squad.UnitTypeId == configuration.day2Recruitment.typeId) { day2Squad = squad; return; }
        }
        /// <summary>
        /// The budget runs first because it can clear ready, which CanObserve then reads. When
        /// guidance cannot show, the panel and arrow are hidden and no progress is checked.
        /// </summary>
        private void Update() { ApplyBudgetIfNeeded(); bool observe = CanObserve; Visible(observe); if (!observe) { if (guideArrow != null) guideArrow.Hide(); return; } if (Day1Active) UpdateDay1(); else UpdateDay2(); }
        private void UpdateDay1()
        {
            RefreshTrainingSquad();
            StrategyCameraController camera = commander.CameraController;
            // observing is never reset, so pan and rotation count from the first visible day 1
            // frame of this instance.
            if (!observing) { panStart = camera.UserPanDistance; rotationStart = camera.UserPointerRotation; observing = true; }
            bool save = false;
            // Steps 0 and 1 are checked independently each frame, so the camera can be rotated
            // before it is moved.
            if (!progress.cameraMoved && camera.UserPanDistance - panStart >= configuration.cameraMoveDistance) { progress.cameraMoved = true; save = true; }
            if (!progress.cameraRotated && camera.UserPointerRotation - rotationStart >= configuration.cameraRotationDegrees) { progress.cameraRotated = true; save = true; }
            // Step 2 completes once the building panel has this campfire selected.
            if (Day1Step == 2 && buildingPanel.SelectedCampfire == fire) { progress.fireOpened = true; save = true; }
            if (Day1Step == 6 && trainedSquad.IsSelected) { progress.squadSelected = true; save = true; }
            // Needs a recorded move order and the squad's anchor at least squadMoveDistance away
            // horizontally from where it stood when ordered.
            if (Day1Step == 7 && moveIssued && PlanarDistance(trainedSquad.Anchor, moveStart) >= configuration.squadMoveDistance) { progress.squadMoved = true; save = true; }
            if (save) SaveProgress();
            int step = Day1Step;
            // The panel is rebuilt only on a step change, a saved flag change or a switch from
            // another chapter.
            if (step != lastStep || save || lastChapter != 1)
            {
                lastChapter = 1;
                // The building panel and HUD are refreshed only when the step itself changes.
                if (step != lastStep) { lastStep = step; buildingPanel.Refresh(); dayNightHud.Refresh(); }
                ApplyPanelLayout(1);
                titleText.text = configuration.heading;
                for (int i = 0; i < taskTexts.Length; i++)
                {
                    taskTexts[i].gameObject.SetActive(true);
                    // Tasks before the current step are done, and the two camera tasks can be done
                    // out of order; rotating first leaves step 0 current with task 1 ticked.
                    bool done = i < step || i == 0 && progress.cameraMoved || i == 1 && progress.cameraRotated;
                    taskTexts[i].text = (done ? "[x] " : "[ ] ") + configuration.tasks[i].title;
                    taskTexts[i].color = done ? completedColor : i == step ? currentColor : pendingColor;
                }
                TutorialConfiguration.Task task = configuration.tasks[step];
                // Touch platforms use the touch hint when one is set, otherwise the desktop hint.
                hintText.text = Application.isMobilePlatform && !string.IsNullOrEmpty(task.touchHint) ? task.touchHint : task.desktopHint;
            }
            UpdateDay1Guide(step);
        }
        private void UpdateDay2()
        {
            RefreshDay2Squad();
            // Finishing both day 2 tasks saves day2Completed, which makes Day2Active false so
            // guidance stops on following frames.
            if (WallsBuilt && Day2SquadReady)
            {
                progress.day2Completed = true;
                SaveProgress();
                buildingPanel.Refresh();
                dayNightHud.Refresh();
                Visible(false);
                if (guideArrow != null) guideArrow.Hide();
                return;
            }
            int step = Day2Step;
            // Unlike day 1, nothing is saved per step here; only day2Completed is written, once
            // both tasks are done.
            bool apply = step != lastStep || lastChapter != 2;
            if (step != lastStep) { lastStep = step; buildingPanel.Refresh(); dayNightHud.Refresh(); }
            if (apply)
            {
                lastChapter = 2;
                ApplyPanelLayout(2);
                titleText.text = configuration.day2Heading;
                for (int i = 0; i < taskTexts.Length; i++)
                {
                    bool active = i < configuration.day2Tasks.Length;
                    taskTexts[i].gameObject.SetActive(active);
                    if (!active) continue;
                    bool done = i == 0 ? WallsBuilt : Day2SquadReady;
                    taskTexts[i].text = (done ? "[x] " : "[ ] ") + configuration.day2Tasks[i].title;
                    taskTexts[i].color = done ? completedColor : i == step ? currentColor : pendingColor;
                }
                TutorialConfiguration.Task task = configuration.day2Tasks[step];
                hintText.text = Application.isMobilePlatform && !string.IsNullOrEmpty(task.touchHint) ? task.touchHint : task.desktopHint;
            }
            UpdateDay2Guide(step);
        }
        /// <summary>
        /// Switches the panel size and the hint's vertical position and height per chapter, leaving
        /// the hint's horizontal position and width unchanged.
        /// </summary>
        private void ApplyPanelLayout(int chapter)
        {
            if (panelRect != null) panelRect.sizeDelta = chapter == 2 ? day2PanelSize : day1PanelSize;
            if (hintRect != null)
            {
                Vector2 anchoredPosition = hintRect.anchoredPosition;
                anchoredPosition.y = chapter == 2 ? day2HintY : day1HintY;
                hintRect.anchoredPosition = anchoredPosition;
                Vector2 size = hintRect.sizeDelta;
                size.y = chapter == 2 ? day2HintHeight : day1HintHeight;
                hintRect.sizeDelta = size;
            }
        }
        /// <summary>
        /// For each step the arrow prefers the control that finishes it when the right panel is
        /// open, points at the close button when a different panel is open, and otherwise points at
        /// the world object to click.
        /// </summary>
        private void UpdateDay1Guide(int step)
        {
            if (guideArrow == null) return;
            switch (step)
            {
                case 2:
                    if (Cycle != null && Cycle.Campfire != null) PointWorld(Cycle.Campfire.transform.position);
                    else guideArrow.Hide();
                    break;
                case 3:
                    if (buildingPanel.SelectedCampfire == fire) guideArrow.PointAtUi(buildingPanel.PrimaryActionRect);
                    else if (Cycle != null && Cycle.Campfire != null) PointWorld(Cycle.Campfire.transform.position);
                    else guideArrow.Hide();
                    break;
                // At step 4 an open campfire panel is closed first, then the barracks slot is
                // selected and built.
                case 4:
                    if (buildingPanel.SelectedCampfire != null) guideArrow.PointAtUi(buildingPanel.CloseButtonRect);
                    else if (buildingPanel.SelectedSlot == barracksSlot) guideArrow.PointAtUi(buildingPanel.PrimaryActionRect);
                    else if (barracksSlot != null) PointWorld(barracksSlot.transform.position);
                    else guideArrow.Hide();
                    break;
                case 5:
                    if (buildingPanel.SelectedSlot == barracksSlot && TrainingBarracks != null) guideArrow.PointAtUi(buildingPanel.PrimaryActionRect);
                    else if (buildingPanel.IsOpen) guideArrow.PointAtUi(buildingPanel.CloseButtonRect);
                    else if (barracksSlot != null) PointWorld(barracksSlot.transform.position);
                    else guideArrow.Hide();
                    break;
                case 6:
                    if (buildingPanel.IsOpen) guideArrow.PointAtUi(buildingPanel.CloseButtonRect);
                    else if (trainedSquad != null) PointWorld(trainedSquad.Anchor);
                    else guideArrow.Hide();
                    break;
                case 7:
                    if (trainedSquad != null) PointWorld(trainedSquad.Anchor);
                    else guideArrow.Hide();
                    break;
                case 8:
                    // At step 8 every task is done, so the arrow points at the start night button.
                    guideArrow.PointAtUi(dayNightHud.StartNightButtonRect);
                    break;
                default:
                    guideArrow.Hide();
                    break;
            }
        }
        private void UpdateDay2Guide(int step)
        {
            if (guideArrow == null) return;
            if (step == 0)
            {
                if (buildingPanel.SelectedSlot == wallsSlot) guideArrow.PointAtUi(buildingPanel.PrimaryActionRect);
                else if (buildingPanel.IsOpen) guideArrow.PointAtUi(buildingPanel.CloseButtonRect);
                else if (wallsSlot != null) PointWorld(wallsSlot.transform.position);
                else guideArrow.Hide();
                return;
            }
            // At step 1, when another recruit type is selected in the barracks panel, the arrow
            // points at the day 2 type's button before the primary action.
            int recruitIndex = Day2RecruitIndex;
            if (buildingPanel.SelectedSlot == barracksSlot && TrainingBarracks != null)
            {
                if (recruitIndex >= 0 && buildingPanel.SelectedRecruitIndex != recruitIndex) guideArrow.PointAtUi(buildingPanel.RecruitTypeRect(recruitIndex));
                else guideArrow.PointAtUi(buildingPanel.PrimaryActionRect);
            }
            else if (buildingPanel.IsOpen) guideArrow.PointAtUi(buildingPanel.CloseButtonRect);
            else if (barracksSlot != null) PointWorld(barracksSlot.transform.position);
            else guideArrow.Hide();
        }
        /// <summary>
        /// Without a world camera there is nothing to project the point through, so the arrow is
        /// hidden.
        /// </summary>
        private void PointWorld(Vector3 point) { if (worldCamera == null) guideArrow.Hide(); else guideArrow.PointAtWorld(point + Vector3.up * worldMarkerHeight, worldCamera); }
        /// <summary>
        /// Only the first move order for the trained squad at step 7, while guidance is visible, is
        /// recorded; later orders do not shift the start point.
        /// </summary>
        private void OnMoveOrder(SoldierSquad squad) { if (!CanObserve || !Day1Active || Day1Step != 7 || squad != trainedSquad || moveIssued) return; moveIssued = true; moveStart = squad.Anchor; }
        /// <summary>
        /// Copying b.y into a removes the height difference, so only horizontal distance counts.
        /// </summary>
        private static float PlanarDistance(Vector3 a, Vector3 b) { a.y = b.y; return Vector3.Distance(a, b); }
        /// <summary>
        /// Hides by alpha, interactable and raycast blocking. When shown it is moved to the last
        /// sibling so it draws above its siblings.
        /// </summary>
        private void Visible(bool value) { if (window == null) return; window.alpha = value ? 1 : 0; if (value && window.transform.parent != null && window.transform.GetSiblingIndex() != window.transform.parent.childCount - 1) window.transform.SetAsLastSibling(); window.interactable = window.blocksRaycasts = value; }
        /// <summary>
        /// An empty reason means allowed. Outside the tutorial days everything is allowed; on those
        /// days an action needs ready and permitted, and a refusal reports either the setup error
        /// or the given blocked text.
        /// </summary>
        private bool Allow(bool permitted, string blocked, out string reason) { reason = !Guiding || ready && permitted ? string.Empty : (!ready ? "Не настроено обязательное обучение." : blocked); return reason.Length == 0; }
        /// <summary>
        /// Day 2 allows upgrades only after the walls are built; day 1 allows upgrading this
        /// campfire at step 3 and any upgrade from step 6 on.
        /// </summary>
        public bool AllowFireUpgrade(CampfireUpgrades target, out string reason) { return Day2Active ? Allow(Day2Step >= 1, configuration.day2BlockedAction, out reason) : Allow(ready && (Day1Step >= 6 || Day1Step == 3 && target == fire), configuration.blockedAction, out reason); }
        /// <summary>
        /// Day 2 allows any construction at step 0 and anything but the walls afterwards; day 1
        /// allows the barracks slot at step 4 and anything from step 6 on.
        /// </summary>
        public bool AllowConstruction(BuildingSlot slot, out string reason) { return Day2Active ? Allow(Day2Step == 0 || slot != wallsSlot, configuration.day2BlockedAction, out reason) : Allow(ready && (Day1Step >= 6 || Day1Step == 4 && slot == barracksSlot), configuration.blockedAction, out reason); }
        /// <summary>
        /// Recruiting is limited to the configured entry in the training barracks: on day 1 only at
        /// step 5 and only before the trained squad exists, on day 2 only at step 1.
        /// </summary>
        public bool AllowRecruitment(Barracks barracks, RecruitmentDefinition entry, out string reason) { return Day2Active ? Allow(Day2Step == 1 && barracks == TrainingBarracks && entry == configuration.day2Recruitment, configuration.day2BlockedAction, out reason) : Allow(ready && Day1Step == 5 && trainedSquad == null && barracks == TrainingBarracks && entry == configuration.recruitment, configuration.blockedAction, out reason); }
        public bool AllowOtherUpgrades(out string reason) { return Day2Active ? Allow(Day2Step >= 1, configuration.day2BlockedAction, out reason) : Allow(ready && Day1Step >= 6, configuration.blockedAction, out reason); }
        /// <summary>
        /// Night is allowed at day 1 step 8 and always refused while day 2 is active; outside the
        /// tutorial days it is allowed.
        /// </summary>
        public bool AllowNight(out string reason) { return Day1Active ? Allow(ready && Day1Step == 8, configuration.blockedAction, out reason) : Day2Active ? Allow(false, configuration.day2BlockedAction, out reason) : Allow(true, configuration.blockedAction, out reason); }
        /// <summary>
        /// Day 1 is marked complete only when night starts at step 8.
        /// </summary>
        public void NightStarted() { if (!ready) return; if (Day1Active && Day1Step == 8) { progress.completed = true; SaveProgress(); } Visible(false); if (guideArrow != null) guideArrow.Hide(); }
        /// <summary>
        /// Both directions go through TutorialProgress.Copy.
        /// </summary>
        public TutorialProgress CaptureProgress() { return TutorialProgress.Copy(progress); }
        public void RestoreProgress(TutorialProgress value) { progress = TutorialProgress.Copy(value); }
        private void SaveProgress() { if (RunSaveController.Active != null) RunSaveController.Active.SaveTutorialProgress(); }
        private void OnDestroy() { if (commander != null) commander.MoveOrderIssued -= OnMoveOrder; if (Active == this) Active = null; }
    }
}
