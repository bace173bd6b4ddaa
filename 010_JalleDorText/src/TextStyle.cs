using System;
using System.Collections.Generic;
using JalleDor.Graphics;
using JalleDor.Graphics.Text;
using static System.Single;

namespace JalleDor.Text;

/// <summary>
/// An immutable description of how a run of text is drawn: typography,
/// decoration, shadow, paint, and spacing (CSS 2.2 + CSS Text 3 / 4).
/// Defaults are emitted by omission, so <see cref="Default"/> is the
/// identity ("plain black text").
/// </summary>
public sealed class TextStyle
{
    /// <summary>Upper bound on <see cref="Shadows"/>; further entries are ignored at draw time.</summary>
    public const int MaxShadows = 16;

    /// <summary>Upper bound on <see cref="FontSize"/>; larger values are clamped.</summary>
    public const float MaxFontSize = 100_000f;

    //  Typography (CSS 2.2 §15.3-15.8): inherited axes of text nodes.

    /// <summary><c>font-weight</c>.</summary>
    public FontWeight FontWeight { get; init; }

    /// <summary><c>font-stretch</c>.</summary>
    public FontStretch FontStretch { get; init; } = Graphics.Text.FontStretch.Normal;

    /// <summary><c>font-style</c> (normal / italic / oblique).</summary>
    public FontStyle FontStyle { get; init; }

    /// <summary><c>font-size</c> in device-independent pixels.</summary>
    public float FontSize { get; init; } = 14f;

    //  Paint (CSS 2.2 <c>color</c>).

    /// <summary>Foreground <c>color</c>.</summary>
    public Color Color { get; init; } = Color.Black;

    /// <summary>Optional CSS <c>color: linear-gradient()</c> Foreground paint, taking precedence over <see cref="Color"/> when non-null.</summary>
    public Brush? Foreground { get; init; }

    //  Decoration (CSS 2.2 §16.3.1, CSS Text 3 §11-12): non-inherited.

    /// <summary><c>text-decoration-line</c>.</summary>
    public TextDecorationLine Decoration { get; init; }

    /// <summary><c>text-decoration-color</c>; null when unset.</summary>
    public Color? DecorationColor { get; init; }

    /// <summary><c>text-decoration-style</c>.</summary>
    public TextDecorationStyle DecorationStyle { get; init; }

    /// <summary><c>text-decoration-thickness</c>; NaN means <c>auto</c>.</summary>
    public float DecorationThickness { get; init; } = NaN;

    /// <summary><c>text-underline-position</c>: where the underline sits relative to the font's alphabetic baseline (auto, under, from-font, left, right).</summary>
    public UnderlinePosition UnderlinePosition { get; init; }

    /// <summary><c>text-underline-offset</c>; absent means <c>auto</c>.</summary>
    public float UnderlineOffset { get; init; } = NaN;

    //  Shadow (CSS Text 4 §4 text-shadow): paint-only, non-inherited.

    /// <summary><c>text-shadow</c> drop-shadow list, drawn first, in order.</summary>
    public IReadOnlyList<TextShadow> Shadows { get; init; }

    //  Glyph layout (CSS 2.2 §16.4-16.6).

    /// <summary><c>font-family</c> fallback list.</summary>
    public IReadOnlyList<string> FontFamilies { get; init; } = Array.Empty<string>();

    /// <summary><c>letter-spacing</c> in DIPs, added after every glyph advance.</summary>
    public float LetterSpacing { get; init; } = 0f;

    /// <summary><c>word-spacing</c> in DIPs.</summary>
    public float WordSpacing { get; init; } = 0f;

    /// <summary><c>line-height</c>; null when unset.</summary>
    public System.Nullable<LineHeight> LineHeight { get; init; }

    /// <summary><c>vertical-align</c>; None (baseline) at render time.</summary>
    public float BaselineShift { get; init; } = 0f;

    /// <summary><c>text-transform</c>, applied to character data before shaping.</summary>
    public TextTransform TextTransform { get; init; }

    /// <summary>BCP-47 (<c>xml:lang</c>) language tag, inherited.</summary>
    public string? Locale { get; init; }

    //  Font selection (CSS Fonts 3 <c>@font-face</c> matching).

    /// <summary><c>font-variation-settings</c>: design coordinates selecting a named instance of the matched variable-font file.</summary>
    public FontVariation Variation { get; init; }

    //  Layout axes outside CSS 2.2 §16.4-16.6: shared by every run in a run collection.

    /// <summary><c>font-feature-settings</c> (<c>font-kerning</c>, <c>font-optical-sizing</c> et al.):
    /// OpenType feature toggles applied by the text shaper. The basic shaper honours only <c>kern</c>.</summary>
    public IReadOnlyList<FontFeature> Features { get; init; }

    /// <summary><see cref="FontSize"/> clamped into [0, <see cref="MaxFontSize"/>]; NaN and non-positive values map to the 0 floor, so every downstream size computation sees a finite, non-negative size.</summary>
    internal float EffectiveFontSize => Sanitize(FontSize, 0f, MaxFontSize);

    /// <summary>
    /// NaN maps to the bound nearest zero: min when min is positive, max when max is negative,
    /// otherwise 0. Any other value, infinities included, is clamped into [min, max]. Examples with
    /// [0, 100000]: NaN gives 0, -5 gives 0, 2e5 gives 100000, and positive infinity gives 100000.
    /// With [2, 10] NaN gives 2, and with [-10, -2] it gives -2. This is how EffectiveFontSize
    /// turns any stored FontSize into a finite, non-negative size.
    /// </summary>
    internal static float Sanitize(float value, float min, float max)
        => IsNaN(value) ? (min > 0f ? min : (max < 0f ? max : 0f))
            : (value < min ? min : (value > max ? max : value));

    /// <summary>Identity style: default typography, black, no decoration,
    /// no shadow, no spacing.</summary>
    public static TextStyle Default { get; } = new();
}
