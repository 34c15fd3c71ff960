/*
 * Builds the objects that both scenes need, each call creating a fresh GameObject through the
 * SceneKit helpers. SettingsPanel lays out the window's labels, sliders, dropdowns and buttons. It
 * then passes them to the GameSettingsPanel component on the window as pairs of field name and
 * value, together with the GameSettings given by the caller. AudioLibrary fills every music slot
 * and one clip per GameSound value.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static TheLastFort.Player.Scenes.SceneKit;

namespace TheLastFort.Player.Scenes
{
    /// <summary>The parts both scenes hold: settings, the music player, the event system and the settings panel.</summary>
    public static class Common
    {
        public static GameSettings Settings() => Go("GameSettings").AddComponent<GameSettings>();

        public static EventSystem EventSystem() => Go("EventSystem").AddComponent<EventSystem>();

        /// <summary>The audio library asset with its blank placeholder clips.</summary>
        public static GameAudioLibrary AudioLibrary()
        {
            // Each music and ambience slot gets a clip named after its own field.
            var library = Asset<GameAudioLibrary>("GameAudio");
            library.dayMusic = Clip("dayMusic");
            library.nightMusic = Clip("nightMusic");
            library.menuMusic = Clip("menuMusic");
            library.dayAmbience = Clip("dayAmbience");
            library.nightAmbience = Clip("nightAmbience");
            library.campfireLoop = Clip("campfireLoop");
            library.battleLoop = Clip("battleLoop");
            library.crowdBattleLoop = Clip("crowdBattleLoop");
            // The clip name is the enum value's name with its first letter lowered, so a value
            // named FooBar gets the clip fooBar. Each entry's clips array is replaced with that
            // single clip.
            foreach (GameSound sound in System.Enum.GetValues(typeof(GameSound)))
            {
                string name = char.ToLowerInvariant(sound.ToString()[0]) + sound.ToString().Substring(1);
                library.Get(sound).clips = new[] { Clip(name, 0.6f) };
            }

            return library;
        }

        /// <summary>GameMusicPlayer on its own object with three voices on it.</summary>
        public static GameMusicPlayer MusicPlayer()
        {
            var go = Go("GameMusicPlayer");
            // The three sources live on the same object and are handed over as the voices array in
            // this order.
            var voices = new[] { go.AddComponent<AudioSource>(), go.AddComponent<AudioSource>(), go.AddComponent<AudioSource>() };
            return Add<GameMusicPlayer>(go, ("voices", voices));
        }

        /// <summary>The settings window and its panel: five volumes, quality, frame rate, resolution and fullscreen.</summary>
        public static GameSettingsPanel SettingsPanel(Transform canvas, GameSettings settings)
        {
            CanvasGroup window = Window("SettingsWindow", canvas);
            Transform w = window.transform;
            Text("SettingsTitle", w, "Настройки");
            // names and labels are parallel arrays. Slot i builds a label, a slider and a value
            // text, and the slider order must match the masterSlider…uiSlider fields below:
            // Master, Music, Effects, Ambience, Ui.
            string[] names = { "Master", "Music", "Effects", "Ambience", "Ui" };
            string[] labels = { "Общая громкость", "Музыка", "Эффекты", "Окружение", "Интерфейс" };
            var sliders = new Slider[names.Length];
            var values = new TMP_Text[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                Text(names[i] + "Label", w, labels[i]);
                sliders[i] = Slider(names[i] + "Slider", w);
                values[i] = Text(names[i] + "Value", w);
            }

            Text("QualityLabel", w, "Качество");
            TMP_Dropdown quality = Dropdown("QualityDropdown", w);
            Text("FrameRateLabel", w, "Частота кадров");
            TMP_Dropdown frameRate = Dropdown("FrameRateDropdown", w);
            // Resolution and fullscreen sit under their own child, which is passed as
            // desktopDisplayOptions so both can be shown or hidden as one.
            Transform desktop = Ui("DesktopDisplayOptions", w);
            Text("ResolutionLabel", desktop, "Разрешение");
            TMP_Dropdown resolution = Dropdown("ResolutionDropdown", desktop);
            Text("FullscreenLabel", desktop, "Полный экран");
            Toggle fullscreen = Toggle("FullscreenToggle", desktop);
            Button apply = Button("ApplyButton", w, "Применить");
            Button cancel = Button("CancelButton", w, "Отмена");
            // The panel component goes on the window object itself, next to its CanvasGroup.
            return Add<GameSettingsPanel>(window.gameObject,
                ("settings", settings), ("settingsWindow", window), ("applyButton", apply), ("cancelButton", cancel),
                ("masterSlider", sliders[0]), ("musicSlider", sliders[1]), ("effectsSlider", sliders[2]),
                ("ambienceSlider", sliders[3]), ("uiSlider", sliders[4]), ("volumeValues", values),
                ("qualityDropdown", quality), ("frameRateDropdown", frameRate), ("resolutionDropdown", resolution),
                ("fullscreenToggle", fullscreen), ("desktopDisplayOptions", desktop.gameObject));
        }
    }
}
