/*
 * Plans a target point on the arena floor for each tactic, using a small 2D vector type and a
 * square arena model. Goal computes a raw point relative to the target or the bot and clamps it
 * WallMargin inside the walls. When a kiting or retreating bot is cornered, it slides the point
 * sideways instead.
 */
using System;

namespace UltimateCombatArena.Core.Bots;

/// <summary>
/// Motion in the horizontal plane (x and z, y is height). All the planning below works
/// on this value type so the navigation can be tested without the game engine.
/// </summary>
public readonly struct Planar
{
    public Planar(double x, double z)
    {
        X = x;
        Z = z;
    }

    public double X { get; }
    public double Z { get; }

    public double Length => Math.Sqrt(X * X + Z * Z);

    /// <summary>Unit vector in this direction, or <paramref name="fallback"/> when the length is about zero.</summary>
    public Planar Normalized(Planar fallback)
    {
        double length = Length;
        // The 1e-6 threshold avoids dividing by a length near zero.
        return length < 1e-6 ? fallback : new Planar(X / length, Z / length);
    }

    /// <summary>Counter-clockwise rotation in the horizontal plane, in degrees.</summary>
    public Planar Rotated(double degrees)
    {
        double radians = degrees * Math.PI / 180.0;
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        return new Planar(X * cos - Z * sin, X * sin + Z * cos);
    }

    public static Planar operator +(Planar a, Planar b) => new(a.X + b.X, a.Z + b.Z);
    public static Planar operator -(Planar a, Planar b) => new(a.X - b.X, a.Z - b.Z);
    public static Planar operator *(Planar a, double k) => new(a.X * k, a.Z * k);

    public static double Distance(Planar a, Planar b) => (a - b).Length;

    public override string ToString() => $"({X:0.0}, {Z:0.0})";
}

/// <summary>
/// The playable area, modelled as an axis-aligned square around a centre.
/// </summary>
public readonly struct ArenaArea
{
    public ArenaArea(Planar center, double halfSize)
    {
        Center = center;
        HalfSize = halfSize;
    }

    public Planar Center { get; }
    public double HalfSize { get; }

    public Planar Clamp(Planar p, double margin)
    {
        // A margin at or above HalfSize shrinks the square to its centre, and each axis is clamped
        // on its own.
        double edge = Math.Max(0, HalfSize - margin);
        return new Planar(
            Math.Max(Center.X - edge, Math.Min(Center.X + edge, p.X)),
            Math.Max(Center.Z - edge, Math.Min(Center.Z + edge, p.Z)));
    }

    /// <summary>How far the nearest wall is from a point; negative when already outside.</summary>
    public double WallDistance(Planar p)
    {
        // This uses the larger axis offset to match the square shape: a point at (10, 4) from the
        // centre with HalfSize 12 is 2 from the wall.
        return HalfSize - Math.Max(Math.Abs(p.X - Center.X), Math.Abs(p.Z - Center.Z));
    }
}

/// <summary>
/// Walking targets. Fighting bots strafe around their target on purpose: standing still in
/// front of a player is what makes a bot look stuck.
/// </summary>
public static class BotMovement
{
    /// <summary>Keep this far from the arena walls.</summary>
    public const double WallMargin = 3.0;

    /// <summary>
    /// Where the bot wants to stand for the given tactic, kept away from the arena walls.
    /// </summary>
    public static Planar Goal(Tactic tactic, Planar self, Planar target, double preferredMin, double preferredMax,
                              int strafeSign, ArenaArea area, CombatStyle style)
    {
        // When the bot stands on the target, the +x direction is used as the way back.
        Planar toSelf = (self - target).Normalized(new Planar(1, 0));
        double distance = Planar.Distance(self, target);
        // preferredMax is raised to at least preferredMin + 1, so a range of 10 to 20 gives 15 and
        // a range of 10 to 5 gives 10.5.
        double mid = (Math.Max(0, preferredMin) + Math.Max(preferredMin + 1, preferredMax)) / 2;

        // Idle keeps the current spot and skips the wall clamp.
        if (tactic == Tactic.Idle) return self;

        // Melee bots and Reposition walk onto the target, while a ranged approach stops at mid
        // range on the bot's side. Fight circles the target, with strafeSign picking the side:
        // melee uses 60 degrees at the current distance held between 1 and 2.5, and ranged uses 35
        // degrees at mid range kept within preferredMin and preferredMax. Kite and Retreat step 8
        // and 14 units away, bent sideways by a side component of 0.5 and 0.35.
        Planar goal = tactic switch
        {
            Tactic.Approach or Tactic.Reposition => style == CombatStyle.Melee || tactic == Tactic.Reposition
                ? target
                : target + toSelf * mid,
            Tactic.Finish => target + toSelf * Math.Min(mid,
                style == CombatStyle.Melee ? 1.5 : Math.Max(4, preferredMin)),
            Tactic.Fight => style == CombatStyle.Melee
                ? target + toSelf.Rotated(strafeSign * 60) * Math.Min(2.5, Math.Max(1, distance))
                : target + toSelf.Rotated(strafeSign * 35) * Math.Max(preferredMin,
                    Math.Min(preferredMax, mid)),
            Tactic.Kite => self + (toSelf + toSelf.Rotated(90 * strafeSign) * 0.5).Normalized(toSelf) * 8.0,
            Tactic.Retreat => self + (toSelf + toSelf.Rotated(90 * strafeSign) * 0.35).Normalized(toSelf) * 14.0,
            _ => target
        };

        Planar safe = area.Clamp(goal, WallMargin);

        // Pushed against a wall: turn along it, the way a player would.
        if ((tactic == Tactic.Kite || tactic == Tactic.Retreat) && Planar.Distance(safe, self) < 3)
        {
            // If the clamp left the goal within 3 units of the bot, the bot slides 10 units along
            // the wall side instead. When that way leads toward the target, it takes the opposite
            // way, which is not checked again.
            Planar along = toSelf.Rotated(90 * strafeSign);
            Planar otherWay = area.Clamp(self + along * 10, WallMargin);
            if (Planar.Distance(otherWay, target) < Planar.Distance(self, target))
                otherWay = area.Clamp(self - along * 10, WallMargin);
            return otherWay;
        }
        return safe;
    }
}
