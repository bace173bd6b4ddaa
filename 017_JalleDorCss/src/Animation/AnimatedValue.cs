/*
 * Packs CSS property values of many types into one fixed-layout struct so that animations can
 * store and compare them without a separate class for each type. Every value is spread across four
 * slots: an object reference, a Vector4 of floats, one int, and a 32-bit meta word whose low byte
 * is the case tag and whose upper three bytes hold small flags or sub-tags. Each typed constructor
 * flattens its value into these slots, and the matching As method rebuilds it from the same slots.
 * TryGetValue checks the tag before rebuilding, and Value boxes the result according to the tag.
 * Composite values whose length parts carry an object reference are not flattened; they are stored
 * whole under the generic object tag instead. Equality and hashing both go through the boxed
 * Value.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

using JalleDor.Css.Values;

namespace JalleDor.Css.Animation;

/// <summary>
/// Represents an animated value of a CSS property.
/// </summary>
[Union]
internal readonly partial struct AnimatedValue : IUnion, IEquatable<AnimatedValue>
{
    // --- Type tags ---
    private const byte TagEmpty = 0;
    /// <summary>
    /// Tags start at 1 so that a default struct, whose meta word is all zeros, reads as empty. Tags
    /// live only in the low byte of _meta, which leaves room for 256 cases.
    /// </summary>
    private const byte TagFloat = 1;
    private const byte TagInt = 2;
    private const byte TagEnum = 3;
    private const byte TagColor = 4;
    private const byte TagSize = 5;
    private const byte TagLengthPercentage = 6;
    private const byte TagLineHeight = 7;
    private const byte TagIntegerOrAuto = 8;
    private const byte TagAspectRatio = 9;
    private const byte TagCornerRadius = 10;
    private const byte TagPosition = 11;
    private const byte TagTranslate = 12;
    private const byte TagRotate = 13;
    private const byte TagScale = 14;
    private const byte TagTransformOrigin = 15;
    private const byte TagVerticalAlign = 16;
    private const byte TagTextIndent = 17;
    private const byte TagTabSize = 18;
    private const byte TagDecorationThickness = 19;
    private const byte TagBorderSpacing = 20;
    private const byte TagAutoColor = 21;
    /// <summary>
    /// Generic case: _obj holds the whole boxed value. Value returns _obj for this tag and for any
    /// tag it does not list.
    /// </summary>
    private const byte TagObject = 22;

    /// <summary>
    /// Depending on the tag, this holds a deferred color or length expression, the per-enum boxing
    /// delegate for TagEnum, the whole boxed value for TagObject, or null.
    /// </summary>
    private readonly object? _obj;

    /// <summary>
    /// X holds scalars, X and Y hold pairs, Z holds a third component, and W holds alpha or a
    /// rotation angle.
    /// </summary>
    private readonly Vector4 _v;

    /// <summary>
    /// Used only by the int, IntegerOrAuto and enum cases.
    /// </summary>
    private readonly int _i0;

    /// <summary>
    /// Byte 0 is the tag, and bytes 1 to 3 are read back as B0, B1 and B2.
    /// </summary>
    private readonly uint _meta;

    /// <summary>
    /// Example: Meta(TagCornerRadius, 3, 5) = 10 | 3&lt;&lt;8 | 5&lt;&lt;16 = 10 + 768 + 327680 =
    /// 328458, so Tag reads 10, B0 reads 3, B1 reads 5 and B2 reads 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint Meta(byte tag, byte b0 = 0, byte b1 = 0, byte b2 = 0) =>
        (uint)tag | ((uint)b0 << 8) | ((uint)b1 << 16) | ((uint)b2 << 24);

    private byte Tag
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => (byte)_meta;
    }

    /// <summary>
    /// B0, B1 and B2 mean different things in each case; their meaning is set only by the
    /// constructor that wrote them and the As method that reads them.
    /// </summary>
    private byte B0
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => (byte)(_meta >> 8);
    }

    private byte B1
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => (byte)(_meta >> 16);
    }

    private byte B2
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => (byte)(_meta >> 24);
    }

    /// <summary>
    /// Raw constructor used by the factory methods, which already know the exact slot contents.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private AnimatedValue(object? obj, Vector4 v, int i0, uint meta)
    {
        _obj = obj;
        _v = v;
        _i0 = i0;
        _meta = meta;
    }

    /// <summary>
    /// The float is kept in _v.X, and the other slots stay zero so that equal floats give equal
    /// structs.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public AnimatedValue(float value)
    {
        _obj = null;
        _v = new Vector4(value, 0f, 0f, 0f);
        _i0 = 0;
        _meta = TagFloat;
    }

    /// <summary>
    /// The int goes into _i0, not into the float vector, so no precision is lost.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public AnimatedValue(int value)
    {
        _obj = null;
        _v = default;
        _i0 = value;
        _meta = TagInt;
    }

    /// <summary>
    /// The deferred expression is kept in _obj so that an unresolved color survives the round trip
    /// through AsColor. The resolved RGBA goes into _v in X, Y, Z, W order.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public AnimatedValue(CssColor value)
    {
        var c = value.Value;
        _obj = value.DeferredExpr;
        _v = new Vector4(c.R, c.G, c.B, c.A);
        _i0 = 0;
        _meta = TagColor;
    }

    /// <summary>
    /// The size kind goes into B0 and the inner length-percentage tag into B1. AsSize reads them
    /// back in the same positions.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public AnimatedValue(SizeValue value)
    {
        _obj = value._obj;
        _v = new Vector4(value._val, 0f, 0f, 0f);
        _i0 = 0;
        _meta = Meta(TagSize, (byte)value._kind, value._lpTag);
    }

    /// <summary>
    /// A single length-percentage needs no fallback, because its own object reference fits directly
    /// into _obj.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public AnimatedValue(LengthPercentage value)
    {
        _obj = value._obj;
        _v = new Vector4(value._val, 0f, 0f, 0f);
        _i0 = 0;
        _meta = Meta(TagLengthPercentage, value._tag);
    }

    /// <summary>
    /// The line-height kind goes into B0, and AsLineHeight casts it back to LineHeightKind.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public AnimatedValue(LineHeight value)
    {
        _obj = null;
        _v = new Vector4(value.Value, 0f, 0f, 0f);
        _i0 = 0;
        _meta = Meta(TagLineHeight, (byte)value.Kind);
    }

    /// <summary>
    /// B0 is 1 for auto. AsIntegerOrAuto then returns IntegerOrAuto.Auto and ignores _i0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public AnimatedValue(IntegerOrAuto value)
    {
        _obj = null;
        _v = default;
        _i0 = value.Value;
        _meta = Meta(TagIntegerOrAuto, value.IsAuto ? (byte)1 : (byte)0);
    }

    /// <summary>
    /// Bit 0 of B0 is HasRatio and bit 1 is IsAuto, so "auto 16/9" stores B0 = 3 with X = 16 and Y
    /// = 9. When bit 0 is clear, AsAspectRatio returns AspectRatioValue.Auto whatever bit 1 holds.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public AnimatedValue(AspectRatioValue value)
    {
        _obj = null;
        _v = new Vector4(value.Width, value.Height, 0f, 0f);
        _i0 = 0;
        _meta = Meta(TagAspectRatio, (byte)((value.HasRatio ? 1 : 0) | (value.IsAuto ? 2 : 0)));
    }

    /// <summary>
    /// Inlining is only possible when neither component has an object, because the struct has room
    /// for a single reference. Otherwise the whole CornerRadius is boxed under TagObject, and
    /// AsCornerRadius and TryGetValue check for that case.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public AnimatedValue(CornerRadius value)
    {
        var h = value.Horizontal;
        var v = value.Vertical;
        if (h._obj == null && v._obj == null)
        {
            _obj = null;
            _v = new Vector4(h._val, v._val, 0f, 0f);
            _i0 = 0;
            _meta = Meta(TagCornerRadius, h._tag, v._tag);
        }
        else
        {
            _obj = value;
            _v = default;
            _i0 = 0;
            _meta = TagObject;
        }
    }

    /// <summary>
    /// Uses the same inline-or-box rule as CornerRadius, with the X tag in B0 and the Y tag in B1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public AnimatedValue(PositionValue value)
    {
        var x = value.X;
        var y = value.Y;
        if (x._obj == null && y._obj == null)
        {
            _obj = null;
            _v = new Vector4(x._val, y._val, 0f, 0f);
            _i0 = 0;
            _meta = Meta(TagPosition, x._tag, y._tag);
        }
        else
        {
            _obj = value;
            _v = default;
            _i0 = 0;
            _meta = TagObject;
        }
    }

    /// <summary>
    /// Z goes into _v.Z. B2 is 1 when the translate is not none; when B2 is 0, AsTranslate returns
    /// CssTranslate.None and drops the stored numbers.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public AnimatedValue(CssTranslate value)
    {
        var x = value.X;
        var y = value.Y;
        if (x._obj == null && y._obj == null)
        {
            _obj = null;
            _v = new Vector4(x._val, y._val, value.Z, 0f);
            _i0 = 0;
            _meta = Meta(TagTranslate, x._tag, y._tag, value.IsNone ? (byte)0 : (byte)1);
        }
        else
        {
            _obj = value;
            _v = default;
            _i0 = 0;
            _meta = TagObject;
        }
    }

    /// <summary>
    /// The rotation axis fills X, Y and Z, and the angle fills W. B0 is 1 when the rotation is not
    /// none.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public AnimatedValue(CssRotate value)
    {
        _obj = null;
        _v = new Vector4(value.AxisX, value.AxisY, value.AxisZ, value.Angle);
        _i0 = 0;
        _meta = Meta(TagRotate, value.IsNone ? (byte)0 : (byte)1);
    }

    /// <summary>
    /// B0 marks not-none the same way as for rotate; only X, Y and Z are used.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public AnimatedValue(CssScale value)
    {
        _obj = null;
        _v = new Vector4(value.X, value.Y, value.Z, 0f);
        _i0 = 0;
        _meta = Meta(TagScale, value.IsNone ? (byte)0 : (byte)1);
    }

    /// <summary>
    /// Uses the same inline-or-box rule as position, with the third component kept in _v.Z.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public AnimatedValue(CssTransformOrigin value)
    {
        var x = value.X;
        var y = value.Y;
        if (x._obj == null && y._obj == null)
        {
            _obj = null;
            _v = new Vector4(x._val, y._val, value.Z, 0f);
            _i0 = 0;
            _meta = Meta(TagTransformOrigin, x._tag, y._tag);
        }
        else
        {
            _obj = value;
            _v = default;
            _i0 = 0;
            _meta = TagObject;
        }
    }

    /// <summary>
    /// Holds a single length, so its object goes straight into _obj with no fallback. The length
    /// tag goes into B0 and the align kind into B1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public AnimatedValue(CssVerticalAlign value)
    {
        var length = value.Length;
        _obj = length._obj;
        _v = new Vector4(length._val, 0f, 0f, 0f);
        _i0 = 0;
        _meta = Meta(TagVerticalAlign, length._tag, (byte)value.Kind);
    }

    /// <summary>
    /// Bit 0 of B1 is hanging and bit 1 is each-line, so both flags together store B1 = 3.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public AnimatedValue(CssTextIndent value)
    {
        var length = value.Length;
        _obj = length._obj;
        _v = new Vector4(length._val, 0f, 0f, 0f);
        _i0 = 0;
        _meta = Meta(TagTextIndent, length._tag, (byte)((value.Hanging ? 1 : 0) | (value.EachLine ? 2 : 0)));
    }

    /// <summary>
    /// B0 records whether the tab size is a length (1) or a number (0).
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public AnimatedValue(CssTabSize value)
    {
        _obj = null;
        _v = new Vector4(value.Value, 0f, 0f, 0f);
        _i0 = 0;
        _meta = Meta(TagTabSize, value.IsLength ? (byte)1 : (byte)0);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public AnimatedValue(CssDecorationThickness value)
    {
        var length = value.Length;
        _obj = length._obj;
        _v = new Vector4(length._val, 0f, 0f, 0f);
        _i0 = 0;
        _meta = Meta(TagDecorationThickness, length._tag, (byte)value.Kind);
    }

    /// <summary>
    /// Only the two floats matter here, so the meta word is the bare tag with zero payload bytes.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public AnimatedValue(CssBorderSpacing value)
    {
        _obj = null;
        _v = new Vector4(value.Horizontal, value.Vertical, 0f, 0f);
        _i0 = 0;
        _meta = TagBorderSpacing;
    }

    /// <summary>
    /// B0 is 1 when a color is present, the inverse of the IntegerOrAuto encoding. A 0 makes
    /// AsAutoColor return CssAutoColor.Auto.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public AnimatedValue(CssAutoColor value)
    {
        var c = value.Color.Value;
        _obj = value.Color.DeferredExpr;
        _v = new Vector4(c.R, c.G, c.B, c.A);
        _i0 = 0;
        _meta = Meta(TagAutoColor, value.IsAuto ? (byte)0 : (byte)1);
    }

    /// <summary>
    /// _obj holds the single boxing delegate for TEnum. Its identity records which enum type the
    /// integer in _i0 belongs to, and it rebuilds a typed box when Value is read.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static AnimatedValue FromEnum<TEnum>(TEnum value) where TEnum : struct, Enum =>
        new(EnumBoxer<TEnum>.Box, default, EnumToInt(value), TagEnum);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static AnimatedValue FromClass<T>(T value) where T : class =>
        new(value, default, 0, TagObject);

    /// <summary>
    /// The struct is boxed into _obj. AsStructFallback unboxes it back.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static AnimatedValue FromStructFallback<T>(in T value) where T : struct =>
        new(value, default, 0, TagObject);

    /// <summary>
    /// Dispatches on the runtime type. Of the enums, only CssDisplay and CssVisibility take the
    /// compact TagEnum path; other enums and unknown types are boxed under TagObject. A null input
    /// also takes the last arm, so its tag is 22 and HasValue is true.
    /// </summary>
    public static AnimatedValue FromObject(object? value) => value switch
    {
        float f => new AnimatedValue(f),
        int i => new AnimatedValue(i),
        CssColor c => new AnimatedValue(c),
        SizeValue s => new AnimatedValue(s),
        LengthPercentage lp => new AnimatedValue(lp),
        LineHeight lh => new AnimatedValue(lh),
        IntegerOrAuto ia => new AnimatedValue(ia),
        AspectRatioValue ar => new AnimatedValue(ar),
        CornerRadius cr => new AnimatedValue(cr),
        PositionValue pv => new AnimatedValue(pv),
        CssTranslate tr => new AnimatedValue(tr),
        CssRotate rt => new AnimatedValue(rt),
        CssScale sc => new AnimatedValue(sc),
        CssTransformOrigin to => new AnimatedValue(to),
        CssVerticalAlign va => new AnimatedValue(va),
        CssTextIndent ti => new AnimatedValue(ti),
        CssTabSize tb => new AnimatedValue(tb),
        CssDecorationThickness dt => new AnimatedValue(dt),
        CssBorderSpacing bs => new AnimatedValue(bs),
        CssAutoColor ac => new AnimatedValue(ac),
        CssDisplay d => FromEnum(d),
        CssVisibility v => FromEnum(v),
        _ => new AnimatedValue(value, default, 0, TagObject),
    };

    /// <summary>
    /// Every constructor and factory sets a nonzero tag, so only a default struct reports no value.
    /// </summary>
    public bool HasValue
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _meta != TagEmpty;
    }

    /// <summary>
    /// Each case is rebuilt and boxed on every read. For TagEnum, the stored delegate turns _i0
    /// back into a boxed value of the right enum type.
    /// </summary>
    public object? Value => Tag switch
    {
        TagEmpty => null,
        TagFloat => AsFloat(),
        TagInt => AsInt(),
        TagEnum => ((Func<int, object>)_obj!)(_i0),
        TagColor => AsColor(),
        TagSize => AsSize(),
        TagLengthPercentage => AsLengthPercentage(),
        TagLineHeight => AsLineHeight(),
        TagIntegerOrAuto => AsIntegerOrAuto(),
        TagAspectRatio => AsAspectRatio(),
        TagCornerRadius => AsCornerRadius(),
        TagPosition => AsPosition(),
        TagTranslate => AsTranslate(),
        TagRotate => AsRotate(),
        TagScale => AsScale(),
        TagTransformOrigin => AsTransformOrigin(),
        TagVerticalAlign => AsVerticalAlign(),
        TagTextIndent => AsTextIndent(),
        TagTabSize => AsTabSize(),
        TagDecorationThickness => AsDecorationThickness(),
        TagBorderSpacing => AsBorderSpacing(),
        TagAutoColor => AsAutoColor(),
        _ => _obj,
    };

    /// <summary>
    /// No tag check is made; this returns _v.X for whichever case is stored.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float AsFloat() => _v.X;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int AsInt() => _i0;

    /// <summary>
    /// Under TagEnum, _i0 is reinterpreted as TEnum without comparing the stored delegate, so a
    /// caller passing a different enum type gets a value of that type. Other tags unbox _obj.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TEnum AsEnum<TEnum>() where TEnum : struct, Enum =>
        Tag == TagEnum ? IntToEnum<TEnum>(_i0) : (TEnum)_obj!;

    /// <summary>
    /// _obj is cast to CssDeferredColor, so the color case must be the one stored.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public CssColor AsColor() => CssColor.FromRaw((CssDeferredColor?)_obj, new Color(_v.X, _v.Y, _v.Z, _v.W));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public SizeValue AsSize() => new(_obj, _v.X, (SizeKind)B0, B1);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public LengthPercentage AsLengthPercentage() => new(_obj, _v.X, B0);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public LineHeight AsLineHeight() => new((LineHeightKind)B0, _v.X);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public IntegerOrAuto AsIntegerOrAuto() => B0 == 0 ? new IntegerOrAuto(_i0) : IntegerOrAuto.Auto;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public AspectRatioValue AsAspectRatio() =>
        (B0 & 1) != 0 ? new AspectRatioValue((B0 & 2) != 0, _v.X, _v.Y) : AspectRatioValue.Auto;

    /// <summary>
    /// The inline branch passes null objects because inlining was only chosen when both components
    /// had none.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public CornerRadius AsCornerRadius() => Tag == TagCornerRadius
        ? new CornerRadius(new LengthPercentage(null, _v.X, B0), new LengthPercentage(null, _v.Y, B1))
        : (CornerRadius)_obj!;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public PositionValue AsPosition() => Tag == TagPosition
        ? new PositionValue(new LengthPercentage(null, _v.X, B0), new LengthPercentage(null, _v.Y, B1))
        : (PositionValue)_obj!;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public CssTranslate AsTranslate() => Tag == TagTranslate
        ? B2 != 0
            ? new CssTranslate(new LengthPercentage(null, _v.X, B0), new LengthPercentage(null, _v.Y, B1), _v.Z)
            : CssTranslate.None
        : (CssTranslate)_obj!;

    /// <summary>
    /// Only B0 is checked, not the tag. This relies on the caller knowing that the rotate case is
    /// stored; AsScale works the same way.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public CssRotate AsRotate() => B0 != 0
        ? new CssRotate(_v.X, _v.Y, _v.Z, _v.W)
        : CssRotate.None;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public CssScale AsScale() => B0 != 0
        ? new CssScale(_v.X, _v.Y, _v.Z)
        : CssScale.None;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public CssTransformOrigin AsTransformOrigin() => Tag == TagTransformOrigin
        ? new CssTransformOrigin(
            new LengthPercentage(null, _v.X, B0),
            new LengthPercentage(null, _v.Y, B1),
            _v.Z)
        : (CssTransformOrigin)_obj!;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public CssVerticalAlign AsVerticalAlign() =>
        new((CssVerticalAlignKind)B1, new LengthPercentage(_obj, _v.X, B0));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public CssTextIndent AsTextIndent() =>
        new(new LengthPercentage(_obj, _v.X, B0), (B1 & 1) != 0, (B1 & 2) != 0);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public CssTabSize AsTabSize() => new(_v.X, B0 != 0);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public CssDecorationThickness AsDecorationThickness() =>
        new((CssDecorationThicknessKind)B1, new LengthPercentage(_obj, _v.X, B0));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public CssBorderSpacing AsBorderSpacing() => new(_v.X, _v.Y);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public CssAutoColor AsAutoColor() => B0 != 0
        ? new(CssColor.FromRaw((CssDeferredColor?)_obj, new Color(_v.X, _v.Y, _v.Z, _v.W)))
        : CssAutoColor.Auto;

    /// <summary>
    /// The cast throws InvalidCastException when _obj holds another type. AsStructFallback behaves
    /// the same way when unboxing.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T AsClass<T>() where T : class => (T)_obj!;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T AsStructFallback<T>() where T : struct => (T)_obj!;

    /// <summary>
    /// Succeeds only for TagFloat; an int value is not converted to float.
    /// </summary>
    public bool TryGetValue(out float value)
    {
        if (Tag == TagFloat)
        {
            value = _v.X;
            return true;
        }
        value = 0f;
        return false;
    }

    public bool TryGetValue(out int value)
    {
        if (Tag == TagInt)
        {
            value = _i0;
            return true;
        }
        value = 0;
        return false;
    }

    public bool TryGetValue(out CssColor value)
    {
        if (Tag == TagColor) { value = AsColor(); return true; }
        value = default;
        return false;
    }

    public bool TryGetValue(out SizeValue value)
    {
        if (Tag == TagSize) { value = AsSize(); return true; }
        value = default;
        return false;
    }

    public bool TryGetValue(out LengthPercentage value)
    {
        if (Tag == TagLengthPercentage) { value = AsLengthPercentage(); return true; }
        value = default;
        return false;
    }

    public bool TryGetValue(out LineHeight value)
    {
        if (Tag == TagLineHeight) { value = AsLineHeight(); return true; }
        value = default;
        return false;
    }

    public bool TryGetValue(out IntegerOrAuto value)
    {
        if (Tag == TagIntegerOrAuto) { value = AsIntegerOrAuto(); return true; }
        value = default;
        return false;
    }

    public bool TryGetValue(out AspectRatioValue value)
    {
        if (Tag == TagAspectRatio) { value = AsAspectRatio(); return true; }
        value = default;
        return false;
    }

    /// <summary>
    /// Accepts both encodings of CornerRadius: the inline tag and a boxed value under TagObject.
    /// Position, translate and transform-origin work the same way.
    /// </summary>
    public bool TryGetValue(out CornerRadius value)
    {
        if (Tag == TagCornerRadius) { value = AsCornerRadius(); return true; }
        if (Tag == TagObject && _obj is CornerRadius v) { value = v; return true; }
        value = default;
        return false;
    }

    public bool TryGetValue(out PositionValue value)
    {
        if (Tag == TagPosition) { value = AsPosition(); return true; }
        if (Tag == TagObject && _obj is PositionValue v) { value = v; return true; }
        value = default;
        return false;
    }

    public bool TryGetValue(out CssTranslate value)
    {
        if (Tag == TagTranslate) { value = AsTranslate(); return true; }
        if (Tag == TagObject && _obj is CssTranslate v) { value = v; return true; }
        value = default;
        return false;
    }

    public bool TryGetValue(out CssRotate value)
    {
        if (Tag == TagRotate) { value = AsRotate(); return true; }
        value = default;
        return false;
    }

    public bool TryGetValue(out CssScale value)
    {
        if (Tag == TagScale) { value = AsScale(); return true; }
        value = default;
        return false;
    }

    public bool TryGetValue(out CssTransformOrigin value)
    {
        if (Tag == TagTransformOrigin) { value = AsTransformOrigin(); return true; }
        if (Tag == TagObject && _obj is CssTransformOrigin v) { value = v; return true; }
        value = default;
        return false;
    }

    public bool TryGetValue(out CssVerticalAlign value)
    {
        if (Tag == TagVerticalAlign) { value = AsVerticalAlign(); return true; }
        value = default;
        return false;
    }

    public bool TryGetValue(out CssTextIndent value)
    {
        if (Tag == TagTextIndent) { value = AsTextIndent(); return true; }
        value = default;
        return false;
    }

    public bool TryGetValue(out CssTabSize value)
    {
        if (Tag == TagTabSize) { value = AsTabSize(); return true; }
        value = default;
        return false;
    }

    public bool TryGetValue(out CssDecorationThickness value)
    {
        if (Tag == TagDecorationThickness) { value = AsDecorationThickness(); return true; }
        value = default;
        return false;
    }

    public bool TryGetValue(out CssBorderSpacing value)
    {
        if (Tag == TagBorderSpacing) { value = AsBorderSpacing(); return true; }
        value = default;
        return false;
    }

    public bool TryGetValue(out CssAutoColor value)
    {
        if (Tag == TagAutoColor) { value = AsAutoColor(); return true; }
        value = default;
        return false;
    }

    /// <summary>
    /// The delegate identity check keeps a TagEnum value of another enum type from matching. A
    /// boxed TEnum under TagObject, as FromObject makes for other enums, is also accepted.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetEnum<TEnum>(out TEnum value) where TEnum : struct, Enum
    {
        if (Tag == TagEnum && _obj == (object)EnumBoxer<TEnum>.Box)
        {
            value = IntToEnum<TEnum>(_i0);
            return true;
        }
        if (Tag == TagObject && _obj is TEnum t) { value = t; return true; }
        value = default;
        return false;
    }

    /// <summary>Same case and equal case value, compared through Value like the hash.</summary>
    public bool Equals(AnimatedValue other) => Tag == other.Tag && Equals(Value, other.Value);

    /// <summary>
    /// Only another AnimatedValue can be equal; a raw value of the same kind is not.
    /// </summary>
    public override bool Equals(object? obj) => obj is AnimatedValue other && Equals(other);

    /// <summary>
    /// Uses Value, like Equals, so equal values hash alike. Each call boxes the value, and an empty
    /// struct hashes to 0.
    /// </summary>
    public override int GetHashCode() => Value?.GetHashCode() ?? 0;

    /// <summary>
    /// Reads the enum by its storage size. A 1-byte enum widens as byte, so an sbyte -1 is stored
    /// as 255, and IntToEnum truncates it back to the same bit pattern.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int EnumToInt<TEnum>(TEnum value) where TEnum : struct, Enum
    {
        if (Unsafe.SizeOf<TEnum>() == 1) return Unsafe.As<TEnum, byte>(ref value);
        if (Unsafe.SizeOf<TEnum>() == 2) return Unsafe.As<TEnum, short>(ref value);
        return Unsafe.As<TEnum, int>(ref value);
    }

    /// <summary>
    /// Truncates to the enum's storage size before reinterpreting, which undoes the widening done
    /// by EnumToInt.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static TEnum IntToEnum<TEnum>(int value) where TEnum : struct, Enum
    {
        if (Unsafe.SizeOf<TEnum>() == 1) { var b = (byte)value; return Unsafe.As<byte, TEnum>(ref b); }
        if (Unsafe.SizeOf<TEnum>() == 2) { var s = (short)value; return Unsafe.As<short, TEnum>(ref s); }
        return Unsafe.As<int, TEnum>(ref value);
    }

    /// <summary>
    /// Holds one static delegate per enum type. Because it is created once per type, FromEnum and
    /// TryGetEnum can compare delegates by reference to tell enum types apart.
    /// </summary>
    private static class EnumBoxer<TEnum> where TEnum : struct, Enum
    {
        public static readonly Func<int, object> Box = v => IntToEnum<TEnum>(v);
    }
}
