/*
 * Prepares this game for the two-instance multiplayer scenario, in which a host and a client run
 * as two games on one machine and join each other through the console (see DevScenario's
 * multiplayer steps). UcaPlugin calls InstallHost or InstallClient once, just before it attaches
 * the scenario with the matching role. Only one of the two windows can have the focus, so each
 * game is told to keep running in the background; otherwise the one without the focus would stop
 * and the other would wait for it.
 */
using UnityEngine;

namespace UltimateCombatArena.Diagnostics
{
    /// <summary>
    /// Lets two games on one machine play the multiplayer scenario against each other.
    /// </summary>
    internal static class LocalMultiplayerTest
    {
        /// <summary>Prepares the game that hosts the lobby.</summary>
        public static void InstallHost() => Install("host");

        /// <summary>Prepares the game that connects to the host.</summary>
        public static void InstallClient() => Install("client");

        private static void Install(string role)
        {
            Application.runInBackground = true;
            Log.Info($"[LocalMultiplayerTest] This game is the {role} of a two-game test on this machine: it keeps running without the focus.");
        }
    }
}
