/*
 * Spawns night-wave enemies around a Campfire target and keeps a list of every enemy it creates,
 * so they can be counted, captured as snapshots and recreated after a reload. A wave goes through
 * TrySpawnWave, which runs the eligibility checks and then builds a list of spawn requests. Waves
 * with siege units get a siege column; other waves get a scattered layout. PlaceRequests then
 * turns each request into a walkable offset from the campfire. Configure must supply the
 * NightWaveConfiguration first, because every prefab lookup goes through it. RestoreEnemies must
 * run before any wave is spawned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheLastFort
{
    /// <summary>Создаёт врагов по настройкам волны и одинаково сохраняет всех живых врагов.</summary>
    [DisallowMultipleComponent]
    public sealed class SkeletonSpawner : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Временно отключает появление волн. Ожидающая волна не пропускается.")]
        private bool spawningEnabled = true;
        /// <summary>
        /// Delay that starts when a wave cannot find positions for all its enemies; TrySpawnWave
        /// refuses further attempts until it has passed.
        /// </summary>
        [SerializeField, Min(0.1f)] private float spawnRetryInterval = 0.5f;
        /// <summary>
        /// Upper limit on support enemies lined up behind each siege unit in the column layout; the
        /// rest approach through the gate directions instead.
        /// </summary>
        [SerializeField, Min(1)] private int followersBehindSiege = 3;
        [SerializeField] private Campfire target;
        /// <summary>
        /// Every enemy this spawner instantiated or restored. Destroyed entries compare equal to
        /// null in Unity, so readers filter them and TrySpawnWave prunes them before adding new
        /// ones.
        /// </summary>
        private readonly List<SkeletonAttacker> enemies = new List<SkeletonAttacker>();
        /// <summary>
        /// Time.time before which TrySpawnWave returns false; it is set only when placement fails.
        /// </summary>
        private float retryAt;
        private NightWaveConfiguration configuration;

        public void Configure(NightWaveConfiguration waves) => configuration = waves;

        public bool CanSpawn => isActiveAndEnabled && spawningEnabled && target != null && target.IsBurning &&
                                target.DefenseSettings != null && configuration != null &&
                                SquadNavigationGrid.Active != null;

        public bool CanSpawnWave(NightWaveConfiguration.Wave wave) => CanSpawnWave(wave, out _);

        /// <summary>
        /// Fills reason with the first problem found: general readiness first, then the wave
        /// itself, then prefabs only for the enemy kinds the wave contains. The result is true
        /// exactly when reason stays empty.
        /// </summary>
        public bool CanSpawnWave(NightWaveConfiguration.Wave wave, out string reason)
        {
            reason = string.Empty;
            if (!CanSpawn)
                reason = "Появление противников отключено или не настроено.";
            else if (wave == null || !wave.IsValid)
                reason = "Проверьте настройки волны.";
            else
            {
                // Regular enemies use the Skeleton prefab. Each check returns at its first
                // failure, so reason names a single prefab.
                if (wave.RegularCount > 0 && !ValidatePrefab(EnemyKind.Skeleton, "скелет", out reason)) return false;
                if (wave.SiegeCount > 0 && !ValidatePrefab(EnemyKind.Siege, "разрушитель", out reason)) return false;
                if (wave.FastCount > 0 && !ValidatePrefab(EnemyKind.Fast, "бегун", out reason)) return false;
                if (wave.HeavyCount > 0 && !ValidatePrefab(EnemyKind.Heavy, "громила", out reason)) return false;
            }
            return reason.Length == 0;
        }

        /// <summary>Проверяет, что префаб нужного типа назначен, включён и имеет корректный профиль.</summary>
        private bool ValidatePrefab(EnemyKind kind, string label, out string reason)
        {
            SkeletonAttacker prefab = GetPrefab(kind);
            // Conditions are tested in the order missing, disabled, invalid profile, wrong kind,
            // and only the first failure becomes the message. A prefab whose Kind differs from the
            // slot it was looked up under is rejected.
            reason = prefab == null ? $"В настройках волн не назначен префаб: {label}." :
                !prefab.enabled || !prefab.gameObject.activeSelf ? $"В настройках волн выключен префаб: {label}." :
                prefab.Configuration == null || !prefab.Configuration.IsValid ? $"Проверьте профиль врага: {label}." :
                prefab.Kind != kind ? $"В настройках волн назначен неверный тип: {label}." : string.Empty;
            return reason.Length == 0;
        }

        private SkeletonAttacker GetPrefab(EnemyKind kind) => configuration != null ? configuration.GetEnemyPrefab(kind) : null;

        /// <summary>
        /// Applies the same prefab checks as ValidatePrefab to a snapshot's kind, without producing
        /// a message.
        /// </summary>
        public bool CanRestoreEnemy(EnemySnapshot data)
        {
            if (data == null) return false;
            // A snapshot with the siege flag is always looked up as Siege, whatever kind it
            // stores; RestoreEnemies follows the same rule.
            EnemyKind kind = data.siege ? EnemyKind.Siege : data.kind;
            SkeletonAttacker prefab = GetPrefab(kind);
            return prefab != null && prefab.enabled && prefab.gameObject.activeSelf && prefab.Kind == kind &&
                   prefab.Configuration != null && prefab.Configuration.IsValid;
        }

        /// <summary>Снимает воспроизводимое состояние живых врагов без хранения ссылок на сцену.</summary>
        public List<EnemySnapshot> CaptureEnemies()
        {
            List<EnemySnapshot> saved = new();
            foreach (SkeletonAttacker enemy in enemies)
                if (enemy != null && enemy.IsAlive) saved.Add(enemy.CaptureState());
            return saved;
        }
        /// <summary>Воссоздаёт врагов после перезагрузки сцены; должен вызываться до появления новых врагов.</summary>
        public void RestoreEnemies(List<EnemySnapshot> saved)
        {
            // Restoring onto an existing population would duplicate enemies, so any tracked entry
            // makes this throw, even a destroyed one.
            if (enemies.Count > 0) throw new InvalidOperationException("Враги загружаются только в новой сцене.");
            foreach (EnemySnapshot data in saved)
            {
                SkeletonAttacker prefab = GetPrefab(data.siege ? EnemyKind.Siege : data.kind);
                // Only a missing prefab throws here; the enabled and profile checks belong to
                // CanRestoreEnemy.
                if (prefab == null) throw new InvalidOperationException("Не назначен префаб типа врага из сохранения.");
                SkeletonAttacker enemy = Instantiate(prefab, data.position, data.rotation, transform);
                enemy.SetTarget(target);
                // The prefab's profile applies the saved maximum and current values to the new
                // instance's health.
                prefab.Configuration.RestoreHealth(enemy.Health, data.maximum, data.current);
                enemy.RestoreBehavior(data);
                enemies.Add(enemy);
            }
        }

        /// <summary>
        /// Counts the same living, non-destroyed enemies that CaptureEnemies would save.
        /// </summary>
        public int LivingCount
        {
            get
            {
                int count = 0;
                foreach (SkeletonAttacker enemy in enemies)
                    if (enemy != null && enemy.IsAlive) count++;
                return count;
            }
        }

        /// <summary>
        /// One planned enemy: its kind, a direction in degrees around the campfire, and a depth
        /// fraction that PlaceRequests clamps to 0–1 and scales by the wave's spawn depth.
        /// </summary>
        private readonly struct SpawnRequest
        {
            public SpawnRequest(EnemyKind kind, float angle, float radiusNorm)
            {
                Kind = kind;
                Angle = angle;
                RadiusNorm = radiusNorm;
            }

            public EnemyKind Kind { get; }
            public float Angle { get; }
            public float RadiusNorm { get; }
        }

        /// <summary>
        /// randomSideAngle matters only when the wave mode is neither AllSides nor SelectedSides.
        /// Nothing is instantiated unless every request receives a position, so a wave spawns whole
        /// or not at all.
        /// </summary>
        public bool TrySpawnWave(NightWaveConfiguration.Wave wave, float randomSideAngle)
        {
            if (!CanSpawn || wave == null || !wave.IsValid)
                return false;
            // A non-finite angle would turn into non-finite offsets in PlaceRequests.
            if (float.IsNaN(randomSideAngle) || float.IsInfinity(randomSideAngle))
                return false;
            if (Time.time < retryAt)
                return false;
            if (!CanSpawnWave(wave)) return false;
            // Разрушители идут впереди ударной колонны, остальные следуют за ними.
            List<SpawnRequest> requests = wave.SiegeCount > 0 ? BuildSiegeColumnRequests(wave, randomSideAngle) :
                BuildScatteredRequests(wave, randomSideAngle);
            // Offsets are relative to the campfire and come back in request order, so
            // placements[i] belongs to requests[i].
            List<Vector3> placements = PlaceRequests(requests, wave, target.transform.position);
            if (placements == null || placements.Count != requests.Count)
            {
                // A failed placement starts the retry delay and leaves nothing spawned.
                retryAt = Time.time + spawnRetryInterval;
                return false;
            }
            // Dropping destroyed entries here keeps the list from growing across waves.
            enemies.RemoveAll(enemy => enemy == null);
            for (int i = 0; i < requests.Count; i++)
            {
                Vector3 offset = placements[i];
                // LookRotation(-offset) turns each enemy toward the campfire from the point where
                // it stands.
                var enemy = Instantiate(GetPrefab(requests[i].Kind), target.transform.position + offset,
                    Quaternion.LookRotation(-offset, Vector3.up), transform);
                enemy.SetTarget(target);
                enemies.Add(enemy);
            }

            return true;
        }

        /// <summary>Определяет, указывает ли угол на одну из четырёх диагоналей.</summary>
        private static bool IsDiagonalAngle(float angle)
        {
            // Восемь равных секторов замыкают круг и слева, и справа от вершины 0 градусов.
            return Mathf.RoundToInt(Mathf.Repeat(angle, 360f) / 45f) % 8 % 2 == 1;
        }

        /// <summary>
        /// Each diagonal direction, up to SiegeCount of them, gets a siege unit close in at depth
        /// 0.15 with followers lined up behind it. Surplus siege units go in at depth 0.2, and the
        /// remaining support enemies spread over the non-diagonal directions.
        /// </summary>
        private List<SpawnRequest> BuildSiegeColumnRequests(NightWaveConfiguration.Wave wave, float randomSideAngle)
        {
            List<float> angles = GetDirections(wave, randomSideAngle);
            List<float> stairs = new();
            List<float> gates = new();
            foreach (float angle in angles)
            {
                // Diagonals are angles that round to an odd multiple of 45 degrees. For example,
                // 40 rounds to 45 and counts, while 350 rounds to 360, wraps to 0 and does not.
                if (IsDiagonalAngle(angle)) stairs.Add(angle);
                else gates.Add(angle);
            }
            // Если среди направлений нет диагоналей, используются все четыре.
            if (stairs.Count == 0) stairs.AddRange(new[] { 45f, 135f, 225f, 315f });

            List<EnemyKind> support = BuildSupportKinds(wave);
            List<SpawnRequest> requests = new(wave.EnemyCount);
            // At least one diagonal is always present, so whenever SiegeCount is above zero this
            // is at least 1 and the modulo below never divides by zero.
            int pitchforkStairs = Mathf.Min(wave.SiegeCount, stairs.Count);
            int[] followers = new int[pitchforkStairs];
            // Deals followers round-robin, from the highest index down. With 5 support enemies, 2
            // stations and followersBehindSiege 3, min(5, 6) = 5, so station 0 gets 3 followers
            // and station 1 gets 2.
            for (int i = Mathf.Min(support.Count, pitchforkStairs * followersBehindSiege); i-- > 0;)
                followers[i % pitchforkStairs]++;
            for (int station = 0; station < pitchforkStairs; station++)
            {
                float angle = stairs[station];
                requests.Add(new SpawnRequest(EnemyKind.Siege, angle, 0.15f));
                for (int row = 0; row < followers[station]; row++)
                {
                    // Followers sit evenly between depth 0.45 and 0.95; with 3 followers the rows
                    // land at 0.575, 0.7 and 0.825. Taking support[0] and removing it leaves only
                    // unassigned enemies for the gate loop.
                    float radius = 0.45f + 0.5f * ((row + 1f) / (followers[station] + 1f));
                    requests.Add(new SpawnRequest(support[0], angle, radius));
                    support.RemoveAt(0);
                }
            }
            // Siege units beyond the number of diagonals cycle over the diagonals again, without
            // followers.
            for (int i = pitchforkStairs; i < wave.SiegeCount; i++)
                requests.Add(new SpawnRequest(EnemyKind.Siege, stairs[i % stairs.Count], 0.2f));

            // Остальные подходят через открытые проломы, не создавая очередь вплотную друг за другом.
            List<float> gateSquads = gates.Count > 0 ? gates : stairs;
            for (int i = 0; i < support.Count; i++)
            {
                // Даже большая волна подходит через проломы растянутыми волнами, а не круговой толпой.
                float angle = gateSquads[i % gateSquads.Count];
                // Integer division gives each enemy's rank within its direction. With 4 gate
                // directions and 8 enemies the denominator is 8/4 + 2 = 4, so rank 0 sits at 0.35
                // + 0.55 * 0.25 = 0.4875 and rank 1 at 0.625.
                float radius = 0.35f + 0.55f * ((i / gateSquads.Count + 1f) /
                                                (support.Count / gateSquads.Count + 2f));
                requests.Add(new SpawnRequest(support[i], angle, Mathf.Clamp01(radius)));
            }
            return requests;
        }

        /// <summary>
        /// Lists the non-siege kinds and shuffles them with a Fisher–Yates pass, so fast, heavy and
        /// regular enemies are interleaved at random.
        /// </summary>
        private static List<EnemyKind> BuildSupportKinds(NightWaveConfiguration.Wave wave)
        {
            List<EnemyKind> support = new(wave.EnemyCount - wave.SiegeCount);
            for (int i = 0; i < wave.FastCount; i++) support.Add(EnemyKind.Fast);
            for (int i = 0; i < wave.HeavyCount; i++) support.Add(EnemyKind.Heavy);
            for (int i = 0; i < wave.RegularCount; i++) support.Add(EnemyKind.Skeleton);
            for (int i = support.Count - 1; i > 0; i--)
            {
                int swap = UnityEngine.Random.Range(0, i + 1);
                (support[i], support[swap]) = (support[swap], support[i]);
            }

            return support;
        }

        /// <summary>
        /// Layout used without siege units: the shuffled enemies are dealt round-robin over the
        /// directions, each with a random depth between 0.1 and 1.
        /// </summary>
        private static List<SpawnRequest> BuildScatteredRequests(NightWaveConfiguration.Wave wave,
            float randomSideAngle)
        {
            List<float> angles = GetDirections(wave, randomSideAngle);
            List<EnemyKind> types = new(wave.EnemyCount);
            for (int i = 0; i < wave.FastCount; i++) types.Add(EnemyKind.Fast);
            for (int i = 0; i < wave.HeavyCount; i++) types.Add(EnemyKind.Heavy);
            for (int i = 0; i < wave.RegularCount; i++) types.Add(EnemyKind.Skeleton);
            for (int i = types.Count - 1; i > 0; i--)
            {
                int swap = UnityEngine.Random.Range(0, i + 1);
                (types[i], types[swap]) = (types[swap], types[i]);
            }

            List<SpawnRequest> requests = new(types.Count);
            for (int i = 0; i < types.Count; i++)
            {
                float angle = angles[i % angles.Count];
                // Без колонны разрушителей глубина подхода каждого врага выбирается случайно.
                requests.Add(new SpawnRequest(types[i], angle, UnityEngine.Random.Range(0.1f, 1f)));
            }

            return requests;
        }

        /// <summary>Возвращает углы направлений подхода для режима появления волны.</summary>
        private static List<float> GetDirections(NightWaveConfiguration.Wave wave, float randomSideAngle)
        {
            List<float> directions = new List<float>();
            // AllSides yields the eight directions 0, 45, …, 315 degrees; SelectedSides takes the
            // wave's chosen angles; any other mode uses the single angle supplied by the caller.
            if (wave.Mode == NightWaveConfiguration.SpawnMode.AllSides)
            {
                for (int i = 0; i < 8; i++)
                    directions.Add(i * 45f);
                return directions;
            }

            if (wave.Mode == NightWaveConfiguration.SpawnMode.SelectedSides)
            {
                for (int i = 0; i < wave.SelectedDirectionCount; i++)
                    directions.Add(wave.GetSelectedDirectionAngle(i));
                return directions;
            }

            directions.Add(randomSideAngle);

            return directions;
        }

        /// <summary>Подбирает свободные проходимые позиции для всех запросов; если хоть одну найти не удалось, возвращает null.</summary>
        private static List<Vector3> PlaceRequests(List<SpawnRequest> requests, NightWaveConfiguration.Wave wave, Vector3 center)
        {
            // Requests are placed in order, so earlier ones, such as the siege units leading each
            // column, claim space first, and later ones must keep SpawnSpacing away from them.
            List<Vector3> placements = new(requests.Count);
            float spacing = wave.SpawnSpacing;
            float spacingSqr = spacing * spacing;
            SquadNavigationGrid grid = SquadNavigationGrid.Active;
            // Angular jitter is 35 percent of half the sector width, capped so it never exceeds
            // ±4.2 degrees.
            float sector = Mathf.Min(wave.SectorWidth * 0.5f, 12f);
            for (int ordinal = 0; ordinal < requests.Count; ordinal++)
            {
                SpawnRequest request = requests[ordinal];
                bool placed = false;
                // Each request gets up to 128 random tries; a request that fails all of them makes
                // the whole wave fail.
                for (int attempt = 0; attempt < 128; attempt++)
                {
                    // Случайное смещение разводит врагов и в ширину сектора, и в глубину колонны.
                    float distance = wave.SpawnDistance +
                                     Mathf.Clamp01(request.RadiusNorm) * wave.SpawnDepth +
                                     UnityEngine.Random.Range(-0.35f, 0.35f);
                    float angle = (request.Angle + UnityEngine.Random.Range(-sector * 0.35f, sector * 0.35f)) * Mathf.Deg2Rad;
                    // Sin for x and cos for z make 0 degrees point along +Z and 90 degrees along
                    // +X.
                    Vector3 offset = new(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                    // The floor keeps every enemy at least 1 m from the campfire, whatever the
                    // jitter and wave settings.
                    distance = Mathf.Max(1f, distance);
                    offset *= distance;
                    // Walkability is tested at the world position, while spacing compares offsets;
                    // the two agree because every offset shares the same center.
                    if (grid != null && !grid.IsWalkable(center + offset)) continue;
                    bool free = true;
                    foreach (Vector3 used in placements)
                        if ((used - offset).sqrMagnitude < spacingSqr) { free = false; break; }
                    if (!free) continue;
                    placements.Add(offset);
                    placed = true;
                    break;
                }
                if (!placed) return null;
            }
            return placements;
        }
    }
}
