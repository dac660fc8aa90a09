/*
 * Places the numbered farming arenas on a grid: arena 0 sits on the origin, the next ones follow
 * in +X until a row is full, and each new row starts one arena depth plus the gap further in +Z.
 * The hub (in -X) and the duel arena (in -Z) are placed by the plug-in on the free sides.
 */
using System;

namespace UltimateCombatArena.Core.Arenas;

/// <summary>Where each farming arena of a row-by-row grid stands.</summary>
public static class ArenaGridLayout
{
    /// <summary>
    /// The origin of arena <paramref name="index"/> (0-based): <paramref name="spacing"/> is the
    /// gap between neighbouring walls, so with 80 m arenas, a 400 m gap and 4 per row, arena 5
    /// stands 480 m in +X and 480 m in +Z from <paramref name="origin"/>.
    /// </summary>
    public static Vec3 OffsetFor(int index, ArenaTemplate template, Vec3 origin, double spacing, int perRow)
    {
        if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));
        if (perRow < 1) throw new ArgumentOutOfRangeException(nameof(perRow));
        var column = index % perRow;
        var row = index / perRow;
        return new Vec3(origin.X + column * (template.SizeX + spacing), origin.Y,
            origin.Z + row * (template.SizeZ + spacing));
    }
}
