/*
 * Holds either a Color or a currentColor marker, recorded in a byte tag set by the constructor
 * that ran. Tag zero, from the default struct, means no value. Value boxes whichever is held, and
 * each TryGetValue overload succeeds only for its own tag.
 */
using JalleDor.Graphics;

namespace JalleDor.Svg.Rendering;

/// <summary>The fallback paint used when an SVG paint server cannot be resolved: a color or
/// currentColor.</summary>
[System.Runtime.CompilerServices.Union]
internal readonly struct SvgPaintFallback
{
  private const byte TagColor = 1;
  private const byte TagCurrentColor = 2;

  private readonly Color _color;
  private readonly byte _tag;

  public SvgPaintFallback(Color color)
  {
    _tag = TagColor;
    _color = color;
  }

  /// <summary>
  /// The argument is discarded, so Value and TryGetValue hand back a default CurrentColorPaint.
  /// </summary>
  public SvgPaintFallback(CurrentColorPaint _)
  {
    _tag = TagCurrentColor;
    _color = default;
  }

  public bool HasValue => _tag != 0;

  public object? Value => _tag switch
  {
    TagColor => _color,
    TagCurrentColor => (object)default(CurrentColorPaint),
    _ => null,
  };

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
}
