/*
 * Hooks HealthComponent.TakeDamage(DamageInfo) with a Harmony prefix that asks the current match
 * controller whether the hit may proceed. Returning false from the prefix skips TakeDamage
 * entirely. With no active server, null damage info or no controller, the original always runs.
 * Install does nothing once a method is stored, and a patching failure is logged as an error
 * instead of being thrown.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RoR2;
using UltimateCombatArena.Diagnostics;
using UltimateCombatArena.Match;
using UnityEngine;
using UnityEngine.Networking;

namespace UltimateCombatArena.Compatibility
{
    /// <summary>
    /// Applies the arena rules to damage before the game and every other mod see it.
    /// </summary>
    internal static class DamageFilter
    {
        private static Harmony _harmony;
        private static MethodInfo _patched;

        public static void Install()
        {
            if (_patched != null)
            {
                return;
            }
            try
            {
                _harmony ??= new Harmony("com.pelnorio.UltimateCombatArena.damage");
                _patched = AccessTools.Method(typeof(HealthComponent), "TakeDamage", new[] { typeof(DamageInfo) });
                _harmony.Patch(_patched,
                    prefix: new HarmonyMethod(typeof(DamageFilter), nameof(Prefix)));
            }
            catch (Exception e)
            {
                // Clearing the stored method lets a later Install try again.
                _patched = null;
                Log.Error("Damage filter could not be installed: arena isolation relies on distance only. " + e.Message);
            }
        }

        public static void Remove()
        {
            if (_patched != null && _harmony != null)
            {
                _harmony.Unpatch(_patched, HarmonyPatchType.Prefix, _harmony.Id);
            }
            _patched = null;
        }

        /// <summary>
        /// Runs on the server only: that is where damage is decided and where health changes.
        /// Skipping the original keeps friendly fire and cross-arena hits away from all behaviours,
        /// the trigger system, achievements and the server-side attack timers.
        /// </summary>
        private static bool Prefix(HealthComponent __instance, DamageInfo damageInfo)
        {
            if (!NetworkServer.active || damageInfo == null)
            {
                return true;
            }
            var controller = UcaMatchController.Instance;
            // A null controller lets damage pass unchanged. Otherwise FilterDamage decides: true
            // runs the original, false drops the hit before TakeDamage starts.
            return controller == null || controller.FilterDamage(damageInfo, __instance);
        }
    }
}
