/*
 * Installs a prefix on Run.BeginGameOver that swallows only the standard loss ending, so a defeat
 * with no living player leaves the run going while every other ending passes through. Install and
 * Remove form a pair, and _patched doubles as the installed flag. Install does nothing while
 * _patched is set, and Remove unpatches only this instance's prefix by its Harmony id. _suppressed
 * counts blocked calls since the last install and throttles the log.
 */
using System.Reflection;
using HarmonyLib;
using RoR2;
using UltimateCombatArena.Diagnostics;

namespace UltimateCombatArena.Compatibility
{
    /// <summary>
    /// Blocks the vanilla "game over" (StandardLoss) that Run.BeginGameOver fires as soon as no
    /// living player is left. The duel and arena keep every player alive through respawning, and
    /// the battle royale keeps players respawning until only one remains; the vanilla game over
    /// used to close these modes and send every player back to the character select.
    /// </summary>
    internal static class GameOverGuard
    {
        private static Harmony _harmony;
        private static MethodInfo _patched;
        private static int _suppressed;

        public static void Install()
        {
            if (_patched != null) return;
            try
            {
                // The Harmony instance survives Remove and reinstall cycles; only the patch itself
                // is undone.
                _harmony ??= new Harmony("com.pelnorio.UltimateCombatArena.gameover");
                _patched = AccessTools.Method(typeof(Run), nameof(Run.BeginGameOver),
                    new[] { typeof(GameEndingDef) });
                _harmony.Patch(_patched,
                    prefix: new HarmonyMethod(typeof(GameOverGuard), nameof(Prefix)));
                _suppressed = 0;
            }
            catch (System.Exception e)
            {
                // Clearing _patched lets a later Install retry and keeps Remove from unpatching a
                // method this guard never patched.
                _patched = null;
                Log.Error("Game over guard could not be installed: a dead player can end the match "
                    + "with the vanilla game over. " + e.Message);
            }
        }

        public static void Remove()
        {
            if (_patched != null && _harmony != null)
                _harmony.Unpatch(_patched, HarmonyPatchType.Prefix, _harmony.Id);
            _patched = null;
        }

        private static bool Prefix(GameEndingDef gameEndingDef)
        {
            // Only the defeat ending is blocked; victories elsewhere keep their game over.
            if (gameEndingDef != RoR2Content.GameEndings.StandardLoss) return true;

            // Post-increment tests the old value, so the 1st, 31st, 61st blocked call (counts 0,
            // 30, 60) log and the rest stay silent.
            if (_suppressed++ % 30 == 0)
                Log.Info("Vanilla game over (no living player) ignored: the match respawns players "
                    + "and ends by its own rules.");
            // Returning false skips BeginGameOver entirely, so no ending screen and no run end
            // follow from this call.
            return false;
        }
    }
}
