namespace JalleDor.Controls;

/// <summary>A declaratively immutable source-backed tree item.</summary>
public sealed record TreeViewItem(object Key, string? Header, IReadOnlyList<TreeViewItem>? Children = null,
    bool IsEnabled = true, bool? HasChildren = null);
