/*
 * Icon drawing: shapes cover the pixels they describe, and the icons the plug-in turns into
 * sprites are drawn inside their canvas.
 */
using UltimateCombatArena.Core.Chests;
using UltimateCombatArena.Core.Endgame.Awards;
using UltimateCombatArena.Core.Visuals;
using Xunit;

namespace UltimateCombatArena.Tests.Core;

public class IconTests
{
    [Fact]
    public void ShapesCoverThePixelsTheyDescribe()
    {
        var canvas = new IconCanvas(32);
        // Sdf arguments use a 256-unit design space, so each of the 32 pixels spans 8 units. The
        // ring runs from radius 52 to 96 around the centre, and the stroke outlines a square inset
        // 8 units from the edges.
        canvas.Fill((u, v) => Sdf.Subtract(Sdf.Circle(u, v, 128, 128, 96), Sdf.Circle(u, v, 128, 128, 52)), new Rgba(1, 1, 1));
        canvas.Stroke((u, v) => Sdf.RoundBox(u, v, 128, 128, 120, 120, 0), 16, new Rgba(0, 0, 1));
        // The centre pixel falls in the ring's hole, and pixel (16, 5) lies inside the ring.
        Assert.Equal(0, canvas.AlphaAt(16, 16));
        Assert.Equal(1, canvas.AlphaAt(16, 5));
        // An edge pixel is covered by the stroke. A corner pixel near (28, 28) lies inside the
        // square's stroke and outside the ring, so it stays empty.
        Assert.Equal(1, canvas.AlphaAt(0, 16));
        Assert.Equal(0, canvas.AlphaAt(3, 3));
        // Pixel (16, 9) samples 52 units from the centre, on the ring's inner edge, so it is half
        // covered.
        Assert.Equal(0.5, canvas.AlphaAt(16, 9), 1);
        // A canvas of size 4 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => new IconCanvas(4));
    }

    [Fact]
    public void EveryIconIsDrawnInsideItsCanvas()
    {
        // Covers every chest type, every trophy art, the reroll token and one award icon, all at
        // 32 pixels.
        var icons = Enum.GetValues<ChestType>().Select(t => ArenaIcons.Chest(t, 32))
            .Concat(Enum.GetValues<TrophyArt>().Select(a => TrophyIcons.Trophy(a, 32)))
            .Append(ArenaIcons.RerollToken(32))
            .Append(TrophyIcons.Award("goldCollector", AwardCategory.Economy, 32));
        Assert.All(icons, icon =>
        {
            // Each icon must be nearly opaque at its centre and transparent in its corner.
            Assert.True(icon.AlphaAt(16, 16) > 0.9);
            Assert.Equal(0, icon.AlphaAt(0, 0), 2);
        });
    }
}
