/*
 * Defines the data model the accessibility layer exposes for elements: flag sets for state,
 * actions and access-key modifiers, a live-region setting, read-only text snapshots, and the
 * AccessibilityNode tree. Each node is created with its id, element and owning AccessibilityTree,
 * gains children through AddChild, which also sets each child's Parent, and hands actions back to
 * that tree through Perform. Text details come from two snapshot classes: one built from a raw
 * value and selection range, the other copied from an InputElement.
 */
using System.Text;
using JalleDor.Foundation;
using JalleDor.Graphics;

namespace JalleDor.UI.Accessibility;

/// <summary>
/// Each state uses its own bit (0 to 13), so a node can report several at once, such as Checked |
/// Focused, which is 514; None is zero.
/// </summary>
[Flags]
public enum AccessibilityState
{
    None = 0,
    Disabled = 1 << 0,
    Checked = 1 << 1,
    Mixed = 1 << 2,
    Selected = 1 << 3,
    Expanded = 1 << 4,
    Pressed = 1 << 5,
    Invalid = 1 << 6,
    Busy = 1 << 7,
    Hidden = 1 << 8,
    Focused = 1 << 9,
    Required = 1 << 10,
    ReadOnly = 1 << 11,
    MultiSelectable = 1 << 12,
    LiveRegion = 1 << 13
}

/// <summary>
/// Actions use bits 0 to 8, so a node's Actions can list every action it supports in one value.
/// </summary>
[Flags]
public enum AccessibilityAction
{
    None = 0,
    Invoke = 1 << 0,
    Focus = 1 << 1,
    Toggle = 1 << 2,
    SetValue = 1 << 3,
    Increment = 1 << 4,
    Decrement = 1 << 5,
    ScrollIntoView = 1 << 6,
    Expand = 1 << 7,
    Collapse = 1 << 8
}

/// <summary>
/// Modifiers combine bitwise, so Ctrl | Shift is 6.
/// </summary>
[Flags]
public enum AccessKeyModifiers
{
    None = 0,
    Alt = 1 << 0,
    Ctrl = 1 << 1,
    Shift = 1 << 2,
    Meta = 1 << 3
}

/// <summary>
/// Not a flag set; default(AccessibilityLiveRegion) is Off.
/// </summary>
public enum AccessibilityLiveRegion
{
    Off,
    Polite,
    Assertive
}

public sealed class AccessibilityTextPatternInfo
{
    /// <summary>
    /// The raw selection is stored unchanged, but SelectedText uses a range clamped to the string.
    /// For "hello" with 3 and 10 the range is 3 to 5, giving "lo". For 4 and 1 the end is raised to
    /// the start, giving "". The value must not be null, because its Length is read.
    /// </summary>
    internal AccessibilityTextPatternInfo(string value, int selectionStart, int selectionEnd)
    {
        Value = value;
        SelectionStart = selectionStart;
        SelectionEnd = selectionEnd;
        int start = Math.Max(0, Math.Min(selectionStart, value.Length));
        int end = Math.Max(start, Math.Min(selectionEnd, value.Length));
        SelectedText = end > start ? value.Substring(start, end - start) : "";
    }
    public string Value { get; }
    /// <summary>
    /// Always true; this snapshot offers no way to edit text.
    /// </summary>
    public bool IsReadOnly => true;
    public int SelectionStart { get; }
    public int SelectionEnd { get; }
    public string SelectedText { get; }
    /// <summary>
    /// Compares the raw, unclamped values. With 7 and 9 on a five-character value it is true while
    /// SelectedText is "".
    /// </summary>
    public bool HasSelection => SelectionEnd > SelectionStart;
}

public sealed class AccessibilityTextInfo
{
    /// <summary>
    /// Every value is read once from the input here, so the object keeps what the input held at
    /// construction time.
    /// </summary>
    internal AccessibilityTextInfo(InputElement input)
    {
        Value = input.Value;
        SelectionStart = input.SelectionStart;
        SelectionEnd = input.SelectionEnd;
        SelectionAnchor = input.SelectionAnchor;
        SelectionFocus = input.SelectionFocus;
        SelectedText = input.SelectedText;
        IsComposing = input.IsComposing;
        CompositionText = input.CompositionText;
        CompositionStart = input.CompositionStart;
        CompositionSelectionStart = input.CompositionSelectionStart;
        CompositionSelectionEnd = input.CompositionSelectionEnd;
    }

    public string Value { get; }
    public int SelectionStart { get; }
    public int SelectionEnd { get; }
    public int SelectionAnchor { get; }
    public int SelectionFocus { get; }
    public string SelectedText { get; }
    public bool IsComposing { get; }
    public string CompositionText { get; }
    public int CompositionStart { get; }
    public int CompositionSelectionStart { get; }
    public int CompositionSelectionEnd { get; }
}

public sealed class AccessibilityNode
{
    /// <summary>
    /// Only AddChild appends here; outside code sees the list through the read-only Children
    /// property.
    /// </summary>
    private readonly List<AccessibilityNode> _children = new();

    internal AccessibilityNode(string id, Element element, AccessibilityTree tree)
    {
        Id = id;
        Element = element;
        Tree = tree;
    }

    public string Id { get; }
    public Element Element { get; }
    internal AccessibilityTree Tree { get; }
    public string Role { get; internal set; } = "";
    public string? Name { get; internal set; }
    public string? Description { get; internal set; }
    public string? Value { get; internal set; }
    public AccessibilityState State { get; internal set; }
    public AccessibilityAction Actions { get; internal set; }
    public Rect Bounds { get; internal set; }
    public AccessibilityNode? Parent { get; internal set; }
    public IReadOnlyList<AccessibilityNode> Children => _children;
    public AccessibilityLiveRegion LiveRegion { get; internal set; }
    public int? HeadingLevel { get; internal set; }
    public int? PosInSet { get; internal set; }
    public int? SetSize { get; internal set; }
    public bool IsStaticText { get; internal set; }
    public AccessibilityTextPatternInfo? TextPattern { get; internal set; }
    public string? AccessKey { get; internal set; }
    public AccessKeyModifiers AccessKeyModifiers { get; internal set; }
    public string? ActiveDescendant { get; internal set; }
    public string? HasPopup { get; internal set; }
    public string? Current { get; internal set; }
    public string? Orientation { get; internal set; }
    public int? Level { get; internal set; }
    public double? ValueMin { get; internal set; }
    public double? ValueMax { get; internal set; }
    public double? ValueStep { get; internal set; }
    public string? KeyShortcuts { get; internal set; }
    /// <summary>
    /// These three id lists start as empty arrays rather than null.
    /// </summary>
    public IReadOnlyList<string> LabelledBy { get; internal set; } = Array.Empty<string>();
    public IReadOnlyList<string> Controls { get; internal set; } = Array.Empty<string>();
    public IReadOnlyList<string> DescribedBy { get; internal set; } = Array.Empty<string>();
    public bool IsModal { get; internal set; }
    public bool? Expanded { get; internal set; }
    public bool? Pressed { get; internal set; }
    public bool? Selected { get; internal set; }
    public bool? Checked { get; internal set; }
    public bool? Busy { get; internal set; }
    public string? Invalid { get; internal set; }
    public bool Atomic { get; internal set; }
    public string? Relevant { get; internal set; }
    public AccessibilityTextInfo? Text { get; internal set; }

    /// <summary>
    /// Setting Parent together with the append keeps a child's Parent pointing at the node whose
    /// Children contain it.
    /// </summary>
    internal void AddChild(AccessibilityNode child)
    {
        child.Parent = this;
        _children.Add(child);
    }

    /// <summary>
    /// Passes this node and the optional value to the owning tree; the returned bool is whatever
    /// the tree's Perform reports.
    /// </summary>
    public bool Perform(AccessibilityAction action, string? value = null) => Tree.Perform(this, action, value);
    /// <summary>
    /// Produces the role, then the name in quotes if it is non-empty, then "#" and the id if it is
    /// non-empty. Role "button", name "OK" and id "7" give: button "OK" #7.
    /// </summary>
    public override string ToString()
    {
        StringBuilder builder = new(Role);
        if (!string.IsNullOrEmpty(Name)) builder.Append(" \"").Append(Name).Append('"');
        if (Id.Length > 0) builder.Append(" #").Append(Id);
        return builder.ToString();
    }
}
