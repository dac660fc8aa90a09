/*
 * Paints reward icons procedurally: each public method creates an IconCanvas of the requested size
 * and layers Fill and Stroke calls on it. Each call takes a signed-distance function over fixed
 * coordinates centred on 128, negative inside the shape, so the size argument only ever reaches
 * the canvas constructor. Trophy hands off to the private Cup, Laurel and ChampionRelic painters.
 * Award layers a seal and then passes its id to Glyph, which builds a silhouette from Sdf
 * primitives and the local Shield, Heart and Star fields. Paint order is the layering: a slightly
 * larger Ink shape goes down first and its coloured copy follows, which leaves a dark edge.
 */
using System;
using UltimateCombatArena.Core.Endgame.Awards;

namespace UltimateCombatArena.Core.Visuals
{
    /// <summary>
    /// Procedural trophies for Hall of Fame (one art per result type), award seals and
    /// rune emblems. Everything is built from signed-distance fields, so nothing is
    /// loaded from disk and every size renders the same artwork.
    /// </summary>
    public static class TrophyIcons
    {
        // Shared palette.
        static readonly Rgba Ink = Rgba.Hex(0x0D0907);
        /// <summary>
        /// GoldLight, Gold and GoldDark are the light, base and dark tones of the main cup.
        /// GoldLight and GoldDark also shade the champion relic's rays and crown.
        /// </summary>
        static readonly Rgba GoldLight = Rgba.Hex(0xFFE08A);
        static readonly Rgba Gold = Rgba.Hex(0xE0A93A);
        static readonly Rgba GoldDark = Rgba.Hex(0x7A4C12);
        /// <summary>
        /// These two tones shade the stone plinths under every cup and under the relic.
        /// </summary>
        static readonly Rgba StoneLight = Rgba.Hex(0x5A5550);
        static readonly Rgba StoneDark = Rgba.Hex(0x24211F);

        /// <summary>One trophy per recorded result type.</summary>
        public static IconCanvas Trophy(TrophyArt art, int size)
        {
            // The shadow is filled first so all later artwork sits on it: a flat ellipse at y 238,
            // 84 wide and 10 tall, blurred by 12, under every base.
            var canvas = new IconCanvas(size);
            canvas.Fill((x, y) => Sdf.Ellipse(x, y, 128, 238, 84, 10),
                new Rgba(0, 0, 0, 0.40), softness: 12);

            // Main, Bonus and Joke share Cup and differ only in colours and the two flags. Any
            // other value, including one not named here, draws the champion's relic.
            switch (art)
            {
                case TrophyArt.Main:    // gold cup with a blue gem
                    Cup(canvas, Gold, GoldLight, GoldDark, Rgba.Hex(0x5FD7FF), Rgba.Hex(0x1A6FB0),
                        handles: true, dent: false);
                    break;
                case TrophyArt.Bonus:   // bronze cup with a laurel
                    Cup(canvas, Rgba.Hex(0xC9824A), Rgba.Hex(0xF2C08A), Rgba.Hex(0x5E3118),
                        Rgba.Hex(0xC68CFF), Rgba.Hex(0x5A2A9E), handles: true, dent: false);
                    // Laurel runs after Cup, so its leaves paint over the cup's sides. It uses the
                    // same light tone that was passed to Cup just above.
                    Laurel(canvas, Rgba.Hex(0xF2C08A));
                    break;
                case TrophyArt.Joke:    // no handles, dented and cracked
                    Cup(canvas, Rgba.Hex(0x7D8A52), Rgba.Hex(0xB5C27A), Rgba.Hex(0x3A3F22),
                        Rgba.Hex(0xFF9A3C), Rgba.Hex(0x8A3D0C), handles: false, dent: true);
                    break;
                default:                // the champion's relic
                    ChampionRelic(canvas);
                    break;
            }
            return canvas;
        }

        /// <summary>A round award seal, ringed in its category colour.</summary>
        public static IconCanvas Award(string id, AwardCategory category, int size)
        {
            var canvas = new IconCanvas(size);
            // The accent drives the ring gradient, the inner stroke and the glyph colours, so
            // every category-dependent colour comes from CategoryColor.
            Rgba accent = CategoryColor(category);

            // This is a shadow disc 6 units below the seal centre, blurred, followed by an Ink
            // disc of the same radius 112 that becomes the seal's dark outer edge.
            canvas.Fill((x, y) => Sdf.Circle(x, y, 128, 134, 112), new Rgba(0, 0, 0, 0.45), softness: 10);
            canvas.Fill((x, y) => Sdf.Circle(x, y, 128, 128, 112), Ink);
            // In the accent ring, the gradient parameter runs from 0 at y 22 to 1 at y 234,
            // exactly the top and bottom of this radius-106 disc. It goes from the accent times
            // 1.25 at the top to the accent times 0.55 at the bottom.
            canvas.Fill((x, y) => Sdf.Circle(x, y, 128, 128, 106),
                (x, y) => Rgba.Lerp(accent.Times(1.25), accent.Times(0.55), (y - 22) / 212));
            // The dark face leaves a 16-unit band of ring visible. Its parameter (y - 38) / 180
            // likewise spans its own extent, 38 to 218.
            canvas.Fill((x, y) => Sdf.Circle(x, y, 128, 128, 90),
                (x, y) => Rgba.Lerp(Rgba.Hex(0x2A2522), Rgba.Hex(0x110E0C), (y - 38) / 180));

            // twelve dark studs around the ring
            for (int i = 0; i < 12; i++)
            {
                // Studs sit every 30 degrees on radius 98, midway between the face edge at 90 and
                // the ring edge at 106, so they stay on the accent band. The loop-local cx and cy
                // give each lambda its own centre.
                double a = i * Math.PI / 6;
                double cx = 128 + 98 * Math.Cos(a), cy = 128 + 98 * Math.Sin(a);
                canvas.Fill((x, y) => Sdf.Diamond(x, y, cx, cy, 4.5, 0), Ink.WithAlpha(0.7));
            }
            // This thin line on radius 90 is drawn after the studs and covers the seam between
            // face and ring.
            canvas.Stroke((x, y) => Sdf.Circle(x, y, 128, 128, 90), 3, accent.Times(1.4).WithAlpha(0.8));

            // The Joke category always gets one fixed glyph colour. Every other category mixes its
            // accent, times 1.6, 45 percent of the way toward white.
            Rgba glyph = category == AwardCategory.Joke ? Rgba.Hex(0xE8D8B0)
                       : Rgba.Lerp(accent.Times(1.6), Rgba.Hex(0xFFFFFF), 0.45);
            // Glyph receives the accent as well, for the darker detail marks some glyphs paint
            // over their silhouette.
            Glyph(canvas, id, glyph, accent);

            // A soft sheen toward the upper left is painted last, so it also lies over the glyph.
            canvas.Fill((x, y) => Sdf.Ellipse(x, y, 100, 70, 52, 24), new Rgba(1, 1, 1, 0.10),
                softness: 20);
            return canvas;
        }

        /// <summary>A seeded rune: a few strokes on a 3x3 grid around a vertical stem,
        /// finished with a ring or a diamond, all in one colour.</summary>
        public static IconCanvas Rune(int id, int size, Rgba color)
        {
            // The same id always yields the same rune, because every random choice comes from
            // state, and state is seeded only by id.
            var canvas = new IconCanvas(size);
            // The id is multiplied in 64-bit arithmetic, which cannot overflow for any int. The
            // unchecked cast keeps the low 32 bits, and the result is xored with a constant.
            // Because the multiplier is odd, different int ids give different seeds.
            uint state = unchecked((uint)(id * 2654435761L) ^ 0x9E3779B9u);
            int Next(int range)
            {
                // Three shift-xor steps advance state on every call. The order of Next calls
                // therefore fixes the picture: adding or moving one call changes everything drawn
                // after it. The remainder keeps results in 0 to range - 1, and range must be
                // positive.
                state ^= state << 13; state ^= state >> 17; state ^= state << 5;
                return (int)(state % (uint)range);
            }

            var glow = color.WithAlpha(0.35);
            // The first draw sets the number of marks, three to five.
            var marks = new (double Ax, double Ay, double Bx, double By)[3 + Next(3)];
            // Grid points are indexed 0 to 8 row by row. index % 3 picks the column and index / 3
            // the row, so index 4 is the centre (128, 128).
            double[] columns = { 78, 128, 178 }, rows = { 58, 128, 198 };
            for (int m = 0; m < marks.Length; m++)
            {
                // b is a moved on by 1 to 8 steps modulo 9, so it never equals a and no mark has
                // zero length. For example, a = 4 with Next(8) = 3 gives b = 8, a stroke from
                // (128, 128) to (178, 198).
                int a = Next(9), b = (a + 1 + Next(8)) % 9;
                marks[m] = (columns[a % 3], rows[a / 3], columns[b % 3], rows[b / 3]);
            }
            // All glows go down before any solid stroke, so a later mark's glow never dims an
            // earlier mark's stroke.
            foreach (var m in marks)
                canvas.Fill((x, y) => Sdf.Segment(x, y, m.Ax, m.Ay, m.Bx, m.By, 14), glow, softness: 16);
            foreach (var m in marks)
                canvas.Fill((x, y) => Sdf.Segment(x, y, m.Ax, m.Ay, m.Bx, m.By, 7), color);
            // The stem is the same for every id: it runs from y 30 to 226 down the middle column,
            // over the marks.
            canvas.Fill((x, y) => Sdf.Segment(x, y, 128, 30, 128, 226, 5), color);
            // The final draw picks the centre ornament: a stroked ring of radius 34 or a filled
            // diamond.
            if (Next(2) == 0)
                canvas.Stroke((x, y) => Sdf.Circle(x, y, 128, 128, 34), 7, color);
            else
                canvas.Fill((x, y) => Sdf.Diamond(x, y, 128, 128, 20, 0), color);
            return canvas;
        }

        /// <summary>A white rune ring: a banded rim with alternating ornaments, six spokes
        /// and two interlaced triangles. Pure white; color comes later.</summary>
        public static IconCanvas RuneCircle(int size, int marks)
        {
            var canvas = new IconCanvas(size);
            var white = new Rgba(1, 1, 1, 1);

            // Soft band between the two rim lines, then the rim lines and the inner ring.
            canvas.Fill((x, y) => Math.Max(Sdf.Circle(x, y, 128, 128, 120), -Sdf.Circle(x, y, 128, 128, 104)),
                white.WithAlpha(0.18), softness: 6);
            // The band above takes the max of the outer disc and the negated inner disc, which is
            // negative only between radii 104 and 120. These strokes then mark radii 118, 102 and
            // 62; the last one bounds the star.
            canvas.Stroke((x, y) => Sdf.Circle(x, y, 128, 128, 118), 3, white);
            canvas.Stroke((x, y) => Sdf.Circle(x, y, 128, 128, 102), 2, white.WithAlpha(0.8));
            canvas.Stroke((x, y) => Sdf.Circle(x, y, 128, 128, 62), 2, white.WithAlpha(0.7));

            for (int i = 0; i < marks; i++)
            {
                // Marks are spread evenly, 360 / marks degrees apart, on radius 110, between the
                // two rim lines. A count of 0 or less draws none, and the division only runs
                // inside the loop.
                double a = i * 2 * Math.PI / marks;
                double cos = Math.Cos(a), sin = Math.Sin(a);
                // (cos, sin) is the outward direction at the mark. The bar below runs 5 units each
                // way along its perpendicular (sin, -cos), so it lies along the rim instead of
                // pointing at the centre.
                double px = 128 + 110 * cos, py = 128 + 110 * sin;
                // Cycle three ornament shapes around the rim - a diamond, a short bar and a
                // small ring - so no two adjacent marks look the same.
                int kind = i % 3;
                // When marks is not a multiple of three, the wrap from the last mark to the first
                // repeats a shape. For example, 4 marks give diamond, bar, ring, diamond.
                if (kind == 0)
                    canvas.Fill((x, y) => Sdf.Diamond(x, y, px, py, 6, 0), white);
                else if (kind == 1)
                    canvas.Fill((x, y) => Sdf.Segment(x, y, px - 5 * sin, py + 5 * cos, px + 5 * sin, py - 5 * cos, 1.6), white);
                else
                    canvas.Stroke((x, y) => Sdf.Circle(x, y, px, py, 4), 1.6, white);
            }

            // Six spokes between the inner ring and the rim, offset 30 degrees.
            for (int k = 0; k < 6; k++)
            {
                // Spokes sit at 30, 90, 150, 210, 270 and 330 degrees. Each runs from the inner
                // ring at radius 62 to the inner rim line at 102.
                double a = k * Math.PI / 3 + Math.PI / 6;
                double x1 = 128 + 62 * Math.Cos(a), y1 = 128 + 62 * Math.Sin(a);
                double x2 = 128 + 102 * Math.Cos(a), y2 = 128 + 102 * Math.Sin(a);
                canvas.Fill((x, y) => Sdf.Segment(x, y, x1, y1, x2, y2, 1.4), white.WithAlpha(0.8));
            }
            // Two triangles, turned 60 degrees apart, form a star inside the inner ring.
            for (int k = 0; k < 2; k++)
            {
                // Triangle 0 starts at -90 degrees, pointing up, and triangle 1 starts at -30. The
                // vertices are 120 degrees apart on radius 58, just inside the ring at 62, so
                // together they form a six-point star.
                double a = k * Math.PI / 3 - Math.PI / 2;
                double ax = 128 + 58 * Math.Cos(a), ay = 128 + 58 * Math.Sin(a);
                double bx = 128 + 58 * Math.Cos(a + 2 * Math.PI / 3);
                double by = 128 + 58 * Math.Sin(a + 2 * Math.PI / 3);
                double cx = 128 + 58 * Math.Cos(a + 4 * Math.PI / 3);
                double cy = 128 + 58 * Math.Sin(a + 4 * Math.PI / 3);
                canvas.Stroke((x, y) => Sdf.Triangle(x, y, ax, ay, bx, by, cx, cy), 2.2, white.WithAlpha(0.85));
            }
            return canvas;
        }

        /// <summary>A soft radial glow; higher hardness gives a larger, crisper dot.</summary>
        public static IconCanvas SoftDot(int size, double hardness)
        {
            var canvas = new IconCanvas(size);
            // Hardness 0 gives radius 40 blurred by 128, and hardness 1 gives radius 110 blurred
            // by 8. At 0.5 the radius is 75 and the blur 68.
            canvas.Fill((x, y) => Sdf.Circle(x, y, 128, 128, 40 + 70 * hardness),
                new Rgba(1, 1, 1, 1), softness: 120 * (1 - hardness) + 8);
            return canvas;
        }

        /// <summary>
        /// The five listed categories map to fixed accents. Joke, and any value not listed, falls
        /// through to the default.
        /// </summary>
        public static Rgba CategoryColor(AwardCategory category)
        {
            switch (category)
            {
                case AwardCategory.Combat:  return Rgba.Hex(0xC8432F);
                case AwardCategory.Farming: return Rgba.Hex(0x5F9E3A);
                case AwardCategory.Economy: return Rgba.Hex(0xD9A53A);
                case AwardCategory.Survival:return Rgba.Hex(0x3D86C6);
                case AwardCategory.Extra:   return Rgba.Hex(0x8A5AD0);
                default:                    return Rgba.Hex(0x8A6A4A);
            }
        }

        // ---------------------------------------------------------------- cups

        /// <summary>A cup on a stepped stone base. `handles` adds the side handles,
        /// `dent` bites the rim and cracks the bowl.</summary>
        static void Cup(IconCanvas c, Rgba metal, Rgba light, Rgba dark,
                        Rgba crystal, Rgba crystalDark, bool handles, bool dent)
        {
            // Stone plinth: two stacked, chamfered slabs.
            c.Fill((x, y) => Sdf.RoundBox(x, y, 128, 214, 70, 16, 6), Ink);
            // Each plinth slab is an Ink box with a box 4 units narrower and 3 shorter on top of
            // it, leaving a dark edge. This gradient runs from y 200 to 228, about the lower
            // slab's span of 201 to 227.
            c.Fill((x, y) => Sdf.RoundBox(x, y, 128, 214, 66, 13, 5),
                (x, y) => Rgba.Lerp(StoneLight, StoneDark, (y - 200) / 28));
            c.Fill((x, y) => Sdf.RoundBox(x, y, 128, 190, 50, 12, 4), Ink);
            c.Fill((x, y) => Sdf.RoundBox(x, y, 128, 190, 46, 9, 3),
                (x, y) => Rgba.Lerp(StoneLight.Times(1.10), StoneDark, (y - 180) / 20));
            // A thin line in the cup's metal, times 0.8, runs across the lower slab's centre.
            c.Fill((x, y) => Sdf.Segment(x, y, 76, 214, 180, 214, 1.4), metal.Times(0.8));

            // Stem + knob.
            c.Fill((x, y) => Sdf.RoundBox(x, y, 128, 164, 14, 20, 4), Ink);
            // The stem is lightest at x 124, four units left of its centre, and darkens with
            // horizontal distance from there.
            c.Fill((x, y) => Sdf.RoundBox(x, y, 128, 164, 10, 18, 3),
                (x, y) => Rgba.Lerp(light, dark, Math.Abs(x - 124) / 12));
            // The knob at y 148 sits where the bowl's ellipse ends (96 + 52), joining the stem to
            // the bowl.
            c.Fill((x, y) => Sdf.Ellipse(x, y, 128, 148, 24, 8), Ink);
            c.Fill((x, y) => Sdf.Ellipse(x, y, 128, 148, 20, 6), metal);

            if (handles)
            {
                // Each handle is the same arc drawn twice, first in Ink with 16 as the fifth
                // argument, then in metal with 9. The left arc covers angles 0.45π to 1.55π around
                // (64, 92), the half facing away from the cup; the right arc mirrors it around
                // (192, 92).
                c.Fill((x, y) => Sdf.Arc(x, y, 64, 92, 24, 16, Math.PI * 0.45, Math.PI * 1.55), Ink);
                c.Fill((x, y) => Sdf.Arc(x, y, 64, 92, 24, 9, Math.PI * 0.45, Math.PI * 1.55), metal.Times(0.9));
                c.Fill((x, y) => Sdf.Arc(x, y, 192, 92, 24, 16, -Math.PI * 0.55, Math.PI * 0.55), Ink);
                c.Fill((x, y) => Sdf.Arc(x, y, 192, 92, 24, 9, -Math.PI * 0.55, Math.PI * 0.55), metal.Times(0.9));
            }

            // The bowl itself: a rounded rim blended into a hemisphere.
            Func<double, double, double> bowl = (x, y) =>
                Sdf.Union(Sdf.RoundBox(x, y, 128, 74, 62, 22, 4, 4),
                          y > 74 ? Sdf.Ellipse(x, y, 128, 96, 62, 52) : double.MaxValue);
            // The bowl field only admits the ellipse below y 74. The ellipse spans y 44 to 148 and
            // would otherwise bulge above the rim box's top at 52; double.MaxValue drops it from
            // the union there.
            if (dent)
            {
                // A bite taken out of the bowl on the right.
                Func<double, double, double> whole = bowl;
                // whole holds the undented delegate. bowl is a captured variable, so calling bowl
                // inside the new lambda would call itself without end. The bite circle at (196,
                // 120) with radius 20 reaches in to x 176, past the bowl's edge at 190.
                bowl = (x, y) => Sdf.Subtract(whole(x, y), Sdf.Circle(x, y, 196, 120, 20));
            }
            // bowl may now be the bitten version, so this outline, the fill and the hammered bands
            // all follow the bite. Subtracting 5 grows the shape by 5 units for the Ink edge.
            c.Fill((x, y) => bowl(x, y) - 5, Ink);
            // The gradient is 0 at (108, 52) and grows with horizontal distance over 70 and depth
            // over 260, capped at 1. At (178, 52) it already reaches 1.
            c.Fill(bowl, (x, y) => Rgba.Lerp(light, dark, Math.Min(1, Math.Abs(x - 108) / 70 + (y - 52) / 260)));

            // Dark rim band with a highlight line over it.
            c.Fill((x, y) => Sdf.RoundBox(x, y, 128, 56, 66, 6, 3), Ink);
            // The rim band at y 56 is drawn over the bowl's top edge: an Ink box, then a light box
            // inset by 4 across and 2 down.
            c.Fill((x, y) => Sdf.RoundBox(x, y, 128, 56, 62, 4, 2), light);

            // Hammered bands below the rim.
            c.Fill((x, y) => Sdf.Intersect(bowl(x, y), Math.Abs(y - 80) - 3), dark.WithAlpha(0.8));
            // Each band intersects the bowl with a horizontal strip. |y - 80| - 3 is a strip 6
            // tall at y 80, and this one is 4 tall at y 124, so both are clipped to the bowl's
            // outline, bite included.
            c.Fill((x, y) => Sdf.Intersect(bowl(x, y), Math.Abs(y - 124) - 2), dark.WithAlpha(0.6));

            // The crystal gem on the bowl's front, with its glow and a glint.
            c.Fill((x, y) => Sdf.Diamond(x, y, 128, 100, 30, 0), crystal.WithAlpha(0.35), softness: 18);
            // Over its blurred glow of size 30, the gem is an Ink diamond of size 20 with the
            // coloured diamond of size 16 on top, all centred at (128, 100).
            c.Fill((x, y) => Sdf.Diamond(x, y, 128, 100, 20, 2), Ink);
            // t = (x - 112 + y - 84) / 64 is 0 at the gem's top-left extent (112, 84), 0.5 at its
            // centre and 1 at (144, 116).
            c.Fill((x, y) => Sdf.Diamond(x, y, 128, 100, 16, 2),
                (x, y) => Rgba.Lerp(crystal.Times(1.4), crystalDark, (x - 112 + y - 84) / 64));
            // The white glint sits 5 units up and left of the gem centre, drawn last over the gem.
            c.Fill((x, y) => Sdf.Diamond(x, y, 123, 95, 5, 0), new Rgba(1, 1, 1, 0.8));

            // The crack runs from (86, 62) to (100, 110) and on to (92, 138), on the left of the
            // bowl, opposite the bite on the right.
            if (dent)
            {
                // The crack, drawn dark over the bowl wall.
                c.Fill((x, y) => Sdf.Segment(x, y, 86, 62, 100, 110, 2.2), Ink.WithAlpha(0.8));
                c.Fill((x, y) => Sdf.Segment(x, y, 100, 110, 92, 138, 2.2), Ink.WithAlpha(0.8));
            }

            // Bowl highlight.
            c.Fill((x, y) => Sdf.Ellipse(x, y, 98, 84, 12, 26), new Rgba(1, 1, 1, 0.28),
                softness: 10);
        }

        /// <summary>Two laurel sprigs of five leaves flanking the cup, from the base up.</summary>
        static void Laurel(IconCanvas c, Rgba color)
        {
            // side is -1 for the left sprig and +1 for the right, mirroring every x offset about
            // 128.
            for (int side = -1; side <= 1; side += 2)
            {
                for (int i = 0; i < 5; i++)
                {
                    double t = i / 4.0;
                    // t takes the values 0, 0.25, 0.5, 0.75 and 1, and the sine pushes the middle
                    // leaves outward. For example, i = 2 gives sin(0.45π) ≈ 0.988, so x ≈ 128 ±
                    // 89.7 and y = 116. The bottom leaf sits at 128 ± 64, y 176, and the top leaf
                    // at y 56.
                    double x = 128 + side * (64 + 26 * Math.Sin(t * Math.PI * 0.9));
                    double y = 176 - 120 * t;
                    // side is copied into a local declared inside the loop, so each lambda
                    // captures this iteration's value rather than the shared loop variable. The
                    // extra 8 moves each leaf further outward.
                    double s = side;
                    c.Fill((u, v) => Sdf.Ellipse(u, v, x + s * 8, y, 12, 6), Ink);
                    c.Fill((u, v) => Sdf.Ellipse(u, v, x + s * 8, y, 9, 4), color.Times(0.95));
                }
            }
        }

        /// <summary>The Champion's relic: a three-spired gold crown over a ray burst, with
        /// jewelled tips and a large jewel at its heart.</summary>
        static void ChampionRelic(IconCanvas c)
        {
            // This colour feeds both the broad halo and the heart jewel's glow.
            Rgba glow = Rgba.Hex(0xFFB347);

            // Rays fanning out from behind the crown.
            for (int i = 0; i < 12; i++)
            {
                // Twelve rays at 30-degree steps start straight up. Each is a blurred segment from
                // the crown centre (128, 112) out to radius 118.
                double a = i * Math.PI / 6 - Math.PI / 2;
                double x = 128 + 118 * Math.Cos(a);
                double y = 112 + 118 * Math.Sin(a);
                c.Fill((u, v) => Sdf.Segment(u, v, 128, 112, x, y, 5), GoldLight.WithAlpha(0.35), softness: 10);
            }
            // The halo and the rays are drawn before the base and crown, so they stay behind them.
            c.Fill((x, y) => Sdf.Circle(x, y, 128, 112, 70), glow.WithAlpha(0.25), softness: 40);

            // Stone base.
            c.Fill((x, y) => Sdf.RoundBox(x, y, 128, 218, 76, 14, 5), Ink);
            // (y - 207) / 22 spans the inner box's own height, 207 to 229.
            c.Fill((x, y) => Sdf.RoundBox(x, y, 128, 218, 72, 11, 4),
                (x, y) => Rgba.Lerp(StoneLight, StoneDark, (y - 207) / 22));

            // The crown: a tall centre spire, two side spires and a band.
            Func<double, double, double> frame = (x, y) =>
                Sdf.Union(Sdf.Union(Sdf.Triangle(x, y, 60, 196, 128, 30, 196, 196),
                                    Sdf.RoundBox(x, y, 128, 190, 74, 14, 4)),
                          Sdf.Union(Sdf.Triangle(x, y, 52, 196, 64, 72, 98, 196),
                                    Sdf.Triangle(x, y, 158, 196, 192, 72, 204, 196)));
            // The frame unites the centre spire (apex at 128, 30), the band box at y 190 and two
            // side spires (apexes at 64, 72 and 192, 72). The jewels below sit on those three
            // apexes. It is outlined 5 units wider in Ink, then filled.
            c.Fill((x, y) => frame(x, y) - 5, Ink);
            // The gold gradient is lightest at x 118, left of centre. For example, at the centre
            // apex (128, 30), t = 10/90 - 10/400 ≈ 0.09.
            c.Fill(frame, (x, y) => Rgba.Lerp(GoldLight, GoldDark, Math.Abs(x - 118) / 90 + (y - 40) / 400));

            // Jewels on the spire tips.
            c.Fill((x, y) => Sdf.Circle(x, y, 64, 72, 9), Ink);
            // Each tip jewel is a radius-9 Ink circle under a radius-6 coloured one. The two side
            // tips share one colour and the centre tip has another.
            c.Fill((x, y) => Sdf.Circle(x, y, 64, 72, 6), Rgba.Hex(0xFF6A3D));
            c.Fill((x, y) => Sdf.Circle(x, y, 192, 72, 9), Ink);
            c.Fill((x, y) => Sdf.Circle(x, y, 192, 72, 6), Rgba.Hex(0xFF6A3D));
            c.Fill((x, y) => Sdf.Circle(x, y, 128, 30, 9), Ink);
            c.Fill((x, y) => Sdf.Circle(x, y, 128, 30, 6), Rgba.Hex(0x7FD8FF));

            // The heart jewel with its facet lines and a glint.
            c.Fill((x, y) => Sdf.Diamond(x, y, 128, 128, 52, 0), glow.WithAlpha(0.45), softness: 26);
            // The heart jewel, centred at (128, 128) over the band and spires, is an Ink diamond
            // of size 38 with the jewel of size 33 on top, above its blurred glow of size 52.
            c.Fill((x, y) => Sdf.Diamond(x, y, 128, 128, 38, 3), Ink);
            // t = (x - 95 + y - 95) / 110 is 0 at the jewel's top-left extent (95, 95) and 0.6 at
            // its centre.
            c.Fill((x, y) => Sdf.Diamond(x, y, 128, 128, 33, 3),
                (x, y) => Rgba.Lerp(Rgba.Hex(0xFFF2B0), Rgba.Hex(0xC4570E), (x - 95 + y - 95) / 110));
            // The two facet lines cross at the centre. Each reaches 30 units out, inside the
            // jewel's extent of 33.
            c.Fill((x, y) => Sdf.Segment(x, y, 128, 98, 128, 158, 1.5), Rgba.Hex(0x7A3008).WithAlpha(0.6));
            c.Fill((x, y) => Sdf.Segment(x, y, 98, 128, 158, 128, 1.5), Rgba.Hex(0x7A3008).WithAlpha(0.6));
            c.Fill((x, y) => Sdf.Diamond(x, y, 118, 116, 8, 0), new Rgba(1, 1, 1, 0.85));

            // Line along the crown's band.
            c.Fill((x, y) => Sdf.Segment(x, y, 76, 190, 180, 190, 1.6), GoldDark);
        }

        // ---------------------------------------------------------------- glyph pieces

        /// <summary>A dark-backed silhouette for one award id.</summary>
        static void Glyph(IconCanvas c, string id, Rgba color, Rgba accent)
        {
            Rgba ink = Ink;
            // Draw gives a shape a dark edge: the same field grown by 4 in Ink at 0.85 alpha, then
            // the shape in the glyph colour. Parts filled straight onto c get no edge, so they
            // read as inner details or cut-outs on a drawn shape.
            void Draw(Func<double, double, double> sdf)
            {
                c.Fill((x, y) => sdf(x, y) - 4, ink.WithAlpha(0.85));
                c.Fill(sdf, color);
            }

            // A C# string switch matches ids exactly and case-sensitively. A null or unlisted id
            // reaches the default star.
            switch (id)
            {
                case "arenaDominator":   // crown
                    Draw((x, y) => Sdf.Union(
                        Sdf.Triangle(x, y, 118, 150, 138, 150, 128, 56),
                        Sdf.Union(Sdf.RoundBox(x, y, 128, 156, 30, 5, 2),
                                  Sdf.RoundBox(x, y, 128, 176, 5, 16, 2))));
                    // The base bar is drawn separately, so its Ink edge overlaps the crown's foot.
                    Draw((x, y) => Sdf.RoundBox(x, y, 128, 196, 26, 6, 2));     // base bar
                    break;

                case "damageOverlord":   // sunburst blast
                    // An eight-point burst with radii 66 and 28, with a darker accent core filled
                    // over its centre.
                    Draw((x, y) => Star(x, y, 128, 128, 66, 28, 8));
                    c.Fill((x, y) => Sdf.Circle(x, y, 128, 128, 16), accent.Times(0.6));
                    break;

                // The blades run corner to corner and cross near (128, 128). Each guard crosses
                // its blade at right angles near the blade's lower end, at about (163, 163) and
                // (93, 163).
                case "playerSlayer":     // crossed swords
                    Draw((x, y) => Sdf.Union(
                        Sdf.Segment(x, y, 78, 78, 172, 172, 7),
                        Sdf.Segment(x, y, 178, 78, 84, 172, 7)));
                    // crossguards
                    Draw((x, y) => Sdf.Union(
                        Sdf.Segment(x, y, 150, 176, 176, 150, 5),
                        Sdf.Segment(x, y, 80, 150, 106, 176, 5)));
                    break;

                case "untouchable":      // shield with a check mark
                    // Shield is passed as a method group. The check mark is filled on top in the
                    // accent times 0.5, with no edge.
                    Draw(Shield);
                    c.Fill((x, y) => Sdf.Union(
                               Sdf.Segment(x, y, 104, 126, 122, 146, 6),
                               Sdf.Segment(x, y, 122, 146, 156, 104, 6)),
                           accent.Times(0.5));
                    break;

                case "winStreak":        // stacked chevrons
                    for (int s = 0; s < 3; s++)
                    {
                        // Chevrons sit at y 170, 136 and 102, each peaking 14 above its y. The
                        // lambda names its row parameter y2 because y here is the chevron height
                        // it captures.
                        double y = 170 - s * 34;
                        Draw((x, y2) => Sdf.Union(
                            Sdf.Segment(x, y2, 88, y + 14, 128, y - 14, 7),
                            Sdf.Segment(x, y2, 128, y - 14, 168, y + 14, 7)));
                    }
                    break;

                case "monsterSlayer":    // three scratch marks
                    for (int s = -1; s <= 1; s++)
                    {
                        // The marks at x 102, 128 and 154 slant from upper right to lower left.
                        // The middle one is 6 thick and the outer ones 5.
                        double x = 128 + s * 26;
                        Draw((u, v) => Sdf.Segment(u, v, x + 14, 72, x - 14, 184,
                                                   6 - Math.Abs(s)));
                    }
                    break;

                case "eliteHunter":      // diamond under three spikes
                    // The diamond's top is at y 96 and the spike bases at y 92, so the spikes sit
                    // just above it, the middle one tallest.
                    Draw((x, y) => Sdf.Diamond(x, y, 128, 140, 44, 3));
                    Draw((x, y) => Sdf.Union(
                        Sdf.Triangle(x, y, 96, 92, 108, 62, 120, 92),
                        Sdf.Union(Sdf.Triangle(x, y, 116, 92, 128, 56, 140, 92),
                                  Sdf.Triangle(x, y, 136, 92, 148, 62, 160, 92))));
                    break;

                case "bossDestroyer":    // horned skull
                    // Skull and jaw come first, then the horns. The eye sockets and nose are then
                    // filled in Ink on top as cut-outs.
                    Draw((x, y) => Sdf.Union(
                        Sdf.Circle(x, y, 128, 124, 40),
                        Sdf.RoundBox(x, y, 128, 162, 24, 14, 4)));
                    Draw((x, y) => Sdf.Union(
                        Sdf.Triangle(x, y, 92, 108, 70, 60, 104, 96),
                        Sdf.Triangle(x, y, 164, 108, 186, 60, 152, 96)));    // horns
                    c.Fill((x, y) => Sdf.Union(Sdf.Circle(x, y, 112, 124, 10),
                                               Sdf.Circle(x, y, 144, 124, 10)), ink);
                    c.Fill((x, y) => Sdf.Triangle(x, y, 122, 150, 134, 150, 128, 138), ink);
                    break;

                case "waveMaster":       // three stacked waves
                    for (int s = 0; s < 3; s++)
                    {
                        // Rows sit at y 96, 128 and 160. Each row is two half-arcs over opposite
                        // angle ranges, the left centred 10 below the row and the right 10 above.
                        double y = 96 + s * 32;
                        Draw((u, v) => Sdf.Union(
                            Sdf.Arc(u, v, 104, y + 10, 22, 8, Math.PI, Math.PI * 2),
                            Sdf.Arc(u, v, 152, y - 10, 22, 8, 0, Math.PI)));
                    }
                    break;

                case "speedFarmer":      // hourglass with a bolt
                    // Two triangles meet tip to tip at (128, 128). The bolt is filled over them in
                    // the darker accent, with no edge.
                    Draw((x, y) => Sdf.Union(
                        Sdf.Triangle(x, y, 92, 72, 164, 72, 128, 128),
                        Sdf.Triangle(x, y, 92, 184, 164, 184, 128, 128)));
                    c.Fill((x, y) => Sdf.Union(
                               Sdf.Triangle(x, y, 134, 80, 112, 130, 130, 128),
                               Sdf.Triangle(x, y, 126, 128, 144, 128, 120, 176)),
                           accent.Times(0.5));
                    break;

                case "goldCollector":    // coin stack
                    for (int s = 0; s < 4; s++)
                    {
                        // Coins sit at y 178, 156, 134 and 112, drawn bottom-up so each lies over
                        // the one below, alternately shifted 6 left and 6 right.
                        double y = 178 - s * 22;
                        Draw((u, v) => Sdf.Ellipse(u, v, 128 + (s % 2 == 0 ? -6 : 6),
                                                   y, 44, 13));
                    }
                    break;

                case "bigSpender":       // money sack with tie
                    // The sack is a circle with a triangular neck. The tie is a separate box above
                    // it, and the symbol is a darker accent arc and bar on the sack.
                    Draw((x, y) => Sdf.Union(
                        Sdf.Circle(x, y, 128, 146, 46),
                        Sdf.Triangle(x, y, 104, 110, 152, 110, 128, 84)));
                    Draw((x, y) => Sdf.RoundBox(x, y, 128, 78, 20, 8, 3));
                    c.Fill((x, y) => Sdf.Union(Sdf.Arc(x, y, 128, 138, 12, 6, Math.PI * 0.9, Math.PI * 2.1),
                                               Sdf.Segment(x, y, 128, 118, 128, 178, 3)),
                           accent.Times(0.5));
                    break;

                case "treasureHunter":   // chest
                    // The body comes first and then the lid, so the lid's Ink edge lies over the
                    // body's top. The lock plate is filled plain over both.
                    Draw((x, y) => Sdf.RoundBox(x, y, 128, 150, 56, 30, 4));
                    Draw((x, y) => Sdf.RoundBox(x, y, 128, 108, 56, 18, 18, 2));
                    c.Fill((x, y) => Sdf.RoundBox(x, y, 128, 126, 12, 12, 2), accent.Times(0.5));
                    break;

                case "legendaryCollector":// gem
                    Draw((x, y) => Sdf.Union(
                        Sdf.Triangle(x, y, 80, 110, 176, 110, 128, 186),
                        Sdf.RoundBox(x, y, 128, 96, 40, 14, 4)));
                    // The inner facet is filled in a fixed colour, with no edge, inside the
                    // outlined gem.
                    c.Fill((x, y) => Sdf.Triangle(x, y, 96, 112, 160, 112, 128, 170),
                           Rgba.Hex(0xE8433A));
                    break;

                case "fortunesFavorite": // four-leaf clover
                    // Four radius-22 leaves sit 20 units diagonally from the centre in each
                    // direction, overlapping into one shape.
                    Draw((x, y) => Sdf.Union(
                        Sdf.Union(Sdf.Circle(x, y, 108, 108, 22), Sdf.Circle(x, y, 148, 108, 22)),
                        Sdf.Union(Sdf.Circle(x, y, 108, 148, 22), Sdf.Circle(x, y, 148, 148, 22))));
                    Draw((x, y) => Sdf.Segment(x, y, 140, 150, 166, 190, 5));
                    break;

                case "immortal":         // halo over a cross
                    // |ellipse| - 6 turns the filled ellipse into a ring 12 units thick centred on
                    // its edge, forming the halo above the cross.
                    Draw((x, y) => Sdf.Union(
                        Math.Abs(Sdf.Ellipse(x, y, 128, 94, 20, 26)) - 6,
                        Sdf.Union(Sdf.Segment(x, y, 128, 120, 128, 190, 7),
                                  Sdf.Segment(x, y, 92, 132, 164, 132, 7))));
                    break;

                case "ironWall":         // brick wall
                    for (int row = 0; row < 4; row++)
                        for (int s = 0; s < 3; s++)
                        {
                            // Odd rows shift right by 20. Rows are at y 84, 114, 144 and 174, and
                            // bricks are 34 wide on a 40-unit pitch, leaving 6-unit gaps.
                            double x = 88 + s * 40 + (row % 2 == 0 ? 0 : 20);
                            double y = 84 + row * 30;
                            // An odd row's third brick would sit at x 188, so it is skipped,
                            // giving rows of 3, 2, 3 and 2 bricks.
                            if (x > 176) continue;
                            Draw((u, v) => Sdf.RoundBox(u, v, x, y, 17, 12, 2));
                        }
                    break;

                case "healingMachine":   // cross
                    // Two boxes of equal size, one tall and one wide, form a plus sign 108 units
                    // across.
                    Draw((x, y) => Sdf.Union(Sdf.RoundBox(x, y, 128, 128, 18, 54, 5),
                                             Sdf.RoundBox(x, y, 128, 128, 54, 18, 5)));
                    break;

                case "lastStand":        // heart with a crack
                    // The crack is filled in Ink over the heart, splitting it from the notch down.
                    Draw(Heart);
                    c.Fill((x, y) => Sdf.Union(
                               Sdf.Segment(x, y, 124, 96, 136, 124, 3),
                               Sdf.Segment(x, y, 136, 124, 120, 150, 3)),
                           ink);
                    break;

                case "comebackKing":     // up arrow
                    // The head spans y 62 to 112 and the shaft box y 106 to 194, so the two
                    // overlap into one outline.
                    Draw((x, y) => Sdf.Union(
                        Sdf.Triangle(x, y, 88, 112, 168, 112, 128, 62),
                        Sdf.RoundBox(x, y, 128, 150, 16, 44, 3)));
                    break;

                case "armyCommander":    // banner
                    // The pole runs from y 66 to 192, and the pennant starts just right of it. The
                    // three circles below are separate, each with its own edge.
                    Draw((x, y) => Sdf.Union(
                        Sdf.Segment(x, y, 92, 66, 92, 192, 5),
                        Sdf.Triangle(x, y, 96, 70, 172, 92, 96, 118)));
                    for (int s = 0; s < 3; s++)
                    {
                        // Circles sit at x 118, 142 and 166 on y 166.
                        double wx = 118 + s * 24;
                        Draw((u, v) => Sdf.Circle(u, v, wx, 166, 10));
                    }
                    break;

                case "abilityMaster":    // four-point spark
                    // Four long, thin points with radii 66 and 14 and a disc over the centre. With
                    // 4 points the tips fall on the diagonals, as worked out in Star.
                    Draw((x, y) => Star(x, y, 128, 128, 66, 14, 4));
                    Draw((x, y) => Sdf.Circle(x, y, 128, 128, 14));
                    break;

                case "speedDemon":       // boot with speed lines
                    // A tall leg box and a wide foot box form the boot. The three speed lines
                    // trail behind it to the left, each 14 lower than the last.
                    Draw((x, y) => Sdf.Union(
                        Sdf.RoundBox(x, y, 126, 116, 16, 40, 4),
                        Sdf.RoundBox(x, y, 146, 152, 36, 12, 6)));
                    for (int s = 0; s < 3; s++)
                        Draw((x, y) => Sdf.Segment(x, y, 104, 92 + s * 14,
                                                   72 - s * 4, 78 + s * 14, 4));
                    break;

                case "punchingBag":      // hanging bag with hit lines
                    // The chain segment and the rounded bag share one outline. The two Ink lines
                    // are filled over the bag as seams.
                    Draw((x, y) => Sdf.Union(
                        Sdf.Segment(x, y, 128, 58, 128, 84, 3),
                        Sdf.RoundBox(x, y, 128, 136, 30, 52, 26)));
                    c.Fill((x, y) => Sdf.Segment(x, y, 104, 112, 152, 112, 2.5), ink);
                    c.Fill((x, y) => Sdf.Segment(x, y, 104, 160, 152, 160, 2.5), ink);
                    break;

                case "certifiedLoser":   // broken trophy
                    // The cup and base are united, then a triangle is subtracted to break the rim
                    // on the right. The stem is filled afterward in the glyph colour with no Ink
                    // edge, joining the cup's bottom at 134 to the base's top at 162.
                    Draw((x, y) => Sdf.Subtract(
                        Sdf.Union(Sdf.RoundBox(x, y, 128, 104, 44, 30, 4, 30),
                                  Sdf.RoundBox(x, y, 128, 170, 30, 8, 3)),
                        Sdf.Triangle(x, y, 150, 70, 176, 70, 140, 124)));   // the break
                    c.Fill((x, y) => Sdf.Segment(x, y, 128, 136, 128, 162, 5), color);
                    break;

                default:                 // unknown id: a plain star
                    // The default is a five-point star with radii 60 and 26.
                    Draw((x, y) => Star(x, y, 128, 128, 60, 26, 5));
                    break;
            }
        }

        /// <summary>
        /// A box from y 66 to 134 is united with a triangle from y 120 down to a point at (128,
        /// 190). Their overlap hides the seam.
        /// </summary>
        static double Shield(double x, double y)
        {
            double body = Sdf.RoundBox(x, y, 128, 100, 50, 34, 8);
            double tail = Sdf.Triangle(x, y, 78, 120, 178, 120, 128, 190);
            return Sdf.Union(body, tail);
        }

        /// <summary>
        /// Two radius-28 lobes 44 units apart are united with a triangle from y 118 down to the tip
        /// at (128, 182).
        /// </summary>
        static double Heart(double x, double y)
        {
            double lobes = Sdf.Union(Sdf.Circle(x, y, 106, 108, 28),
                                     Sdf.Circle(x, y, 150, 108, 28));
            double tail = Sdf.Triangle(x, y, 80, 118, 176, 118, 128, 182);
            return Sdf.Union(lobes, tail);
        }

        static double Star(double x, double y, double cx, double cy,
                           double outer, double inner, int points)
        {
            // Shifting by π/2 and then folding with the double modulo keeps rel within -step/2 to
            // step/2, because C# % keeps the sign of the dividend. rel of 0 is a tip (target =
            // outer), and ±step/2 is a notch (target = inner).
            double angle = Math.Atan2(y - cy, x - cx) + Math.PI / 2;
            // Tips lie where the shifted angle is half a step past a multiple of step. For 4
            // points that means atan2 = -π/4 + k·π/2, the diagonals.
            double step = Math.PI * 2 / points;
            double rel = ((angle % step) + step) % step - step / 2;
            double dist = Sdf.Length(x - cx, y - cy);
            // The target moves linearly from outer to inner as |rel| grows. With 5 points, step is
            // 72 degrees, and at |rel| = 18 the target is the mean of the two radii, for example
            // 43 for 60 and 26.
            double target = outer + (inner - outer) * (Math.Abs(rel) / (step / 2));
            // Scaling by 0.6 keeps the zero line, and so the outline, where it is. It does mean
            // Draw's offset of 4 grows a star by about 4 / 0.6 ≈ 6.7 units along the radius.
            return (dist - target) * 0.6;
        }
    }
}
