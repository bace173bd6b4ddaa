/*
 * A parsed CSS value node that carries a kind, its text and optional children; ToString passes the
 * node as a one-element list to ValueParser.ToCss.
 */
namespace JalleDor.Tailwind.Internal;

internal sealed class ValueNode
{
	public ValueKind Kind;

	public string Value;

	/// <summary>
	/// The Word and Separator factories leave this null; only Function supplies a child list.
	/// </summary>
	public List<ValueNode>? Nodes;

	public ValueNode(ValueKind kind, string value, List<ValueNode>? nodes = null)
	{
		Kind = kind;
		Value = value;
		Nodes = nodes;
	}

	public static ValueNode Word(string value) => new(ValueKind.Word, value);

	public static ValueNode Function(string name, List<ValueNode> nodes) =>
		new(ValueKind.Function, name, nodes);

	public static ValueNode Separator(string value) => new(ValueKind.Separator, value);

	public override string ToString() => ValueParser.ToCss([this]);
}
