/*
 * The wave enums: how waves are filled and timed, the kinds of spawn point, monster size and what
 * a death on the farm means. Spawn modes and spawn point kinds are written by name into the wave
 * plan's canonical text, and so into its checksum. The wave planner keeps one cursor per spawn
 * point kind in a three-slot array, so Ground, Air and Large are exactly 0, 1 and 2.
 */
namespace UltimateCombatArena.Core.Waves;

/// <summary>How a wave's monsters are chosen.</summary>
public enum WaveSpawnMode
{
    /// <summary>A number of monsters per wave, growing each round, picked by weight; the default.</summary>
    ArenaWeights,
    /// <summary>A credit budget per wave, growing each round, spent on monsters by their cost.</summary>
    VanillaBudget
}

/// <summary>When the next wave starts (WaveScheduler).</summary>
public enum WaveSyncMode
{
    /// <summary>On a fixed clock.</summary>
    Interval,
    /// <summary>Once every active arena has cleared the last wave, or after the maximum wait.</summary>
    AllClear,
    /// <summary>Each arena on its own pace: its next wave as soon as it is clear; the default.</summary>
    PerArena
}

/// <summary>The kind of point a monster spawns on.</summary>
public enum SpawnPointKind
{
    /// <summary>The default, and the fallback when an arena has no point of the wanted kind.</summary>
    Ground,
    /// <summary>For flying monsters.</summary>
    Air,
    /// <summary>For champions and every monster above the default size.</summary>
    Large,
    /// <summary>Where a player starts in an arena; never used by wave planning.</summary>
    PlayerStart
}

/// <summary>A monster's body size; Small is the default, and anything bigger spawns on a Large point.</summary>
public enum MonsterSize
{
    Small,
    Large,
    Huge
}

/// <summary>What a death while farming means.</summary>
public enum FarmingDeathRule
{
    /// <summary>Back to the lobby, out of the round, losing lives; the default.</summary>
    ReturnToLobby
}
