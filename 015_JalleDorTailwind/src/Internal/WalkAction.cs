/*
 * Describes what a tree-walk callback asks the walker to do next: go on, skip a node's children,
 * stop, or put other nodes in its place and then go on, skip or stop. A single byte tag selects
 * among the six cases, and a list holds the replacement nodes for the three replace cases. The
 * TryGetValue overloads, chosen by out type, let Walker test each case in turn.
 */
using System.Collections.Generic;

namespace JalleDor.Tailwind.Internal;

[System.Runtime.CompilerServices.Union]
internal readonly struct WalkAction<T>
{
    /// <summary>
    /// Continue must stay 0 so that the default struct, which the Continue property returns, means
    /// go on.
    /// </summary>
    private const byte TagContinue = 0;
    private const byte TagSkip = 1;
    private const byte TagStop = 2;
    private const byte TagReplace = 3;
    private const byte TagReplaceSkip = 4;
    private const byte TagReplaceStop = 5;

    private readonly byte _tag;
    private readonly List<T>? _nodes;

    public WalkAction(WalkContinue _) => _tag = TagContinue;
    public WalkAction(WalkSkip _) => _tag = TagSkip;
    public WalkAction(WalkStop _) => _tag = TagStop;
    public WalkAction(WalkReplace<T> r) { _tag = TagReplace; _nodes = r.Nodes; }
    public WalkAction(WalkReplaceSkip<T> r) { _tag = TagReplaceSkip; _nodes = r.Nodes; }
    public WalkAction(WalkReplaceStop<T> r) { _tag = TagReplaceStop; _nodes = r.Nodes; }

    public bool HasValue => true;

    /// <summary>
    /// Boxes the case as its marker record; each replace case gets a fresh record wrapping the same
    /// list.
    /// </summary>
    public object? Value => _tag switch
    {
        TagContinue => default(WalkContinue),
        TagSkip => default(WalkSkip),
        TagStop => default(WalkStop),
        TagReplace => new WalkReplace<T>(_nodes!),
        TagReplaceSkip => new WalkReplaceSkip<T>(_nodes!),
        TagReplaceStop => new WalkReplaceStop<T>(_nodes!),
        _ => null
    };

    public bool TryGetValue(out WalkContinue value)
    {
        value = default;
        return _tag == TagContinue;
    }

    public bool TryGetValue(out WalkSkip value)
    {
        value = default;
        return _tag == TagSkip;
    }

    public bool TryGetValue(out WalkStop value)
    {
        value = default;
        return _tag == TagStop;
    }

    /// <summary>
    /// The replace cases hand back a record holding the stored list reference itself, so Walker
    /// splices exactly the nodes the callback supplied.
    /// </summary>
    public bool TryGetValue(out WalkReplace<T> value)
    {
        if (_tag == TagReplace)
        {
            value = new WalkReplace<T>(_nodes!);
            return true;
        }
        value = default;
        return false;
    }

    public bool TryGetValue(out WalkReplaceSkip<T> value)
    {
        if (_tag == TagReplaceSkip)
        {
            value = new WalkReplaceSkip<T>(_nodes!);
            return true;
        }
        value = default;
        return false;
    }

    public bool TryGetValue(out WalkReplaceStop<T> value)
    {
        if (_tag == TagReplaceStop)
        {
            value = new WalkReplaceStop<T>(_nodes!);
            return true;
        }
        value = default;
        return false;
    }

    public static WalkAction<T> Continue => default;
    public static WalkAction<T> Skip => new(default(WalkSkip));
    public static WalkAction<T> Stop => new(default(WalkStop));

    public static WalkAction<T> Replace(List<T> nodes) => new(new WalkReplace<T>(nodes));
    /// <summary>
    /// The single-node overloads wrap the node in a one-element list, so Replace(x) and
    /// Replace([x]) act the same.
    /// </summary>
    public static WalkAction<T> Replace(T node) => new(new WalkReplace<T>([node]));

    public static WalkAction<T> ReplaceSkip(List<T> nodes) => new(new WalkReplaceSkip<T>(nodes));
    public static WalkAction<T> ReplaceSkip(T node) => new(new WalkReplaceSkip<T>([node]));

    public static WalkAction<T> ReplaceStop(List<T> nodes) => new(new WalkReplaceStop<T>(nodes));
    public static WalkAction<T> ReplaceStop(T node) => new(new WalkReplaceStop<T>([node]));
}

/// <summary>
/// These are marker records: the three replace cases carry the nodes to splice in, and the other
/// three carry nothing.
/// </summary>
internal readonly record struct WalkReplace<T>(List<T> Nodes);
internal readonly record struct WalkReplaceSkip<T>(List<T> Nodes);
internal readonly record struct WalkReplaceStop<T>(List<T> Nodes);
internal readonly record struct WalkContinue;
internal readonly record struct WalkSkip;
internal readonly record struct WalkStop;
