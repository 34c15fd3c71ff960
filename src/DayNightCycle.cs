/*
 * Runs the day and night state machine for the single active instance exposed through Active. A
 * night starts only through TryStartNight after CanStartNight passes. BeginNextWave advances
 * through the night's waves, and Update counts down each wave's delay, spawns it, and waits until
 * no enemies are alive before moving on. After the last wave the cycle returns to Day with the
 * next day number, or goes to Victory; the campfire's death sets Defeated. CaptureState and
 * RestoreState move this state through a CycleSnapshot, and TryGetAttackPreview shares the same
 * wave angle that spawning later uses.
 */
using System;
using UnityEngine;

namespace TheLastFort
{
    /// <summary>Owns the day lobby, night waves and campfire-death state machine.</summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-50)]
    public sealed class DayNightCycle : MonoBehaviour
    {
        public static DayNightCycle Active { get; private set; }
        /// <summary>
        /// True when no cycle exists, so building can still be managed without one.
        /// </summary>
        public static bool BuildingManagementAllowed => Active == null || Active.Phase == GamePhase.Day;

        public enum GamePhase { Day, Night, Defeated, Victory }

        [SerializeField] private Campfire campfire;
        [SerializeField] private SkeletonSpawner spawner;
        [SerializeField] private NightWaveConfiguration configuration;

        private NightWaveConfiguration.Night currentNight;
        private NightWaveConfiguration.Wave currentWave;
        private Health health;
        private int waveIndex;
        private int pending;
        private float timer;
        private float waveAngle;
        private bool initialized;
        private bool waveStarted;
        private NightWaveConfiguration.Wave previewWave;
        private NightWaveConfiguration.SpawnMode previewMode;
        private int previewDay;
        private float previewAngle;

        public GamePhase Phase { get; private set; }
        public int DayNumber { get; private set; } = 1;
        /// <summary>
        /// One-based during a night and 0 in every other phase.
        /// </summary>
        public int WaveNumber => Phase == GamePhase.Night ? waveIndex + 1 : 0;
        public int WaveCount => currentNight == null ? 0 : currentNight.WaveCount;
        public int PendingEnemies => pending;
        public int LivingEnemies => spawner == null ? 0 : spawner.LivingCount;
        public float SecondsUntilSpawn => Mathf.Max(0f, timer);
        public bool SpawningEnabled => spawner != null && spawner.CanSpawn;
        public bool WaveStarted => waveStarted;
        public Campfire Campfire => campfire;
        public SkeletonSpawner Spawner => spawner;
        public int VictoryAfterNight =>
            configuration == null ? 0 : configuration.VictoryAfterNight;

        /// <summary>Enemy health multiplier for the current day.</summary>
        public float EnemyHealthMultiplier =>
            configuration == null ? 1f : configuration.HealthMultiplier(DayNumber);

        /// <summary>Enemy damage multiplier for the current day.</summary>
        public float EnemyDamageMultiplier =>
            configuration == null ? 1f : configuration.DamageMultiplier(DayNumber);
        public bool DaylightReady { get; private set; }
        public void SetDaylightReady(bool ready) { DaylightReady = ready; }
        public event Action Changed;

        public CycleSnapshot CaptureState()
        {
            // A preview is saved only if it was rolled for the current day.
            return new CycleSnapshot
            {
                day = DayNumber,
                phase = (int)Phase,
                waveIndex = waveIndex,
                pending = pending,
                timer = timer,
                angle = waveAngle,
                started = waveStarted,
                hasPreview = previewWave != null && previewDay == DayNumber,
                previewAngle = previewAngle
            };
        }

        public bool CanRestoreState(CycleSnapshot data)
        {
            // Rejects null data, a day below 1, any non-finite or negative timer, and non-finite
            // angles. Defeated is not among the accepted phases, so a defeat is never restored.
            if (configuration == null || data == null || data.day < 1 ||
                data.phase != (int)GamePhase.Day && data.phase != (int)GamePhase.Night &&
                data.phase != (int)GamePhase.Victory ||
                data.pending < 0 || float.IsNaN(data.timer) || float.IsInfinity(data.timer) ||
                data.timer < 0f || float.IsNaN(data.angle) || float.IsInfinity(data.angle) ||
                float.IsNaN(data.previewAngle) || float.IsInfinity(data.previewAngle))
            {
                return false;
            }

            if (data.phase == (int)GamePhase.Day)
            {
                // A day snapshot needs no wave data, but it must have no pending enemies.
                return data.pending == 0;
            }

            if (data.phase == (int)GamePhase.Victory)
            {
                // Victory is accepted only if the saved day has actually reached the configured
                // victory night.
                return data.pending == 0 && VictoryAfterNight > 0 && data.day >= VictoryAfterNight;
            }

            NightWaveConfiguration.Night night = configuration == null ? null : configuration.GetNight(data.day);
            // The saved wave must exist in that night, and pending cannot exceed its enemy count.
            // Example: with a wave of 8, pending 9 is rejected.
            return night != null && night.IsValid && data.waveIndex >= 0 &&
                   data.waveIndex < night.WaveCount &&
                   data.pending <= night.GetWave(data.waveIndex).EnemyCount;
        }

        public void RestoreState(CycleSnapshot data)
        {
            if (!CanRestoreState(data))
            {
                throw new InvalidOperationException("Настройки волн несовместимы с сохранением.");
            }

            DayNumber = data.day;
            Phase = (GamePhase)data.phase;
            // Restoring always clears readiness, so the player waits for dawn again.
            DaylightReady = false;
            waveIndex = data.waveIndex;
            pending = data.pending;
            timer = data.timer;
            waveAngle = data.angle;
            waveStarted = data.started;
            currentNight = Phase == GamePhase.Night
                ? configuration.GetNight(DayNumber) : null;
            currentWave = currentNight != null ? currentNight.GetWave(waveIndex) : null;
            // The restored preview keeps the saved angle. Because wave, day and mode all match
            // afterwards, ResolveWaveAngle returns it rather than rolling a new one.
            previewWave = data.hasPreview ? configuration.GetNight(DayNumber)?.GetWave(0) : null;
            previewDay = DayNumber;
            previewMode = (NightWaveConfiguration.SpawnMode)(previewWave != null
                ? (int)previewWave.Mode : 0);
            previewAngle = data.previewAngle;
            Changed?.Invoke();
        }

        /// <summary>Returns the next approach sector shared by warnings and wave execution.</summary>
        public bool TryGetAttackPreview(out UnityEngine.Vector3 center,
            out NightWaveConfiguration.Wave wave, out float angle)
        {
            // The center falls back to the origin when there is no campfire.
            center = campfire != null ? campfire.transform.position : UnityEngine.Vector3.zero;
            wave = null;
            angle = 0f;
            if (!isActiveAndEnabled || campfire == null || !campfire.IsBurning ||
                configuration == null || Phase == GamePhase.Defeated || Phase == GamePhase.Victory)
            {
                return false;
            }

            // At night this uses the running wave; by day it previews the first wave of the coming
            // night.
            wave = Phase == GamePhase.Night ? currentWave : configuration.GetNight(DayNumber)?.GetWave(0);
            if (wave == null || !wave.IsValid)
            {
                return false;
            }

            angle = Phase == GamePhase.Night ? waveAngle : ResolveWaveAngle(wave);
            return true;
        }

        private float ResolveWaveAngle(NightWaveConfiguration.Wave wave)
        {
            // Only RandomSide waves get a direction; every other mode uses 0.
            if (wave.Mode != NightWaveConfiguration.SpawnMode.RandomSide)
            {
                return 0f;
            }

            // Rolls again only when the wave, day or mode changes, so repeated previews and the
            // wave start on that day share one angle.
            if (previewWave != wave || previewDay != DayNumber || previewMode != wave.Mode)
            {
                previewWave = wave;
                previewDay = DayNumber;
                previewMode = wave.Mode;
                // The integer Range excludes 8, which gives one of the eight directions from 0 to
                // 315 in 45-degree steps.
                previewAngle = UnityEngine.Random.Range(0, 8) * 45f;
            }

            return previewAngle;
        }

        private void OnEnable()
        {
            // A second enabled cycle disables itself, so Active always refers to the first one.
            if (Active != null && Active != this)
            {
                Debug.LogError("В сцене должен быть один цикл дня и ночи.", this);
                enabled = false;
                return;
            }

            Active = this;
            if (spawner != null)
            {
                spawner.Configure(configuration);
            }

            if (campfire != null && campfire.Health != null)
            {
                health = campfire.Health;
                // Removed again in OnDisable, so a disabled cycle never reacts to the campfire
                // dying.
                health.Died += OnDefeated;
            }
        }

        private void Start()
        {
            // Update and CanStartNight both stay inert until every reference is present.
            initialized = campfire != null && campfire.Health != null &&
                          spawner != null && configuration != null;
            if (!initialized)
            {
                Debug.LogError("Циклу дня и ночи нужны костёр, спавнер и настройки волн.", this);
            }

            // If the campfire is already dead at start, the Died event has passed, so defeat is
            // applied directly.
            if (health != null && !health.IsAlive)
            {
                OnDefeated();
            }

            Changed?.Invoke();
        }

        private void OnDisable()
        {
            if (health != null)
            {
                health.Died -= OnDefeated;
            }

            if (Active == this)
            {
                Active = null;
            }
        }

        public bool CanStartNight(out string reason)
        {
            reason = string.Empty;
            // Checked in order, and the first failing check sets the reason.
            if (!initialized || configuration == null || campfire == null || spawner == null)
            {
                reason = "Не настроен цикл дня и ночи.";
            }
            else if (!isActiveAndEnabled)
            {
                reason = "Цикл дня и ночи выключен.";
            }
            else if (RunSaveController.Active != null && RunSaveController.Active.WriteBlocked)
            {
                reason = RunSaveController.Active.Status;
            }
            else if (Phase != GamePhase.Day || Time.timeScale <= 0f || !campfire.IsBurning)
            {
                reason = "Сейчас нельзя начать ночь.";
            }
            else if (!DaylightReady)
            {
                reason = "Дождитесь рассвета.";
            }
            else if (TutorialController.Active != null &&
                     !TutorialController.Active.AllowNight(out string tutorialReason))
            {
                reason = tutorialReason;
            }
            else if (configuration.NightCount == 0)
            {
                reason = "Добавьте хотя бы одну ночь в настройки волн.";
            }
            else if (configuration.GetNight(DayNumber) == null)
            {
                reason = "Нет настроек для этой ночи. Проверьте список ночей и повтор последней.";
            }
            else if (!configuration.GetNight(DayNumber).TryValidate(out string validationReason))
            {
                reason = validationReason;
            }
            else if (!spawner.CanSpawn)
            {
                reason = "Появление противников отключено или не настроено.";
            }
            else if (spawner.LivingCount > 0)
            {
                reason = "Сначала уничтожьте оставшихся противников.";
            }

            // Every wave of the night must pass the spawner's check before the night can begin,
            // and the first failure names its wave.
            if (reason.Length == 0)
            {
                NightWaveConfiguration.Night night = configuration.GetNight(DayNumber);
                for (int index = 0; index < night.WaveCount; index++)
                {
                    if (!spawner.CanSpawnWave(night.GetWave(index), out string waveReason))
                    {
                        reason = "Волна " + (index + 1) + ": " + waveReason;
                        break;
                    }
                }
            }

            return reason.Length == 0;
        }

        public bool TryStartNight()
        {
            if (!CanStartNight(out string reason))
            {
                return false;
            }

            // Saves before any state changes, so a failed save leaves the day untouched.
            if (RunSaveController.Active != null && !RunSaveController.Active.SaveBeforeNight())
            {
                return false;
            }

            currentNight = configuration.GetNight(DayNumber);
            Phase = GamePhase.Night;
            DaylightReady = false;
            // Minus one so that the increment in BeginNextWave lands on wave 0.
            waveIndex = -1;
            if (TutorialController.Active != null)
            {
                TutorialController.Active.NightStarted();
            }

            BeginNextWave();
            return true;
        }

        private void BeginNextWave()
        {
            waveIndex++;
            // Past the last wave the night ends. Example: with VictoryAfterNight 5, finishing
            // night 5 gives Victory and keeps the day at 5; finishing night 4 returns to day 5.
            if (waveIndex >= currentNight.WaveCount)
            {
                bool victory = VictoryAfterNight > 0 && DayNumber >= VictoryAfterNight;
                Phase = victory ? GamePhase.Victory : GamePhase.Day;
                DaylightReady = false;
                if (!victory)
                {
                    DayNumber++;
                }

                // A dead campfire is not healed.
                if (health != null && health.IsAlive)
                {
                    health.RestoreFullHealth();
                }

                foreach (BuildingUpgrades building in FindObjectsByType<BuildingUpgrades>(FindObjectsSortMode.None))
                {
                    building.RecoverForDay();
                }

                if (SquadNavigationGrid.Active != null)
                {
                    SquadNavigationGrid.Active.ResolveUnitOverlaps();
                }
                currentWave = null;
                currentNight = null;
                pending = 0;
                timer = 0f;
                Changed?.Invoke();
                return;
            }

            // Loads the wave's enemy count and delay; Update spawns it once the delay runs out.
            currentWave = currentNight.GetWave(waveIndex);
            waveStarted = false;
            pending = currentWave.EnemyCount;
            timer = currentWave.DelayBefore;
            waveAngle = ResolveWaveAngle(currentWave);
            Changed?.Invoke();
        }

        private void Update()
        {
            // Runs only during an unpaused night with the campfire burning, so the timer freezes
            // while the fire is out.
            if (!initialized || Phase != GamePhase.Night || Time.timeScale <= 0f || !campfire.IsBurning)
            {
                return;
            }

            if (pending > 0)
            {
                timer = Mathf.Max(0f, timer - Time.deltaTime);
                // Waits with the timer at zero while the spawner cannot spawn.
                if (timer > 0f || !spawner.CanSpawn)
                {
                    return;
                }

                // A failed spawn keeps pending, so it is retried the next frame.
                if (spawner.TrySpawnWave(currentWave, waveAngle))
                {
                    pending = 0;
                    waveStarted = true;
                    timer = 0f;
                    Changed?.Invoke();
                }
            }
            else if (spawner.LivingCount == 0)
            {
                BeginNextWave();
            }
        }

        private void OnDefeated()
        {
            // Defeat overrides any phase, and Update then stops advancing waves.
            Phase = GamePhase.Defeated;
            Changed?.Invoke();
        }
    }
}
