/*
 * Base of the component value tree. Every node writes itself back to CSS text through WriteCss,
 * and ParseList builds a list of nodes from raw text. Lists are written by WriteList, which
 * functions and blocks also call for their children. Between adjacent tokens whose texts would
 * fuse into a different token when re-read, WriteList inserts an empty comment.
 */
using System.Text;
using JalleDor.Css;

namespace JalleDor.Css.Syntax;

/// <summary>A node of the generic CSS component value tree (css-syntax-3 §5.4.8).</summary>
public closed class CssComponentValue {
    protected CssComponentValue(SourceRange range) {
        Range = range;
    }

    /// <summary>Span in the original (pre-sanitization) text.</summary>
    public SourceRange Range { get; }

    /// <summary>
    /// Each subclass appends only its own text; separators between siblings are the list writer's
    /// job.
    /// </summary>
    public abstract void WriteCss(StringBuilder sb);

    public string ToCss() {
        var sb = new StringBuilder();
        WriteCss(sb);
        return sb.ToString();
    }

    public override string ToString() => ToCss();

    /// <summary>Tokenizes and consumes component values to end of input.</summary>
    public static IReadOnlyList<CssComponentValue> ParseList(string text, List<CssDiagnostic>? diagnostics = null) {
        // Null input throws instead of being parsed as an empty stylesheet fragment.
        if (text is null) {
            throw new ArgumentNullException(nameof(text));
        }
        // When no list is passed, diagnostics go into a fresh list that is not returned, so they
        // are discarded.
        var parser = new CssParser(new CssSourceText(text), diagnostics ?? new List<CssDiagnostic>());
        return parser.ConsumeAllComponentValues();
    }

    public static string ToCss(IReadOnlyList<CssComponentValue> values) {
        var sb = new StringBuilder();
        WriteList(sb, values);
        return sb.ToString();
    }

    internal static void WriteList(StringBuilder sb, IReadOnlyList<CssComponentValue> values) {
        CssComponentValue? previous = null;
        for (int i = 0; i < values.Count; i++) {
            CssComponentValue current = values[i];
            if (previous is CssToken left && NeedsSeparator(left, current)) {
                sb.Append("/**/");
            }
            current.WriteCss(sb);
            previous = current;
        }
    }

    /// <summary>css-syntax-3 §9.1.2 'need to insert a comment': a value ending with a code point
    /// that could merge with a following token when concatenated must be serialized to disambiguate
    /// (e.g. '<number> <ident>' vs '<dimension>').</summary>
    private static bool NeedsSeparator(CssToken left, CssComponentValue right) {
        CssTokenType rightType;
        char rightDelim = '\0';
        // Maps the right-hand node to the token type its text starts with. A function starts like
        // a Function token and a '(' block like LeftParen, while '[' and '{' blocks and any other
        // node never need a separator.
        switch (right) {
        case CssToken token: rightType = token.Type; rightDelim = token.Delim; break;
        case CssFunction: rightType = CssTokenType.Function; break;
        case CssSimpleBlock { Open: '(' }: rightType = CssTokenType.LeftParen; break;
        default: return false;
        }

        bool rightStartsIdentLike = rightType is CssTokenType.Ident or CssTokenType.Function or CssTokenType.Url
            or CssTokenType.BadUrl;
        bool rightStartsNumber = rightType is CssTokenType.Number or CssTokenType.Percentage or CssTokenType.Dimension;
        bool rightStartsWithDash = rightType == CssTokenType.Delim && rightDelim == '-';

        return left.Type switch {
            CssTokenType.Ident =>
                rightStartsIdentLike || rightStartsWithDash || rightStartsNumber ||
                rightType == CssTokenType.CDC || rightType == CssTokenType.LeftParen,
            CssTokenType.AtKeyword or CssTokenType.Hash or CssTokenType.Dimension =>
                rightStartsIdentLike || rightStartsWithDash || rightStartsNumber || rightType == CssTokenType.CDC,
            CssTokenType.Number =>
                rightStartsIdentLike || rightStartsNumber || rightType == CssTokenType.Delim && rightDelim == '%',
            CssTokenType.Delim => left.Delim switch {
                '#' or '-' => rightStartsIdentLike || rightStartsWithDash || rightStartsNumber,
                '@' => rightStartsIdentLike || rightStartsWithDash,
                '+' or '.' => rightStartsNumber,
                '/' => rightType == CssTokenType.Delim && rightDelim == '*',
                _ => false,
            },
            _ => false,
        };
    }
}
