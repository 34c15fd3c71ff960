/*
 * Builds the game scene's prefabs in code: each root comes from Prefab, its parts from Go, Mesh
 * and Box, and its components from Add with named fields. Rig and HealthBar are shared builders:
 * soldiers, enemies and the tower reuse the same 17-bone skeleton, and every building and actor
 * gets a segmented bar that reads whichever source field its caller names. Walls places the
 * sections of a palisade ring with gaps for gates. The other builders each assemble one building,
 * actor or model and return either its root or its main component for the scene to wire further.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using static TheLastFort.Player.Scenes.SceneKit;

namespace TheLastFort.Player.Scenes
{
    /// <summary>The prefabs the game scene instantiates, built in code; none of them belongs to a scene.</summary>
    public static class GamePrefabs
    {
        public const int GroundLayer = 8;
        /// <summary>
        /// Each wall section sits this far from the ring's centre. The perimeter health bar is also
        /// offset by it.
        /// </summary>
        public const float WallRadius = 9f;
        /// <summary>
        /// The ring has 32 slots, and every eighth slot is left open as a gate: slots 0, 8, 16 and
        /// 24 stay empty, leaving 28 sections 11.25° apart.
        /// </summary>
        public const int WallSlots = 32;

        public static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            Engine.MakePrefab(go);
            return go;
        }

        public static Material Material(string name, Color color)
        {
            // The colour is set on the material itself, not in a property block, so Look shows
            // only this material's name.
            var material = new Material(Shader.Find("Standard")) { name = name };
            material.SetColor(Shader.PropertyToID("_Color"), color);
            return material;
        }

        /// <summary>A visible part: a renderer with its material.</summary>
        public static MeshRenderer Mesh(string name, Transform parent, Material material, Vector3 position = default)
        {
            GameObject go = Go(name, parent);
            go.transform.localPosition = position;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            return renderer;
        }

        /// <summary>
        /// The 17-bone rig under a "Rig" child: modelRoot > hips > {spine > chest > {head, arms},
        /// thighs > shins > feet}.
        /// </summary>
        public static SkeletonAnimation Rig(Transform parent, out Transform rightHand)
        {
            GameObject rig = Go("Rig", parent);
            // Creates each bone as a child of the bone given, at a local offset from it.
            Transform Bone(string name, Transform at, float x, float y, float z)
            {
                Transform bone = Go(name, at).transform;
                bone.localPosition = new Vector3(x, y, z);
                return bone;
            }

            // Heights add up along the chain: the hips are at 0.95, and each foot sits 0.95 − 0.05
            // − 0.42 − 0.42 = 0.06 above the model root.
            Transform model = Bone("Model", rig.transform, 0f, 0f, 0f);
            Transform hips = Bone("Hips", model, 0f, 0.95f, 0f);
            Transform spine = Bone("Spine", hips, 0f, 0.2f, 0f);
            Transform chest = Bone("Chest", spine, 0f, 0.25f, 0f);
            Transform head = Bone("Head", chest, 0f, 0.3f, 0f);
            Transform leftArm = Bone("LeftArm", chest, -0.2f, 0.2f, 0f);
            Transform leftForearm = Bone("LeftForearm", leftArm, 0f, -0.28f, 0f);
            Transform leftHand = Bone("LeftHand", leftForearm, 0f, -0.25f, 0f);
            Transform rightArm = Bone("RightArm", chest, 0.2f, 0.2f, 0f);
            Transform rightForearm = Bone("RightForearm", rightArm, 0f, -0.28f, 0f);
            // The right hand is handed back so callers can hang an ArrowSpawn under it.
            rightHand = Bone("RightHand", rightForearm, 0f, -0.25f, 0f);
            Transform leftThigh = Bone("LeftThigh", hips, -0.1f, -0.05f, 0f);
            Transform leftShin = Bone("LeftShin", leftThigh, 0f, -0.42f, 0f);
            Transform leftFoot = Bone("LeftFoot", leftShin, 0f, -0.42f, 0f);
            Transform rightThigh = Bone("RightThigh", hips, 0.1f, -0.05f, 0f);
            Transform rightShin = Bone("RightShin", rightThigh, 0f, -0.42f, 0f);
            Transform rightFoot = Bone("RightFoot", rightShin, 0f, -0.42f, 0f);
            return Add<SkeletonAnimation>(rig,
                ("modelRoot", model), ("hips", hips), ("spine", spine), ("chest", chest), ("head", head),
                ("leftArm", leftArm), ("leftForearm", leftForearm), ("leftHand", leftHand),
                ("rightArm", rightArm), ("rightForearm", rightForearm), ("rightHand", rightHand),
                ("leftThigh", leftThigh), ("leftShin", leftShin), ("leftFoot", leftFoot),
                ("rightThigh", rightThigh), ("rightShin", rightShin), ("rightFoot", rightFoot));
        }

        /// <summary>A segmented bar on a world-space canvas (no raycaster), fed by one health source.</summary>
        public static SegmentedHealthBar HealthBar(Transform parent, CampfireDefenseSettings defense, string sourceField, Object source, int segmentCount = 10)
        {
            GameObject go = Go("HealthBar", parent);
            RectTransform bar = Ui("Bar", go.transform, 1.2f, 0.12f);
            var canvas = bar.gameObject.AddComponent<Canvas>();
            // The canvas is world space and gets no raycaster, and each segment has raycastTarget
            // off, so the bars never catch clicks.
            canvas.renderMode = RenderMode.WorldSpace;
            var segments = new Image[segmentCount];
            for (int i = 0; i < segmentCount; i++)
            {
                segments[i] = Image("Segment" + i, bar);
                segments[i].raycastTarget = false;
            }

            // sourceField is the field the bar reads from: "health" for actors and buildings,
            // "perimeter" for the walls and "squad" for a squad.
            return Add<SegmentedHealthBar>(go, (sourceField, source), ("stepSettings", defense), ("barCanvas", canvas), ("segments", segments));
        }

        public static ArrowProjectile Arrow()
        {
            GameObject arrow = Prefab("Arrow");
            Mesh("Shaft", arrow.transform, Material("Arrow", new Color(0.55f, 0.4f, 0.25f)));
            return arrow.AddComponent<ArrowProjectile>();
        }

        public static BoxCollider Box(GameObject go, Vector3 size, Vector3 center)
        {
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.center = center;
            return box;
        }

        /// <summary>The wall ring around the fire: sections on a circle, with a gate on each side.</summary>
        public static GameObject Walls(BuildingLevelConfiguration levels, CampfireDefenseSettings defense)
        {
            GameObject root = Prefab("Walls");
            Material wood = Material("Palisade", new Color(0.45f, 0.32f, 0.2f));
            Material stone = Material("StoneWall", new Color(0.5f, 0.5f, 0.52f));
            var sections = new List<WallSection>();
            for (int i = 0; i < WallSlots; i++)
            {
                // Slots at 0°, 90°, 180° and 270° are skipped, leaving four gates.
                if (i % 8 == 0) continue;
                float angle = i * 360f / WallSlots;
                GameObject section = Go("Section_" + i, root.transform);
                // Rotating (0, 0, 9) about the vertical axis places slot 4, at 45°, at about
                // (6.36, 0, 6.36).
                section.transform.localPosition = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, WallRadius);
                section.transform.localRotation = Quaternion.Euler(0f, angle, 0f);
                var health = section.AddComponent<Health>();
                // The box is 1.8 wide, 2.2 tall and 0.45 deep. Its centre is raised by half the
                // height, so its base sits at the section's origin.
                BoxCollider box = Box(section, new Vector3(1.8f, 2.2f, 0.45f), new Vector3(0f, 1.1f, 0f));
                // The level visuals are in order: palisade first, then stone.
                var levelVisuals = new[] { Mesh("Palisade", section.transform, wood).gameObject, Mesh("Stone", section.transform, stone).gameObject };
                GameObject rubble = Mesh("Rubble", section.transform, wood).gameObject;
                // Rubble starts hidden.
                rubble.SetActive(false);
                Transform anchor = Go("HealthBarAnchor", section.transform).transform;
                sections.Add(Add<WallSection>(section, ("health", health), ("solidCollider", box),
                    ("levelVisuals", levelVisuals), ("rubble", rubble), ("healthBarAnchor", anchor)));
            }

            var perimeter = Add<WallPerimeter>(root, ("sections", sections.ToArray()));
            Add<BuildingUpgrades>(root, ("configuration", levels), ("perimeter", perimeter));
            // (0, 3.5, −9) lies above slot 16, the gate at 180°.
            HealthBar(root.transform, defense, "perimeter", perimeter).transform.localPosition = new Vector3(0f, 3.5f, -WallRadius);
            return root;
        }

        public static GameObject Barracks(BuildingLevelConfiguration levels, CampfireDefenseSettings defense, RecruitmentDefinition[] recruitments)
        {
            GameObject root = Prefab("Barracks");
            var health = root.AddComponent<Health>();
            // The 3 × 3 × 3 box rests on the root's origin because its centre is raised by 1.5.
            BoxCollider body = Box(root, new Vector3(3f, 3f, 3f), new Vector3(0f, 1.5f, 0f));
            Mesh("House", root.transform, Material("Barracks", new Color(0.5f, 0.35f, 0.25f)));
            Transform spawn = Go("Spawn", root.transform).transform;
            spawn.localPosition = new Vector3(0f, 0f, -2.5f);
            // The spawn point sits 2.5 in front on the −z side and faces outward. The rally point
            // lies further out, at 7.
            spawn.localRotation = Quaternion.Euler(0f, 180f, 0f);
            Transform rally = Go("Rally", root.transform).transform;
            rally.localPosition = new Vector3(0f, 0f, -7f);
            Transform anchor = Go("HealthBarAnchor", root.transform).transform;
            HealthBar(anchor, defense, "health", health);
            Add<BuildingUpgrades>(root, ("configuration", levels), ("health", health), ("bodyCollider", body), ("healthBarAnchor", anchor));
            Add<Barracks>(root, ("recruitments", recruitments), ("spawnPoint", spawn), ("rallyPoint", rally));
            return root;
        }

        public static GameObject Tower(BuildingLevelConfiguration levels, CampfireDefenseSettings defense, ArrowProjectile arrow, SoldierConfiguration archer)
        {
            GameObject root = Prefab("Tower");
            var health = root.AddComponent<Health>();
            BoxCollider body = Box(root, new Vector3(2f, 3f, 2f), new Vector3(0f, 1.5f, 0f));
            Mesh("Frame", root.transform, Material("Tower", new Color(0.45f, 0.35f, 0.25f)));
            Transform mount = Go("ArcherMount", root.transform).transform;
            Transform archerRoot = Go("ArcherRoot", mount).transform;
            // The archer's rig hangs under ArcherRoot on the mount, and its arrows start from its
            // right hand.
            SkeletonAnimation rig = Rig(archerRoot, out Transform hand);
            Transform arrowSpawn = Go("ArrowSpawn", hand).transform;
            Transform anchor = Go("HealthBarAnchor", root.transform).transform;
            HealthBar(anchor, defense, "health", health);
            var shooter = Add<WatchtowerShooter>(root, ("archerMount", mount), ("arrowPrefab", arrow), ("archerRoot", archerRoot),
                ("archerAnimation", rig), ("archerArrowSpawn", arrowSpawn), ("archerConfiguration", archer));
            Add<BuildingUpgrades>(root, ("configuration", levels), ("health", health), ("shooter", shooter),
                ("bodyCollider", body), ("healthBarAnchor", anchor));
            // The tower shares one Health, collider and shooter between BuildingUpgrades and
            // DestructibleBuilding.
            Add<DestructibleBuilding>(root, ("health", health), ("solidCollider", body), ("shooter", shooter));
            GameObject indicator = Go("RangeIndicator", root.transform);
            MeshRenderer area = Mesh("RangeArea", indicator.transform, Material("Range", new Color(1f, 0.85f, 0.4f, 0.3f)));
            // The range area starts hidden. The indicator component is handed the area's
            // transform.
            area.gameObject.SetActive(false);
            Add<WatchtowerRangeIndicator>(indicator, ("shooter", shooter), ("rangeArea", area.transform));
            return root;
        }

        /// <summary>A soldier: health, the unit, its body, a selection ring, the rig, a bar and its sounds.</summary>
        public static SoldierUnit Soldier(string name, SoldierConfiguration configuration, CampfireDefenseSettings defense, ArrowProjectile arrow)
        {
            GameObject root = Prefab(name);
            var health = root.AddComponent<Health>();
            var body = root.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0f, 0.9f, 0f);
            GameObject ring = Mesh("SelectionRing", root.transform, Material("SelectionRing", new Color(1f, 0.85f, 0.3f))).gameObject;
            SkeletonAnimation rig = Rig(root.transform, out Transform hand);
            // Soldiers and enemies get a 5-segment bar placed 2.2 above their root.
            HealthBar(root.transform, defense, "health", health, 5).transform.localPosition = new Vector3(0f, 2.2f, 0f);
            Add<ActorAudio>(root, ("health", health));
            var unit = Add<SoldierUnit>(root, ("health", health), ("skeletonAnimation", rig), ("selectionRing", ring), ("configuration", configuration));
            // Only ranged configurations get an arrow spawn and an arrow prefab. Other soldiers
            // have neither field set here.
            if (configuration.ranged)
                Set(unit, ("arrowSpawn", Go("ArrowSpawn", hand).transform), ("arrowPrefab", arrow));
            return unit;
        }

        /// <summary>A squad: no soldiers inside (the barracks adds them) and its bar on a child.</summary>
        public static SoldierSquad Squad(string name, string displayName, string typeId, SoldierUnit recovery, CampfireDefenseSettings defense)
        {
            GameObject root = Prefab(name);
            // The portrait sprite is named after the squad prefab with "Portrait" appended.
            var squad = Add<SoldierSquad>(root, ("displayName", displayName), ("unitTypeId", typeId),
                ("portrait", Sprite(name + "Portrait")), ("recoveryPrefab", recovery));
            // The squad bar keeps the default position and is renamed SquadBar.
            HealthBar(root.transform, defense, "squad", squad).name = "SquadBar";
            return squad;
        }

        /// <summary>A skeleton of one kind: health, the attacker with its archetype, its body, the rig, a bar and its sounds.</summary>
        public static SkeletonAttacker Enemy(EnemyArchetype archetype, CampfireDefenseSettings defense)
        {
            GameObject root = Prefab("Enemy_" + archetype.kind);
            var health = root.AddComponent<Health>();
            var body = root.AddComponent<CapsuleCollider>();
            body.center = new Vector3(0f, 0.9f, 0f);
            // Enemies have no use for the right hand, so it is discarded.
            SkeletonAnimation rig = Rig(root.transform, out _);
            HealthBar(root.transform, defense, "health", health, 5).transform.localPosition = new Vector3(0f, 2.2f, 0f);
            Add<ActorAudio>(root, ("health", health));
            return Add<SkeletonAttacker>(root, ("health", health), ("skeletonAnimation", rig), ("archetype", archetype));
        }

        /// <summary>The larger fire that an upgrade brings.</summary>
        public static GameObject CampfireModel(string name, Color color)
        {
            GameObject model = Prefab(name);
            // The logs' material takes the same name as the model.
            Mesh("Logs", model.transform, Material(name, color));
            return model;
        }
    }
}
