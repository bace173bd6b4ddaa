/*
 * Leaf token of the component value tree. One class covers every token type, with fields that only
 * some types use, and WriteCss chooses per type how to print them through CssSerializer. The
 * internal factories build synthetic tokens with a default range and derive the number type from
 * the value. Describe gives a compact invariant-culture label of type and payload, apart from the
 * CSS text that ToString returns.
 */
using System.Globalization;
using System.Text;

namespace JalleDor.Css.Syntax;

/// <summary>Preserved input token. String/ident/URL/dimension text and the number type flag are
/// fixed at construction; traversal and serialization are side-effect free (reads, no caching).</summary>
public sealed class CssToken : CssComponentValue {
    /// <summary>
    /// One slot serves both Value and Unit. A Dimension token reads it as Unit and shows an empty
    /// Value; every other type does the reverse.
    /// </summary>
    private string _text; // also the at-rule name for AtKeyword

    internal CssToken(CssTokenType type, SourceRange range) : base(range) {
        Type = type;
        _text = string.Empty;
    }

    /// <summary>
    /// 3.0 is typed Integer, while 3.5 and 1e20 are typed Number, since only integral values below
    /// 1e15 count as integers.
    /// </summary>
    internal static CssToken CreateDimension(double value, string unit) => new CssToken(CssTokenType.Dimension, default) {
        Number = value,
        Unit = unit,
        NumberType = value == Math.Floor(value) && Math.Abs(value) < 1e15 ? CssNumberType.Integer : CssNumberType.Number,
    };

    internal static CssToken CreateNumber(double value) => new CssToken(CssTokenType.Number, default) {
        Number = value,
        NumberType = value == Math.Floor(value) && Math.Abs(value) < 1e15 ? CssNumberType.Integer : CssNumberType.Number,
    };

    /// <summary>
    /// Percentages are always Number-typed, so 50 serializes as "50.0%".
    /// </summary>
    internal static CssToken CreatePercentage(double value) => new CssToken(CssTokenType.Percentage, default) {
        Number = value,
        NumberType = CssNumberType.Number,
    };

    internal static CssToken CreateIdent(string value) => new CssToken(CssTokenType.Ident, default) { Value = value };

    internal static CssToken CreateString(string value) => new CssToken(CssTokenType.String, default) { Value = value };

    internal static CssToken CreateWhitespace() => new CssToken(CssTokenType.Whitespace, default);

    public CssTokenType Type { get; }

    public string Value {
        get => Type == CssTokenType.Dimension ? string.Empty : _text;
        internal set => _text = value;
    }

    public char Delim { get; internal set; }

    public double Number { get; internal set; }

    public CssNumberType NumberType { get; internal set; }

    public bool HasSign { get; internal set; }

    public string Unit {
        get => Type == CssTokenType.Dimension ? _text : string.Empty;
        internal set => _text = value;
    }

    public CssHashType HashType { get; internal set; }

    public bool IsDelim(char c) => Type == CssTokenType.Delim && Delim == c;

    /// <summary>ASCII-only case-insensitive comparison against a lowercase ASCII keyword.</summary>
    public bool IsIdent(string name) => Type == CssTokenType.Ident && CssSerializer.EqualsIgnoreAsciiCase(Value, name);

    public override void WriteCss(StringBuilder sb) {
        switch (Type) {
        case CssTokenType.Ident: CssSerializer.WriteIdent(sb, Value); break;
        case CssTokenType.Function: CssSerializer.WriteIdent(sb, Value); sb.Append('('); break;
        case CssTokenType.AtKeyword: sb.Append('@'); CssSerializer.WriteIdent(sb, Value); break;
        case CssTokenType.Hash:
            sb.Append('#');
            // Id hashes print with ident escaping, so a leading digit is escaped. Other hashes use
            // name escaping, which leaves "#12" unchanged.
            if (HashType == CssHashType.Id) {
                CssSerializer.WriteIdent(sb, Value);
            } else {
                CssSerializer.WriteName(sb, Value);
            }
            break;
        case CssTokenType.String: CssSerializer.WriteString(sb, Value); break;
        // Bad tokens print a fixed fragment instead of their text: just '"' for a bad string and
        // an empty "url()" for a bad URL.
        case CssTokenType.BadString: sb.Append('"'); break;
        // URL values are always re-quoted, so url(x) comes out as url("x").
        case CssTokenType.Url: sb.Append("url("); CssSerializer.WriteUrlBody(sb, Value); sb.Append(')'); break;
        case CssTokenType.BadUrl: sb.Append("url()"); break;
        case CssTokenType.Delim: sb.Append(Delim); break;
        case CssTokenType.Number: WriteNumber(sb); break;
        case CssTokenType.Percentage: WriteNumber(sb); sb.Append('%'); break;
        case CssTokenType.Dimension: WriteNumber(sb); CssSerializer.WriteUnit(sb, Unit); break;
        // Whitespace prints as one space whatever it held.
        case CssTokenType.Whitespace: sb.Append(' '); break;
        case CssTokenType.CDO: sb.Append("<!--"); break;
        case CssTokenType.CDC: sb.Append("-->"); break;
        case CssTokenType.Colon: sb.Append(':'); break;
        case CssTokenType.Semicolon: sb.Append(';'); break;
        case CssTokenType.Comma: sb.Append(','); break;
        case CssTokenType.LeftBracket: sb.Append('['); break;
        case CssTokenType.RightBracket: sb.Append(']'); break;
        case CssTokenType.LeftParen: sb.Append('('); break;
        case CssTokenType.RightParen: sb.Append(')'); break;
        case CssTokenType.LeftBrace: sb.Append('{'); break;
        case CssTokenType.RightBrace: sb.Append('}'); break;
        }
    }

    private void WriteNumber(StringBuilder sb) {
        // '+' is written only when a sign was present and the value is positive or +0. Negatives
        // and -0 get their '-' from the number formatter, so a sign is never doubled.
        if (HasSign && (Number > 0 || (Number == 0 && BitConverter.DoubleToInt64Bits(Number) >= 0))) {
            sb.Append('+');
        }
        CssSerializer.WriteNumber(sb, Number, NumberType);
    }

    public string Describe() {
        CultureInfo culture = CultureInfo.InvariantCulture;
        return Type switch {
            CssTokenType.Ident or CssTokenType.Function or CssTokenType.AtKeyword or CssTokenType.String or CssTokenType.Url => $"{Type}({Value})",
            CssTokenType.Hash => $"Hash({Value}, {HashType})",
            CssTokenType.Delim => $"Delim({Delim})",
            CssTokenType.Number => string.Format(culture, "Number({0}, {1})", Number, NumberType),
            CssTokenType.Percentage => string.Format(culture, "Percentage({0}, {1})", Number, NumberType),
            CssTokenType.Dimension => string.Format(culture, "Dimension({0} {1}, {2})", Number, Unit, NumberType),
            _ => Type.ToString(),
        };
    }
}
