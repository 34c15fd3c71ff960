/*
 * Chooses and fades the game's music, looping ambience, battle loops and pooled one-shot effects
 * from the day/night phase, the pause menu and the fighting near the camera. GameAudioDirector
 * picks a music clip each frame and hands it to the persistent GameMusicPlayer, which crossfades
 * it across its own 2D sources. The director fades ambience and the two battle loops itself
 * through Loop. Effects enter through the static Play, which applies interval, voice-count and
 * distance limits, then claims a voice from effectVoices. GameAudioLibrary is the shared asset
 * holding the clips, volumes, distances and per-sound cues.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheLastFort
{
    /// <summary>
    /// Execution order -60 runs after GameMusicPlayer (-70), whose Active this Awake requires;
    /// Active is set only when every reference and at least one effect voice is assigned.
    /// </summary>
    [DefaultExecutionOrder(-60)]
    /// <summary>Плавно выбирает музыку и окружение по дню, ночи и паузе.</summary>
    public sealed class GameAudioDirector : MonoBehaviour
    {
        [SerializeField] private GameSettings settings;
        [SerializeField] private DayNightHUD dayNightHud;
        [SerializeField] private GameAudioLibrary library;
        [SerializeField] private AudioSource ambienceSource;
        [SerializeField] private AudioSource uiSource;
        [SerializeField] private AudioSource battleSource;
        [SerializeField] private AudioSource crowdSource;
        [SerializeField, Tooltip("Готовые пространственные голоса в префабе. Размер массива определяет число одновременных звуков.")]
        private AudioSource[] effectVoices;
        /// <summary>Активный звуковой режиссер сцены.</summary>
        public static GameAudioDirector Active { get; private set; }
        /// <summary>
        /// Base cue volume of each effect voice, before the effects setting. Update multiplies it
        /// by settings.Current.effects every frame, so moving the slider rescales sounds already
        /// playing. An entry is overwritten when its voice is reused.
        /// </summary>
        private readonly Dictionary<AudioSource, float> cueVolumes = new Dictionary<AudioSource, float>();
        /// <summary>
        /// Unscaled time before which a sound may not start again: start time plus minimumInterval.
        /// With an interval of 0.1 and a start at 5.0, requests are dropped until 5.1.
        /// </summary>
        private readonly Dictionary<GameSound, float> nextCueAt = new Dictionary<GameSound, float>();
        /// <summary>Общая библиотека клипов и параметров звуков.</summary>
        public GameAudioLibrary Library { get { return library; } }

        private void Awake()
        {
            // Any missing reference disables the component, so Update stops and the static Play
            // ignores it, because Play checks isActiveAndEnabled.
            if (settings == null || dayNightHud == null || library == null || GameMusicPlayer.Active == null ||
                ambienceSource == null || uiSource == null || battleSource == null || crowdSource == null ||
                effectVoices == null || effectVoices.Length == 0)
            {
                Debug.LogError("Не назначены настройки, библиотека или готовые AudioSource аудиосистемы.", this);
                enabled = false;
                return;
            }

            Active = this;
            // Ambience starts silent so that Loop fades it in from zero.
            ambienceSource.volume = 0f;
            // The UI source keeps sounding while the pause menu sets AudioListener.pause, so menu
            // clicks stay audible.
            uiSource.ignoreListenerPause = true;
            ConfigureSpatial(battleSource);
            ConfigureSpatial(crowdSource);
        }

        private void Update()
        {
            // Only Day and Victory count as day. With no cycle, night music and ambience are
            // chosen.
            bool day = dayNightHud.Cycle != null && (dayNightHud.Cycle.Phase == DayNightCycle.GamePhase.Day ||
                dayNightHud.Cycle.Phase == DayNightCycle.GamePhase.Victory);
            // Menu music wins only while the pause menu is open and a menu clip exists. Play is
            // called every frame, but GameMusicPlayer ignores a repeated clip except to update its
            // volume.
            AudioClip music = GamePauseMenu.Active != null && GamePauseMenu.Active.IsOpen && library.menuMusic != null
                ? library.menuMusic : day ? library.dayMusic : library.nightMusic;
            GameMusicPlayer.Active.Play(music, library.musicFadeDuration, library.musicVolume);
            Loop(ambienceSource, day ? library.dayAmbience : library.nightAmbience, settings.Current.ambience * library.ambienceVolume,
                library.ambienceFadeDuration);
            UpdateCombat();

            // Reapplies the effects setting to every effect voice that has been used.
            foreach (KeyValuePair<AudioSource, float> pair in cueVolumes)
            {
                if (pair.Key != null) pair.Key.volume = pair.Value * settings.Current.effects;
            }
        }

        /// <summary>
        /// Fades a looping source toward a target volume, and swaps the clip only after the old one
        /// has reached silence. Fades use unscaled time, so they keep running while the game is
        /// paused. With fade 0.7 at 60 fps, step is about 0.0167 / 0.7 ≈ 0.024 per frame, so going
        /// from 1 to 0 takes about 0.7 s. A null clip fades the source out and leaves it stopped.
        /// </summary>
        private static void Loop(AudioSource source, AudioClip clip, float volume, float fade)
        {
            if (clip == null) volume = 0f;
            // The 0.01 floor avoids dividing by zero when fade is 0.
            float step = Time.unscaledDeltaTime / Mathf.Max(0.01f, fade);
            if (source.clip != clip)
            {
                source.volume = Mathf.MoveTowards(source.volume, 0f, step);
                if (source.volume > 0f) return;
                source.Stop();
                source.clip = clip;
                source.loop = true;
                if (clip != null) source.Play();
            }

            source.volume = Mathf.MoveTowards(source.volume, volume, step);
        }

        /// <summary>
        /// Makes a source fully 3D with linear falloff from nearDistance to farDistance.
        /// maxDistance is kept at least 0.1 above minDistance. The source starts muted so Loop
        /// fades it in.
        /// </summary>
        private void ConfigureSpatial(AudioSource source)
        {
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = Mathf.Max(0.1f, library.nearDistance);
            source.maxDistance = Mathf.Max(source.minDistance + 0.1f, library.farDistance);
            source.dopplerLevel = 0f;
            source.volume = 0f;
        }

        /// <summary>
        /// The attacking soldier or enemy nearest the main camera becomes the battle center. Every
        /// attacker within combatClusterRadius of that center is counted, including the center
        /// unit. With the defaults (radius 12, threshold 6), five such attackers play battleLoop
        /// and six play crowdBattleLoop; the loop not chosen fades out.
        /// </summary>
        private void UpdateCombat()
        {
            Camera camera = Camera.main;
            float nearest = float.PositiveInfinity;
            Vector3 center = Vector3.zero;
            foreach (SoldierUnit soldier in SoldierUnit.Active)
            {
                if (soldier != null && soldier.IsAttacking) FindNearest(soldier.transform.position, camera, ref nearest, ref center);
            }
            foreach (SkeletonAttacker enemy in SkeletonAttacker.ActiveEnemies)
            {
                if (enemy != null && enemy.IsAttacking) FindNearest(enemy.transform.position, camera, ref nearest, ref center);
            }

            int nearby = 0;
            // When nothing is attacking, or there is no camera, nearby stays 0 and both loops fade
            // out at their last positions.
            if (!float.IsPositiveInfinity(nearest))
            {
                // Holds the squared radius, so it can be compared with sqrMagnitude without square
                // roots.
                float radius = library.combatClusterRadius * library.combatClusterRadius;
                foreach (SoldierUnit soldier in SoldierUnit.Active)
                {
                    if (soldier != null && soldier.IsAttacking && (soldier.transform.position - center).sqrMagnitude <= radius) nearby++;
                }
                foreach (SkeletonAttacker enemy in SkeletonAttacker.ActiveEnemies)
                {
                    if (enemy != null && enemy.IsAttacking && (enemy.transform.position - center).sqrMagnitude <= radius) nearby++;
                }
                // Both loop sources are moved to the center, so whichever one plays is heard from
                // the fight.
                battleSource.transform.position = crowdSource.transform.position = center;
            }

            // nearest is a squared distance, so it is compared with farDistance squared.
            bool combat = nearby > 0 && nearest < library.farDistance * library.farDistance;
            bool crowd = nearby >= library.crowdThreshold;
            Loop(battleSource, combat && !crowd ? library.battleLoop : null,
                combat && !crowd ? settings.Current.effects * library.battleVolume : 0f, library.ambienceFadeDuration);
            Loop(crowdSource, combat && crowd ? library.crowdBattleLoop : null,
                combat && crowd ? settings.Current.effects * library.crowdBattleVolume : 0f, library.ambienceFadeDuration);
        }

        /// <summary>
        /// Keeps the point with the smallest squared distance to the camera. On a tie the earlier
        /// point stays, because equal values return at the &gt;= check.
        /// </summary>
        private static void FindNearest(Vector3 point, Camera camera, ref float nearest, ref Vector3 center)
        {
            if (camera == null) return;
            float square = (point - camera.transform.position).sqrMagnitude;
            if (square >= nearest) return;
            nearest = square;
            center = point;
        }

        /// <summary>Проигрывает 2D-звук действия или позиционный боевой звук.</summary>
        public static void Play(GameSound sound, Vector3 position)
        {
            // Does nothing when no director is registered or the director is disabled.
            if (Active != null && Active.isActiveAndEnabled) Active.PlayInternal(sound, position);
        }

        private void PlayInternal(GameSound sound, Vector3 position)
        {
            GameAudioLibrary.Cue cue = library.Get(sound);
            if (cue == null || cue.clips == null || cue.clips.Length == 0) return;
            // The throttle is checked before a clip is drawn, so a blocked request does no further
            // work.
            if (nextCueAt.TryGetValue(sound, out float reservedUntil) && Time.unscaledTime < reservedUntil) return;
            // The int overload of Random.Range excludes its upper bound, so every index of the
            // array can be picked. A null entry then drops the request without reserving the
            // interval.
            AudioClip clip = cue.clips[Random.Range(0, cue.clips.Length)];
            if (clip == null) return;

            // Clicks skip the distance, voice limit and pause checks and play 2D on uiSource; the
            // interval still applies.
            if (sound == GameSound.UiClick)
            {
                uiSource.ignoreListenerPause = true;
                uiSource.PlayOneShot(clip, cue.volume * settings.Current.ui);
                nextCueAt[sound] = Time.unscaledTime + cue.minimumInterval;
                return;
            }

            // Other effects are dropped while time is stopped, for example while the pause menu is
            // open.
            if (Time.timeScale <= 0f) return;

            AudioSource voice = null;
            float selectedDistance = -1f;
            Transform listener = Camera.main != null ? Camera.main.transform : null;
            // Without a main camera, every distance counts as 0, so no sound is culled and voices
            // are not ranked by distance.
            float distance = listener != null ? Vector3.SqrMagnitude(position - listener.position) : 0f;
            if (distance > library.farDistance * library.farDistance) return;

            // Counts effect voices playing any clip from this cue's list; a maximumVoices of 0
            // means no limit. A clip shared by two cues counts toward both.
            if (cue.maximumVoices > 0)
            {
                int sameSoundVoices = 0;
                foreach (AudioSource candidate in effectVoices)
                {
                    if (candidate != null && candidate.isPlaying && System.Array.IndexOf(cue.clips, candidate.clip) >= 0) sameSoundVoices++;
                }
                if (sameSoundVoices >= cue.maximumVoices) return;
            }

            // The first idle voice is taken at once. If every voice is busy, the busy voice
            // farthest from the listener is chosen.
            foreach (AudioSource candidate in effectVoices)
            {
                if (candidate == null) continue;
                if (!candidate.isPlaying)
                {
                    voice = candidate;
                    break;
                }

                float candidateDistance = listener != null ? Vector3.SqrMagnitude(candidate.transform.position - listener.position) : 0f;
                if (candidateDistance > selectedDistance)
                {
                    selectedDistance = candidateDistance;
                    voice = candidate;
                }
            }

            // A busy voice is stolen only when it is at least as far away as the new sound. If the
            // farthest busy voice is at squared distance 100, a sound at 400 is dropped and a
            // sound at 50 takes that voice.
            if (voice == null || (voice.isPlaying && selectedDistance < distance)) return;

            // Every spatial setting is rewritten on each claim, because a voice may last have
            // played a different cue.
            voice.Stop();
            voice.transform.position = position;
            voice.clip = clip;
            voice.spatialBlend = 1f;
            voice.rolloffMode = AudioRolloffMode.Linear;
            voice.minDistance = Mathf.Max(0.1f, library.nearDistance);
            voice.maxDistance = Mathf.Max(voice.minDistance + 0.1f, library.farDistance);
            voice.dopplerLevel = 0f;
            // Only campfire damage keeps sounding under AudioListener.pause.
            voice.ignoreListenerPause = sound == GameSound.CampfireDamage;
            // A pitchVariation of 0.05 gives a pitch between 0.95 and 1.05.
            voice.pitch = 1f + Random.Range(-cue.pitchVariation, cue.pitchVariation);
            voice.volume = cue.volume * settings.Current.effects;
            cueVolumes[voice] = cue.volume;
            voice.Play();
            // The interval is reserved only after a sound has actually started.
            nextCueAt[sound] = Time.unscaledTime + cue.minimumInterval;
        }

        private void OnDestroy()
        {
            if (Active == this) Active = null;
        }

    }

    [CreateAssetMenu(menuName = "The Last Fort/Audio Library", fileName = "GameAudio")]
    /// <summary>Состоящая из ScriptableObject библиотека игровых музыкальных и звуковых клипов.</summary>
    public sealed class GameAudioLibrary : ScriptableObject
    {
        /// <summary>
        /// Per-sound settings: alternative clips picked at random, base volume, pitch spread,
        /// minimum real-time gap between starts, and a limit on simultaneous effect voices.
        /// </summary>
        [System.Serializable]
        public sealed class Cue
        {
            public AudioClip[] clips = System.Array.Empty<AudioClip>();
            [Range(0f, 1f)] public float volume = 0.6f;
            [Range(0f, 0.3f)] public float pitchVariation = 0.05f;
            [Min(0f), Tooltip("Минимальный интервал между запусками этого звука в реальных секундах, чтобы массовые события не становились слишком громкими.")]
            public float minimumInterval;
            [Min(0), Tooltip("Максимум одновременно звучащих голосов этого события. 0 — без отдельного ограничения.")]
            public int maximumVoices;
        }

        public AudioClip dayMusic;
        public AudioClip nightMusic;
        [Tooltip("Музыка меню паузы и настроек.")]
        public AudioClip menuMusic;
        public AudioClip dayAmbience;
        public AudioClip nightAmbience;
        public AudioClip campfireLoop;
        public AudioClip battleLoop;
        public AudioClip crowdBattleLoop;
        [Range(0f, 1f)] public float battleVolume = 0.5f;
        [Range(0f, 1f)] public float crowdBattleVolume = 0.45f;
        [Min(2)] public int crowdThreshold = 6;
        [Min(1f)] public float combatClusterRadius = 12f;
        [Min(0.1f), Tooltip("Длительность перекрытия музыкальных треков в реальных секундах. Работает при паузе и смене сцены.")]
        public float musicFadeDuration = 2f;
        [Min(0.1f)] public float ambienceFadeDuration = 0.7f;
        [Range(0f, 1f)] public float musicVolume = 0.6f;
        [Range(0f, 1f)] public float ambienceVolume = 0.6f;
        [Min(0.1f)] public float nearDistance = 5f;
        [Min(1f)] public float farDistance = 36f;
        public Cue uiClick = new Cue();
        public Cue swing = new Cue();
        public Cue impact = new Cue();
        public Cue death = new Cue();
        public Cue arrow = new Cue();
        public Cue build = new Cue();
        public Cue recruit = new Cue();
        public Cue campfireDamage = new Cue();
        public Cue skeletonDeath = new Cue();
        public Cue unitDeath = new Cue();

        /// <summary>
        /// Maps a sound to its cue. Any value without its own case, such as Recruit, falls through
        /// to recruit.
        /// </summary>
        public Cue Get(GameSound sound)
        {
            switch (sound)
            {
                case GameSound.UiClick: return uiClick;
                case GameSound.Swing: return swing;
                case GameSound.Impact: return impact;
                case GameSound.Death: return death;
                case GameSound.Arrow: return arrow;
                case GameSound.Build: return build;
                case GameSound.CampfireDamage: return campfireDamage;
                case GameSound.SkeletonDeath: return skeletonDeath;
                case GameSound.UnitDeath: return unitDeath;
                default: return recruit;
            }
        }
    }

    /// <summary>
    /// The first enabled instance becomes Active and survives scene loads; any later instance
    /// destroys itself. A Play call makes one voice the target, and Update moves every voice's
    /// weight from its value at that call toward 1 for the target and 0 for the rest.
    /// </summary>
    [DefaultExecutionOrder(-70)]
    /// <summary>Единственный независимый музыкальный плеер: плавно гасит старый трек и раскрывает новый без паузы.</summary>
    public sealed class GameMusicPlayer : MonoBehaviour
    {
        [SerializeField, Tooltip("Готовые 2D AudioSource для перекрытия музыки дня, ночи и меню.")]
        private AudioSource[] voices;
        /// <summary>
        /// Current crossfade weight of each voice, from 0 to 1. startWeights is a snapshot taken at
        /// the latest Play, so an interrupted fade continues from where it was.
        /// </summary>
        private float[] weights;
        private float[] startWeights;
        /// <summary>
        /// The last clip accepted by Play. A repeated request for it only updates the volume.
        /// </summary>
        private AudioClip requestedClip;
        private float elapsed;
        private float libraryVolume;
        /// <summary>
        /// Player music setting read in Update. It stays 0, which keeps the music silent, until
        /// GameSettings.Active provides a value.
        /// </summary>
        private float musicVolume;
        public static GameMusicPlayer Active { get; private set; }

        private void Awake()
        {
            Initialize();
        }

        private void OnEnable()
        {
            Initialize();
        }

        /// <summary>
        /// Runs from both Awake and OnEnable. A non-null weights array marks an instance that is
        /// already set up, so re-enabling only restores Active.
        /// </summary>
        private void Initialize()
        {
            if (Active != null && Active != this)
            {
                Destroy(gameObject);
                return;
            }

            if (weights != null)
            {
                Active = this;
                return;
            }

            // Needs three voices, so that a new track can fade in while up to two older ones are
            // still fading out.
            if (voices == null || voices.Length < 3)
            {
                Debug.LogError("Музыке нужны три готовых AudioSource в префабе GameMusicPlayer.", this);
                enabled = false;
                return;
            }

            foreach (AudioSource voice in voices)
            {
                if (voice == null)
                {
                    Debug.LogError("Не назначен голос музыки.", this);
                    enabled = false;
                    return;
                }
            }

            Active = this;
            // DontDestroyOnLoad applies only to root objects, so the player is first detached from
            // its parent while keeping its world position.
            if (transform.parent != null) transform.SetParent(null, true);
            DontDestroyOnLoad(gameObject);
            weights = new float[voices.Length];
            startWeights = new float[voices.Length];
            foreach (AudioSource voice in voices)
            {
                voice.Stop();
                voice.clip = null;
                voice.volume = 0f;
                voice.spatialBlend = 0f;
                voice.loop = true;
                voice.ignoreListenerPause = true;
            }
        }

        /// <summary>
        /// A voice already holding the clip is reused and resumed from where it stopped. Otherwise
        /// the first voice with zero weight loads the clip. If no voice is silent, the request is
        /// dropped and requestedClip is left unchanged, so the next frame's call retries. A null
        /// clip makes target -1, which fades every voice out.
        /// </summary>
        public void Play(AudioClip clip, float fadeDuration, float volume)
        {
            libraryVolume = volume;
            if (clip == requestedClip) return;
            int next = -1;
            if (clip != null)
            {
                for (int i = 0; i < voices.Length; i++)
                {
                    if (voices[i].clip == clip)
                    {
                        next = i;
                        break;
                    }
                }

                if (next < 0)
                {
                    for (int i = 0; i < voices.Length; i++)
                    {
                        if (weights[i] <= 0f)
                        {
                            next = i;
                            break;
                        }
                    }

                    if (next < 0) return;
                    voices[next].Stop();
                    voices[next].clip = clip;
                    voices[next].volume = 0f;
                    voices[next].Play();
                }
                else if (!voices[next].isPlaying)
                {
                    voices[next].UnPause();
                }
            }

            requestedClip = clip;
            target = next;
            elapsed = 0f;
            duration = Mathf.Max(0.01f, fadeDuration);
            // Snapshots the weights so the new fade starts from the current mix.
            for (int i = 0; i < voices.Length; i++) startWeights[i] = weights[i];
        }

        private void Update()
        {
            // An instance that is about to destroy itself as a duplicate does nothing.
            if (Active != this) return;
            if (GameSettings.Active != null && GameSettings.Active.Current != null) musicVolume = GameSettings.Active.Current.music;
            // Uses unscaled time, so the crossfade continues while timeScale is 0.
            elapsed = Mathf.Min(duration, elapsed + Time.unscaledDeltaTime);
            float progress = Mathf.SmoothStep(0f, 1f, elapsed / duration);
            for (int i = 0; i < voices.Length; i++)
            {
                weights[i] = Mathf.Lerp(startWeights[i], i == target ? 1f : 0f, progress);
                // Volume follows the square root of the weight, so at the midpoint two weights of
                // 0.5 each play at about 0.707 rather than 0.5. A voice at zero weight is paused
                // rather than stopped, so its track resumes at the same place.
                voices[i].volume = Mathf.Sqrt(weights[i]) * musicVolume * libraryVolume;
                if (weights[i] > 0f && !voices[i].isPlaying && voices[i].clip != null) voices[i].UnPause();
                if (weights[i] <= 0f && voices[i].isPlaying) voices[i].Pause();
            }
        }

        private void OnDestroy()
        {
            if (Active == this) Active = null;
        }

        /// <summary>
        /// Clears Active before the first scene of a play session, so a value left from an earlier
        /// session cannot make the new player destroy itself.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Active = null;
        }
        /// <summary>
        /// -1 means no voice is targeted, so every weight fades to zero.
        /// </summary>
        private int target = -1;
        private float duration = 1f;
    }
}
