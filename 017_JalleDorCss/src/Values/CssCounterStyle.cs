using System;
using System.Collections.Generic;
using System.Globalization;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>One additive-symbols descriptor: weight and symbol.</summary>
public readonly struct CssAdditiveSymbol
{
    public CssAdditiveSymbol(int weight, string symbol)
    {
        Weight = weight;
        Symbol = symbol;
    }

    public int Weight { get; }
    public string Symbol { get; }

    /// <summary>
    /// Serializes as the weight followed by the quoted symbol.
    /// </summary>
    public override string ToString() => Weight.ToString(CultureInfo.InvariantCulture) + " " + CssSerializer.SerializeString(Symbol);
}

/// <summary>One ranges descriptor: a closed range, or infinity.</summary>
public readonly struct CssCounterRange
{
    public CssCounterRange(long lower, long upper)
    {
        Lower = lower;
        Upper = upper;
    }

    public long Lower { get; }
    public long Upper { get; }

    public bool Contains(long value) => value >= Lower && value <= Upper;

    /// <summary>
    /// long.MinValue and long.MaxValue stand for unbounded ends and print as "infinite".
    /// </summary>
    public override string ToString() =>
        (Lower == long.MinValue ? "infinite" : Lower.ToString(CultureInfo.InvariantCulture)) + " " +
        (Upper == long.MaxValue ? "infinite" : Upper.ToString(CultureInfo.InvariantCulture));
}

/// <summary>css-counter-styles-3: a counter style entity — its descriptors
/// and the algorithm that generates its representations.</summary>
public sealed class CssCounterStyle
{
    private static readonly string[] NoSymbols = global::System.Array.Empty<string>();
    private static readonly CssAdditiveSymbol[] NoAdditive = global::System.Array.Empty<CssAdditiveSymbol>();

    /// <summary>
    /// Null means no ranges descriptor, so InRange uses the system's auto range instead.
    /// </summary>
    internal CssCounterRange[]? RangeArray;
    internal CounterDescriptors Specified;
    internal ComplexAlgorithm? Complex;
    /// <summary>
    /// Longer symbolic or additive outputs return null, so callers fall back instead of building
    /// huge strings.
    /// </summary>
    internal const int MaxSymbolicRepetitions = 60;
    internal const int MaxRepresentationLength = 1000;

    internal CssCounterStyle(string name) => Name = name;

    /// <summary>§2.1 custom ident, case preserved.</summary>
    public string Name { get; }

    /// <summary>§4 the extended style name, or <see langword="null"/>.</summary>
    public string? Extends { get; internal set; }
    public CssCounterSystem System { get; internal set; } = CssCounterSystem.Symbolic;
    public IReadOnlyList<string> Symbols => SymbolArray;
    public IReadOnlyList<CssAdditiveSymbol> AdditiveSymbols => AdditiveArray;
    public int FirstSymbolValue { get; internal set; } = 1;
    public string NegativePrefix { get; internal set; } = "-";
    public string NegativeSuffix { get; internal set; } = string.Empty;
    public string Prefix { get; internal set; } = string.Empty;
    public string Suffix { get; internal set; } = ". ";     // §3.1 initial value
    public IReadOnlyList<CssCounterRange>? Range => RangeArray;
    public int PadLength { get; internal set; }
    public string PadSymbol { get; internal set; } = string.Empty;
    public string Fallback { get; internal set; } = "decimal";
    public string SpeakAs { get; internal set; } = "auto";

    internal string[] SymbolArray = NoSymbols;
    internal CssAdditiveSymbol[] AdditiveArray = NoAdditive;

    /// <summary>Whether the system represents negative values with the
    /// <c>negative</c> descriptor's sign.</summary>
    public bool UsesNegativeSign => System is CssCounterSystem.Symbolic or
        CssCounterSystem.Alphabetic or CssCounterSystem.Numeric or CssCounterSystem.Additive;

    /// <summary>§3.3: whether this style can generate <paramref name="value"/>
    /// without falling back — it is in its ranges, or, without ranges, in
    /// the system's auto range.</summary>
    public bool InRange(int value)
    {
        // Explicit ranges replace the auto range entirely. An empty array makes every value out of
        // range.
        var ranges = RangeArray;
        if (ranges != null)
        {
            foreach (var range in ranges)
                if (range.Contains(value)) return true;
            return false;
        }
        switch (System)
        {
            case CssCounterSystem.Symbolic:
            case CssCounterSystem.Alphabetic:
                return value >= 1;
            case CssCounterSystem.Additive:
            {
                var complex = Complex;
                // Additive styles without a complex algorithm accept 0 and up.
                return complex != null ? value >= complex.AutoLower && value <= complex.AutoUpper : value >= 0;
            }
            default:
                return true;   // cyclic, numeric, fixed: unbounded
        }
    }

    /// <summary>
    /// Arrays and Complex are assigned by reference, so the clone shares them with the original.
    /// Extends and Specified are not copied.
    /// </summary>
    internal CssCounterStyle CloneAs(string name) => new CssCounterStyle(name)
    {
        System = System, FirstSymbolValue = FirstSymbolValue, SymbolArray = SymbolArray,
        AdditiveArray = AdditiveArray, NegativePrefix = NegativePrefix, NegativeSuffix = NegativeSuffix,
        Prefix = Prefix, Suffix = Suffix, RangeArray = RangeArray, PadLength = PadLength,
        PadSymbol = PadSymbol, Fallback = Fallback, SpeakAs = SpeakAs, Complex = Complex,
    };

    // ============================================== generation behaviour

    /// <summary>The generated numeric representation of <paramref name="value"/>
    /// per this style's algorithm, or <see langword="null"/> when the algorithm
    /// cannot represent that value (callers fall back).</summary>
    internal string? Algorithm(long value)
    {
        var complex = Complex;
        // Complex algorithms ignore SymbolArray and the system switch.
        if (complex != null) return complex.Represent(value);

        var symbols = SymbolArray;
        int n = symbols.Length;
        switch (System)
        {
            case CssCounterSystem.Cyclic:
            {
                if (n == 0) return null;
                // C# % keeps the dividend's sign, so adding n keeps the index non-negative. With n
                // = 3, value 0 gives index 2 and value 4 gives index 0.
                long index = ((value - 1) % n + n) % n;
                return symbols[index];
            }
            case CssCounterSystem.Fixed:
            {
                // e.g. FirstSymbolValue 1 with 3 symbols covers values 1 to 3 only.
                long index = value - FirstSymbolValue;
                if (index < 0 || index >= n) return null;
                return symbols[index];
            }
            case CssCounterSystem.Symbolic:
            {
                if (n == 0 || value < 1) return null;
                // reps = ceil(value / n). With n = 3, value 7 gives the first symbol three times.
                long reps = (value + n - 1) / n;
                if (reps > MaxSymbolicRepetitions) return null;
                string symbol = symbols[(value - 1) % n];
                var sb = new global::System.Text.StringBuilder((int)(reps * symbol.Length));
                for (long i = 0; i < reps; i++) sb.Append(symbol);
                return sb.ToString();
            }
            case CssCounterSystem.Alphabetic:
            {
                // Bijective base n: the decrement before each digit removes a zero digit. With n =
                // 26, value 27 gives symbols[0] twice.
                if (n < 2 || value < 1) return null;
                var digits = new List<string>();
                long v = value;
                while (v > 0)
                {
                    v--;
                    digits.Add(symbols[v % n]);
                    v /= n;
                }
                digits.Reverse();
                return string.Concat(digits);
            }
            case CssCounterSystem.Numeric:
            {
                if (n < 2) return null;
                // Zero is the first symbol on its own, since the loop below writes nothing for it.
                if (value == 0) return symbols[0];
                var digits = new List<string>();
                long v = value;
                while (v > 0)
                {
                    // Plain base n, least significant digit first, then reversed. With 10 symbols,
                    // 305 gives symbols 3, 0, 5.
                    digits.Add(symbols[v % n]);
                    v /= n;
                }
                digits.Reverse();
                return string.Concat(digits);
            }
            case CssCounterSystem.Additive:
            {
                // greedy: use the most repeats of the first (largest)
                // weight in the value, then the remainder, etc.; zero is
                // the symbol of weight 0, or impossible
                var weights = AdditiveArray;
                if (weights.Length == 0) return null;
                if (value == 0)
                {
                    foreach (var w in weights)
                        if (w.Weight == 0) return w.Symbol;
                    return null;
                }
                var sb = new global::System.Text.StringBuilder();
                long remaining = value;
                foreach (var w in weights)
                {
                    // Weights are taken in array order, so the greedy result depends on them being
                    // listed largest first.
                    if (w.Weight == 0 || w.Weight > remaining) continue;
                    long reps = remaining / w.Weight;
                    // Checked before appending, so the builder never grows past the cap.
                    if (reps * w.Symbol.Length + sb.Length > MaxRepresentationLength) return null;
                    for (long i = 0; i < reps; i++) sb.Append(w.Symbol);
                    remaining -= reps * w.Weight;
                    if (remaining == 0) return sb.ToString();
                }
                return null;   // not representable: callers fall back
            }
            default:
                return null;
        }
    }

    public override string ToString() => "@counter-style " + Name;
}

/// <summary>§6 additive-complex behaviours: the Ethiopic conventional
/// system and the CJK longhand arithmetic, with their <c>auto</c> ranges.</summary>
internal sealed class ComplexAlgorithm
{
    /// <summary>
    /// A single shared instance. Ethiopic needs no digit or marker tables.
    /// </summary>
    public static readonly ComplexAlgorithm Ethiopic = new ComplexAlgorithm(true, null, null, false, false);

    private readonly string? _digits;
    private readonly string? _markers;
    private readonly bool _informal;
    private readonly bool _keepZero;

    private ComplexAlgorithm(bool ethiopic, string? digits, string? markers, bool informal, bool keepZero)
    {
        IsEthiopic = ethiopic;
        _digits = digits;
        _markers = markers;
        _informal = informal;
        _keepZero = keepZero;
        if (ethiopic)
        {
            AutoLower = 1;                 // the conventional system starts at 1
            AutoUpper = long.MaxValue;
        }
        else
        {
            // CJK longhand's auto range is -9999 to 9999.
            AutoLower = -9999;
            AutoUpper = 9999;
        }
    }

    public bool IsEthiopic { get; }
    public long AutoLower { get; }
    public long AutoUpper { get; }

    /// <summary>
    /// The chinese flag becomes keepZero.
    /// </summary>
    public static ComplexAlgorithm Cjk(string digits, string markers, bool informal, bool chinese)
        => new ComplexAlgorithm(false, digits, markers, informal, chinese);

    public string? Represent(long value) => IsEthiopic ? EthiopicNumeric(value) : CjkLonghand(value);

    // ------------------------------------------------- CJK longhand

    private string? CjkLonghand(long value)
    {
        if (value < 0 || value > 9999) return null;
        string digits = _digits!;
        // Zero is the zero digit alone. Otherwise zero digits are only written as gaps.
        if (value == 0) return digits[0].ToString();
        var sb = new System.Text.StringBuilder();
        int v = (int)value;
        bool zeroGap = false;
        for (int pos = 3; pos >= 0; pos--)   // thousands, hundreds, tens, units
        {
            int power = pos == 3 ? 1000 : pos == 2 ? 100 : pos == 1 ? 10 : 1;
            // e.g. 305 yields the digits 3, 0, 0, 5 from thousands down.
            int digit = (v / power) % 10;
            if (digit == 0)
            {
                // a zero is written only between non-zero digits, and only
                // where the style keeps zeros
                if (sb.Length > 0 && _keepZero) zeroGap = true;
                continue;
            }
            if (zeroGap) { sb.Append(digits[0]); zeroGap = false; }
            // Informal styles drop the 1 before the tens marker only for 10–19. So 12 starts with
            // the tens marker, while 112 keeps the 1.
            if (!(pos == 1 && digit == 1 && _informal && value < 20))
                sb.Append(digits[digit]);
            // markers[0] is tens, [1] hundreds, [2] thousands.
            if (pos > 0) sb.Append(_markers![pos - 1]);
        }
        return sb.ToString();
    }

    // ------------------------------------------- Ethiopic numeric

    /// <summary>Ethiopic numeric representation (css-counter-styles-3 §6.1):
    /// the value is split into groups of two digits; odd groups are followed
    /// by ፻, even groups above the lowest by ፼.</summary>
    private static string? EthiopicNumeric(long value)
    {
        if (value < 1) return null;
        // Handled apart because the rule below would omit the lone 1 and leave nothing.
        if (value == 1) return "\u1369";   // ፩
        var pairs = new List<int>();
        // Pairs are stored least significant first, e.g. 12345 gives [45, 23, 1].
        for (long v = value; v > 0; v /= 100) pairs.Add((int)(v % 100));
        var sb = new System.Text.StringBuilder();
        for (int i = pairs.Count - 1; i >= 0; i--)
        {
            int pair = pairs[i];
            bool highest = i == pairs.Count - 1;
            bool oddGroup = (i & 1) == 1;
            // e.g. 100 gives pairs [0, 1]. The top 1 is omitted, leaving only ፻.
            if (pair != 0 && !(pair == 1 && (highest || oddGroup)))
            {
                // 1 is omitted in the most significant group and wherever a
                // hundreds marker follows (conventional ፻ rather than ፩፻)
                int tens = pair / 10, units = pair % 10;
                // Tens digit t is code point 0x1371 + t and units u is 0x1368 + u. So units 1 is
                // 0x1369, the ፩ above.
                if (tens > 0) sb.Append((char)(0x1371 + tens));
                if (units > 0) sb.Append((char)(0x1368 + units));
            }
            // Odd groups get ፻ only when non-zero. Even groups above the lowest always get ፼, so
            // 10000 (pairs [0, 0, 1]) is ፼ alone.
            if (oddGroup)
            {
                if (pair != 0) sb.Append('\u137B');   // ፻
            }
            else if (i > 0)
            {
                sb.Append('\u137C');                  // ፼
            }
        }
        return sb.ToString();
    }
}
