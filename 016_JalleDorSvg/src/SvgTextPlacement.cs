/*
 * Carries SVG text content to an optional, pluggable renderer. Each span holds one run of
 * characters with its own position, offsets, font, decoration, paint and opacity. A block groups
 * spans under a starting point, and a renderer subclass draws a block onto a DrawingContext.
 */
using JalleDor.Graphics;

namespace JalleDor.Svg;

public sealed class SvgTextSpan
{
    /// <summary>
    /// Every value is stored as given, with no checks; X and Y stay nullable, while the offsets Dx
    /// and Dy are plain values.
    /// </summary>
    public SvgTextSpan(string text, float? x, float? y, float dx, float dy, string fontFamily, float fontSize,
        int fontWeight, SvgFontStyle fontStyle, SvgTextAnchor textAnchor,
        SvgDominantBaseline dominantBaseline, float letterSpacing, SvgTextDecoration decoration,
        Paint? fill, Paint? stroke, Graphics.Stroke strokeStyle, float opacity)
    {
        Text = text; X = x; Y = y; Dx = dx; Dy = dy;
        FontFamily = fontFamily; FontSize = fontSize; FontWeight = fontWeight; FontStyle = fontStyle;
        TextAnchor = textAnchor; DominantBaseline = dominantBaseline; LetterSpacing = letterSpacing;
        Decoration = decoration; Fill = fill; Stroke = stroke; StrokeStyle = strokeStyle; Opacity = opacity;
    }

    public string Text { get; }
    public float? X { get; }
    public float? Y { get; }
    public float Dx { get; }
    public float Dy { get; }
    public string FontFamily { get; }
    public float FontSize { get; }
    public int FontWeight { get; }
    public SvgFontStyle FontStyle { get; }
    public SvgTextAnchor TextAnchor { get; }
    public SvgDominantBaseline DominantBaseline { get; }
    public float LetterSpacing { get; }
    public SvgTextDecoration Decoration { get; }
    public Paint? Fill { get; }
    public Paint? Stroke { get; }
    public Graphics.Stroke StrokeStyle { get; }
    public float Opacity { get; }
}

public readonly struct SvgTextBlock
{
    public SvgTextBlock(float x, float y, IReadOnlyList<SvgTextSpan> spans)
    {
        X = x;
        Y = y;
        Spans = spans;
    }

    public float X { get; }
    public float Y { get; }
    public IReadOnlyList<SvgTextSpan> Spans { get; }
}

/// <summary>Optional renderer for SVG text content, used by <see cref="SvgParseOptions"/> and
/// <see cref="SvgRenderOptions"/>.
/// </summary>
public abstract class SvgTextRenderer
{
    /// <summary>
    /// SvgDocument.Draw passes the renderer from SvgRenderOptions into the render tree;
    /// SvgParseOptions also holds one.
    /// </summary>
    public abstract void DrawText(DrawingContext dc, in SvgTextBlock text);
}
