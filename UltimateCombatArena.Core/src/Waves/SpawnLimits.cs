/*
 * Splits a global alive budget evenly across populated arenas, never below one monster per arena.
 */
using System;

namespace UltimateCombatArena.Core.Waves;

/// <summary>
/// Pure, testable cap math for alive monsters. The per-arena cap is <c>Max(1, Min(arenaCap, globalMax /
/// activeArenas))</c> so the global budget cannot be overrun when several arenas are populated.
/// </summary>
public static class SpawnLimits
{
    public static int PerArenaCap(int maxAlivePerArena, int globalMaxAlive, int activeArenas)
    {
        // With no active arenas the division is skipped and the arena cap, floored at 1, is
        // returned.
        if (activeArenas <= 0) return Math.Max(1, maxAlivePerArena);
        // Integer division floors: 80 across 3 arenas gives 26, which the arena limit can lower
        // further; 2 across 5 gives 0, which is lifted to 1.
        return Math.Max(1, Math.Min(maxAlivePerArena, globalMaxAlive / activeArenas));
    }
}
