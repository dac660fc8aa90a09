/*
 * Engine-free position used by the arena and dungeon layouts. The plug-in turns it into the
 * engine's vector at the point of use.
 */
using System.Globalization;

namespace UltimateCombatArena.Core.Arenas;

/// <summary>An immutable point or offset in metres.</summary>
public readonly struct Vec3
{
    public Vec3(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public override string ToString() =>
        string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", X, Y, Z);
}
