/*
 * Plays the night in the camp scene through Session. Session.Camp loads a camp, optionally editing
 * its save data first, and tests advance time with wait commands while reading
 * DayNightCycle.Active, SkeletonAttacker.ActiveEnemies and components found through Session.Find.
 * Many tests poll in bounded loops of small waits until an event happens or a cap is reached, then
 * assert the event did happen, so a failure ends in an assertion rather than a hang. Instant kills
 * through TakeDamage(10000f) push waves forward. The last two tests check NightWaveConfiguration
 * directly: which night is returned for a day, per-day multipliers and wave validation.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TheLastFort.Tests
{
    /// <summary>The night: waves, skeletons, combat, towers and walls, ash from kills, dawn and defeat.</summary>
    public sealed class NightTests
    {
        /// <summary>
        /// Static access to the running cycle, read only after a session has loaded its scene.
        /// </summary>
        private static DayNightCycle Cycle => DayNightCycle.Active;

        /// <summary>
        /// Builds a camp on the given day with 2000 ash and the middle story part marked seen, then
        /// upgrades the barracks, campfire, walls and tower in turn, closing each panel with Escape
        /// before tapping the next target.
        /// </summary>
        private static Session Fortified(int day) =>
            Session.Camp(d => { d.ash = 2000; d.cycle.day = day; d.story.middleSeen = true; })
                .Run("tap Slot_Barracks", "click UpgradeButton", "key Escape", "tap Campfire", "click UpgradeButton", "key Escape",
                     "tap Slot_Walls", "click UpgradeButton", "key Escape", "tap Slot_Tower", "click UpgradeButton", "key Escape");

        [Fact]
        public void TheButtonStartsTheNightWhenTheCycleAllowsAndTheStatusSaysWhyNot()
        {
            var session = Session.Camp();
            // Once the night runs the button disappears, and CanStartNight refuses a second start
            // and gives the reason shown in the assertion.
            session.Run("click StartNightButton");
            Assert.Contains("text PhaseText: Ночь 1 · Волна 1/2", session.Screen);
            Assert.DoesNotContain(session.Screen, l => l.Contains("StartNightButton"));
            Assert.False(Cycle.CanStartNight(out string reason));
            Assert.Equal("Сейчас нельзя начать ночь.", reason);

            // Right after dawn the button is shown as unavailable and the status asks the player
            // to wait.
            session.UntilDawn();
            Assert.Contains("text StatusText: Дождитесь рассвета.", session.Screen);
            Assert.Contains("button StartNightButton [Начать ночь] (недоступна)", session.Screen);
            session.Run("wait 5");
            Assert.Contains("button StartNightButton [Начать ночь]", session.Screen);
        }

        [Fact]
        public void WavesComeFromTheWarnedSideAfterTheirDelayAndTheHudCountsThem()
        {
            var session = Session.Camp();
            // Collects every child whose name starts with Marker, inactive ones included, so the
            // test can count how many are active.
            var markers = Session.Find<EnemyApproachMarkers>().GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("Marker")).ToList();
            var shown = markers.Where(m => m.gameObject.activeSelf).ToList();
            Assert.Single(shown);
            // North means z above 20 with x within 3 of the centre line.
            Assert.True(shown[0].position.z > 20f && Mathf.Abs(shown[0].position.x) < 3f, "the first wave is announced in the north");

            session.Run("click StartNightButton");
            // The first wave waits 3 seconds, counted down in the status line, so no enemies exist
            // yet.
            Assert.Contains("text StatusText: До волны: 3 с", session.Screen);
            Assert.Empty(SkeletonAttacker.ActiveEnemies);
            session.Run("wait 3");
            // After 3 seconds two skeletons stand on the northern side that the marker warned of.
            Assert.Equal(2, SkeletonAttacker.ActiveEnemies.Count);
            Assert.All(SkeletonAttacker.ActiveEnemies, e => Assert.True(e.transform.position.z > 20f));
            Assert.Contains("text StatusText: Врагов осталось: 2", session.Screen);

            // Kills go through a copy of the list so dying enemies cannot change the collection
            // being walked; half a second later wave 2 of 2 counts down from 4 seconds.
            foreach (var enemy in SkeletonAttacker.ActiveEnemies.ToList()) enemy.TakeDamage(10000f);
            session.Run("wait 0.5");
            Assert.Contains("text PhaseText: Ночь 1 · Волна 2/2", session.Screen);
            Assert.Contains("text StatusText: До волны: 4 с", session.Screen);
        }

        [Fact]
        public void SkeletonsHitTheFireInStepsItsLightShrinksAndItFlashes()
        {
            var session = Session.Camp().Run("click StartNightButton");
            var fire = Session.Find<Campfire>();
            float radius = fire.EffectiveLightRadius;
            // Polls in 0.1 s steps, at most 300 times (30 s of game time), until the fire first
            // loses health.
            for (int i = 0; i < 300 && fire.Health.CurrentHealth == fire.Health.MaxHealth; i++) session.Run("wait 0.1");
            Assert.True(fire.Health.CurrentHealth < fire.Health.MaxHealth, "the skeletons reached the fire");
            // Remaining health must be a whole multiple of 20, matching hits of fixed size.
            Assert.Equal(0f, fire.Health.CurrentHealth % 20f);
            // Light radius scales with the fire stage: for instance at stage 3 of 4 it is three
            // quarters of the starting radius.
            Assert.Equal(radius * fire.FireStage / fire.MaxFireStage, fire.EffectiveLightRadius, 3);
            Assert.True(fire.EffectiveLightRadius < radius);
            // Reads the property block of material slot 0 on the fire model; a red channel above
            // 0.7 in _Color is the hit flash.
            var flash = new MaterialPropertyBlock();
            fire.GetComponentInChildren<CampfireVisual>().ModelInstance.GetComponent<Renderer>().GetPropertyBlock(flash, 0);
            Assert.True(flash.GetColor(Shader.PropertyToID("_Color")).r > 0.7f, "the fire flashes red " + flash.GetColor(Shader.PropertyToID("_Color")));
        }

        [Fact]
        public void SiegeSkeletonsBreachTheWalls()
        {
            // Day 3 brings siege skeletons; the walls are watched only from wave 2 on.
            var session = Fortified(3).Run("click StartNightButton");
            UntilWave2(session);
            var sections = Object.FindObjectsByType<WallSection>(FindObjectsSortMode.None);
            // Waits in 0.5 s steps, up to 60 s, until any wall section dies.
            for (int i = 0; i < 120 && sections.All(s => s.IsAlive); i++) session.Run("wait 0.5");
            Assert.Contains(sections, s => !s.IsAlive);
            // At least two dead sections show that a breach brings down its neighbours.
            Assert.True(sections.Count(s => !s.IsAlive) >= 2, "a breach takes its neighbours down with it");
        }

        /// <summary>
        /// Advances one second at a time, killing every enemy after each step, until the wave
        /// number leaves 1 or 20 steps pass; it raises no error if wave 2 never starts.
        /// </summary>
        private static void UntilWave2(Session session)
        {
            for (int i = 0; i < 20 && Cycle.WaveNumber == 1; i++)
            {
                session.Run("wait 1");
                foreach (var enemy in SkeletonAttacker.ActiveEnemies.ToList()) enemy.TakeDamage(10000f);
            }
        }

        [Fact]
        public void TheTowerShootsLitSkeletonsTheyStrikeItAndEveryKillPaysItsReward()
        {
            var session = Fortified(1);
            var wallet = Session.Find<CurrencyWallet>();
            // Balance is read before the night so the final check counts only kill rewards.
            int ash = wallet.Balance;
            session.Run("click StartNightButton");
            bool lit = false;
            // Each 0.1 s step first records whether any skeleton is lit, then waits; the loop
            // stops at the first heard arrow line, so lit reflects the step in which the tower
            // fired.
            for (int i = 0; i < 300 && !session.Host.Heard.Any(l => l.Contains(": arrow ")); i++)
            {
                lit = SkeletonAttacker.ActiveEnemies.Any(e => e.IsIlluminated);
                session.Run("wait 0.1");
            }

            Assert.Contains(session.Host.Heard, l => l.Contains(": arrow "));
            Assert.True(lit, "the tower shot only once a skeleton stood in the light");
            // The tower's health comes from the DestructibleBuilding found in the scene.
            var tower = Session.Find<DestructibleBuilding>().GetComponent<Health>();
            for (int i = 0; i < 300 && tower.CurrentHealth == tower.MaxHealth; i++) session.Run("wait 0.1");
            Assert.True(tower.CurrentHealth < tower.MaxHealth, "the skeletons strike the tower");
            // After all enemies die, the balance must exceed the starting one by exactly 20 and
            // the HUD must show the same sum.
            foreach (var enemy in SkeletonAttacker.ActiveEnemies.ToList()) enemy.TakeDamage(10000f);
            session.Run("wait 0.1");
            Assert.Equal(ash + 20, wallet.Balance);
            Assert.Contains($"text BalanceText: Пепел: {ash + 20}", session.Screen);
        }

        [Fact]
        public void DawnBringsTheNextDayAndHealsTheFireAndTheBuildings()
        {
            // Four seconds in, damage is dealt directly so the dawn heal is tested on known losses
            // of 40 and 100.
            var session = Fortified(1).Run("click StartNightButton", "wait 4");
            var fire = Session.Find<Campfire>();
            var tower = Session.Find<DestructibleBuilding>().GetComponent<Health>();
            fire.Health.TakeDamage(40f);
            tower.TakeDamage(100f);
            // Finishing the night moves the day counter to 2 and returns both health values to
            // their maximum.
            session.UntilDawn();
            Assert.Equal(2, Cycle.DayNumber);
            Assert.Contains("text PhaseText: День 2 · Подготовка", session.Screen);
            Assert.Equal(fire.Health.MaxHealth, fire.Health.CurrentHealth);
            Assert.Equal(tower.MaxHealth, tower.CurrentHealth);
        }

        [Fact]
        public void AnExtinguishedFireStopsTimeBlocksTheControlsAndRestartReloadsTheDay()
        {
            var session = Session.Camp().Run("click StartNightButton");
            // An unfortified camp is left to the skeletons, polling up to 60 one-second waits for
            // the Defeated phase.
            for (int i = 0; i < 60 && Cycle.Phase != DayNightCycle.GamePhase.Defeated; i++) session.Run("wait 1");
            Assert.Equal(DayNightCycle.GamePhase.Defeated, Cycle.Phase);
            Assert.Contains("text PhaseText: Костёр погас", session.Screen);
            Assert.Contains("button RestartButton [Начать день заново]", session.Screen);
            // Defeat freezes time at scale 0, disables both camp controls and hides the speed
            // buttons; the Digit2 speed key is ignored too.
            Assert.Equal(0f, Time.timeScale);
            Assert.False(session.Host.Find("Controls").GetComponent<CampfireSelection>().enabled);
            Assert.False(session.Host.Find("Controls").GetComponent<SquadCommander>().enabled);
            Assert.DoesNotContain(session.Screen, l => l.Contains("Speed2Button"));
            session.Run("key Digit2");
            Assert.Equal(0f, Time.timeScale);

            // Restart reloads day 1 with a living fire and time scale back at 1.
            session.Run("click RestartButton", "wait 0.5");
            Assert.Equal(1f, Time.timeScale);
            Assert.Contains("text PhaseText: День 1 · Подготовка", session.Screen);
            Assert.True(Session.Find<Campfire>().Health.IsAlive);
        }

        [Fact]
        public void NightsRepeatTheLastOneAndGrowStrongerDayByDay()
        {
            // Starts a session so the NightWaves asset can be loaded from the scene kit.
            var waves = SceneKitAsset();
            // Days past the last configured night reuse it, so days 3 and 9 return the same
            // object, and day 0 has none.
            Assert.Same(waves.GetNight(3), waves.GetNight(9));
            Assert.Null(waves.GetNight(0));
            // Health scaling is 1 on day 1 and 1.24 on day 3; damage scaling is 1.1 on day 3.
            Assert.Equal(1f, waves.HealthMultiplier(1));
            Assert.Equal(1.24f, waves.HealthMultiplier(3), 3);
            Assert.Equal(1.1f, waves.DamageMultiplier(3), 3);

            // 3.5 s covers the first wave's 3 s delay, so a plain skeleton exists; its maximum
            // health 60 × 1.24 = 74.4 shows the day 3 multiplier at work.
            var session = Session.Camp(d => { d.cycle.day = 3; d.story.middleSeen = true; }).Run("click StartNightButton", "wait 3.5");
            var enemy = SkeletonAttacker.ActiveEnemies.First(e => e.Kind == EnemyKind.Skeleton);
            Assert.Equal(60f * 1.24f, enemy.Health.MaxHealth, 2);
        }

        private static NightWaveConfiguration SceneKitAsset()
        {
            new Session().Start();
            return Player.Scenes.SceneKit.Asset<NightWaveConfiguration>("NightWaves");
        }

        [Fact]
        public void AnInvalidWaveOrAMissingPrefabCannotSpawn()
        {
            // JsonUtility fills only the named fields; a wave with zero regular enemies fails
            // validation with a reason.
            var wave = JsonUtility.FromJson<NightWaveConfiguration.Wave>("{\"regularCount\":0}");
            Assert.False(wave.TryValidate(out string reason));
            Assert.Equal("Добавьте хотя бы одного врага в волну.", reason);
            // A wave with no attack side fails with its own reason.
            wave = JsonUtility.FromJson<NightWaveConfiguration.Wave>("{\"sides\":0,\"spawnMode\":0}");
            Assert.False(wave.TryValidate(out reason));
            Assert.Equal("Выберите хотя бы одну сторону нападения.", reason);

            var session = Session.Camp();
            var spawner = Session.Find<SkeletonSpawner>();
            // A new NightWaveConfiguration carries no prefabs, so the spawner refuses even a
            // default wave and names the missing skeleton prefab.
            var empty = ScriptableObject.CreateInstance<NightWaveConfiguration>();
            spawner.Configure(empty);
            Assert.False(spawner.CanSpawnWave(JsonUtility.FromJson<NightWaveConfiguration.Wave>("{}"), out reason));
            Assert.Equal("В настройках волн не назначен префаб: скелет.", reason);
        }
    }
}
