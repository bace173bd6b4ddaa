using System.Text;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>The supported <c>filter</c> functions — one function family per
/// enumerator.</summary>
public enum CssFilterKind : byte
{
    /// <summary>Gaussian blur; the only member with a non-dimensionless radius.</summary>
    Blur,
    /// <summary>Multiplicative brightness.</summary>
    Brightness,
    /// <summary>Multiplicative contrast.</summary>
    Contrast,
    /// <summary>Shadow mask blurred and tinted by a color; four sub-parameters.</summary>
    DropShadow,
    /// <summary>Grayscale mix amount, clamped to [0,1].</summary>
    Grayscale,
    /// <summary>Hue rotation angle in degrees.</summary>
    HueRotate,
    /// <summary>Color invert amount, clamped to [0,1].</summary>
    Invert,
    /// <summary>Transparency amount, clamped to [0,1].</summary>
    Opacity,
    /// <summary>Saturation multiplier.</summary>
    Saturate,
    /// <summary>Sepia tone amount, clamped to [0,1].</summary>
    Sepia,
    /// <summary><c>url(&hellip;)</c>; a reference, not necessarily an effect.</summary>
    Url,
}

/// <summary>One computed <c>filter</c> function. The DropShadow-only
/// sub-parameters arrive already resolved.</summary>
public readonly struct CssFilterFunction(
    CssFilterKind kind,
    float amount,
    float offsetX = 0f,
    float offsetY = 0f,
    CssColor color = default,
    string? url = null) : System.IEquatable<CssFilterFunction>
{
    /// <summary>Which filter function this entry describes.</summary>
    public CssFilterKind Kind { get; } = kind;

    /// <summary>The number argument. For <see cref="CssFilterKind.Blur"/> and
    /// <see cref="CssFilterKind.DropShadow"/> this is the blur radius in
    /// pixels; for <see cref="CssFilterKind.HueRotate"/> it is the rotation
    /// angle in degrees.</summary>
    public float Amount { get; } = amount;

    /// <summary>The horizontal pixel offset for a
    /// <see cref="CssFilterKind.DropShadow"/> shadow; zero for every other
    /// filter function.</summary>
    public float OffsetX { get; } = offsetX;

    /// <summary>The vertical pixel offset for a
    /// <see cref="CssFilterKind.DropShadow"/> shadow; zero for every other
    /// filter function.</summary>
    public float OffsetY { get; } = offsetY;

    /// <summary>The resolved shadow color for a <see cref="CssFilterKind.DropShadow"/>
    /// shadow; the default color for every other filter function.</summary>
    public CssColor Color { get; } = color;

    /// <summary>The raw URL text for <see cref="CssFilterKind.Url"/>; always
    /// null for every other filter function.</summary>
    public string? Url { get; } = url;

    /// <summary>Value equality across every field.</summary>
    public bool Equals(CssFilterFunction o) => Kind == o.Kind && Amount == o.Amount && OffsetX == o.OffsetX && OffsetY == o.OffsetY && Color.Equals(o.Color) && Url == o.Url;

    /// <summary>See <see cref="Equals(CssFilterFunction)"/>; rejects a boxed
    /// non-filter object without throwing.</summary>
    public override bool Equals(object? obj) => obj is CssFilterFunction f && Equals(f);

    /// <summary>Hash combining kind, amount, horizontal offset and color —
    /// consistent with <see cref="Equals(CssFilterFunction)"/>.</summary>
    public override int GetHashCode() => HashCodeCompat.Combine((int)Kind, Amount.GetHashCode(), OffsetX.GetHashCode(), Color.GetHashCode());

    /// <summary>The serialized filter function.</summary>
    public override string ToString() => Kind switch
    {
        // <shadow-radius> written in px — `blur(5px)` not `blur(5)`.
        CssFilterKind.Blur => "blur(" + ValueText.Px(Amount) + ")",
        CssFilterKind.Brightness => "brightness(" + ValueText.Number(Amount) + ")",
        CssFilterKind.Contrast => "contrast(" + ValueText.Number(Amount) + ")",
        CssFilterKind.Grayscale => "grayscale(" + ValueText.Number(Amount) + ")",
        // <angle>
        CssFilterKind.HueRotate => "hue-rotate(" + ValueText.Number(Amount) + "deg)",
        CssFilterKind.Invert => "invert(" + ValueText.Number(Amount) + ")",
        CssFilterKind.Opacity => "opacity(" + ValueText.Number(Amount) + ")",
        CssFilterKind.Saturate => "saturate(" + ValueText.Number(Amount) + ")",
        CssFilterKind.Sepia => "sepia(" + ValueText.Number(Amount) + ")",
        CssFilterKind.DropShadow => "drop-shadow(" + Color.ToString() + " " + ValueText.Px(OffsetX) + " " + ValueText.Px(OffsetY) + " " + ValueText.Px(Amount) + ")",
        _ => "url(" + CssSerializer.SerializeString(Url ?? string.Empty) + ")",
    };
}

/// <summary>An ordered, immutable <c>filter</c> function list. Empty is
/// <see cref="None"/>.</summary>
public sealed class CssFilterList : System.IEquatable<CssFilterList>
{
    private readonly CssFilterFunction[] _functions;

    /// <summary>
    /// Keeps the array without copying it; a later change to it would show through Functions and
    /// equality.
    /// </summary>
    internal CssFilterList(CssFilterFunction[] functions) => _functions = functions;

    /// <summary>The single static instance for a computed <c>filter:
    /// none</c>.</summary>
    public static readonly CssFilterList None = new([]);

    /// <summary>The specified filter functions in document order — empty when
    /// <see cref="IsNone"/> is true.</summary>
    public System.Collections.Generic.IReadOnlyList<CssFilterFunction> Functions => _functions;

    /// <summary>True when no filter function was specified (computed
    /// <c>none</c>).</summary>
    public bool IsNone => _functions.Length == 0;

    /// <summary><c>true</c> when any member is a <c>url(…)</c> reference.</summary>
    public bool HasUrl
    {
        // Linear scan that stops at the first url entry; false for None.
        get
        {
            foreach (var f in _functions)
            {
                if (f.Kind == CssFilterKind.Url)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>Order-sensitive value equality and hash code, member by member,
    /// via <see cref="CssFilterFunction.Equals(CssFilterFunction)"/>.</summary>
    public bool Equals(CssFilterList? o)
    {
        // The same instance, None against None included, is equal without a scan.
        if (ReferenceEquals(this, o)) return true;
        // Different lengths are unequal. The rest compares pairwise in order, so blur then sepia
        // differs from sepia then blur.
        if (o is null || o._functions.Length != _functions.Length) return false;
        for (int i = 0; i < _functions.Length; i++)
        {
            if (!_functions[i].Equals(o._functions[i])) return false;
        }
        return true;
    }

    /// <summary>See <see cref="Equals(CssFilterList)"/>.</summary>
    public override bool Equals(object? obj) => obj is CssFilterList o && Equals(o);

    /// <summary>See <see cref="Equals(CssFilterList)"/>.</summary>
    public override int GetHashCode()
    {
        // Seeding with the count and chaining Combine makes the hash order-sensitive, in step with
        // Equals.
        int h = _functions.Length;
        foreach (var f in _functions)
        {
            h = HashCodeCompat.Combine(h, f.GetHashCode());
        }
        return h;
    }

    /// <summary>Space-separated function text, or <c>none</c> when empty.</summary>
    public override string ToString()
    {
        // An empty list prints none, never an empty string.
        if (IsNone) return "none";
        var sb = new StringBuilder();
        for (int i = 0; i < _functions.Length; i++)
        {
            // A space precedes every entry but the first, so two functions print as "a b".
            if (i > 0) sb.Append(' ');
            sb.Append(_functions[i]);
        }
        return sb.ToString();
    }
}
