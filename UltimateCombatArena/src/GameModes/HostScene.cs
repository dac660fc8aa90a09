/*
 * Picks the map the mode runs on: each name in Candidates is tried against the scene catalog in
 * order, and the first that resolves is returned, or null when none does.
 */
using RoR2;
using RoR2.ExpansionManagement;
using UltimateCombatArena.Diagnostics;

namespace UltimateCombatArena.GameModes
{
    /// <summary>
    /// The room the testing mode is carried through. It contributes no enemies, teleporter, portals or
    /// hazards; only its walls, ground and lights are used.
    ///
    /// Every candidate is checked against the scene catalog; the first one found is used.
    /// </summary>
    internal static class HostScene
    {
        /// <summary>
        /// Order is priority: golemplains is used only if testscene is missing. The setter lets the
        /// list be replaced before Resolve runs.
        /// </summary>
        public static string[] Candidates { get; set; } = { "testscene", "golemplains" };

        public static SceneDef Resolve()
        {
            foreach (string candidate in Candidates)
            {
                SceneDef scene = SceneCatalog.FindSceneDef(candidate);
                if (scene)
                {
                    Diagnostics.Log.Info($"Host scene: {candidate}");
                    return scene;
                }
                Diagnostics.Log.Warning($"Host scene candidate '{candidate}' is not in the SceneCatalog.");
            }
            return null;
        }
    }
}
