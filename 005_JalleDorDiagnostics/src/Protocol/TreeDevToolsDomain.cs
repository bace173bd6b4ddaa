/*
 * Serves the Tree inspection methods and keeps, per session and target, a mirror of which nodes
 * that session has been sent, so that host mutations become events only for sessions that can
 * place them. Read methods resolve the call's tree, check ids and build JSON through
 * InspectionProtocol. getDocument, requestChildren and pushNodePath expand nodes through
 * ExpandFrom, which records Expansion entries; these are applied to the mirror under _gate
 * afterwards, while the tree itself is read outside the lock. Host notifications are handed to the
 * target's RunOnUIThread. Structural changes emit childrenChanged or childMoved at once, while
 * attribute, text, pseudo-state and child-count changes accumulate in _pending until OnFrame sends
 * them.
 */
using System;
using System.Collections.Generic;
using JalleDor.Diagnostics.Inspection;
using JalleDor.Diagnostics.Json;
using JalleDor.Threading;

namespace JalleDor.Diagnostics.Protocol;

/// <summary>
/// The <c>Tree</c> domain: element inspection, in the DevTools mould.
///
/// <para>The model is that of CDP's <c>DOM</c> domain: nodes are transmitted
/// to a session one level at a time, each child carrying its own
/// <c>childCount</c>. A <i>mirror</i> per session records which parts of the
/// tree that session has been sent, and a mutation is an event only for the
/// sessions whose mirror holds the nodes it concerns.</para>
/// </summary>
public sealed class TreeDevToolsDomain : DevToolsDomain
{
    /// <summary>
    /// Registers under the domain name Tree with an empty category array.
    /// </summary>
    internal TreeDevToolsDomain()
        : base("Tree", Array.Empty<DiagnosticCategory>())
    {
    }

    protected override void RegisterMethods(DevToolsMethodTable methods)
    {
        // getDocument, requestChildren and pushNodePath read or write the calling session's
        // mirror, and only these three are registered with session: true; the other methods act on
        // the tree directly and leave every mirror untouched.
        InspectionProtocol.Add(methods, "getDocument", GetDocument, session: true);
        InspectionProtocol.Add(methods, "requestChildren", RequestChildren, session: true);
        InspectionProtocol.Add(methods, "pushNodePath", PushNodePath, session: true);
        InspectionProtocol.Add(methods, "describeNode", DescribeNode);
        InspectionProtocol.Add(methods, "querySelector", QuerySelector);
        InspectionProtocol.Add(methods, "querySelectorAll", QuerySelectorAll);
        InspectionProtocol.Add(methods, "getNodeAt", GetNodeAt);
        InspectionProtocol.Add(methods, "setAttribute", SetAttribute);
        InspectionProtocol.Add(methods, "removeAttribute", RemoveAttribute);
        InspectionProtocol.Add(methods, "setClasses", SetClasses);
        InspectionProtocol.Add(methods, "getOuterText", GetOuterText);
        InspectionProtocol.Add(methods, "search", Search);
        InspectionProtocol.Add(methods, "scrollIntoView", ScrollIntoView);
        InspectionProtocol.Add(methods, "focus", Focus);
    }

    /// <summary>
    /// Read from Agent on each access, so every limit used below (MaxTreeNodesPerResponse,
    /// MaxTreeDepthPerResponse, MaxNodeTextLength) follows the agent's current options.
    /// </summary>
    private DevToolsAgentOptions Options => Agent.Options;

    private static int GetDepth(DevToolsCallContext ctx, int defaultValue, bool allowZero)
    {
        // -1 is the sentinel for "the whole subtree"; anything below the
        // floor is not.
        long depth = ctx.GetOptionalInt64("depth") ?? defaultValue;
        // Example: with allowZero false, depth 0 or -2 throws, while 1 and -1 pass; a value above
        // int.MaxValue, such as 3000000000, throws rather than wrapping in the cast below. An
        // absent parameter falls back to defaultValue, which goes through the same check.
        if (depth == -1 || (depth >= (allowZero ? 0 : 1) && depth <= int.MaxValue))
        {
            return (int)depth;
        }
        throw DevToolsProtocolException.InvalidParams(
            allowZero
                ? "Parameter 'depth' must be -1 or a non-negative integer."
                : "Parameter 'depth' must be -1 or a positive integer.",
            new JsonObject { ["parameter"] = "depth" });
    }

    // --- document ------------------------------------------------------------

    /// <summary>
    /// The root node and <c>depth</c> levels of its subtree. This call
    /// replaces the session's mirror of the target with what it sends.
    ///
    /// A tree without a root is reported as an error.
    /// </summary>
    private JsonValue GetDocument(DevToolsCallContext ctx)
    {
        InspectableTree tree = InspectionProtocol.RequireTree(ctx);
        DevToolsTarget target = ctx.Target;
        int depth = GetDepth(ctx, 2, allowZero: true);

        // An id of 0 means no root here and is not passed to DescribeNode; a root id that does not
        // describe is reported the same way.
        long rootId = tree.RootId;
        InspectableNodeInfo? root = rootId == 0 ? null : tree.DescribeNode(rootId);
        if (root == null)
        {
            throw new DevToolsProtocolException(-32001,
                "The tree has no root.", new JsonObject { ["nodeId"] = rootId });
        }

        JsonObject result = InspectionProtocol.NodeJson(root!, Options.MaxNodeTextLength);
        var expansions = new List<Expansion>();
        // With depth 0 the root is sent alone, with no children field, and no expansion is
        // recorded, so the new mirror holds only the root, unexpanded.
        if (depth != 0)
        {
            // ExpandFrom returns null only when the root's children cannot be listed, and that is
            // reported as the root not being found.
            JsonArray? children = ExpandFrom(tree, rootId, depth, expansions);
            if (children == null)
            {
                throw InspectionProtocol.NodeNotFound(rootId);
            }
            result["children"] = children;
        }

        // The mirror is stored only while the session still has this domain enabled and the target
        // still belongs to this agent. A call that raced a disable or a target hand-over therefore
        // leaves no mirror behind.
        lock (_gate)
        {
            if (ctx.Session.IsDomainEnabled(this) && ReferenceEquals(target.Agent, Agent))
            {
                // A fresh mirror replaces any earlier one for this session and target, so nodes
                // sent by earlier calls stop being tracked. The root is attributed to parent 0,
                // the same value that ends the parent walk in PushNodePath.
                var mirror = new Mirror();
                mirror.Nodes[rootId] = new MirrorNode(parentId: 0);
                // Expansions are applied in the order ExpandFrom recorded them, parent before
                // child, because Mirror.Expand ignores a node that is not yet tracked.
                Apply(mirror, expansions);
                // The outer map is keyed by session and the inner one by target; the inner map is
                // created the first time a session stores a mirror.
                if (!_mirrors.TryGetValue(ctx.Session, out Dictionary<DevToolsTarget, Mirror>? perTarget))
                {
                    _mirrors[ctx.Session] = perTarget = new Dictionary<DevToolsTarget, Mirror>();
                }
                perTarget[target] = mirror;
            }
        }

        return new JsonObject { ["root"] = result };
    }

    /// <summary>
    /// The children of a node already sent to this session, down to
    /// <c>depth</c> levels.
    /// </summary>
    private JsonValue RequestChildren(DevToolsCallContext ctx)
    {
        InspectableTree tree = InspectionProtocol.RequireTree(ctx);
        long nodeId = ctx.GetInt64("nodeId");
        int depth = GetDepth(ctx, defaultValue: 1, allowZero: false);

        // The node must exist in the tree and also be tracked in the caller's mirror. The first
        // check gives NodeNotFound; the second gives the NotSent error, which points the client at
        // getDocument or pushNodePath.
        if (!tree.ContainsNode(nodeId))
        {
            throw InspectionProtocol.NodeNotFound(nodeId);
        }

        // The mirror check and the later Apply sit in separate lock sections because ExpandFrom
        // reads the tree without holding _gate.
        lock (_gate)
        {
            Mirror? mirror = GetMirror(ctx.Session, ctx.Target);
            if (mirror == null || !mirror.IsTracked(nodeId))
            {
                throw NotSent(nodeId);
            }
        }

        var expansions = new List<Expansion>();
        // With the default depth of 1 only the direct children are described; none of them gets a
        // children field, since level 1 is not below depth 1.
        JsonArray children = ExpandFrom(tree, nodeId, depth, expansions)
            ?? throw InspectionProtocol.NodeNotFound(nodeId);

        lock (_gate)
        {
            // The mirror is looked up again because getDocument, a disable or a document update
            // may have replaced or removed it while the lock was released. If it was replaced,
            // Expand skips any node the new mirror does not track.
            Mirror? mirror = GetMirror(ctx.Session, ctx.Target);
            if (mirror != null)
            {
                Apply(mirror, expansions);
            }
        }

        return new JsonObject { ["children"] = children };
    }

    /// <summary>
    /// Raised for a node that exists in the tree but is absent from the caller's mirror, so the
    /// client would have nowhere to put its children.
    /// </summary>
    private static DevToolsProtocolException NotSent(long nodeId)
        => DevToolsProtocolException.InvalidParams(
            $"Node {nodeId} has not been sent to this session; use Tree.getDocument / Tree.pushNodePath first.",
            new JsonObject { ["nodeId"] = nodeId });

    /// <summary>
    /// The path from the root to a node. Starting at the first ancestor whose
    /// next step down has not been sent to this session, each ancestor on
    /// the path is expanded one level, so that the node becomes known to the
    /// session. Returns the ids on the path and the expansions made.
    /// </summary>
    private JsonValue PushNodePath(DevToolsCallContext ctx)
    {
        InspectableTree tree = InspectionProtocol.RequireTree(ctx);
        DevToolsTarget target = ctx.Target;
        long nodeId = ctx.GetInt64("nodeId");

        // The chain is built upward through ParentId until 0. A parent that does not describe
        // fails the whole call with NodeNotFound for the requested node, not for that parent.
        InspectableNodeInfo node = tree.DescribeNode(nodeId)
            ?? throw InspectionProtocol.NodeNotFound(nodeId);
        var chain = new List<long> { nodeId };
        // chained holds every id already on the chain, so a parent loop reported by the host
        // throws instead of looping forever.
        var chained = new HashSet<long> { nodeId };
        for (long parentId = node.ParentId; parentId != 0;)
        {
            if (!chained.Add(parentId))
            {
                throw new InvalidOperationException("The inspectable tree reported a parent cycle.");
            }
            chain.Add(parentId);
            parentId = (tree.DescribeNode(parentId)
                ?? throw InspectionProtocol.NodeNotFound(nodeId)).ParentId;
        }
        // After the reversal chain[0] is the topmost ancestor and the last entry is the node
        // itself. Example: node N under B, under A, under root R gives [R, A, B, N].
        chain.Reverse();
        // A topmost ancestor other than RootId means the node sits in a detached subtree that
        // getDocument could never have sent.
        if (chain[0] != tree.RootId)
        {
            throw DevToolsProtocolException.InvalidParams(
                $"Node {nodeId} is not attached to the document.",
                new JsonObject { ["nodeId"] = nodeId });
        }

        int ancestor;
        var expansions = new List<Expansion>();
        JsonArray nodes;
        lock (_gate)
        {
            Mirror? mirror = GetMirror(ctx.Session, target);
            // Only the root has to be tracked here; every level below it is filled in by the
            // expansions that follow.
            if (mirror == null || !mirror.IsTracked(chain[0]))
            {
                throw DevToolsProtocolException.InvalidParams(
                    "The document has not been requested; call Tree.getDocument first.");
            }
            // Expansion starts at the first ancestor that is not expanded or
            // whose next node on the path has not been sent.
            ancestor = chain.Count - 1;
            // Example with [R, A, B, N]: R is expanded with A tracked, and A is expanded with B
            // tracked, but B is not expanded, so the loop stops at i = 2 and only B is expanded.
            // When every step is already present, ancestor stays at chain.Count - 1 and nothing is
            // expanded; asking for the root gives a one-entry chain and likewise no expansion.
            for (int i = 0; i < chain.Count - 1; i++)
            {
                if (!mirror.IsExpanded(chain[i]) || !mirror.IsTracked(chain[i + 1]))
                {
                    ancestor = i;
                    break;
                }
            }
        }

        nodes = new JsonArray();
        // From the first gap down, each ancestor is expanded one level outside the lock. Later
        // steps are re-expanded even if the mirror already had them.
        for (int i = ancestor; i < chain.Count - 1; i++)
        {
            // Expanding chain[i] one level normally describes chain[i + 1] among its children.
            // Applying these expansions in order therefore tracks each next step before its own
            // expansion is applied.
            JsonArray children = ExpandFrom(tree, chain[i], 1, expansions)
                ?? throw InspectionProtocol.NodeNotFound(chain[i]);
            nodes.Add(new JsonObject
            {
                ["parentId"] = chain[i],
                ["children"] = children,
            });
        }

        lock (_gate)
        {
            // Looked up again under the lock for the same reason as in RequestChildren.
            Mirror? mirror = GetMirror(ctx.Session, target);
            if (mirror != null)
            {
                Apply(mirror, expansions);
            }
        }

        // path lists every id from the root to the node, including steps the session already had;
        // children holds only the expansions this call made.
        var path = new JsonArray();
        foreach (long id in chain)
        {
            path.Add(id);
        }
        return new JsonObject
        {
            ["path"] = path,
            ["children"] = nodes,
        };
    }

    /// <summary>
    /// One node's <c>info</c> record, with nothing else &#8211; which makes it the
    /// call by which a client checks that a node still exists.
    ///
    /// This method transmits nothing to the session's mirror and records
    /// nothing in it.
    /// </summary>
    private JsonValue DescribeNode(DevToolsCallContext ctx)
    {
        InspectableTree tree = InspectionProtocol.RequireTree(ctx);
        long nodeId = ctx.GetInt64("nodeId");
        InspectableNodeInfo info = tree.DescribeNode(nodeId)
            ?? throw InspectionProtocol.NodeNotFound(nodeId);
        // Uses the same text limit as nodes sent in expansions.
        return new JsonObject { ["node"] = InspectionProtocol.NodeJson(info, Options.MaxNodeTextLength) };
    }

    private JsonValue QuerySelector(DevToolsCallContext ctx)
    {
        InspectableTree tree = InspectionProtocol.RequireTree(ctx);
        long nodeId = ctx.GetInt64("nodeId");
        string selector = ctx.GetString("selector");

        // An unknown starting node is an error. A selector that matches nothing returns 0 from the
        // tree, which is sent as an object without nodeId.
        if (!tree.ContainsNode(nodeId))
        {
            throw InspectionProtocol.NodeNotFound(nodeId);
        }
        long match = tree.QuerySelector(nodeId, selector);
        var result = new JsonObject();
        if (match != 0)
        {
            InspectionProtocol.ValidateId(match);
            result["nodeId"] = match;
        }
        return result;
    }

    private JsonValue QuerySelectorAll(DevToolsCallContext ctx)
    {
        InspectableTree tree = InspectionProtocol.RequireTree(ctx);
        long nodeId = ctx.GetInt64("nodeId");
        string selector = ctx.GetString("selector");

        if (!tree.ContainsNode(nodeId))
        {
            throw InspectionProtocol.NodeNotFound(nodeId);
        }
        var ids = new List<long>();
        tree.QuerySelectorAll(nodeId, selector, ids);

        // A negative MaxTreeNodesPerResponse counts as 0, which gives an empty list with truncated
        // set whenever anything matched. Example: with a cap of 500 and 620 matches, the first 500
        // ids in the tree's order are sent, along with truncated true.
        int cap = Math.Max(0, Options.MaxTreeNodesPerResponse);
        var result = new JsonArray();
        for (int i = 0; i < ids.Count && i < cap; i++)
        {
            InspectionProtocol.ValidateId(ids[i]);
            result.Add(ids[i]);
        }
        var response = new JsonObject { ["nodeIds"] = result };
        if (ids.Count > cap)
        {
            response["truncated"] = true;
        }
        return response;
    }

    private JsonValue GetNodeAt(DevToolsCallContext ctx)
    {
        InspectableTree tree = InspectionProtocol.RequireTree(ctx);
        double x = ctx.GetFiniteDouble("x");
        double y = ctx.GetFiniteDouble("y");
        bool ignorePointerEvents = ctx.GetBoolean("ignorePointerEvents", false);

        // The coordinates are checked as finite doubles and then narrowed to float for the Point.
        // A 0 from GetNodeAt means nothing was hit and gives an empty object.
        long nodeId = tree.GetNodeAt(new Point((float)x, (float)y), ignorePointerEvents);
        var result = new JsonObject();
        if (nodeId != 0)
        {
            InspectionProtocol.ValidateId(nodeId);
            result["nodeId"] = nodeId;
        }
        return result;
    }

    // --- changes -------------------------------------------------------------

    private static string GetAttributeName(DevToolsCallContext ctx)
    {
        // An empty attribute name is not a request the client can have meant.
        string name = ctx.GetString("name");
        if (name.Length == 0)
        {
            throw DevToolsProtocolException.InvalidParams(
                "Parameter 'name' must not be empty.",
                new JsonObject { ["parameter"] = "name" });
        }
        return name;
    }

    private JsonValue SetAttribute(DevToolsCallContext ctx)
    {
        InspectableTree tree = InspectionProtocol.RequireTree(ctx);
        long nodeId = ctx.GetInt64("nodeId");
        string name = GetAttributeName(ctx);
        string value = ctx.GetString("value");
        // False from the host is mapped to NodeNotFound; on success the call has no result
        // payload.
        if (!tree.SetAttribute(nodeId, name, value))
        {
            throw InspectionProtocol.NodeNotFound(nodeId);
        }
        return null!;
    }

    private JsonValue RemoveAttribute(DevToolsCallContext ctx)
    {
        InspectableTree tree = InspectionProtocol.RequireTree(ctx);
        long nodeId = ctx.GetInt64("nodeId");
        string name = GetAttributeName(ctx);
        // Removal is SetAttribute with a null value, so it shares the same host lookup and the
        // same failure mapping.
        if (!tree.SetAttribute(nodeId, name, null))
        {
            throw InspectionProtocol.NodeNotFound(nodeId);
        }
        return null!;
    }

    private JsonValue SetClasses(DevToolsCallContext ctx)
    {
        InspectableTree tree = InspectionProtocol.RequireTree(ctx);
        long nodeId = ctx.GetInt64("nodeId");
        IReadOnlyList<string> classes = ctx.GetStringArray("classes");
        // The class list is handed to the host whole; a false return is reported as a missing
        // node.
        if (!tree.SetClasses(nodeId, classes))
        {
            throw InspectionProtocol.NodeNotFound(nodeId);
        }
        return null!;
    }

    // --- search --------------------------------------------------------------

    /// <summary>
    /// A match per node, in document order. How each node matched is
    /// reported so a client can say why it is being highlighted.
    /// </summary>
    private JsonValue Search(DevToolsCallContext ctx)
    {
        InspectableTree tree = InspectionProtocol.RequireTree(ctx);
        string query = ctx.GetString("query");

        long rootId = tree.RootId;
        var results = new JsonArray();
        // An empty query, or a tree without a root, gives an empty results array and no truncated
        // flag.
        if (rootId == 0 || query.Length == 0)
        {
            return new JsonObject { ["results"] = results };
        }

        // Computed once, up front: which nodes a CSS selector matches.
        var selectorMatches = new HashSet<long>();
        // The query is first tried as a selector from the root. A FormatException from the tree
        // leaves selectorMatches empty, so a plain word such as a tag name still searches.
        try
        {
            var ids = new List<long>();
            tree.QuerySelectorAll(rootId, query, ids);
            foreach (long id in ids)
            {
                selectorMatches.Add(id);
            }
        }
        catch (FormatException)
        {
            // Not a selector; tag, id, class and text matching are still valid.
        }

        // CollectTextParents walks the whole tree once before the main walk, so the text test for
        // each node becomes a set lookup.
        var textParents = new HashSet<long>();
        CollectTextParents(tree, rootId, query, textParents);

        // Uses the same cap as querySelectorAll; a cap of 0 or less lets no result through.
        int cap = Math.Max(0, Options.MaxTreeNodesPerResponse);
        bool truncated = false;

        var visited = new HashSet<long>();
        var stack = new Stack<long>();
        stack.Push(rootId);
        var children = new List<long>();
        // Children are pushed in reverse so the first child is popped first, which gives a
        // pre-order walk in document order. visited guards against a child listed twice or a
        // cycle, and a node that does not describe is skipped together with its subtree.
        while (stack.Count > 0)
        {
            long id = stack.Pop();
            if (!visited.Add(id))
            {
                continue;
            }
            InspectableNodeInfo? info = tree.DescribeNode(id);
            if (info == null)
            {
                continue;
            }

            string? reason = MatchReason(info, query, selectorMatches, textParents);
            if (reason != null)
            {
                // The cap is checked only when another match turns up, so truncated means at least
                // one further match exists. A walk that runs out of nodes exactly at the cap
                // leaves it unset.
                if (results.Count >= cap)
                {
                    truncated = true;
                    break;
                }
                InspectionProtocol.ValidateId(info.Id);
                results.Add(new JsonObject
                {
                    ["nodeId"] = info.Id,
                    ["match"] = reason,
                });
            }

            children.Clear();
            if (tree.GetChildren(id, children))
            {
                for (int i = children.Count - 1; i >= 0; i--)
                {
                    stack.Push(children[i]);
                }
            }
        }

        var response = new JsonObject { ["results"] = results };
        if (truncated)
        {
            response["truncated"] = true;
        }
        return response;
    }

    private static string? MatchReason(InspectableNodeInfo info, string query,
        HashSet<long> selectorMatches, HashSet<long> textParents)
    {
        // Text nodes never match themselves; a text hit is reported on the parent through
        // textParents. The tests run in the order tag, id, class, text, selector, and the first
        // hit names the match. Example: a div found both by tag name and by the selector div
        // reports tag.
        if (info.Kind == InspectableNodeKind.Text)
        {
            return null;
        }
        // The tag comparison ignores case; the id and class comparisons below are exact and
        // ordinal.
        if (info.Tag != null && string.Equals(info.Tag, query, StringComparison.OrdinalIgnoreCase))
        {
            return "tag";
        }
        if (info.ElementId != null && string.Equals(info.ElementId, query, StringComparison.Ordinal))
        {
            return "id";
        }
        if (info.Classes != null)
        {
            foreach (string cls in info.Classes)
            {
                if (string.Equals(cls, query, StringComparison.Ordinal))
                {
                    return "class";
                }
            }
        }
        if (textParents.Contains(info.Id))
        {
            return "text";
        }
        if (selectorMatches.Contains(info.Id))
        {
            return "selector";
        }
        return null;
    }

    /// <summary>
    /// The parents of every text node whose own text contains the query.
    /// </summary>
    private static void CollectTextParents(InspectableTree tree, long rootId, string query,
        HashSet<long> textParents)
    {
        // Uses the same pre-order walk and visited guard as Search, so a repeated or cyclic child
        // is read once.
        var visited = new HashSet<long>();
        var stack = new Stack<long>();
        stack.Push(rootId);
        var children = new List<long>();
        while (stack.Count > 0)
        {
            long id = stack.Pop();
            if (!visited.Add(id))
            {
                continue;
            }
            InspectableNodeInfo? info = tree.DescribeNode(id);
            if (info == null)
            {
                continue;
            }
            // Only text nodes that have a parent count. The test is a case-insensitive substring,
            // so the query abc matches the text xABCy.
            if (info.Kind == InspectableNodeKind.Text
                && info.ParentId != 0
                && info.Text != null
                && info.Text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                textParents.Add(info.ParentId);
            }
            children.Clear();
            if (tree.GetChildren(id, children))
            {
                for (int i = children.Count - 1; i >= 0; i--)
                {
                    stack.Push(children[i]);
                }
            }
        }
    }

    private JsonValue ScrollIntoView(DevToolsCallContext ctx)
    {
        InspectableTree tree = InspectionProtocol.RequireTree(ctx);
        long nodeId = ctx.GetInt64("nodeId");
        // A false return is reported as NodeNotFound, the same mapping the change methods use.
        if (!tree.ScrollIntoView(nodeId))
        {
            throw InspectionProtocol.NodeNotFound(nodeId);
        }
        return null!;
    }

    /// <summary>
    /// Moves input focus to the element.
    /// </summary>
    private JsonValue Focus(DevToolsCallContext ctx)
    {
        InspectableTree tree = InspectionProtocol.RequireTree(ctx);
        long nodeId = ctx.GetInt64("nodeId");
        // A false return is reported as NodeNotFound, as in ScrollIntoView.
        if (!tree.Focus(nodeId))
        {
            throw InspectionProtocol.NodeNotFound(nodeId);
        }
        return null!;
    }

    // --- outer text ----------------------------------------------------------

    private const int MaxOuterTextLength = 1 << 20;
    /// <summary>
    /// Indentation stops growing past depth 64 at two spaces per level, so no line starts with more
    /// than 128 spaces. MaxOuterTextLength above is 1,048,576 characters.
    /// </summary>
    private const int MaxOuterTextIndent = 64;

    /// <summary>
    /// The subtree rendered as markup, one node per line, for dumping into
    /// model context. <c>includeStyles</c> appends each element's computed
    /// style as an HTML-style <c>style</c> attribute: <c>"none"</c> omits
    /// it, <c>"key"</c> limits it to a curated set of layout and visual
    /// properties, <c>"all"</c> emits every property the host's cascade
    /// produces.
    /// </summary>
    private JsonValue GetOuterText(DevToolsCallContext ctx)
    {
        InspectableTree tree = InspectionProtocol.RequireTree(ctx);
        long nodeId = ctx.GetInt64("nodeId");

        // includeStyles is matched exactly and case-sensitively against none, key and all; if the
        // parameter is absent, none is used.
        string includeStyles = ctx.GetOptionalString("includeStyles") ?? "none";
        if (includeStyles != "none"
            && includeStyles != "key"
            && includeStyles != "all")
        {
            throw DevToolsProtocolException.InvalidParams(
                "Parameter 'includeStyles' must be \"none\", \"key\" or \"all\".",
                new JsonObject { ["parameter"] = "includeStyles" });
        }
        StyleInspector? styles = null;
        // RequireStyles is called only when styles are asked for, so a call with none never
        // depends on a style inspector.
        if (includeStyles != "none")
        {
            styles = InspectionProtocol.RequireStyles(ctx);
        }

        if (!tree.ContainsNode(nodeId))
        {
            throw InspectionProtocol.NodeNotFound(nodeId);
        }

        // The node cap is at least 1, so the starting node is always written if it describes.
        int cap = Math.Max(1, Options.MaxTreeNodesPerResponse);
        int maxText = Options.MaxNodeTextLength;
        var builder = new System.Text.StringBuilder();
        var stack = new Stack<(long id, int depth)>();
        var visited = new HashSet<long>();
        var children = new List<long>();
        stack.Push((nodeId, 0));
        int count = 0;
        bool truncated = false;
        // The walk is pre-order with an explicit stack, and each entry carries its depth so the
        // indentation follows nesting. visited stops a repeated or cyclic child, and a node that
        // does not describe is skipped without its subtree.
        while (stack.Count > 0)
        {
            (long id, int depth) = stack.Pop();
            if (!visited.Add(id))
            {
                continue;
            }
            InspectableNodeInfo? info = tree.DescribeNode(id);
            if (info == null)
            {
                continue;
            }
            // Both limits are checked before a node is written, so the text can exceed
            // MaxOuterTextLength by at most the last line. Example: with a cap of 100, the 101st
            // node that describes sets truncated and ends the walk; skipped nodes do not count
            // toward the cap.
            if (++count > cap || builder.Length > MaxOuterTextLength)
            {
                truncated = true;
                break;
            }

            builder.Append(' ', Math.Min(depth, MaxOuterTextIndent) * 2);
            if (info.Kind == InspectableNodeKind.Text)
            {
                builder.Append('"');
                // Text is cut to MaxNodeTextLength, escaped and quoted; an ellipsis before the
                // closing quote marks a cut.
                AppendEscaped(builder, InspectionProtocol.Truncate(info.Text ?? string.Empty, maxText, out bool cut));
                builder.Append(cut ? "…\"" : "\"");
            }
            else
            {
                // Each element is written as an opening tag only, with no closing tag, and a null
                // tag shows as ?. id and class come first, then each attribute in the host's
                // order, then style.
                builder.Append('<').Append(info.Tag ?? "?");
                if (info.ElementId != null)
                {
                    AppendAttribute(builder, "id", info.ElementId);
                }
                if ((info.Classes?.Count ?? 0) > 0)
                {
                    AppendAttribute(builder, "class", string.Join(" ", info.Classes!));
                }
                if (info.Attributes != null)
                {
                    foreach (var attribute in info.Attributes)
                    {
                        // A null key or value is written as an empty string rather than skipped.
                        AppendAttribute(builder, attribute.Key ?? string.Empty, attribute.Value ?? string.Empty);
                    }
                }
                if (styles != null)
                {
                    var computed = styles.GetComputedStyle(id);
                    if (computed != null)
                    {
                        var style = new System.Text.StringBuilder();
                        foreach (var property in computed)
                        {
                            // With key, only names in s_keyProperties are kept, compared exactly;
                            // with all, every computed property is kept. Properties are joined
                            // with "; ", and no style attribute is written if none remain.
                            if (includeStyles == "key" && !s_keyProperties.Contains(property.Name))
                            {
                                continue;
                            }
                            if (style.Length > 0)
                            {
                                style.Append("; ");
                            }
                            style.Append(property.Name).Append(": ").Append(property.Value);
                        }
                        if (style.Length > 0)
                        {
                            AppendAttribute(builder, "style", style.ToString());
                        }
                    }
                }
                builder.Append('>');
            }
            builder.Append('\n');

            children.Clear();
            // Children are fetched only when the node reports a positive ChildCount.
            if (info.ChildCount > 0 && tree.GetChildren(id, children))
            {
                for (int i = children.Count - 1; i >= 0; i--)
                {
                    stack.Push((children[i], depth + 1));
                }
            }
        }
        if (truncated)
        {
            // The truncation marker is a separate final line after the last node written.
            builder.Append("… (truncated)\n");
        }
        return new JsonObject { ["text"] = builder.ToString() };
    }

    private static void AppendAttribute(System.Text.StringBuilder sb, string name, string value)
    {
        sb.Append(' ').Append(name).Append("=\"");
        AppendEscaped(sb, value);
        sb.Append('"');
    }

    /// <summary>
    /// Escapes double quote, backslash, newline, carriage return and tab with a backslash, and
    /// turns any other character below space into a space. This keeps each node on one line and
    /// each attribute value inside its quotes. Example: a tab becomes a backslash followed by t,
    /// and a bell character becomes a space.
    /// </summary>
    private static void AppendEscaped(System.Text.StringBuilder sb, string s)
    {
        foreach (char c in s)
        {
            switch (c)
            {
                case '"':
                    sb.Append("\\\"");
                    break;
                case '\\':
                    sb.Append("\\\\");
                    break;
                case '\n':
                    sb.Append("\\n");
                    break;
                case '\r':
                    sb.Append("\\r");
                    break;
                case '\t':
                    sb.Append("\\t");
                    break;
                default:
                    sb.Append(c < ' ' ? ' ' : c);
                    break;
            }
        }
    }

    // --- expanding -----------------------------------------------------------

    /// <summary>
    /// Builds a <c>children</c> array for nodes under <paramref name="parentId"/>,
    /// down to <paramref name="depth"/> levels &#8211; where <c>-1</c> is the
    /// sentinel for the whole subtree. Nodes beyond the per-response cap are
    /// reported by their parent's <c>childCount</c> and left unexpanded; a
    /// subtree past the traversal cap is left to be requested directly. Every
    /// expansion made is recorded in <paramref name="expansions"/>.
    ///
    /// Null when <paramref name="parentId"/> does not resolve.
    /// </summary>
    private JsonArray? ExpandFrom(InspectableTree tree, long parentId, int depth,
        List<Expansion> expansions)
    {
        // Example: with a budget of 100, a parent with 30 children leaves 70. A child that reports
        // 80 children then gets no children field, while one that reports 20 is expanded and
        // leaves 50.
        DevToolsAgentOptions options = Options;
        // The first level is described whatever the budget or depth, and only deeper levels are
        // limited, so nodeBudget can go negative after it.
        int nodeBudget = Math.Max(0, options.MaxTreeNodesPerResponse);
        // depthLimit caps nesting even for depth -1 and is at least 1, so the whole-subtree
        // sentinel is still bounded by MaxTreeDepthPerResponse.
        int depthLimit = Math.Max(1, options.MaxTreeDepthPerResponse);
        int maxText = options.MaxNodeTextLength;

        // visited starts with the parent, so a child list that includes the parent does not
        // describe it again. The set is shared by every level of this response, so a node reached
        // twice is sent once.
        var visited = new HashSet<long> { parentId };
        var queue = new Queue<(InspectableNodeInfo info, JsonObject json, int level)>();

        var ids = new List<long>();
        // This is the only null return: the parent's children could not be listed.
        if (!tree.GetChildren(parentId, ids))
        {
            return null;
        }
        JsonArray result = Describe(tree, parentId, ids, visited, maxText, queue, level: 1, expansions);
        nodeBudget -= result.Count;

        // The walk is breadth-first. Each described node is queued with its level, where level 1
        // is a direct child of parentId, and this loop decides whether the node gets a children
        // field.
        while (queue.Count > 0)
        {
            (InspectableNodeInfo info, JsonObject json, int level) = queue.Dequeue();
            // Example: with depth 2, level-1 nodes are expanded, and their children, at level 2,
            // stay unexpanded.
            if (depth != -1 && level >= depth)
            {
                continue;
            }
            // Past the traversal cap - and for a text node, which has no
            // children - "children" is left absent. A count known to be zero
            // is sent as an empty array rather than as the absent form, so a
            // client never renders an expander for a node with no children.
            if (level >= depthLimit || info.Kind == InspectableNodeKind.Text)
            {
                continue;
            }
            if (info.ChildCount <= 0)
            {
                json["children"] = new JsonArray();
                // The empty expansion is recorded as well, so the mirror marks this node as
                // expanded, with no children.
                expansions.Add(new Expansion(info.Id, new List<long>()));
                continue;
            }
            if (info.ChildCount > nodeBudget)
            {
                // Too large to expand within this response. Left unexpanded:
                // the client sees its childCount and can request it directly.
                continue;
            }

            var subIds = new List<long>();
            // The listed children can differ from ChildCount, so the budget is checked again
            // against the actual list before anything is described.
            if (!tree.GetChildren(info.Id, subIds) || subIds.Count > nodeBudget)
            {
                continue;
            }
            JsonArray subResult = Describe(tree, info.Id, subIds, visited, maxText, queue, level + 1, expansions);
            json["children"] = subResult;
            nodeBudget -= subResult.Count;
        }

        return result;
    }

    /// <summary>
    /// Describes each id, records the expansion under <paramref name="parentId"/>,
    /// and queues the descriptions for further expansion. Ids already
    /// described in this response, or unresolvable, are skipped.
    /// </summary>
    private static JsonArray Describe(InspectableTree tree, long parentId, List<long> ids,
        HashSet<long> visited, int maxText,
        Queue<(InspectableNodeInfo info, JsonObject json, int level)> queue,
        int level, List<Expansion> expansions)
    {
        // sent holds only the ids actually described, so the Expansion tells the mirror exactly
        // what the client received. Ids already described in this response are left out.
        var array = new JsonArray();
        var sent = new List<long>(ids.Count);
        foreach (long id in ids)
        {
            if (!visited.Add(id))
            {
                continue;
            }
            InspectableNodeInfo? info = tree.DescribeNode(id);
            if (info == null)
            {
                continue;
            }
            JsonObject json = InspectionProtocol.NodeJson(info, maxText);
            array.Add(json);
            sent.Add(id);
            queue.Enqueue((info, json, level));
        }
        // An expansion is recorded even when every id was skipped, so the parent counts as
        // expanded with no children.
        expansions.Add(new Expansion(parentId, sent));
        return array;
    }

    /// <summary>
    /// Order matters here: Mirror.Expand ignores an id that is not tracked, and a child becomes
    /// tracked only once its parent's expansion has been applied.
    /// </summary>
    private static void Apply(Mirror mirror, List<Expansion> expansions)
    {
        foreach (Expansion expansion in expansions)
        {
            mirror.Expand(expansion.ParentId, expansion.Children);
        }
    }

    /// <summary>
    /// Reads _mirrors without locking; every caller holds _gate. Returns null when the session has
    /// no mirror for the target.
    /// </summary>
    private Mirror? GetMirror(DevToolsSession session, DevToolsTarget target)
    {
        return _mirrors.TryGetValue(session, out Dictionary<DevToolsTarget, Mirror>? perTarget)
            && perTarget.TryGetValue(target, out Mirror? mirror)
            ? mirror
            : null;
    }

    // --- change notifications ------------------------------------------------

    internal bool IsTracked(DevToolsSession session, DevToolsTarget target, long nodeId)
    {
        // Takes _gate itself and reports whether this one session's mirror for the target holds
        // the node.
        lock (_gate)
        {
            return GetMirror(session, target)?.IsTracked(nodeId) == true;
        }
    }

    /// <summary>
    /// Takes _gate and asks whether any session's mirror for the target holds the node.
    /// </summary>
    internal bool IsTrackedByAny(DevToolsTarget target, long nodeId)
    {
        lock (_gate)
        {
            return IsTrackedByAnyLocked(target, nodeId);
        }
    }

    /// <summary>
    /// The Locked suffix marks that the caller already holds _gate. Returns true as soon as one
    /// mirror is found holding the node.
    /// </summary>
    private bool IsTrackedByAnyLocked(DevToolsTarget target, long nodeId)
    {
        foreach (Dictionary<DevToolsTarget, Mirror> perTarget in _mirrors.Values)
        {
            if (perTarget.TryGetValue(target, out Mirror? mirror) && mirror.IsTracked(nodeId))
            {
                return true;
            }
        }
        return false;
    }

    internal override void SessionDisabledFor(DevToolsSession session)
    {
        lock (_gate)
        {
            // Once the last session's mirrors are removed, every pending change is dropped too,
            // since no mirror remains that could make a flushed node of interest to anyone.
            _mirrors.Remove(session);
            if (_mirrors.Count == 0)
            {
                _pending.Clear();
            }
        }
    }

    internal void ForgetTarget(DevToolsTarget target)
    {
        lock (_gate)
        {
            // Removes the target from every session's mirrors and drops its pending changes; other
            // targets are untouched.
            foreach (Dictionary<DevToolsTarget, Mirror> perTarget in _mirrors.Values)
            {
                perTarget.Remove(target);
            }
            _pending.Remove(target);
        }
    }

    internal void OnChildInserted(DevToolsTarget target, long parentId, long childId, long beforeId)
    {
        // The work is handed to target.RunOnUIThread; OnChildRemoved, OnChildMoved, OnNodeChanged
        // and OnDocumentUpdated do the same.
        target.RunOnUIThread(() => ChildInserted(target, parentId, childId, beforeId));
    }

    private void ChildInserted(DevToolsTarget target, long parentId, long childId, long beforeId)
    {
        InspectableTree? tree = target.Tree;
        if (tree == null || Agent == null)
        {
            return;
        }

        List<DevToolsSession>? interested = null;
        bool parentExpandedByUnknown = false;
        lock (_gate)
        {
            // First pass, under the lock: sessions that have the parent expanded will get the
            // insertion. A session that holds the parent but never expanded it knows only its
            // childCount, so a ChildCount change is queued for the next frame instead.
            foreach (KeyValuePair<DevToolsSession, Dictionary<DevToolsTarget, Mirror>> pair in _mirrors)
            {
                if (pair.Value.TryGetValue(target, out Mirror? mirror)
                    && mirror.Nodes.TryGetValue(parentId, out MirrorNode? parent))
                {
                    if (parent.Children != null)
                    {
                        (interested ??= new List<DevToolsSession>()).Add(pair.Key);
                    }
                    else
                    {
                        parentExpandedByUnknown = true;
                    }
                }
            }
            if (parentExpandedByUnknown)
            {
                QueueLocked(target, parentId, ChangeKind.ChildCount, null);
            }
        }
        // If no session has the parent expanded, nothing is described or sent.
        if (interested == null)
        {
            return;
        }

        // The child is described outside the lock. If it no longer resolves, no event is sent and
        // no mirror changes.
        InspectableNodeInfo? node = tree.DescribeNode(childId);
        if (node == null)
        {
            return;
        }
        JsonObject inserted = new() { ["node"] = InspectionProtocol.NodeJson(node, Options.MaxNodeTextLength) };
        if (beforeId != 0)
        {
            inserted["beforeId"] = beforeId;
        }

        var attributed = new HashSet<DevToolsSession>();
        List<(DevToolsSession sender, long traversed)>? traversed = null;
        // Second pass: the lock was released while describing, so each mirror is fetched and
        // checked again. A child already tracked under the same parent is a duplicate and is
        // skipped. A child tracked under another parent was moved without a removal, so that
        // session first gets a removal from the old parent.
        lock (_gate)
        {
            foreach (DevToolsSession session in interested)
            {
                Mirror? mirror = GetMirror(session, target);
                if (mirror == null || !mirror.IsExpanded(parentId))
                {
                    continue;
                }
                if (mirror.Nodes.TryGetValue(childId, out MirrorNode? existing))
                {
                    if (existing.ParentId == parentId)
                    {
                        continue;
                    }
                    if (existing.ParentId != 0)
                    {
                        (traversed ??= new List<(DevToolsSession, long)>())
                            .Add((session, existing.ParentId));
                    }
                }
                // Track drops any old placement of the child with its subtree, attributes it to
                // parentId and adds it to the parent's children, so later events on it pass the
                // mirror checks.
                mirror.Track(parentId, childId);
                attributed.Add(session);
            }
        }
        if (traversed != null)
        {
            foreach ((DevToolsSession sender, long oldParent) in traversed)
            {
                // Each removal goes to one session through the sender argument, since only that
                // session held the child under the old parent.
                Agent!.SendEvent(this, sender, "childrenChanged", new JsonObject
                {
                    ["parentId"] = oldParent,
                    ["removed"] = new JsonArray { childId },
                    ["inserted"] = new JsonArray(),
                }, target.Id);
            }
        }
        if (attributed.Count == 0)
        {
            return;
        }

        // The predicate attributed.Contains limits the insertion to the sessions whose mirror was
        // updated. The removals above go out first, so the node leaves its old parent before it
        // appears under the new one.
        Agent.SendEvent(this, null, "childrenChanged", new JsonObject
        {
            ["parentId"] = parentId,
            ["removed"] = new JsonArray(),
            ["inserted"] = new JsonArray { inserted },
        }, target.Id, attributed.Contains);
    }

    internal void OnChildRemoved(DevToolsTarget target, long parentId, long childId)
    {
        target.RunOnUIThread(() => ChildRemoved(target, parentId, childId));
    }

    private void ChildRemoved(DevToolsTarget target, long parentId, long childId)
    {
        if (Agent == null)
        {
            return;
        }

        HashSet<DevToolsSession>? interested = null;
        var dropped = new List<long>();
        lock (_gate)
        {
            bool parentExpandedByUnknown = false;
            // Only sessions whose expanded parent lists the child are told. The child's subtree is
            // dropped from each such mirror, and every dropped id is collected in one shared list.
            foreach (KeyValuePair<DevToolsSession, Dictionary<DevToolsTarget, Mirror>> pair in _mirrors)
            {
                if (pair.Value.TryGetValue(target, out Mirror? mirror)
                    && mirror.Nodes.TryGetValue(parentId, out MirrorNode? parent))
                {
                    if (parent.Children != null)
                    {
                        if (parent.Children.Contains(childId))
                        {
                            (interested ??= new HashSet<DevToolsSession>()).Add(pair.Key);
                            mirror.DropSubtree(childId, dropped);
                        }
                    }
                    else
                    {
                        parentExpandedByUnknown = true;
                    }
                }
            }
            if (parentExpandedByUnknown)
            {
                QueueLocked(target, parentId, ChangeKind.ChildCount, null);
            }
            if (dropped.Count > 0 && _pending.TryGetValue(target, out Pending? pending))
            {
                // With the mirror's subtree, pending work on it is unanswerable.
                foreach (long id in dropped)
                {
                    // An id still tracked by another session's mirror keeps its pending entry,
                    // since that session can still receive the change. The order list is not
                    // trimmed here; FlushTarget skips ids missing from the map.
                    if (!IsTrackedByAnyLocked(target, id))
                    {
                        pending.Nodes.Remove(id);
                    }
                }
            }
        }
        if (interested == null)
        {
            return;
        }
        // Sent only to the sessions collected above, through interested.Contains.
        Agent.SendEvent(this, null, "childrenChanged", new JsonObject
        {
            ["parentId"] = parentId,
            ["removed"] = new JsonArray { childId },
            ["inserted"] = new JsonArray(),
        }, target.Id, interested.Contains);
    }

    internal void OnChildMoved(DevToolsTarget target, long parentId, long childId, long beforeId)
    {
        target.RunOnUIThread(() => ChildMoved(target, parentId, childId, beforeId));
    }

    private void ChildMoved(DevToolsTarget target, long parentId, long childId, long beforeId)
    {
        if (Agent == null)
        {
            return;
        }

        HashSet<DevToolsSession>? interested = null;
        lock (_gate)
        {
            // No mirror is changed here. Only sessions whose mirror lists the child under this
            // parent are told, and beforeId is included only when it is non-zero.
            foreach (KeyValuePair<DevToolsSession, Dictionary<DevToolsTarget, Mirror>> pair in _mirrors)
            {
                if (pair.Value.TryGetValue(target, out Mirror? mirror)
                    && mirror.Nodes.TryGetValue(parentId, out MirrorNode? parent)
                    && (parent.Children?.Contains(childId) ?? false))
                {
                    (interested ??= new HashSet<DevToolsSession>()).Add(pair.Key);
                }
            }
        }
        if (interested == null)
        {
            return;
        }
        var position = new JsonObject
        {
            ["parentId"] = parentId,
            ["nodeId"] = childId,
        };
        if (beforeId != 0)
        {
            position["beforeId"] = beforeId;
        }
        Agent.SendEvent(this, null, "childMoved", position, target.Id, interested.Contains);
    }

    internal void OnNodeChanged(DevToolsTarget target, long nodeId, ChangeKind kind, string? attribute)
    {
        target.RunOnUIThread(() =>
        {
            lock (_gate)
            {
                // A change is queued only when some session tracks the node; a change to a node no
                // session holds is dropped at once.
                if (IsTrackedByAnyLocked(target, nodeId))
                {
                    QueueLocked(target, nodeId, kind, attribute);
                }
            }
        });
    }

    /// <summary>
    /// Records a change for the frame to report. Called with the lock held.
    /// </summary>
    private void QueueLocked(DevToolsTarget target, long nodeId, ChangeKind kind, string? attribute)
    {
        // The target's accumulator and the node's entry are created on first use. Later changes to
        // the same node within a frame merge into one PendingNode.
        if (!_pending.TryGetValue(target, out Pending? pending))
        {
            _pending[target] = pending = new Pending();
        }
        if (!pending.Nodes.TryGetValue(nodeId, out PendingNode? node))
        {
            pending.Nodes[nodeId] = node = new PendingNode();
            pending.Order.Add(nodeId);
            // The order list can accumulate superseded ids over a busy
            // frame; keep it bounded by the work it stands for.
            if (pending.Order.Count > (2 * pending.Nodes.Count) + MaxOuterTextIndent)
            {
                // Example: with 10 pending nodes the list is compacted once it passes 2 * 10 + 64
                // = 84 entries. RemoveAll drops ids no longer in the map and repeated ids, keeping
                // first occurrences in order.
                var seen = new HashSet<long>();
                pending.Order.RemoveAll(id => !pending.Nodes.ContainsKey(id) || !seen.Add(id));
            }
        }
        // An attribute change adds its name to a set, so repeats collapse. The other kinds set a
        // flag, and any kind other than the first three counts as a child-count change.
        switch (kind)
        {
            case ChangeKind.Attribute:
                (node.Attributes ??= new HashSet<string>(StringComparer.Ordinal)).Add(attribute!);
                break;
            case ChangeKind.Text:
                node.Text = true;
                break;
            case ChangeKind.PseudoStates:
                node.PseudoStates = true;
                break;
            default:
                node.ChildCount = true;
                break;
        }
    }

    internal void OnDocumentUpdated(DevToolsTarget target)
    {
        target.RunOnUIThread(() =>
        {
            lock (_gate)
            {
                // A document update drops every session's mirror for the target along with its
                // pending changes. requestChildren and pushNodePath then refuse its nodes until
                // getDocument is called again.
                foreach (Dictionary<DevToolsTarget, Mirror> perTarget in _mirrors.Values)
                {
                    perTarget.Remove(target);
                }
                _pending.Remove(target);
            }
            // Emitted after the lock has been released.
            Emit("documentUpdated", null, target.Id);
        });
    }

    /// <summary>
    /// Attribute, text, pseudo-state and child-count changes are recorded
    /// when the host reports them and sent on the next frame, once per node.
    /// Each target's changes are flushed on that target's dispatcher, since
    /// describing a node reads live element state.
    /// </summary>
    protected override void OnFrame()
    {
        List<KeyValuePair<DevToolsTarget, Pending>>? batches;
        lock (_gate)
        {
            if (_pending.Count == 0)
            {
                return;
            }
            // The batches are copied and _pending is cleared under the lock, so changes reported
            // while the flush runs go into a fresh accumulator for the next frame.
            batches = new List<KeyValuePair<DevToolsTarget, Pending>>(_pending);
            _pending.Clear();
        }
        foreach (KeyValuePair<DevToolsTarget, Pending> batch in batches)
        {
            DevToolsTarget target = batch.Key;
            InspectableTree? tree = target.Tree;
            // The batch is discarded for a target that has no tree or that now belongs to another
            // agent.
            if (tree == null || !ReferenceEquals(target.Agent, Agent))
            {
                continue;
            }
            IDispatcher? dispatcher = target.EffectiveDispatcher;
            // When the target has a dispatcher and this thread lacks access to it, the flush is
            // posted to that dispatcher; otherwise it runs inline.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                Pending pending = batch.Value;
                dispatcher.Post(() => FlushTarget(target, tree, pending));
            }
            else
            {
                FlushTarget(target, tree, batch.Value);
            }
        }
    }

    /// <summary>
    /// Sends one target's pending changes, describing each changed node once
    /// and addressing the events to the sessions that hold that node.
    /// </summary>
    private void FlushTarget(DevToolsTarget target, InspectableTree tree, Pending pending)
    {
        DevToolsAgent? agent = Agent;
        if (agent == null)
        {
            return;
        }
        int maxText = Options.MaxNodeTextLength;
        // A superseded or dropped id leaves its entry in the order list, so
        // every id is checked against the pending map before it is used.
        foreach (long nodeId in pending.Order)
        {
            if (!pending.Nodes.TryGetValue(nodeId, out PendingNode? node))
            {
                continue;
            }
            // Each entry is removed as it is used, so an id repeated in the order list is reported
            // only once.
            pending.Nodes.Remove(nodeId);
            InspectableNodeInfo? info;
            try
            {
                info = tree.DescribeNode(nodeId);
            }
            catch (Exception)
            {
                // A node detached between the change and this flush, or a
                // host that declined - one node is not the frame's business.
                continue;
            }
            if (info == null)
            {
                continue;
            }

            // Interest is worked out at flush time, not at queue time. A session that dropped the
            // node in between gets nothing, and one that picked it up does.
            HashSet<DevToolsSession>? interested = null;
            lock (_gate)
            {
                foreach (KeyValuePair<DevToolsSession, Dictionary<DevToolsTarget, Mirror>> pair in _mirrors)
                {
                    if (pair.Value.TryGetValue(target, out Mirror? mirror) && mirror.IsTracked(nodeId))
                    {
                        (interested ??= new HashSet<DevToolsSession>()).Add(pair.Key);
                    }
                }
            }
            if (interested == null)
            {
                continue;
            }
            Func<DevToolsSession, bool> interest = interested.Contains;

            // Events for one node go out in a fixed order (attributes, text, pseudo-states, child
            // count), each only if that change was recorded.
            if (node.Attributes != null)
            {
                agent.SendEvent(this, null, "attributesChanged", AttributesChanged(info, node.Attributes), target.Id, interest);
            }
            if (node.Text)
            {
                JsonObject text = new()
                {
                    ["nodeId"] = nodeId,
                    ["text"] = InspectionProtocol.Truncate(info.Text ?? string.Empty, maxText, out bool truncated),
                };
                // textTruncated is present only when the text was cut to MaxNodeTextLength.
                if (truncated)
                {
                    text["textTruncated"] = true;
                }
                agent.SendEvent(this, null, "textChanged", text, target.Id, interest);
            }
            if (node.PseudoStates)
            {
                agent.SendEvent(this, null, "pseudoStateChanged", new JsonObject
                {
                    ["nodeId"] = nodeId,
                    ["states"] = InspectionProtocol.StringArray(info.PseudoStates),
                }, target.Id, interest);
            }
            if (node.ChildCount)
            {
                // childCountUpdated goes only to interested sessions that have not expanded the
                // node; a session that has expanded it learns of changes through childrenChanged
                // instead. A negative count is sent as 0.
                HashSet<DevToolsSession>? notExpanded = null;
                lock (_gate)
                {
                    foreach (DevToolsSession session in interested)
                    {
                        Mirror? mirror = GetMirror(session, target);
                        if (mirror != null && !mirror.IsExpanded(nodeId))
                        {
                            (notExpanded ??= new HashSet<DevToolsSession>()).Add(session);
                        }
                    }
                }
                if (notExpanded != null)
                {
                    agent.SendEvent(this, null, "childCountUpdated", new JsonObject
                    {
                        ["nodeId"] = nodeId,
                        ["childCount"] = Math.Max(0, info.ChildCount),
                    }, target.Id, notExpanded.Contains);
                }
            }
        }
    }

    /// <summary>
    /// The <c>attributesChanged</c> payload: the current value of each named
    /// attribute (null when it is gone), plus the node's classes when
    /// <c>class</c> changed and its element id when <c>id</c> changed.
    /// </summary>
    private static JsonObject AttributesChanged(InspectableNodeInfo info, HashSet<string> names)
    {
        var attributes = new JsonObject();
        bool reportClasses = false;
        bool reportId = false;
        Dictionary<string, string>? lookup = null;
        // Example: a node with 12 attributes is indexed once into a dictionary, while one with 8
        // or fewer has each name found by a linear scan that stops at the first match.
        if (info.Attributes is { Count: > 8 })
        {
            // A linear search per named attribute is quadratic in the
            // attribute count; index once instead.
            lookup = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> attribute in info.Attributes)
            {
                if (attribute.Key is not null)
                {
                    lookup[attribute.Key] = attribute.Value ?? string.Empty;
                }
            }
        }
        foreach (string name in names)
        {
            // id and class are kept out of the attributes map. They set flags that add elementId
            // and classes from the node's own fields.
            if (name == "id")
            {
                reportId = true;
                continue;
            }
            if (name == "class")
            {
                reportClasses = true;
                continue;
            }
            // A name the node no longer has stays null and is sent as JSON null, meaning removed;
            // an attribute present with a null value is sent as an empty string.
            string? value = null;
            if (lookup is not null)
            {
                lookup.TryGetValue(name, out value);
            }
            else if (info.Attributes != null)
            {
                foreach (KeyValuePair<string, string> attribute in info.Attributes)
                {
                    if (attribute.Key == name)
                    {
                        value = attribute.Value ?? string.Empty;
                        break;
                    }
                }
            }
            attributes[name] = value == null ? JsonValue.Null : JsonValue.Create(value);
        }
        var payload = new JsonObject { ["nodeId"] = info.Id, ["attributes"] = attributes };
        if (reportClasses)
        {
            payload["classes"] = InspectionProtocol.StringArray(info.Classes);
        }
        if (reportId)
        {
            payload["elementId"] = info.ElementId == null ? JsonValue.Null : JsonValue.Create(info.ElementId);
        }
        return payload;
    }

    // --- state ---------------------------------------------------------------

    private sealed class Mirror
    {
        /// <summary>
        /// Every node this session has been sent &#8211; the root, plus every node
        /// named in an expansion &#8211; with the parent each was attributed to
        /// and, for the expanded ones, the children that were revealed.
        ///
        /// Every event is validated against this map.
        /// </summary>
        public readonly Dictionary<long, MirrorNode> Nodes = new();

        /// <summary>
        /// Tracked means the node was sent to the session; it says nothing about whether its
        /// children were.
        /// </summary>
        public bool IsTracked(long id) => Nodes.ContainsKey(id);

        /// <summary>
        /// True only after an expansion, including an empty one.
        /// </summary>
        public bool IsExpanded(long id)
            => Nodes.TryGetValue(id, out MirrorNode? node) && node.Children != null;

        /// <summary>
        /// Records that <paramref name="id"/> was sent, attributed to
        /// <paramref name="parentId"/>, and adds it to that parent's children
        /// when the parent is known.
        /// </summary>
        public void Track(long parentId, long id)
        {
            // A known id is first dropped with its descendants and detached from its old parent's
            // set, so within one mirror a node is never listed under two parents.
            if (Nodes.ContainsKey(id))
            {
                // A node can be attributed to a new parent without ever
                // passing through a removal.
                DropSubtree(id, null);
            }
            Nodes[id] = new MirrorNode(parentId);
            // When the parent is known, its Children set is created if missing, which also marks
            // the parent as expanded; an unknown parent simply gets no link.
            if (Nodes.TryGetValue(parentId, out MirrorNode? parent))
            {
                (parent.Children ??= new HashSet<long>()).Add(id);
            }
        }

        /// <summary>
        /// Applies a client's <c>requestChildren</c> / <c>getDocument</c>
        /// expansion: the children the host actually returned.
        /// </summary>
        public void Expand(long id, List<long> children)
        {
            // Expanding an untracked id does nothing, which is why Apply depends on
            // parent-before-child order.
            if (!Nodes.TryGetValue(id, out MirrorNode? node))
            {
                return;
            }
            // Children from an earlier expansion are dropped with their subtrees first, copied to
            // an array because DropSubtree edits the set. Example: if A was expanded to {B, C} and
            // is now expanded to [C, D], B and C are dropped and then C and D are tracked afresh,
            // so C's own earlier expansion is forgotten.
            HashSet<long>? existing = node.Children;
            if (existing != null && existing.Count > 0)
            {
                long[] stale = new long[existing.Count];
                existing.CopyTo(stale);
                foreach (long child in stale)
                {
                    DropSubtree(child, null);
                }
            }
            node.Children = new HashSet<long>();
            foreach (long child in children)
            {
                // A node listed as its own child is skipped.
                if (child != id)
                {
                    Track(id, child);
                }
            }
        }

        /// <summary>
        /// Forgets a node and everything beneath it, reporting the ids
        /// dropped so queued work on them can be discarded.
        /// </summary>
        public void DropSubtree(long id, List<long>? dropped)
        {
            if (!Nodes.TryGetValue(id, out MirrorNode? node))
            {
                return;
            }
            // The node is detached from its parent's set before removal, so the parent stays
            // expanded but no longer lists it.
            if (Nodes.TryGetValue(node.ParentId, out MirrorNode? parent))
            {
                parent.Children?.Remove(id);
            }
            var stack = new Stack<long>();
            stack.Push(id);
            // Iterative, so a deep subtree does not recurse. A node reached twice is removed once,
            // because the Nodes lookup fails the second time.
            while (stack.Count > 0)
            {
                long current = stack.Pop();
                if (Nodes.TryGetValue(current, out MirrorNode? doomed))
                {
                    Nodes.Remove(current);
                    dropped?.Add(current);
                    if (doomed.Children != null)
                    {
                        foreach (long child in doomed.Children)
                        {
                            stack.Push(child);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A node in a <see cref="Mirror"/>: the parent it is attributed to, and
    /// &#8211; once expanded &#8211; the children that have been sent.
    /// </summary>
    /// <remarks>
    /// Expanded means requested, not non-empty: a requested leaf has an empty
    /// set. Null marks a node that has never been expanded.
    /// </remarks>
    private sealed class MirrorNode
    {
        /// <summary>
        /// ParentId never changes; a node attributed to another parent gets a new MirrorNode
        /// through Track.
        /// </summary>
        public readonly long ParentId;
        public HashSet<long>? Children;

        public MirrorNode(long parentId) => ParentId = parentId;
    }

    /// <summary>
    /// What a flush reports for one node, accumulated since the last frame:
    /// the attribute names that changed, and whether the text, pseudo-states
    /// or child count changed.
    /// </summary>
    private sealed class PendingNode
    {
        /// <summary>
        /// Null until an attribute change is recorded; after that it holds each changed name once.
        /// </summary>
        public HashSet<string>? Attributes;
        public bool Text;
        public bool PseudoStates;
        public bool ChildCount;
    }

    /// <summary>
    /// Per-target accumulator, with the order nodes were first observed so
    /// the flush reports them in a deterministic order.
    /// </summary>
    private sealed class Pending
    {
        /// <summary>
        /// Nodes holds the live work, while Order may still carry ids that were flushed, dropped or
        /// repeated, so every reader of Order checks Nodes first.
        /// </summary>
        public readonly Dictionary<long, PendingNode> Nodes = new();
        public readonly List<long> Order = new();
    }

    /// <summary>
    /// One parent and the ids actually sent under it in a response. Expansions are gathered while
    /// the tree is read and applied to a mirror later, under _gate.
    /// </summary>
    private readonly struct Expansion
    {
        public readonly long ParentId;
        public readonly List<long> Children;

        public Expansion(long parentId, List<long> children)
        {
            ParentId = parentId;
            Children = children;
        }
    }

    /// <summary>
    /// What kind of change a <c>QueueLocked</c> call records.
    /// </summary>
    internal enum ChangeKind
    {
        Attribute,
        Text,
        PseudoStates,
        ChildCount,
    }

    // --- fields --------------------------------------------------------------

    private readonly object _gate = new();
    /// <summary>
    /// Per session, then per target: what that session has been sent. Guarded by _gate.
    /// </summary>
    private readonly Dictionary<DevToolsSession, Dictionary<DevToolsTarget, Mirror>> _mirrors = new();
    /// <summary>
    /// Changes waiting for the next OnFrame, per target. Also guarded by _gate, and replaced
    /// wholesale at each frame.
    /// </summary>
    private readonly Dictionary<DevToolsTarget, Pending> _pending = new();

    // --- styles --------------------------------------------------------------

    /// <summary>
    /// Computed-style properties included inline when <c>includeStyles</c>
    /// is <c>"key"</c>.
    /// </summary>
    private static readonly HashSet<string> s_keyProperties = new(StringComparer.Ordinal)
    {
        "display", "position", "width", "height", "flex-direction", "justify-content",
        "align-items", "gap", "margin-top", "margin-right", "margin-bottom", "margin-left",
        "padding-top", "padding-right", "padding-bottom", "padding-left", "color",
        "background-color", "font-size", "font-weight", "overflow-x", "overflow-y",
        "opacity", "visibility",
    };
}
