/*
 * The hub's fixed geometry in hub-local metres (origin at the floor's centre, +Z north). The
 * report stand backs onto the north wall, with two 13 m screens either side of a 0.8 m divider,
 * each inside a 0.6 m frame, between two columns. The practice corner lies against the south
 * wall: the dummy's dais, and behind it a sign raised above the dummy's head. The rules for the
 * dummy (when it has strayed from its spot, when helpers may hit it) live here too.
 */
using System;

namespace UltimateCombatArena.Core.Arenas;

/// <summary>Hub measures shared by the stand, the dummy corner and the training dummy.</summary>
public static class HubLayout
{
    /// <summary>Half the screens' span: the 0.4 m half divider plus one 13 m screen.</summary>
    public const double ScreensHalfWidth = DividerHalfWidth + ScreenWidth;

    /// <summary>Half the frame: the screens plus one 0.6 m side bar.</summary>
    public const double FrameHalfWidth = ScreensHalfWidth + 0.6;

    /// <summary>Half the stand: the frame plus the flanking columns (0.8 m out, 1 m capital radius).</summary>
    public const double StandHalfWidth = FrameHalfWidth + 1.8;

    /// <summary>Height of the screens' centre: halfway between their bottom at 2.6 m and top at 10.4 m.</summary>
    public const double ScreenCentreY = 6.5;

    private const double DividerHalfWidth = 0.4;
    private const double ScreenWidth = 13;
    /// <summary>Gap between the stand's back and the north wall.</summary>
    private const double StandWallGap = 0.5;
    private const double DaisTop = 0.2;
    /// <summary>How far the dummy may drift from its spot across the floor (its dais is 2.6 m in radius) and up or down.</summary>
    private const double StrayAcross = 2;
    private const double StrayUpDown = 3;
    /// <summary>Seconds after its owner's last hit during which a helper may attack the dummy.</summary>
    private const double HelperWindow = 2;

    /// <summary>Z of the stand's back face, just inside the north wall.</summary>
    public static double StandBackZ(double hubSize) => hubSize / 2 - StandWallGap;

    /// <summary>X of the centre of screen <paramref name="side"/> (-1 west, 1 east).</summary>
    public static double ScreenCentreX(int side) => Math.Sign(side) * (DividerHalfWidth + ScreensHalfWidth) / 2;

    /// <summary>Where the dummy stands: on its dais top, 4.4 m in front of the south wall.</summary>
    public static Vec3 DummySpot(double hubSize) => new Vec3(0, DaisTop, -hubSize / 2 + 4.4);

    /// <summary>
    /// Centre of the dummy's sign: behind the dais, 1.2 m in front of the south wall, and high
    /// enough that its frame (2 m below the centre) clears the dummy's head.
    /// </summary>
    public static Vec3 DummySignCentre(double hubSize) => new Vec3(0, 4.4, -hubSize / 2 + 1.2);

    /// <summary>Whether the dummy's feet are off its spot: more than 2 m across or 3 m up or down.</summary>
    public static bool DummyStrayed(Vec3 mark, Vec3 feet) =>
        Horizontal(mark, feet) > StrayAcross || Math.Abs(feet.Y - mark.Y) > StrayUpDown;

    /// <summary>
    /// A helper may attack the dummy only while its owner is practising: within 2 s of the
    /// owner's last hit, and never when the owner has not hit it.
    /// </summary>
    public static bool HelperMayAttackDummy(float? lastOwnHitTime, float now) =>
        lastOwnHitTime is { } last && now - last <= HelperWindow;

    /// <summary>Distance between two points across the floor, ignoring height.</summary>
    public static double Horizontal(Vec3 a, Vec3 b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z));
}
