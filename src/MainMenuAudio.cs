/*
 * Plays the menu music through the shared GameMusicPlayer and loops the night ambience on a local
 * source whose volume follows the game settings. If setup is incomplete, it logs the first missing
 * piece and disables itself before playing anything.
 */
using UnityEngine;

namespace TheLastFort
{
    public sealed class MainMenuAudio : MonoBehaviour
    {
        [SerializeField] private GameSettings settings;
        [SerializeField] private GameAudioLibrary library;
        [SerializeField] private AudioSource forest;

        private void Start()
        {
            // Checks run in order, and only the first failure is reported.
            string problem = settings == null ? "не назначено поле Settings" :
                library == null ? "не назначена библиотека Library" :
                library.menuMusic == null ? "в библиотеке не назначен трек Menu Music" :
                forest == null ? "не назначен AudioSource Forest" :
                GameMusicPlayer.Active == null ? "не инициализирован GameMusicPlayer из UI-префаба" : null;
            if (problem != null)
            {
                Debug.LogError("MainMenuUI → MainMenuAudio: " + problem + ".", this);
                enabled = false;
                return;
            }

            PlayMenuMusic();
            forest.clip = library.nightAmbience;
            forest.loop = true;
            ApplyVolume();
            // A library without night ambience leaves the forest source silent, with no error.
            if (forest.clip != null) forest.Play();
            // Each settings change re-applies the volume; OnDestroy removes the handler.
            settings.Changed += ApplyVolume;
        }

        /// <summary>
        /// The settings slider is scaled by the library level. For example 0.5 × 0.8 gives a volume
        /// of 0.4.
        /// </summary>
        private void ApplyVolume() => forest.volume = settings.Current.ambience * library.ambienceVolume;

        private void Update()
        {
            // Игра и меню живут в разных сценах: при возврате GameMusicPlayer уже существует,
            // поэтому вызов только в Start оставил бы музыку в случайном состоянии после боя.
            PlayMenuMusic();
        }

        private void PlayMenuMusic()
        {
            if (GameMusicPlayer.Active != null)
                GameMusicPlayer.Active.Play(library.menuMusic, library.musicFadeDuration, library.musicVolume);
        }

        private void OnDestroy()
        {
            if (settings != null) settings.Changed -= ApplyVolume;
        }
    }
}
