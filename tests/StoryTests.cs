/*
 * Checks the three story chapters, the tutorials of days one and two, and the victory ending by
 * sending commands through Session and reading screen lines, Time.timeScale, the saved checkpoint
 * and live components. Some tests start a brand-new camp through NewCamp, where the opening story
 * and the first tutorial are still pending. Others use Session.Camp with the checkpoint edited
 * first (day, story flags, tutorial flags or buildings) and then continue it from the menu. Task
 * reads one numbered tutorial task line, and Arrow is the tutorial guide arrow.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TheLastFort.Tests
{
    /// <summary>The story, the tutorial of the first two days, and the victory.</summary>
    public sealed class StoryTests
    {
        /// <summary>
        /// The colon after the number keeps one task number from matching a longer one, so "Task1:"
        /// does not match "Task10:"; Line returns null when no task line is shown.
        /// </summary>
        private static string Task(Session session, int number) => session.Line("text Task" + number + ":");

        /// <summary>
        /// Find uses Single, so the scene must hold exactly one guide arrow.
        /// </summary>
        private static RectTransform Arrow => Session.Find<TutorialGuideArrow>().rectTransform;

        [Fact]
        public void TheOpeningDialogueStopsTimeGoesLineByLineAndDoesNotComeBack()
        {
            // While the opening dialogue is shown, time is paused at a scale of 0; it has 3 lines,
            // and NextButton advances them one by one.
            var session = new Session().NewCamp();
            Assert.Equal(0f, Time.timeScale);
            Assert.Contains("text ChapterText: Глава 1. Огонь на перевале", session.Screen);
            Assert.Contains("text SpeakerText: Старый дозорный", session.Screen);
            Assert.Contains("text ProgressText: 1 / 3", session.Screen);
            session.Run("click NextButton");
            Assert.Contains("text ProgressText: 2 / 3", session.Screen);
            Assert.Contains("text LineText: Обоз придёт через 5 ночей. Днём строй и нанимай, ночью держи огонь.", session.Screen);
            // Skip closes the dialogue at once and restores the time scale to 1.
            session.Run("click SkipButton");
            Assert.DoesNotContain(session.Screen, l => l.StartsWith("text ChapterText"));
            Assert.Equal(1f, Time.timeScale);

            // Continue quits and starts again in the same data folder, so the saved seen flag
            // keeps the opening from playing again.
            var next = session.Continue().Run("wait 0.5");
            Assert.DoesNotContain(next.Screen, l => l.StartsWith("text ChapterText"));
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void TheMiddleChapterComesOnItsDay()
        {
            // Camp marks only the opening as seen, so moving the day to 3 makes the second chapter
            // play on continuing.
            var session = Session.Camp(d => d.cycle.day = 3);
            Assert.Contains("text ChapterText: Глава 2. Долгие ночи", session.Screen);
            session.Run("click NextButton");
            Assert.Contains("text LineText: Дней до обоза: 3. Укрепляй стены.", session.Screen);
        }

        [Fact]
        public void TheFirstDayTutorialTicksItsNineTasksInOrderWithHintsAndTheArrow()
        {
            // Skipping the opening dialogue brings up the first-day tutorial.
            var session = new Session().NewCamp().Run("click SkipButton", "wait 0.2");
            Assert.Contains("text TutorialTitle: Первые шаги", session.Screen);
            // All nine task lines are read in order, and each starts unticked as "[ ]".
            Assert.Equal(Enumerable.Range(1, 9).Select(i => Task(session, i)).ToList(), new[]
            {
                "text Task1: [ ] Осмотрите лагерь", "text Task2: [ ] Поверните камеру", "text Task3: [ ] Откройте костёр",
                "text Task4: [ ] Улучшите костёр", "text Task5: [ ] Постройте казармы", "text Task6: [ ] Наймите отряд",
                "text Task7: [ ] Выберите отряд", "text Task8: [ ] Отдайте приказ", "text Task9: [ ] Начните ночь",
            });
            Assert.Contains("text TutorialHint: Двигайте камеру клавишами W, A, S, D или стрелками.", session.Screen);
            Assert.Contains("text BalanceText: Пепел: 400", session.Screen);
            // The starting 400 ash is already written to the checkpoint before any action.
            Assert.Equal(400, session.ReadSave().ash);

            // Moving the camera with W ticks the first task, and the progress is saved at once.
            session.Run("key W 1");
            Assert.Equal("text Task1: [x] Осмотрите лагерь", Task(session, 1));
            Assert.True(session.ReadSave().tutorial.cameraMoved, "progress is saved");
            session.Run("drag right 640 360 760 360");
            Assert.Equal("text Task2: [x] Поверните камеру", Task(session, 2));
            // The arrow points at the campfire: its anchored x is measured from the screen centre,
            // so it equals the screen x of the point 2.2 above the origin minus half the screen
            // width, to one decimal place.
            Assert.True(Arrow.gameObject.activeSelf);
            Vector3 fire = Camera.main.WorldToScreenPoint(Vector3.up * 2.2f);
            Assert.Equal(fire.x - Screen.width / 2f, Arrow.anchoredPosition.x, 1);

            session.Run("tap Campfire", "click UpgradeButton");
            Assert.Equal("text Task4: [x] Улучшите костёр", Task(session, 4));
            // The barracks is built and a squad recruited; 400 − 100 − 150 − 150 leaves 0, and
            // waiting 6 seconds lets the squad leave the exit.
            session.Run("key Escape", "tap Slot_Barracks", "click UpgradeButton", "click UpgradeButton", "key Escape", "wait 6");
            Assert.Equal("text Task6: [x] Наймите отряд", Task(session, 6));
            Assert.Contains("text TutorialHint: Нажмите на воина отряда.", session.Screen);
            Assert.Contains("text BalanceText: Пепел: 0", session.Screen);
            session.Run("tap Soldier_Swords(Clone)", "key W 4", "order 640 400", "wait 3");
            Assert.Equal("text Task8: [x] Отдайте приказ", Task(session, 8));
            Assert.Equal(1f, Arrow.GetComponent<CanvasRenderer>().alphaValue);
            Assert.Contains("text TutorialHint: Нажмите «Начать ночь».", session.Screen);
            session.Run("click StartNightButton");
            Assert.Equal(DayNightCycle.GamePhase.Night, DayNightCycle.Active.Phase);
            Assert.DoesNotContain(session.Screen, l => l.StartsWith("text Task"));
            Assert.True(session.ReadSave().tutorial.completed);
        }

        [Fact]
        public void ActionsOutOfTurnAreRefusedWithTheTutorialsText()
        {
            // Until the camera task is done, the status line, the campfire panel and the barracks
            // panel all show the tutorial's refusal text, and the upgrade button is unavailable.
            var session = new Session().NewCamp().Run("click SkipButton", "wait 0.2");
            const string blocked = "Сначала выполните текущий шаг обучения.";
            Assert.Contains("text StatusText: " + blocked, session.Screen);
            session.Run("tap Campfire");
            Assert.Contains("text PanelStatusText: " + blocked, session.Screen);
            Assert.Contains("button UpgradeButton [Улучшить] (недоступна)", session.Screen);
            session.Run("key Escape", "tap Slot_Barracks");
            Assert.Contains("text PanelStatusText: " + blocked, session.Screen);

            // The first steps are done and both buildings paid for, 400 − 100 − 150 = 150, and
            // choosing the second recruit type at this step is refused with the same text.
            session.Run("key Escape", "key W 1", "drag right 640 360 760 360", "tap Campfire", "click UpgradeButton", "key Escape",
                "tap Slot_Barracks", "click UpgradeButton", "click RecruitType2Button");
            Assert.Contains("text PanelStatusText: " + blocked, session.Screen);
            Assert.Contains("text BalanceText: Пепел: 150", session.Screen);
            var barracks = Session.Find<BuildingUpgrades>();
            // Calling CanUpgrade directly gives the same refusal reason as the panel.
            Assert.False(barracks.CanUpgrade(Session.Find<CurrencyWallet>(), out string reason));
            Assert.Equal(blocked, reason);
        }

        [Fact]
        public void TheSecondDayAsksForWallsAndArchersBeforeTheNight()
        {
            // The camp is moved to day 2 with the second-day tutorial pending and the barracks
            // already built, so that tutorial can ask for walls and archers.
            var session = Session.Camp(d =>
            {
                d.cycle.day = 2;
                d.tutorial.day2Completed = false;
                d.buildings.Single(b => b.id.EndsWith("Slot_Barracks")).built = true;
            });
            Assert.Contains("text TutorialTitle: Укрепление лагеря", session.Screen);
            Assert.Contains("text Task1: [ ] Постройте стены", session.Screen);
            Assert.Contains("text Task2: [ ] Наймите лучников", session.Screen);
            Assert.Contains("text BalanceText: Пепел: 350", session.Screen);
            Assert.Contains("text StatusText: Сначала выполните задания второго дня.", session.Screen);

            session.Run("tap Slot_Walls", "click UpgradeButton", "key Escape");
            Assert.Contains("text Task1: [x] Постройте стены", session.Screen);
            // The night cannot start until both second-day tasks are done.
            Assert.Contains("button StartNightButton [Начать ночь] (недоступна)", session.Screen);
            // Recruiting archers completes the last task, so the task list disappears, the night
            // button is enabled again and the completion is saved.
            session.Run("tap Slot_Barracks", "click RecruitType2Button", "click UpgradeButton", "key Escape", "wait 0.2");
            Assert.DoesNotContain(session.Screen, l => l.StartsWith("text Task"));
            Assert.Contains("button StartNightButton [Начать ночь]", session.Screen);
            Assert.True(session.ReadSave().tutorial.day2Completed);
        }

        [Fact]
        public void DawnAfterTheVictoryNightTellsTheEndingAndTheFinishedCampStays()
        {
            // On day 5, with the middle chapter marked as seen, the night is started and UntilDawn
            // kills each skeleton; five more seconds bring the victory phase.
            var session = Session.Camp(d => { d.cycle.day = 5; d.story.middleSeen = true; }).Run("click StartNightButton").UntilDawn();
            session.Run("wait 5");
            Assert.Equal(DayNightCycle.GamePhase.Victory, DayNightCycle.Active.Phase);
            Assert.Contains("text ChapterText: Глава 3. Рассвет", session.Screen);
            // Two clicks on Next go through the ending chapter's lines before the victory panel
            // appears.
            session.Run("click NextButton", "click NextButton");
            Assert.Contains("text VictoryTitle: Последний костёр", session.Screen);
            Assert.Contains("text VictoryDescription: Обоз с людьми добрался до лагеря.\nВы удержали огонь 5 ночей.", session.Screen);
            Assert.Contains("text PhaseText: Лагерь выстоял", session.Screen);

            // The victory state is saved: the menu still offers Continue, and continuing returns
            // to the Victory phase and its title.
            session.Run("click MenuButton", "wait 0.5");
            Assert.Contains("button ContinueButton [Продолжить]", session.Screen);
            session.Run("click ContinueButton", "wait 5");
            Assert.Equal(DayNightCycle.GamePhase.Victory, DayNightCycle.Active.Phase);
            Assert.Contains("text VictoryTitle: Последний костёр", session.Screen);
        }
    }
}
