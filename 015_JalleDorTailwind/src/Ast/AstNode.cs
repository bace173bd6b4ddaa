/*
 * Defines the tree the CSS compiler builds and rewrites: one mutable node class whose Kind decides
 * which fields matter, plus the metadata record that Context nodes carry. The factory methods give
 * each container kind its own child list. Clone copies whole subtrees. Walk hands Children to the
 * shared walker, so traversal enters containers and passes over leaves.
 */
using JalleDor.Tailwind.Internal;

namespace JalleDor.Tailwind.Ast;

// The compiler's node shapes. A node carries no parent pointer.
internal enum AstKind : byte { Rule, AtRule, Declaration, Comment, Context, AtRoot }

/// <summary>
/// Metadata a Context node applies to the nodes it wraps. Every field is a value or an immutable
/// string, so MemberwiseClone in Clone gives a full independent copy.
/// </summary>
internal sealed class AstContext
{
    public bool Reference;
    public bool Theme;
    public bool Keyframes;
    public bool SupportsColorMix;
    public string? Source;
    public string? Base;
    public string? SourceBase;

    public AstContext Clone() => (AstContext)MemberwiseClone();

    /// <summary>
    /// Returns a new context and leaves both inputs unchanged. Flags combine with OR, so merging
    /// only turns them on. Each string takes other's value when other has one, else keeps this
    /// one's.
    /// </summary>
    public AstContext Merge(AstContext other)
    {
        var copy = Clone();
        copy.Reference |= other.Reference;
        copy.Theme |= other.Theme;
        copy.Keyframes |= other.Keyframes;
        copy.SupportsColorMix |= other.SupportsColorMix;
        if (other.Source is not null) copy.Source = other.Source;
        if (other.Base is not null) copy.Base = other.Base;
        if (other.SourceBase is not null) copy.SourceBase = other.SourceBase;
        return copy;
    }
}

internal sealed class AstNode
{
    /// <summary>
    /// Declarations and comments made by the factories all point at this one shared empty list, so
    /// children must not be added to a leaf's Nodes.
    /// </summary>
    static readonly List<AstNode> s_empty = new(0);

    public AstKind Kind;

    // rule: the selector. at-rule: the name and the params.
    public string Selector = "";
    public string Name = "";
    public string Params = "";
    public string Property = "";
    public string? Value;
    public bool Important;

    public List<AstNode> Nodes = s_empty;

    // context: the metadata of the wrapped nodes.
    public AstContext? Context;

    /// <summary>
    /// Only these kinds own a real child list; Clone and Children rely on this to tell containers
    /// from leaves.
    /// </summary>
    public bool HasChildren => Kind is AstKind.Rule or AstKind.AtRule or AstKind.Context or AstKind.AtRoot;

    // Construction

    public static AstNode Rule(string selector, List<AstNode>? nodes = null)
        => new AstNode { Kind = AstKind.Rule, Selector = selector, Nodes = nodes ?? new List<AstNode>() };

    public static AstNode AtRule(string name, string @params = "", List<AstNode>? nodes = null)
        => new AstNode { Kind = AstKind.AtRule, Name = name, Params = @params, Nodes = nodes ?? new List<AstNode>() };

    // A selector starting with `@` is an at-rule.
    public static AstNode RuleOrAtRule(string selector, List<AstNode>? nodes = null)
    {
        if (selector.Length > 0 && selector[0] == '@') {
            return ParseAtRule(selector, nodes ?? new List<AstNode>());
        }
        return Rule(selector, nodes);
    }

    public static AstNode ParseAtRule(string buffer, List<AstNode> nodes)
    {
        string name = buffer;
        string @params = "";
        // The separator search starts at index 5, so the first five characters always stay in the
        // name. `@media (hover)` splits at index 6 into `@media` and `(hover)`. `@x y` has no
        // index 5 and stays whole as the name. The `@` is kept in the name.
        for (int i = 5; i < buffer.Length; i++) {
            char c = buffer[i];
            if (c == ' ' || c == '\t' || c == '(') {
                name = buffer.Substring(0, i);
                @params = buffer.Substring(i);
                break;
            }
        }
        return AtRule(name.Trim(), @params.Trim(), nodes);
    }

    public static AstNode Decl(string property, string value, bool important = false)
        => new AstNode { Kind = AstKind.Declaration, Property = property, Value = value, Important = important };

    public static AstNode Comment(string value)
        => new AstNode { Kind = AstKind.Comment, Value = value };

    public static AstNode CreateContext(AstContext context, List<AstNode> nodes)
        => new AstNode { Kind = AstKind.Context, Context = context, Nodes = nodes };

    public static AstNode AtRoot(List<AstNode> nodes)
        => new AstNode { Kind = AstKind.AtRoot, Nodes = nodes };

    // Deep clone.
    public AstNode Clone()
    {
        // MemberwiseClone copies references, so the child list and context are replaced with fresh
        // copies below; leaves keep the shared empty list.
        var copy = (AstNode)MemberwiseClone();
        if (HasChildren) {
            var nodes = new List<AstNode>(Nodes.Count);
            foreach (var child in Nodes) nodes.Add(child.Clone());
            copy.Nodes = nodes;
        }
        if (Context is not null) copy.Context = Context.Clone();
        return copy;
    }

    /// <summary>
    /// Overwrites this node in place, so every existing reference to it sees the new content; the
    /// child list and context are shared with other, not copied.
    /// </summary>
    public void AssignFrom(AstNode other)
    {
        Kind = other.Kind;
        Selector = other.Selector;
        Name = other.Name;
        Params = other.Params;
        Property = other.Property;
        Value = other.Value;
        Important = other.Important;
        Nodes = other.Nodes;
        Context = other.Context;
    }

    // Printing

    public override string ToString() => CssPrinter.Print(new List<AstNode> { this }, false);

    // The children of a node, or null for a leaf.
    public static List<AstNode>? Children(AstNode n) => n.HasChildren ? n.Nodes : null;

    /// <summary>
    /// Passes Children as the child accessor, so the walker only descends into container kinds.
    /// </summary>
    public static void Walk(List<AstNode> nodes, Func<AstNode, WalkContext<AstNode>, WalkAction<AstNode>> enter,
        Func<AstNode, WalkContext<AstNode>, WalkAction<AstNode>>? exit = null)
        => Walker.Walk(nodes, Children, enter, exit);

    // Appends a clone of each source node to the target.
    public static void CloneInto(List<AstNode> source, List<AstNode> target)
    {
        foreach (var n in source) target.Add(n.Clone());
    }

    public static List<AstNode> CloneList(List<AstNode> source)
    {
        var list = new List<AstNode>(source.Count);
        CloneInto(source, list);
        return list;
    }
}
