/*
 * Keeps a single active game settings object and pushes its values into the engine. Awake starts
 * from the serialized defaults, replaces them with the JSON stored in PlayerPrefs when present,
 * and passes the result to Apply. Apply clamps and normalizes the values, then sets the quality
 * level, the frame rate, the listener volume and the screen mode before raising Changed. Save
 * writes Current back as JSON. The execution order of -80 runs this Awake before scripts that keep
 * the default order, so Active is already set when their Awake runs.
 */
using UnityEngine;

namespace TheLastFort
{
    [DefaultExecutionOrder(-80)]
    public sealed class GameSettings : MonoBehaviour
    {
        private const string PreferencesKey = "TheLastFort.Settings.v1";

        public static GameSettings Active { get; private set; }
        public GameSettings.Values Current { get; private set; }
        public event System.Action Changed;

        [System.Serializable]
        public sealed class Values
        {
            public int width;
            public int height;
            public float master = 0.7f;
            public float music = 0.35f;
            public float effects = 0.7f;
            public float ambience = 0.45f;
            public float ui = 0.6f;
            public int quality = -1;
            public int frameRate = 60;
            public bool fullscreen = true;
        }

        [SerializeField] private Values defaults = new();

        private void Awake()
        {
            // A second instance disables itself and leaves Active pointing at the first one.
            if (Active != null && Active != this)
            {
                enabled = false;
                return;
            }

            Active = this;
            AudioListener.pause = false;
            // Working from a copy keeps the serialized defaults untouched when Current is later
            // changed.
            Current = Copy(defaults);
            if (PlayerPrefs.HasKey(PreferencesKey))
            {
                try
                {
                    // If parsing yields null, the defaults copy is kept. If it throws, a warning
                    // is logged and the defaults also stay.
                    Current = JsonUtility.FromJson<Values>(PlayerPrefs.GetString(PreferencesKey)) ?? Current;
                }
                catch (System.Exception exception)
                {
                    Debug.LogWarning("Не удалось прочитать настройки: " + exception.Message, this);
                }
            }

            Apply(Current);
        }

        /// <summary>
        /// Makes a deep copy through a JSON round trip, so the result shares no instance with the
        /// argument.
        /// </summary>
        public static Values Copy(Values values)
        {
            return JsonUtility.FromJson<Values>(JsonUtility.ToJson(values));
        }

        /// <summary>
        /// Stores a copy, so later edits to the caller's object do not reach Current.
        /// </summary>
        public void Apply(Values values)
        {
            Current = Copy(values);
            Current.master = Mathf.Clamp01(Current.master);
            Current.music = Mathf.Clamp01(Current.music);
            Current.effects = Mathf.Clamp01(Current.effects);
            Current.ambience = Mathf.Clamp01(Current.ambience);
            Current.ui = Mathf.Clamp01(Current.ui);
            // A negative quality means "keep the engine's current level", which the serialized
            // default of -1 uses.
            if (Current.quality < 0)
            {
                Current.quality = QualitySettings.GetQualityLevel();
            }

            // Keeps the index inside the configured levels: 7 with four levels becomes 3.
            Current.quality = Mathf.Clamp(Current.quality, 0, Mathf.Max(0, QualitySettings.names.Length - 1));
            if (QualitySettings.GetQualityLevel() != Current.quality)
            {
                QualitySettings.SetQualityLevel(Current.quality, true);
            }

            // Only 30, 60 and 120 are allowed. Any other rate, such as 90, becomes 60.
            Current.frameRate = Current.frameRate == 30 || Current.frameRate == 120 ? Current.frameRate : 60;
            // VSync is turned off so the engine uses targetFrameRate instead of the display
            // refresh.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = Current.frameRate;
            // Only the master volume is applied here. The music, effects, ambience and UI volumes
            // are just stored in Current.
            AudioListener.volume = Current.master;
            // A width or height of 0 means no stored size, so only the fullscreen flag is synced.
            // Mobile platforms skip screen changes entirely.
            if (!Application.isMobilePlatform && Current.width > 0 && Current.height > 0 &&
                (Screen.width != Current.width || Screen.height != Current.height ||
                 Screen.fullScreen != Current.fullscreen))
            {
                Screen.SetResolution(
                    Current.width,
                    Current.height,
                    Current.fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
            }
            else if (!Application.isMobilePlatform && Screen.fullScreen != Current.fullscreen)
            {
                Screen.fullScreen = Current.fullscreen;
            }

            // Raised after every Apply, including the first one from Awake.
            Changed?.Invoke();
        }

        public void Save()
        {
            // Saves Current, which holds the clamped values rather than the raw values last passed
            // to Apply.
            PlayerPrefs.SetString(PreferencesKey, JsonUtility.ToJson(Current));
            PlayerPrefs.Save();
            WebPlatform.FlushStorage();
        }

        private void OnDestroy()
        {
            // Clears Active only when this is the registered instance, so destroying a disabled
            // duplicate leaves the live one in place.
            if (Active == this)
            {
                Active = null;
            }
        }
    }
}
