/*
 * Drives the game through typed commands to check squads: recruiting at the barracks with its
 * costs and limits, refusals that spend nothing, barracks upgrades, selection by tap, box and
 * ground, ordered movement with route refusal, night fighting, and refilling losses. Each test
 * starts from WithBarracks, which continues a prepared camp with the given ash, taps the barracks
 * slot and clicks UpgradeButton to build it, leaving its panel open. The tests then check screen
 * lines, the wallet, squad components or the host's heard log. The helpers find a squad by name,
 * measure distance on the ground plane, and turn a squad's soldiers into a screen-space drag
 * command.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TheLastFort.Tests
{
    /// <summary>Squads: recruitment at the barracks, selection, orders, the squad HUD and fighting.</summary>
    public sealed class SquadTests
    {
        /// <summary>A camp with the given ash whose barracks stands built and open.</summary>
        private static Session WithBarracks(int ash) =>
            Session.Camp(d => d.ash = ash).Run("tap Slot_Barracks", "click UpgradeButton");

        /// <summary>
        /// Single throws when no squad, or more than one squad, has this display name, so each test
        /// recruits at most one squad of each type.
        /// </summary>
        private static SoldierSquad Squad(string name) =>
            UnityEngine.Object.FindObjectsByType<SoldierSquad>(FindObjectsSortMode.None).Single(s => s.DisplayName == name);

        /// <summary>
        /// Distance in the x–z plane with height ignored, so a soldier's y position never affects
        /// range checks; for example, (3, 9, 4) against the origin gives 5.
        /// </summary>
        private static float Planar(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        /// <summary>Soldiers are placed on the screen where the camera sees them: the box around one squad.</summary>
        private static string BoxAround(SoldierSquad squad)
        {
            // Each soldier's collider centre is projected to screen pixels by the main camera, and
            // the cast to Vector2 drops the depth.
            var points = squad.GetComponentsInChildren<SoldierUnit>().Select(u => (Vector2)Camera.main.WorldToScreenPoint(u.GetComponent<Collider>().bounds.center)).ToList();
            // The box is padded by 15 pixels on every side and rounded to whole pixels; soldiers
            // spanning x 600–640 and y 300–320 give "drag left 585 285 655 335".
            return $"drag left {points.Min(p => p.x) - 15:0} {points.Min(p => p.y) - 15:0} {points.Max(p => p.x) + 15:0} {points.Max(p => p.y) + 15:0}";
        }

        [Fact]
        public void RecruitingSpendsAshAndSendsTheSquadToTheRallyPointUntilALimitRefuses()
        {
            // 450 ash covers building the barracks at 150 and two squads at 150 each, so the
            // balance reaches exactly 0 at the limit of 2, and the refused third click must leave
            // it at 0.
            var session = WithBarracks(450);
            Assert.Contains("button RecruitType1Button [Мечники]", session.Screen);
            Assert.Contains("button RecruitType2Button [Лучники]", session.Screen);
            Assert.Contains("text CostText: Цена: 150", session.Screen);
            // StartsWith is used because the stats text goes on past the squad count.
            Assert.Contains(session.Screen, l => l.StartsWith("text StatsText: Воинов в отряде: 3\n\nОтрядов: 0 / 2"));

            // Now that the barracks is built, the same UpgradeButton recruits the selected type.
            session.Run("click UpgradeButton");
            var swords = Squad("Мечники");
            Assert.Equal(3, swords.LivingCount);
            Assert.Equal(150, Session.Find<CurrencyWallet>().Balance);
            // Right after recruiting, the new soldiers still stand at the exit, as the next
            // assertion checks, and the panel reports this.
            Assert.Contains("text PanelStatusText: Освободите выход из казармы.", session.Screen);
            Assert.True(Planar(swords.Anchor, new Vector3(15f, 0f, -2.5f)) < 1.5f, "the soldiers stand at the barracks' exit");
            // Eight seconds let the squad walk the 4.5 units from the exit at z −2.5 to the rally
            // point at z −7.
            session.Run("wait 8");
            Assert.True(Planar(swords.Anchor, new Vector3(15f, 0f, -7f)) < 1.5f, "the squad stands at the rally point");

            // The second squad is of the second recruit type, and waiting clears the exit again,
            // so the status checked next is the limit message.
            session.Run("click RecruitType2Button", "click UpgradeButton", "wait 8");
            Assert.Contains(session.Screen, l => l.Contains("Отрядов: 2 / 2"));
            Assert.Contains("text PanelStatusText: Достигнут лимит отрядов, включая ожидающие восстановления.", session.Screen);
            // This third recruit is refused: the squad count stays at 2 and the balance stays at
            // 0.
            session.Run("click UpgradeButton");
            Assert.Equal(2, UnityEngine.Object.FindObjectsByType<SoldierSquad>(FindObjectsSortMode.None).Length);
            Assert.Equal(0, Session.Find<CurrencyWallet>().Balance);
        }

        [Fact]
        public void WithoutAshOrAtNightRecruitmentIsRefusedAndNothingIsSpent()
        {
            // 250 − 150 for the barracks leaves 100, which is below the recruit cost of 150, so
            // the panel refuses and shows the button as unavailable.
            var session = WithBarracks(250);
            Assert.Contains("text PanelStatusText: Недостаточно пепла.", session.Screen);
            Assert.Contains("button UpgradeButton [Нанять отряд] (недоступна)", session.Screen);

            var barracks = Session.Find<Barracks>();
            var wallet = Session.Find<CurrencyWallet>();
            // Escape closes the barracks panel before the night is started.
            session.Run("key Escape", "click StartNightButton");
            Assert.Equal(DayNightCycle.GamePhase.Night, DayNightCycle.Active.Phase);
            // TryRecruit is called directly with enough ash, so the only possible refusal is the
            // night rule; 100 + 500 = 600 is unchanged afterwards, which shows nothing was spent.
            wallet.Add(500);
            Assert.False(barracks.TryRecruit(wallet, barracks.GetRecruitment(0), out string reason));
            Assert.Equal("Найм отрядов доступен только днём.", reason);
            Assert.Equal(600, wallet.Balance);
        }

        [Fact]
        public void BarracksUpgradeRaisesTheLimitTheSquadSizeAndTheDiscount()
        {
            // The campfire is upgraded and the walls are built before returning to the barracks
            // panel, which then offers its own upgrade for 150.
            var session = WithBarracks(1000).Run("key Escape", "tap Campfire", "click UpgradeButton", "key Escape",
                "tap Slot_Walls", "click UpgradeButton", "key Escape", "tap Slot_Barracks");
            Assert.Contains("button BarracksUpgradeButton [Улучшить · 150 пепла]", session.Screen);
            session.Run("click BarracksUpgradeButton");
            Assert.Contains("text TitleText: Казармы · уровень 2", session.Screen);
            // At level 2 a squad costs 120 instead of 150, has 4 soldiers instead of 3, and the
            // squad limit rises from 2 to 3.
            Assert.Contains("text CostText: Цена: 120", session.Screen);
            Assert.Contains(session.Screen, l => l.StartsWith("text StatsText: Воинов в отряде: 4\n\nОтрядов: 0 / 3"));
            session.Run("click UpgradeButton");
            Assert.Equal(4, Squad("Мечники").LivingCount);
            // The terms follow the order of purchases: the barracks 150, the campfire 100, the
            // walls 200, the barracks upgrade 150 and a level-2 squad 120, leaving 280.
            Assert.Equal(1000 - 150 - 100 - 200 - 150 - 120, Session.Find<CurrencyWallet>().Balance);
        }

        [Fact]
        public void TapsAddSquadsABoxReplacesThemAndTheGroundClearsThem()
        {
            // Waiting 4 seconds between recruits clears the exit, Escape closes the panel so taps
            // reach the world, and waiting 8 seconds lets both squads reach the rally point.
            var session = WithBarracks(450).Run("click UpgradeButton", "wait 4", "click RecruitType2Button", "click UpgradeButton", "key Escape", "wait 8");
            var swords = Squad("Мечники");
            var archers = Squad("Лучники");
            // Soldier_Swords(Clone) is the name of a spawned swordsman, and tapping it selects its
            // whole squad.
            session.Run("tap Soldier_Swords(Clone)");
            Assert.True(swords.IsSelected);
            // GetComponentsInChildren(true) includes inactive children, so the ring is found
            // whether shown or hidden, and activeSelf then checks that it is shown.
            Assert.True(swords.GetComponentInChildren<SoldierUnit>().GetComponentsInChildren<Transform>(true).Single(t => t.name == "SelectionRing").gameObject.activeSelf);
            Assert.Contains("text SelectionLabel: Отрядов: 1 · Клик — добавить · Рамка — заменить · ПКМ — приказ", session.Screen);
            Assert.Contains("text NameText: Мечники", session.Screen);
            Assert.Contains("text HealthText: 12/12", session.Screen);
            Assert.Contains(session.Screen, l => l.StartsWith("text StateText: "));

            // A tap adds to the selection instead of replacing it: the count rises to 2 and the
            // HUD now names the archers.
            session.Run("tap Soldier_Archers(Clone)");
            Assert.Contains("text SelectionLabel: Отрядов: 2 · Клик — добавить · Рамка — заменить · ПКМ — приказ", session.Screen);
            Assert.Contains("text NameText: Лучники", session.Screen);

            // A box drawn around the archers alone replaces the selection, so the swordsmen are
            // dropped.
            session.Run(BoxAround(archers));
            Assert.True(archers.IsSelected && !swords.IsSelected);
            Assert.Contains("text SelectionLabel: Отрядов: 1 · Клик — добавить · Рамка — заменить · ПКМ — приказ", session.Screen);

            // A tap on bare ground clears the selection, and the selection label disappears.
            session.Run("tap 640 650");
            Assert.False(archers.IsSelected);
            Assert.DoesNotContain(session.Screen, l => l.StartsWith("text SelectionLabel"));
        }

        [Fact]
        public void AnOrderedSquadWalksAroundTheFireAndAPointWithoutRouteIsRefused()
        {
            // 300 ash pays for the barracks and exactly one squad of swordsmen.
            var session = WithBarracks(300).Run("click UpgradeButton", "key Escape", "wait 8", "tap Soldier_Swords(Clone)");
            var swords = Squad("Мечники");
            var target = new Vector3(-16f, 0f, 5f);
            // The world target is projected to screen pixels because the order command takes
            // screen coordinates.
            Vector3 screen = Camera.main.WorldToScreenPoint(target);
            session.Run($"order {screen.x:0} {screen.y:0}");
            float closest = float.MaxValue;
            // 150 steps of 0.2 seconds give 30 seconds of walking, and closest keeps the smallest
            // ground distance any soldier came to the world origin, where the campfire stands.
            for (int i = 0; i < 150; i++)
            {
                session.Run("wait 0.2");
                foreach (var unit in swords.GetComponentsInChildren<SoldierUnit>())
                    closest = Math.Min(closest, Planar(unit.transform.position, Vector3.zero));
            }

            Assert.True(Planar(swords.Anchor, target) < 1.5f, "the squad reached the point");
            // A minimum above 0.6 shows the route went around the fire and not through it.
            Assert.True(closest > 0.6f, "no soldier walked through the campfire");
            Assert.True(swords.IsSelected, string.Join("\n", session.Screen));
            Assert.Contains("text StateText: Ожидание", session.Screen);

            // An order aimed at the boulder's centre has no free route, and the refusal appears in
            // the selection label.
            Vector3 rock = Camera.main.WorldToScreenPoint(session.Host.Find("Boulder").transform.position);
            session.Run($"order {rock.x:0} {rock.y:0}");
            Assert.Contains("text SelectionLabel: Нет свободного пути к выбранной точке.", session.Screen);
        }

        [Fact]
        public void AtNightSoldiersFightAndArchersShootWhatTheySee()
        {
            // Both squads are selected and ordered to the campfire before the night starts.
            var session = WithBarracks(450).Run("click UpgradeButton", "wait 4", "click RecruitType2Button", "click UpgradeButton", "key Escape", "wait 8",
                "tap Soldier_Swords(Clone)", "tap Soldier_Archers(Clone)", "order Campfire", "wait 8", "click StartNightButton");
            var fire = Session.Find<Campfire>();
            // The loop waits up to 90 seconds of night and stops early at dawn.
            for (int i = 0; i < 90 && DayNightCycle.Active.Phase == DayNightCycle.GamePhase.Night; i++) session.Run("wait 1");
            Assert.Equal(DayNightCycle.GamePhase.Day, DayNightCycle.Active.Phase);
            Assert.True(fire.Health.IsAlive);
            // The heard log must hold an arrow entry and a skeleton death entry, which shows the
            // squads fired and killed during the night.
            Assert.Contains(session.Host.Heard, l => l.Contains(": arrow "));
            Assert.Contains(session.Host.Heard, l => l.Contains(": skeletonDeath "));
        }

        [Fact]
        public void LossesRefillByDayAndABrokenSquadWaitsForMorningWithinTheLimit()
        {
            // One swordsman squad is recruited and waits at the rally point.
            var session = WithBarracks(300).Run("click UpgradeButton", "key Escape", "wait 8");
            var swords = Squad("Мечники");
            var members = swords.GetComponentsInChildren<SoldierUnit>();
            // One soldier is killed and one is hurt by day; 3 seconds later the squad has 3 living
            // soldiers at full health again.
            members[0].GetComponent<Health>().TakeDamage(1000f);
            members[1].GetComponent<Health>().TakeDamage(30f);
            session.Run("wait 3");
            Assert.Equal(3, swords.LivingCount);
            Assert.Equal(swords.MaxHealth, swords.CurrentHealth);

            session.Run("click StartNightButton");
            // Killing every soldier at night breaks the squad, yet OwnedSquads still counts it
            // toward the limit.
            foreach (var unit in swords.GetComponentsInChildren<SoldierUnit>()) unit.GetComponent<Health>().TakeDamage(1000f);
            session.Run("wait 1");
            Assert.Equal(0, swords.LivingCount);
            var barracks = Session.Find<Barracks>();
            Assert.Equal(1, barracks.OwnedSquads);
            // The night's skeletons fall as they come, as another squad would see to.
            for (int i = 0; i < 90 && DayNightCycle.Active.Phase == DayNightCycle.GamePhase.Night; i++)
            {
                session.Run("wait 1");
                // The empty squad is checked only while night lasts, because the last wait may
                // already have reached dawn and started the refill.
                if (DayNightCycle.Active.Phase == DayNightCycle.GamePhase.Night) Assert.Equal(0, swords.LivingCount);
                // The enemy list is copied first, so the loop does not enumerate a collection that
                // the kills may change.
                foreach (var enemy in SkeletonAttacker.ActiveEnemies.ToList()) enemy.TakeDamage(1000f);
            }

            Assert.Equal(DayNightCycle.GamePhase.Day, DayNightCycle.Active.Phase);
            // Three seconds after dawn the broken squad is refilled to its 3 soldiers.
            session.Run("wait 3");
            Assert.Equal(3, swords.LivingCount);
        }
    }
}
