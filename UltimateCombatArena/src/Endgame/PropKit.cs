/*
 * Makes the scene objects the ceremony hall and the hub stand are assembled from: empty groups,
 * boxes, bare box colliders, turned meshes, glowing meshes, textured decals and point lights.
 * Each one is a new GameObject parented to the given transform with its local values kept, named
 * as asked and placed in the parent's local space. Stone and metal parts draw with the material
 * passed in, or a plain stand-in when it failed to load; glows and decals draw with a copy of the
 * shared glow material, tinted per renderer and casting no shadows. Every part that collides sits
 * on the game's world layer, so characters stand on it and shots stop at it.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltimateCombatArena.Endgame
{
    /// <summary>
    /// Scene-object factory for the procedural scenery; see DungeonBuilder and HubStand for the
    /// callers. It keeps no state beyond the shared stand-in material.
    /// </summary>
    internal static class PropKit
    {
        /// <summary>
        /// Texture repeats per metre on block faces, the same density every caller of
        /// MeshKit.Box uses.
        /// </summary>
        private const float BlockTiling = 0.25f;

        private static Material _fallback;

        /// <summary>An empty object that only carries a transform for the parts under it.</summary>
        public static Transform Group(Transform parent, string name, Vector3 localPosition = default)
        {
            return Create(parent, name, localPosition, Quaternion.identity).transform;
        }

        /// <summary>
        /// A box of the given size centred on <paramref name="center"/> and turned by
        /// <paramref name="yaw"/> degrees about the parent's up axis. The mesh is built at full
        /// size and the object keeps a unit scale, so parts placed under it are in metres. With
        /// <paramref name="collider"/> it gets a box collider of the same size.
        /// </summary>
        public static GameObject Block(Transform parent, string name, Vector3 center, Vector3 size, Material material,
            float yaw = 0f, bool collider = false)
        {
            var go = Create(parent, name, center, Quaternion.Euler(0f, yaw, 0f));
            go.AddComponent<MeshFilter>().sharedMesh = MeshKit.Box(size, BlockTiling);
            go.AddComponent<MeshRenderer>().sharedMaterial = Mat(material);
            if (collider)
            {
                Solid(go).AddComponent<BoxCollider>().size = size;
            }
            return go;
        }

        /// <summary>An invisible box collider, for solid ground or walls under shapes that have none.</summary>
        public static void Collider(Transform parent, string name, Vector3 center, Vector3 size, float yaw = 0f)
        {
            var go = Create(parent, name, center, Quaternion.Euler(0f, yaw, 0f));
            Solid(go).AddComponent<BoxCollider>().size = size;
        }

        /// <summary>
        /// A mesh, usually turned on a lathe, with its origin at <paramref name="position"/>. With
        /// <paramref name="collider"/> it gets a convex mesh collider; callers that need the
        /// surface itself, like an arch's opening or the vault, switch convex off afterwards.
        /// </summary>
        public static GameObject Turned(Transform parent, string name, Mesh mesh, Material material,
            Vector3 position, bool collider = false)
        {
            var go = Create(parent, name, position, Quaternion.identity);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = Mat(material);
            if (collider)
            {
                var meshCollider = Solid(go).AddComponent<MeshCollider>();
                meshCollider.sharedMesh = mesh;
                meshCollider.convex = true;
            }
            return go;
        }

        /// <summary>
        /// A mesh drawn in the plain glow, tinted <paramref name="color"/> (alpha included)
        /// through its renderer, so the tint can change later without touching the material.
        /// </summary>
        public static Renderer Glowing(Transform parent, string name, Mesh mesh, Color color, Vector3 position)
        {
            return Glow(parent, name, mesh, Texture2D.whiteTexture, color, position, Quaternion.identity);
        }

        /// <summary>
        /// A mesh, usually a flat or upright quad, drawn in the glow with
        /// <paramref name="texture"/> and tinted <paramref name="color"/>; most start at alpha 0
        /// and are faded in later through the renderer.
        /// </summary>
        public static Renderer Decal(Transform parent, string name, Mesh mesh, Texture texture, Color color,
            Vector3 position, Quaternion rotation)
        {
            return Glow(parent, name, mesh, texture, color, position, rotation);
        }

        /// <summary>A point light; callers pass intensity 0 for lights that are raised later.</summary>
        public static Light PointLight(Transform parent, string name, Vector3 position, Color color, float intensity, float range)
        {
            var light = Create(parent, name, position, Quaternion.identity).AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.intensity = intensity;
            light.range = range;
            return light;
        }

        /// <summary>
        /// The material itself while it is alive. A material the game could not load comes back
        /// as one shared plain grey stand-in, so the part is drawn rather than shown in the
        /// engine's error colour; without even the stand-in's shader, null.
        /// </summary>
        public static Material Mat(Material material)
        {
            if (material)
            {
                return material;
            }
            if (!_fallback)
            {
                Shader shader = Shader.Find("Standard");
                if (!shader)
                {
                    return null;
                }
                _fallback = new Material(shader) { name = "UCA_PropFallback", color = new Color(0.32f, 0.3f, 0.28f) };
                Object.DontDestroyOnLoad(_fallback);
            }
            return _fallback;
        }

        private static GameObject Create(Transform parent, string name, Vector3 position, Quaternion rotation)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localRotation = rotation;
            return go;
        }

        /// <summary>Puts the object on the world layer, which characters and shots collide with.</summary>
        private static GameObject Solid(GameObject go)
        {
            go.layer = LayerIndex.world.intVal;
            return go;
        }

        private static Renderer Glow(Transform parent, string name, Mesh mesh, Texture texture, Color color,
            Vector3 position, Quaternion rotation)
        {
            var go = Create(parent, name, position, rotation);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            // A new copy per part, as DungeonMaterials hands out; null when the glow shader is
            // missing, which DungeonMaterials has already warned about.
            renderer.sharedMaterial = DungeonMaterials.Glow(texture);
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            DungeonMaterials.Tint(renderer, color, new MaterialPropertyBlock());
            return renderer;
        }
    }
}
