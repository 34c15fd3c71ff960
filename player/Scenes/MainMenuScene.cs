using UnityEngine;
using UnityEngine.UI;
using static TheLastFort.Player.Scenes.SceneKit;

namespace TheLastFort.Player.Scenes
{
    /// <summary>Assets/Scenes/MainMenu.unity, built in code.</summary>
    public static class MainMenuScene
    {
        public const string Path = MainMenuController.MenuScenePath;

        public static void Build()
        {
            GameSettings settings = Common.Settings();
            Common.MusicPlayer();
            Common.EventSystem();
            GameAudioLibrary library = Common.AudioLibrary();

            RectTransform canvas = Canvas("MainMenu");
            RectTransform card = Ui("MenuCard", canvas, 760f, 880f);
            Button continueButton = Button("ContinueButton", card, "Продолжить");
            Button newGame = Button("NewGameButton", card, "Новая игра");
            Button settingsButton = Button("SettingsButton", card, "Настройки");
            Button quit = Button("QuitButton", card, "Выход");
            var status = Text("StatusText", card);
            Add<ResponsiveMenuCard>(canvas.gameObject, ("card", card));

            CanvasGroup confirm = Window("ConfirmWindow", canvas);
            Text("ConfirmText", confirm.transform, "Начать новую игру? Сохранённый прогресс будет удалён.");
            Button confirmButton = Button("ConfirmButton", confirm.transform, "Начать заново");
            Button cancelButton = Button("CancelConfirmButton", confirm.transform, "Отмена");

            GameSettingsPanel panel = Common.SettingsPanel(canvas, settings);
            Add<MainMenuController>(canvas.gameObject,
                ("settingsPanel", panel), ("continueButton", continueButton), ("newGameButton", newGame),
                ("settingsButton", settingsButton), ("quitButton", quit), ("confirmWindow", confirm),
                ("confirmButton", confirmButton), ("cancelButton", cancelButton), ("statusText", status));

            var forest = Go("ForestAmbience").AddComponent<AudioSource>();
            Add<MainMenuAudio>(Go("MainMenuAudio"), ("settings", settings), ("library", library), ("forest", forest));
            Go("WebPlatform").AddComponent<WebPlatform>();
        }
    }
}
