/*
 * Draws an SVG text block by splitting its spans into chunks. A span with an absolute x or y, or a
 * nonzero dx or dy, starts a new chunk, and following spans without positioning join it. Each
 * chunk becomes a single-line paragraph that preserves whitespace and styles each span. It is laid
 * out without wrapping, shifted by the first span's text-anchor and dominant-baseline, and
 * painted, inside an opacity layer when needed. The chunk's width advances the cursor, so the next
 * chunk continues where this one ended unless it sets its own x.
 */
using System;
using System.Collections.Generic;
using JalleDor.Graphics;
using JalleDor.Svg;
using JalleDor.Text;

namespace JalleDor.UI;

/// <summary>
/// 用文本引擎绘制 SVG 文本：每段连续跨度在 x/y/dx/dy 定位点排成单行，
/// 按首跨度的 <c>text-anchor</c> 与 <c>dominant-baseline</c> 对齐。
/// </summary>
public sealed class TextEngineSvgTextRenderer : SvgTextRenderer
{
    private readonly TextEngine _textEngine;

    /// <summary>创建渲染器，由宿主提供文本排版引擎。</summary>
    public TextEngineSvgTextRenderer(TextEngine textEngine)
    {
        _textEngine = textEngine ?? throw new ArgumentNullException(nameof(textEngine));
    }

    /// <inheritdoc />
    public override void DrawText(DrawingContext dc, in SvgTextBlock text)
    {
        // A null drawing context or a block without spans draws nothing.
        if (dc is null || text.Spans.Count == 0) return;

        // The cursor is carried across chunks; drawing advances only x, and y changes only through
        // a span's y and dy.
        float cursorX = text.X;
        float cursorY = text.Y;

        for (int i = 0; i < text.Spans.Count; i++)
        {
            SvgTextSpan span = text.Spans[i];
            if (span.X.HasValue) cursorX = span.X.Value;
            if (span.Y.HasValue) cursorY = span.Y.Value;
            // dx and dy are added after any absolute x and y, so a span with x = 10 and dx = 5
            // starts at 15.
            cursorX += span.Dx;
            cursorY += span.Dy;

            // 随后无定位属性的跨度并入同一段。
            int start = i;
            while (i + 1 < text.Spans.Count && text.Spans[i + 1] is { X: null, Y: null, Dx: 0, Dy: 0 }) i++;

            // i + 1 is the exclusive end. After the inner loop, i points at the chunk's last span,
            // so the for loop's i++ moves to the next chunk.
            float advance = DrawChunk(dc, text.Spans, start, i + 1, cursorX, cursorY);
            cursorX += advance;
        }
    }

    /// <summary>把 <paramref name="start"/> 到 <paramref name="end"/> 之间的跨度排成一行并绘制。</summary>
    /// <returns>段落的前进宽度（用于后续无定位跨度的 x 推进）。</returns>
    private float DrawChunk(DrawingContext dc,
                            IReadOnlyList<SvgTextSpan> spans,
                            int start,
                            int end,
                            float anchorX,
                            float baselineY)
    {
        SvgTextSpan first = spans[start];

        // 首跨度的样式作为段落基础样式。
        TextStyle baseStyle = ToTextStyle(first);

        var paragraphStyle = new ParagraphStyle
        {
            TextStyle = baseStyle,
            MaxLines = 1,
            WhiteSpace = WhiteSpace.Pre, // 保留源文本中的空白
        };

        ParagraphBuilder builder = _textEngine.CreateParagraphBuilder(paragraphStyle);
        for (int s = start; s < end; s++)
        {
            SvgTextSpan span = spans[s];
            // The first span reuses the already built base style.
            TextStyle style = s == start ? baseStyle : ToTextStyle(span);
            // Each span pushes its own full style and pops it after its text, so one span's style
            // does not carry into the next.
            builder.PushStyle(style);
            builder.AddText(span.Text);
            builder.Pop();
        }

        TextLayout layout = builder.Build();
        // An infinite width together with MaxLines 1 keeps the chunk on one line.
        layout.Layout(float.PositiveInfinity); // 不换行

        float advance = layout.Width;
        // When the layout has no lines, the first baseline is taken as 80% of the layout height.
        float height = layout.Height;

        // text-anchor / dominant-baseline 各自取自首跨度。
        float firstBaseline = layout.LineCount > 0 ? layout.FirstBaseline : height * 0.8f;

        // Example: advance 60 at anchor x 100 gives left 100 for start, 70 for middle and 40 for
        // end.
        float left = first.TextAnchor switch
        {
            SvgTextAnchor.Middle => anchorX - advance * 0.5f,
            SvgTextAnchor.End => anchorX - advance,
            _ => anchorX,
        };

        // top is where the layout box is painted. The default (alphabetic) puts the first baseline
        // at y; for example, y 50 with a baseline of 12 gives top 38.
        float top = first.DominantBaseline switch
        {
            SvgDominantBaseline.Middle or SvgDominantBaseline.Central => baselineY - height * 0.5f,
            SvgDominantBaseline.Hanging or SvgDominantBaseline.TextTop => baselineY,
            SvgDominantBaseline.TextBottom => baselineY - height,
            SvgDominantBaseline.Mathematical => baselineY - firstBaseline * 0.65f,
            _ => baselineY - firstBaseline, // alphabetic
        };

        // Opacity below 0.999 is applied through a layer around the whole chunk; text at or above
        // that threshold skips the layer.
        bool groupOpacity = first.Opacity < 0.999f;
        if (groupOpacity)
        {
            var options = new LayerOptions(Math.Clamp(first.Opacity, 0.0f, 1.0f));
            dc.PushLayer(options);
        }

        layout.Paint(dc, new Point(left, top));

        // The layer is popped only if it was pushed, which keeps PushLayer and PopLayer balanced.
        if (groupOpacity)
            dc.PopLayer();

        return advance;
    }

    private static TextStyle ToTextStyle(SvgTextSpan span)
    {
        string[] families = ParseFamilies(span.FontFamily);

        Graphics.Text.FontStyle style = span.FontStyle switch
        {
            SvgFontStyle.Italic => Graphics.Text.FontStyle.Italic,
            SvgFontStyle.Oblique => Graphics.Text.FontStyle.Oblique,
            _ => Graphics.Text.FontStyle.Normal,
        };

        var decoration = TextDecorationLine.None;
        if ((span.Decoration & SvgTextDecoration.Underline) != 0) decoration |= TextDecorationLine.Underline;
        if ((span.Decoration & SvgTextDecoration.LineThrough) != 0) decoration |= TextDecorationLine.LineThrough;
        if ((span.Decoration & SvgTextDecoration.Overline) != 0) decoration |= TextDecorationLine.Overline;

        // Fill takes precedence over stroke as the glyph colour; with neither set, the text is
        // black.
        Brush foreground = (span.Fill ?? span.Stroke)?.Brush ?? new SolidColorBrush(Color.Black);

        // Font size is at least 1 and weight is clamped to 1–1000; for example, weight 0 becomes
        // 1.
        return new TextStyle
        {
            FontFamilies = families,
            FontSize = Math.Max(1.0f, span.FontSize),
            FontWeight = new Graphics.Text.FontWeight(Math.Clamp(span.FontWeight, 1, 1000)),
            FontStyle = style,
            Foreground = foreground,
            LetterSpacing = span.LetterSpacing,
            Decoration = decoration,
        };
    }

    // SVG font-family 是逗号分隔的回退链。
    private static string[] ParseFamilies(string? raw)
    {
        // Null, empty or whitespace-only input falls back to sans-serif, as does a list made only
        // of commas and spaces.
        if (string.IsNullOrWhiteSpace(raw)) return ["sans-serif"];

        string[] families = raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (families.Length == 0) return ["sans-serif"];

        for (int i = 0; i < families.Length; i++)
        {
            // Quotes are stripped, so "'Times New Roman'" becomes Times New Roman.
            families[i] = families[i].Trim().Trim('\'', '"');
        }

        return families;
    }
}
