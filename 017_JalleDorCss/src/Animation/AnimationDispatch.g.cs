#nullable disable

using JalleDor.Css.Values;

namespace JalleDor.Css.Animation;

internal static partial class AnimationDispatch
{
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool TryAdd_7(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, bool accumulate, out AnimatedValue result)
    {
        switch (id)
        {
            case CssPropertyId.OutlineOffset: if (CssInterpolation.LengthPercentageAdd(a.AsLengthPercentage(), b.AsLengthPercentage(), accumulate, false, out var s0)) { result = new AnimatedValue(s0); return true; } break;
            case CssPropertyId.ObjectPosition: if (CssInterpolation.PositionAdd(a.AsPosition(), b.AsPosition(), accumulate, false, out var s1)) { result = new AnimatedValue(s1); return true; } break;
            case CssPropertyId.Filter: if (CssInterpolation.FiltersAdd(a.AsClass<CssFilterList>(), b.AsClass<CssFilterList>(), accumulate, false, out var s2)) { result = AnimatedValue.FromClass(s2); return true; } break;
            case CssPropertyId.BackdropFilter: if (CssInterpolation.FiltersAdd(a.AsClass<CssFilterList>(), b.AsClass<CssFilterList>(), accumulate, false, out var s3)) { result = AnimatedValue.FromClass(s3); return true; } break;
            case CssPropertyId.TextDecorationColor: if (CssInterpolation.ColorAdd(a.AsColor(), b.AsColor(), accumulate, false, out var s4)) { result = new AnimatedValue(s4); return true; } break;
        }
        result = b; return false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool TryAdd_8(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, bool accumulate, out AnimatedValue result)
    {
        switch (id)
        {
            case CssPropertyId.Transform: if (CssInterpolation.TransformAdd(a.AsClass<CssTransformList>(), b.AsClass<CssTransformList>(), accumulate, false, out var s0)) { result = AnimatedValue.FromClass(s0); return true; } break;
            case CssPropertyId.TransformOrigin: if (CssInterpolation.TransformOriginAdd(a.AsTransformOrigin(), b.AsTransformOrigin(), accumulate, false, out var s1)) { result = new AnimatedValue(s1); return true; } break;
            case CssPropertyId.Translate: if (CssInterpolation.TranslateAdd(a.AsTranslate(), b.AsTranslate(), accumulate, false, out var s2)) { result = new AnimatedValue(s2); return true; } break;
            case CssPropertyId.Rotate: if (CssInterpolation.RotateAdd(a.AsRotate(), b.AsRotate(), accumulate, false, out var s3)) { result = new AnimatedValue(s3); return true; } break;
            case CssPropertyId.Scale: if (CssInterpolation.ScaleAdd(a.AsScale(), b.AsScale(), accumulate, false, out var s4)) { result = new AnimatedValue(s4); return true; } break;
            case CssPropertyId.PerspectiveOrigin: if (CssInterpolation.PositionAdd(a.AsPosition(), b.AsPosition(), accumulate, false, out var s5)) { result = new AnimatedValue(s5); return true; } break;
        }
        result = b; return false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool TryAdd_10(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, bool accumulate, out AnimatedValue result)
    {
        switch (id)
        {
            case CssPropertyId.ScrollMarginTop: if (CssInterpolation.FloatAdd(a.AsFloat(), b.AsFloat(), accumulate, false, out var s0)) { result = new AnimatedValue(s0); return true; } break;
            case CssPropertyId.ScrollMarginRight: if (CssInterpolation.FloatAdd(a.AsFloat(), b.AsFloat(), accumulate, false, out var s1)) { result = new AnimatedValue(s1); return true; } break;
            case CssPropertyId.ScrollMarginBottom: if (CssInterpolation.FloatAdd(a.AsFloat(), b.AsFloat(), accumulate, false, out var s2)) { result = new AnimatedValue(s2); return true; } break;
            case CssPropertyId.ScrollMarginLeft: if (CssInterpolation.FloatAdd(a.AsFloat(), b.AsFloat(), accumulate, false, out var s3)) { result = new AnimatedValue(s3); return true; } break;
            case CssPropertyId.ScrollPaddingTop: if (CssInterpolation.SizeAdd(a.AsSize(), b.AsSize(), accumulate, true, out var s4)) { result = new AnimatedValue(s4); return true; } break;
            case CssPropertyId.ScrollPaddingRight: if (CssInterpolation.SizeAdd(a.AsSize(), b.AsSize(), accumulate, true, out var s5)) { result = new AnimatedValue(s5); return true; } break;
            case CssPropertyId.ScrollPaddingBottom: if (CssInterpolation.SizeAdd(a.AsSize(), b.AsSize(), accumulate, true, out var s6)) { result = new AnimatedValue(s6); return true; } break;
            case CssPropertyId.ScrollPaddingLeft: if (CssInterpolation.SizeAdd(a.AsSize(), b.AsSize(), accumulate, true, out var s7)) { result = new AnimatedValue(s7); return true; } break;
        }
        result = b; return false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool TryAdd_11(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, bool accumulate, out AnimatedValue result)
    {
        switch (id)
        {
            case CssPropertyId.FontSize: if (CssInterpolation.FloatAdd(a.AsFloat(), b.AsFloat(), accumulate, true, out var s0)) { result = new AnimatedValue(s0); return true; } break;
            case CssPropertyId.FontWeight: if (CssInterpolation.FontWeightAdd(a.AsFloat(), b.AsFloat(), accumulate, false, out var s1)) { result = new AnimatedValue(s1); return true; } break;
            case CssPropertyId.FontStretch: if (CssInterpolation.FloatAdd(a.AsFloat(), b.AsFloat(), accumulate, true, out var s2)) { result = new AnimatedValue(s2); return true; } break;
            case CssPropertyId.LineHeight: if (CssInterpolation.LineHeightAdd(a.AsLineHeight(), b.AsLineHeight(), accumulate, false, out var s3)) { result = new AnimatedValue(s3); return true; } break;
        }
        result = b; return false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool TryAdd_12(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, bool accumulate, out AnimatedValue result)
    {
        switch (id)
        {
            case CssPropertyId.Color: if (CssInterpolation.ColorAdd(a.AsColor(), b.AsColor(), accumulate, false, out var s0)) { result = new AnimatedValue(s0); return true; } break;
            case CssPropertyId.LetterSpacing: if (CssInterpolation.FloatAdd(a.AsFloat(), b.AsFloat(), accumulate, false, out var s1)) { result = new AnimatedValue(s1); return true; } break;
            case CssPropertyId.WordSpacing: if (CssInterpolation.FloatAdd(a.AsFloat(), b.AsFloat(), accumulate, false, out var s2)) { result = new AnimatedValue(s2); return true; } break;
        }
        result = b; return false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool TryAdd_13(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, bool accumulate, out AnimatedValue result)
    {
        switch (id)
        {
            case CssPropertyId.TextShadow: if (CssInterpolation.ShadowsAdd(a.AsClass<ShadowList>(), b.AsClass<ShadowList>(), accumulate, false, out var s0)) { result = AnimatedValue.FromClass(s0); return true; } break;
            case CssPropertyId.TextUnderlineOffset: if (CssInterpolation.SizeAdd(a.AsSize(), b.AsSize(), accumulate, false, out var s1)) { result = new AnimatedValue(s1); return true; } break;
            case CssPropertyId.WebkitTextFillColor: if (CssInterpolation.ColorAdd(a.AsColor(), b.AsColor(), accumulate, false, out var s2)) { result = new AnimatedValue(s2); return true; } break;
        }
        result = b; return false;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool TryAdd_14(CssPropertyId id, in AnimatedValue a, in AnimatedValue b, bool accumulate, out AnimatedValue result)
    {
        switch (id)
        {
            case CssPropertyId.StrokeWidth: if (CssInterpolation.LengthPercentageAdd(a.AsLengthPercentage(), b.AsLengthPercentage(), accumulate, true, out var s0)) { result = new AnimatedValue(s0); return true; } break;
        }
        result = b; return false;
    }

    /// <summary>
    /// Adds/accumulates the values for a property. When the addition is refused
    /// the receiving ("to") value is kept.
    /// </summary>
    public static bool TryAdd(CssPropertyId id, object? a, object? b, bool accumulate, out object? result)
    {
        if (TryAdd(id, AnimatedValue.FromObject(a), AnimatedValue.FromObject(b), accumulate, out var add)) { result = add.Value; return true; }
        result = b; return false;
    }
}
