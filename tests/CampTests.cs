/*
 * Checks the camp by day by scripting a Session and reading its Screen, whose lines name texts and
 * buttons with their content, together with component state found through Session.Find. Grant
 * presses F9 the given number of times, and each press adds 100 ash, so the ash sums traced below
 * follow from the costs the panels show. The tests build the camp in order: barracks first, which
 * opens the walls slot, then campfire levels, which open building upgrades.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TheLastFort.Tests
{
    /// <summary>The camp by day: HUD, camera, ash, campfire upgrades, construction and building upgrades.</summary>
    public sealed class CampTests
    {
        /// <summary>
        /// The camera's line serves only as a fingerprint: tests compare it for change and never
        /// parse it.
        /// </summary>
        private static string Camera(Session session) => session.Line("camera");

        private static Session Grant(Session session, int times)
        {
            // Each F9 adds 100 ash, as F9AddsAHundredAsh shows, so Grant(session, 3) gives 300.
            for (int i = 0; i < times; i++) session.Run("key F9");
            return session;
        }

        [Fact]
        public void NewGameOpensTheCampWithTheDayHudAndTheBalance()
        {
            var session = new Session().NewCamp();
            var screen = session.Screen;
            Assert.Contains("text PhaseText: День 1 · Подготовка", screen);
            Assert.Contains(screen, l => l.StartsWith("text StatusText: "));
            Assert.Contains(screen, l => l.StartsWith("button StartNightButton [Начать ночь]"));
            Assert.Contains(screen, l => l.StartsWith("text BalanceText: Пепел: "));
            Assert.Empty(session.Errors);
        }

        [Fact]
        public void KeysDragsAndTheWheelMoveTheCameraAndFBringsItBackToTheFire()
        {
            var session = Session.Camp();
            string start = Camera(session);
            foreach (string move in new[] { "key W 0.5", "key E 0.5", "drag right 640 360 700 320", "scroll 2", "drag middle 640 360 500 300", "key LeftArrow 0.5" })
            {
                string before = Camera(session);
                session.Run(move, "wait 0.5");
                // Every input must alter the camera line within half a second; the move itself is
                // the failure message.
                Assert.True(before != Camera(session), move);
            }

            session.Run("key F", "wait 2");
            // 640, 360 is the middle of a 1280×720 screen, so this ray runs through the view's
            // centre; it must meet the ground plane within 0.5 of the fire at the origin.
            Ray view = UnityEngine.Camera.main.ScreenPointToRay(new Vector3(640f, 360f, 0f));
            new Plane(Vector3.up, Vector3.zero).Raycast(view, out float distance);
            Assert.True(view.GetPoint(distance).magnitude < 0.5f, "the view is centred on the fire again");
            // F recentres on the fire without bringing back the first camera state.
            Assert.NotEqual(start, Camera(session));
        }

        [Fact]
        public void F9AddsAHundredAsh()
        {
            var session = Grant(Session.Camp(), 1);
            Assert.Contains("text BalanceText: Пепел: 100", session.Screen);
            Assert.Equal(100, Session.Find<CurrencyWallet>().Balance);
        }

        [Fact]
        public void CampfireUpgradesNeedAshGrowTheFireAndStopAtTheLastLevel()
        {
            var session = Session.Camp().Run("tap Campfire");
            Assert.Contains("text TitleText: Костёр · уровень 1", session.Screen);
            Assert.Contains("text CostText: Цена: 100", session.Screen);
            Assert.Contains(session.Screen, l => l.Contains("Макс. HP <color=#F07373>200</color> -> <color=#77CF91>250</color>"));
            Assert.Contains("text PanelStatusText: Недостаточно пепла.", session.Screen);
            Assert.Contains("button UpgradeButton [Улучшить] (недоступна)", session.Screen);

            var fire = Session.Find<Campfire>();
            // 300 ash less the cost of 100 leaves 200; the next upgrade, to level 3, ends at 0, so
            // it costs 200.
            Grant(session, 3).Run("click UpgradeButton");
            Assert.Contains("text TitleText: Костёр · уровень 2", session.Screen);
            Assert.Equal(250f, fire.Health.MaxHealth);
            Assert.Equal(7f, fire.LightRadius);
            Assert.Contains("text BalanceText: Пепел: 200", session.Screen);
            // At level 2 the model instance is still named Model; level 3 replaces it with
            // CampfireModel_Great.
            Assert.Equal("Model", Session.Find<CampfireVisual>().ModelInstance.name);

            session.Run("click UpgradeButton");
            Assert.Equal(3, fire.GetComponent<CampfireUpgrades>().Level);
            Assert.Equal("CampfireModel_Great", Session.Find<CampfireVisual>().ModelInstance.name);
            Assert.Contains("text UpgradeTitleText: Максимальный уровень", session.Screen);
            Assert.Contains("text DescriptionText: Все доступные улучшения костра куплены.", session.Screen);
            Assert.Contains("text BalanceText: Пепел: 0", session.Screen);
        }

        [Fact]
        public void AnOpenSlotBuildsForItsCostALockedOneRefusesAndThePanelCloses()
        {
            var session = Session.Camp().Run("tap Slot_Walls");
            // A locked slot opens no panel, so its reason and requirement are read from the slot
            // itself.
            Assert.DoesNotContain(session.Screen, l => l.StartsWith("text TitleText"));
            var wallsSlot = Session.Find<BuildingSlot>("Slot_Walls");
            Assert.False(wallsSlot.CanBuild(Session.Find<CurrencyWallet>(), out string reason));
            Assert.Equal("Не выполнены условия строительства.", reason);
            Assert.Contains("Нужно: Постройка на участке «Казармы»", wallsSlot.GetRequirementsText());

            session.Run("tap Slot_Barracks");
            Assert.Contains("text TitleText: Участок: Казармы", session.Screen);
            Assert.Contains("text CostText: Цена: 150", session.Screen);
            Assert.Contains(session.Screen, l => l.Contains("Дополнительных условий нет."));
            Grant(session, 2).Run("click UpgradeButton");
            var barracksSlot = Session.Find<BuildingSlot>("Slot_Barracks");
            Assert.NotNull(barracksSlot.PlacedBuilding);
            // 200 ash less the barracks' cost of 150 leaves 50, which the walls panel then finds
            // too little.
            Assert.Contains("text BalanceText: Пепел: 50", session.Screen);
            session.Run("click CloseButton");
            Assert.DoesNotContain(session.Screen, l => l.StartsWith("text TitleText"));

            session.Run("tap Slot_Walls");
            Assert.Contains("text TitleText: Участок: Стены лагеря", session.Screen);
            Assert.Contains(session.Screen, l => l.Contains("Выполнено: Постройка на участке «Казармы»"));
            Assert.Contains("text PanelStatusText: Недостаточно пепла.", session.Screen);
            session.Run("key Escape");
            Assert.DoesNotContain(session.Screen, l => l.StartsWith("text TitleText"));
        }

        [Fact]
        public void BuildingUpgradesFollowTheCampfireAndOtherBuildingsLevels()
        {
            // Twelve grants give 1200 ash, enough to build the barracks and walls and to pay for
            // the campfire, walls and tower upgrades later in the test.
            var session = Grant(Session.Camp(), 12)
                .Run("tap Slot_Barracks", "click UpgradeButton", "key Escape", "tap Slot_Walls", "click UpgradeButton", "key Escape", "tap Slot_Walls");
            Assert.Contains("text TitleText: Стены лагеря · уровень 1", session.Screen);
            Assert.Contains(session.Screen, l => l.StartsWith("text StatsText: Секции: 28 / 28"));
            // The walls panel reports the campfire level it needs before a wall upgrade can be
            // bought.
            Assert.Contains("text PanelStatusText: Нужен костёр уровня 2.", session.Screen);

            session.Run("key Escape", "tap Campfire", "click UpgradeButton", "key Escape", "tap Slot_Walls", "click UpgradeButton");
            Assert.Contains("text TitleText: Стены лагеря · уровень 2", session.Screen);
            var section = Object.FindObjectsByType<WallSection>(FindObjectsSortMode.None).First();
            // A level 2 wall section has 250 max health and a collider 2.8 high.
            Assert.Equal(250f, section.Health.MaxHealth);
            Assert.Equal(2.8f, section.GetComponent<BoxCollider>().size.y, 3);

            session.Run("key Escape", "tap Slot_Tower", "click UpgradeButton", "key Escape", "tap Slot_Tower");
            Assert.Contains("text TitleText: Сторожевая башня · уровень 1", session.Screen);
            var shooter = Session.Find<WatchtowerShooter>();
            Assert.Equal(14f, shooter.AttackRange);
            session.Run("click UpgradeButton");
            Assert.Contains("text TitleText: Сторожевая башня · уровень 2", session.Screen);
            // The tower's level 2 upgrade lifts its attack range from 14 to 17; the next upgrade
            // needs campfire level 3.
            Assert.Equal(17f, shooter.AttackRange);
            Assert.Contains("text PanelStatusText: Нужен костёр уровня 3.", session.Screen);
        }

        [Fact]
        public void TheTowerRangeShowsWhileTheTowerIsSelected()
        {
            // Builds the barracks and walls and raises the campfire before the tower, with two
            // more grants to pay for the tower.
            var session = Grant(Session.Camp(), 6)
                .Run("tap Slot_Barracks", "click UpgradeButton", "key Escape", "tap Slot_Walls", "click UpgradeButton", "key Escape",
                     "tap Campfire", "click UpgradeButton", "key Escape");
            Grant(session, 2).Run("tap Slot_Tower", "click UpgradeButton");
            var range = Session.Find<WatchtowerRangeIndicator>().GetComponentsInChildren<Transform>(true).Single(t => t.name == "RangeArea").gameObject;
            // The range area shows while the tower's panel is open and hides when the panel
            // closes.
            Assert.True(range.activeSelf);
            session.Run("click CloseButton");
            Assert.False(range.activeSelf);
        }
    }
}
