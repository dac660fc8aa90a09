/*
 * Creates and removes the single dungeon instance, places it far from the arena, and translates
 * between its local layout frame and world space. Build reads the ceremony settings into
 * DungeonOptions and hands construction to DungeonBuilder under a new root object, then logs the
 * result. Clear destroys that root and resets the static state, so at most one dungeon exists at a
 * time.
 */
using System;
using UltimateCombatArena.Core.Arenas;
using UltimateCombatArena.Core.Configuration;
using UltimateCombatArena.Core.Endgame;
using UltimateCombatArena.Core.Endgame.Ceremony;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Diagnostics;
using UnityEngine;

namespace UltimateCombatArena.Endgame
{
    /// <summary>Owns the dungeon's scene objects: builds the dungeon once per ceremony
    /// and destroys it on clearing.</summary>
    internal static class DungeonWorld
    {
        /// <summary>The dungeon's origin for a given arena grid position: a fixed
        /// offset away from it.</summary>
        public static Vector3 OriginFor(Vector3 arenaGrid) => arenaGrid + Offset;

        /// <summary>Far clear of the arena.</summary>
        private static readonly Vector3 Offset = new(-3000f, 0f, -3000f);

        /// <summary>
        /// Root, Scene and Serial are set by Build and reset together by Clear, which sets Serial
        /// back to 0.
        /// </summary>
        public static GameObject Root { get; private set; }
        public static DungeonScene Scene { get; private set; }
        public static int Serial { get; private set; }
        /// <summary>
        /// Counts successful builds; Clear never resets it.
        /// </summary>
        public static int Built { get; private set; }

        /// <summary>World position of the dungeon's local origin. The dungeon is laid
        /// out in its own local frame, and layout positions are translated from here.</summary>
        public static Vector3 Origin { get; private set; }

        /// <summary>
        /// Example: with origin (-2900, 0, -2800), local (1, 2, 3) maps to (-2899, 2, -2797), and
        /// ToLocal maps it back.
        /// </summary>
        public static Vector3 ToWorld(Vec3 local) => Origin + new Vector3((float)local.X, (float)local.Y, (float)local.Z);

        public static Vec3 ToLocal(Vector3 world)
        {
            Vector3 d = world - Origin;
            return new Vec3(d.x, d.y, d.z);
        }

        /// <summary>Whether a world point lies inside the dungeon's layout, while a
        /// dungeon is built.</summary>
        public static bool Contains(Vector3 world) => Root != null && DungeonLayout.Contains(ToLocal(world));

        public static bool Build(CeremonyOutcome outcome, Vector3 origin, SettingsStore settings)
        {
            // Building again for the same serial while a dungeon exists does nothing and returns
            // false; any other call replaces the current dungeon.
            if (Root != null && Serial == outcome.Serial)
            {
                return false;
            }
            Clear();
            var options = new DungeonOptions
            {
                Variant = settings.Get(UcaSettings.Ceremony.Hall),
                HangingCage = settings.Get(UcaSettings.Ceremony.PrisonStyle) == PrisonStyle.Hanging,
                BarsHittable = settings.Get(UcaSettings.Ceremony.PrisonBarsHittable),
                Effects = settings.Get(UcaSettings.Ceremony.Effects),
                Fog = settings.Get(UcaSettings.Ceremony.Fog),
                DynamicLights = settings.Get(UcaSettings.Ceremony.DynamicLights),
            };
            var buildStart = DateTime.UtcNow;
            Root = new GameObject("UCA_DungeonOfChampions");
            Root.transform.position = origin;
            Origin = origin;
            Serial = outcome.Serial;
            // Origin and Serial are already recorded here, and a failing builder clears them and
            // the root again.
            try
            {
                Scene = DungeonBuilder.Build(Root.transform, outcome, options);
            }
            catch
            {
                // Never a half dungeon.
                Clear();
                // Rethrows after cleanup so the caller still sees the failure.
                throw;
            }
            Built++;
            // Passing true makes the counts include inactive children.
            int renderers = Root.GetComponentsInChildren<Renderer>(true).Length;
            int colliders = Root.GetComponentsInChildren<Collider>(true).Length;
            Log.Info($"[Dungeon] Built for ceremony {outcome.Serial} at {origin} in " +
                     $"{(DateTime.UtcNow - buildStart).TotalMilliseconds:0} ms: {renderers} renderers, " +
                     $"{colliders} colliders, {outcome.Entrants.Count} platforms, " +
                     $"variant {options.Variant}, cage {outcome.Cage}.");
            return true;
        }

        public static void Clear()
        {
            if (Root != null)
            {
                // Unity defers Destroy to the end of the frame, but the static references are
                // dropped at once, so Contains and Build treat the dungeon as gone immediately.
                UnityEngine.Object.Destroy(Root);
            }
            Root = null;
            Scene = null;
            Serial = 0;
        }
    }
}
