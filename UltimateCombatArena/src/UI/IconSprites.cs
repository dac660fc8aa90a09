/*
 * Turns icon canvases painted by ArenaIcons and TrophyIcons into Unity sprites and keeps one per
 * key for as long as the static caches live. Each getter checks its cache and, on a miss, paints
 * at 256 px and passes the canvas to ToSprite. ToSprite uploads it as a mipmapped texture and
 * wraps it in a centred sprite.
 */
using System.Collections.Generic;
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Endgame.Awards;
using UltimateCombatArena.Core.Visuals;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltimateCombatArena.UI
{
    /// <summary>
    /// The rendering edge for the hub's meta icons: chest badges, trophies,
    /// award crests, and the reroll token, as Texture2D sprites. The icons are
    /// described in Core; this only paints them and caches the sprites for the
    /// pack's lifetime.
    /// </summary>
    internal static class IconSprites
    {
        /// <summary>
        /// The requested edge length in pixels; ToSprite sizes the texture from whatever canvas
        /// comes back.
        /// </summary>
        private const int Size = 256;
        private static readonly Dictionary<ChestType, Sprite> Chests = new Dictionary<ChestType, Sprite>();
        private static readonly Dictionary<TrophyArt, Sprite> Trophies = new Dictionary<TrophyArt, Sprite>();
        private static readonly Dictionary<string, Sprite> Awards = new Dictionary<string, Sprite>();
        private static Sprite _token;

        public static Sprite Chest(ChestType type)
        {
            if (!Chests.TryGetValue(type, out Sprite sprite))
            {
                sprite = ToSprite(ArenaIcons.Chest(type, Size), "UCA_ChestIcon_" + type);
                Chests[type] = sprite;
            }
            return sprite;
        }

        /// <summary>
        /// Painted on the first call and reused after that.
        /// </summary>
        public static Sprite Token() =>
            _token ?? (_token = ToSprite(ArenaIcons.RerollToken(Size), "UCA_TokenIcon"));

        public static Sprite Trophy(TrophyArt art)
        {
            if (!Trophies.TryGetValue(art, out Sprite sprite))
            {
                sprite = ToSprite(TrophyIcons.Trophy(art, Size), "UCA_Trophy_" + art);
                Trophies[art] = sprite;
            }
            return sprite;
        }

        /// <summary>
        /// The cache key is the id alone, so the category reaches the painter only on the first
        /// request for an id. Later calls with that id return the same sprite whatever the
        /// category.
        /// </summary>
        public static Sprite Award(string id, AwardCategory category)
        {
            if (!Awards.TryGetValue(id, out Sprite sprite))
            {
                sprite = ToSprite(TrophyIcons.Award(id, category, Size), "UCA_Award_" + id);
                Awards[id] = sprite;
            }
            return sprite;
        }

        private static Sprite ToSprite(IconCanvas canvas, string name)
        {
            // RGBA32 with a mip chain; trilinear filtering blends between mip levels when an icon
            // is drawn smaller than its canvas.
            var texture = new Texture2D(canvas.Size, canvas.Size, TextureFormat.RGBA32, true)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 2
            };
            // Premultiplied pixels, mipmapped, then released from CPU memory.
            byte[] rgba = canvas.ToRgba32(premultiply: true);
            // The byte array holds four bytes per pixel in R, G, B, A order, so pixel i reads
            // bytes 4i to 4i + 3; pixel 1, for example, takes bytes 4 to 7.
            var pixels = new Color32[canvas.Size * canvas.Size];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]);
            texture.SetPixels32(pixels);
            // Builds the mips from the uploaded pixels and drops the CPU copy, so scripts can no
            // longer read or write this texture.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            // Both texture and sprite survive scene loads, in step with the static caches that
            // keep handing them out.
            Object.DontDestroyOnLoad(texture);

            // Centre pivot at 100 pixels per unit, so a 256 px icon is 2.56 units across.
            var sprite = Sprite.Create(texture, new Rect(0, 0, canvas.Size, canvas.Size),
                new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            Object.DontDestroyOnLoad(sprite);
            return sprite;
        }
    }
}
