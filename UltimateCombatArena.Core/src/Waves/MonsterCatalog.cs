/*
 * Plain data types shared by wave planning: candidate monsters and elite variants with their
 * costs, weights and filters, an arena's spawn-point counts, and resolved spawns grouped into
 * timed waves. Identity and cost are fixed at construction, while eligibility flags, minimum round
 * and weight can be set afterwards. WaveSpawn is fully mutable, so each field can be filled in as
 * a spawn is resolved.
 */
using System;
using System.Collections.Generic;

namespace UltimateCombatArena.Core.Waves;

/// <summary>
/// One candidate for a wave spawn, with its own base cost.
/// </summary>
public sealed class MonsterDefinition
{
    public MonsterDefinition(string key, int baseCost, MonsterSize size = MonsterSize.Small, bool isFlying = false, bool isChampion = false)
    {
        Key = key;
        BaseCost = baseCost;
        Size = size;
        IsFlying = isFlying;
        IsChampion = isChampion;
    }

    public string Key { get; }
    public int BaseCost { get; }
    public MonsterSize Size { get; }
    public bool IsFlying { get; }
    public bool IsChampion { get; }
    /// <summary>
    /// DLC and modded flags default to false and are set after construction; MinRound and Weight
    /// both default to 1.
    /// </summary>
    public bool IsDlc { get; set; }
    public bool IsModded { get; set; }
    public int MinRound { get; set; } = 1;
    public bool CanBeElite { get; set; } = true;
    public double Weight { get; set; } = 1;

    public override string ToString() => Key;
}

/// <summary>One elite variant with its tier and cost multiplier.</summary>
public sealed class EliteDefinition
{
    public EliteDefinition(string key, int tier, double costMultiplier)
    {
        Key = key;
        Tier = tier;
        CostMultiplier = costMultiplier;
    }

    public string Key { get; }
    public int Tier { get; }
    public double CostMultiplier { get; }
    public bool IsDlc { get; set; }
    public bool IsModded { get; set; }
    public int MinRound { get; set; } = 1;
    public double Weight { get; set; } = 1;

    public override string ToString() => $"{Key} (T{Tier})";
}

/// <summary>
/// Distinct spawn-point counts per kind; points of each kind are addressed by the indices 0..N-1.
/// </summary>
public sealed class ArenaSpawnLayout
{
    public ArenaSpawnLayout(int groundPoints, int airPoints, int largePoints)
    {
        GroundPoints = groundPoints;
        AirPoints = airPoints;
        LargePoints = largePoints;
    }

    public int GroundPoints { get; }
    public int AirPoints { get; }
    public int LargePoints { get; }

    /// <summary>
    /// Any kind other than Air or Large, including an unnamed enum value, reads the ground count.
    /// </summary>
    public int Count(SpawnPointKind kind) => kind switch
    {
        SpawnPointKind.Air => AirPoints,
        SpawnPointKind.Large => LargePoints,
        _ => GroundPoints,
    };
}

/// <summary>
/// One resolved spawn within a wave: monster, level, multipliers, spawn point and rewards.
/// </summary>
public sealed class WaveSpawn
{
    public string MonsterKey { get; set; } = string.Empty;
    public int Level { get; set; } = 1;
    public double HealthMultiplier { get; set; } = 1;
    public double DamageMultiplier { get; set; } = 1;
    public int Order { get; set; }
    internal bool CanBeEliteHint { get; set; } = true;
    /// <summary>
    /// A null EliteKey is what marks a plain spawn; IsElite is derived from it, not stored.
    /// </summary>
    public string? EliteKey { get; set; }
    public bool IsBoss { get; set; }
    public SpawnPointKind PointKind { get; set; }
    public int PointIndex { get; set; }
    public int GoldReward { get; set; }
    public int XpReward { get; set; }
    public int Value { get; set; }
    public bool IsElite => EliteKey is not null;

    public override string ToString() =>
        $"{(IsElite ? EliteKey + " " : string.Empty)}{MonsterKey}{(IsBoss ? " [BOSS]" : string.Empty)} @{PointKind}{PointIndex} L{Level} {GoldReward}g";
}

public sealed class WaveDefinition
{
    /// <summary>
    /// Keeps the spawn list reference it is given, so later changes to that list show through
    /// Spawns.
    /// </summary>
    public WaveDefinition(int index, double startTime, IReadOnlyList<WaveSpawn> spawns)
    {
        Index = index;
        StartTime = startTime;
        Spawns = spawns;
    }

    public int Index { get; }
    public double StartTime { get; }
    public IReadOnlyList<WaveSpawn> Spawns { get; }
}
