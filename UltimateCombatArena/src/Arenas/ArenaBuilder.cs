/*
 * Turns an ArenaTemplate into a Unity object tree under one root placed at the given origin. The
 * tree holds a floor slab, four rock walls, four tall invisible barrier colliders, a glow
 * component and one box per template obstacle. Every child uses a local position, so moving the
 * root moves the whole arena, and the template's double sizes are cast to float once per Build.
 * Materials are fetched lazily on the first Build and shared by every later arena. Box falls back
 * to the cube's default material when a material is null.
 */
using UltimateCombatArena.Content;
using UltimateCombatArena.Core.Arenas;
using UnityEngine;

namespace UltimateCombatArena.Arenas
{
    /// <summary>
    /// Builds an arena's scene objects from its template: floor, walls, tall invisible barriers
    /// that only stop character hulls, and the template's box obstacles.
    /// </summary>
    static class ArenaBuilder
    {
        /// <summary>
        /// Addressable keys passed to GameAssets.Load; each is looked up at most once per run.
        /// </summary>
        const string FloorMaterialAddress = "RoR2/Base/Scenes/golemplains/Natural/matGPTerrain.mat";
        const string RockMaterialAddress = "RoR2/Base/Scenes/golemplains/Natural/matGPBoulderHeavyMoss.mat";

        static Material _floor;
        static Material _rock;
        /// <summary>
        /// Set before the loads run, so LoadMaterials tries each address only once, even if a load
        /// yields null.
        /// </summary>
        static bool _materialsLoaded;

        /// <summary>How many barrier colliders have been made so far.</summary>
        public static int BarriersBuilt { get; private set; }

        public static Vector3 ToUnity(Vec3 v) => new Vector3((float)v.X, (float)v.Y, (float)v.Z);

        public static GameObject Build(ArenaTemplate t, Vector3 origin, string name)
        {
            LoadMaterials();
            var root = new GameObject(name);
            root.transform.position = origin;
            var floorThickness = (float)t.FloorThickness;
            var wallThickness = (float)t.WallThickness;
            var sizeX = (float)t.SizeX;
            var sizeZ = (float)t.SizeZ;
            var wallHeight = (float)t.WallHeight;

            // The floor spans the interior plus both wall thicknesses, and its top face sits at
            // the root's height (y = 0); e.g. an 80 x 80 interior with 2 m walls gets an 84 x 84
            // slab.
            Box(root, "Floor", new Vector3(0f, -floorThickness / 2f, 0f),
                new Vector3(sizeX + 2f * wallThickness, floorThickness, sizeZ + 2f * wallThickness), _floor);
            // North and south walls span the full outer width, corners included, while east and
            // west walls span only sizeZ, so the four meet without overlapping; each inner face
            // lies exactly on the interior edge and each bottom rests at y = 0.
            Box(root, "WallN", new Vector3(0f, wallHeight / 2f, sizeZ / 2f + wallThickness / 2f),
                new Vector3(sizeX + 2f * wallThickness, wallHeight, wallThickness), _rock);
            Box(root, "WallS", new Vector3(0f, wallHeight / 2f, -sizeZ / 2f - wallThickness / 2f),
                new Vector3(sizeX + 2f * wallThickness, wallHeight, wallThickness), _rock);
            Box(root, "WallE", new Vector3(sizeX / 2f + wallThickness / 2f, wallHeight / 2f, 0f),
                new Vector3(wallThickness, wallHeight, sizeZ), _rock);
            Box(root, "WallW", new Vector3(-sizeX / 2f - wallThickness / 2f, wallHeight / 2f, 0f),
                new Vector3(wallThickness, wallHeight, sizeZ), _rock);

            // The barriers sit outside the interior like the walls and use the same corner scheme,
            // but they are 300 m tall and 10 m thick whatever the template's wall height.
            const float barrierHeight = 300f;
            const float barrierThickness = 10f;
            Barrier(root, "BarrierN", new Vector3(0f, barrierHeight / 2f, sizeZ / 2f + barrierThickness / 2f),
                new Vector3(sizeX + 2f * barrierThickness, barrierHeight, barrierThickness));
            Barrier(root, "BarrierS", new Vector3(0f, barrierHeight / 2f, -sizeZ / 2f - barrierThickness / 2f),
                new Vector3(sizeX + 2f * barrierThickness, barrierHeight, barrierThickness));
            Barrier(root, "BarrierE", new Vector3(sizeX / 2f + barrierThickness / 2f, barrierHeight / 2f, 0f),
                new Vector3(barrierThickness, barrierHeight, sizeZ));
            Barrier(root, "BarrierW", new Vector3(-sizeX / 2f - barrierThickness / 2f, barrierHeight / 2f, 0f),
                new Vector3(barrierThickness, barrierHeight, sizeZ));

            // The glow gets the interior size and wall height, not the outer size.
            root.AddComponent<ArenaBarrierGlow>().Init(sizeX, sizeZ, wallHeight, GlowColor(t));

            var index = 0;
            // Obstacle centres are template-local X/Z, and each box rests on the floor because its
            // centre is raised by half its height; names run Obstacle0, Obstacle1 and so on.
            foreach (var obstacle in t.Obstacles)
                Box(root, "Obstacle" + index++,
                    new Vector3((float)obstacle.CenterX, (float)obstacle.Height / 2f, (float)obstacle.CenterZ),
                    new Vector3((float)obstacle.SizeX, (float)obstacle.Height, (float)obstacle.SizeZ), _rock);
            return root;
        }

        static void Barrier(GameObject parent, string name, Vector3 localCenter, Vector3 size)
        {
            // The barrier is on RoR2's collideWithCharacterHullOnly layer and gets only a
            // BoxCollider, with no mesh or renderer, so nothing of it is drawn.
            var barrier = new GameObject(name) { layer = RoR2.LayerIndex.collideWithCharacterHullOnly.intVal };
            barrier.transform.SetParent(parent.transform, false);
            barrier.transform.localPosition = localCenter;
            barrier.AddComponent<BoxCollider>().size = size;
            BarriersBuilt++;
        }

        static Color GlowColor(ArenaTemplate t)
        {
            // The hub key must match exactly, while PvP templates match by an ordinal "pvp."
            // prefix; every other key gets the cyan default. A null Key throws at StartsWith.
            if (t.Key == "hub.standard") return new Color(1f, 0.78f, 0.32f);
            if (t.Key.StartsWith("pvp.", System.StringComparison.Ordinal)) return new Color(1f, 0.36f, 0.3f);
            return new Color(0.36f, 0.86f, 1f);
        }

        static void Box(GameObject parent, string name, Vector3 localCenter, Vector3 size, Material material)
        {
            // CreatePrimitive gives a unit cube with a BoxCollider, so localScale sets the real
            // size in metres, and the world layer makes the box solid for characters.
            var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = name;
            box.layer = RoR2.LayerIndex.world.intVal;
            box.transform.SetParent(parent.transform, false);
            box.transform.localPosition = localCenter;
            box.transform.localScale = size;
            if (material != null)
                box.GetComponent<MeshRenderer>().sharedMaterial = material;
        }

        static void LoadMaterials()
        {
            if (_materialsLoaded) return;
            _materialsLoaded = true;
            _floor = TryLoad(FloorMaterialAddress);
            _rock = TryLoad(RockMaterialAddress);
        }

        static Material TryLoad(string address) => GameAssets.Load<Material>(address);

        public static void DestroyAll(GameObject root) => Object.Destroy(root);
    }
}
