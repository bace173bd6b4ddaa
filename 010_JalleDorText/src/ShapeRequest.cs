/*
 * Bundles the text, the slice of it to shape, the font face and size, and optional script,
 * language, direction, features and variation into one stack-only value that a shaper receives by
 * `in`. The range is normalized and bounds-checked against the text before anything is stored;
 * script, language, direction, features and variation start unset and are set only through
 * initializers.
 */
using JalleDor.Graphics.Text;
using JalleDor.Unicode;

namespace JalleDor.Text;

/// <summary>A character-range shaping request. Positive font size is arbitrary units per em and does not alter grapheme boundaries.</summary>
public readonly ref struct ShapeRequest
{
    public ShapeRequest(ReadOnlySpan<char> text, FontFace face, float size)
        : this(text, new TextRange(0, text.Length), face, size)
    {
    }

    public ShapeRequest(ReadOnlySpan<char> text, TextRange range, FontFace face, float size)
    {
        // Normalizing first turns a reversed range such as (5, 2) into (2, 5), so the bounds check
        // below tests the true low and high ends.
        range = range.Normalize();
        // An empty range at the very end passes, e.g. (4, 4) over four characters.
        if (range.Min < 0 || range.Max > text.Length)
            throw new ArgumentOutOfRangeException(nameof(range));

        Text = text;
        Range = range;
        Face = face ?? throw new ArgumentNullException(nameof(face));
        Size = size;
        Script = Script.Unknown;
        Language = null;
        RightToLeft = false;
        Features = default;
        Variation = default;
    }

    public ReadOnlySpan<char> Text { get; }
    public TextRange Range { get; }
    public FontFace Face { get; }
    public float Size { get; }
    public Script Script { get; init; }
    public string Language { get; init; }
    public bool RightToLeft { get; init; }
    public ReadOnlySpan<FontFeature> Features { get; init; }
    public FontVariation Variation { get; init; }
}
