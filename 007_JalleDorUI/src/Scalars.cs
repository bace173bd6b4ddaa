using System.Text;

namespace JalleDor.UI;

/// <summary>
/// <c>className</c> value (<c>ele.md</c> §3.7 — the classList role CSS
/// frameworks consume) as a zero-allocation readonly struct: one reference field, compared by
/// value. Stored in the CANONICAL one-space form at construction — <c>"  card  card\t"</c>
/// is stored as "card card", so equal class lists with different spacing diff equal.
/// Implicit <see cref="string"/> conversion keeps literal call sites working.
/// Hot per-frame consumers tokenize via <see cref="Split"/>. <b>Storage only</b>: this type is
/// not an emission or styling API.
/// </summary>
public readonly partial struct ClassValue : IEquatable<ClassValue> {
    /// <summary>Wraps the class text in canonical form; empty/whitespace → <see cref="IsEmpty"/>.</summary>
    public ClassValue(string? text) => _text = Normalize(text);
    /// <summary>Wraps text already known canonical (no scan) — for the join paths.</summary>
    private ClassValue(string normalized, bool alreadyCanonical) => _text = normalized;

    /// <summary>
    /// Null for both default and empty input, so default(ClassValue) equals new ClassValue("").
    /// </summary>
    private readonly string? _text;

    /// <summary>The wrapped text (empty when none was given).</summary>
    public string Text => _text ?? "";

    /// <summary>True when no class text was given.</summary>
    public bool IsEmpty => string.IsNullOrEmpty(_text);

    /// <summary>Implicit conversion from a plain string (the common literal call site).</summary>
    public static implicit operator ClassValue(string? text) => new(text);

    /// <summary>
    /// Appends <paramref name="text"/> normalized into <paramref name="buf"/> at
    /// <paramref name="pos"/>: whitespace runs collapse to single separators, no leading/trailing
    /// whitespace. Inputs are themselves canonical, so the separator state flows across
    /// the boundary — joining A and B never emits a doubled space.
    /// </summary>
    private static void AppendNormalized(Span<char> buf, ref int pos, string text) {
        // Starts pending when the buffer already holds text, so a join gets exactly one separating
        // space. Trailing whitespace leaves the flag unused, so no trailing space is written. The
        // buffer needs room for text.Length + 1 more chars.
        bool sepPending = pos > 0;
        foreach (char ch in text) {
            // Whitespace marks a separator only after something was written, so leading whitespace
            // emits nothing.
            if (IsWs(ch)) { sepPending = pos > 0; continue; }
            if (sepPending) { buf[pos++] = ' '; sepPending = false; }
            buf[pos++] = ch;
        }
    }

    /// <summary>
    /// Composes a classList from a base and conditional classes; truthy conditions append
    /// in order.
    /// </summary>
    public static ClassValue Cx(string baseClasses, params (string, bool)[] conditional) =>
        Cx(baseClasses, conditional.AsSpan());

    /// <summary>
    /// Composes a classList from conditional classes supplied as a span, with no base.
    /// </summary>
    public static ClassValue Cx(params ReadOnlySpan<(string, bool)> conditional) =>
        Cx(baseClasses: null, conditional);

    /// <summary>
    /// Composes a classList from conditional classes supplied as an array, with no base.
    /// </summary>
    public static ClassValue Cx(params (string, bool)[] conditional) =>
        Cx(null, conditional.AsSpan());

    /// <summary>
    /// The core of the Cx overloads: the base classes, then each class whose condition holds,
    /// joined in canonical form in one buffer. Nothing selected gives the empty value.
    /// </summary>
    private static ClassValue Cx(string? baseClasses, ReadOnlySpan<(string, bool)> conditional) {
        int cap = baseClasses is null ? 0 : baseClasses.Length + 1;
        foreach (var (cls, on) in conditional) if (on && cls is not null) cap += cls.Length + 1;
        if (cap == 0) return default;
        Span<char> buf = cap <= 256 ? stackalloc char[cap] : new char[cap];
        int pos = 0;
        if (baseClasses is not null) AppendNormalized(buf, ref pos, baseClasses);
        foreach (var (cls, on) in conditional) if (on && cls is not null) AppendNormalized(buf, ref pos, cls);
        return pos == 0 ? default : new ClassValue(new string(buf[..pos]), alreadyCanonical: true);
    }

    /// <summary>
    /// Splits the canonical form into its class names (deduplicated, first occurrence order).
    /// </summary>
    internal string[] Split() {
        string? t = _text;
        if (string.IsNullOrEmpty(t)) return [];
        // Canonical text has single interior spaces and no edge spaces, so no empty tokens appear.
        string[] tokens = t.Split(' ');
        if (tokens.Length == 1) return tokens;
        // Dedupe compacts in place: w is the next write slot. For example, "a b a" becomes ["a",
        // "b"].
        int w = 0;
        // Same-order dedupe; long lists use an ordinal seen-set, short ones a bounded compare.
        if (tokens.Length > 16) {
            // Above 16 tokens a hash set replaces the quadratic compare.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < tokens.Length; ++i)
                if (seen.Add(tokens[i])) tokens[w++] = tokens[i];
        } else {
            for (int i = 0; i < tokens.Length; i++) {
                bool dup = false;
                for (int j = 0; j < w; j++)
                    if (string.Equals(tokens[j], tokens[i], StringComparison.Ordinal)) {
                        dup = true;
                        break;
                    }

                if (!dup) tokens[w++] = tokens[i];
            }
        }
        if (w != tokens.Length) Array.Resize(ref tokens, w);
        return tokens;
    }

    /// <summary>
    /// Canonical form: input that is already canonical is returned as is; otherwise a second
    /// pass builds the one-space form. Empty or all-whitespace input yields null.
    /// </summary>
    private static string? Normalize(string? text) {
        // Normalize collapses spacing but keeps duplicates, so "a a" and "a" are unequal values.
        // Only Split dedupes.
        if (string.IsNullOrEmpty(text)) return null;
        bool canonical = !IsWs(text[0]) && !IsWs(text[^1]);
        if (canonical) {
            for (int i = 0; i < text.Length; i++) {
                char ch = text[i];
                // Safe to read i + 1: the last char is known not to be whitespace, so whitespace
                // never sits at the end. Any non-space whitespace, or a space followed by
                // whitespace, forces a rebuild.
                if (IsWs(ch) && (ch != ' ' || IsWs(text[i + 1]))) {
                    canonical = false;
                    break;
                }
            }
        }
        // Already-canonical input is stored as the same string instance, with no allocation.
        if (canonical) return text;

        var sb = new StringBuilder(text.Length);
        bool sepPending = false;
        foreach (char ch in text) {
            if (IsWs(ch)) { sepPending = sb.Length > 0; continue; }
            if (sepPending) sb.Append(' ');
            sepPending = false;
            sb.Append(ch);
        }
        // All-whitespace input yields null, so the value reports IsEmpty.
        return sb.Length != 0 ? sb.ToString() : null;
    }

    private static bool IsWs(char c) => c is ' ' or '\t' or '\n' or '\r' or '\f';

    public bool Equals(ClassValue other) =>
        string.Equals(Text, other.Text, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is ClassValue v && Equals(v);
    public override int GetHashCode() =>
        StringComparer.Ordinal.GetHashCode(Text);

    public static bool operator ==(ClassValue a, ClassValue b) => a.Equals(b);
    public static bool operator !=(ClassValue a, ClassValue b) => !a.Equals(b);

    public override string ToString() => Text;
}

/// <summary>
/// <c>style</c> value — a CSS attribute-value list in the
/// engine's property vocabulary (<c>Div(style: "padding 8, color blue")</c>). String-backed
/// <c>readonly struct</c> like <see cref="ClassValue"/>.
/// </summary>
public readonly struct StyleValue : IEquatable<StyleValue> {

    /// <summary>
    /// Not normalized: "a  b" and "a b" are unequal values. Only the empty string folds to null,
    /// matching default.
    /// </summary>
    private readonly string? _text;

    /// <summary>Wraps the attribute text verbatim; empty → <see cref="IsEmpty"/>.</summary>
    public StyleValue(string? text) => _text = string.IsNullOrEmpty(text) ? null : text;

    /// <summary>The wrapped text (null when none was given).</summary>
    public string? Text => _text;

    /// <summary>True when no attribute text was given.</summary>
    public bool IsEmpty => _text is null;

    /// <summary>Implicit conversion from a plain string.</summary>
    public static implicit operator StyleValue(string? text) => new(text);

    public bool Equals(StyleValue other) =>
        string.Equals(_text, other._text, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is StyleValue v && Equals(v);
    public override int GetHashCode() => _text is null ? 0 :
        StringComparer.Ordinal.GetHashCode(_text);

    public static bool operator ==(StyleValue a, StyleValue b) => a.Equals(b);
    public static bool operator !=(StyleValue a, StyleValue b) => !a.Equals(b);

    public override string ToString() => _text ?? "";
}
