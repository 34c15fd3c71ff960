using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static TheLastFort.Player.Scenes.GamePrefabs;
using static TheLastFort.Player.Scenes.SceneKit;

namespace TheLastFort.Player.Scenes
{
    /// <summary>Assets/Scenes/SampleScene.unity, the camp, built in code in the order of its dependencies.</summary>
    public static class GameScene
    {
        public const string Path = "Assets/Scenes/SampleScene.unity";

        public static void Build()
        {
            // ---- assets ----
            var defense = Asset<CampfireDefenseSettings>("CampfireDefense");
            var upgrades = Asset<CampfireUpgradeConfig>("CampfireUpgrades");
            Set(upgrades.GetUpgrade(upgrades.UpgradeCount - 1), ("modelPrefab", CampfireModel("CampfireModel_Great", new Color(0.9f, 0.45f, 0.15f))));
            var towerArcher = Asset<SoldierConfiguration>("TowerArcher");
            ArrowProjectile arrow = Arrow();
            var recruitments = new[] { Recruitment("Swords", "Мечники", defense, arrow), Recruitment("Archers", "Лучники", defense, arrow) };
            var wallLevels = Asset<BuildingLevelConfiguration>("WallLevels");
            var barracksLevels = Asset<BuildingLevelConfiguration>("BarracksLevels");
            var towerLevels = Asset<BuildingLevelConfiguration>("TowerLevels");
            var wallsDefinition = Asset<BuildingDefinition>("WallsBuilding");
            var barracksDefinition = Asset<BuildingDefinition>("BarracksBuilding");
            var towerDefinition = Asset<BuildingDefinition>("TowerBuilding");
            Set(wallsDefinition, ("prefab", Walls(wallLevels, defense)), ("icon", Sprite("WallsIcon")));
            Set(barracksDefinition, ("prefab", GamePrefabs.Barracks(barracksLevels, defense, recruitments)), ("icon", Sprite("BarracksIcon")));
            Set(towerDefinition, ("prefab", Tower(towerLevels, defense, arrow, towerArcher)), ("icon", Sprite("TowerIcon")));
            var waves = Asset<NightWaveConfiguration>("NightWaves");
            Set(waves, ("enemyPrefab", Enemy(Asset<EnemyArchetype>("SkeletonEnemy"), defense)),
                ("fastPrefab", Enemy(Asset<EnemyArchetype>("FastEnemy"), defense)),
                ("heavyPrefab", Enemy(Asset<EnemyArchetype>("HeavyEnemy"), defense)),
                ("siegePrefab", Enemy(Asset<EnemyArchetype>("SiegeEnemy"), defense)));
            var skybox = new Material(Shader.Find("Skybox/Procedural")) { name = "NightSky" };

            // ---- world ----
            GameObject ground = Go("Ground");
            ground.layer = GroundLayer;
            Box(ground, new Vector3(200f, 1f, 200f), new Vector3(0f, -0.5f, 0f));
            Mesh("Grass", ground.transform, Material("Grass", new Color(0.25f, 0.35f, 0.2f)));
            // A boulder too big to stand on: squads walk around it, and no route leads onto it.
            GameObject boulder = Go("Boulder");
            boulder.transform.position = new Vector3(-12f, 0f, 18f);
            Box(boulder, new Vector3(8f, 2.5f, 8f), new Vector3(0f, 1.25f, 0f));
            Mesh("Rock", boulder.transform, Material("Rock", new Color(0.4f, 0.4f, 0.42f)));
            var sun = Go("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            Add<GroundFollower>(Go("Woodpile"), ("groundLayers", (LayerMask)(1 << GroundLayer))).transform.position = new Vector3(2.5f, 1f, 2f);

            GameObject fire = Go("Campfire");
            var fireHealth = Add<Health>(fire, ("maxHealth", 200f));
            var campfire = Add<Campfire>(fire, ("health", fireHealth), ("defenseSettings", defense));
            GameObject visualGo = Go("Visual", fire.transform);
            GameObject model = Mesh("Model", visualGo.transform, Material("CampfireLogs", new Color(0.6f, 0.3f, 0.1f))).gameObject;
            var visual = Add<CampfireVisual>(visualGo, ("modelInstance", model));
            var campfireUpgrades = Add<CampfireUpgrades>(fire, ("campfire", campfire), ("visual", visual), ("configuration", upgrades));
            var body = fire.AddComponent<CapsuleCollider>();
            body.radius = 0.6f;
            body.height = 1.2f;
            body.center = new Vector3(0f, 0.6f, 0f);
            GameObject flame = Mesh("Flame", fire.transform, Material("Flame", new Color(1f, 0.6f, 0.1f))).gameObject;
            var areaLight = Go("AreaLight", fire.transform).AddComponent<Light>();
            Transform lightArea = Mesh("LightArea", fire.transform, Material("LightArea", new Color(1f, 0.8f, 0.5f, 0.4f))).transform;
            Add<CampfirePresentation>(fire, ("campfire", campfire), ("flameVisual", flame), ("areaLight", areaLight), ("lightArea", lightArea));
            Add<CampfireDamageFlash>(fire, ("health", fireHealth), ("visual", visual));
            Add<ActorAudio>(fire, ("health", fireHealth));
            HealthBar(fire.transform, defense, "health", fireHealth).transform.localPosition = new Vector3(0f, 2f, 0f);

            GameObject grid = Go("NavigationGrid");
            BoxCollider bounds = Box(grid, new Vector3(80f, 2f, 80f), new Vector3(0f, 1f, 0f));
            bounds.enabled = false;
            Add<SquadNavigationGrid>(grid, ("movementBounds", bounds), ("groundHeight", 0f));

            var spawner = Add<SkeletonSpawner>(Go("Spawner"), ("target", campfire));
            var cycle = Add<DayNightCycle>(Go("DayNightCycle"), ("campfire", campfire), ("spawner", spawner), ("configuration", waves));
            Add<DayNightLighting>(Go("Lighting"), ("cycle", cycle), ("sun", sun), ("skyboxMaterial", skybox));
            GameObject approach = Go("ApproachMarkers");
            var markers = new Transform[8];
            for (int i = 0; i < markers.Length; i++)
                markers[i] = Mesh("Marker" + i, approach.transform, Material("ApproachMarker", new Color(0.9f, 0.2f, 0.15f))).transform;
            Add<EnemyApproachMarkers>(approach, ("cycle", cycle), ("markers", markers));

            GameObject economy = Go("Economy");
            var wallet = economy.AddComponent<CurrencyWallet>();
            Set(wallet, ("startingBalance", 0));
            var grant = Add<DebugCurrencyGrant>(economy, ("wallet", wallet));
            Add<EnemyKillRewards>(economy, ("wallet", wallet));

            Material locked = Material("SlotLocked", new Color(0.6f, 0.2f, 0.2f));
            Material unlocked = Material("SlotUnlocked", new Color(0.3f, 0.7f, 0.3f));
            BuildingSlot barracksSlot = Slot("Slot_Barracks", new Vector3(15f, 0f, 0f), "Казармы", barracksDefinition, campfireUpgrades, locked, unlocked, false);
            BuildingSlot wallsSlot = Slot("Slot_Walls", new Vector3(0f, 0f, -13f), "Стены лагеря", wallsDefinition, campfireUpgrades, locked, unlocked, true,
                Requirement(BuildingRequirement.RequirementType.BuildingOnSlot, requiredSlot: barracksSlot));
            Slot("Slot_Tower", new Vector3(-5f, 0f, 4f), "Сторожевая башня", towerDefinition, campfireUpgrades, locked, unlocked, false,
                Requirement(BuildingRequirement.RequirementType.CampfireLevel, campfire: campfireUpgrades, level: 2),
                Requirement(BuildingRequirement.RequirementType.BuildingOnSlot, requiredSlot: wallsSlot));

            // ---- UI ----
            EventSystem eventSystem = Common.EventSystem();
            RectTransform canvas = Canvas("HUD");
            CampfireUpgradePanel panel = BuildingPanel(canvas, wallet, grant);

            GameObject cameraGo = Go("Main Camera");
            cameraGo.tag = "MainCamera";
            cameraGo.transform.position = new Vector3(0f, 14f, -14f);
            cameraGo.transform.rotation = Quaternion.LookRotation(-cameraGo.transform.position, Vector3.up);
            var camera = cameraGo.AddComponent<Camera>();
            var cameraController = Add<StrategyCameraController>(cameraGo, ("viewCamera", camera), ("orbitTarget", fire.transform),
                ("panel", panel), ("eventSystem", eventSystem), ("terrainLayers", (LayerMask)(1 << GroundLayer)));

            GameObject controls = Go("Controls");
            var commander = Add<SquadCommander>(controls, ("worldCamera", camera), ("cameraController", cameraController),
                ("eventSystem", eventSystem), ("panel", panel), ("selectionLabel", Text("SelectionLabel", canvas)));
            Add<CampfireSelection>(controls, ("worldCamera", camera), ("cameraController", cameraController),
                ("panel", panel), ("eventSystem", eventSystem), ("squadCommander", commander));
            SquadHud(canvas, commander, defense);

            GameObject hudGo = Go("DayNightHUD", canvas);
            var hud = Add<DayNightHUD>(hudGo, ("cycle", cycle), ("buildingPanel", panel),
                ("phaseText", Text("PhaseText", hudGo.transform)), ("statusText", Text("StatusText", hudGo.transform)),
                ("startNightButton", Button("StartNightButton", hudGo.transform, "Начать ночь")),
                ("phaseIcon", Image("PhaseIcon", hudGo.transform)), ("dayIcon", Sprite("DayIcon")), ("nightIcon", Sprite("NightIcon")));

            GameSettings settings = Common.Settings();
            Common.MusicPlayer();
            GameSettingsPanel settingsPanel = Common.SettingsPanel(canvas, settings);
            var saves = Add<RunSaveController>(Go("Saves", canvas), ("dayNightHud", hud), ("wallet", wallet), ("commander", commander));
            GamePauseMenu pause = PauseMenu(canvas, settings, saves, panel, settingsPanel);
            SpeedControl(canvas, panel);

            GameObject defeat = Go("Defeat", canvas);
            CanvasGroup defeatWindow = Window("DefeatWindow", defeat.transform);
            Text("DefeatTitle", defeatWindow.transform, "Костёр погас");
            Add<DefeatPanel>(defeat, ("campfire", campfire), ("window", defeatWindow),
                ("restartButton", Button("RestartButton", defeatWindow.transform, "Начать день заново")),
                ("descriptionText", Text("DefeatDescription", defeatWindow.transform)), ("upgradePanel", panel),
                ("eventSystem", eventSystem), ("blockedControls", new Behaviour[] { controls.GetComponent<CampfireSelection>(), commander }));
            Button("NewCampButton", defeatWindow.transform, "Новый лагерь").onClick.AddListener(pause.ConfirmNewCamp);

            GameStory story = Story(canvas, hud, panel, pause);
            TutorialController tutorial = Tutorial(canvas, hud, story, wallet, panel, barracksSlot, wallsSlot, commander,
                barracksDefinition, wallsDefinition, recruitments);
            Set(saves, ("story", story), ("tutorial", tutorial));
            Go("WebPlatform").AddComponent<WebPlatform>();

            // ---- sound ----
            GameAudioLibrary library = Common.AudioLibrary();
            var fireSound = fire.AddComponent<AudioSource>();
            Add<SpatialAudioEmitter>(fire, ("source", fireSound), ("campfire", true));
            GameObject director = Go("AudioDirector");
            var ambience = director.AddComponent<AudioSource>();
            var ui = director.AddComponent<AudioSource>();
            var battle = Go("Battle", director.transform).AddComponent<AudioSource>();
            var crowd = Go("Crowd", director.transform).AddComponent<AudioSource>();
            var voices = new AudioSource[8];
            for (int i = 0; i < voices.Length; i++) voices[i] = Go("EffectVoice" + i, director.transform).AddComponent<AudioSource>();
            Add<GameAudioDirector>(director, ("settings", settings), ("dayNightHud", hud), ("library", library),
                ("ambienceSource", ambience), ("uiSource", ui), ("battleSource", battle), ("crowdSource", crowd), ("effectVoices", voices));
        }

        /// <summary>The pause button and window, its confirmation, and the settings panel over the game.</summary>
        private static GamePauseMenu PauseMenu(RectTransform canvas, GameSettings settings, RunSaveController saves,
            CampfireUpgradePanel panel, GameSettingsPanel settingsPanel)
        {
            GameObject go = Go("Pause", canvas);
            Button pauseButton = Button("PauseButton", go.transform, "Пауза");
            CanvasGroup window = Window("PauseWindow", go.transform);
            Text("PauseTitle", window.transform, "Пауза");
            TMP_Text status = Text("PauseStatusText", window.transform);
            Button resume = Button("ResumeButton", window.transform, "Продолжить");
            Button settingsButton = Button("SettingsButton", window.transform, "Настройки");
            Button load = Button("LoadButton", window.transform, "Загрузить начало дня");
            Button reset = Button("ResetButton", window.transform, "Сбросить прогресс");
            Button quit = Button("QuitButton", window.transform, "Выйти в меню");
            CanvasGroup confirm = Window("PauseConfirmWindow", go.transform);
            TMP_Text confirmText = Text("PauseConfirmText", confirm.transform);
            Button confirmButton = Button("PauseConfirmButton", confirm.transform, "Подтвердить");
            Button cancel = Button("PauseCancelButton", confirm.transform, "Отмена");
            return Add<GamePauseMenu>(go, ("settings", settings), ("saves", saves), ("buildingPanel", panel),
                ("pauseWindow", window), ("settingsWindow", settingsPanel.GetComponent<CanvasGroup>()), ("confirmWindow", confirm),
                ("statusText", status), ("confirmText", confirmText), ("pauseButton", pauseButton), ("resumeButton", resume),
                ("settingsButton", settingsButton), ("loadButton", load), ("resetButton", reset), ("quitButton", quit),
                ("confirmButton", confirmButton), ("cancelConfirmButton", cancel), ("settingsPanel", settingsPanel));
        }

        /// <summary>Three speed buttons with their arrow icons and the speed text.</summary>
        private static GameSpeedControl SpeedControl(RectTransform canvas, CampfireUpgradePanel panel)
        {
            GameObject go = Go("SpeedControl", canvas);
            Transform controls = Ui("SpeedControls", go.transform);
            var buttons = new Button[3];
            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i] = Button("Speed" + (i + 1) + "Button", controls, "");
                Set(Ui("Icon", buttons[i].transform).gameObject.AddComponent<GameSpeedIcon>(), ("arrows", i + 1));
            }

            return Add<GameSpeedControl>(go, ("controls", controls.gameObject), ("speedButtons", buttons),
                ("speedText", Text("SpeedText", controls)), ("buildingPanel", panel),
                ("normalSprite", Sprite("SpeedNormal")), ("activeSprite", Sprite("SpeedActive")));
        }

        /// <summary>The story's dialogue and victory windows.</summary>
        private static GameStory Story(RectTransform canvas, DayNightHUD hud, CampfireUpgradePanel panel, GamePauseMenu pause)
        {
            var configuration = Asset<StoryConfiguration>("Story");
            var speakers = new List<StoryConfiguration.SpeakerPortrait>();
            foreach (var chapter in new[] { configuration.beginning, configuration.middle, configuration.ending })
            foreach (var line in chapter.lines)
                if (!speakers.Exists(p => p.speaker == line.speaker))
                    speakers.Add(new StoryConfiguration.SpeakerPortrait { speaker = line.speaker, portrait = Sprite(line.speaker) });
            configuration.portraits = speakers.ToArray();

            GameObject go = Go("Story", canvas);
            CanvasGroup dialogue = Window("DialogueWindow", go.transform);
            Transform d = dialogue.transform;
            CanvasGroup victory = Window("VictoryWindow", go.transform);
            Transform v = victory.transform;
            return Add<GameStory>(go, ("configuration", configuration), ("dayNightHud", hud), ("buildingPanel", panel),
                ("pauseMenu", pause), ("dialogueWindow", dialogue), ("victoryWindow", victory),
                ("chapterText", Text("ChapterText", d)), ("speakerPortrait", Image("SpeakerPortrait", d)),
                ("speakerText", Text("SpeakerText", d)), ("lineText", Text("LineText", d)), ("progressText", Text("ProgressText", d)),
                ("nextText", Text("NextText", d)), ("nextButton", Button("NextButton", d, "Далее")),
                ("skipButton", Button("SkipButton", d, "Пропустить")),
                ("victoryTitle", Text("VictoryTitle", v)), ("victoryDescription", Text("VictoryDescription", v)),
                ("newCampButton", Button("StoryNewCampButton", v, "Новый лагерь")), ("menuButton", Button("MenuButton", v, "В меню")));
        }

        /// <summary>The tutorial window with its nine task lines, and the guide arrow on the canvas itself.</summary>
        private static TutorialController Tutorial(RectTransform canvas, DayNightHUD hud, GameStory story, CurrencyWallet wallet,
            CampfireUpgradePanel panel, BuildingSlot barracksSlot, BuildingSlot wallsSlot, SquadCommander commander,
            BuildingDefinition barracks, BuildingDefinition walls, RecruitmentDefinition[] recruitments)
        {
            var configuration = Asset<TutorialConfiguration>("Tutorial");
            Set(configuration, ("barracks", barracks), ("walls", walls), ("recruitment", recruitments[0]), ("day2Recruitment", recruitments[1]));
            GameObject go = Go("Tutorial", canvas);
            CanvasGroup window = Window("TutorialWindow", go.transform);
            var tasks = new TMP_Text[9];
            TMP_Text title = Text("TutorialTitle", window.transform);
            for (int i = 0; i < tasks.Length; i++) tasks[i] = Text("Task" + (i + 1), window.transform);
            TMP_Text hint = Text("TutorialHint", window.transform);
            var arrow = Ui("GuideArrow", canvas, 40f, 60f).gameObject.AddComponent<TutorialGuideArrow>();
            return Add<TutorialController>(go, ("configuration", configuration), ("dayNightHud", hud), ("story", story),
                ("wallet", wallet), ("buildingPanel", panel), ("barracksSlot", barracksSlot), ("wallsSlot", wallsSlot),
                ("commander", commander), ("window", window), ("titleText", title), ("hintText", hint), ("taskTexts", tasks),
                ("guideArrow", arrow));
        }

        /// <summary>A recruitment with its soldier profile, soldier prefab and squad prefab.</summary>
        private static RecruitmentDefinition Recruitment(string name, string squadName, CampfireDefenseSettings defense, ArrowProjectile arrow)
        {
            var configuration = Asset<SoldierConfiguration>(name);
            SoldierUnit soldier = Soldier("Soldier_" + name, configuration, defense, arrow);
            var recruitment = Asset<RecruitmentDefinition>(name + "Recruitment");
            recruitment.soldierPrefab = soldier;
            recruitment.squadPrefab = Squad("Squad_" + name, squadName, configuration.typeId, soldier, defense);
            return recruitment;
        }

        /// <summary>The selected squads' cards, their template, and the box-selection frame.</summary>
        private static void SquadHud(RectTransform canvas, SquadCommander commander, CampfireDefenseSettings defense)
        {
            GameObject go = Go("SquadHUD", canvas);
            CanvasGroup window = Window("SquadWindow", go.transform);
            RectTransform content = Ui("Content", window.transform, 600f, 400f);
            GameObject template = Ui("CardTemplate", content, 280f, 90f).gameObject;
            RectTransform fill = Image("HealthFill", template.transform).rectTransform;
            var card = Add<SquadSelectionCard>(template, ("portrait", Image("Portrait", template.transform)),
                ("nameText", Text("NameText", template.transform)), ("healthText", Text("HealthText", template.transform)),
                ("stateText", Text("StateText", template.transform)), ("healthFill", fill),
                ("stateIcon", Image("StateIcon", template.transform)), ("waitingIcon", Sprite("WaitingIcon")),
                ("movingIcon", Sprite("MovingIcon")), ("combatIcon", Sprite("CombatIcon")), ("stepSettings", defense));
            template.SetActive(false);
            RectTransform layer = Ui("SelectionLayer", canvas, Screen.width, Screen.height);
            Image frame = Image("SelectionFrame", layer);
            frame.raycastTarget = false;
            frame.gameObject.SetActive(false);
            Add<SquadSelectionHUD>(go, ("commander", commander), ("window", window), ("content", content),
                ("cardTemplate", card), ("selectionFrame", frame.rectTransform), ("canvas", canvas.GetComponent<Canvas>()));
        }

        private static BuildingRequirement Requirement(BuildingRequirement.RequirementType type, CampfireUpgrades campfire = null,
            int level = 2, BuildingSlot requiredSlot = null)
        {
            var requirement = new BuildingRequirement();
            Set(requirement, ("type", type), ("minimumCampfireLevel", level), ("campfire", campfire), ("requiredSlot", requiredSlot));
            return requirement;
        }

        /// <summary>
        /// A building plot: its marker with a flat selection collider, and the point the building
        /// stands on (the fire itself for the walls, which ring it).
        /// </summary>
        private static BuildingSlot Slot(string name, Vector3 position, string displayName, BuildingDefinition definition,
            CampfireUpgrades campfire, Material locked, Material unlocked, bool aroundFire, params BuildingRequirement[] requirements)
        {
            GameObject slot = Go(name);
            slot.transform.position = position;
            Transform spawnPoint = slot.transform;
            if (aroundFire)
            {
                spawnPoint = Go("SpawnPoint", slot.transform).transform;
                spawnPoint.position = campfire.transform.position;
            }

            // The plate always shows whether the plot is open; a tap on a locked one is swallowed.
            MeshRenderer plate = Mesh("Plate", slot.transform, locked);
            Box(plate.gameObject, new Vector3(3.4f, 0.02f, 3.4f), new Vector3(0f, 0.01f, 0f));
            MeshRenderer marker = Mesh("Marker", slot.transform, unlocked);
            BoxCollider selection = Box(marker.gameObject, new Vector3(3f, 0.04f, 3f), new Vector3(0f, 0.02f, 0f));
            return Add<BuildingSlot>(slot, ("displayName", displayName), ("definition", definition),
                ("requirements", new List<BuildingRequirement>(requirements)), ("campfire", campfire), ("spawnPoint", spawnPoint),
                ("emptyMarker", marker.gameObject), ("selectionCollider", selection), ("markerRenderers", new Renderer[] { plate, marker }),
                ("lockedMaterial", locked), ("unlockedMaterial", unlocked));
        }

        /// <summary>The campfire, construction and recruitment panel, with the ash balance beside it.</summary>
        private static CampfireUpgradePanel BuildingPanel(Transform canvas, CurrencyWallet wallet, DebugCurrencyGrant grant)
        {
            GameObject go = Go("BuildingPanel", canvas);
            TMP_Text balance = Text("BalanceText", go.transform);
            TMP_Text grantHint = Text("GrantHintText", go.transform);
            CanvasGroup window = Window("BuildingWindow", go.transform);
            Transform w = window.transform;
            Image backdrop = Image("Backdrop", w);
            var recruitButtons = new[] { Button("RecruitType1Button", w, ""), Button("RecruitType2Button", w, "") };
            var recruitLabels = new[] { recruitButtons[0].GetComponentInChildren<TMP_Text>(true), recruitButtons[1].GetComponentInChildren<TMP_Text>(true) };
            Button barracksUpgrade = Button("BarracksUpgradeButton", w, "");
            Button upgrade = Button("UpgradeButton", w, "");
            return Add<CampfireUpgradePanel>(go,
                ("selectionIcon", Image("SelectionIcon", w)), ("actionIcon", Image("ActionIcon", w)), ("costIcon", Image("CostIcon", w)),
                ("campfireIcon", Sprite("CampfireIcon")), ("upgradeIcon", Sprite("UpgradeIcon")), ("recruitIcon", Sprite("RecruitIcon")),
                ("wallet", wallet), ("currencyGrant", grant), ("window", window), ("cameraPassThroughBackdrop", backdrop),
                ("balanceText", balance), ("grantHintText", grantHint),
                ("sectionLabelText", Text("SectionLabel", w)), ("titleText", Text("TitleText", w)),
                ("panelBalanceText", Text("PanelBalanceText", w)), ("upgradeTitleText", Text("UpgradeTitleText", w)),
                ("descriptionText", Text("DescriptionText", w)), ("statsText", Text("StatsText", w)),
                ("costText", Text("CostText", w)), ("statusText", Text("PanelStatusText", w)),
                ("recruitTypeButtons", recruitButtons), ("recruitTypeLabels", recruitLabels),
                ("barracksUpgradeButton", barracksUpgrade), ("barracksUpgradeLabel", barracksUpgrade.GetComponentInChildren<TMP_Text>(true)),
                ("barracksUpgradeHint", Text("BarracksUpgradeHint", w)),
                ("upgradeButton", upgrade), ("upgradeButtonText", upgrade.GetComponentInChildren<TMP_Text>(true)),
                ("closeButton", Button("CloseButton", w, "Закрыть")));
        }
    }
}
