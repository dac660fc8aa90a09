/*
 * Puts this mod's entry into the game's network mod-compatibility list and marks the game as
 * modded.
 */
using System.Linq;
using RoR2;
using UltimateCombatArena.Diagnostics;

namespace UltimateCombatArena.Networking
{
    internal static class NetworkCompatibility
    {
        // This mod's entry in the game's network mod list; it must be identical on host and client.
        public static string Entry => "com.pelnorio.UltimateCombatArena;0.16.1";

        // Adds the entry to the shared network mod list so that host and client installs are
        // compared when a client joins, and marks the game as modded.
        public static void Register()
        {
            // Extend the existing list rather than overwriting it.
            var modList = RoR2.NetworkModCompatibilityHelper.networkModList?.ToList()
                          ?? new System.Collections.Generic.List<string>();
            // ToList builds a new list, so the shared list changes only through the assignment
            // below. The Contains check stops repeated Register calls from adding the entry twice,
            // and the list is reassigned only when something was added.
            if (!modList.Contains(Entry))
            {
                modList.Add(Entry);
                RoR2.NetworkModCompatibilityHelper.networkModList = modList;
            }
            // Set on every call, even when the entry was already in the list.
            RoR2Application.isModded = true;
            Log.Info($"Registered network compatibility entry '{Entry}'. Mod list hash: " +
                     RoR2.NetworkModCompatibilityHelper.networkModHash);
        }
    }
}
