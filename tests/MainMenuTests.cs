/*
 * Drives the main menu through a scripted Session. Each test builds a Session, may write save
 * files into its data folder before Start, then feeds text commands through Run and checks the
 * rendered Screen lines, the Output log, Unity globals and files on disk. The Session must exist
 * before SavePath can name files in its folder, and Start comes before Run. Settings are checked
 * across two sessions sharing one DataFolder, so what persists is what Apply stored. Whether a
 * save exists, whether it is usable, and whether only the legacy resume file is present each
 * change what the menu offers.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TheLastFort.Tests
{
    public sealed class MainMenuTests
    {
        /// <summary>
        /// Same file name the game uses for its start-of-day save; tests add ".bak" to reach the
        /// backup copy.
        /// </summary>
        private const string Checkpoint = Session.Checkpoint;

        /// <summary>
        /// Writes a minimal version 2 save that names SampleScene, which the menu treats as usable,
        /// unlike a bare "{}". SavePath resolves against this session's data folder, so the file
        /// lands where this session will look.
        /// </summary>
        private static void WriteSave(Session session, string name) =>
            File.WriteAllText(session.SavePath(name), "{\"version\":2,\"scenePath\":\"Assets/Scenes/SampleScene.unity\"}");

        [Fact]
        public void MenuOpensWithoutContinueWhileNoSaveExists()
        {
            // A new session's data folder holds no save, so Continue must be absent while New
            // Game, Settings and Quit show.
            var session = new Session().Start();
            var screen = session.Screen;
            Assert.Contains("button NewGameButton [Новая игра]", screen);
            Assert.Contains("button SettingsButton [Настройки]", screen);
            Assert.Contains("button QuitButton [Выход]", screen);
            Assert.DoesNotContain(screen, l => l.Contains("ContinueButton"));
            // Menu music is already playing in a loop once the menu opens.
            Assert.Contains("♪ GameMusicPlayer: menuMusic (loop)", session.Output);
            // A clean start must log nothing as an error.
            Assert.Empty(session.Errors);
        }

        [Fact]
        public void SettingsApplyAtOnceAndApplyKeepsThemForTheNextStart()
        {
            // 0.70 is the master volume a new data folder starts with.
            var session = new Session().Start().Run("click SettingsButton");
            Assert.Contains("slider MasterSlider = 0.70", session.Screen);
            // Each set takes effect on Unity's globals before any Apply: volume 0.5, the lowest
            // quality entry giving level 0, and windowed mode.
            session.Run("set MasterSlider 0.5", "set QualityDropdown Низкое", "set FullscreenToggle off");
            Assert.Equal(0.5f, AudioListener.volume, 3);
            Assert.Equal(0, QualitySettings.GetQualityLevel());
            Assert.False(UnityEngine.Screen.fullScreen);
            // The label shows the slider value as a percentage, so 0.5 reads as 50%.
            Assert.Contains("text MasterValue: 50%", session.Screen);
            // Apply stores the values, and quit ends this session so the next one has to read them
            // back.
            session.Run("click ApplyButton", "quit");

            // A second Session on the same DataFolder proves the applied values were stored rather
            // than kept in memory.
            var next = new Session(session.DataFolder).Start().Run("click SettingsButton");
            Assert.Contains("slider MasterSlider = 0.50", next.Screen);
            Assert.Contains("dropdown QualityDropdown = Низкое", next.Screen);
            Assert.Contains("toggle FullscreenToggle = off", next.Screen);
        }

        [Fact]
        public void CancelAndEscapePutBackTheValuesFromBeforeOpening()
        {
            // Music and resolution are edited live and then Cancel closes the panel.
            var session = new Session().Start().Run("click SettingsButton", "set MusicSlider 0.1",
                "set ResolutionDropdown 1920 x 1080", "click CancelButton");
            // No slider line left means the settings panel closed.
            Assert.DoesNotContain(session.Screen, l => l.StartsWith("slider"));
            // Width back at 1280 shows Cancel undid a resolution change that had already taken
            // effect.
            Assert.Equal(1280, UnityEngine.Screen.width);
            session.Run("click SettingsButton");
            // 0.35 is the stored music volume, so the 0.1 edit was discarded.
            Assert.Contains("slider MusicSlider = 0.35", session.Screen);

            // Clicking the dropdown opens its option list, rendered as a brace after the current
            // value.
            session.Run("set MusicSlider 0.9", "click FrameRateDropdown");
            Assert.Contains(session.Screen, l => l.StartsWith("dropdown FrameRateDropdown = 60 FPS {"));
            // The first Escape closes only the open list, keeping the panel and the 0.9 edit; the
            // second Escape closes the panel like Cancel, so reopening shows 0.35 again.
            session.Run("key Escape");
            Assert.Contains("dropdown FrameRateDropdown = 60 FPS", session.Screen);
            Assert.Contains("slider MusicSlider = 0.90", session.Screen);
            session.Run("key Escape", "click SettingsButton");
            Assert.Contains("slider MusicSlider = 0.35", session.Screen);
        }

        [Fact]
        public void NewGameWithoutProgressOpensTheCampAtOnce()
        {
            // With no save, New Game loads the camp without asking; the waits give the menu and
            // the scene load time to finish.
            var session = new Session().Start().Run("wait 0.5", "click NewGameButton", "wait 0.2");
            Assert.Contains("text PhaseText: День 1 · Подготовка", session.Screen);
        }

        [Fact]
        public void NewGameWithASaveAsksFirstAndConfirmDeletesTheSaves()
        {
            var session = new Session();
            // Both the checkpoint and its backup exist before Start, and the checkpoint text is
            // kept to compare after the reset.
            WriteSave(session, Checkpoint);
            WriteSave(session, Checkpoint + ".bak");
            string saved = File.ReadAllText(session.SavePath(Checkpoint));
            session.Start().Run("click NewGameButton");
            // An existing save makes New Game ask for confirmation first.
            Assert.Contains("button ConfirmButton [Начать заново]", session.Screen);
            session.Run("click CancelConfirmButton");
            Assert.DoesNotContain(session.Screen, l => l.Contains("ConfirmButton"));
            // Cancelling the prompt leaves the save file in place.
            Assert.True(File.Exists(session.SavePath(Checkpoint)));

            session.Run("click NewGameButton", "click ConfirmButton");
            Assert.Contains("text PhaseText: День 1 · Подготовка", session.Screen);
            // Each file must be gone or hold different content, since the new game may already
            // have written a fresh save under the same name.
            Assert.False(File.Exists(session.SavePath(Checkpoint + ".bak")) && File.ReadAllText(session.SavePath(Checkpoint + ".bak")) == saved);
            Assert.False(File.Exists(session.SavePath(Checkpoint)) && File.ReadAllText(session.SavePath(Checkpoint)) == saved);
        }

        [Fact]
        public void ContinueShowsForAUsableCheckpointOnly()
        {
            var session = new Session();
            // An empty JSON object is not a usable save, so Continue stays hidden.
            File.WriteAllText(session.SavePath(Checkpoint), "{}");
            session.Start();
            Assert.DoesNotContain(session.Screen, l => l.Contains("ContinueButton"));

            // Replacing it with a valid save while the menu is open makes Continue appear after a
            // short wait, so the menu checks again after Start.
            WriteSave(session, Checkpoint);
            session.Run("wait 0.1");
            Assert.Contains("button ContinueButton [Продолжить]", session.Screen);
        }

        [Fact]
        public void LegacyResumeAloneIsReportedAndAsksBeforeNewGame()
        {
            var session = new Session();
            // Only the old version 1 resume file exists; the menu reports it and says the old data
            // is kept, and New Game still asks for confirmation.
            WriteSave(session, "last-fort-run-v1.json");
            session.Start();
            Assert.Contains("text StatusText: Не найдено сохранение начала дня. Старые данные сохранены.", session.Screen);
            session.Run("click NewGameButton");
            Assert.Contains("button ConfirmButton [Начать заново]", session.Screen);
        }

        [Fact]
        public void QuitEndsTheProgram()
        {
            var session = new Session().Start().Run("click QuitButton");
            // Host.Ended records that the program stopped, and the last output line announces it.
            Assert.True(session.Host.Ended);
            Assert.EndsWith("Программа завершена.", session.Output.Trim());
        }
    }
}
