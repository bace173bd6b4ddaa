/*
 * Lays children out on a CSS grid in dock order. Each docked child takes a max-content track on
 * its side of a flexible middle track, and the optional last child fills what is left. Docks are
 * attached to nodes by SetDock in a weak side table, or read by GetDock from a data-dock
 * attribute. Build first counts docks per side to size the track lists. It then walks the
 * children, shrinking the free rectangle by one grid line for each docked child.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using JalleDor.Controls.Primitives;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>Arranges docked children on the shell grid; the final control may fill the remaining rectangle.</summary>
public sealed class DockPanel : Control
{
	/// <summary>
	/// Weak table, so attaching a dock does not keep a node alive. The value is a mutable box,
	/// which lets SetDock overwrite it in place.
	/// </summary>
	private static readonly ConditionalWeakTable<Node, DockValue> s_docks = new();

	/// <summary>Exact arranged-children collection. Dock values are layout configuration, not styling.</summary>
	public NodeList? Children { get; set; }
	/// <summary>Makes the final arranged control occupy the remaining rectangle.</summary>
	public bool LastChildFill { get; set; } = true;

	/// <summary>Associates a dock with an arranged child and returns that child.</summary>
	public static T SetDock<T>(T child, Dock dock) where T : Node
	{
		if (child is null) throw new ArgumentNullException(nameof(child));
		if ((byte)dock > 3) throw new ArgumentOutOfRangeException(nameof(dock));
		s_docks.GetValue(child, static _ => new DockValue()).Value = dock;
		return child;
	}
	/// <summary>Reads a preserved dock association, falling back to a string/value wrapper attribute.</summary>
	public static Dock GetDock(Node child)
	{
		if (child is null) throw new ArgumentNullException(nameof(child));
		if (s_docks.TryGetValue(child, out var value)) return value.Value;
		var attribute = PanelChild.Attribute(child, "data-dock");
		// Fallback order is a Dock value, then a case-insensitive name string. Each is accepted
		// only if its byte value is at most 3, and anything else gives Left.
		return attribute is Dock dock && (byte)dock <= 3 ? dock
			: attribute is string text && Enum.TryParse<Dock>(text, true, out var parsed) && (byte)parsed <= 3 ? parsed : Dock.Left;
	}

	protected override Node Build()
	{
		var root = new Div { Style = "display:grid;" };
		var children = Children;
		if (children is null || children.Count == 0) return Apply(root, "aw-dock-panel");
		// With LastChildFill the last child gets no dock entry and later spans whatever rectangle
		// is left.
		var docks = new Dock[LastChildFill ? children.Count - 1 : children.Count];
		int beforeCols = 0, beforeRows = 0, afterCols = 0, afterRows = 0;
		for (var i = 0; i < docks.Length; i++)
		{
			var dock = docks[i] = GetDock(children[i]);
			switch (dock)
			{
				case Dock.Left: beforeCols++; break;
				case Dock.Top: beforeRows++; break;
				case Dock.Right: afterCols++; break;
				case Dock.Bottom: afterRows++; break;
			}
		}
		root.Style = $"display:grid;grid-template-columns:{Tracks(beforeCols, afterCols)};grid-template-rows:{Tracks(beforeRows, afterRows)};";
		int left = 1, top = 1, right = beforeCols + afterCols + 2, bottom = beforeRows + afterRows + 2;
		for (var i = 0; i < children.Count; i++)
		{
			int columnStart = left, columnEnd = right, rowStart = top, rowEnd = bottom;
			if (i < docks.Length)
			{
				switch (docks[i]) { case Dock.Left: columnEnd = ++left; break; case Dock.Top: rowEnd = ++top; break; case Dock.Right: columnStart = --right; break; case Dock.Bottom: rowStart = --bottom; break; }
			}
			// Invariant formatting keeps the grid numbers independent of culture. Minimum sizes of
			// 0 let an item shrink inside the minmax(0,1fr) track.
			var style = FormattableString.Invariant($"display:grid;min-width:0;min-height:0;grid-column:{columnStart}/{columnEnd};grid-row:{rowStart}/{rowEnd};");
			root.Children.Add(PanelChild.Wrap(children[i], style));
		}
		return Apply(root, "aw-dock-panel");
	}

	private static string Tracks(int before, int after)
	{
		var builder = new StringBuilder();
		for (var i = 0; i < before; i++) builder.Append("max-content ");
		builder.Append("minmax(0,1fr)");
		for (var i = 0; i < after; i++) builder.Append(" max-content");
		return builder.ToString();
	}

	/// <inheritdoc />
	protected override bool PropsEqual(Component other) => other is DockPanel panel && base.PropsEqual(other)
		&& EqualityComparer<NodeList>.Default.Equals(Children, panel.Children) && EqualityComparer<bool>.Default.Equals(LastChildFill, panel.LastChildFill);
	/// <inheritdoc />
	protected override void AdoptProps(Component other) { base.AdoptProps(other); var panel = (DockPanel)other; Children = panel.Children; LastChildFill = panel.LastChildFill; }

	private sealed class DockValue { internal Dock Value; }
}
