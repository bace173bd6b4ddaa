/*
 * Packs a sizing value into one struct with a kind tag and three payload fields. For the
 * length-percentage kind, the payload is the object, float and tag copied out of a
 * LengthPercentage, and Value rebuilds it on demand. For calc-size, the object field holds the
 * CalcSizeValue. Keyword kinds keep every payload field at its zero default, which lets equality
 * and hashing treat them by kind alone.
 */
using System.Runtime.CompilerServices;

namespace JalleDor.Css.Values;

/// <summary>A sizing value: a length-percentage, a sizing keyword, or a <c>calc-size()</c> value.</summary>
public readonly struct SizeValue : IEquatable<SizeValue>
{
    internal readonly object? _obj;
    internal readonly float _val;
    internal readonly SizeKind _kind;
    internal readonly byte _lpTag;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal SizeValue(object? obj, float val, SizeKind kind, byte lpTag)
    {
        _obj = obj;
        _val = val;
        _kind = kind;
        _lpTag = lpTag;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public SizeValue(SizeKind kind, LengthPercentage value)
    {
        _kind = kind;
        // Only the length-percentage kind copies the payload. Any other kind drops whatever
        // LengthPercentage it was given, so SizeValue(SizeKind.Auto, LengthPercentage.FromPx(5))
        // equals SizeValue.Auto.
        if (kind == SizeKind.LengthPercentage)
        {
            _obj = value._obj;
            _val = value._val;
            _lpTag = value._tag;
            return;
        }

        _obj = null;
        _val = 0f;
        _lpTag = 0;
    }

    private SizeValue(CalcSizeValue calcSize)
    {
        _kind = SizeKind.CalcSize;
        // Null is rejected here so that the unchecked casts in CalcSize, Equals and ToString can
        // rely on a non-null object.
        _obj = calcSize ?? throw new ArgumentNullException(nameof(calcSize));
        _val = 0f;
        _lpTag = 0;
    }

    /// <summary>
    /// Auto, None and Normal are built anew on each access through the kind constructor, which
    /// zeroes the payload.
    /// </summary>
    public static SizeValue Auto => new SizeValue(SizeKind.Auto, default(LengthPercentage));

    public static SizeValue None => new SizeValue(SizeKind.None, default(LengthPercentage));

    public static SizeValue Normal => new SizeValue(SizeKind.Normal, default(LengthPercentage));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static SizeValue FromPx(float px) => new SizeValue(SizeKind.LengthPercentage, LengthPercentage.FromPx(px));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static SizeValue FromPercentage(float percent) => new SizeValue(SizeKind.LengthPercentage, LengthPercentage.FromPercentage(percent));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static SizeValue From(LengthPercentage value) => new SizeValue(SizeKind.LengthPercentage, value);

    public static SizeValue FromCalcSize(CalcSizeValue calcSize) => new SizeValue(calcSize);

    public SizeKind Kind => _kind;

    /// <summary>The length-percentage, or the default one when <see cref="Kind"/> is a keyword.</summary>
    public LengthPercentage Value
        => _kind != SizeKind.LengthPercentage ? default(LengthPercentage) : new LengthPercentage(_obj, _val, _lpTag);

    /// <summary>The <c>calc-size()</c> value, or <c>null</c> for any other kind.</summary>
    public CalcSizeValue? CalcSize => _kind != SizeKind.CalcSize ? null : (CalcSizeValue)_obj!;

    public bool IsAuto => _kind == SizeKind.Auto;

    public bool IsLengthPercentage => _kind == SizeKind.LengthPercentage;

    public bool IsCalcSize => _kind == SizeKind.CalcSize;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Equals(SizeValue other)
    {
        if (_kind != other._kind)
        {
            return false;
        }

        if (_kind == SizeKind.CalcSize)
        {
            // The kinds already match here, so both sides hold a CalcSizeValue.
            return ((CalcSizeValue)_obj!).Equals((CalcSizeValue)other._obj!);
        }

        // If neither tag has a bit set above bit 0, the values are compared by tag and float
        // alone, without rebuilding LengthPercentage values. Tags 1 and 0 give (1|0)&~1 = 0, so
        // this path is taken and returns false because the tags differ. A tag of 2 gives 2&~1 = 2
        // and falls through to LengthPercentage.Equals. Keyword kinds have tag 0 and value 0, so
        // they always compare equal here.
        if (((_lpTag | other._lpTag) & ~1) == 0)
        {
            return _lpTag == other._lpTag && _val.Equals(other._val);
        }

        return Value.Equals(other.Value);
    }

    public override bool Equals(object? obj) => obj is SizeValue other && Equals(other);

    public override int GetHashCode()
    {
        if (_kind != SizeKind.CalcSize)
        {
            // Keyword kinds hash their kind together with the default LengthPercentage's hash,
            // because Value returns the default for them.
            return HashCodeCompat.Combine((int)Kind, Value.GetHashCode());
        }

        return HashCodeCompat.Combine((int)_kind, _obj!.GetHashCode());
    }

    public static bool operator ==(SizeValue a, SizeValue b) => a.Equals(b);

    public static bool operator !=(SizeValue a, SizeValue b) => !a.Equals(b);

    public override string ToString()
    {
        switch (Kind)
        {
            case SizeKind.LengthPercentage:
                return Value.ToString();
            case SizeKind.CalcSize:
                return ((CalcSizeValue)_obj!).ToString();
            case SizeKind.Auto:
                return "auto";
            case SizeKind.None:
                return "none";
            case SizeKind.Normal:
                return "normal";
            case SizeKind.MinContent:
                return "min-content";
            case SizeKind.MaxContent:
                return "max-content";
            case SizeKind.FitContent:
                return "fit-content";
            // Any kind not listed above, including values outside the enum, prints as content.
            default:
                return "content";
        }
    }
}
