using System;
using System.Runtime.CompilerServices;

using JalleDor.Foundation;
using JalleDor.Graphics;
using JalleDor.Svg.Values;

namespace JalleDor.Svg.Rendering;

/// <summary>
/// A <c>url(#id)</c> paint server reference paired with its optional fallback paint.
/// </summary>
/// <param name="Id">The paint server id.</param>
/// <param name="Fallback">The fallback paint, used when the referenced paint server is missing.</param>
internal readonly record struct UrlPaint(string Id, SvgPaintFallback Fallback = default);

/// <summary>The <c>currentColor</c> paint keyword; carries no data.</summary>
internal readonly record struct CurrentColorPaint;

/// <summary>The <c>context-fill</c> paint keyword; carries no data.</summary>
internal readonly record struct ContextFillPaint;

/// <summary>The <c>context-stroke</c> paint keyword; carries no data.</summary>
internal readonly record struct ContextStrokePaint;

/// <summary>
/// SVG 2 paint references.
/// </summary>
[Union]
internal readonly struct SvgPaint
{
    /// <summary>
    /// Tags start at 1 so that the default struct, with tag 0, is None and HasValue is false.
    /// </summary>
    private const byte TagColor = 1;
    private const byte TagCurrentColor = 2;
    private const byte TagUrl = 3;
    private const byte TagUrlColorFallback = 4;
    private const byte TagUrlCurrentColorFallback = 5;
    private const byte TagContextFill = 6;
    private const byte TagContextStroke = 7;

    /// <summary>
    /// _url is set only for the three url tags. _color is meaningful only for TagColor and
    /// TagUrlColorFallback.
    /// </summary>
    private readonly string? _url;
    private readonly Color _color;
    private readonly byte _tag;

    /// <summary>A concrete color paint, optionally the resolved <c>url(#id)</c> fallback.</summary>
    public SvgPaint(Color color)
    {
        _tag = TagColor;
        _url = null;
        _color = color;
    }

    /// <summary>
    /// The element <see langword="color"/> property as a paint; also the resolved
    /// <c>url(#id) currentColor</c> fallback.
    /// </summary>
    public SvgPaint(CurrentColorPaint _)
    {
        _tag = TagCurrentColor;
        _url = null;
        _color = default;
    }

    /// <summary>The context element's fill paint, resolved against the context element at paint time.</summary>
    public SvgPaint(ContextFillPaint _)
    {
        _tag = TagContextFill;
        _url = null;
        _color = default;
    }

    /// <summary>The context element's stroke paint, resolved against the context element at paint time.</summary>
    public SvgPaint(ContextStrokePaint _)
    {
        _tag = TagContextStroke;
        _url = null;
        _color = default;
    }

    /// <summary>
    /// A <c>url(#id)</c> reference with an optional fallback paint (<c>url(#g1)</c>,
    /// <c>url(#g1) red</c>, <c>url(#g1) currentColor</c>); the fallback is used when the
    /// referenced paint server is missing.
    /// </summary>
    public SvgPaint(UrlPaint url)
    {
        _url = url.Id;

        // A color fallback is checked before currentColor. Any other fallback, including none or a
        // context keyword, is stored as TagUrl and cannot be told apart from no fallback.
        if (url.Fallback.TryGetValue(out Color color))
        {
            _tag = TagUrlColorFallback;
            _color = color;
        }
        else if (url.Fallback.TryGetValue(out CurrentColorPaint _))
        {
            _tag = TagUrlCurrentColorFallback;
            _color = default;
        }
        else
        {
            _tag = TagUrl;
            _color = default;
        }
    }

    /// <summary>No paint ("none").</summary>
    public static SvgPaint None => default;

    public bool HasValue => _tag != 0;

    /// <summary>
    /// Each call builds a new boxed marker or UrlPaint value. It returns null for None.
    /// </summary>
    public object? Value =>
        _tag switch
        {
            TagColor => _color,
            TagCurrentColor => new CurrentColorPaint(),
            TagUrl => new UrlPaint(_url!, new SvgPaintFallback()),
            TagUrlColorFallback => new UrlPaint(_url!, new SvgPaintFallback(_color)),
            TagUrlCurrentColorFallback => new UrlPaint(_url!, new SvgPaintFallback(new CurrentColorPaint())),
            TagContextFill => new ContextFillPaint(),
            TagContextStroke => new ContextStrokePaint(),

            _ => null
        };

    public bool TryGetValue(out ContextFillPaint value)
    {
        value = default;
        return _tag == TagContextFill;
    }

    public bool TryGetValue(out ContextStrokePaint value)
    {
        value = default;
        return _tag == TagContextStroke;
    }

    public bool TryGetValue(out Color value)
    {
        if (_tag == TagColor)
        {
            value = _color;
            return true;
        }

        value = default;
        return false;
    }

    public bool TryGetValue(out CurrentColorPaint value)
    {
        value = default;
        return _tag == TagCurrentColor;
    }

    /// <summary>
    /// The fallback is rebuilt from the tag, so a url paint keeps at most a color or a currentColor
    /// fallback.
    /// </summary>
    public bool TryGetValue(out UrlPaint value)
    {
        switch (_tag)
        {
            case TagUrl:
                value = new UrlPaint(_url!, new SvgPaintFallback());
                return true;

            case TagUrlColorFallback:
                value = new UrlPaint(_url!, new SvgPaintFallback(_color));
                return true;

            case TagUrlCurrentColorFallback:
                value = new UrlPaint(_url!, new SvgPaintFallback(new CurrentColorPaint()));
                return true;
        }

        value = default;
        return false;
    }

    public static bool TryParse(string text, out SvgPaint paint)
    {
        // Paint is None on every false return, and also on a true return for "none".
        paint = None;

        var s = text.Trim();

        // url(#id) reference with an optional fallback paint (url(#g1), url(#g1) red,
        // url(#g1) currentColor); the fallback is used when the referenced paint server is missing.
        if (s.StartsWith("url(", StringComparison.OrdinalIgnoreCase))
        {
            if (!SvgRef.TryParseUrl(s, out var id, out var end))
                return false;

            // Only whitespace may sit between ')' and the fallback. For "url(#g1) red", rest is
            // "red".
            var rest = s[end..].Trim();
            if (rest.Length == 0)
            {
                paint = new SvgPaint(new UrlPaint(id));
                return true;
            }

            // "url(#g1) none" and "url(#g1) context-fill" succeed with no fallback stored.
            if (!TryParseFallback(rest, out var fallback))
                return false;

            paint = new SvgPaint(new UrlPaint(id, fallback));
            return true;
        }

        if (s.Equals("context-fill", StringComparison.OrdinalIgnoreCase))
        {
            paint = new SvgPaint(new ContextFillPaint());
            return true;
        }

        if (s.Equals("context-stroke", StringComparison.OrdinalIgnoreCase))
        {
            paint = new SvgPaint(new ContextStrokePaint());
            return true;
        }

        // Context keywords never reach here, because they return above. TryParseFallback therefore
        // only yields none, currentColor or a color.
        if (!TryParseFallback(s, out var value))
            return false;

        // The None branch is what "none" produces, while TryParse still returns true.
        paint = value.TryGetValue(out Color v) ? new SvgPaint(v) :
                value.TryGetValue(out CurrentColorPaint _) ? new SvgPaint(new CurrentColorPaint()) :
                None;
        return true;
    }

    private static bool TryParseFallback(string s, out SvgPaintFallback fallback)
    {
        fallback = default;
        if (s.Equals("none", StringComparison.OrdinalIgnoreCase))
            return true;

        if (s.Equals("currentColor", StringComparison.OrdinalIgnoreCase))
        {
            fallback = new(new CurrentColorPaint());
            return true;
        }

        // These keywords are valid fallback text but are not kept, so the paint becomes a bare url
        // reference.
        if (s.Equals("context-fill", StringComparison.OrdinalIgnoreCase) ||
            s.Equals("context-stroke", StringComparison.OrdinalIgnoreCase))
        {
            // Accepted, but carries no fallback paint.
            return true;
        }

        if (SvgColor.TryParse(s, out var c))
        {
            fallback = new(c);
            return true;
        }

        return false;
    }
}
