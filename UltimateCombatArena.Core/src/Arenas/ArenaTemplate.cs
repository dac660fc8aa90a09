/*
 * The shape of one kind of arena as plain numbers: a square interior centred on the template
 * origin with the floor's top face at y = 0, the stone walls and the floor slab around it, the box
 * obstacles standing on the floor, and the named spawn points. The wave layout is counted from the
 * point lists, so every index the wave planner hands out names a point here. The navigation node
 * grids are laid out from the same numbers, always in the same order, so one set of links fits
 * every copy of the arena.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UltimateCombatArena.Core.Waves;

namespace UltimateCombatArena.Core.Arenas;

/// <summary>A box standing on the arena floor; centre and sizes in template-local metres.</summary>
public readonly struct ArenaObstacle
{
    public ArenaObstacle(double centerX, double centerZ, double sizeX, double sizeZ, double height)
    {
        CenterX = centerX;
        CenterZ = centerZ;
        SizeX = sizeX;
        SizeZ = sizeZ;
        Height = height;
    }

    public double CenterX { get; }
    public double CenterZ { get; }
    public double SizeX { get; }
    public double SizeZ { get; }
    public double Height { get; }

    /// <summary>Whether (x, z) lies on the footprint grown by <paramref name="margin"/> on every side.</summary>
    internal bool Covers(double x, double z, double margin) =>
        Math.Abs(x - CenterX) <= SizeX / 2 + margin && Math.Abs(z - CenterZ) <= SizeZ / 2 + margin;
}

/// <summary>
/// One kind of arena: interior, walls, floor, obstacles and spawn points, in metres relative to the
/// arena origin (the floor's top centre). Built by <see cref="ArenaTemplates"/>.
/// </summary>
public sealed class ArenaTemplate
{
    private readonly IReadOnlyList<Vec3> _playerStarts;
    private readonly IReadOnlyList<Vec3> _ground;
    private readonly IReadOnlyList<Vec3> _air;
    private readonly IReadOnlyList<Vec3> _large;

    internal ArenaTemplate(string key, double size, double wallHeight, IReadOnlyList<ArenaObstacle> obstacles,
        IReadOnlyList<Vec3> playerStarts, IReadOnlyList<Vec3> ground, IReadOnlyList<Vec3> air, IReadOnlyList<Vec3> large)
    {
        Key = key;
        SizeX = size;
        SizeZ = size;
        WallHeight = wallHeight;
        Obstacles = obstacles;
        _playerStarts = playerStarts;
        _ground = ground;
        _air = air;
        _large = large;
        SpawnLayout = new ArenaSpawnLayout(ground.Count, air.Count, large.Count);
    }

    /// <summary>"farming.standard", "hub.standard" or "pvp." followed by the kind.</summary>
    public string Key { get; }

    /// <summary>Interior width along X, wall face to wall face.</summary>
    public double SizeX { get; }

    /// <summary>Interior depth along Z, wall face to wall face.</summary>
    public double SizeZ { get; }

    public double WallHeight { get; }
    public double WallThickness => 2;
    public double FloorThickness => 2;

    /// <summary>Where a participant is placed in the arena: the floor's centre.</summary>
    public Vec3 ParticipantSpawn => new Vec3(0, 0, 0);

    /// <summary>How many wave spawn points of each kind <see cref="GetSpawnPoint"/> knows.</summary>
    public ArenaSpawnLayout SpawnLayout { get; }

    public IReadOnlyList<ArenaObstacle> Obstacles { get; }

    /// <summary>
    /// Spawn point <paramref name="index"/> of a kind. Indices wrap around the kind's points, so any
    /// index, a negative one too, names a point; an unnamed kind reads the ground points, as
    /// <see cref="ArenaSpawnLayout.Count"/> counts them.
    /// </summary>
    public Vec3 GetSpawnPoint(SpawnPointKind kind, int index)
    {
        var points = kind switch
        {
            SpawnPointKind.PlayerStart => _playerStarts,
            SpawnPointKind.Air => _air,
            SpawnPointKind.Large => _large,
            _ => _ground,
        };
        var wrapped = index % points.Count;
        return points[wrapped < 0 ? wrapped + points.Count : wrapped];
    }

    /// <summary>
    /// Ground navigation nodes on the floor: a grid of the given spacing centred on the origin,
    /// keeping <paramref name="margin"/> clear of the walls and of every obstacle. Rows run along
    /// X, then Z.
    /// </summary>
    public IEnumerable<Vec3> GroundNodePositions(double spacing, double margin) =>
        Grid(spacing, margin).Where(p => !Obstacles.Any(o => o.Covers(p.X, p.Z, margin)))
            .Select(p => new Vec3(p.X, 0, p.Z)).ToList();

    /// <summary>
    /// Air navigation nodes: the same kind of grid once per height, in the order of
    /// <paramref name="heights"/>, leaving out nodes inside an obstacle grown by the margin.
    /// </summary>
    public IEnumerable<Vec3> AirNodePositions(double spacing, double[] heights, double margin) =>
        heights.SelectMany(h => Grid(spacing, margin)
                .Where(p => !Obstacles.Any(o => h <= o.Height + margin && o.Covers(p.X, p.Z, margin)))
                .Select(p => new Vec3(p.X, h, p.Z)))
            .ToList();

    /// <summary>Grid points (x, z) at least <paramref name="margin"/> inside the walls.</summary>
    private IEnumerable<(double X, double Z)> Grid(double spacing, double margin)
    {
        if (!(spacing > 0)) throw new ArgumentOutOfRangeException(nameof(spacing));
        if (margin < 0) throw new ArgumentOutOfRangeException(nameof(margin));
        var xs = Axis(SizeX / 2 - margin, spacing);
        var zs = Axis(SizeZ / 2 - margin, spacing);
        return zs.SelectMany(z => xs.Select(x => (x, z)));
    }

    /// <summary>
    /// Evenly spaced values within ±<paramref name="half"/>, centred on 0; e.g. half 38.5 and
    /// spacing 5 give 16 values from -37.5 to 37.5. None when half is negative.
    /// </summary>
    private static double[] Axis(double half, double spacing)
    {
        if (half < 0) return Array.Empty<double>();
        var count = (int)Math.Floor(2 * half / spacing) + 1;
        var first = -(count - 1) * spacing / 2;
        return Enumerable.Range(0, count).Select(i => first + i * spacing).ToArray();
    }
}
