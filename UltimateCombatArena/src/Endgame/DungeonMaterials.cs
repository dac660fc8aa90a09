/*
 * Supplies every material and texture the ceremony hall draws with. Stone, trim and metal come
 * from the game's assets through Load, which caches each path. Each public property chains two
 * paths with ??, so when one asset is missing a related one is used instead. Glows, tinted copies
 * and drawn textures are built on first use and cached in static fields or dictionaries. They are
 * marked DontDestroyOnLoad so they outlive scene changes, and per-renderer colour is applied later
 * through Tint.
 */
using System.Collections.Generic;
using UltimateCombatArena.Content;
using UltimateCombatArena.Core.Endgame;
using UltimateCombatArena.Core.Visuals;
using UnityEngine;

namespace UltimateCombatArena.Endgame
{
    /// <summary>The dungeon's materials. Stone, ornament and metal are borrowed from
    /// the game's own assets and cached per path. Glowing surfaces are copies of one
    /// shared transparent base, coloured per renderer through a property block.</summary>
    internal static class DungeonMaterials
    {
        private const string Floor = "RoR2/Base/Scenes/dampcave/Natural/Triplanar Terrain Mats/matDCTerrainFloor.mat";
        private const string Walls = "RoR2/Base/Scenes/dampcave/Natural/Triplanar Terrain Mats/matDCTerrainWalls.mat";
        private const string Columns = "RoR2/Base/Scenes/dampcave/Natural/Triplanar Terrain Mats/matDCTerrainGiantColumns.mat";
        private const string BlackStone = "RoR2/Base/Scenes/blackbeach/Natural/matBbTerrain.mat";
        private const string MoonStone = "RoR2/Base/Scenes/moon/Natural/Materials/matMoonTerrain.mat";
        private const string AncientTrim = "RoR2/Base/Common/TrimSheets/GenericRuinsTrims/matTrimSheetAncient.mat";
        private const string GoldTrim = "RoR2/Base/Common/TrimSheets/MetalTrims/matTrimSheetMetalGolden.mat";
        private const string DirtyMetal = "RoR2/Base/Common/TrimSheets/MetalTrims/matTrimsheetMetalDirty.mat";
        private const string PlainMetal = "RoR2/Base/Common/TrimSheets/MetalTrims/matTrimSheetMetalNoEmission.mat";
        private const string GoldStone = "RoR2/Base/Scenes/goldshores/Natural/matGoldshoresTerrain.mat";
        private const string FireMaterial = "RoR2/Base/Characters/Gravekeeper/matArchWispFireStatic.mat";

        /// <summary>
        /// Keyed by asset path and shared by every property below, so after the first load a
        /// property costs one dictionary lookup.
        /// </summary>
        private static readonly Dictionary<string, Material> Loaded = new();

        /// <summary>The floor is damp cave stone and, in the lunar variant, moon stone.</summary>
        public static Material FloorFor(DungeonVariant v)
            => v == DungeonVariant.Lunar ? Load(MoonStone) ?? Load(Floor) : Load(Floor);

        /// <summary>
        /// Same choice as FloorFor: lunar halls prefer moon stone, and a missing moon stone falls
        /// back to the cave wall.
        /// </summary>
        public static Material WallFor(DungeonVariant v)
            => v == DungeonVariant.Lunar ? Load(MoonStone) ?? Load(Walls) : Load(Walls);

        /// <summary>
        /// Each property tries its first path and uses the second only when the first load returned
        /// null; when both fail, the caller gets null.
        /// </summary>
        public static Material Column => Load(Columns) ?? Load(Walls);
        public static Material Dark => Load(BlackStone) ?? Load(Walls);
        public static Material Carved => Load(AncientTrim) ?? Load(Walls);

        /// <summary>
        /// Gold and GoldRock use the same two assets in opposite order, so each still returns
        /// something if only one of them loads.
        /// </summary>
        public static Material Gold => Load(GoldTrim) ?? Load(GoldStone);

        /// <summary>Candle-gold, used where only a warm note is wanted.</summary>
        public static Material WarmGold => Tinted(Gold, "UCA_WarmGold", new Color(1.00f, 0.80f, 0.50f));

        public static Material GoldRock => Load(GoldStone) ?? Load(GoldTrim);
        /// <summary>
        /// Iron and Steel swap the dirty and plain metal sheets in the same way.
        /// </summary>
        public static Material Iron => Load(DirtyMetal) ?? Load(PlainMetal);
        public static Material Steel => Load(PlainMetal) ?? Load(DirtyMetal);

        /// <summary>The shared flame material.</summary>
        public static Material Fire => Load(FireMaterial);

        /// <summary>
        /// Keyed by the copy's name alone, so a second Tinted call with the same name returns the
        /// first copy even if its source or tint differ.
        /// </summary>
        private static readonly Dictionary<string, Material> TintedCopies = new();

        /// <summary>
        /// Makes a new copy of the glow base on every call, carrying the given texture; these
        /// copies are not cached. Returns null when the base shader is unavailable.
        /// </summary>
        public static Material Glow(Texture texture)
        {
            Material glow = GlowBase();
            if (glow == null)
            {
                return null;
            }
            var m = new Material(glow) { name = "UCA_Glow_" + texture.name };
            m.mainTexture = texture;
            return m;
        }
        private static Material _glow;

        /// <summary>The transparent base every glow is copied from, created once and
        /// kept across scene loads.</summary>
        private static Material GlowBase()
        {
            if (_glow != null)
            {
                return _glow;
            }
            Shader shader = Shader.Find("Sprites/Default");
            if (!shader)
            {
                // A missing shader would have left every glow black rather than lit.
                UltimateCombatArena.Diagnostics.Log.Warning(
                    "[Dungeon] Shader 'Sprites/Default' not found: glows are not drawn.");
                return null;
            }
            // Render queue 3000 is Unity's transparent queue, so glows draw after the opaque stone
            // and blend over it.
            _glow = new Material(shader) { name = "UCA_GlowBase", renderQueue = 3000 };
            // Keeps the base alive across scene loads, so the cached _glow field keeps pointing at
            // a live material.
            Object.DontDestroyOnLoad(_glow);
            return _glow;
        }

        /// <summary>A tinted copy of a material, made once per name. The tint multiplies
        /// the copy's <c>_Color</c> where the shader has one.</summary>
        private static Material Tinted(Material source, string name, Color tint)
        {
            if (source == null)
            {
                return null;
            }
            // The copy == null test catches a copy Unity has destroyed, so it is rebuilt rather
            // than returned dead.
            if (!TintedCopies.TryGetValue(name, out Material copy) || copy == null)
            {
                copy = new Material(source) { name = name };
                if (copy.HasProperty("_Color"))
                {
                    // Colours multiply per channel: a white _Color times WarmGold's tint (1, 0.8,
                    // 0.5) gives (1, 0.8, 0.5, 1), because the three-argument Color has alpha 1.
                    copy.SetColor("_Color", copy.GetColor("_Color") * tint);
                }
                Object.DontDestroyOnLoad(copy);
                TintedCopies[name] = copy;
            }
            return copy;
        }

        /// <summary>
        /// Rune textures, each drawn once per id and then reused.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> Runes = new();
        private static Material _glowParticles;

        /// <summary>For particles, which carry their own colour and would double-tint.</summary>
        public static Material ParticleGlow()
        {
            if (_glowParticles != null)
            {
                return _glowParticles;
            }
            Material glow = GlowBase();
            if (glow == null)
            {
                return null;
            }
            // A single copy shared by every particle system, textured with the soft dot.
            _glowParticles = new Material(glow) { name = "UCA_GlowParticle" };
            _glowParticles.mainTexture = SoftDot;
            return _glowParticles;
        }

        private static Texture2D _softDot;
        private static Texture2D _hardDot;
        private static Texture2D _runeCircle;

        /// <summary>
        /// Each dot is drawn only on first access through ??=. SoftDot and HardDot differ only in
        /// the second argument passed to TrophyIcons.SoftDot.
        /// </summary>
        public static Texture2D SoftDot => _softDot ??= ToTexture(TrophyIcons.SoftDot(64, 0.10), "UCA_SoftDot");
        public static Texture2D HardDot => _hardDot ??= ToTexture(TrophyIcons.SoftDot(64, 0.70), "UCA_HardDot");
        public static Texture2D RuneCircle => _runeCircle ??=
            ToTexture(TrophyIcons.RuneCircle(256, 36), "UCA_RuneCircle");

        public static Texture2D Rune(int id)
        {
            if (!Runes.TryGetValue(id, out Texture2D t))
            {
                // Drawn in white so the final colour comes from the renderer's tint.
                t = ToTexture(TrophyIcons.Rune(id, 128, new Rgba(1, 1, 1, 1)), "UCA_Rune" + id);
                Runes[id] = t;
            }
            return t;
        }

        /// <summary>Colours one renderer through a property block, so every renderer
        /// sharing its material is untouched and the colour can change every frame.</summary>
        public static void Tint(Renderer renderer, Color color, MaterialPropertyBlock block)
        {
            // Reads the renderer's current block first, so values already set on it survive and
            // only _Color is overwritten. This lets one block serve as scratch space for many
            // renderers.
            renderer.GetPropertyBlock(block);
            block.SetColor("_Color", color);
            renderer.SetPropertyBlock(block);
        }

        /// <summary>Cached per path, misses included, so a missing material warns once.</summary>
        private static Material Load(string path)
        {
            if (!Loaded.TryGetValue(path, out Material m))
            {
                m = GameAssets.Load<Material>(path);
                if (m == null)
                {
                    UltimateCombatArena.Diagnostics.Log.Warning(
                        "[Dungeon] Material " + path + " is missing; a fallback is used.");
                }
                Loaded[path] = m;
            }
            return m;
        }

        /// <summary>Turns a drawn canvas into a mipmapped, premultiplied texture that
        /// is kept across scene loads.</summary>
        public static Texture2D ToTexture(IconCanvas canvas, string name)
        {
            // A square texture the size of the canvas, with a mip chain; clamping stops the
            // opposite edge from wrapping in at the border.
            var t = new Texture2D(canvas.Size, canvas.Size, TextureFormat.RGBA32, true)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 2,
            };
            // The canvas gives four bytes per pixel in R, G, B, A order, with colour already
            // multiplied by alpha. Pixel i takes bytes 4i to 4i+3, so a 64-pixel canvas yields
            // 4096 pixels from 16384 bytes.
            byte[] rgba = canvas.ToRgba32(premultiply: true);
            var pixels = new Color32[canvas.Size * canvas.Size];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]);
            }
            t.SetPixels32(pixels);
            // Builds the mipmaps and then drops the CPU-side copy, so the texture cannot be read
            // or rewritten from script afterwards.
            t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            Object.DontDestroyOnLoad(t);
            return t;
        }
    }
}
