/*
 * Owns the single set of built arenas: a numbered row of farm arenas, one hub and one PvP arena,
 * all placed around a fixed point 1500 m up. Build tears everything down through Clear, rebuilds
 * it and records the layout serial only on success. BuildNavigationServer then bakes navigation
 * over the farm arenas and the PvP arena, so it has to run after a successful Build. The lookup
 * helpers read the current instances and templates, and they return null or Vector3.zero when
 * nothing is built.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UltimateCombatArena.Arenas.Navigation;
using UltimateCombatArena.Core.Arenas;
using UltimateCombatArena.Core.Players;
using UltimateCombatArena.Core.Waves;
using UnityEngine;
using Log = UltimateCombatArena.Diagnostics.Log;

namespace UltimateCombatArena.Arenas
{
    /// <summary>
    /// The built arena row plus the hub and the main PvP arena. Rebuilt only when the layout serial
    /// or the arena count changes.
    /// </summary>
    static class ArenaWorld
    {
        /// <summary>
        /// Every placement is relative to this point: farm arenas through ArenaGridLayout, the hub
        /// in -X and the PvP arena in -Z.
        /// </summary>
        public static readonly Vec3 GridOrigin = new Vec3(0, 1500, 0);

        static readonly List<ArenaInstance> Arenas = new List<ArenaInstance>();

        /// <summary>
        /// Replaced on each Build by a template of the requested size; lookups use this initial
        /// value until then.
        /// </summary>
        public static Core.Arenas.ArenaTemplate Template { get; private set; } = ArenaTemplates.Standard(80);
        public static Core.Arenas.ArenaTemplate HubTemplate { get; } = ArenaTemplates.HubTemplate(46);
        public static Core.Arenas.ArenaTemplate PvpTemplate { get; private set; } = ArenaTemplates.PvpFlat(PvpArenaKind.MediumFlat);

        public static ArenaInstance Hub { get; private set; }
        public static ArenaInstance Pvp { get; private set; }

        /// <summary>
        /// Reset to 0 by Clear, so a cleared or failed world never matches a nonzero serial.
        /// </summary>
        public static int Serial { get; private set; }

        public static IReadOnlyList<ArenaInstance> All => Arenas;

        /// <summary>Rebuilds the grid of farm arenas, the peace hub and the PvP arena, unless the
        /// row already matches. False when a build fails.</summary>
        public static bool Build(int serial, string templateKey, double size, int count, PvpArenaKind pvpKind)
        {
            // Only the serial and the count are compared, so the same pair returns true and keeps
            // the existing arenas even when the size, template key or PvP kind differ.
            if (serial == Serial && Arenas.Count == count) return true;
            Clear();
            var timer = Stopwatch.StartNew();
            try
            {
                // Any other key is logged and then built with the standard template anyway.
                if (templateKey != "farming.standard")
                    Log.Warning("Unknown arena template '" + templateKey + "', using farming.standard.");
                Template = ArenaTemplates.Standard(size);

                for (var i = 0; i < count; i++)
                {
                    // Arena ids are 1-based while i is 0-based, so loop index 0 becomes farming
                    // arena 1 and the object "UCA_Arena_1".
                    var origin = ArenaBuilder.ToUnity(ArenaGridLayout.OffsetFor(i, Template, GridOrigin, 400d, 4));
                    var root = ArenaBuilder.Build(Template, origin, "UCA_Arena_" + (i + 1));
                    Arenas.Add(new ArenaInstance(ArenaId.ForFarming(i + 1), origin, root));
                }

                // If HubTemplate.SizeX is 46, the hub centre sits 446 m in -X from GridOrigin.
                var hubOrigin = ArenaBuilder.ToUnity(GridOrigin)
                                + new Vector3((float)(-(HubTemplate.SizeX + 400d)), 0f, 0f);
                Hub = new ArenaInstance(ArenaId.Hub, hubOrigin,
                    ArenaBuilder.Build(HubTemplate, hubOrigin, "UCA_Hub"));

                PvpTemplate = ArenaTemplates.PvpFlat(pvpKind);
                // The PvP centre is pushed in -Z by half its own depth plus half a farm arena's
                // depth plus 400 m; e.g. with two 80 m depths that is 40 + 40 + 400 = 480 m.
                var pvpOrigin = ArenaBuilder.ToUnity(GridOrigin)
                                + new Vector3(0f, 0f,
                                    (float)(-(PvpTemplate.SizeZ / 2d + Template.SizeZ / 2d + 400d)));
                Pvp = new ArenaInstance(ArenaId.MainPvP, pvpOrigin,
                    ArenaBuilder.Build(PvpTemplate, pvpOrigin, "UCA_PvpArena"));

                // Pushes the new transforms to physics at once, so queries made right after
                // building see the colliders.
                Physics.SyncTransforms();
                // Written only after every part is built; an exception leaves Serial at 0 from
                // Clear, so the next call rebuilds.
                Serial = serial;
                Log.Info("Built " + count + " '" + Template.Key + "' arenas (" + Template.SizeX + "x" +
                         Template.SizeZ + " m, layout " + serial + "), the hub and the PvP arena '" +
                         PvpTemplate.Key + "' (" + PvpTemplate.SizeX + "x" + PvpTemplate.SizeZ + " m) in " +
                         timer.ElapsedMilliseconds + " ms.");
                return true;
            }
            catch (Exception e)
            {
                Log.Error("Arena build failed: " + e);
                return false;
            }
        }

        /// <summary>
        /// Bakes navigation for the farm arenas and the PvP arena and installs it on the scene, so
        /// monsters can walk and fly on the floating platforms. Never fatal: a failure is logged.
        /// </summary>
        public static void BuildNavigationServer()
        {
            // Nothing is baked before a build. The hub is never put in a group, so it gets no
            // navigation here.
            if (Arenas.Count == 0) return;
            try
            {
                var origins = new List<UnityEngine.Vector3>();
                foreach (var a in Arenas) origins.Add(a.Origin);
                // The PvP arena is baked with its own template, the farm arenas with the standard one.
                var groups = new List<NavigationGroup>
                {
                    new NavigationGroup(Template, origins)
                };
                // The PvP arena forms its own group because every origin in a group must share one
                // template.
                if (Pvp != null) groups.Add(new NavigationGroup(PvpTemplate, new[] { Pvp.Origin }));

                LastNavigationReport = ArenaNavigationBuilder.BuildAndInstall(groups);
                Log.Info("Navigation: " + LastNavigationReport);
            }
            catch (Exception e)
            {
                Log.Error("Navigation build failed: " + e);
            }
        }

        /// <summary>The last navigation bake.</summary>
        public static NavigationBuildReport LastNavigationReport { get; private set; }

        /// <summary>
        /// Only farm arenas are searched, and FindContaining tests each with the farm template and
        /// the default 1 m margin, returning the first match or null.
        /// </summary>
        public static ArenaInstance Get(ArenaId id) => Arenas.Find(a => a.Id == id);

        public static ArenaInstance FindContaining(Vector3 position)
            => Arenas.Find(a => a.Contains(position, Template));

        public static bool IsInHub(Vector3 position)
            => Hub != null && Hub.Contains(position, HubTemplate);

        public static bool IsInPvp(Vector3 position)
            => Pvp != null && Pvp.Contains(position, PvpTemplate);

        /// <summary>
        /// The side or index goes straight to GetSpawnPoint; with no built arena the result is
        /// Vector3.zero.
        /// </summary>
        public static Vector3 PvpStart(int side)
            => Pvp != null
                ? Pvp.ToWorld(PvpTemplate.GetSpawnPoint(SpawnPointKind.PlayerStart, side))
                : Vector3.zero;

        public static Vector3 HubSpawn(int index)
            => Hub != null
                ? Hub.ToWorld(HubTemplate.GetSpawnPoint(SpawnPointKind.PlayerStart, index))
                : Vector3.zero;

        /// <summary>
        /// Object.Destroy is deferred to the end of the frame, so the old roots exist until then,
        /// while every field here is reset at once, the navigation report included.
        /// </summary>
        public static void Clear()
        {
            foreach (var a in Arenas)
                if (a.Root) UnityEngine.Object.Destroy(a.Root);
            Arenas.Clear();
            if (Hub != null && Hub.Root) UnityEngine.Object.Destroy(Hub.Root);
            Hub = null;
            if (Pvp != null && Pvp.Root) UnityEngine.Object.Destroy(Pvp.Root);
            Pvp = null;
            Serial = 0;
            LastNavigationReport = null;
        }
    }
}
