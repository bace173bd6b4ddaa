/*
 * Lays out and paints what an image shows when it can't display: a 16-unit broken-image icon, its
 * alt text, or both side by side. Update must run first: it picks the kind, stores the text engine
 * and sets Size from an unconstrained text layout. Paint reuses the cached layout, re-wraps it to
 * the width the icon leaves, and clips to the content shape. An empty alt string suppresses the
 * fallback entirely, while a null alt leaves only the icon.
 */
using System;
using JalleDor.Css;
using JalleDor.Diagnostics;
using JalleDor.Graphics;
using JalleDor.Text;
using JalleDor.Layout;

namespace JalleDor.UI;

internal enum FallbackKind : byte
{
    None,
    Broken,
    AltText
}

/// <summary>Draws a failed image's fallback: the broken-image icon and/or its alt text. The fallback is the image's whole content.</summary>
internal sealed class ImageFallback
{
    /// <summary>
    /// Gap is the horizontal space between the icon and the text.
    /// </summary>
    public const float IconSize = 16f, Gap = 4f;

    public const int MaxAltLength = 1_000;
    private static readonly Color Frame = Color.FromRgb(138, 144, 153), Fill = Color.FromRgb(232, 234, 237), Tear = Color.FromRgb(217, 48, 37);
    public FallbackKind Kind { get; private set; }

    /// <summary>Empty until <see cref="Update"/> measured — stale sizes must not be reported as current.</summary>
    public Size Size { get; private set; }

    private TextStyleMapper? _styles;
    private TextEngine? _engine;
    private TextLayout? _layout;
    private string? _text;
    private ComputedStyle? _style;
    private static VectorPath? s_mountain, s_tear;

    /// <summary>
    /// The icon appears only for Broken, and only with a null or non-empty alt; AltText never draws
    /// it.
    /// </summary>
    private bool HasIcon(string? alt) => Kind == FallbackKind.Broken && alt is not { Length: 0 };

    public void Update(TextEngine? engine, FallbackKind kind, string? alt, ComputedStyle? style)
    {
        // An empty alt forces None, whatever kind the caller asked for.
        Kind = alt is { Length: 0 } ? FallbackKind.None : kind;
        _engine = engine;
        if (Kind == FallbackKind.None)
        {
            _layout = null;
            _text = null;
            Size = default;
            return;
        }
        var icon = HasIcon(alt);
        // A null style yields an icon-only size even when alt text exists.
        var text = alt is { Length: > 0 } && style is not null ? GetLayout(alt, style) : null;
        float tw = 0f, th = 0f;
        if (text is not null)
        {
            text.Layout(float.PositiveInfinity);
            tw = text.MaxIntrinsicWidth;
            th = text.Height;
        }
        if (icon)
            Size = text is null ? new(IconSize, IconSize) : new(IconSize + Gap + tw, Math.Max(IconSize, th));
        else
            Size = new(tw, th);
    }

    private TextLayout? GetLayout(string alt, ComputedStyle style)
    {
        string t = alt.Length > MaxAltLength ? alt[..MaxAltLength] : alt;
        // The style is compared by reference, so an equal-valued but different ComputedStyle
        // rebuilds the layout.
        if (_layout is not null && ReferenceEquals(_style, style) && string.Equals(_text, t, StringComparison.Ordinal))
            return _layout;
        _styles ??= new TextStyleMapper();
        var ts = _styles.Get(style, 1f, default, 0f);
        // Paint checks _engine for null before reaching here.
        var b = _engine!.CreateParagraphBuilder(_styles.CreateParagraphStyle(style, ts, singleLine: false));
        b.AddText(t);
        _layout = b.Build();
        _text = t;
        _style = style;
        return _layout;
    }

    public void Paint(DrawingContext dc, Rect contentBox, ComputedStyle style, Element owner)
    {
        // The negated comparisons also reject NaN widths and heights.
        if (Kind == FallbackKind.None || _engine is null || !(contentBox.Width > 0f) || !(contentBox.Height > 0f)) return;
        // Alt is re-read from the owner; a non-image owner gives null, which means icon only, and
        // only for Broken.
        string? alt = (owner as ImageElement)?.Alt;
        if (alt is { Length: 0 }) return;
        bool icon = HasIcon(alt);
        var text = alt is { Length: > 0 } ? GetLayout(alt, style) : null;
        if (!icon && text is null) return;

        dc.Save();
        var shape = ReplacedContent.ContentShape(contentBox, style, owner);
        if (shape is { } rr) dc.ClipRoundRect(rr, antiAlias: true);
        else dc.ClipRect(contentBox, antiAlias: true);
        float x = contentBox.X;
        if (icon)
        {
            DrawBrokenIcon(dc, new(contentBox.X, contentBox.Y));
            x += IconSize + Gap;
        }
        // Text is skipped when the icon already fills the box width.
        if (text is not null && contentBox.Right - x > 0f)
        {
            // This re-wraps the shared cached layout; Update lays it out again at infinite width
            // before measuring.
            text.Layout(contentBox.Right - x + 0.01f);
            text.Paint(dc, new(x, contentBox.Y), null);
        }
        dc.Restore();
    }

    /// <summary>The 16 pt icon, drawn in its own coordinate space.</summary>
    internal static void DrawBrokenIcon(DrawingContext dc, Point origin)
    {
        // Coordinates below live in a 16×16 box at origin; Restore undoes the translate. The paths
        // are built once and cached in statics shared by every instance.
        dc.Save();
        dc.Translate(origin.X, origin.Y);
        var frame = new RoundRect(new(1.5f, 1.5f, 13f, 13f), 2f);
        dc.FillRoundRect(frame, Fill);
        dc.StrokeRoundRect(frame, Frame, new Stroke(1f));
        s_mountain ??= new PathBuilder().MoveTo(3f, 12.5f).LineTo(6.5f, 8f).LineTo(9f, 10.5f).LineTo(10.5f, 9f).LineTo(13f, 12.5f).Close().ToPath();
        dc.FillPath(s_mountain, Frame);
        dc.FillCircle(new(10.5f, 5.5f), 1.5f, Frame);
        s_tear ??= new PathBuilder().MoveTo(4f, 1f).LineTo(7f, 6f).LineTo(5f, 9f).LineTo(9f, 15f).ToPath();
        dc.StrokePath(s_tear, Tear, new Stroke(1.5f, StrokeCap.Round, StrokeJoin.Round));
        dc.Restore();
    }
}
