/*
 * Turns the game's intro_skip setting back to 0 at most once, recording completion in the supplied
 * config entry so later launches return immediately.
 */
using BepInEx.Configuration;
using RoR2;
using UltimateCombatArena.Diagnostics;

namespace UltimateCombatArena.Compatibility
{
    /// <summary>
    /// Switches the introduction cutscene back on once. Earlier versions switched it off through
    /// the game's intro_skip console command.
    /// </summary>
    internal static class IntroSkipper
    {
        public static void RestoreOnce(ConfigEntry<bool> restored)
        {
            if (restored.Value) return;
            try
            {
                var console = Console.instance;
                // The entry stays false here, so the check repeats on a later call or launch.
                if (console == null) return;   // console not up yet: retry next launch
                if (console.FindConVar("intro_skip")?.GetString() == "1")
                {
                    console.SubmitCmd(null, "intro_skip 0");
                    Log.Info("Intro cutscene switched back on (game setting intro_skip 0, from the "
                        + "next launch); earlier versions had switched it off.");
                }
                // Set even when the setting was already 0, since nothing is left to do; an
                // exception skips this line and leaves the entry false for another attempt.
                restored.Value = true;
            }
            catch (System.Exception e)
            {
                Log.Warning("Could not switch the intro back on: " + e.Message);
            }
        }
    }
}
