/*
 * Builds the game's item icons as ordered stacks of canvas fills, each pairing a signed-distance
 * shape in the 256-unit design space with a flat or gradient paint. Chest lays a shared floor
 * shadow and then hands the canvas to one of three painters, while RerollToken draws its coin
 * directly; the helpers only ever add layers to the canvas they are given. Because each fill
 * composites over what is already there, call order is the layering: a dark shape grown by a few
 * units goes down first as an outline, then the same shape without the offset on top. Most
 * gradients divide by the shape's own span so t runs 0 to 1 across it.
 */
using System;
using UltimateCombatArena.Core.Chests;

namespace UltimateCombatArena.Core.Visuals
{
    /// <summary>World icons, authored once at 256 design units.</summary>
    public static class ArenaIcons
    {
        /// <summary>
        /// Near-black used for the outline layers under the wooden chest's parts.
        /// </summary>
        private static readonly Rgba Ink = Rgba.Hex(0x120c08);

        /// <summary>Chest silhouette + paint.</summary>
        public static IconCanvas Chest(ChestType type, int size)
        {
            var canvas = new IconCanvas(size);
            // The shadow goes first so the chest covers its upper half.
            Shadow(canvas);
            switch (type)
            {
                // Small passes no gem, so WoodenChest draws a keyhole instead; Medium and Large
                // get a gem, and only Large passes studs.
                case ChestType.Small: WoodenChest(canvas, Rgba.Hex(0x8f5a30), Rgba.Hex(0xb07040), Rgba.Hex(0xb9bec6), null, false); break;
                case ChestType.Medium: WoodenChest(canvas, Rgba.Hex(0x6d4426), Rgba.Hex(0x8a5530), Rgba.Hex(0x6fb84c), Rgba.Hex(0x8cf060), false); break;
                case ChestType.Large: WoodenChest(canvas, Rgba.Hex(0x5c1714), Rgba.Hex(0x7d201b), Rgba.Hex(0xf2c14e), Rgba.Hex(0xff4a3a), true); break;
                case ChestType.Equipment: Barrel(canvas); break;
                // Every chest type not matched above falls through to the lunar chest.
                default: LunarPod(canvas); break;
            }
            return canvas;
        }

        /// <summary>Reroll token: a coin with a bright ring and two arrows chasing round it.</summary>
        public static IconCanvas RerollToken(int size)
        {
            var c = new IconCanvas(size);
            // Feathered shadow under the coin: softness 14 spreads its edge over 14 units instead
            // of one pixel.
            c.Fill((u, v) => Sdf.Ellipse(u, v, 128, 236, 80, 10), new Rgba(0, 0, 0, 0.35), 1, 14);
            c.Fill((u, v) => Sdf.Circle(u, v, 128, 128, 108), Rgba.Hex(0x06323a));
            // t = (v - 26) / 204 runs from the disc's top edge (128 - 102) to its bottom (128 +
            // 102), so the light color sits on top.
            c.Fill((u, v) => Sdf.Circle(u, v, 128, 128, 102), (u, v) => Rgba.Lerp(Rgba.Hex(0x7ff0f0), Rgba.Hex(0x168494), (v - 26) / 204));
            // Same for the inner face: from 128 - 84 = 44 to 128 + 84 = 212, a span of 168.
            c.Fill((u, v) => Sdf.Circle(u, v, 128, 128, 84), (u, v) => Rgba.Lerp(Rgba.Hex(0x3fc6d0), Rgba.Hex(0x0f5f6e), (v - 44) / 168));
            c.Stroke((u, v) => Sdf.Circle(u, v, 128, 128, 92), 3, new Rgba(1, 1, 1, 0.45));
            c.Fill((u, v) => Sdf.Ellipse(u, v, 96, 70, 46, 22), new Rgba(1, 1, 1, 0.22), 1, 18);
            var ring = Rgba.Hex(0xf4ffff); var arrow = Rgba.Hex(0x06323a);
            // Two arcs of 0.68π each start a full π apart: -0.95π to -0.27π and 0.05π to 0.73π;
            // with v growing downward, increasing angle turns clockwise on screen. This loop lays
            // both dark outlines (shapes grown by 4 units) before either bright arrow, so the
            // second outline never cuts into the first arrow.
            foreach (var start in new[] { -System.Math.PI * 0.95, System.Math.PI * 0.05 })
            {
                double end = start + System.Math.PI * 0.68;
                c.Fill((u, v) => Sdf.Arc(u, v, 128, 128, 52, 16, start, end) - 4, arrow);
                c.Fill((u, v) => ArrowHead(u, v, 128, 128, 52, end) - 4, arrow);
            }
            // Same arcs and heads without the offset, in the ring color over the outlines.
            foreach (var start in new[] { -System.Math.PI * 0.95, System.Math.PI * 0.05 })
            {
                double end = start + System.Math.PI * 0.68;
                c.Fill((u, v) => Sdf.Arc(u, v, 128, 128, 52, 16, start, end), ring);
                c.Fill((u, v) => ArrowHead(u, v, 128, 128, 52, end), ring);
            }
            return c;
        }

        /// <summary>
        /// Triangle pointing the way the angle increases at the arc's end point: tip 26 units ahead
        /// on the tangent, base 4 units back and 22 units either side along the radius, so the
        /// 44-unit base overhangs the 16-unit arc band.
        /// </summary>
        private static double ArrowHead(double u, double v, double cx, double cy, double r, double angle)
        {
            double ex = cx + r * System.Math.Cos(angle), ey = cy + r * System.Math.Sin(angle);
            double tx = -System.Math.Sin(angle), ty = System.Math.Cos(angle);
            double nx = System.Math.Cos(angle), ny = System.Math.Sin(angle);
            return Sdf.Triangle(u, v, ex + tx * 26, ey + ty * 26,
                ex - tx * 4 + nx * 22, ey - ty * 4 + ny * 22,
                ex - tx * 4 - nx * 22, ey - ty * 4 - ny * 22);
        }

        /// <summary>
        /// Soft floor shadow centered at y 222 under the chest; softness 16 feathers its edge.
        /// </summary>
        private static void Shadow(IconCanvas c)
            => c.Fill((u, v) => Sdf.Ellipse(u, v, 128, 222, 100, 12), new Rgba(0, 0, 0, 0.45), 1, 16);

        /// <summary>Lid silhouette shared by the body and strap clips.</summary>
        private static double Lid(double u, double v)
            => Sdf.RoundBox(u, v, 128, 100, 92, 32, 38, 6);

        /// <summary>
        /// Body spans y 122 to 214 and x 40 to 216; the lid spans y 68 to 132 and is painted later,
        /// covering the body's top. The lid's top radius of 38 is cut by RoundBox to its
        /// half-height 32.
        /// </summary>
        private static double Body(double u, double v)
            => Sdf.RoundBox(u, v, 128, 168, 88, 46, 10);

        /// <summary>
        /// Outer chest shape that outlines, straps and glow slits are clipped to.
        /// </summary>
        private static double Silhouette(double u, double v)
            => Sdf.Union(Lid(u, v), Body(u, v));

        /// <summary>
        /// Paints back to front: outline, body, body grooves, lid, lid grooves, lid highlight,
        /// straps with rivets, seam band, optional corner studs, lock plate, then a gem or keyhole.
        /// All metal shades are multiples of metal via Times.
        /// </summary>
        private static void WoodenChest(IconCanvas c, Rgba wood, Rgba lidWood, Rgba metal, Rgba? gem, bool studs)
        {
            c.Fill((u, v) => Silhouette(u, v) - 6, Ink);
            // t = (v - 122) / 92 spans the body top to bottom; Lerp clamps t, so rows beyond it
            // keep the end colors.
            c.Fill(Body, (u, v) => Rgba.Lerp(wood.Times(1.15), wood.Times(0.7), (v - 122) / 92));
            for (int i = 0; i < 2; i++)
            {
                double y = 152 + i * 28;
                // Dark lines at y 152 and 180, intersected with the body so they stop at its
                // rounded sides.
                c.Fill((u, v) => Sdf.Intersect(Sdf.RoundBox(u, v, 128, y, 90, 1.6, 1), Body(u, v)), new Rgba(0, 0, 0, 0.35));
            }
            c.Fill(Lid, (u, v) => Rgba.Lerp(lidWood.Times(1.3), lidWood.Times(0.9), (v - 68) / 64));
            for (int i = 0; i < 2; i++)
            {
                double y = 92 + i * 20;
                c.Fill((u, v) => Sdf.Intersect(Sdf.RoundBox(u, v, 128, y, 92, 1.4, 1), Lid(u, v)), new Rgba(0, 0, 0, 0.25));
            }
            // |Lid + 7| - 2.5 is a 5-unit band around the contour 7 units inside the lid edge;
            // intersecting with v - 96 keeps only the part above y 96, a highlight along the lid's
            // top.
            c.Fill((u, v) => Sdf.Intersect(Math.Abs(Lid(u, v) + 7) - 2.5, v - 96), new Rgba(1, 1, 1, 0.3));

            // One gradient over y 60 to 220 shared by every metal part, so straps, band and lock
            // shade as one piece.
            Func<double, double, Rgba> steel = (u, v) => Rgba.Lerp(metal.Times(1.25), metal.Times(0.75), (v - 60) / 160);
            foreach (double sx in new[] { 74.0, 182 })
            {
                // Clipping to Silhouette + 0.5 and then growing by 3 lets the strap outline reach
                // at most 2.5 units past the chest edge, inside the chest's 6-unit ink outline.
                c.Fill((u, v) => Sdf.Intersect(Sdf.RoundBox(u, v, sx, 141, 12, 80, 2), Silhouette(u, v) + 0.5) - 3, Ink);
                c.Fill((u, v) => Sdf.Intersect(Sdf.RoundBox(u, v, sx, 141, 9, 80, 2), Silhouette(u, v)), steel);
                foreach (double ry in new[] { 88.0, 160, 196 })
                {
                    // Rivets at y 88 on the lid and 160 and 196 on the body, in a darker shade of
                    // the metal.
                    c.Fill((u, v) => Sdf.Circle(u, v, sx, ry, 3.2), metal.Times(0.55));
                }
            }
            // Band over the lid/body seam at y 128; it is not clipped, so with half-width 96 and a
            // 3-unit outline it spans x 29 to 227, past the chest sides.
            c.Fill((u, v) => Sdf.RoundBox(u, v, 128, 128, 96, 7, 3) - 3, Ink);
            c.Fill((u, v) => Sdf.RoundBox(u, v, 128, 128, 96, 7, 3), steel);
            if (studs)
            {
                // Four corner studs, each a radius-7 ink ring around a radius-5 metal dome whose
                // gradient spans cy - 5 to cy + 5.
                foreach (double sx in new[] { 52.0, 204 })
                    foreach (double sy in new[] { 140.0, 200 })
                    {
                        double cx = sx, cy = sy;
                        c.Fill((u, v) => Sdf.Circle(u, v, cx, cy, 7), Ink);
                        c.Fill((u, v) => Sdf.Circle(u, v, cx, cy, 5), (u, v) => Rgba.Lerp(metal.Times(1.3), metal.Times(0.7), (v - cy + 5) / 10));
                    }
            }
            // Lock plate centered at (128, 138), 42 by 50 units.
            c.Fill((u, v) => Sdf.RoundBox(u, v, 128, 138, 21, 25, 7) - 3, Ink);
            c.Fill((u, v) => Sdf.RoundBox(u, v, 128, 138, 21, 25, 7), steel);
            if (gem is Rgba g)
            {
                // Glow of radius 26 feathered over 20 units behind the gem.
                c.Fill((u, v) => Sdf.Circle(u, v, 128, 138, 26), g.WithAlpha(0.35), 1, 20);
                c.Fill((u, v) => Sdf.Diamond(u, v, 128, 138, 15, 2) - 2, Ink);
                // t = (v - 123) / 30 spans the diamond from its top point (138 - 15) to its
                // bottom.
                c.Fill((u, v) => Sdf.Diamond(u, v, 128, 138, 15, 2), (u, v) => Rgba.Lerp(g.Times(1.4), g.Times(0.7), (v - 123) / 30));
                // Small highlight 4 units left and 5 up from the gem center.
                c.Fill((u, v) => Sdf.Diamond(u, v, 124, 133, 5, 1), new Rgba(1, 1, 1, 0.75));
            }
            else
            {
                // Keyhole: a circle at y 133 joined with a narrow slot below it.
                c.Fill((u, v) => Sdf.Union(Sdf.Circle(u, v, 128, 133, 5.5), Sdf.RoundBox(u, v, 128, 143, 2.8, 8, 1)), Ink);
            }
        }

        /// <summary>
        /// Steel barrel with bulging sides, vertical staves, two orange hoops, an elliptical top
        /// and an orange diamond emblem.
        /// </summary>
        private static void Barrel(IconCanvas c)
        {
            var steel = Rgba.Hex(0x4a5058);
            var orange = Rgba.Hex(0xff9426);
            // t maps y 62 to 218 onto -1 to 1 and is clamped, so f = 1 + 0.13 cos(tπ/2) is 1.13 at
            // y 140 and 1 at and beyond those rows. Dividing u - 128 by f widens the box sideways,
            // e.g. half-width 60 becomes 67.8 at the middle.
            Func<double, double, double> body = (u, v) =>
            {
                double t = (v - 140) / 78;
                double f = 1 + 0.13 * Math.Cos(Math.Max(-1, Math.Min(1, t)) * Math.PI / 2);
                return Sdf.RoundBox(128 + (u - 128) / f, v, 128, 140, 60, 78, 22) * Math.Min(1, f);
            };
            c.Fill((u, v) => body(u, v) - 6, Ink);
            // Brightest at u = 112, left of center, reaching the dark color 80 units away on
            // either side.
            c.Fill(body, (u, v) => Rgba.Lerp(steel.Times(1.35), steel.Times(0.6), Math.Abs(u - 112) / 80));
            foreach (double sx in new[] { 96.0, 128, 160 })
                c.Fill((u, v) => Sdf.Intersect(Sdf.RoundBox(u, v, sx, 140, 1.3, 80, 1), body(u, v)), new Rgba(0, 0, 0, 0.3));
            foreach (double y in new[] { 84.0, 196 })
            {
                // Hoop outline is 3 units taller each side and clipped to the body grown by 3,
                // inside the barrel's 6-unit outline.
                c.Fill((u, v) => Sdf.Intersect(Sdf.RoundBox(u, v, 128, y, 90, 9, 2), body(u, v) - 3), Ink);
                // t spans the hoop's height, y - 6 to y + 6.
                c.Fill((u, v) => Sdf.Intersect(Sdf.RoundBox(u, v, 128, y, 90, 6, 2), body(u, v)), (u, v) => Rgba.Lerp(orange.Times(1.2), orange.Times(0.7), (v - y + 6) / 12));
            }
            // Top opening: an outlined light rim with a darker inner ellipse one unit lower.
            c.Fill((u, v) => Sdf.Ellipse(u, v, 128, 66, 62, 13) - 4, Ink);
            c.Fill((u, v) => Sdf.Ellipse(u, v, 128, 66, 62, 13), steel.Times(1.5));
            c.Fill((u, v) => Sdf.Ellipse(u, v, 128, 67, 48, 8), steel.Times(0.8));
            c.Fill((u, v) => Sdf.Circle(u, v, 128, 140, 34), orange.WithAlpha(0.35), 1, 24);
            c.Fill((u, v) => Sdf.Diamond(u, v, 128, 140, 26, 3) - 3, Ink);
            // t spans the diamond from 140 - 26 = 114 over 52 units.
            c.Fill((u, v) => Sdf.Diamond(u, v, 128, 140, 26, 3), (u, v) => Rgba.Lerp(orange.Times(1.35), orange.Times(0.8), (v - 114) / 52));
            // Two offset dark triangles drawn over the diamond.
            c.Fill((u, v) => Sdf.Triangle(u, v, 134, 120, 118, 144, 130, 144), Rgba.Hex(0x3a1a04));
            c.Fill((u, v) => Sdf.Triangle(u, v, 126, 136, 138, 136, 122, 160), Rgba.Hex(0x3a1a04));
        }

        /// <summary>Lunar chest: same chest silhouette, swapped paint — metal shell, glow slits and a crescent moon mark.</summary>
        private static void LunarPod(IconCanvas c)
        {
            var shell = Rgba.Hex(0x1b2240);
            var glow = Rgba.Hex(0x6f9dff);
            // Same silhouette outline as the wooden chest, in its own near-black.
            c.Fill((u, v) => Silhouette(u, v) - 6, Rgba.Hex(0x05070f));
            c.Fill(Body, (u, v) => Rgba.Lerp(shell.Times(1.3), shell.Times(0.6), (v - 122) / 92));
            // The lid uses a brighter multiple of the shell (1.8 to 1.0) than the body (1.3 to
            // 0.6) so the two parts read apart.
            c.Fill(Lid, (u, v) => Rgba.Lerp(shell.Times(1.8), shell.Times(1.0), (v - 68) / 64));
            // Same top-edge band as the wooden lid highlight, tinted with the glow color.
            c.Fill((u, v) => Sdf.Intersect(Math.Abs(Lid(u, v) + 7) - 2.5, v - 96), glow.WithAlpha(0.45));
            foreach (double sx in new[] { 74.0, 182 })
            {
                // Each slit, where the wooden straps would be, is a soft halo 10 units wide
                // feathered over 10 units, then a bright core 6 wide, both clipped to the
                // silhouette.
                c.Fill((u, v) => Sdf.Intersect(Sdf.RoundBox(u, v, sx, 141, 5, 80, 2), Silhouette(u, v)), glow.WithAlpha(0.35), 1, 10);
                c.Fill((u, v) => Sdf.Intersect(Sdf.RoundBox(u, v, sx, 141, 3, 80, 2), Silhouette(u, v)), glow.Times(1.2));
            }
            // Same halo-then-core pair along the seam at y 128.
            c.Fill((u, v) => Sdf.Intersect(Sdf.RoundBox(u, v, 128, 128, 96, 4, 2), Silhouette(u, v)), glow.WithAlpha(0.4), 1, 10);
            c.Fill((u, v) => Sdf.Intersect(Sdf.RoundBox(u, v, 128, 128, 96, 2.5, 1), Silhouette(u, v)), glow.Times(1.2));
            c.Fill((u, v) => Sdf.Circle(u, v, 128, 150, 40), glow.WithAlpha(0.4), 1, 30);
            // Crescent: a radius-24 circle at (128, 150) minus a radius-20 circle shifted 12 right
            // and 8 up.
            Func<double, double, double> moon = (u, v) => Sdf.Subtract(Sdf.Circle(u, v, 128, 150, 24), Sdf.Circle(u, v, 140, 142, 20));
            c.Fill((u, v) => moon(u, v) - 3, Rgba.Hex(0x05070f));
            // t spans the moon's height, 126 to 174, pale at the top to glow color at the bottom.
            c.Fill(moon, (u, v) => Rgba.Lerp(Rgba.Hex(0xeaf2ff), glow, (v - 126) / 48));
        }
    }
}
