/*
 * Checks how TextLayout breaks, orders and trims lines. It covers wrapping at a width, break
 * opportunities around brackets and between ideographs, bidi reordering with bracket pairing,
 * segment-break conversion, and MaxLines with an ellipsis. Some tests use the fonts from Fonts,
 * while others use TestTextEngine, whose box font makes widths predictable.
 */
using JalleDor.Graphics;
using JalleDor.Text.Testing;

namespace JalleDor.Text.Tests;

public class LayoutTests
{
    [Fact]
    public void HelloWorldWrapsIntoTwoLines()
    {
        TextLayout layout = Fonts.Engine().CreateLayout("Hello world", Fonts.Style(16), 50);
        Assert.Equal(2, layout.LineCount);
        Assert.Equal(6, layout.GetLine(1).StartOffset);
    }

    [Fact]
    public void BreaksKeepBracketsWithTheirWordsAndSplitIdeographs()
    {
        TextEngine engine = Fonts.Engine();
        TextLayout words = engine.CreateLayout("foo (bar) baz", Fonts.Style(16), 1);
        Assert.Equal(3, words.LineCount);
        Assert.Equal(4, words.GetLine(1).StartOffset);
        // Each pair of ideographs allows a break, so a width of 1 gives one line per character.
        Assert.Equal(3, engine.CreateLayout("\u65E5\u672C\u8A9E", Fonts.Style(16), 1).LineCount);
    }

    [Fact]
    public void ArabicInsideLatinIsReordered()
    {
        // "abc " then three Arabic letters: the first Arabic letter sits right of the last one.
        TextLayout layout = Fonts.Engine().CreateLayout("abc \u0627\u0628\u062C", Fonts.Style(16));
        float first = layout.GetCaretRect(new TextPosition(4)).X;
        float last = layout.GetCaretRect(new TextPosition(6)).X;
        Assert.True(first > last);
        Assert.True(layout.GetCaretRect(new TextPosition(3)).X < last);
    }

    [Fact]
    public void BracketPairsResolveTogether()
    {
        // In a right-to-left paragraph "\u05D0 (a) b" the closing bracket follows its opening one (rule N0).
        var style = new ParagraphStyle { TextStyle = new TextStyle { FontSize = 10 }, Direction = ParagraphDirection.RightToLeft };
        TextLayout layout = new TestTextEngine().CreateLayout("\u05D0 (a) b", style);
        var fragments = new List<LineFragment>();
        layout.GetRangeFragments(new TextRange(4, 5), fragments);
        // Range 4..5 is the closing bracket, which must come out as a single right-to-left
        // fragment.
        Assert.True(Assert.Single(fragments).IsRightToLeft);
    }

    [Fact]
    public void SegmentBreakBecomesASpaceBetweenGreekButNotBetweenHalfwidthKana()
    {
        var engine = new TestTextEngine();
        var style = new ParagraphStyle { TextStyle = new TextStyle { FontSize = 10 } };
        // End reads the caret x after the last character, so equal values mean equal total
        // advance.
        float End(string text) => engine.CreateLayout(text, style).GetCaretRect(new TextPosition(text.Length)).X;
        // Between Greek letters the newline takes the same width as a space.
        Assert.Equal(End("\u03B1 \u03B2"), End("\u03B1\n\u03B2"));
        // Between halfwidth kana the newline adds no width, matching the two letters written side
        // by side.
        Assert.Equal(End("\uFF71\uFF72"), End("\uFF71\n\uFF72"));
    }

    [Fact]
    public void EllipsisAndMaxLinesCutTheText()
    {
        var style = new ParagraphStyle { TextStyle = Fonts.Style(16).TextStyle, MaxLines = 1, Ellipsis = "\u2026" };
        TextLayout layout = Fonts.Engine().CreateLayout("Hello wonderful world", style, 80);
        Assert.Equal(1, layout.LineCount);
        // Whatever is kept of the first line, plus the ellipsis, must fit within the width of 80.
        Assert.True(layout.Width <= 80);
    }

    [Fact]
    public void BoxFontMeasuresTenPixelsPerCharacter()
    {
        var engine = new TestTextEngine();
        TextLayout layout = engine.CreateLayout("abc", new ParagraphStyle { TextStyle = new TextStyle { FontSize = 10 } });
        // Three characters at ten units each give 3 × 10 = 30, compared to three decimal places.
        Assert.Equal(30f, layout.Width, 3);
    }
}
