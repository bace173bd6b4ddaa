/*
 * Lays out "Hello world" and checks that caret, hit-test, word, line-end and selection queries
 * agree. The caret at offset 6 hit-tests back to 6, and the selection of the first word lies left
 * of that caret.
 */
using JalleDor.Graphics;

namespace JalleDor.Text.Tests;

public class EditingTests
{
    [Fact]
    public void HitTestCaretAndWordQueriesAgree()
    {
        TextLayout layout = Fonts.Engine().CreateLayout("Hello world", Fonts.Style(16));
        Rect caret = layout.GetCaretRect(new TextPosition(6));
        // A point one unit right of and two units below the caret's corner must land back on
        // offset 6, the "w".
        Assert.Equal(6, layout.HitTest(new Point(caret.X + 1, caret.Y + 2)).Offset);
        Assert.Equal(new TextRange(6, 11), layout.GetWordAt(8));
        Assert.Equal(11, layout.Move(new TextPosition(0), CaretMove.LineEnd).Offset);
        var rects = new List<Rect>();
        layout.GetSelectionRects(new TextRange(0, 5), rects);
        Assert.Single(rects);
        Assert.True(rects[0].Right < caret.X);
    }
}
