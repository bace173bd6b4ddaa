using JalleDor.Css.Media;
using JalleDor.Css.Selectors;
using JalleDor.Css.Syntax;
using JalleDor.Css.Values;

namespace JalleDor.Css.Cascade;

/// <summary>
/// A node of the cascade-layer tree: declared and used cascade-layer
/// <i>names</i> are registered, along with tree position and
/// normal-ordering precedence.
/// </summary>
internal sealed class LayerNode
{
	/// <summary>Children keyed by name, for named children.</summary>
	public Dictionary<string, LayerNode>? Named;

	/// <summary>
	/// Document-order position among siblings — the order children were
	/// opened. Cascade-5 requires registering layers "in appearance order in
	/// the document".
	/// </summary>
	public readonly List<LayerNode> Children = new List<LayerNode>();

	/// <summary>Normal-ordering rank. Assigned by <see cref="AssignRanks"/>.</summary>
	public int Rank;

	private string? _displayName;

	public LayerNode(string? segment, LayerNode? parent)
	{
		Segment = segment;
		Parent = parent;
	}

	/// <summary>This node's dotted-name segment; null for the root and for anonymous layers.</summary>
	public string? Segment { get; }

	public LayerNode? Parent { get; }

	public bool IsRoot => Parent is null;

	/// <summary>The descendant named by a dotted name, creating each missing segment in appearance order.</summary>
	public LayerNode GetOrCreate(string dottedName)
	{
		LayerNode node = this;
		int index = 0;
		// The bound is <= so the last segment is also read. For "a.b" this reads "a" (dot 1), then
		// "b" (dot 3, the length), then index 4 ends the loop. An empty name, or "a..b", yields an
		// empty-string segment.
		while (index <= dottedName.Length)
		{
			int dot = dottedName.IndexOf('.', index);
			if (dot < 0)
				dot = dottedName.Length;
			string segment = dottedName.Substring(index, dot - index);
			node = node.Child(segment);
			index = dot + 1;
		}

		return node;
	}

	private LayerNode Child(string part)
	{
		// Layer names are compared case-sensitively.
		Named ??= new Dictionary<string, LayerNode>(StringComparer.Ordinal);
		if (!Named.TryGetValue(part, out LayerNode? existing))
		{
			existing = new LayerNode(part, this);
			Named.Add(part, existing);
			// Only first appearance adds to Children, so reopening an existing name keeps its
			// original position.
			Children.Add(existing);
		}

		return existing;
	}

	/// <summary>
	/// An anonymous child, registered among the children in appearance order.
	/// </summary>
	public LayerNode CreateAnonymous()
	{
		LayerNode node = new LayerNode(segment: null, parent: this)
		{
			IsAnonymous = true
		};
		// Anonymous nodes are not put in Named, so each call creates a distinct layer.
		Children.Add(node);
		return node;
	}

	/// <summary>
	/// Whether this layer was created without a name.
	/// </summary>
	public bool IsAnonymous { get; private set; }

	/// <summary>
	/// A node whose parent is this one but which is not registered among its
	/// children; anonymous when <paramref name="name"/> is null.
	/// </summary>
	public LayerNode CreateDetached(string? name)
		=> new LayerNode(name, parent: this) { IsAnonymous = name == null };

	/// <summary>
	/// The layer's dotted name, joined from the original segment text;
	/// empty for the root.
	/// </summary>
	public string DisplayName
	{
		get
		{
			// Cached on first use; segments and parents never change after construction.
			if (_displayName is not null)
				return _displayName;

			if (IsRoot)
				return _displayName = string.Empty;

			var segments = new List<string>();
			for (LayerNode? node = this; node is not null && !node.IsRoot; node = node.Parent)
				segments.Add(node.Segment ?? "<anonymous>");
			segments.Reverse();
			return _displayName = string.Join(".", segments);
		}
	}

	/// <summary>
	/// Assigns normal-ordering ranks by a post-order depth-first walk: each
	/// layer is ranked after all of its descendants, and siblings follow
	/// document order. Repeated calls rebuild the ranks.
	/// </summary>
	public void AssignRanks()
	{
		// Take a root with children A (which has child A1) and B: A1 gets 0, A 1, B 2 and root 3.
		// The root is always ranked last.
		int next = 0;
		var stack = new Stack<(LayerNode Node, int Index)>();
		stack.Push((this, 0));
		while (stack.Count > 0)
		{
			(LayerNode node, int index) = stack.Pop();
			if (index < node.Children.Count)
			{
				// The continuation is pushed before the child, so the child's subtree is finished
				// before the next sibling (LIFO order).
				stack.Push((node, index + 1));
				stack.Push((node.Children[index], 0));
				continue;
			}

			node.Rank = next++;
		}
	}
}
