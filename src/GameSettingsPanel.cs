/*
 * Settings window that previews every change live and then either keeps or reverts it. Open takes
 * a snapshot of GameSettings.Current and fills the controls without firing their events. After
 * that, any control change goes through Preview, which builds a Values from all controls and
 * applies it at once. ApplySettings previews once more and saves, while Cancel reapplies the
 * snapshot. Disabling the panel while it is open behaves like Cancel, so an unsaved preview does
 * not persist.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TheLastFort
{
    public sealed class GameSettingsPanel : MonoBehaviour
    {
        [SerializeField] private GameSettings settings;
        [SerializeField] private CanvasGroup settingsWindow;
        [SerializeField] private Button applyButton;
        [SerializeField] private Button cancelButton;
        [SerializeField] private Slider masterSlider;
        [SerializeField] private Slider musicSlider;
        [SerializeField] private Slider effectsSlider;
        [SerializeField] private Slider ambienceSlider;
        [SerializeField] private Slider uiSlider;
        [SerializeField] private TMP_Text[] volumeValues;
        [SerializeField] private TMP_Dropdown qualityDropdown;
        [SerializeField] private TMP_Dropdown frameRateDropdown;
        [SerializeField] private TMP_Dropdown resolutionDropdown;
        [SerializeField] private Toggle fullscreenToggle;
        [SerializeField] private GameObject desktopDisplayOptions;

        /// <summary>
        /// Holds the distinct screen sizes. The index of each entry matches its row in the
        /// resolution dropdown.
        /// </summary>
        private readonly List<Vector2Int> resolutions = new();
        /// <summary>
        /// The snapshot taken by Open that Cancel restores. It stays null until the window has been
        /// opened once.
        /// </summary>
        private GameSettings.Values original;
        /// <summary>
        /// Set while Open fills the controls, so Preview does not apply half-filled values.
        /// </summary>
        private bool filling;

        public bool IsOpen { get; private set; }

        private void Awake()
        {
            // The volume labels and the desktop options object are optional. Every other reference
            // is required, and a missing one disables the panel.
            if (settings == null || settingsWindow == null || applyButton == null || cancelButton == null ||
                masterSlider == null || musicSlider == null || effectsSlider == null || ambienceSlider == null ||
                uiSlider == null || qualityDropdown == null || frameRateDropdown == null ||
                resolutionDropdown == null || fullscreenToggle == null)
            {
                Debug.LogError("Не настроена панель настроек в префабе UI.", this);
                enabled = false;
                return;
            }

            // The window is hidden through alpha and raycast blocking rather than by deactivating
            // it.
            Visible(settingsWindow, false);
            applyButton.onClick.AddListener(ApplySettings);
            cancelButton.onClick.AddListener(Cancel);
            foreach (Slider slider in new[]
                     { masterSlider, musicSlider, effectsSlider, ambienceSlider, uiSlider })
            {
                slider.onValueChanged.AddListener(OnVolumeChanged);
            }

            qualityDropdown.onValueChanged.AddListener(OnDisplayChanged);
            frameRateDropdown.onValueChanged.AddListener(OnDisplayChanged);
            resolutionDropdown.onValueChanged.AddListener(OnDisplayChanged);
            fullscreenToggle.onValueChanged.AddListener(OnFullscreenChanged);
            if (desktopDisplayOptions != null)
            {
                desktopDisplayOptions.SetActive(!Application.isMobilePlatform);
            }
        }

        /// <summary>
        /// Returns true only if at least one dropdown was open, in which case all three are closed.
        /// This lets a caller tell whether any dropdown was actually dismissed.
        /// </summary>
        public bool CloseDropdowns()
        {
            if (!qualityDropdown.IsExpanded && !frameRateDropdown.IsExpanded && !resolutionDropdown.IsExpanded)
            {
                return false;
            }

            qualityDropdown.Hide();
            frameRateDropdown.Hide();
            resolutionDropdown.Hide();
            return true;
        }

        private static void Visible(CanvasGroup group, bool value)
        {
            group.alpha = value ? 1f : 0f;
            group.interactable = group.blocksRaycasts = value;
        }

        public void Open()
        {
            // A copy, so Preview's Apply calls cannot change the snapshot.
            original = GameSettings.Copy(settings.Current);
            filling = true;
            masterSlider.SetValueWithoutNotify(original.master);
            musicSlider.SetValueWithoutNotify(original.music);
            effectsSlider.SetValueWithoutNotify(original.effects);
            ambienceSlider.SetValueWithoutNotify(original.ambience);
            uiSlider.SetValueWithoutNotify(original.ui);
            qualityDropdown.ClearOptions();
            qualityDropdown.AddOptions(new List<string>(QualitySettings.names));
            // The row index equals the quality level, since the options come from
            // QualitySettings.names and Apply keeps quality inside that range.
            qualityDropdown.SetValueWithoutNotify(original.quality);
            frameRateDropdown.ClearOptions();
            frameRateDropdown.AddOptions(new List<string> { "30 FPS", "60 FPS", "120 FPS" });
            // Maps 30 to row 0, 120 to row 2 and anything else to row 1. Preview reverses this
            // mapping.
            frameRateDropdown.SetValueWithoutNotify(original.frameRate == 30 ? 0 : original.frameRate == 120 ? 2 : 1);
            resolutions.Clear();
            // The engine can list the same size several times with different refresh rates, so
            // only width and height are compared.
            foreach (Resolution resolution in Screen.resolutions)
            {
                Vector2Int value = new(resolution.width, resolution.height);
                if (!resolutions.Contains(value))
                {
                    resolutions.Add(value);
                }
            }

            Vector2Int current = new(
                original.width > 0 ? original.width : Screen.width,
                original.height > 0 ? original.height : Screen.height);
            // Cancel restores this size, so with no stored size the current screen size comes back.
            original.width = current.x;
            original.height = current.y;
            // A stored size the display does not list, such as a windowed 1000 x 700, is appended
            // so it can still be shown and selected.
            if (!resolutions.Contains(current))
            {
                resolutions.Add(current);
            }

            List<string> labels = new();
            foreach (Vector2Int resolution in resolutions)
            {
                labels.Add(resolution.x + " x " + resolution.y);
            }

            resolutionDropdown.ClearOptions();
            resolutionDropdown.AddOptions(labels);
            // This index is always found because current was added above when it was missing.
            resolutionDropdown.SetValueWithoutNotify(resolutions.IndexOf(current));
            fullscreenToggle.SetIsOnWithoutNotify(original.fullscreen);
            filling = false;
            IsOpen = true;
            RefreshVolumeValues();
            // Moves the window last among its siblings so it draws above them.
            settingsWindow.transform.SetAsLastSibling();
            Visible(settingsWindow, true);
        }

        private void OnVolumeChanged(float value)
        {
            Preview();
        }

        private void OnDisplayChanged(int value)
        {
            Preview();
        }

        private void OnFullscreenChanged(bool value)
        {
            Preview();
        }

        private void Preview()
        {
            // Ignores events fired while Open fills the controls and any that arrive while the
            // window is closed.
            if (filling || !IsOpen)
            {
                return;
            }

            // Starting from Current keeps the stored width and height when no resolutions are
            // listed.
            GameSettings.Values values = GameSettings.Copy(settings.Current);
            values.master = masterSlider.value;
            values.music = musicSlider.value;
            values.effects = effectsSlider.value;
            values.ambience = ambienceSlider.value;
            values.ui = uiSlider.value;
            values.quality = qualityDropdown.value;
            values.frameRate = frameRateDropdown.value == 0 ? 30 : frameRateDropdown.value == 2 ? 120 : 60;
            values.fullscreen = fullscreenToggle.isOn;
            if (resolutions.Count > 0)
            {
                // Clamps the dropdown value so an out-of-range index cannot throw.
                Vector2Int resolution = resolutions[Mathf.Clamp(resolutionDropdown.value, 0, resolutions.Count - 1)];
                values.width = resolution.x;
                values.height = resolution.y;
            }

            settings.Apply(values);
            RefreshVolumeValues();
        }

        private void RefreshVolumeValues()
        {
            Slider[] sliders = { masterSlider, musicSlider, effectsSlider, ambienceSlider, uiSlider };
            if (volumeValues == null)
            {
                return;
            }

            // Labels pair with sliders by index in the order master, music, effects, ambience, UI,
            // and extra entries on either side are ignored. For example, 0.35 is shown as "35%".
            for (int i = 0; i < Mathf.Min(sliders.Length, volumeValues.Length); i++)
            {
                if (volumeValues[i] != null)
                {
                    volumeValues[i].text = Mathf.RoundToInt(sliders[i].value * 100f) + "%";
                }
            }
        }

        public void ApplySettings()
        {
            // Preview does nothing when the window is closed, so calling this then just saves the
            // current settings.
            Preview();
            settings.Save();
            IsOpen = false;
            Visible(settingsWindow, false);
        }

        public void Cancel()
        {
            // If the window was never opened there is nothing to restore, and it is only hidden.
            if (original != null)
            {
                settings.Apply(original);
            }

            IsOpen = false;
            Visible(settingsWindow, false);
        }

        private void OnDisable()
        {
            if (IsOpen)
            {
                Cancel();
            }
        }
    }
}
