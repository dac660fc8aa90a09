/*
 * Prefixes HUD.SetScoreboardState(bool) to drop every request to open the stock scoreboard while
 * letting close requests through, and counts the drops in Blocked. Installed reports whether the
 * patch is active. Install resets the count and does nothing when the patch is already in place,
 * and Remove undoes only this patch.
 */
using System.Reflection;
using HarmonyLib;
using RoR2.UI;
using UltimateCombatArena.Diagnostics;

namespace UltimateCombatArena.Compatibility
{
    /// <summary>
    /// TAB opens the game's own scoreboard even with a custom HUD. Blocks
    /// HUD.SetScoreboardState(true) for as long as the guard is installed; closing the
    /// scoreboard still goes through.
    /// </summary>
    internal static class ScoreboardGuard
    {
        private static Harmony _harmony;
        private static MethodInfo _patched;

        /// <summary>
        /// Reset by Install but not by Remove, so after removal it still holds the count from the
        /// last installed period.
        /// </summary>
        public static int Blocked { get; private set; }
        public static bool Installed => _patched != null;

        public static void Install()
        {
            if (_patched != null) return;
            try
            {
                _harmony ??= new Harmony("com.pelnorio.UltimateCombatArena.scoreboard");
                _patched = AccessTools.Method(typeof(HUD), nameof(HUD.SetScoreboardState),
                    new[] { typeof(bool) });
                _harmony.Patch(_patched,
                    prefix: new HarmonyMethod(typeof(ScoreboardGuard), nameof(Prefix)));
                Blocked = 0;
            }
            catch (System.Exception e)
            {
                _patched = null;
                Log.Warning("Scoreboard guard could not be installed: TAB also opens the game's "
                    + "own scoreboard. " + e.Message);
            }
        }

        public static void Remove()
        {
            if (_patched != null && _harmony != null)
                _harmony.Unpatch(_patched, HarmonyPatchType.Prefix, _harmony.Id);
            _patched = null;
        }

        private static bool Prefix(bool newState)
        {
            // Close requests run the original, so a scoreboard that was open before Install can
            // still be closed.
            if (!newState) return true;
            Blocked++;
            // Skipping the original leaves the scoreboard closed.
            return false;
        }
    }
}
