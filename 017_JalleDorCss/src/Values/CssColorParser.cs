/*
 * Turns CSS color text or a single component value into a color: a hash token, a keyword, or one
 * of the color functions. TryParseColor is the entry point every path goes through. It dispatches
 * on token type and function name, and nested colors (relative `from` origins, mix operands,
 * light-dark sides) re-enter it with the depth raised by one. Function arguments are split into
 * Components by TrySplit and then scaled and clamped per color space by Channel and
 * TryParseFunction. When every color involved is known at parse time, the result is a concrete
 * WideColor. Otherwise, for system colors and unresolved light-dark or color-mix operands,
 * ParsedColor carries an expression that is resolved later.
 */
using System.Collections.Frozen;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>
/// Parses CSS color syntax: keywords, hex, every color function and `color-mix()` / `light-dark()`. Function
/// arguments are read through <see cref="ValueReader"/>.
/// </summary>
public static partial class CssColorParser {

    /// <summary>
    /// Nesting limit for TryParseColor. Each nested origin, mix operand or light-dark side adds
    /// one, and anything nested deeper than 16 simply fails to parse instead of recursing further.
    /// </summary>
    private const int MaxDepth = 16;

    /// <summary>
    /// Shared environment for the fixed LengthContext that TryComponent and TryPercent use when
    /// they resolve a context-free math function.
    /// </summary>
    private static readonly CssEnvironment DefaultEnvironment = new();

    /// <summary>The CSS named colors, packed as 0xRRGGBB and keyed by their lower-case name.</summary>
    internal static readonly FrozenDictionary<string, int> NamedColors = FrozenDictionary.ToFrozenDictionary(new Dictionary<string, int>(StringComparer.Ordinal) {
        ["aliceblue"] = 0xF0F8FF, ["antiquewhite"] = 0xFAEBD7, ["aqua"] = 0x00FFFF, ["aquamarine"] = 0x7FFFD4,
        ["azure"] = 0xF0FFFF, ["beige"] = 0xF5F5DC, ["bisque"] = 0xFFE4C4, ["black"] = 0x000000,
        ["blanchedalmond"] = 0xFFEBCD, ["blue"] = 0x0000FF, ["blueviolet"] = 0x8A2BE2, ["brown"] = 0xA52A2A,
        ["burlywood"] = 0xDEB887, ["cadetblue"] = 0x5F9EA0, ["chartreuse"] = 0x7FFF00, ["chocolate"] = 0xD2691E,
        ["coral"] = 0xFF7F50, ["cornflowerblue"] = 0x6495ED, ["cornsilk"] = 0xFFF8DC, ["crimson"] = 0xDC143C,
        ["cyan"] = 0x00FFFF, ["darkblue"] = 0x00008B, ["darkcyan"] = 0x008B8B, ["darkgoldenrod"] = 0xB8860B,
        ["darkgray"] = 0xA9A9A9, ["darkgreen"] = 0x006400, ["darkgrey"] = 0xA9A9A9, ["darkkhaki"] = 0xBDB76B,
        ["darkmagenta"] = 0x8B008B, ["darkolivegreen"] = 0x556B2F, ["darkorange"] = 0xFF8C00, ["darkorchid"] = 0x9932CC,
        ["darkred"] = 0x8B0000, ["darksalmon"] = 0xE9967A, ["darkseagreen"] = 0x8FBC8F, ["darkslateblue"] = 0x483D8B,
        ["darkslategray"] = 0x2F4F4F, ["darkslategrey"] = 0x2F4F4F, ["darkturquoise"] = 0x00CED1, ["darkviolet"] = 0x9400D3,
        ["deeppink"] = 0xFF1493, ["deepskyblue"] = 0x00BFFF, ["dimgray"] = 0x696969, ["dimgrey"] = 0x696969,
        ["dodgerblue"] = 0x1E90FF, ["firebrick"] = 0xB22222, ["floralwhite"] = 0xFFFAF0, ["forestgreen"] = 0x228B22,
        ["fuchsia"] = 0xFF00FF, ["gainsboro"] = 0xDCDCDC, ["ghostwhite"] = 0xF8F8FF, ["gold"] = 0xFFD700,
        ["goldenrod"] = 0xDAA520, ["gray"] = 0x808080, ["green"] = 0x008000, ["greenyellow"] = 0xADFF2F,
        ["grey"] = 0x808080, ["honeydew"] = 0xF0FFF0, ["hotpink"] = 0xFF69B4, ["indianred"] = 0xCD5C5C,
        ["indigo"] = 0x4B0082, ["ivory"] = 0xFFFFF0, ["khaki"] = 0xF0E68C, ["lavender"] = 0xE6E6FA,
        ["lavenderblush"] = 0xFFF0F5, ["lawngreen"] = 0x7CFC00, ["lemonchiffon"] = 0xFFFACD, ["lightblue"] = 0xADD8E6,
        ["lightcoral"] = 0xF08080, ["lightcyan"] = 0xE0FFFF, ["lightgoldenrodyellow"] = 0xFAFAD2, ["lightgray"] = 0xD3D3D3,
        ["lightgreen"] = 0x90EE90, ["lightgrey"] = 0xD3D3D3, ["lightpink"] = 0xFFB6C1, ["lightsalmon"] = 0xFFA07A,
        ["lightseagreen"] = 0x20B2AA, ["lightskyblue"] = 0x87CEFA, ["lightslategray"] = 0x778899, ["lightslategrey"] = 0x778899,
        ["lightsteelblue"] = 0xB0C4DE, ["lightyellow"] = 0xFFFFE0, ["lime"] = 0x00FF00, ["limegreen"] = 0x32CD32,
        ["linen"] = 0xFAF0E6, ["magenta"] = 0xFF00FF, ["maroon"] = 0x800000, ["mediumaquamarine"] = 0x66CDAA,
        ["mediumblue"] = 0x0000CD, ["mediumorchid"] = 0xBA55D3, ["mediumpurple"] = 0x9370DB, ["mediumseagreen"] = 0x3CB371,
        ["mediumslateblue"] = 0x7B68EE, ["mediumspringgreen"] = 0x00FA9A, ["mediumturquoise"] = 0x48D1CC, ["mediumvioletred"] = 0xC71585,
        ["midnightblue"] = 0x191970, ["mintcream"] = 0xF5FFFA, ["mistyrose"] = 0xFFE4E1, ["moccasin"] = 0xFFE4B5,
        ["navajowhite"] = 0xFFDEAD, ["navy"] = 0x000080, ["oldlace"] = 0xFDF5E6, ["olive"] = 0x808000,
        ["olivedrab"] = 0x6B8E23, ["orange"] = 0xFFA500, ["orangered"] = 0xFF4500, ["orchid"] = 0xDA70D6,
        ["palegoldenrod"] = 0xEEE8AA, ["palegreen"] = 0x98FB98, ["paleturquoise"] = 0xAFEEEE, ["palevioletred"] = 0xDB7093,
        ["papayawhip"] = 0xFFEFD5, ["peachpuff"] = 0xFFDAB9, ["peru"] = 0xCD853F, ["pink"] = 0xFFC0CB,
        ["plum"] = 0xDDA0DD, ["powderblue"] = 0xB0E0E6, ["purple"] = 0x800080, ["rebeccapurple"] = 0x663399,
        ["red"] = 0xFF0000, ["rosybrown"] = 0xBC8F8F, ["royalblue"] = 0x4169E1, ["saddlebrown"] = 0x8B4513,
        ["salmon"] = 0xFA8072, ["sandybrown"] = 0xF4A460, ["seagreen"] = 0x2E8B57, ["seashell"] = 0xFFF5EE,
        ["sienna"] = 0xA0522D, ["silver"] = 0xC0C0C0, ["skyblue"] = 0x87CEEB, ["slateblue"] = 0x6A5ACD,
        ["slategray"] = 0x708090, ["slategrey"] = 0x708090, ["snow"] = 0xFFFAFA, ["springgreen"] = 0x00FF7F,
        ["steelblue"] = 0x4682B4, ["tan"] = 0xD2B48C, ["teal"] = 0x008080, ["thistle"] = 0xD8BFD8,
        ["tomato"] = 0xFF6347, ["turquoise"] = 0x40E0D0, ["violet"] = 0xEE82EE, ["wheat"] = 0xF5DEB3,
        ["white"] = 0xFFFFFF, ["whitesmoke"] = 0xF5F5F5, ["yellow"] = 0xFFFF00, ["yellowgreen"] = 0x9ACD32,
    }, StringComparer.Ordinal);

    /// <summary>Parses text that holds exactly one color value.</summary>
    public static bool TryParse(string? text, out CssColor color) {
        // A null string is a caller error and throws; it does not produce a false result.
        if (text is null)
            throw new ArgumentNullException(nameof(text));
        // The whole text is tokenized into component values, and the reader must yield exactly
        // one. For example, "red blue" gives a second value, so AtEnd is false and the parse
        // fails.
        IReadOnlyList<CssComponentValue> values = CssComponentValue.ParseList(text);
        ValueReader reader = new(values);
        color = default;
        CssComponentValue? single = reader.Next();
        if (single is null || !reader.AtEnd)
            return false;
        // Delegates to the component-value overload, which starts the nesting depth at zero.
        return TryParse(single, out color);
    }

    /// <summary>
    /// Parses a single already-tokenized value at depth 0 and converts the internal ParsedColor (a
    /// known color or a deferred expression) into the public CssColor. On failure, color is set to
    /// default.
    /// </summary>
    public static bool TryParse(CssComponentValue value, out CssColor color) {
        // The ParsedColor is only converted when parsing succeeds, so a failure never exposes a
        // partially built value.
        if (TryParseColor(value, 0, out ParsedColor parsed)) {
            color = parsed.ToCssColor();
            return true;
        }
        color = default;
        return false;
    }

    /// <summary>
    /// Central dispatcher for every color form. Hash tokens go to TryParseHex, identifiers to
    /// keywords, named colors and system colors, and functions are routed by their lower-cased
    /// name. Unknown token kinds, unknown function names and over-deep nesting all return false,
    /// leaving color at default.
    /// </summary>
    internal static bool TryParseColor(CssComponentValue value, int depth, out ParsedColor color) {
        color = default;
        // The check is strictly greater than, so depths 0 through 16 are accepted and depth 17 is
        // rejected.
        if (depth > MaxDepth)
            return false;
        switch (value) {
            case CssToken { Type: CssTokenType.Hash } hash:
                if (!TryParseHex(hash.Value, out Color hex))
                    return false;
                // Hex colors become known sRGB colors right away, through the byte-based Color.
                color = ParsedColor.Of(WideColor.FromSrgb(hex));
                return true;
            case CssToken { Type: CssTokenType.Ident } ident: {
                // Keyword matching ignores ASCII case, so "RED", "Red" and "red" all reach the
                // same table entry.
                string lower = CssSerializer.ToAsciiLower(ident.Value);
                if (lower == "currentcolor") {
                    // currentcolor stays symbolic, because its value depends on the element that
                    // uses it.
                    color = ParsedColor.Current;
                    return true;
                }
                if (lower == "transparent") {
                    // transparent is sRGB black with alpha 0. The missing mask of 0 means every
                    // channel and the alpha are present.
                    color = ParsedColor.Of(new WideColor(CssColorSpace.Srgb, 0, 0, 0, 0, 0));
                    return true;
                }
                if (NamedColors.TryGetValue(lower, out int packed)) {
                    // Unpacks 0xRRGGBB into 0-1 channels with full alpha. For example, red
                    // 0xFF0000 gives 255/255 = 1, 0 and 0.
                    color = ParsedColor.Of(new WideColor(CssColorSpace.Srgb, ((packed >> 16) & 0xFF) / 255d,
                        ((packed >> 8) & 0xFF) / 255d, (packed & 0xFF) / 255d, 1, 0));
                    return true;
                }
                if (CssSystemColors.TryParse(lower, out CssSystemColor system)) {
                    // System colors are not resolved here. They become an expression, so the
                    // ParsedColor has no value known at parse time.
                    color = ParsedColor.Of(CssSystemColorExpression.Of(system));
                    return true;
                }
                return false;
            }
            case CssFunction function:
                switch (CssSerializer.ToAsciiLower(function.Name)) {
                    // The boolean argument enables the comma-separated legacy syntax. Only the rgb
                    // and hsl families pass true, so hwb(), lab(), lch(), oklab() and oklch() with
                    // commas fail.
                    case "rgb" or "rgba":
                        return TryParseFunction(function.Arguments, CssColorSpace.Srgb, true, depth, out color);
                    case "hsl" or "hsla":
                        return TryParseFunction(function.Arguments, CssColorSpace.Hsl, true, depth, out color);
                    case "hwb":
                        return TryParseFunction(function.Arguments, CssColorSpace.Hwb, false, depth, out color);
                    case "lab":
                        return TryParseFunction(function.Arguments, CssColorSpace.Lab, false, depth, out color);
                    case "lch":
                        return TryParseFunction(function.Arguments, CssColorSpace.Lch, false, depth, out color);
                    case "oklab":
                        return TryParseFunction(function.Arguments, CssColorSpace.Oklab, false, depth, out color);
                    case "oklch":
                        return TryParseFunction(function.Arguments, CssColorSpace.Oklch, false, depth, out color);
                    case "color":
                        return TryParseColorFunction(function.Arguments, depth, out color);
                    case "color-mix":
                        return TryParseColorMix(function, depth, out color);
                    case "light-dark":
                        return TryParseLightDark(function, depth, out color);
                    default:
                        return false;
                }
        }
        // Anything that is not a hash, identifier or function, such as a number or a block, is not
        // a color.
        return false;
    }


    /// <summary>
    /// A hex colour without its '#': 3, 4, 6 or 8 hex digits (#rgb, #rgba, #rrggbb, #rrggbbaa).
    /// </summary>
    internal static bool TryParseHex(string hex, out Color color) {
        // Takes the hash token's text without the '#'. Any character outside 0-9, a-f and A-F
        // fails the whole parse.
        color = default;
        int n = hex.Length;
        // Only the four CSS hex lengths are accepted. For example, 5 or 7 digits fail at this
        // point.
        if (n is not (3 or 4 or 6 or 8))
            return false;
        // Alpha defaults to 255, so the 3- and 6-digit forms, which never write slot 3, come out
        // fully opaque.
        Span<int> c = stackalloc int[4] { 0, 0, 0, 255 };
        // Short forms use one digit per channel and long forms two. The loop therefore runs
        // n/digits times: 3 for lengths 3 and 6, and 4 for lengths 4 and 8.
        int digits = n <= 4 ? 1 : 2;
        for (int i = 0; i < n / digits; i++) {
            int v = 0;
            for (int k = 0; k < digits; k++) {
                int d = HexValue(hex[i * digits + k]);
                if (d < 0)
                    return false;
                v = v * 16 + d;
            }
            // A single digit doubles up: #f80 is #ff8800.
            c[i] = digits == 1 ? v * 17 : v;
        }
        // Every slot is between 0 and 255 (15 × 17 = 255 for one digit, at most 0xFF for two), so
        // the byte casts never lose bits.
        color = Color.FromRgba((byte)c[0], (byte)c[1], (byte)c[2], (byte)c[3]);
        return true;
    }

    /// <summary>
    /// <c>color([from &lt;color&gt;] &lt;space&gt; c1 c2 c3 [/ alpha])</c> for the predefined RGB and XYZ
    /// spaces. Channels are numbers or percentages (100% is 1) and are not clamped.
    /// </summary>
    private static bool TryParseColorFunction(IReadOnlyList<CssComponentValue> args, int depth, out ParsedColor color) {
        // The reader here is only used to find the optional `from` clause and the color-space
        // word. Channel splitting restarts from r.Position inside TrySplit.
        color = default;
        var r = new ValueReader(args);
        WideColor? origin = null;
        if (r.TryIdent("from")) {
            CssComponentValue? fromValue = r.Next();
            // A relative origin must have a value known now. A system color or an unresolved
            // light-dark origin therefore makes color() fail.
            if (fromValue is null || !TryParseColor(fromValue, depth + 1, out ParsedColor fromParsed) || !fromParsed.TryGetValue(out WideColor o))
                return false;
            origin = o;
        }
        // Polar spaces are not allowed here, so color(lab 1 2 3) fails, and the space word must
        // come before any channel.
        if (r.PeekIdentLower() is not { } spaceName || !TryColorSpace(spaceName, false, out CssColorSpace space))
            return false;
        r.Advance();
        // Channel words are taken from the origin after it has been converted into the target
        // space. For example, color(from red display-p3 r g b) reads red's display-p3 coordinates.
        ChannelScope? scope = origin is { } from ? CreateScope(from, space) : null;
        var comps = new List<Component>(3);
        // color() has no comma form. If TrySplit reports legacy commas, the parse fails even
        // though the split itself succeeded.
        if (!TrySplit(args, r.Position, comps, scope, out bool legacy, out Component? alpha) || legacy)
            return false;
        // In a relative color with no slash alpha, the alpha is the origin's alpha rather than 1.
        if (scope is not null && alpha is null)
            alpha = new Component(ComponentKind.Number, scope.Values["alpha"]);
        if (!TryAlpha(alpha, out double alphaValue, out bool alphaMissing))
            return false;
        var v = new double[3];
        // Bits 0-2 flag missing channels and bit 3 flags a missing alpha, the same layout
        // TryParseFunction builds.
        byte missing = alphaMissing ? (byte)8 : (byte)0;
        for (int i = 0; i < 3; i++) {
            // Scale 1 makes 50% read as 0.5 and lets plain numbers through unchanged. The result
            // is not clamped, so values outside the gamut are kept.
            if (!Channel(comps[i], 1, false, true, out v[i], out bool m))
                return false;
            if (m)
                missing |= (byte)(1 << i);
        }
        color = ParsedColor.Of(new WideColor(space, v[0], v[1], v[2], alphaValue, missing));
        return true;
    }

    /// <summary>
    /// Returns -1 for any non-hex character, which TryParseHex treats as a parse failure.
    /// </summary>
    private static int HexValue(char c) => c switch {
        >= '0' and <= '9' => c - '0',
        >= 'a' and <= 'f' => c - 'a' + 10,
        >= 'A' and <= 'F' => c - 'A' + 10,
        _ => -1,
    };

    /// <summary>
    /// The shape of one parsed channel argument, before Channel decides whether that shape is valid
    /// for its slot.
    /// </summary>
    private enum ComponentKind { Number, Percent, None, Angle }

    /// <summary>
    /// One raw channel argument. Value is the percentage number for Percent (50 for 50%), degrees
    /// for Angle, and 0 for None.
    /// </summary>
    private readonly struct Component {
        public Component(ComponentKind kind, double value) {
            Kind = kind;
            Value = value;
        }

        public ComponentKind Kind { get; }
        public double Value { get; }
    }

    /// <summary>
    /// Maps lower-case channel words such as r, h, l or alpha to the origin's values, in the scale
    /// CreateScope gives them.
    /// </summary>
    private sealed class ChannelScope {
        public readonly Dictionary<string, double> Values = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Splits the arguments that follow `start` into three channel components plus an optional
    /// alpha. It accepts the modern form "1 2 3 / a" and the legacy form "1, 2, 3, a". legacy
    /// reports which form was seen, and the result is true only when exactly three channels were
    /// collected.
    /// </summary>
    private static bool TrySplit(IReadOnlyList<CssComponentValue> args, int start, List<Component> comps, ChannelScope? scope,
        out bool legacy, out Component? alpha) {
        legacy = false;
        alpha = null;
        var reader = new ValueReader(args) { Position = start };
        bool legacyComma = false;
        bool slashAlpha = false;
        int count = 0;
        while (!reader.AtEnd) {
            // The separator is decided by the first gap. A comma after the first value switches to
            // legacy mode, and from then on every later gap needs a comma. A missing comma in
            // legacy mode, or a comma appearing only after the second value, fails the split.
            if (count > 0) {
                if (reader.TryComma()) {
                    if (count == 1)
                        legacyComma = true;
                    else if (!legacyComma)
                        return false;
                } else if (legacyComma) {
                    return false;
                }
                // A slash is only recognized in the modern form and only after the third channel.
                // For example, "1 / 2 3" or a second slash fails.
                if (!legacyComma && reader.TryDelim('/')) {
                    if (slashAlpha || count != 3)
                        return false;
                    slashAlpha = true;
                }
            }
            CssComponentValue? value = reader.Next();
            if (value is null)
                return false;
            if (!TryComponent(value, scope, out Component component))
                return false;
            // After a slash, exactly one value is allowed as alpha. Another value after it fails
            // because alpha is already set.
            if (slashAlpha) {
                if (alpha is not null)
                    return false;
                alpha = component;
            } else if (legacyComma && count == 3) {
                alpha = component;
            } else {
                comps.Add(component);
            }
            count++;
            // Five or more values fail. A fourth modern value without a slash reaches comps
            // instead and makes the final Count check fail.
            if (count > 4)
                return false;
        }
        legacy = legacyComma;
        // For example, "1 2" leaves comps.Count at 2, and "1 2 3 4" without a slash leaves it at
        // 4, so both return false.
        return comps.Count == 3;
    }

    /// <summary>
    /// Classifies one argument by its shape only. It does not check whether that shape is valid for
    /// the slot it fills.
    /// </summary>
    private static bool TryComponent(CssComponentValue v, ChannelScope? scope, out Component c) {
        c = default;
        switch (v) {
            case CssToken { Type: CssTokenType.Number } num:
                c = new Component(ComponentKind.Number, num.Number);
                return true;
            case CssToken { Type: CssTokenType.Percentage } pct:
                c = new Component(ComponentKind.Percent, pct.Number);
                return true;
            case CssToken { Type: CssTokenType.Dimension } dim:
                return CssUnits.TryAngleToDegrees(dim.Number, dim.Unit, out double degrees)
                    ? (c = new Component(ComponentKind.Angle, degrees), true).Item2 : false;
            case CssToken { Type: CssTokenType.Ident } ident:
                if (ident.IsIdent("none")) {
                    c = new Component(ComponentKind.None, 0);
                    return true;
                }
                // A relative channel word becomes a plain Number, so a substituted hue such as h
                // is accepted by Channel as a hue number.
                if (scope is not null && scope.Values.TryGetValue(CssSerializer.ToAsciiLower(ident.Value), out double channel)) {
                    c = new Component(ComponentKind.Number, channel);
                    return true;
                }
                return false;
            case CssFunction fn when CalcParser.IsMathFunction(fn.Name): {
                // Channel words inside calc() are replaced with numbers before parsing.
                // SubstituteChannels returns a new CssFunction for a function at depth 0, so the
                // cast holds.
                CssFunction source = scope is null ? fn : (CssFunction)SubstituteChannels(fn, scope, 0);
                CalcNode? node = CalcParser.ParseComponent(source, PercentMode.Length, false);
                // Functions whose result depends on context are rejected, because the color must
                // be resolved without an element.
                if (node is null || node.IsContextDependent)
                    return false;
                // The node is evaluated against a fixed, default context. Only the number, angle
                // and pure-percentage categories below are used from the result.
                CalcResult resolved = node.Compute(new LengthContext(16, 16, DefaultEnvironment));
                switch (node.Category) {
                    case CalcCategory.Number:
                        c = new Component(ComponentKind.Number, resolved.Number);
                        return true;
                    case CalcCategory.Angle:
                        c = new Component(ComponentKind.Angle, resolved.Number);
                        return true;
                    // A percentage result is only accepted when it resolved to a single value with
                    // no residual tree left.
                    case CalcCategory.Percent when resolved.Tree is null:
                        c = new Component(ComponentKind.Percent, resolved.Pct);
                        return true;
                }
                return false;
            }
        }
        return false;
    }

    /// <summary>Inside a math function the relative-color channel words are replaced by their plain numbers.</summary>
    private static CssComponentValue SubstituteChannels(CssComponentValue v, ChannelScope scope, int depth) {
        // Rewrites a component tree recursively, replacing identifiers found in scope with number
        // tokens. Functions and blocks are rebuilt with their own name, open token, range and
        // closed flag. Past 64 levels, values are returned as they are rather than recursed into.
        switch (v) {
            case CssToken { Type: CssTokenType.Ident } ident when depth < 64
                && scope.Values.TryGetValue(CssSerializer.ToAsciiLower(ident.Value), out double channel):
                return CssToken.CreateNumber(channel);
            case CssFunction function when depth < 64: {
                var args = new List<CssComponentValue>(function.Arguments.Count);
                foreach (CssComponentValue arg in function.Arguments)
                    args.Add(SubstituteChannels(arg, scope, depth + 1));
                return new CssFunction(function.Name, args, function.Range, function.IsClosed);
            }
            case CssSimpleBlock block when depth < 64: {
                var values = new List<CssComponentValue>(block.Values.Count);
                foreach (CssComponentValue inner in block.Values)
                    values.Add(SubstituteChannels(inner, scope, depth + 1));
                return new CssSimpleBlock(block.Open, values, block.Range, block.IsClosed);
            }
            default:
                return v;
        }
    }

    /// <summary>
    /// Turns the optional alpha component into a 0-1 value. An absent alpha gives 1, none gives 0
    /// flagged as missing, and an angle fails.
    /// </summary>
    private static bool TryAlpha(Component? alpha, out double a, out bool missing) {
        a = 1;
        missing = false;
        if (alpha is not null) {
            switch (alpha.Value.Kind) {
                case ComponentKind.Number: a = alpha.Value.Value; break;
                case ComponentKind.Percent: a = alpha.Value.Value / 100; break;
                case ComponentKind.None: a = 0; missing = true; break;
                default: return false;
            }
        } else {
            // An absent alpha returns here, so the default of 1 skips the clamp below.
            return true;
        }
        // For example, 1.5 becomes 1, -0.2 becomes 0, and 50% (already divided to 0.5) stays 0.5.
        a = CalcMath.Clamp(CalcMath.FiniteDouble(a), 0, 1);
        return true;
    }

    /// <summary>Reads one channel. A percentage is scaled by <paramref name="percentScale"/>; a hue channel takes
    /// numbers and angles, any other channel takes percentages and, where <paramref name="allowNumber"/> is set,
    /// numbers. <c>none</c> marks the channel missing.</summary>
    private static bool Channel(in Component c, double percentScale, bool hue, bool allowNumber, out double value, out bool missing) {
        // The missing-channel value is 0. Callers record the missing flag in the WideColor mask
        // rather than relying on this 0.
        value = 0;
        missing = false;
        switch (c.Kind) {
            case ComponentKind.None:
                missing = true;
                return true;
            case ComponentKind.Number:
                if (!allowNumber && !hue)
                    return false;
                value = CalcMath.FiniteDouble(c.Value);
                return true;
            case ComponentKind.Percent:
                if (hue)
                    return false;
                // The percentage is turned into a fraction, then scaled. For example, 50% with
                // scale 255 gives 127.5, and 100% with scale 125 (lab a/b) gives 125.
                value = CalcMath.FiniteDouble(c.Value) / 100 * percentScale;
                return true;
            case ComponentKind.Angle:
                if (!hue)
                    return false;
                value = CalcMath.FiniteDouble(c.Value);
                return true;
        }
        return false;
    }

    /// <summary>
    /// Parses rgb/hsl/hwb/lab/lch/oklab/oklch arguments into a WideColor in that space. It handles
    /// an optional relative `from`, checks the extra rules of the legacy comma form, converts each
    /// channel with that space's percentage scale, and then clamps the channels the absolute syntax
    /// bounds.
    /// </summary>
    private static bool TryParseFunction(IReadOnlyList<CssComponentValue> args, CssColorSpace space, bool legacyAllowed,
        int depth, out ParsedColor color) {
        color = default;
        int start = 0;
        // CSS Color 5: `from` starts a relative color (modern syntax only); its channel words come from the origin
        // converted into this function's color space.
        ChannelScope? scope = null;
        // This reader is only used to detect `from` and its origin. After that, start marks where
        // the channel list begins for TrySplit.
        var r0 = new ValueReader(args);
        if (r0.TryIdent("from")) {
            // The origin must be a color whose value is known now.
            CssComponentValue? fromValue = r0.Next();
            if (fromValue is null || !TryParseColor(fromValue, depth + 1, out ParsedColor fromParsed) || !fromParsed.TryGetValue(out WideColor origin))
                return false;
            scope = CreateScope(origin, space);
            start = r0.Position;
        }
        var comps = new List<Component>(3);
        // Channel words are resolved during splitting, so TryComponent already sees numbers for
        // relative channels.
        if (!TrySplit(args, start, comps, scope, out bool legacy, out Component? alpha))
            return false;
        // A missing alpha defaults to 1 in the absolute syntax; in a relative color it defaults to the origin's alpha.
        if (scope is not null && alpha is null)
            alpha = new Component(ComponentKind.Number, scope.Values["alpha"]);
        // The legacy form is rejected outright for relative colors and for functions without a
        // comma syntax. It also forbids none anywhere, including in the alpha.
        if (legacy) {
            if (!legacyAllowed || scope is not null)
                return false;
            if (alpha is { Kind: ComponentKind.None })
                return false;
            foreach (Component c in comps) {
                if (c.Kind == ComponentKind.None)
                    return false;
            }
            // Legacy rgb() needs the three channels to be all numbers or all percentages. For
            // example, "255, 50%, 0" fails.
            if (space == CssColorSpace.Srgb) {
                ComponentKind kind = comps[0].Kind;
                if (kind == ComponentKind.Angle)
                    return false;
                foreach (Component c in comps) {
                    if (c.Kind != kind)
                        return false;
                }
            } else {
                // Legacy hsl() takes percentages for saturation and lightness.
                if (comps[1].Kind != ComponentKind.Percent || comps[2].Kind != ComponentKind.Percent)
                    return false;
            }
        }
        if (!TryAlpha(alpha, out double alphaValue, out bool alphaMissing))
            return false;
        double c0, c1, c2;
        bool m0, m1, m2;
        switch (space) {
            // rgb channels are read on a 0-255 scale (100% → 255) and then divided by 255. For
            // example, 50% → 127.5 → 0.5, and an absolute 300 clamps to 255 → 1.
            case CssColorSpace.Srgb:
                if (!Channel(comps[0], 255, false, true, out c0, out m0) || !Channel(comps[1], 255, false, true, out c1, out m1)
                    || !Channel(comps[2], 255, false, true, out c2, out m2))
                    return false;
                // For example, rgb(from red calc(r * 2) g b) keeps 510, giving 2 after the
                // division.
                if (scope is null) {
                    // The absolute syntax clamps to 0-255; a relative color keeps the computed values.
                    c0 = CalcMath.Clamp(c0, 0, 255);
                    c1 = CalcMath.Clamp(c1, 0, 255);
                    c2 = CalcMath.Clamp(c2, 0, 255);
                }
                c0 /= 255;
                c1 /= 255;
                c2 /= 255;
                break;
            case CssColorSpace.Hsl:
            case CssColorSpace.Hwb:
                // The hue uses scale 0 because Channel already rejects percentages for hue.
                // Saturation, lightness, whiteness and blackness are kept on a 0-100 scale.
                if (!Channel(comps[0], 0, true, true, out c0, out m0) || !Channel(comps[1], 100, false, true, out c1, out m1)
                    || !Channel(comps[2], 100, false, true, out c2, out m2))
                    return false;
                c0 = NormalizeHue(c0);
                // CSS Color 5 §3.1: a relative color keeps values past 100%; only the absolute syntax clamps s/l/w/b.
                // rgb() is the same: absolute clamps, relative keeps the sum.
                if (scope is null) {
                    // Legacy hsl() clamps to 0-100. The absolute modern syntax only floors at 0,
                    // so 150% remains 150.
                    c1 = legacy ? CalcMath.Clamp(c1, 0, 100) : Math.Max(0, c1);
                    c2 = legacy ? CalcMath.Clamp(c2, 0, 100) : Math.Max(0, c2);
                }
                break;
            case CssColorSpace.Lab:
                if (!Channel(comps[0], 100, false, true, out c0, out m0) || !Channel(comps[1], 125, false, true, out c1, out m1)
                    || !Channel(comps[2], 125, false, true, out c2, out m2))
                    return false;
                // Lab lightness is clamped to 0-100. The a and b axes are not clamped, and 100%
                // maps to 125.
                c0 = CalcMath.Clamp(c0, 0, 100);
                break;
            case CssColorSpace.Lch:
                if (!Channel(comps[0], 100, false, true, out c0, out m0) || !Channel(comps[1], 150, false, true, out c1, out m1)
                    || !Channel(comps[2], 0, true, true, out c2, out m2))
                    return false;
                // LCH chroma is floored at 0 (100% is 150) and the hue is wrapped into 0-360.
                c0 = CalcMath.Clamp(c0, 0, 100);
                c1 = Math.Max(0, c1);
                c2 = NormalizeHue(c2);
                break;
            case CssColorSpace.Oklab:
                if (!Channel(comps[0], 1, false, true, out c0, out m0) || !Channel(comps[1], 0.4, false, true, out c1, out m1)
                    || !Channel(comps[2], 0.4, false, true, out c2, out m2))
                    return false;
                // OKLab lightness is on 0-1 and clamped there. For a and b, 100% is 0.4 and the
                // value is left unclamped.
                c0 = CalcMath.Clamp(c0, 0, 1);
                break;
            default: // OkLCH
                if (!Channel(comps[0], 1, false, true, out c0, out m0) || !Channel(comps[1], 0.4, false, true, out c1, out m1)
                    || !Channel(comps[2], 0, true, true, out c2, out m2))
                    return false;
                c0 = CalcMath.Clamp(c0, 0, 1);
                c1 = Math.Max(0, c1);
                // For OKLCH, chroma is floored at 0, with 100% at 0.4, and the hue is wrapped the
                // same way as for LCH.
                c2 = NormalizeHue(c2);
                break;
        }
        if (space == CssColorSpace.Hsl && comps[0].Kind == ComponentKind.Percent)
            return false;
        // The missing mask uses bit 1, 2 and 4 for channels 0-2 and bit 8 for alpha. For example,
        // hsl(none 50% 50%) gives 1.
        byte missing = 0;
        if (m0)
            missing |= 1;
        if (m1)
            missing |= 2;
        if (m2)
            missing |= 4;
        if (alphaMissing)
            missing |= 8;
        color = ParsedColor.Of(new WideColor(space, c0, c1, c2, alphaValue, missing));
        return true;
    }

    /// <summary>The origin's channel words in this function's own color space (CSS Color 5 §3.1); missing channels
    /// read as 0 and <c>alpha</c> is added for every space.</summary>
    private static ChannelScope CreateScope(in WideColor origin, CssColorSpace space) {
        // The origin is converted into the target space first. Missing channels read as 0 through
        // V, and its alpha is exposed as the `alpha` word.
        WideColor o = CssColorMath.ConvertWide(origin, space);
        static double V(in WideColor c, int i) => c.IsMissing(i) ? 0 : c[i];
        var scope = new ChannelScope();
        switch (space) {
            case CssColorSpace.Srgb:
                // The sRGB words are scaled to 0-255 to match rgb()'s number range. For example,
                // pure red gives r = 255.
                scope.Values["r"] = V(o, 0) * 255;
                scope.Values["g"] = V(o, 1) * 255;
                scope.Values["b"] = V(o, 2) * 255;
                break;
            case CssColorSpace.Hsl:
                scope.Values["h"] = V(o, 0);
                scope.Values["s"] = V(o, 1);
                scope.Values["l"] = V(o, 2);
                break;
            case CssColorSpace.Hwb:
                scope.Values["h"] = V(o, 0);
                scope.Values["w"] = V(o, 1);
                scope.Values["b"] = V(o, 2);
                break;
            case CssColorSpace.Lab:
            case CssColorSpace.Oklab:
                scope.Values["l"] = V(o, 0);
                scope.Values["a"] = V(o, 1);
                scope.Values["b"] = V(o, 2);
                break;
            case CssColorSpace.Lch:
            case CssColorSpace.Oklch:
                scope.Values["l"] = V(o, 0);
                scope.Values["c"] = V(o, 1);
                scope.Values["h"] = V(o, 2);
                break;
            case CssColorSpace.XyzD50:
            case CssColorSpace.XyzD65:
                scope.Values["x"] = V(o, 0);
                scope.Values["y"] = V(o, 1);
                scope.Values["z"] = V(o, 2);
                break;
            // All other spaces, the predefined RGB spaces, expose r/g/b on their own 0-1 scale,
            // with no 255 factor.
            default: // gamut spaces: the Color 4 `color()` words are the canonical ones
                scope.Values["r"] = V(o, 0);
                scope.Values["g"] = V(o, 1);
                scope.Values["b"] = V(o, 2);
                break;
        }
        // Every scope has an alpha entry, which is why callers can index scope.Values["alpha"]
        // without a lookup check.
        scope.Values["alpha"] = o.IsMissing(3) ? 0 : o.Alpha;
        return scope;
    }

    /// <summary>Wraps a hue into 0-360, so -150 and 510 both come out right.</summary>
    private static double NormalizeHue(double h) {
        // The C# remainder keeps the sign. For example, -150 % 360 is -150 and becomes 210, while
        // 510 % 360 gives 150.
        h %= 360;
        return h < 0 ? h + 360 : h;
    }

    /// <summary>
    /// Maps a lower-case space name. "xyz" is an alias of xyz-d65. The polar and Lab-family names
    /// are only accepted when allowPolar is set, as in color-mix(). On failure, space is set to
    /// Srgb and the result is false.
    /// </summary>
    internal static bool TryColorSpace(string lower, bool allowPolar, out CssColorSpace space) {
        switch (lower) {
            case "srgb":
                space = CssColorSpace.Srgb;
                return true;
            case "srgb-linear":
                space = CssColorSpace.SrgbLinear;
                return true;
            case "display-p3":
                space = CssColorSpace.DisplayP3;
                return true;
            case "a98-rgb":
                space = CssColorSpace.A98Rgb;
                return true;
            case "prophoto-rgb":
                space = CssColorSpace.ProphotoRgb;
                return true;
            case "rec2020":
                space = CssColorSpace.Rec2020;
                return true;
            case "xyz-d65" or "xyz":
                space = CssColorSpace.XyzD65;
                return true;
            case "xyz-d50":
                space = CssColorSpace.XyzD50;
                return true;
            default:
                if (allowPolar) {
                    switch (lower) {
                        case "lab": space = CssColorSpace.Lab; return true;
                        case "oklab": space = CssColorSpace.Oklab; return true;
                        case "hsl": space = CssColorSpace.Hsl; return true;
                        case "hwb": space = CssColorSpace.Hwb; return true;
                        case "lch": space = CssColorSpace.Lch; return true;
                        case "oklch": space = CssColorSpace.Oklch; return true;
                    }
                }
                space = CssColorSpace.Srgb;
                return false;
        }
    }


    /// <summary><c>light-dark(<i>light</i>, <i>dark</i>)</c>: two comma-separated color operands. Kept as one color
    /// because both operands are always colors; the theme picks one per paint. Identical known sides collapse to the
    /// one color because neither side depends on the theme.</summary>
    private static bool TryParseLightDark(CssFunction f, int depth, out ParsedColor color) {
        // The syntax is strict: exactly two colors separated by one comma, with nothing after the
        // second.
        color = default;
        var r = new ValueReader(f.Arguments);
        CssComponentValue? lightValue = r.Next();
        if (lightValue is null || !TryParseColor(lightValue, depth + 1, out ParsedColor light) || !r.TryComma())
            return false;
        CssComponentValue? darkValue = r.Next();
        if (darkValue is null || !TryParseColor(darkValue, depth + 1, out ParsedColor dark) || !r.AtEnd)
            return false;
        // The shortcut only applies when both sides have known values and those values are equal.
        // Otherwise, both ParsedColors and the function's CSS text are kept in an expression.
        if (light.TryGetValue(out WideColor l) && dark.TryGetValue(out WideColor d) && l.Equals(d)) {
            color = light;
            return true;
        }
        color = ParsedColor.Of(new CssLightDarkExpression(light, dark, f.ToCss()));
        return true;
    }

    /// <summary>`color-mix(in &lt;space&gt;[ &lt;hue-method&gt; hue], &lt;color&gt;[ &lt;percent&gt;], &lt;color&gt;[ &lt;percent&gt;])`. Missing percentages
    /// default to complementary; negative or over-hundred percentages and a zero sum are invalid. When both operands
    /// are known now, mixing happens immediately and the alpha factor is applied to the result;
    /// otherwise the expression keeps both operands (so a theme change re-mixes).</summary>
    private static bool TryParseColorMix(CssFunction f, int depth, out ParsedColor color) {
        // Reads the optional interpolation clause, two operands, normalizes the percentages into a
        // weight and an alpha multiplier, and then either mixes now or defers the mix.
        color = default;
        IReadOnlyList<CssComponentValue> args = f.Arguments;
        var reader = new ValueReader(args);
        // Without an `in` clause, the mix uses OKLab with shorter hue interpolation, and no
        // leading comma is expected.
        CssColorSpace space = CssColorSpace.Oklab;
        CssHueInterpolation hue = CssHueInterpolation.Shorter;
        if (reader.TryIdent("in")) {
            string? spaceName = reader.PeekIdentLower();
            if (spaceName is null || !TryColorSpace(spaceName, allowPolar: true, out space))
                return false;
            reader.Advance();
            string? hueName = reader.PeekIdentLower();
            // A hue method is only valid for polar spaces and must be followed by the word "hue".
            // For example, "in srgb longer hue" fails.
            if (hueName == "shorter" || hueName == "longer" || hueName == "increasing" || hueName == "decreasing") {
                bool polar;
                switch (space) {
                    case CssColorSpace.Lch:
                    case CssColorSpace.Oklch:
                    case CssColorSpace.Hsl:
                    case CssColorSpace.Hwb:
                        polar = true;
                        break;
                    default:
                        polar = false;
                        break;
                }
                if (!polar)
                    return false;
                reader.Advance();
                if (!reader.TryIdent("hue"))
                    return false;
                hue = hueName switch {
                    "longer" => CssHueInterpolation.Longer,
                    "increasing" => CssHueInterpolation.Increasing,
                    "decreasing" => CssHueInterpolation.Decreasing,
                    _ => CssHueInterpolation.Shorter,
                };
            }
            // The interpolation clause must be separated from the first operand by a comma.
            if (!reader.TryComma())
                return false;
        }
        if (!TryMixOperand(ref reader, depth, out ParsedColor left, out double? leftPercent))
            return false;
        if (!reader.TryComma())
            return false;
        if (!TryMixOperand(ref reader, depth, out ParsedColor right, out double? rightPercent) || !reader.AtEnd)
            return false;
        double p1, p2;
        // A missing percentage complements the other one. For example, "red 30%, blue" gives 30
        // and 70, and no percentages give 50/50.
        if (!leftPercent.HasValue && !rightPercent.HasValue) {
            p1 = p2 = 50;
        } else if (!leftPercent.HasValue) {
            p2 = rightPercent!.Value;
            p1 = 100 - p2;
        } else if (!rightPercent.HasValue) {
            p1 = leftPercent.Value;
            p2 = 100 - p1;
        } else {
            p1 = leftPercent.Value;
            p2 = rightPercent.Value;
        }
        double sum = p1 + p2;
        // Each percentage is already between 0 and 100, so only two explicit 0% values make the
        // sum zero.
        if (sum <= 0)
            return false;
        // When the sum is under 100, the leftover scales the alpha. For example, 30% + 50% = 80
        // gives a multiplier of 0.8 and weight2 = 50/80 = 0.625. When the sum is over 100, the
        // weights are only renormalized: 80% + 80% gives weight2 0.5 and a multiplier of 1.
        double alphaMultiplier = sum < 100 ? sum / 100 : 1;
        double weight2 = p2 / sum;
        // The mix is only performed now when both operands have known values. Otherwise, the
        // expression stores the operands, weight and multiplier for a later mix.
        if (left.TryGetValue(out WideColor a) && right.TryGetValue(out WideColor b)) {
            color = ParsedColor.Of(Mix(a, b, weight2, alphaMultiplier, space, hue));
            return true;
        }
        color = ParsedColor.Of(new CssColorMixExpression(space, hue, left, right, weight2, alphaMultiplier, f.ToCss()));
        return true;
    }

    /// <summary>At most one color and one percentage, in either order, with nothing between: `10% red`, `red 10%` and the bare
    /// color. Exactly one color is required, and a percentage outside 0%-100% is invalid rather than a mix weight.</summary>
    private static bool TryMixOperand(ref ValueReader r, int depth, out ParsedColor color, out double? percent) {
        // Reads at most two values up to the next comma. The percentage is tried before the color
        // in each position.
        color = default;
        percent = null;
        bool haveColor = false;
        for (int i = 0; i < 2; i++) {
            CssComponentValue? value = r.Peek();
            if (value is null || value is CssToken { Type: CssTokenType.Comma })
                break;
            // Once a percentage is taken, a second percentage-looking value falls through to
            // TryParseColor and fails. For example, "10% 20%" is invalid.
            if (percent is null && TryPercent(value, out double p)) {
                if (p < 0 || p > 100)
                    return false;
                percent = p;
                r.Advance();
            } else if (!haveColor && TryParseColor(value, depth + 1, out color)) {
                haveColor = true;
                r.Advance();
            } else {
                return false;
            }
        }
        // A lone percentage with no color fails, as does an empty operand.
        return haveColor;
    }

    /// <summary>A percentage token, or a math function that resolves to a plain percentage without context.</summary>
    private static bool TryPercent(CssComponentValue v, out double p) {
        p = 0;
        if (v is CssToken { Type: CssTokenType.Percentage } pct) {
            p = pct.Number;
            return true;
        }
        if (v is CssFunction fn && CalcParser.IsMathFunction(fn.Name)) {
            CalcNode? node = CalcParser.ParseComponent(fn, PercentMode.Length, false);
            if (node is null || node.Category != CalcCategory.Percent || node.IsContextDependent)
                return false;
            CalcResult resolved = node.Compute(new LengthContext(16, 16, DefaultEnvironment));
            if (resolved.Tree is not null)
                return false;
            p = CalcMath.FiniteDouble(resolved.Pct);
            return true;
        }
        return false;
    }

    /// <summary>Used at parse time and, for operands that are not known then, later against the theme. Applies the
    /// alpha multiplier to the mixed color.</summary>
    internal static WideColor Mix(in WideColor a, in WideColor b, double t, double alphaMultiplier, CssColorSpace space, CssHueInterpolation hue) {
        // Interpolates in the requested space first. The alpha is only scaled when the multiplier
        // is below 1, so a multiplier of 1 returns the interpolated color unchanged.
        WideColor mixed = CssColorMath.Interpolate(a, b, t, space, hue);
        return alphaMultiplier >= 1 ? mixed : new WideColor(mixed.Space, mixed.C0, mixed.C1, mixed.C2, mixed.Alpha * alphaMultiplier, mixed.Missing);
    }

    /// <summary>HSL with saturation and lightness on 0-1 to sRGB 0-1.</summary>
    internal static void HslToRgb(double h, double s, double l, out double r, out double g, out double b)
        => CssColorMath.HslToSrgb(h, s * 100, l * 100, out r, out g, out b);
}
