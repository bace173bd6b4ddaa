using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>Shared read-only dock metadata inspection plus transparent stable grid-item wrapping.</summary>
internal static class PanelChild
{
	/// <summary>
	/// Only element nodes and controls carry attributes; every other node kind yields null.
	/// </summary>
	internal static object? Attribute(Node child, string name) => child is ElementNode element ? element.Attributes[name]
		: child is Control control ? control.Attributes?[name]
		: null;

	internal static Div Wrap(Node child, string style)
	{
		// The child keeps its own identity/reconciliation; the wrapper occupies the arranged grid rectangle.
		return new Div
		{
			Key = child.Key is { } key ? (child.GetType(), key) : null,
			Style = style,
			Children = { child },
			Attributes = { ["part"] = "item" },
		};
	}
}
