using JalleDor.Text.OpenType;

namespace JalleDor.Text;

/// <summary>
/// One OpenType feature toggle with an optional code point range. The unit of
/// <c>TextStyle.Features</c> (a sorted list) and of the shaping cache key. Tags
/// are OpenType tags; their case is significant.
/// </summary>
public readonly struct FontFeature
{
    #region

    /// <summary>OpenType <c>kern</c> binary kerning-table tag. The basic shaper consumes only this one tag.</summary>
    public const uint Kerning = 0x6B65726Eu;

    #endregion

    /// <summary>Value 1 switches the feature on; value 0 disables it. The range [<paramref name="start"/>, <paramref name="end"/>) of code point offsets selects the intended span, and the default 0..int.MaxValue applies the state run-wide.</summary>
    public FontFeature(uint tag, uint value = 1, int start = 0, int end = int.MaxValue)
    {
        // Arguments are stored unchecked. Shapers treat a toggle as run-wide only when Start <= 0
        // and End == int.MaxValue. Ranged toggles are clamped to the run, and an empty or reversed
        // range has no effect. Value is stored raw, so 2 counts as enabled wherever only 0 means
        // off.
        Tag = tag;
        Value = value;
        Start = start;
        End = end;
    }

    /// <summary>Builds the tag from its four-character form (see
    /// <see cref="OpenTypeTag.Make"/>).</summary>
    public FontFeature(string tag, uint value = 1, int start = 0, int end = int.MaxValue)
        : this(OpenTypeTag.Make(tag), value, start, end)
    {
    }

    /// <summary>OpenType feature tag, four ASCII bytes with <see cref="OpenTypeTag.Make"/> convention.</summary>
    public uint Tag { get; }

    /// <summary>0 (disabled) or 1 (enabled, the implicit default); other feature values (e.g. alternate-index selectors) are reserved.</summary>
    public uint Value { get; }

    /// <summary>First code point offset (inclusive) the toggle applies from.</summary>
    public int Start { get; }

    /// <summary>One past the last code point offset the toggle applies to; 0 (or below) renders the toggle inert and int.MaxValue leaves it run-wide.</summary>
    public int End { get; }

    /// <summary>CSS property form, e.g. <c>"kern=0"</c> / <c>"calt=1"</c>.</summary>
    public override string ToString() => OpenTypeTag.ToString(Tag) + "=" + Value;
}
