/*
 * Holds the color type, the distance functions and the raster canvas the icon painters use. Every
 * shape is a function returning a signed distance, negative inside, zero on the edge and positive
 * outside, in a 256-unit design space. The canvas samples it at each pixel center, turns the
 * distance into coverage over one pixel or a wider softness band, and composites the paint over
 * its premultiplied buffer. Layers pile up in call order, and ToRgba32 converts the buffer to
 * straight- or premultiplied-alpha bytes at the end.
 */
using System;

namespace UltimateCombatArena.Core.Visuals
{
    /// <summary>Straight-alpha RGBA color; channels are 0..1, stored to bytes on export.</summary>
    public readonly struct Rgba
    {
        /// <summary>
        /// Channels are not clamped here; Times can push them above 1, and Fill clamps them when
        /// compositing.
        /// </summary>
        public Rgba(double r, double g, double b, double a = 1.0) { R = r; G = g; B = b; A = a; }

        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }

        /// <summary>
        /// Reads only the low 24 bits as 8-bit red, green and blue; e.g. 0xff0080 gives R 1, G 0, B
        /// 128/255.
        /// </summary>
        public static Rgba Hex(uint rgb, double a = 1.0)
            => new Rgba(((rgb >> 16) & 0xff) / 255.0, ((rgb >> 8) & 0xff) / 255.0, (rgb & 0xff) / 255.0, a);

        public static Rgba Lerp(Rgba a, Rgba b, double t)
        {
            // Clamping lets callers compute t from coordinates outside a shape's span; those
            // pixels keep the end color.
            t = Math.Max(0.0, Math.Min(1.0, t));
            return new Rgba(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t, a.A + (b.A - a.A) * t);
        }

        /// <summary>
        /// Scales color only and keeps alpha, so factors above 1 brighten and may exceed 1 until
        /// clamped.
        /// </summary>
        public Rgba Times(double k) => new Rgba(R * k, G * k, B * k, A);

        public Rgba WithAlpha(double a) => new Rgba(R, G, B, a);
    }

    /// <summary>
    /// Signed-distance functions: icons are defined once in a 256-unit design space and sampled at each
    /// pixel center, so one geometry definition exports any size.
    /// </summary>
    public static class Sdf
    {
        public static double Length(double x, double y) => Math.Sqrt(x * x + y * y);

        public static double Circle(double x, double y, double cx, double cy, double r)
            => Length(x - cx, y - cy) - r;

        /// <summary>
        /// Normalized radial distance scaled by the smaller radius: exact along the minor axis but
        /// lower than the true distance along the major one, e.g. with rx 100 and ry 12 a point 10
        /// units past the end reads 1.2, so those edges ramp wider.
        /// </summary>
        public static double Ellipse(double x, double y, double cx, double cy, double rx, double ry)
            => (Length((x - cx) / rx, (y - cy) / ry) - 1.0) * Math.Min(rx, ry);

        /// <summary>Rounded rectangle centered on (cx, cy) with half-extents hw/hh and corner radius r.</summary>
        public static double RoundBox(double x, double y, double cx, double cy, double hw, double hh, double r)
        {
            // Radius capped at the smaller half-extent, e.g. half-height 32 with radius 38 uses
            // 32.
            r = Math.Min(r, Math.Min(hw, hh));
            // q is the point's offset from the box shrunk by r, per axis.
            double qx = Math.Abs(x - cx) - hw + r, qy = Math.Abs(y - cy) - hh + r;
            // Outside, the length of q's positive part; inside, the larger of its negative
            // components; subtracting r restores the rounding. E.g. the center of a 10-by-10
            // half-extent box with r 2: q = (-8, -8), giving 0 - 8 - 2 = -10.
            return Length(Math.Max(qx, 0), Math.Max(qy, 0)) + Math.Min(Math.Max(qx, qy), 0) - r;
        }

        /// <summary>
        /// Uses rTop above the center row (y grows downward) and rBottom at or below it.
        /// </summary>
        public static double RoundBox(double x, double y, double cx, double cy, double hw, double hh, double rTop, double rBottom)
            => RoundBox(x, y, cx, cy, hw, hh, y < cy ? rTop : rBottom);

        /// <summary>Axis-aligned diamond (square rotated 45 deg); <paramref name="round"/> rounds the points.</summary>
        public static double Diamond(double x, double y, double cx, double cy, double r, double round = 0)
        {
            // Rotates the offset by 45 degrees; a square of half-extent r/√2 in that frame has
            // corners r from the center on both axes, e.g. r 15 puts the top point at cy - 15.
            double u = (x - cx + (y - cy)) / Math.Sqrt(2), v = (x - cx - (y - cy)) / Math.Sqrt(2), h = r / Math.Sqrt(2);
            return RoundBox(u, v, 0, 0, h, h, round);
        }

        public static double Segment(double x, double y, double ax, double ay, double bx, double by, double radius)
        {
            double dx = x - ax, dy = y - ay, ex = bx - ax, ey = by - ay;
            // Projection onto the segment, clamped to its ends, gives the nearest point;
            // subtracting radius makes a capsule.
            double t = Math.Max(0, Math.Min(1, (dx * ex + dy * ey) / (ex * ex + ey * ey)));
            return Length(dx - ex * t, dy - ey * t) - radius;
        }

        public static double Triangle(double x, double y, double ax, double ay, double bx, double by, double cx, double cy)
        {
            double Clamp(double t) => Math.Max(0, Math.Min(1, t));
            double e0x = bx - ax, e0y = by - ay, e1x = cx - bx, e1y = cy - by, e2x = ax - cx, e2y = ay - cy;
            double r0x = x - ax, r0y = y - ay, r1x = x - bx, r1y = y - by, r2x = x - cx, r2y = y - cy;
            // Each edge's nearest point comes from a clamped projection; dB, dC and dA keep the
            // squared distances.
            double t0 = Clamp((r0x * e0x + r0y * e0y) / (e0x * e0x + e0y * e0y));
            double t1 = Clamp((r1x * e1x + r1y * e1y) / (e1x * e1x + e1y * e1y));
            double t2 = Clamp((r2x * e2x + r2y * e2y) / (e2x * e2x + e2y * e2y));
            double dB = Sq(r0x - e0x * t0, r0y - e0y * t0), dC = Sq(r1x - e1x * t1, r1y - e1y * t1), dA = Sq(r2x - e2x * t2, r2y - e2y * t2);
            // w is the sign of the triangle's winding, so the inside test works for either vertex
            // order.
            double w = Math.Sign(e0x * e2y - e0y * e2x);
            double wB = w * (r0x * e0y - r0y * e0x), wC = w * (r1x * e1y - r1y * e1x), wA = w * (r2x * e2y - r2y * e2x);
            double d = Math.Sqrt(Math.Min(dB, Math.Min(dC, dA)));
            // A point on the outer side of any edge is outside and gets a positive distance;
            // otherwise the distance is negated.
            return Math.Min(wB, Math.Min(wC, wA)) < 0 ? d : -d;
        }

        /// <summary>Distance to an arc band of the given thickness between two angles; beyond the ends it falls back to the end points.</summary>
        public static double Arc(double x, double y, double cx, double cy, double r, double thickness, double from, double to)
        {
            // Atan2 returns values in (-π, π]; the loop lifts the angle into [from, from + 2π) so
            // one comparison with to decides.
            double angle = Math.Atan2(y - cy, x - cx);
            while (angle < from) angle += 2 * Math.PI;
            // Within the span: distance to the circle of radius r minus half the thickness.
            if (angle <= to) return Math.Abs(Length(x - cx, y - cy) - r) - thickness / 2;
            // Past either end, distance to the nearer end point gives round caps.
            double d0 = Length(x - (cx + r * Math.Cos(from)), y - (cy + r * Math.Sin(from)));
            double d1 = Length(x - (cx + r * Math.Cos(to)), y - (cy + r * Math.Sin(to)));
            return Math.Min(d0, d1) - thickness / 2;
        }

        /// <summary>
        /// Min keeps a point inside if either shape holds it; max only if both do.
        /// </summary>
        public static double Union(double a, double b) => Math.Min(a, b);
        public static double Intersect(double a, double b) => Math.Max(a, b);
        /// <summary>
        /// Inside a and outside b.
        /// </summary>
        public static double Subtract(double a, double b) => Math.Max(a, -b);

        private static double Sq(double x, double y) => x * x + y * y;
    }

    /// <summary>
    /// Premultiplied-alpha coverage buffer; <see cref="Fill"/> composites paint masked by an SDF "over" per layer.
    /// Rows are stored top-down.
    /// </summary>
    public sealed class IconCanvas
    {
        /// <summary>
        /// Coordinate range every shape and paint uses, whatever the pixel size.
        /// </summary>
        public const double DesignSize = 256.0;

        /// <summary>
        /// Premultiplied R, G, B, A per pixel, rows top to bottom; all zero, fully transparent, at
        /// start.
        /// </summary>
        private readonly double[] _px;

        public IconCanvas(int size)
        {
            // Sizes outside 8 to 2048 pixels are rejected.
            if (size < 8 || size > 2048) throw new ArgumentOutOfRangeException(nameof(size));
            Size = size;
            _px = new double[size * size * 4];
        }

        public int Size { get; }

        /// <summary>
        /// Composites <paramref name="paint"/> over the canvas wherever <paramref name="sdf"/> is inside (paint sampled
        /// in design units at each pixel center, coverage antialiased over one pixel). <paramref name="softness"/>
        /// > 0 widens the coverage ramp into a feathered falloff (drop shadows).
        /// </summary>
        public void Fill(Func<double, double, double> sdf, Func<double, double, Rgba> paint, double opacity = 1.0, double softness = 0.0)
        {
            // px is design units per pixel, e.g. 4 at size 64; band is the ramp width, one pixel
            // unless softness is larger, so softness below a pixel has no effect.
            double px = DesignSize / Size, band = Math.Max(px, softness);
            for (int y = 0; y < Size; y++)
            {
                double v = (y + 0.5) * px;
                for (int x = 0; x < Size; x++)
                {
                    double u = (x + 0.5) * px;
                    // Coverage is 0.5 on the edge, 1 at band/2 inside and 0 at band/2 outside;
                    // e.g. at size 256 with softness 16 it fades from d = -8 to d = 8.
                    double cov = Math.Max(0.0, Math.Min(1.0, 0.5 - sdf(u, v) / band));
                    // Skipping uncovered pixels also avoids calling paint for them.
                    if (cov <= 0) continue;
                    var c = paint(u, v);
                    double a = Math.Max(0.0, Math.Min(1.0, c.A * cov * opacity));
                    int o = (y * Size + x) * 4;
                    // Source-over on premultiplied values: new = color·a + old·(1 - a), with the
                    // paint's channels clamped to 0..1 first.
                    _px[o] = Clamp01(c.R) * a + _px[o] * (1 - a);
                    _px[o + 1] = Clamp01(c.G) * a + _px[o + 1] * (1 - a);
                    _px[o + 2] = Clamp01(c.B) * a + _px[o + 2] * (1 - a);
                    _px[o + 3] = a + _px[o + 3] * (1 - a);
                }
            }
        }

        public void Fill(Func<double, double, double> sdf, Rgba color, double opacity = 1.0, double softness = 0.0)
            => Fill(sdf, (u, v) => color, opacity, softness);

        /// <summary>Strokes the boundary of <paramref name="sdf"/> with a band of the given width centered on it.</summary>
        public void Stroke(Func<double, double, double> sdf, double width, Rgba color, double opacity = 1.0)
            => Fill((u, v) => Math.Abs(sdf(u, v)) - width / 2, color, opacity);

        /// <summary>Paints an outline first and the fill inside it.</summary>
        public void FillOutlined(Func<double, double, double> sdf, Func<double, double, Rgba> paint, double outline, Rgba outlineColor)
        {
            // Outline is the shape grown by outline units and painted first, so the fill leaves it
            // showing only as a rim.
            Fill((u, v) => sdf(u, v) - outline, outlineColor);
            Fill(sdf, paint);
        }

        /// <summary>
        /// Premultiplied alpha of pixel (x, y), with y = 0 the top row.
        /// </summary>
        public double AlphaAt(int x, int y) => _px[(y * Size + x) * 4 + 3];

        /// <summary>
        /// RGBA32 bytes, four per pixel. Rows run bottom to top by default, the order texture
        /// uploads take; <paramref name="bottomUp"/> false keeps the canvas's top-down order.
        /// Colour is straight alpha unless <paramref name="premultiply"/> asks for the buffer's
        /// premultiplied values.
        /// </summary>
        public byte[] ToRgba32(bool bottomUp = true, bool premultiply = false)
        {
            var bytes = new byte[Size * Size * 4];
            for (int row = 0; row < Size; row++)
            {
                // outRow is the output row: with bottomUp, buffer row 0 lands in the last output row.
                int outRow = bottomUp ? Size - 1 - row : row;
                for (int x = 0; x < Size; x++)
                {
                    int from = (row * Size + x) * 4, to = (outRow * Size + x) * 4;
                    double a = _px[from + 3];
                    // Straight alpha divides by alpha, e.g. alpha 0.5 with stored R 0.2 exports R
                    // 0.4, byte 102, where premultiplied keeps 0.2, byte 51; fully transparent
                    // pixels export as zero either way.
                    double Colour(double v) => premultiply ? v : (a > 0 ? v / a : 0);
                    bytes[to] = ToByte(Colour(_px[from]));
                    bytes[to + 1] = ToByte(Colour(_px[from + 1]));
                    bytes[to + 2] = ToByte(Colour(_px[from + 2]));
                    bytes[to + 3] = ToByte(a);
                }
            }
            return bytes;
        }

        private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);
        /// <summary>
        /// Clamps to 0..1, then rounds to the nearest of 0..255.
        /// </summary>
        private static byte ToByte(double v) => (byte)Math.Round(Clamp01(v) * 255.0);
    }
}
