/*
 * Predicates that classify the value part of a class name, exposed as Func<string, bool> fields
 * that can be wrapped in a Def. Plain values are tested by number parsing or regexes. Bracketed
 * "[label:value]" and parenthesized "(label:value)" forms go through two helpers: an explicit
 * label alone decides the result, and an unlabeled value falls back to a value test or a fixed
 * answer.
 */
using System.Text.RegularExpressions;
using JalleDor.Tailwind.Internal;

namespace JalleDor.Tailwind.Merge;

// ---- Class-value predicates (validators.js) -----------------------
internal static class MergeValidators
{
    // Class value predicates (validators.js).
    const RegexOptions Js = RegexOptions.ECMAScript | RegexOptions.CultureInvariant;
    /// <summary>
    /// Group 1 is the optional label and group 2 the rest: "[length:10px]" gives "length" and
    /// "10px", while "[10px]" leaves group 1 unmatched.
    /// </summary>
    static readonly Regex s_arbitraryValue = new(@"^\[(?:(\w[\w-]*):)?(.+)\]$", Js | RegexOptions.IgnoreCase);
    static readonly Regex s_arbitraryVariable = new(@"^\((?:(\w[\w-]*):)?(.+)\)$", Js | RegexOptions.IgnoreCase);
    static readonly Regex s_fraction = new(@"^\d+(?:\.\d+)?\/\d+(?:\.\d+)?$", Js);
    static readonly Regex s_tshirt = new(@"^(\d+(\.\d+)?)?(xs|sm|md|lg|xl)$", Js);
    /// <summary>
    /// Unanchored, so a digit-plus-unit run anywhere in the value matches, as does a calc, min, max
    /// or clamp call, or exactly "0".
    /// </summary>
    static readonly Regex s_lengthUnit = new(@"\d+(%|px|r?em|[sdl]?v([hwib]|min|max)|pt|pc|in|cm|mm|cap|ch|ex|r?lh|cq(w|h|i|b|min|max))|\b(calc|min|max|clamp)\(.+\)|^0$", Js);
    static readonly Regex s_colorFunction = new(@"^(rgba?|hsla?|hwb|(ok)?(lab|lch)|color-mix|color|light-dark)\(.+\)$", Js);
    /// <summary>
    /// Anchored only at the start: it needs two offsets, each a number with letters or 0, joined by
    /// '_', as in "0_35px_60px_-15px_rgba(0,0,0,0.3)".
    /// </summary>
    static readonly Regex s_shadow = new(@"^(inset_)?-?((\d+)?\.?(\d+)[a-z]+|0)_-?((\d+)?\.?(\d+)[a-z]+|0)", Js);
    static readonly Regex s_image = new(@"^(url|image|image-set|cross-fade|element|(repeating-)?(linear|radial|conic)-gradient)\(.+\)$", Js);

    public static readonly Func<string, bool> IsFraction = v => s_fraction.IsMatch(v);
    public static readonly Func<string, bool> IsNumber = v => v.Length > 0 && !double.IsNaN(Internal.Js.Number(v));
    /// <summary>
    /// Accepts only finite integral values: "3" passes, and "3.5" fails because it differs from its
    /// floor.
    /// </summary>
    public static readonly Func<string, bool> IsInteger = v => { if (v.Length == 0) return false; double n = Internal.Js.Number(v); return !double.IsNaN(n) && !double.IsInfinity(n) && n == Math.Floor(n); };
    /// <summary>
    /// Strips one trailing '%' and tests the rest, so "50%" checks "50".
    /// </summary>
    public static readonly Func<string, bool> IsPercent = v => v.Length > 0 && v[^1] == '%' && IsNumber(v[..^1]);
    public static readonly Func<string, bool> IsTshirtSize = v => s_tshirt.IsMatch(v);
    public static readonly Func<string, bool> IsAny = _ => true;
    public static readonly Func<string, bool> IsAnyNonArbitrary = v => !s_arbitraryValue.IsMatch(v) && !s_arbitraryVariable.IsMatch(v);
    public static readonly Func<string, bool> IsNamedContainerQuery = v =>
        v.StartsWith("@container", StringComparison.Ordinal)
        && ((Internal.Js.CharAt(v, 10) == '/' && v.Length > "@container/".Length)
            || (Internal.Js.CharAt(v, 11) == 's' && v.Length > "@container-size/".Length && string.CompareOrdinal(v, 10, "-size/", 0, 6) == 0)
            || (Internal.Js.CharAt(v, 11) == 'n' && v.Length > "@container-normal/".Length && string.CompareOrdinal(v, 10, "-normal/", 0, 8) == 0));
    public static readonly Func<string, bool> IsArbitraryValue = v => s_arbitraryValue.IsMatch(v);
    public static readonly Func<string, bool> IsArbitraryVariable = v => s_arbitraryVariable.IsMatch(v);

    static bool LabelPosition(string l) => l == "position" || l == "percentage";
    static bool LabelImage(string l) => l == "image" || l == "url";
    static bool LabelSize(string l) => l == "length" || l == "size" || l == "bg-size";
    static bool LabelLength(string l) => l == "length";
    static bool LabelNumber(string l) => l == "number";
    static bool LabelFamilyName(string l) => l == "family-name";
    static bool LabelWeight(string l) => l == "number" || l == "weight";
    static bool LabelShadow(string l) => l == "shadow";
    static bool Never(string a) => false;

    /// <summary>
    /// Excludes colour functions that contain a length: "color-mix(in srgb,red 50%,blue)" matches
    /// the unit pattern through "50%" but is rejected here.
    /// </summary>
    static bool IsLengthOnly(string v) => s_lengthUnit.IsMatch(v) && !s_colorFunction.IsMatch(v);

    /// <summary>
    /// A label settles the result without looking at the value, so "[length:anything]" counts as a
    /// length and "[number:10px]" as a number.
    /// </summary>
    static bool ArbitraryValue(string value, Func<string, bool> testLabel, Func<string, bool> testValue)
    {
        var m = s_arbitraryValue.Match(value);
        if (!m.Success) return false;
        return m.Groups[1].Success && m.Groups[1].Length > 0 ? testLabel(m.Groups[1].Value) : testValue(m.Groups[2].Value);
    }

    /// <summary>
    /// Without a label the result is matchNoLabel, which is true only for the shadow and weight
    /// predicates below.
    /// </summary>
    static bool ArbitraryVariable(string value, Func<string, bool> testLabel, bool matchNoLabel = false)
    {
        var m = s_arbitraryVariable.Match(value);
        if (!m.Success) return false;
        return m.Groups[1].Success && m.Groups[1].Length > 0 ? testLabel(m.Groups[1].Value) : matchNoLabel;
    }

    /// <summary>
    /// Never makes unlabeled values fail, so only "[size:...]", "[length:...]" or "[bg-size:...]"
    /// pass.
    /// </summary>
    public static readonly Func<string, bool> IsArbitrarySize = v => ArbitraryValue(v, LabelSize, Never);
    public static readonly Func<string, bool> IsArbitraryLength = v => ArbitraryValue(v, LabelLength, IsLengthOnly);
    public static readonly Func<string, bool> IsArbitraryNumber = v => ArbitraryValue(v, LabelNumber, IsNumber);
    /// <summary>
    /// Any unlabeled bracket value counts as a weight.
    /// </summary>
    public static readonly Func<string, bool> IsArbitraryWeight = v => ArbitraryValue(v, LabelWeight, IsAny);
    public static readonly Func<string, bool> IsArbitraryFamilyName = v => ArbitraryValue(v, LabelFamilyName, Never);
    public static readonly Func<string, bool> IsArbitraryPosition = v => ArbitraryValue(v, LabelPosition, Never);
    public static readonly Func<string, bool> IsArbitraryImage = v => ArbitraryValue(v, LabelImage, x => s_image.IsMatch(x));
    public static readonly Func<string, bool> IsArbitraryShadow = v => ArbitraryValue(v, LabelShadow, x => s_shadow.IsMatch(x));
    public static readonly Func<string, bool> IsArbitraryVariableLength = v => ArbitraryVariable(v, LabelLength);
    public static readonly Func<string, bool> IsArbitraryVariableFamilyName = v => ArbitraryVariable(v, LabelFamilyName);
    public static readonly Func<string, bool> IsArbitraryVariablePosition = v => ArbitraryVariable(v, LabelPosition);
    public static readonly Func<string, bool> IsArbitraryVariableSize = v => ArbitraryVariable(v, LabelSize);
    public static readonly Func<string, bool> IsArbitraryVariableImage = v => ArbitraryVariable(v, LabelImage);
    public static readonly Func<string, bool> IsArbitraryVariableShadow = v => ArbitraryVariable(v, LabelShadow, true);
    public static readonly Func<string, bool> IsArbitraryVariableWeight = v => ArbitraryVariable(v, LabelWeight, true);
}
