/*
 * Reads the game build id once through Inspect, compares it by prefix with the builds listed as
 * tested, and logs which case applies.
 */
using System;
using System.Linq;
using RoR2;
using UltimateCombatArena.Diagnostics;

namespace UltimateCombatArena.Compatibility
{
    /// <summary>
    /// Detects the game build once and whether it is one this version was tested with.
    /// </summary>
    internal static class GameEnvironment
    {
        public static string BuildId { get; private set; } = "unknown";
        public static bool IsTestedBuild { get; private set; }

        public static void Inspect()
        {
            try
            {
                // A null id or a failure while reading keeps "unknown".
                BuildId = RoR2Application.GetBuildId() ?? "unknown";
            }
            catch (Exception e)
            {
                Log.Warning("Could not read the game build id: " + e.Message);
            }
            // The match is by ordinal prefix, so a listed "abc" accepts build "abc-42". An
            // "unknown" id matches only an entry that is a prefix of that word.
            IsTestedBuild = PluginInfo.TestedGameBuilds.Any(b => BuildId.StartsWith(b, StringComparison.Ordinal));
            if (IsTestedBuild)
            {
                Log.Info("Game build " + BuildId + " (steam " + RoR2Application.steamBuildId + ") is a tested build.");
            }
            else
            {
                Log.Warning("Game build " + BuildId + " was not tested with " + PluginInfo.Name + " " + PluginInfo.Version
                    + " (tested: " + string.Join(", ", PluginInfo.TestedGameBuilds) + "). Report problems with this build id.");
            }
        }
    }
}
