/*
 * Icon export: the bytes go to a texture upload, which reads rows bottom to top, and the plug-in
 * asks for premultiplied colour.
 */
using UltimateCombatArena.Core.Visuals;
using Xunit;

namespace UltimateCombatArena.Tests.Core;

public class IconCanvasTests
{
    [Fact]
    public void ExportRunsBottomUpAndPremultipliesOnRequest()
    {
        var canvas = new IconCanvas(8);
        // Half-transparent red over the top half of the design space.
        canvas.Fill((x, y) => Sdf.RoundBox(x, y, 128, 64, 128, 64, 0), new Rgba(1, 0, 0, 0.5));
        var premultiplied = canvas.ToRgba32(premultiply: true);
        var straight = canvas.ToRgba32();
        var top = 7 * 8 * 4;

        Assert.Equal(new byte[] { 0, 0, 0, 0 }, premultiplied.Take(4));
        Assert.Equal(new byte[] { 128, 0, 0, 128 }, premultiplied.Skip(top).Take(4));
        Assert.Equal(new byte[] { 255, 0, 0, 128 }, straight.Skip(top).Take(4));
    }
}
