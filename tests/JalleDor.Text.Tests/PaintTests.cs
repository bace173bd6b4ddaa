/*
 * Paints the two-line wrap of "Hello world" at width 50 into a DrawingContext. The finished
 * DisplayList must hold one command per line and be more than 30 units tall.
 */
using JalleDor.Graphics;

namespace JalleDor.Text.Tests;

public class PaintTests
{
    [Fact]
    public void PaintEmitsOneGlyphRunPerLine()
    {
        TextLayout layout = Fonts.Engine().CreateLayout("Hello world", Fonts.Style(16), 50);
        using var dc = new DrawingContext();
        layout.Paint(dc, new Point(0, 0));
        DisplayList list = dc.Finish();
        Assert.Equal(2, list.CommandCount);
        Assert.True(list.Bounds.Height > 30);
    }
}
