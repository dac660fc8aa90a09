/*
 * The three kinds of arena the match builds: the farming arena of a chosen size with four cover
 * blocks, the peaceful hub and the flat duel arena. Every template gets the same ring of wave
 * spawn points scaled to its size; they differ in walls, obstacles and where players start: the
 * farm's centre, two rings in the hub, and two facing marks in the duel arena.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UltimateCombatArena.Core.Arenas;

/// <summary>Builds the arena templates by kind and size.</summary>
public static class ArenaTemplates
{
    /// <summary>Smallest interior the spawn rings and the hub's fixtures fit into.</summary>
    private const double MinSize = 30;

    /// <summary>The farming arena: 6 m stone walls and four low cover blocks.</summary>
    public static ArenaTemplate Standard(double size)
    {
        Check(size);
        // The blocks stand halfway between the centre and each corner, clear of every spawn point.
        var obstacles = Corners(size / 4).Select(c => new ArenaObstacle(c.X, c.Z, 4, 4, 2.5)).ToList();
        return Build("farming.standard", size, 6, obstacles, new[] { new Vec3(0, 0, 0) });
    }

    /// <summary>
    /// The lobby hub: low 3 m walls, no obstacles, and sixteen start marks on two rings around the
    /// centre, clear of the stand in the north and the dummy corner in the south.
    /// </summary>
    public static ArenaTemplate HubTemplate(double size)
    {
        Check(size);
        var starts = Ring(5, 0).Concat(Ring(9, Math.PI / 8)).ToList();
        return Build("hub.standard", size, 3, Array.Empty<ArenaObstacle>(), starts);
    }

    /// <summary>
    /// The duel arena: flat, 4 m walls, start mark 0 in the west and 1 in the east, each a quarter
    /// of the width from the centre. MediumFlat is 100 m wide, LargeFlat 150 m.
    /// </summary>
    public static ArenaTemplate PvpFlat(PvpArenaKind kind)
    {
        double size = kind == PvpArenaKind.LargeFlat ? 150 : 100;
        var starts = new[] { new Vec3(-size / 4, 0, 0), new Vec3(size / 4, 0, 0) };
        return Build("pvp." + kind.ToString().ToLowerInvariant(), size, 4, Array.Empty<ArenaObstacle>(), starts);
    }

    private static ArenaTemplate Build(string key, double size, double wallHeight,
        IReadOnlyList<ArenaObstacle> obstacles, IReadOnlyList<Vec3> playerStarts)
    {
        var half = size / 2;
        // Ground points: three per side, 5 m in front of each wall. Large points: halfway from the
        // centre to the middle of each wall. Air points: corners and side middles 10 m up.
        var edge = half - 5;
        var ground = new List<Vec3>();
        foreach (var along in new[] { -half / 2, 0, half / 2 })
        {
            ground.Add(new Vec3(along, 0, edge));
            ground.Add(new Vec3(edge, 0, -along));
            ground.Add(new Vec3(-along, 0, -edge));
            ground.Add(new Vec3(-edge, 0, along));
        }
        var large = Sides(half / 2).Select(p => new Vec3(p.X, 0, p.Z)).ToList();
        var air = Corners(half * 0.6).Concat(Sides(half * 0.6)).Select(p => new Vec3(p.X, 10, p.Z)).ToList();
        return new ArenaTemplate(key, size, wallHeight, obstacles, playerStarts, ground, air, large);
    }

    private static void Check(double size)
    {
        if (!(size >= MinSize)) throw new ArgumentOutOfRangeException(nameof(size), size, "An arena must be at least 30 m wide.");
    }

    private static IEnumerable<(double X, double Z)> Corners(double d) =>
        new[] { (-d, -d), (d, -d), (d, d), (-d, d) };

    private static IEnumerable<(double X, double Z)> Sides(double d) =>
        new[] { (0d, d), (d, 0d), (0d, -d), (-d, 0d) };

    /// <summary>Eight floor points on a circle, the first at <paramref name="turn"/> radians from +X.</summary>
    private static IEnumerable<Vec3> Ring(double radius, double turn) =>
        Enumerable.Range(0, 8).Select(i => turn + i * Math.PI / 4)
            .Select(a => new Vec3(radius * Math.Cos(a), 0, radius * Math.Sin(a)));
}
