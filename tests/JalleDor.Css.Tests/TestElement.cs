/*
 * Implements StyleElement over an in-memory tree so selector and cascade tests run without a real
 * document. Children are linked to their parent as they are added, siblings are found by position
 * in the parent's list, and computed and inline styles are plain settable properties the tests
 * fill from the engine. ContainerSize lets a test decide whether an element answers container
 * queries and at what size.
 */
using JalleDor.Css;
using JalleDor.Css.Selectors;

namespace JalleDor.Css.Tests;

/// <summary>A minimal element tree for matching and cascading in tests.</summary>
internal sealed class TestElement : StyleElement
{
    private readonly List<TestElement> _children = new();
    private readonly Dictionary<string, string> _attributes = new();
    private TestElement? _parent;

    public TestElement(string tag, string? classes = null, params TestElement[] children)
    {
        Tag = tag;
        // Classes come from a space-separated string; null or repeated spaces yield no empty
        // entries.
        ClassList = new List<string>(classes?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>());
        foreach (var c in children) Add(c);
    }

    public TestElement Add(TestElement child)
    {
        // The parent link makes Parent and the sibling lookups work; returning this lets calls
        // chain.
        child._parent = this;
        _children.Add(child);
        return this;
    }

    public IReadOnlyList<TestElement> Children => _children;
    public ComputedStyle? Style { get; set; }
    public CssInlineStyle? Inline { get; set; }

    public override string Tag { get; }
    public override string? Id => GetAttribute("id");
    public override IReadOnlyList<string> Classes => ClassList;
    public List<string> ClassList { get; }
    public override string? GetAttribute(string name) => _attributes.TryGetValue(name, out var v) ? v : null;
    public override StyleElement? Parent => _parent;
    public override StyleElement? PreviousSibling => Sibling(-1);
    public override StyleElement? NextSibling => Sibling(1);
    /// <summary>
    /// States is always None, so state pseudo-classes never match in this tree.
    /// </summary>
    public override PseudoStates States => PseudoStates.None;
    /// <summary>
    /// Only child elements count, as this tree has no text nodes.
    /// </summary>
    public override bool IsEmpty => _children.Count == 0;
    public override StyleElement? FirstChild => _children.Count > 0 ? _children[0] : null;
    public override ComputedStyle? CurrentStyle => Style;
    public override CssInlineStyle? InlineStyle => Inline;
    public (float Width, float Height)? ContainerSize { get; set; }

    public override bool TryGetContainerSize(out float width, out float height)
    {
        (width, height) = ContainerSize ?? (0, 0);
        return ContainerSize is not null;
    }

    private StyleElement? Sibling(int step)
    {
        if (_parent is null) return null;
        // The element's own index is searched each time, so a step of -1 or 1 gives the previous
        // or next sibling, and null past either end.
        int i = _parent._children.IndexOf(this) + step;
        return i >= 0 && i < _parent._children.Count ? _parent._children[i] : null;
    }
}
