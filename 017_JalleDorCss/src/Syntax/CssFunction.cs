/*
 * Function node holding a name and its argument values. It serializes as the escaped name, '(',
 * the arguments under the same separator rules as any list, and ')'.
 */
using System.Text;

namespace JalleDor.Css.Syntax;

public sealed class CssFunction : CssComponentValue {
    internal CssFunction(string name, IReadOnlyList<CssComponentValue> arguments, SourceRange range, bool closed)
        : base(range) {
        Name = name;
        Arguments = arguments;
        IsClosed = closed;
    }

    public string Name { get; }

    public IReadOnlyList<CssComponentValue> Arguments { get; }

    public bool IsClosed { get; }

    public override void WriteCss(StringBuilder sb) {
        CssSerializer.WriteIdent(sb, Name);
        sb.Append('(');
        WriteList(sb, Arguments);
        sb.Append(')');
    }
}
