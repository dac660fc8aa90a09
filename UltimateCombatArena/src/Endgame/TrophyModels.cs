/*
 * Assembles a trophy as a tree of child GameObjects under one root: Build creates the root, hands
 * it to Cup or Relic to add meshes, lights and effects, then adds a TrophySpin so the whole piece
 * turns. Cup and Relic share the Part and Glow helpers; each helper makes one child with a mesh
 * filter and a renderer, and Glow parts get an unshadowed glow material tinted per part. Cup picks
 * its metal, tint and glow colour from the award, and copies the metal through Tinted only when a
 * tint applies. The relic's orbit rings carry their own TrophySpin, so they turn inside the root's
 * rotation.
 */
using UltimateCombatArena.Core.Visuals;
using UnityEngine;

namespace UltimateCombatArena.Endgame
{
    /// <summary>
    /// Trophy geometry. The regular awards are a chalice on a dark base, on iron for the joke cup and
    /// tinted gold for the others; the relic stands on a plinth with a spiked crown, a glowing heart,
    /// two orbiting rings and drifting sparks. Every trophy turns slowly as a whole.
    /// </summary>
    internal static class TrophyModels
    {
        public static GameObject Build(TrophyArt art, Transform parent, float scale = 1f)
        {
            // The name ends with the enum's text, for example UCA_Trophy_Champion, so each trophy can
            // be told apart in the hierarchy.
            GameObject root = new GameObject("UCA_Trophy_" + art);
            // Passing false keeps the new root's local values as they are, so the trophy sits at
            // the parent's origin instead of keeping a world placement.
            root.transform.SetParent(parent, false);
            // The scale is uniform and applies to every child, so all part offsets below are in
            // units of a trophy at scale 1.
            root.transform.localScale = Vector3.one * scale;
            // Relic takes no art value, because it has only one look.
            if (art == TrophyArt.Champion) Relic(root.transform); else Cup(root.transform, art);
            // This is added last, at its default speed, so every part built above turns with the
            // root about its up axis.
            root.AddComponent<TrophySpin>();
            return root;
        }

        private static void Cup(Transform t, TrophyArt art)
        {
            // Metal: joke iron, the others gold; the tint shifts its colour per award.
            Material metal = art == TrophyArt.Joke ? DungeonMaterials.Iron : DungeonMaterials.Gold;
            // Bonus gets a warm orange tint and Joke a pale green one. Every other award
            // keeps white, which Tinted treats as no tint, so it returns the shared metal itself.
            Color tint = art == TrophyArt.Bonus ? new Color(1f, 0.62f, 0.42f)
                       : art == TrophyArt.Joke ? new Color(0.75f, 0.85f, 0.6f)
                       : Color.white;
            Material cupMetal = Tinted(metal, tint);
            // Bonus glows violet, Main light blue and the rest orange. This colour feeds the
            // engraving, the crystal and the light.
            Color glow = art == TrophyArt.Bonus ? new Color(0.78f, 0.55f, 1f)
                       : art == TrophyArt.Main ? new Color(0.45f, 0.85f, 1f)
                       : new Color(1f, 0.6f, 0.25f);

            // Dark two-tier base with a lip, so the cup reads against any backdrop.
            Part(t, "Base", MeshKit.Lathe(new[] { new Vector2(0f, 0f), new Vector2(0.34f, 0f),
                new Vector2(0.34f, 0.09f), new Vector2(0.27f, 0.13f), new Vector2(0.27f, 0.2f), new Vector2(0f, 0.2f) }),
                DungeonMaterials.Dark);

            // Chalice: a wine-cup silhouette — splayed bowl, pinched waist, flaring stand.
            Vector2[] profile =
            {
                new Vector2(0f, 0.2f), new Vector2(0.17f, 0.2f), new Vector2(0.08f, 0.26f),
                new Vector2(0.06f, 0.42f), new Vector2(0.13f, 0.46f), new Vector2(0.07f, 0.5f),
                new Vector2(0.14f, 0.57f), new Vector2(0.27f, 0.68f), new Vector2(0.33f, 0.84f),
                new Vector2(0.35f, 0.95f), new Vector2(0.31f, 0.95f), new Vector2(0.28f, 0.85f),
                new Vector2(0.2f, 0.72f), new Vector2(0f, 0.68f),
            };
            // Index 9 is the bowl's outer rim point at (0.35, 0.95). Joke moves it to (0.37,
            // 0.9), which is wider and lower than the inner rim at (0.31, 0.95).
            if (art == TrophyArt.Joke) profile[9] = new Vector2(0.37f, 0.9f); // joke: flared lip
            // The chalice profile starts at height 0.2, the top of the base profile, so the two
            // meet without a gap.
            Part(t, "Cup", MeshKit.Lathe(profile, 28, 1.5f, "UCA_Lathe"), cupMetal);

            // Loop handles, mirrored either side, when the art carries them.
            if (art != TrophyArt.Joke)
                foreach (float side in new[] { -1f, 1f })
                    for (int i = 0; i < 5; i++)
                    {
                        // The five segments spread evenly from -70 to 70 degrees: -70, -35, 0, 35
                        // and 70.
                        float a = Mathf.Lerp(-70f, 70f, i / 4f) * Mathf.Deg2Rad;
                        GameObject seg = new GameObject("Handle");
                        seg.transform.SetParent(t, false);
                        // Each segment lies on an arc centred 0.34 out and 0.74 high. At 0 degrees
                        // a segment sits 0.46 out at height 0.74; at ±70 degrees it sits about
                        // 0.38 out at 0.74 ± 0.12. This makes the loop bulge away from the bowl.
                        seg.transform.localPosition = new Vector3(side * (0.34f + 0.12f * Mathf.Cos(a)),
                            0.74f + 0.13f * Mathf.Sin(a), 0f);
                        // Each box turns by its own arc angle, mirrored by side, so it follows the
                        // curve on both handles.
                        seg.transform.localRotation = Quaternion.Euler(0f, 0f, side * (a * Mathf.Rad2Deg));
                        seg.AddComponent<MeshFilter>().sharedMesh = MeshKit.Box(new Vector3(0.05f, 0.07f, 0.06f), 0.25f);
                        // Handles use the cup's material, so they carry the same metal and tint.
                        seg.AddComponent<MeshRenderer>().sharedMaterial = cupMetal;
                    }

            // Glowing band: an engraved ring where the award colour lives.
            Glow(t, "Engraving", MeshKit.Lathe(new[]
            {
                new Vector2(0.315f, 0.78f), new Vector2(0.335f, 0.8f),
                new Vector2(0.34f, 0.83f), new Vector2(0.32f, 0.83f),
            }, 28, 0.5f, "UCA_Lathe"), new Color(glow.r, glow.g, glow.b, 0.85f));

            // Floating crystal inside the bowl, lit in the award colour.
            Glow(t, "Crystal", MeshKit.Crystal(0.1f, 0.38f, 6), new Color(glow.r, glow.g, glow.b, 0.95f),
                new Vector3(0f, 0.66f, 0f));
            // The point light sits just above the rim at height 0.9 and casts the award colour
            // within a range of 4.
            Light light = new GameObject("Light").AddComponent<Light>();
            light.transform.SetParent(t, false);
            light.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            light.type = LightType.Point;
            light.color = glow;
            light.range = 4f;
            light.intensity = 2.5f;
        }

        private static void Relic(Transform t)
        {
            // Relic metal is gold on a dark plinth; the heart crystal is amber.
            Material gold = DungeonMaterials.Gold;

            // The plinth is wider than the cup's base (radius 0.55 against 0.34), and its top is
            // also at height 0.2.
            Part(t, "Plinth", MeshKit.Lathe(new[]
            {
                new Vector2(0f, 0f), new Vector2(0.55f, 0f), new Vector2(0.55f, 0.12f),
                new Vector2(0.42f, 0.2f), new Vector2(0f, 0.2f),
            }), DungeonMaterials.Dark);

            // The crown is a ring between radius 0.36 and 0.46, rising from the plinth top at 0.2
            // to 0.42. Its last point repeats the first, which closes the outline.
            Part(t, "Crown", MeshKit.Lathe(new[]
            {
                new Vector2(0.38f, 0.2f), new Vector2(0.46f, 0.32f), new Vector2(0.46f, 0.42f),
                new Vector2(0.4f, 0.42f), new Vector2(0.36f, 0.3f), new Vector2(0.38f, 0.2f),
            }, 32, 0.5f, "UCA_Lathe"), gold);

            for (int i = 0; i < 7; i++)
            {
                // The seven spikes are spaced 360/7 degrees apart, about 51.4 degrees.
                float a = i * 360f / 7f;
                GameObject spike = new GameObject("Spike");
                spike.transform.SetParent(t, false);
                // The offset is turned by the same angle, so each spike stands 0.42 from the axis
                // at height 0.4, on the crown's rim.
                spike.transform.localPosition = Quaternion.Euler(0f, a, 0f) * new Vector3(0f, 0.4f, 0.42f);
                // The matching yaw keeps each spike's orientation tied to its place around the
                // ring, and the -12 pitch tilts all spikes alike.
                spike.transform.localRotation = Quaternion.Euler(-12f, a, 0f);
                // Even and odd indices alternate two spike sizes, 0.55 and 0.38. Because seven is
                // odd, spikes 6 and 0 both take the larger size and stand side by side.
                spike.AddComponent<MeshFilter>().sharedMesh = MeshKit.Frustum(0.07f, 0.005f, i % 2 == 0 ? 0.55f : 0.38f, 8);
                spike.AddComponent<MeshRenderer>().sharedMaterial = gold;
            }

            // The amber heart sits at height 0.38, inside the crown ring.
            Glow(t, "Heart", MeshKit.Crystal(0.24f, 0.95f, 8), new Color(1f, 0.72f, 0.28f, 0.95f), new Vector3(0f, 0.38f, 0f));

            for (int i = 0; i < 2; i++)
            {
                GameObject ring = new GameObject("Orbit");
                ring.transform.SetParent(t, false);
                ring.transform.localPosition = new Vector3(0f, 0.82f, 0f);
                // Ring 0 tilts 70 degrees about X. Ring 1 tilts -60 degrees and is yawed 50
                // degrees, so the two ring planes cross instead of lying parallel.
                ring.transform.localRotation = Quaternion.Euler(i == 0 ? 70 : -60, i * 50, 0f);
                // Each ring is a thin band 0.04 across, between radius 0.66 and 0.7. Its last
                // point repeats the first to close it.
                ring.AddComponent<MeshFilter>().sharedMesh = MeshKit.Lathe(new[]
                {
                    new Vector2(0.7f, -0.02f), new Vector2(0.7f, 0.02f),
                    new Vector2(0.66f, 0.02f), new Vector2(0.66f, -0.02f), new Vector2(0.7f, -0.02f),
                }, 48, 0.5f, "UCA_Lathe");
                ring.AddComponent<MeshRenderer>().sharedMaterial = gold;
                // Each ring spins about its own tilted up axis, at 60 and -45 degrees per second
                // in opposite directions. Because the rings are children of the root, this adds to
                // the root's turn.
                ring.AddComponent<TrophySpin>().Speed = i == 0 ? 60f : -45f;
            }

            // The relic's light reaches further and shines brighter than a cup's: range 9 and
            // intensity 5, against 4 and 2.5.
            Light light = new GameObject("Light").AddComponent<Light>();
            light.transform.SetParent(t, false);
            light.transform.localPosition = new Vector3(0f, 1f, 0f);
            light.type = LightType.Point;
            light.color = new Color(1f, 0.75f, 0.35f);
            light.range = 9f;
            light.intensity = 5f;

            // Sparks drifting around the relic, when the particle material is available.
            Material spark = DungeonMaterials.ParticleGlow();
            // This is Unity's object test. Without a particle material the relic is built without
            // sparks.
            if (spark)
            {
                GameObject fx = new GameObject("Sparks");
                fx.transform.SetParent(t, false);
                fx.transform.localPosition = new Vector3(0f, 0.8f, 0f);
                ParticleSystem ps = fx.AddComponent<ParticleSystem>();
                var m = ps.main;
                // At 30 sparks per second, each living 1.6 seconds, about 48 are alive at once,
                // which stays under the cap of 80.
                m.startLifetime = 1.6f;
                m.startSpeed = 0.5f;
                m.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.14f);
                m.startColor = new Color(1f, 0.82f, 0.4f, 0.9f);
                // World space leaves each spark where it was emitted while the relic turns, so the
                // sparks trail behind instead of rotating with it.
                m.simulationSpace = ParticleSystemSimulationSpace.World;
                m.maxParticles = 80;
                var emission = ps.emission; emission.rateOverTime = 30f;
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.6f;
                // Adding a ParticleSystem also adds its ParticleSystemRenderer, so GetComponent
                // finds one here.
                fx.GetComponent<ParticleSystemRenderer>().sharedMaterial = spark;
            }
        }

        private static void Part(Transform t, string name, Mesh mesh, Material material)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(t, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            // When the material is missing, the part is still created, but its renderer gets no
            // material.
            if (material) r.sharedMaterial = material;
        }

        /// <summary>
        /// A glowing part of the trophy: the glow material over the plain white texture, without
        /// shadows, tinted with the given colour.
        /// </summary>
        private static void Glow(Transform t, string name, Mesh mesh, Color color, Vector3 position = default)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(t, false);
            // The position defaults to the parent's origin when none is given.
            go.transform.localPosition = position;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = DungeonMaterials.Glow(Texture2D.whiteTexture);
            // Glow parts cast no shadows.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Each part's colour goes through its own new MaterialPropertyBlock.
            DungeonMaterials.Tint(r, color, new MaterialPropertyBlock());
        }

        /// <summary>
        /// A tinted copy of a metal material, so the shared material stays untouched. A missing
        /// material or a white tint returns the source as it is.
        /// </summary>
        private static Material Tinted(Material source, Color tint)
        {
            // Unity's object test also treats a destroyed material as missing.
            if (!source || tint == Color.white) return source;
            // The copy constructor leaves the source material unchanged, so other users of the
            // shared metal keep its colour.
            Material copy = new Material(source);
            copy.name = source.name + "_UCA";
            // A material without a _Color property still comes back as a copy, just untinted.
            if (copy.HasProperty("_Color")) copy.color = tint;
            return copy;
        }
    }

    /// <summary>Slow rotation about the object's own up axis.</summary>
    internal sealed class TrophySpin : MonoBehaviour
    {
        /// <summary>
        /// The speed is in degrees per second, and a negative value turns the other way.
        /// </summary>
        public float Speed = 40f;

        /// <summary>
        /// Time.deltaTime keeps the rate independent of frame rate. Space.Self turns the object
        /// about its own up axis, so a tilted ring spins within its own plane.
        /// </summary>
        private void Update() => transform.Rotate(0f, Speed * Time.deltaTime, 0f, Space.Self);
    }
}
