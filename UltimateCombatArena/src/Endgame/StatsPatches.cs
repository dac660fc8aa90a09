/*
 * Feeds the match statistics from two game methods the collector cannot reach through events.
 * HealthComponent.Heal gets a prefix that notes the body's health and a postfix that hands the
 * rise to MatchStatsCollector.OnHealed; HealthComponent.TakeDamage gets the same pair around the
 * body's barrier and hands what the barrier lost to OnAbsorbed. Install does nothing once a patch
 * is in place, a missing target is logged and skipped so the other one is still patched, and a
 * patching failure is logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2;
using UltimateCombatArena.Diagnostics;

namespace UltimateCombatArena.Endgame
{
    /// <summary>
    /// Healing and absorption for <see cref="MatchStatsCollector"/>. Both are measured as the
    /// change they made, not the amount asked for: healing is the health actually gained, so
    /// healing at full health counts nothing, and absorption is the barrier a hit used up, the
    /// part of the hit that never reached health. The game changes both only on the server, which
    /// is also the only place a collector exists.
    /// </summary>
    internal static class StatsPatches
    {
        private static Harmony _harmony;
        /// <summary>Serves both as the installed flag and as the list Remove unpatches.</summary>
        private static readonly List<MethodInfo> Patched = new List<MethodInfo>();

        public static void Install()
        {
            if (Patched.Count > 0)
            {
                return;
            }
            try
            {
                _harmony ??= new Harmony("com.pelnorio.UltimateCombatArena.stats");
                Patch(AccessTools.Method(typeof(HealthComponent), "Heal", new[] { typeof(float), typeof(ProcChainMask), typeof(bool) }),
                    nameof(HealPrefix), nameof(HealPostfix));
                Patch(AccessTools.Method(typeof(HealthComponent), "TakeDamage", new[] { typeof(DamageInfo) }),
                    nameof(DamagePrefix), nameof(DamagePostfix));
            }
            catch (Exception e)
            {
                Log.Warning("Statistics patches not installed: healing and absorbed damage are not counted. " + e.Message);
            }
        }

        public static void Remove()
        {
            if (_harmony != null)
            {
                foreach (var method in Patched)
                {
                    _harmony.Unpatch(method, HarmonyPatchType.All, _harmony.Id);
                }
            }
            Patched.Clear();
        }

        private static void Patch(MethodInfo method, string prefix, string postfix)
        {
            if (method == null)
            {
                Log.Warning("Statistics patches: HealthComponent method for " + postfix + " not found; that figure is not counted.");
                return;
            }
            _harmony.Patch(method,
                prefix: new HarmonyMethod(typeof(StatsPatches), prefix),
                postfix: new HarmonyMethod(typeof(StatsPatches), postfix));
            Patched.Add(method);
        }

        private static void HealPrefix(HealthComponent __instance, out float __state)
        {
            __state = __instance.health;
        }

        /// <summary>
        /// Postfixes run even when another mod's prefix skipped the original; that case counts
        /// nothing, whether or not the prefix above filled the state.
        /// </summary>
        private static void HealPostfix(HealthComponent __instance, float __state, bool __runOriginal)
        {
            float healed = __instance.health - __state;
            if (__runOriginal && healed > 0f)
            {
                MatchStatsCollector.Current?.OnHealed(__instance, healed);
            }
        }

        /// <summary>
        /// Harmony fills <c>___barrier</c> with the instance's barrier field. Barrier only drops
        /// inside TakeDamage when a hit spends it; its decay over time happens elsewhere.
        /// </summary>
        private static void DamagePrefix(float ___barrier, out float __state)
        {
            __state = ___barrier;
        }

        /// <summary>
        /// A hit the damage filter or another mod dropped counts nothing.
        /// </summary>
        private static void DamagePostfix(HealthComponent __instance, float ___barrier, float __state, bool __runOriginal)
        {
            float absorbed = __state - ___barrier;
            if (__runOriginal && absorbed > 0f)
            {
                MatchStatsCollector.Current?.OnAbsorbed(__instance, absorbed);
            }
        }
    }
}
