using System.Globalization;
using System.Runtime.CompilerServices;

namespace JalleDor.Text;

/// <summary>
/// CSS <c>line-height</c> value: <see cref="NormalLineHeight"/>, a factor, or an
/// absolute pixel height. Stored as a tag byte plus one float; the active arm is
/// exposed through <see cref="Value"/> and the <c>TryGetValue</c> methods.
/// </summary>
[Union]
public readonly struct LineHeight : System.IEquatable<LineHeight>
{
    /// <summary>
    /// Normal is tag 0 so that default(LineHeight), which Normal returns, is the normal arm with
    /// amount 0.
    /// </summary>
    private const byte TagNormal = 0;
    private const byte TagMultiple = 1;
    private const byte TagPixels = 2;

    private readonly byte _tag;
    private readonly float _amount;

    /// <summary>
    /// Upper bound applied by Resolve: a factor of 1e5 at font size 100 would give 1e7 and is cut
    /// to 1e6.
    /// </summary>
    internal const float MaxResolved = 1e6f;

    /// <summary>CSS <c>line-height: normal</c>.</summary>
    public LineHeight(NormalLineHeight _) { _tag = TagNormal; _amount = 0; }

    /// <summary>Height as a multiple of the font size.</summary>
    public LineHeight(MultipleLineHeight multiple)
        : this(TagMultiple, multiple.Factor)
    {
    }

    /// <summary>Absolute height in CSS pixels.</summary>
    public LineHeight(PixelLineHeight pixels) : this(TagPixels, pixels.Pixels)
    {
    }

    private LineHeight(byte tag, float value)
    {
        // The negated comparison also catches NaN. NaN, negative and infinite amounts fall back to
        // normal instead of throwing, so Multiple(-1) equals Normal. Zero is kept.
        if (!(value >= 0) || float.IsInfinity(value))
        {
            tag = TagNormal;
            value = 0;
        }

        _tag = tag;
        _amount = value;
    }

    /// <summary>The CSS <c>normal</c> line height.</summary>
    public static LineHeight Normal => default;

    /// <summary>A line height that is <paramref name="factor"/> times the font size.</summary>
    public static LineHeight Multiple(float factor) => new(new MultipleLineHeight(factor));

    /// <summary>A line height of exactly <paramref name="pixels"/> device pixels.</summary>
    public static LineHeight Pixels(float pixels) => new(new PixelLineHeight(pixels));


    /// <summary>Always <c>true</c>: a <see cref="LineHeight"/> is a concrete value.</summary>
    public bool HasValue => true;

    /// <summary>The active arm, or <see cref="NormalLineHeight"/> boxed.</summary>
    public object Value => _tag switch
    {
        TagMultiple => new MultipleLineHeight(_amount),
        TagPixels => new PixelLineHeight(_amount),
        _ => new NormalLineHeight(),
    };

    /// <summary>Matches the <see cref="NormalLineHeight"/> arm.</summary>
    public bool TryGetValue(out NormalLineHeight value)
    {
        value = default;
        return _tag == TagNormal;
    }

    /// <summary>Matches the <see cref="MultipleLineHeight"/> arm.</summary>
    public bool TryGetValue(out MultipleLineHeight value)
    {
        if (_tag == TagMultiple)
        {
            value = new MultipleLineHeight(_amount);
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>Matches the <see cref="PixelLineHeight"/> arm.</summary>
    public bool TryGetValue(out PixelLineHeight value)
    {
        if (_tag == TagPixels)
        {
            value = new PixelLineHeight(_amount);
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>True when the receiver holds the <see cref="NormalLineHeight"/> arm.</summary>
    public bool IsNormal => _tag == TagNormal;

    /// <summary>True when the receiver holds the <see cref="MultipleLineHeight"/> arm.</summary>
    public bool IsMultiple => _tag == TagMultiple;

    /// <summary>True when the receiver holds the <see cref="PixelLineHeight"/> arm.</summary>
    public bool IsPixels => _tag == TagPixels;

    /// <summary>Resolved line height in CSS pixels, capped at <see cref="MaxResolved"/>.
    /// <paramref name="normal"/> is the font's own normal height,
    /// known only to the caller.</summary>
    internal float Resolve(float fontSize, float normal)
    {
        // The switch goes by the active arm. Normal takes the caller's value unchanged, before the
        // cap.
        float resolved = this switch
        {
            MultipleLineHeight m => m.Factor * fontSize,
            PixelLineHeight p => p.Pixels,
            NormalLineHeight => normal,
        };

        // Example: factor 1.5 at font size 16 resolves to 24, and Pixels(2e6) resolves to 1e6.
        return resolved > MaxResolved ? MaxResolved : resolved;
    }

    /// <summary>
    /// Normal always stores amount 0, so all normal values compare equal, while Multiple(2) and
    /// Pixels(2) differ by tag.
    /// </summary>
    public bool Equals(LineHeight other) => _tag == other._tag && _amount.Equals(other._amount);

    public override bool Equals(object? obj) => obj is LineHeight other && Equals(other);

    public override int GetHashCode()
        => HashCodeCompat.Combine(_tag, _amount.GetHashCode());

    public static bool operator ==(LineHeight a, LineHeight b) => a.Equals(b);
    public static bool operator !=(LineHeight a, LineHeight b) => !a.Equals(b);

    public override string ToString() => this switch
    {
        MultipleLineHeight m => m.Factor.ToString(CultureInfo.InvariantCulture),
        PixelLineHeight p => p.Pixels.ToString(CultureInfo.InvariantCulture) + "px",
        NormalLineHeight => "normal",
    };
}
