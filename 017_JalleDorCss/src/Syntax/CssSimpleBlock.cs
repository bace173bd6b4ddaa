/*
 * Block node for (), [] or {}. It serializes as its opening character, then its values through the
 * shared list writer, then the matching closer.
 */
using System.Text;

namespace JalleDor.Css.Syntax;

public sealed class CssSimpleBlock : CssComponentValue {
    internal CssSimpleBlock(char open, IReadOnlyList<CssComponentValue> values, SourceRange range, bool closed)
        : base(range) {
        Open = open;
        Values = values;
        IsClosed = closed;
    }

    public char Open { get; }

    /// <summary>
    /// Any opener other than '{' or '[' maps to ')', so the closer is derived from Open, not
    /// stored.
    /// </summary>
    public char Close => Open switch {
        '{' => '}',
        '[' => ']',
        _ => ')',
    };

    public IReadOnlyList<CssComponentValue> Values { get; }

    public bool IsClosed { get; }

    public override void WriteCss(StringBuilder sb) {
        sb.Append(Open);
        WriteList(sb, Values);
        sb.Append(Close);
    }
}
