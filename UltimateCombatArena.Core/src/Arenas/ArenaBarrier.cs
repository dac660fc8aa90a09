/*
 * The numbers behind the barrier glow: how strongly a wall answers a body near it, how large the
 * lit patch is, and how the light fades from the patch centre to its rim. Smoothstep curves keep
 * both ends soft, so the glow neither pops in nor shows a hard edge.
 */
using System;

namespace UltimateCombatArena.Core.Arenas;

/// <summary>Glow strength and patch size of an arena barrier near a body.</summary>
public static class ArenaBarrier
{
    /// <summary>A body further than this from a wall leaves it dark, in metres.</summary>
    private const double Range = 5;

    private const double MinRadius = 2;
    private const double MaxRadius = 6;

    /// <summary>
    /// 1 when the body touches or crosses the wall (distance 0 or less, positive inside), falling
    /// smoothly to 0 at 5 m; e.g. 1.2 m gives about 0.85.
    /// </summary>
    public static double Proximity(double signedDistance) => 1 - Smooth(signedDistance / Range);

    /// <summary>Radius of the lit patch: 2 m at the faintest, 6 m at full proximity.</summary>
    public static double PatchRadius(double proximity) =>
        MinRadius + (MaxRadius - MinRadius) * Math.Max(0, Math.Min(1, proximity));

    /// <summary>Light at <paramref name="distance"/> from the patch centre: 1 there, 0 at the radius and beyond.</summary>
    public static double Falloff(double distance, double radius) =>
        radius > 0 ? 1 - Smooth(distance / radius) : 0;

    /// <summary>Smoothstep of t clamped to 0..1.</summary>
    private static double Smooth(double t)
    {
        t = Math.Max(0, Math.Min(1, t));
        return t * t * (3 - 2 * t);
    }
}
