/*
 * Keeps one day-start checkpoint of a run on disk and restores the scene from it when the scene
 * loads. RunSaveController captures the campfire, wallet, day cycle, buildings, squads, enemies,
 * story, tutorial and camera into a RunSnapshot, checks it with Validate, and writes it as JSON
 * through a temporary file, keeping the previous copy as a backup. Start reads and restores any
 * existing checkpoint before it subscribes to cycle changes, and the restoring flag stops saves
 * from firing while the restore runs. Once a read or restore fails, writes stay blocked so a
 * damaged file is never replaced. RunSaveFiles owns the file paths, and the snapshot classes are
 * the JSON layout.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TheLastFort
{
    /// <summary>
    /// Unity runs this component's Awake, Start and LateUpdate after scripts with a lower execution
    /// order value, so the referenced systems are already initialised when it captures or restores
    /// them.
    /// </summary>
    [DefaultExecutionOrder(20)]
    public sealed class RunSaveController : MonoBehaviour
    {
        [SerializeField] private DayNightHUD dayNightHud;
        [SerializeField] private CurrencyWallet wallet; [SerializeField] private SquadCommander commander;
        [SerializeField] private GameStory story; [SerializeField] private TutorialController tutorial;
        /// <summary>
        /// ready is set once Start finishes. restoring suppresses saves while Restore runs.
        /// writeBlocked stays true for the rest of the scene once a save could not be read or
        /// restored.
        /// </summary>
        private bool ready, restoring, writeBlocked;
        /// <summary>
        /// dayStartCheckpoint is the in-memory snapshot that gets written. checkpointPending means
        /// it has changed since the last successful write. retrySaveAt is the unscaled time of the
        /// next retry.
        /// </summary>
        private RunSnapshot dayStartCheckpoint; private bool checkpointPending; private float retrySaveAt;
        public static bool IsReloading { get; private set; }
        public static RunSaveController Active { get; private set; }
        public bool WriteBlocked => writeBlocked; public bool HasError { get; private set; }
        public string Status { get; private set; } = string.Empty; public bool HasSave => RunSaveFiles.HasCheckpoint;
        private DayNightCycle Cycle => dayNightHud != null ? dayNightHud.Cycle : null;
        private string CheckpointPath => RunSaveFiles.CheckpointPath;
        /// <summary>
        /// A second instance disables itself, so Active always names the first controller that is
        /// still alive.
        /// </summary>
        private void Awake() { if (Active != null && Active != this) { enabled = false; return; }
            if (!dayNightHud || !wallet || !commander) { Debug.LogError("Не настроены ссылки системы сохранения в префабе UI.", this); enabled = false; return; }
            Active = this; IsReloading = false; }
        /// <summary>
        /// Without a cycle and campfire nothing can be captured or validated, so writes are blocked
        /// before any file is touched.
        /// </summary>
        private void Start() { if (!Cycle || !Cycle.Campfire) { Fail("В сцене не настроен цикл дня и ночи."); writeBlocked = true; return; }
            var path = CheckpointPath;
            // A backup alone also counts as an existing save, because Read falls back to the .bak
            // file.
            if (File.Exists(path) || File.Exists(path + ".bak")) { RunSnapshot before;
                if (Read(path, out before)) { try { Restore(before); } catch (Exception error) { Fail("Не удалось восстановить сохранение: " + error.Message); writeBlocked = true; } } else writeBlocked = true; }
            ready = true; Cycle.Changed += OnCycleChanged;
            if (writeBlocked) return;
            // With no checkpoint and no legacy file this is a fresh run, so the current day start
            // is saved right away. An older legacy file on its own is left untouched and blocks
            // writes.
            if (!HasSave && !RunSaveFiles.HasLegacyResume) { SaveDayStartCheckpoint(); return; }
            if (!HasSave) { Fail("Не найдено начало дня. Старое сохранение оставлено без изменений."); writeBlocked = true; return; }
            RunSnapshot partialDay;
            // The checkpoint is read again to adopt it as the in-memory copy. If its day differs
            // from the cycle's day, dayStartCheckpoint stays null and the next switch to Day
            // captures a new one.
            if (Read(CheckpointPath, out partialDay) && partialDay.cycle.day == Cycle.DayNumber) dayStartCheckpoint = partialDay; }
        private void OnCycleChanged() {
            // Only a switch into the Day phase can create a checkpoint. A repeated Day event for
            // the same day number is ignored because the checkpoint already matches.
            if (!ready || restoring || writeBlocked || Cycle.Phase != DayNightCycle.GamePhase.Day) return;
            if (dayStartCheckpoint == null || dayStartCheckpoint.cycle.day != Cycle.DayNumber) SaveDayStartCheckpoint(); }
        private void LateUpdate() {
            // Retries a failed write every 2 seconds of unscaled time, so it keeps retrying while
            // Time.timeScale is 0. The next attempt time is set before calling, so an exception
            // cannot cause a retry on every frame.
            if (ready && !restoring && !writeBlocked && checkpointPending && Time.unscaledTime >= retrySaveAt) {
                retrySaveAt = Time.unscaledTime + 2f; SaveCurrent(); } }
        private bool SaveDayStartCheckpoint() {
            // Returning true during a restore lets callers treat a suppressed save as success.
            if (restoring) return true;
            if (writeBlocked) return false;
            if (Cycle == null || Cycle.Phase != DayNightCycle.GamePhase.Day) return Fail("Контрольная точка создаётся в начале дня.");
            try {
                // The snapshot is stored and marked pending before the write, so a failed write is
                // retried later by LateUpdate.
                dayStartCheckpoint = Capture(); checkpointPending = true;
                return SaveCurrent(); }
            catch (Exception error) { return Fail("Не удалось сохранить лагерь: " + error.Message); } }
        public bool SaveCurrent() {
            // Reports success without writing before Start completes or during a restore. It only
            // writes when checkpointPending is set, so calling it from focus and quit events costs
            // nothing when nothing has changed.
            if (restoring || !ready) return true; if (writeBlocked || Cycle == null) return false; if (dayStartCheckpoint == null) return Fail("Нет сохранения начала дня.");
            try { if (checkpointPending) {
                if (!Write(CheckpointPath, dayStartCheckpoint)) return false; checkpointPending = false; }
                Status = "Прогресс сохранён (день " + (dayStartCheckpoint != null ? dayStartCheckpoint.cycle.day.ToString() : string.Empty) + ")."; return true; }
            catch (Exception error) { return Fail("Не удалось сохранить игру: " + error.Message); } }
        /// <summary>
        /// Replaces the day-start checkpoint with the camp as it is right now, so after a reload
        /// the run resumes from this moment, still in the Day phase.
        /// </summary>
        public bool SaveBeforeNight() {
            if (restoring || writeBlocked) return false;
            if (Cycle == null || Cycle.Phase != DayNightCycle.GamePhase.Day) return Fail("Перед ночью лагерь сохраняется только днём.");
            try { dayStartCheckpoint = Capture(); checkpointPending = true; return SaveCurrent(); }
            catch (Exception error) { return Fail("Не удалось сохранить лагерь перед ночью: " + error.Message); }
        }
        /// <summary>
        /// Patches only story progress and the victory flag into the existing checkpoint instead of
        /// recapturing, so the camp and unit state stay as they were at day start. Restore turns
        /// completed into the Victory phase.
        /// </summary>
        public void SaveStoryProgress() { if (!ready || restoring || writeBlocked || story == null) return;
            if (dayStartCheckpoint != null) { dayStartCheckpoint.story = story.CaptureProgress();
                dayStartCheckpoint.completed = Cycle.Phase == DayNightCycle.GamePhase.Victory; checkpointPending = true; }
            SaveCurrent(); }
        public bool EnsureTutorialFunds(int minimum) {
            // Rejects negative minimums and any call outside the Day phase, since the ash is added
            // to both the live wallet and the checkpoint.
            if (!ready || restoring || writeBlocked || Cycle == null || Cycle.Phase != DayNightCycle.GamePhase.Day || dayStartCheckpoint == null || minimum < 0) return false;
            // Example: minimum 50 with a balance of 30 gives add 20. Checkpoint ash 30 becomes 50.
            // The sum is checked in long before it is narrowed back to int.
            int add = Mathf.Max(0, minimum - wallet.Balance); if (add == 0) return true;
            long next = (long)dayStartCheckpoint.ash + add;
            if (next > int.MaxValue) return Fail("Не удалось выделить пепел для обучения.");
            wallet.Add(add); dayStartCheckpoint.ash = (int)next; checkpointPending = true; return SaveCurrent(); }
        public void SaveTutorialProgress() { if (!ready || restoring || writeBlocked || tutorial == null) return;
            // During the day the whole camp is recaptured. In any other phase only the tutorial
            // part of the existing checkpoint is replaced, because night state must not be saved.
            if (Cycle != null && Cycle.Phase == DayNightCycle.GamePhase.Day) { try { dayStartCheckpoint = Capture(); checkpointPending = true; SaveCurrent(); } catch (Exception error) { Fail("Не удалось сохранить прогресс обучения: " + error.Message); } return; }
            if (dayStartCheckpoint == null) return; dayStartCheckpoint.tutorial = tutorial.CaptureProgress(); checkpointPending = true; SaveCurrent(); }
        private RunSnapshot Capture() {
            var campfire = Cycle.Campfire; var upgrades = campfire.GetComponent<CampfireUpgrades>();
            // campfireUpgrades stores Level minus 1, which is the count that RestoreSavedCount and
            // CanRestoreCount take. hasCameraFocus is always true for new captures.
            var data = new RunSnapshot { scenePath = gameObject.scene.path, ash = wallet.Balance, campfireUpgrades = upgrades.Level - 1,
                campfireMaximum = campfire.Health.MaxHealth, campfireHealth = campfire.Health.CurrentHealth, campfireRadius = campfire.LightRadius,
                cycle = Cycle.CaptureState(), story = story != null ? story.CaptureProgress() : null, tutorial = tutorial != null ? tutorial.CaptureProgress() : null, enemies = Cycle.Spawner.CaptureEnemies(), cameraPosition = commander.CameraController.OrbitPosition,
                hasCameraFocus = true, cameraFocus = commander.CameraController.FocusPoint, cameraRotation = commander.CameraController.transform.rotation };
            // Only objects in this controller's own scene are included, which matters when several
            // scenes are loaded together.
            foreach (var slot in FindObjectsByType<BuildingSlot>(FindObjectsSortMode.None))
                if (slot.gameObject.scene == gameObject.scene) data.buildings.Add(slot.CaptureState());
            foreach (var squad in FindObjectsByType<SoldierSquad>(FindObjectsSortMode.None))
                if (squad.gameObject.scene == gameObject.scene) data.squads.Add(squad.CaptureState());
            // A capture that fails Validate throws, and the callers turn that exception into a
            // Fail status, so invalid data never reaches the disk.
            string reason; if (!Validate(data, out reason)) throw new InvalidDataException(reason); return data; }
        private bool Validate(RunSnapshot data, out string reason) {
            reason = "Сохранение повреждено или относится к другой версии сцены.";
            // Accepts versions 1 and 2 only. A radius is required only from version 2, because
            // version 1 derives it in Restore. The snapshot must be in the Day phase, and
            // completed is valid only once the save's day has reached VictoryAfterNight.
            if (data == null || data.version < 1 || data.version > 2 || data.scenePath != gameObject.scene.path || data.ash < 0 || !Positive(data.campfireMaximum)
                || !Positive(data.campfireHealth) || data.campfireHealth > data.campfireMaximum || (data.version >= 2 && !Positive(data.campfireRadius)) || !Cycle.CanRestoreState(data.cycle)
                || data.cycle.phase != (int)DayNightCycle.GamePhase.Day || (data.completed && (Cycle.VictoryAfterNight <= 0 || data.cycle.day < Cycle.VictoryAfterNight))
                || data.buildings == null || data.squads == null || data.enemies == null || !Finite(data.cameraPosition) || !Finite(data.cameraRotation)
                || (data.hasCameraFocus && !Finite(data.cameraFocus))) return false;
            var upgrades = Cycle.Campfire.GetComponent<CampfireUpgrades>(); if (upgrades == null || !upgrades.CanRestoreCount(data.campfireUpgrades)) return false;
            // Building ids must be non-empty, unique and match a slot in the scene. built collects
            // the slots that are built, so that owned squads can be checked against them below.
            var slots = GetSlots(); var built = new HashSet<string>(); var ids = new HashSet<string>(); foreach (var item in data.buildings) {
                if (item == null || string.IsNullOrEmpty(item.id) || !ids.Add(item.id) || !slots.ContainsKey(item.id)) return false;
                if (!item.built) continue; if (slots[item.id].Definition == null || !slots[item.id].Definition.IsValid) return false;
                var optional = slots[item.id].Definition.Prefab.GetComponent<BuildingUpgrades>();
                if (item.hasUpgradeState) { if (optional == null || !optional.CanRestore(item)) return false; }
                built.Add(item.id); }
            // Version 2 must list every slot in the scene. Version 1 may list only some of them.
            if (data.version >= 2 && ids.Count != slots.Count) return false;
            var squads = GetSquads(); ids.Clear(); foreach (var item in data.squads) {
                if (item == null || string.IsNullOrEmpty(item.id) || !ids.Add(item.id) || item.members == null || !Finite(item.home) || !Finite(item.goal) || !Finite(item.rotation)) return false;
                // A squad without an owner slot must already exist in the scene. An owned squad
                // needs a built slot whose prefab has Barracks able to recruit its unit type.
                if (string.IsNullOrEmpty(item.ownerSlot)) { if (!squads.ContainsKey(item.id) || !squads[item.id].CanRestoreMembers || !squads[item.id].CanRestoreType(item.unitTypeId)) return false; }
                else if (!built.Contains(item.ownerSlot) || slots[item.ownerSlot].Definition.Prefab.GetComponent<Barracks>() == null || !slots[item.ownerSlot].Definition.Prefab.GetComponent<Barracks>().HasRecruitment(item.unitTypeId)) return false;
                // alive must match current > 0. For example, current 0 with alive true is
                // rejected, and so is current 5 with maximum 4.
                foreach (var member in item.members) { if (member == null || !Positive(member.maximum) || !Finite(member.current) || member.current < 0f || member.current > member.maximum || member.alive != member.current > 0f || !Finite(member.position) || !Finite(member.rotation)) return false; } }
            // Every unowned squad in the scene must appear in the save. Otherwise it would keep
            // its scene defaults after a restore.
            foreach (var squad in squads.Values) if (string.IsNullOrEmpty(squad.CaptureState().ownerSlot) && !ids.Contains(squad.SaveId)) return false;
            // siegeStage must be between 0 and 2. Behaviour factors must be finite and above zero,
            // and attackPause may be zero but not negative.
            foreach (var enemy in data.enemies) if (enemy == null || !Cycle.Spawner.CanRestoreEnemy(enemy) || !Enum.IsDefined(typeof(EnemyKind), enemy.kind) || !Finite(enemy.position) || !Finite(enemy.rotation)
                || !Positive(enemy.maximum) || !Positive(enemy.current) || enemy.current > enemy.maximum || (enemy.hasSiegePlan && (enemy.siegeStage < 0 || enemy.siegeStage > 2 || !Finite(enemy.siegeWallPosition) || !Finite(enemy.siegeTowerPosition)))
                || (enemy.hasBehavior && (!Positive(enemy.movementFactor) || !Positive(enemy.intervalFactor) || !Finite(enemy.attackPause) || enemy.attackPause < 0f || !Finite(enemy.attackPosition)))) return false;
            // Outside the Night phase the enemy list must be empty.
            if (data.cycle.phase != (int)DayNightCycle.GamePhase.Night && data.enemies.Count != 0) return false; reason = string.Empty; return true; }
        /// <summary>
        /// Keys come from SaveId. A duplicate id makes Dictionary.Add throw, and callers catch that
        /// in their own try blocks.
        /// </summary>
        private Dictionary<string, BuildingSlot> GetSlots() { var result = new Dictionary<string, BuildingSlot>(); foreach (var slot in FindObjectsByType<BuildingSlot>(FindObjectsSortMode.None)) if (slot.gameObject.scene == gameObject.scene) result.Add(slot.SaveId, slot); return result; }
        private Dictionary<string, SoldierSquad> GetSquads() { var result = new Dictionary<string, SoldierSquad>(); foreach (var squad in FindObjectsByType<SoldierSquad>(FindObjectsSortMode.None)) if (squad.gameObject.scene == gameObject.scene) result.Add(squad.SaveId, squad); return result; }
        private void Restore(RunSnapshot data) {
            // Set before any change so that Changed events raised while the cycle is restored do
            // not save a half-restored camp. The finally block clears it even if restoring throws.
            restoring = true;
            try {
                var campfire = Cycle.Campfire;
                // Ранние сохранения хранили уровень, а не явный радиус.
                float radius = data.version == 1 ? campfire.GetComponent<CampfireUpgrades>().ConfiguredRadius(data.campfireUpgrades) : data.campfireRadius;
                // The radius is computed before RestoreSavedCount, so version 1 gets it from the
                // saved count and not from the component's current state.
                campfire.GetComponent<CampfireUpgrades>().RestoreSavedCount(data.campfireUpgrades);
                campfire.Health.RestoreSavedState(data.campfireMaximum, data.campfireHealth); campfire.SetLightRadius(radius);
                var slots = GetSlots();
                foreach (var state in data.buildings) { var slot = slots[state.id]; slot.RestoreBuiltState(state.built); if (state.built && slot.PlacedBuilding.TryGetComponent(out BuildingUpgrades upgrades)) upgrades.Restore(state); }
                // Transforms are synced and the navigation grid invalidated after buildings are
                // placed, so the squads restored next path and collide against the restored
                // layout.
                Physics.SyncTransforms(); if (SquadNavigationGrid.Active != null) SquadNavigationGrid.Active.Invalidate();
                // Owned squads are restored through the Barracks on the placed building, which is
                // why buildings must be restored first.
                var squads = GetSquads(); foreach (var state in data.squads) if (string.IsNullOrEmpty(state.ownerSlot)) squads[state.id].RestoreState(state);
                else slots[state.ownerSlot].PlacedBuilding.GetComponent<Barracks>().RestoreOwnedSquad(state);
                Cycle.Spawner.RestoreEnemies(data.enemies);
                wallet.RestoreBalance(data.ash);
                if (story != null) story.RestoreProgress(data.story);
                if (tutorial != null) tutorial.RestoreProgress(data.tutorial);
                // A completed run is restored into the Victory phase on the same day, with the
                // other cycle fields left at their defaults.
                Cycle.RestoreState(data.completed ? new CycleSnapshot { day = data.cycle.day, phase = (int)DayNightCycle.GamePhase.Victory } : data.cycle);
                // Day start heals the campfire and buildings, and overlapping units are separated
                // after the squads have been positioned.
                if (Cycle.Phase == DayNightCycle.GamePhase.Day) { campfire.Health.RestoreFullHealth(); foreach (var item in FindObjectsByType<BuildingUpgrades>(FindObjectsSortMode.None)) item.RecoverForDay(); if (SquadNavigationGrid.Active != null) SquadNavigationGrid.Active.ResolveUnitOverlaps(); }
                if (data.hasCameraFocus) commander.CameraController.RestorePose(data.cameraPosition, data.cameraFocus);
                else commander.CameraController.RestorePose(data.cameraPosition);
                commander.ClearSelection(); Status = "Игра загружена."; }
            finally { restoring = false; } }
        private bool Read(string path, out RunSnapshot snapshot) {
            snapshot = null;
            // The main file is tried first, then the backup. A file that fails to parse or
            // validate only logs a warning, and the next candidate is tried.
            foreach (var candidate in new[] { path, path + ".bak" }) {
                if (!File.Exists(candidate)) continue;
                try { var data = JsonUtility.FromJson<RunSnapshot>(File.ReadAllText(candidate, Encoding.UTF8)); string reason;
                    if (Validate(data, out reason)) { snapshot = data; return true; } }
                catch (Exception error) { Debug.LogWarning("Ошибка чтения сохранения: " + error.Message, this); }
            }
            // Reached only when neither file gives a valid snapshot. Start blocks writes in this
            // case.
            return Fail("Не удалось прочитать сохранение. Оно не перезаписано; можно повторить загрузку или явно сбросить прогресс.");
        }
        private bool Write(string path, RunSnapshot data) {
            try {
                // Refuses any snapshot that is not in the Day phase, so only day starts reach the
                // file.
                if (data == null || data.cycle == null || data.cycle.phase != (int)DayNightCycle.GamePhase.Day) return Fail("Сохраняется только начало дня.");
                Directory.CreateDirectory(Application.persistentDataPath);
                string temporary = path + ".tmp";
                // The full JSON goes to .tmp first, so an error here leaves the current file and
                // its backup untouched. UTF8Encoding(false) writes no byte order mark.
                File.WriteAllText(temporary, JsonUtility.ToJson(data), new UTF8Encoding(false));
                // The current file is copied to .bak before it is replaced, so Read still has a
                // fallback if the move below fails.
                if (File.Exists(path)) File.Copy(path, path + ".bak", true);
                if (File.Exists(path)) File.Delete(path); File.Move(temporary, path);
                // WebPlatform.FlushStorage runs after every successful write or delete. HasError
                // is cleared only here, by a successful write.
                WebPlatform.FlushStorage();
                Status = "Игра сохранена."; HasError = false; return true;
            } catch (Exception error) { return Fail("Не удалось записать сохранение: " + error.Message); } }
        /// <summary>
        /// The checkpoint is read and validated before anything changes, so an unreadable save
        /// leaves the running scene as it is. The scene is then reloaded, and Start restores from
        /// the file.
        /// </summary>
        public bool Reload(bool checkpoint) { RunSnapshot data; if (!Read(CheckpointPath, out data)) return false;
            float timeScale = Time.timeScale; bool paused = AudioListener.pause;
            // Time scale and audio pause are reset before loading. If LoadScene throws, the
            // previous values are put back.
            try { IsReloading = true; AudioListener.pause = false; Time.timeScale = 1f; SceneManager.LoadScene(gameObject.scene.path); return true; }
            catch (Exception error) { IsReloading = false; Time.timeScale = timeScale; AudioListener.pause = paused; return Fail("Не удалось загрузить сцену: " + error.Message); } }
        public bool ResetProgress() {
            // Deletes all save files and reloads the scene, so Start then finds no save and writes
            // a fresh day-start checkpoint.
            try { RunSaveFiles.DeleteProgress(); IsReloading = true; AudioListener.pause = false; Time.timeScale = 1f; SceneManager.LoadScene(gameObject.scene.path); return true; }
            catch (Exception error) { IsReloading = false; return Fail("Не удалось сбросить прогресс: " + error.Message); } }
        public void ReturnToMenu() { IsReloading = true; AudioListener.pause = false; Time.timeScale = 1f; SceneManager.LoadScene(MainMenuController.MenuScenePath); }
        public void ReportBrowserSaveError(string reason) { Fail("Браузер не сохранил данные: " + reason); }
        /// <summary>
        /// Always returns false, so failure paths can return its result directly.
        /// </summary>
        private bool Fail(string reason) { Status = reason; HasError = true; Debug.LogWarning(reason, this); return false; }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static bool Positive(float value) { return Finite(value) && value > 0f; }
        private static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }
        /// <summary>
        /// Also rejects near-zero quaternions. (0,0,0,0) sums to 0 and fails, while identity sums
        /// to 1 and passes.
        /// </summary>
        private static bool Finite(Quaternion value) { return Finite(value.x) && Finite(value.y) && Finite(value.z) && Finite(value.w) && value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w > 0.001f; }
        /// <summary>
        /// Saving on pause, loss of focus and quit writes only a pending checkpoint, because
        /// SaveCurrent writes nothing otherwise.
        /// </summary>
        private void OnApplicationPause(bool paused) { if (paused) SaveCurrent(); }
        private void OnApplicationFocus(bool focused) { if (!focused) SaveCurrent(); }
        private void OnApplicationQuit() { SaveCurrent(); }
        /// <summary>
        /// Unsubscribes from the cycle and releases Active, so a reloaded scene's controller can
        /// claim it.
        /// </summary>
        private void OnDestroy() { if (Cycle != null) Cycle.Changed -= OnCycleChanged; if (Active == this) Active = null; }
        /// <summary>
        /// Static values can survive between editor play sessions when domain reload is off, so
        /// they are cleared at subsystem registration.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] private static void ResetStatics() { Active = null; IsReloading = false; }
    }
    public static class RunSaveFiles {
        public static string CheckpointPath => Path.Combine(Application.persistentDataPath, "last-fort-day-v1.json");
        public static string LegacyResumePath => Path.Combine(Application.persistentDataPath, "last-fort-run-v1.json");
        /// <summary>
        /// Either the main file or its backup counts, matching the fallback order in Read.
        /// </summary>
        public static bool HasCheckpoint => IsUsableSave(CheckpointPath) || IsUsableSave(CheckpointPath + ".bak");
        public static bool HasLegacyResume => IsUsableSave(LegacyResumePath) || IsUsableSave(LegacyResumePath + ".bak");
        /// <summary>
        /// Files of 32 bytes or fewer count as absent. Any IO exception also counts as absent.
        /// </summary>
        public static bool IsUsableSave(string path) { try { return !string.IsNullOrEmpty(path) && File.Exists(path) && new FileInfo(path).Length > 32; } catch { return false; } }
        /// <summary>
        /// Removes the main, backup and temporary files for both the checkpoint and the legacy
        /// path.
        /// </summary>
        public static void DeleteProgress() { foreach (var path in new[] { CheckpointPath, LegacyResumePath }) foreach (var suffix in new[] { string.Empty, ".bak", ".tmp" }) if (File.Exists(path + suffix)) File.Delete(path + suffix);
            WebPlatform.FlushStorage(); }
    }
    /// <summary>
    /// version starts at 2 for new captures. Validate accepts 1 and 2.
    /// </summary>
    [Serializable] public sealed class RunSnapshot { public int version = 2; public string scenePath; public int ash; public int campfireUpgrades;
        public float campfireMaximum, campfireHealth, campfireRadius;
        public CycleSnapshot cycle; public StoryProgress story; public TutorialProgress tutorial; public bool completed; public List<BuildingSnapshot> buildings = new List<BuildingSnapshot>();
        public List<SquadSnapshot> squads = new List<SquadSnapshot>(); public List<EnemySnapshot> enemies = new List<EnemySnapshot>(); public Vector3 cameraPosition; public Quaternion cameraRotation; public bool hasCameraFocus; public Vector3 cameraFocus; }
    /// <summary>
    /// phase holds a DayNightCycle.GamePhase value as an int.
    /// </summary>
    [Serializable] public sealed class CycleSnapshot { public int day; public int phase, waveIndex, pending; public float timer, angle; public bool started, hasPreview; public float previewAngle; }
    /// <summary>
    /// hasUpgradeState tells Validate and Restore whether level, health and wall data should be
    /// applied through BuildingUpgrades.
    /// </summary>
    [Serializable] public sealed class BuildingSnapshot { public string id; public bool built, hasUpgradeState; public int level; public float maximum, current; public float[] wallHealth; }
    /// <summary>
    /// An empty ownerSlot marks a squad that lives in the scene. Otherwise ownerSlot is the id of
    /// the building slot whose Barracks owns it.
    /// </summary>
    [Serializable] public sealed class SquadSnapshot { public string unitTypeId; public string id, ownerSlot, displayName;
        public Vector3 home, goal; public Quaternion rotation; public bool moving;
        public List<SquadMemberSnapshot> members = new List<SquadMemberSnapshot>(); }
    [Serializable] public sealed class SquadMemberSnapshot { public bool alive; public float maximum, current; public Vector3 position; public Quaternion rotation; }
    [Serializable] public sealed class EnemySnapshot {
        /// <summary>
        /// kind is checked with Enum.IsDefined before restoring, so out-of-range numbers from a
        /// file are rejected.
        /// </summary>
        public EnemyKind kind; public bool siege;
        public bool hasBehavior, profileBehaviorFactors; public float movementFactor, intervalFactor, attackPause; public Vector3 attackPosition; public bool hasAttackPosition;
        /// <summary>
        /// siegeStage is limited to 0 through 2 by Validate whenever hasSiegePlan is set.
        /// </summary>
        public bool hasSiegePlan; public int siegeStage; public Vector3 siegeWallPosition; public bool siegeHasTower; public Vector3 siegeTowerPosition;
        public Vector3 position; public Quaternion rotation; public float maximum, current; }
    public static class SceneSaveKey {
        /// <summary>
        /// Builds a key from the root down to the transform, using "siblingIndex:escapedName"
        /// segments joined by "/". For example, Slot A at index 3 under Camp at index 0 gives
        /// "0:Camp/3:Slot%20A". Escaping turns any "/" in a name into %2F, so the separators stay
        /// unambiguous.
        /// </summary>
        public static string For(Transform transform) {
            var path = new Stack<string>();
            for (var current = transform; current != null; current = current.parent) path.Push(current.GetSiblingIndex() + ":" + Uri.EscapeDataString(current.name));
            return string.Join("/", path);
        }
    }
    public sealed class SiegeConfiguration : ScriptableObject {
        // Параметры врагов живут в EnemyArchetype.
        [Header("Архив. Актуальные параметры осады находятся в EnemyArchetype.")]
        [Min(1f)] public float wallDamage = 40f;
        /// <summary>
        /// MinAttribute keeps inspector values at or above the given floor, so wallAttackReach
        /// cannot be set below 0.2.
        /// </summary>
        [Min(0.2f)] public float wallAttackReach = 1f;
        [Min(1f)] public float wallDetectionRange = 8f; }
}
