/*
 * Prefixes FixedUpdate on two projectile components so that the update is skipped while their
 * targetComponent field is still null. Install patches both methods and records each one found in
 * Patched, which doubles as the installed flag. Remove unpatches exactly those methods, clears the
 * list, reports how many updates were skipped and resets the counter. The two prefixes differ only
 * in the method they attach to and share HasTarget.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RoR2.Projectile;
using UltimateCombatArena.Diagnostics;

namespace UltimateCombatArena.Compatibility
{
    /// <summary>
    /// The game's steering projectiles resolve their targetComponent in Start, but read it in
    /// FixedUpdate, which can run once before Start. The read then throws a null reference.
    /// The update is skipped until the projectile has its target component.
    /// </summary>
    internal static class ProjectileTargetGuard
    {
        /// <summary>
        /// Holds only methods that were actually patched, so Remove never unpatches something this
        /// guard did not touch.
        /// </summary>
        private static readonly List<MethodInfo> Patched = new List<MethodInfo>();
        private static Harmony _harmony;
        private static int _skipped;

        public static void Install()
        {
            // If only one of the two methods was found, the list is non-empty and later calls
            // return here without retrying the other.
            if (Patched.Count > 0) return;
            try
            {
                _harmony ??= new Harmony("com.pelnorio.UltimateCombatArena.projectiletarget");
                Patch(AccessTools.Method(typeof(ProjectileSteerTowardTarget), "FixedUpdate"), nameof(SteerPrefix));
                Patch(AccessTools.Method(typeof(ProjectileSphereTargetFinder), "FixedUpdate"), nameof(FinderPrefix));
            }
            catch (System.Exception e)
            {
                Log.Warning("Projectile target guard not installed (game bug workaround): " + e.Message);
            }
        }

        public static void Remove()
        {
            if (_harmony != null)
                foreach (var method in Patched)
                    _harmony.Unpatch(method, HarmonyPatchType.Prefix, _harmony.Id);
            Patched.Clear();
            // The count covers every skipped update since the counter was last reset, across both
            // patched methods.
            if (_skipped > 0)
                Log.Info($"Projectile target guard: {_skipped} projectile updates before Start skipped this match (game null-reference workaround).");
            _skipped = 0;
        }

        private static void Patch(MethodInfo method, string prefix)
        {
            // A missing method is logged and skipped so the other one can still be patched; an
            // exception thrown by Patch instead goes to Install's catch and stops the remaining
            // patch.
            if (method == null) { Log.Warning("Projectile target guard: method for " + prefix + " not found."); return; }
            _harmony.Patch(method, prefix: new HarmonyMethod(typeof(ProjectileTargetGuard), prefix));
            Patched.Add(method);
        }

        /// <summary>
        /// Harmony fills a parameter named with three underscores plus a field name with that
        /// field's value from the patched instance.
        /// </summary>
        private static bool SteerPrefix(ProjectileTargetComponent ___targetComponent)
        {
            return HasTarget(___targetComponent);
        }

        private static bool FinderPrefix(ProjectileTargetComponent ___targetComponent)
        {
            return HasTarget(___targetComponent);
        }

        private static bool HasTarget(ProjectileTargetComponent targetComponent)
        {
            // is object is a plain reference test that bypasses Unity's overloaded equality, so
            // only a true null reference is skipped.
            if (targetComponent is object) return true;
            _skipped++;
            // Returning false skips the original FixedUpdate for this tick only; the next tick
            // checks again.
            return false;
        }
    }
}
