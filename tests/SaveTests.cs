/*
 * Covers the start-of-day checkpoint and what surrounds it: writing it when the night starts,
 * loading it through Continue, falling back to the .bak copy, blocking writes when nothing can be
 * read, and the pause menu's load, reset and quit. Game speed, focus loss and browser messages are
 * checked here as well. Tests read stored data through Session.ReadSave and raw file text through
 * SavePath, and Session.Continue returns the session to use after continuing from the menu. A
 * directory created at the checkpoint's .tmp path makes the game's save write fail until it is
 * removed. The globally reachable Active instances of RunSaveController, GamePauseMenu,
 * GameSettings and DayNightCycle are read to check state.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TheLastFort.Tests
{
    /// <summary>Saves and Continue, the pause menu, settings in game, game speed, focus and browser messages.</summary>
    public sealed class SaveTests
    {
        /// <summary>
        /// Checkpoint name shared with Session; the ".bak" and ".tmp" suffixes reach the backup and
        /// the temporary write path.
        /// </summary>
        private const string Checkpoint = Session.Checkpoint;

        [Fact]
        public void TheCampIsSavedBeforeTheNightAndContinueRestoresThatDay()
        {
            // With 1000 ash the camp builds and upgrades the barracks, upgrades the campfire once
            // and builds the walls, leaving 400; W is then held briefly before the camera position
            // is recorded.
            var session = Session.Camp(d => d.ash = 1000).Run("tap Slot_Barracks", "click UpgradeButton", "click UpgradeButton", "key Escape",
                "tap Campfire", "click UpgradeButton", "key Escape", "tap Slot_Walls", "click UpgradeButton", "key Escape", "key W 1", "wait 1");
            // Starting the night moves this earlier checkpoint text into .bak and writes a new
            // checkpoint.
            string before = File.ReadAllText(session.SavePath(Checkpoint));
            Vector3 camera = Camera.main.transform.position;
            Session.Find<Campfire>().Health.TakeDamage(20f);
            session.Run("click StartNightButton");
            Assert.Equal(before, File.ReadAllText(session.SavePath(Checkpoint + ".bak")));
            var saved = session.ReadSave();
            Assert.Equal(1, saved.cycle.day);
            // The new checkpoint stores 400 ash and one campfire upgrade, with the tutorial and
            // the beginning story marked done.
            Assert.Equal(400, saved.ash);
            Assert.Equal(1, saved.campfireUpgrades);
            Assert.True(saved.tutorial.completed);
            Assert.True(saved.story.beginningSeen);

            // Escape opens the pause menu, whose Quit returns to the main menu where Continue now
            // shows.
            session.Run("key Escape", "click QuitButton", "wait 0.5");
            Assert.Contains("button ContinueButton [Продолжить]", session.Screen);
            session.Run("click ContinueButton", "wait 1");
            Assert.Contains("text PhaseText: День 1 · Подготовка", session.Screen);
            Assert.Contains("text BalanceText: Пепел: 400", session.Screen);
            var fire = Session.Find<Campfire>();
            // One stored upgrade loads as level 2 with 250 maximum health.
            Assert.Equal(2, fire.GetComponent<CampfireUpgrades>().Level);
            Assert.Equal(250f, fire.Health.MaxHealth);
            Assert.True(Session.Find<BuildingSlot>("Slot_Walls").IsBuilt);
            // The built walls come back as 28 sections; zeroing index 1 through CaptureHealth and
            // RestoreHealth leaves 27 living.
            Assert.Equal(28, Object.FindObjectsByType<WallSection>(FindObjectsSortMode.None).Length);
            var perimeter = Session.Find<WallPerimeter>();
            float[] walls = perimeter.CaptureHealth();
            walls[1] = 0f;
            perimeter.RestoreHealth(walls);
            Assert.Equal(27, perimeter.LivingSections);
            // Three soldiers come back with the barracks.
            Assert.Equal(3, Session.Find<SoldierSquad>().LivingCount);
            Assert.True(Vector3.Distance(camera, Camera.main.transform.position) < 0.5f, "the camera is where it was");
        }

        [Fact]
        public void ABrokenSaveFallsBackToItsBackupAndWithoutOneWritesAreBlocked()
        {
            var session = Session.Camp(d => d.ash = 500).Run("click StartNightButton");
            var folder = session.DataFolder;
            // Garbage in the checkpoint makes Continue restore from the backup, which still shows
            // 500 ash.
            File.WriteAllText(session.SavePath(Checkpoint), "{ this is not a save");
            var next = session.Continue();
            Assert.Contains("text BalanceText: Пепел: 500", next.Screen);

            // A save cut off mid-field cannot be parsed; with both copies broken, loading blocks
            // writes, disables the night button and shows the error in the status line and in the
            // pause menu.
            const string broken = "{\"version\":2,\"scenePath\":\"Assets/Scenes/SampleScene.unity\",\"ash\":";
            File.WriteAllText(next.SavePath(Checkpoint + ".bak"), broken);
            File.WriteAllText(next.SavePath(Checkpoint), broken);
            next = next.Continue();
            Assert.True(RunSaveController.Active.WriteBlocked);
            Assert.Contains("text StatusText: Не удалось прочитать сохранение. Оно не перезаписано; можно повторить загрузку или явно сбросить прогресс.", next.Screen);
            Assert.Contains("button StartNightButton [Начать ночь] (недоступна)", next.Screen);
            next.Run("key Escape");
            Assert.Contains(next.Screen, l => l.StartsWith("text PauseStatusText: Не удалось прочитать сохранение."));
            // The unreadable checkpoint is left byte for byte as it was.
            Assert.Equal(broken, File.ReadAllText(next.SavePath(Checkpoint)));
        }

        [Fact]
        public void OnlyTheOldResumeFileIsReportedInTheMenuAndLeftAlone()
        {
            var session = new Session();
            // A version 1 file under the legacy name is reported but not offered for Continue;
            // applying settings and quitting must leave its text unchanged.
            const string legacy = "{\"version\":1,\"scenePath\":\"Assets/Scenes/SampleScene.unity\"}";
            File.WriteAllText(session.SavePath("last-fort-run-v1.json"), legacy);
            session.Start().Run("wait 0.5");
            Assert.Contains("text StatusText: Не найдено сохранение начала дня. Старые данные сохранены.", session.Screen);
            Assert.DoesNotContain(session.Screen, l => l.Contains("ContinueButton"));
            session.Run("click SettingsButton", "click ApplyButton", "quit");
            Assert.Equal(legacy, File.ReadAllText(session.SavePath("last-fort-run-v1.json")));
        }

        [Fact]
        public void PauseStopsTimeAndSoundEscapeClosesOneLayerAndResumeKeepsTheSpeed()
        {
            // Speed 2 is chosen before pausing so the test can show that Resume brings back ×2.
            var session = Session.Camp().Run("key Digit2", "click PauseButton");
            // Pause sets time scale to 0 and pauses all audio.
            Assert.Equal(0f, Time.timeScale);
            Assert.True(AudioListener.pause);
            Assert.Contains("button ResumeButton [Продолжить]", session.Screen);
            session.Run("click SettingsButton");
            Assert.Contains("slider MasterSlider = 0.70", session.Screen);
            session.Run("set MasterSlider 0.4");
            // Volume changes are heard at once even inside the pause menu.
            Assert.Equal(0.4f, AudioListener.volume, 3);
            // Escape closes one layer each time: the dropdown list, then the settings panel
            // (dropping the unapplied 0.4 back to 0.7), then the pause menu.
            session.Run("click FrameRateDropdown", "key Escape");
            Assert.Contains("dropdown FrameRateDropdown = 60 FPS", session.Screen);
            session.Run("key Escape");
            Assert.DoesNotContain(session.Screen, l => l.StartsWith("slider"));
            Assert.Equal(0.7f, AudioListener.volume, 3);
            Assert.Contains("button ResumeButton [Продолжить]", session.Screen);
            session.Run("key Escape");
            Assert.DoesNotContain(session.Screen, l => l.Contains("ResumeButton"));
            Assert.Equal(2f, Time.timeScale);
            Assert.False(AudioListener.pause);

            // Applied settings survive Resume, and the ×2 speed returns.
            session.Run("click PauseButton", "click SettingsButton", "set MusicSlider 0.2", "click ApplyButton", "click ResumeButton");
            Assert.Equal(2f, Time.timeScale);
            Assert.Equal(0.2f, GameSettings.Active.Current.music, 3);
        }

        [Fact]
        public void LoadAndResetAskFirstAndQuitSavesAndReturnsToTheMenu()
        {
            // Choosing Load after building the barracks asks to return to the start of the day;
            // confirming reloads the checkpoint, so the barracks is gone and ash is back to 500.
            var session = Session.Camp(d => d.ash = 500).Run("tap Slot_Barracks", "click UpgradeButton", "key Escape", "click PauseButton", "click LoadButton");
            Assert.Contains("text PauseConfirmText: Вернуться к началу дня?\nПодготовка и ход текущей ночи будут сброшены.", session.Screen);
            session.Run("click PauseConfirmButton", "wait 0.5");
            Assert.False(Session.Find<BuildingSlot>("Slot_Barracks").IsBuilt);
            Assert.Contains("text BalanceText: Пепел: 500", session.Screen);

            session.Run("click PauseButton", "click ResetButton");
            Assert.Contains(session.Screen, l => l.StartsWith("text PauseConfirmText: Сбросить прогресс лагеря?"));
            // Cancelling the reset prompt leaves the pause menu open.
            session.Run("click PauseCancelButton");
            Assert.Contains("button ResumeButton [Продолжить]", session.Screen);
            // A confirmed reset restarts chapter 1, and the save shows the tutorial not completed.
            session.Run("click ResetButton", "click PauseConfirmButton", "wait 1");
            Assert.Contains("text ChapterText: Глава 1. Огонь на перевале", session.Screen);
            Assert.False(session.ReadSave().tutorial.completed);

            // Skipping the intro and quitting through pause stores the beginning story as seen and
            // offers Continue.
            session.Run("click SkipButton", "click PauseButton", "click QuitButton", "wait 0.5");
            Assert.Contains("button ContinueButton [Продолжить]", session.Screen);
            Assert.True(session.ReadSave().story.beginningSeen);
        }

        [Fact]
        public void SpeedButtonsAndKeysRunTheGameFasterAndHideWhileSomethingIsOpen()
        {
            // At ×3 a wait of 1 advances Time.time by about 3, so wait counts unscaled seconds.
            var session = Session.Camp().Run("click Speed3Button");
            Assert.Equal(3f, Time.timeScale);
            Assert.Contains("text SpeedText: ×3", session.Screen);
            float start = Time.time;
            session.Run("wait 1");
            Assert.Equal(3f, Time.time - start, 1);
            // Digit keys pick the same speeds as the buttons.
            session.Run("key Digit2");
            Assert.Contains("text SpeedText: ×2", session.Screen);
            session.Run("key Digit1");
            Assert.Equal(1f, Time.timeScale);

            // Speed buttons hide while the campfire panel or the pause menu is open, and Digit3
            // pressed in the pause menu is ignored, so after Resume the speed is still ×1.
            session.Run("tap Campfire");
            Assert.DoesNotContain(session.Screen, l => l.StartsWith("button Speed"));
            session.Run("key Escape", "click PauseButton");
            Assert.DoesNotContain(session.Screen, l => l.StartsWith("button Speed"));
            session.Run("key Digit3", "click ResumeButton");
            Assert.Equal(1f, Time.timeScale);
            Assert.Contains("button Speed1Button []", session.Screen);
        }

        [Fact]
        public void LosingFocusOrAHiddenTabWritesTheWaitingSaveAndPausesAndABrowserErrorShows()
        {
            // Building the barracks drops the 300 ash to 150, but the save on disk still says 300.
            var session = Session.Camp(d => d.ash = 300).Run("tap Slot_Barracks", "click UpgradeButton", "key Escape");
            // The disk refuses the write before the night: the night waits and the snapshot stays pending.
            Directory.CreateDirectory(session.SavePath(Checkpoint + ".tmp"));
            // With the write refused, the phase stays Day and the file still holds 300.
            session.Run("click StartNightButton");
            Assert.Equal(DayNightCycle.GamePhase.Day, DayNightCycle.Active.Phase);
            Assert.Equal(300, session.ReadSave().ash);
            Directory.Delete(session.SavePath(Checkpoint + ".tmp"));

            // Losing focus opens the pause menu and writes the waiting snapshot, now that the
            // write succeeds, so the file shows 150.
            session.Run("focus off");
            Assert.True(GamePauseMenu.Active.IsOpen);
            Assert.Equal(150, session.ReadSave().ash);

            session.Run("focus on", "click ResumeButton");
            Directory.CreateDirectory(session.SavePath(Checkpoint + ".tmp"));
            session.Run("click StartNightButton");
            Directory.Delete(session.SavePath(Checkpoint + ".tmp"));
            // A hidden-tab message pauses the same way, and the successful write leaves HasError
            // false.
            session.Run("send WebPlatform OnBrowserHidden 1");
            Assert.True(GamePauseMenu.Active.IsOpen);
            Assert.False(RunSaveController.Active.HasError);

            // A storage error sent by the browser is shown in the pause status with its message
            // text.
            session.Run("send WebPlatform OnBrowserStorageError квота исчерпана");
            Assert.Contains("text PauseStatusText: Браузер не сохранил данные: квота исчерпана", session.Screen);
        }

        [Fact]
        public void AfterADefeatNewCampAsksAndStartsAFreshCamp()
        {
            // Speed 3 is set before the defeat so the test can check that the fresh camp starts
            // back at ×1.
            var session = Session.Camp(d => d.ash = 700).Run("click StartNightButton", "click Speed3Button");
            for (int i = 0; i < 60 && DayNightCycle.Active.Phase != DayNightCycle.GamePhase.Defeated; i++) session.Run("wait 1");
            session.Run("click NewCampButton");
            Assert.Contains(session.Screen, l => l.StartsWith("text PauseConfirmText: Сбросить прогресс лагеря?"));
            // Escape and Cancel both close only the confirmation and keep the defeat screen with
            // its restart button.
            session.Run("key Escape");
            Assert.DoesNotContain(session.Screen, l => l.StartsWith("text PauseConfirmText"));
            Assert.Contains("button RestartButton [Начать день заново]", session.Screen);
            session.Run("click NewCampButton", "click PauseCancelButton");
            Assert.Contains("button RestartButton [Начать день заново]", session.Screen);

            // Confirming starts a new camp at chapter 1 in the day phase, and the save shows the
            // tutorial reset.
            session.Run("click NewCampButton", "click PauseConfirmButton", "wait 1");
            Assert.Contains("text ChapterText: Глава 1. Огонь на перевале", session.Screen);
            Assert.Equal(DayNightCycle.GamePhase.Day, DayNightCycle.Active.Phase);
            Assert.False(session.ReadSave().tutorial.completed);
            session.Run("click SkipButton", "wait 0.2");
            Assert.Contains("text SpeedText: ×1", session.Screen);
        }

        [Fact]
        public void SavesOfAnotherSceneTamperedFilesAndVersionOneFilesAreJudgedOnLoad()
        {
            // Three bad loads are judged in turn: a path to another scene, negative ash, and a
            // version 1 file.
            var session = Session.Camp(d => d.ash = 400);
            var saved = session.ReadSave();
            saved.scenePath = "Assets/Scenes/Other.unity";
            File.WriteAllText(session.SavePath(Checkpoint), JsonUtility.ToJson(saved));
            // With the backup deleted there is nothing to fall back to, so the wrong scene path
            // alone blocks writing.
            File.Delete(session.SavePath(Checkpoint + ".bak"));
            var next = session.Continue();
            Assert.True(RunSaveController.Active.WriteBlocked);

            saved.scenePath = "Assets/Scenes/SampleScene.unity";
            // Negative ash is rejected the same way.
            saved.ash = -5;
            File.WriteAllText(next.SavePath(Checkpoint), JsonUtility.ToJson(saved));
            next = next.Continue();
            Assert.True(RunSaveController.Active.WriteBlocked);

            saved.ash = 400;
            // A version 1 file with one campfire upgrade, no radius and no buildings is accepted
            // and loads with a light radius of 7.
            saved.version = 1;
            saved.campfireUpgrades = 1;
            saved.campfireRadius = 0f; // a version 1 file holds no radius
            saved.buildings.Clear();
            File.WriteAllText(next.SavePath(Checkpoint), JsonUtility.ToJson(saved));
            next = next.Continue();
            Assert.False(RunSaveController.Active.WriteBlocked);
            Assert.Equal(7f, Session.Find<Campfire>().LightRadius);
            Assert.Contains("text BalanceText: Пепел: 400", next.Screen);
        }
    }
}
