/*
 * Makes the platform activity layer report a custom game while the UcaRun game mode is selected or
 * running. It does this with a Harmony prefix on ActivityManager's CurrentGameMode getter. Apply
 * installs the prefix once at load. After that the prefix runs on every read of the property and
 * either lets the original getter run or supplies the result itself.
 */
using System;
using HarmonyLib;
using UltimateCombatArena.Diagnostics;

namespace UltimateCombatArena.Compatibility
{
    /// <summary>
    /// Small game-defect workarounds applied once at plugin load. Each patch logs a warning
    /// when it cannot be installed (for example after a game update renamed the target) so a
    /// broken patch never goes unnoticed.
    /// </summary>
    internal static class GamePatches
    {
        private static Harmony _harmony;

        public static void Apply()
        {
            _harmony = new Harmony("com.pelnorio.UltimateCombatArena.patches");

            try
            {
                // While an Ultimate Combat Arena game mode is active the platform should see a
                // custom game; everything else keeps vanilla behaviour.
                var getter = AccessTools.PropertyGetter(
                    typeof(Assets.RoR2.Scripts.Platform.ActivityManager), "CurrentGameMode");
                // AccessTools returns null for a missing property instead of throwing, so this
                // check covers a renamed target while the catch covers failures inside Harmony;
                // either way the getter stays unpatched.
                if (getter == null)
                {
                    Log.Warning("ActivityManager.CurrentGameMode not found; platform activity patch skipped.");
                    return;
                }
                _harmony.Patch(getter,
                    prefix: new HarmonyMethod(typeof(GamePatches),
                        nameof(CurrentGameModePrefix)));
            }
            catch (Exception e)
            {
                Log.Warning("Platform activity patch failed (harmless, only an error message "
                    + "in the log remains): " + e.Message);
            }
        }

        /// <summary>
        /// Harmony prefix: returning true lets the original getter compute the value, while
        /// returning false skips it so that the value written to __result is what callers receive.
        /// </summary>
        private static bool CurrentGameModePrefix(
            ref Assets.RoR2.Scripts.Platform.BaseActivity.ActivityGameMode __result)
        {
            var modeIndex = RoR2.GameModeCatalog.FindGameModeIndex("UcaRun");
            // If the mode is not registered in the catalog, the game is never reported as custom.
            if (modeIndex == RoR2.GameModeIndex.Invalid) return true;

            // The pre-game controller is checked before the run, so the mode counts from lobby
            // selection onward; with neither present the index is Invalid, which cannot equal the
            // valid modeIndex, so vanilla behaviour follows.
            var current = RoR2.PreGameController.instance
                ? RoR2.PreGameController.instance.gameModeIndex
                : RoR2.Run.instance ? RoR2.Run.instance.gameModeIndex
                : RoR2.GameModeIndex.Invalid;
            if (current != modeIndex) return true;

            __result = Assets.RoR2.Scripts.Platform.BaseActivity.ActivityGameMode.CustomGame;
            return false;
        }
    }
}
