/*
 * Builds an accessibility tree from the live element tree and rebuilds it lazily, only when
 * something reads it after an invalidation. Observer callbacks, focus changes, selection-version
 * changes and layout completion mark the tree dirty. EnsureBuilt then runs Rebuild, which first
 * indexes element ids and label targets, then walks the elements with Visit and fills each node
 * through CreateNode and its Compute helpers. After each rebuild, per-node records are compared
 * with the previous build to raise focus, value, name, structure and announcement events. A
 * connected bridge receives snapshots on layout completion, throttled and coalesced during
 * gestures, scrolling or sustained rapid frames. Host action requests come back through
 * PerformAction and Perform.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using JalleDor.Css;
using JalleDor.Css.Values;
using JalleDor.Platform;
using ScrollAxes = JalleDor.Layout.ScrollAxes;

namespace JalleDor.UI.Accessibility;

/// <summary>
/// The semantic UI a <see cref="UIRoot"/> exposes to assistive technology.
///
/// <para>
/// The tree is a <b>derived projection</b> of the live element tree: it is rebuilt on demand from
/// <see cref="Element"/> state and never owns it. A semantic element that is not <c>display:none</c>, not
/// <c>aria-hidden</c> and not <c>role="presentation"</c> or <c>role="none"</c> contributes exactly one node;
/// the children of non-semantic elements are promoted to their nearest semantic ancestor.
/// </para>
/// <para>
/// <b>Identity:</b> a node's id is its element's id, or <c>el-N</c> built from the element's unique id
/// when it has none.
/// </para>
/// </summary>
public sealed class AccessibilityTree : ElementTreeObserver
{
    /// <summary>
    /// Roles that may take their name from their own visible text even when they contain semantic
    /// descendants; ComputeName checks this set first. Lookups are ordinal, so roles must be
    /// lowercase, which GetExplicitRole and InferRole produce.
    /// </summary>
    private static readonly HashSet<string> s_nameFromContents =
        new(StringComparer.Ordinal)
        {
            "button",
            "link",
            "checkbox",
            "radio",
            "switch",
            "tab",
            "menuitem",
            "menuitemcheckbox",
            "menuitemradio",
            "option",
            "treeitem",
            "heading",
            "cell",
            "columnheader",
            "rowheader",
            "tooltip",
            "text",
            "statictext",
            "paragraph",
            "listitem"
        };

    /// <summary>
    /// Separator set for SplitIds: space, tab, line feed, carriage return and form feed. Any other
    /// whitespace character stays inside an id token.
    /// </summary>
    private static readonly char[] s_whitespace = [' ', '\t', '\n', '\r', '\f'];

    /// <summary>
    /// Owning root; it supplies the element tree, selection, input manager, clock, render pipeline
    /// and focus manager.
    /// </summary>
    private readonly UIRoot _root;
    /// <summary>
    /// Nodes from the last build in pre-order; snapshot arrays and diff iteration follow this
    /// order.
    /// </summary>
    private readonly List<AccessibilityNode> _nodes = [];
    /// <summary>
    /// First node per id, in pre-order. A later node with a duplicate id is still in _nodes and
    /// under its parent, but FindById never returns it.
    /// </summary>
    private readonly Dictionary<string, AccessibilityNode> _byId = new(StringComparer.Ordinal);
    /// <summary>
    /// First element per non-empty id in document order, including elements that produce no node,
    /// so aria-labelledby and aria-describedby can point at hidden or non-semantic content.
    /// </summary>
    private readonly Dictionary<string, Element> _elementsById = new(StringComparer.Ordinal);
    /// <summary>
    /// Set by Visit for the forced root call; null only between the clear at the start of Rebuild
    /// and that call.
    /// </summary>
    private AccessibilityNode _rootNode;
    /// <summary>
    /// Starts at 1 and rises on each Invalidate and on each selection-driven rebuild; snapshots and
    /// events carry it.
    /// </summary>
    private long _version = 1;
    private int _buildCount;
    /// <summary>
    /// Starts true so the first read builds.
    /// </summary>
    private bool _dirty = true;
    /// <summary>
    /// Re-entrancy guard for EnsureBuilt while Rebuild is running.
    /// </summary>
    private bool _building;
    private AccessibilityBridge _bridge;
    /// <summary>
    /// The delegates handed to the bridge are kept so DisconnectBridge clears them only while the
    /// bridge still holds these exact instances.
    /// </summary>
    private Func<AccessibilityActionRequest, bool> _bridgeHandler;
    private Func<AccessibilitySnapshot> _bridgeSnapshotFactory;
    /// <summary>
    /// Stopwatch timestamp of the last push. Zero means there is no throttle reference, so the next
    /// layout is never treated as rapid.
    /// </summary>
    private long _lastPushTicks;
    /// <summary>
    /// Count of consecutive pushes made while rapid, capped at 16 and reset by any non-rapid push.
    /// </summary>
    private int _rapidPushStreak;
    /// <summary>
    /// True while a push was deferred by throttling and has not yet been delivered.
    /// </summary>
    private bool _pushPending;
    /// <summary>
    /// One-shot timer that flushes a deferred push when no pointer is down; at most one exists at a
    /// time.
    /// </summary>
    private IDisposable _scrollPushTimer;

    /// <summary>
    /// Minimum interval between pushed snapshots. Display ticks and layout invalidations that arrive
    /// closer together than this are coalesced into one deferred push (flushed as soon as the user stops
    /// acting). Values <see cref="TimeSpan.Zero"/> or less disable throttling.
    /// </summary>
    internal TimeSpan MinimumPushInterval { get; set; } = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Only subscribes; nothing is built until a member that calls EnsureBuilt is read.
    /// </summary>
    internal AccessibilityTree(UIRoot root)
    {
        _root = root ?? throw new ArgumentNullException(nameof(root));
        root.AddObserver(this);
        // Focus feeds each node's Focused state and the focus-changed event, so any focus change
        // marks the tree dirty.
        root.FocusManager.FocusChanged += _ => Invalidate();
        // Layout completion is where geometry and selection are compared and bridge pushes happen.
        root.LayoutCompleted += OnLayoutCompleted;
        // A pointer release can flush a push that was deferred during a gesture.
        root.Input.ActivePointersChanged += OnActivePointersChanged;
    }

    /// <summary>The semantic root. Empty roots still produce a root node with no children.</summary>
    public AccessibilityNode Root
    {
        get
        {
            // Reading may rebuild, and a rebuild also publishes diff events to EventRaised.
            EnsureBuilt();
            return _rootNode;
        }
    }

    /// <summary>The root node followed by every descendant, in pre-order.</summary>
    public IReadOnlyList<AccessibilityNode> Nodes
    {
        get
        {
            EnsureBuilt();
            return _nodes;
        }
    }

    /// <summary>Structural version, incremented on every rebuild that follows an invalidation.</summary>
    public long Version => _version;

    /// <summary>Number of times the node tree has been rebuilt. Useful for asserting laziness.</summary>
    public int BuildCount => _buildCount;

    /// <summary>True when the next read of <see cref="Root"/> would not rebuild.</summary>
    public bool IsBuilt => _rootNode != null && !_dirty;

    /// <summary>The platform bridge currently connected by <see cref="ConnectBridge"/>, if any.</summary>
    public AccessibilityBridge Bridge => _bridge;

    /// <summary>Marks the tree dirty and bumps <see cref="Version"/>; the next read rebuilds.</summary>
    public void Invalidate()
    {
        // Nothing is rebuilt here. Version rises on every call, even when already dirty, so three
        // mutations before one read advance it by three.
        _dirty = true;
        _version++;
    }

    /// <summary>Returns the node for the provided id, or <see langword="null"/>.</summary>
    public AccessibilityNode FindById(string id)
    {
        // A null id returns null without forcing a build.
        if (id == null)
        {
            return null;
        }

        EnsureBuilt();
        return _byId.GetValueOrDefault(id);
    }

    /// <summary>Returns all nodes whose role equals the provided role, ordinal and case-insensitive.</summary>
    public IReadOnlyList<AccessibilityNode> FindByRole(string role)
    {
        // A null or empty role returns an empty list without building. Inferred and explicit roles
        // are stored lowercase, but the comparison ignores case anyway.
        if (string.IsNullOrEmpty(role))
        {
            return [];
        }

        EnsureBuilt();
        List<AccessibilityNode> matches = [];
        foreach (AccessibilityNode node in _nodes)
        {
            // Pre-order scan over every node; the result order is document order.
            if (string.Equals(node.Role, role, StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(node);
            }
        }

        return matches;
    }

    /// <summary>Returns all nodes whose name equals the provided name under the given comparison.</summary>
    public IReadOnlyList<AccessibilityNode> FindByName(string name, StringComparison comparison = StringComparison.Ordinal)
    {
        // A null name returns an empty list; nodes whose Name is null never match a non-null name
        // under any comparison.
        if (name == null)
        {
            return [];
        }

        EnsureBuilt();
        List<AccessibilityNode> matches = [];
        foreach (AccessibilityNode node in _nodes)
        {
            if (string.Equals(node.Name, name, comparison))
            {
                matches.Add(node);
            }
        }

        return matches;
    }

    /// <summary>First node, in pre-order, whose name equals the provided name, or null.</summary>
    public AccessibilityNode FindFirstByName(string name, StringComparison comparison = StringComparison.Ordinal)
    {
        if (name == null)
        {
            return null;
        }

        EnsureBuilt();
        // Stops at the first pre-order match, so a heading named "Save" precedes a later button
        // with the same name.
        foreach (AccessibilityNode node in _nodes)
        {
            if (string.Equals(node.Name, name, comparison))
            {
                return node;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds an immutable snapshot of the current tree and returns the host bridge DTO. Building is
    /// lazy, so the first call materializes the tree even when nothing has read it yet.
    /// </summary>
    public AccessibilitySnapshot CreateSnapshot()
    {
        // EnsureBuilt rebuilds only when dirty or the selection version moved. Unlike the bridge
        // factory, no bounds comparison is made, so Bounds are those recorded at the last build.
        EnsureBuilt();
        return BuildSnapshotCore();
    }

    /// <summary>
    /// Connects a support-level platform bridge: immediately pushes the current snapshot and routes
    /// host action requests back through <see cref="PerformAction(string, AccessibilityActionKind, string)"/>.
    /// Disconnects (and drops) any previously connected bridge. Dispose the returned handle to
    /// disconnect. The bridge is an optional, disposable capability — nothing connects by default.
    /// </summary>
    public IDisposable ConnectBridge(AccessibilityBridge bridge)
    {
        if (bridge == null)
        {
            throw new ArgumentNullException(nameof(bridge));
        }

        // Any previous bridge is detached first, so its delegates are cleared before the new
        // bridge is wired.
        DisconnectBridge();
        _bridge = bridge;
        // The platform action kind is mapped to a single flag; unknown kinds map to None, which
        // Perform rejects.
        _bridgeHandler = request => PerformAction(request.NodeId, ToActionFlag(request.Action), request.Value);
        bridge.ActionHandler = _bridgeHandler;
        // Lets the host pull a snapshot on demand; CreateBridgeSnapshot also checks for moved
        // bounds.
        _bridgeSnapshotFactory = CreateBridgeSnapshot;
        bridge.SnapshotFactory = _bridgeSnapshotFactory;
        // BuildSnapshotCore does not build by itself, so the tree must be current before the
        // initial push.
        EnsureBuilt();
        bridge.Update(BuildSnapshotCore());
        // Recording the push time makes a layout completion within MinimumPushInterval of
        // connecting count as rapid.
        _lastPushTicks = Stopwatch.GetTimestamp();
        // The handle disconnects only if this bridge is still the connected one when it is
        // disposed.
        return new BridgeConnection(this, bridge);
    }

    /// <summary>Detaches the connected bridge, if any.</summary>
    public void DisconnectBridge()
    {
        if (_bridge == null)
        {
            return;
        }

        // Delegates are cleared only when they are still ours; a handler installed on the bridge
        // by someone else is left in place.
        if (_bridgeHandler != null && ReferenceEquals(_bridge.ActionHandler, _bridgeHandler))
        {
            _bridge.ActionHandler = null;
        }

        if (_bridgeSnapshotFactory != null && ReferenceEquals(_bridge.SnapshotFactory, _bridgeSnapshotFactory))
        {
            _bridge.SnapshotFactory = null;
        }

        _bridge = null;
        _bridgeHandler = null;
        _bridgeSnapshotFactory = null;
    }

    /// <summary>
    /// Performs a host-requested action on the node with the provided id, using the same
    /// action-through-owner path as all other accessibility actions. Returns false for unknown ids,
    /// unsupported actions, disabled nodes where applicable, or detached elements.
    /// </summary>
    public bool PerformAction(string nodeId, AccessibilityActionKind action, string value = null)
        => PerformAction(nodeId, FromActionKind(action), value);

    /// <summary>Performs an action by its <see cref="AccessibilityAction"/> flag.</summary>
    public bool PerformAction(string nodeId, AccessibilityAction action, string value = null)
    {
        // A null id fails before any build.
        if (nodeId == null)
        {
            return false;
        }

        // FindById may rebuild here, so performing an action can also publish diff events.
        AccessibilityNode node = FindById(nodeId);
        // Perform checks that the action is advertised, that the element is attached and that the
        // node is not disabled.
        return node != null && Perform(node, action, value);
    }

    private void OnLayoutCompleted(UIRoot root)
    {
        if (_bridge == null)
        {
            // Nothing is listening: keep tracking lazily and skip the comparison entirely.
            Invalidate();
            return;
        }

        // Structural events mark the tree dirty at the mutation site, so a dirty tree needs no reread.
        // Geometry and selection changes bypass observers, so they are compared here, and only while
        // the connected host wants updates.
        if (!_bridge.NeedsUpdates)
        {
            // In this state nothing is invalidated. Moved geometry is still caught later by the
            // bounds comparison in CreateBridgeSnapshot when the host pulls.
            return;
        }

        // Nothing to report: the tree is clean, the selection version is unchanged and every
        // node's recorded bounds still match.
        if (!_dirty && _rootNode != null && _root.Selection.SelectionVersion == _selectionVersion && !BoundsChanged())
        {
            return;
        }

        long now = Stopwatch.GetTimestamp();
        // Converts the interval to Stopwatch ticks; for example, 50 ms at a frequency of
        // 10,000,000 gives 500,000 ticks.
        long minimumTicks = MinimumPushInterval > TimeSpan.Zero
            ? (long)(MinimumPushInterval.TotalSeconds * Stopwatch.Frequency)
            : 0;
        // Rapid only when throttling is on and a push happened less than one interval ago; a zero
        // _lastPushTicks never counts.
        bool rapidFired = minimumTicks > 0 && _lastPushTicks != 0 && now - _lastPushTicks < minimumTicks;
        // A dirty tree means a structural change, so that frame is not treated as a scroll frame
        // even if the pipeline scrolled.
        bool scrolled = !_dirty && _root.Pipeline is RenderPipeline p && p.LastFrameScrolled;
        // An animation can outlive an unrelated interaction window (like scrolling), leaving rapid
        // frames flowing for seconds. Once rapid pushes are sustained (3+ rapid frames in a row) they
        // are coalesced like scrolling, so the screen reader does not hear every display tick.
        bool animating = _root.Clock != null && _rapidPushStreak >= 2;
        // A rapid frame with no pointer down, no scroll and no sustained streak is still pushed
        // immediately, and it extends the streak.
        if (rapidFired && (_root.Input.HasActivePointers || scrolled || animating))
        {
            // Gesture continuation, continuous scroll/pan, or sustained animation: coalesce and push
            // once the user pauses. Never let a scroller pin stale accessibility state for whole seconds.
            _pushPending = true;
            // While a pointer is down, OnActivePointersChanged handles the flush on release, so
            // the timer is only scheduled for pointer-free runs and only once.
            if (!_root.Input.HasActivePointers && _scrollPushTimer == null)
            {
                // Wheel scrolling and animation deliver no further frame requests, and a frame that
                // produces nothing does not request a follow-up — so without a one-shot timer a
                // sustained run's final state could wait for the next unrelated frame. The timer
                // lands the flush one throttle interval after the run's last event.
                _scrollPushTimer = _root.Clock?.Schedule(MinimumPushInterval, () =>
                {
                    // Resetting the throttle reference and streak makes the next OnLayoutCompleted
                    // push at once instead of deferring again.
                    _scrollPushTimer = null;
                    _lastPushTicks = 0;
                    _rapidPushStreak = 0;
                    if (_pushPending)
                    {
                        AccessibilityBridge bridge = _bridge;
                        // The bridge is read when the timer fires. If it was disconnected or
                        // stopped wanting updates, no frame is requested and _pushPending stays
                        // set.
                        if (bridge is { NeedsUpdates: true })
                        {
                            _root.RequestFrame();
                        }
                    }
                });
            }
            return;
        }

        // An immediate push makes any pending flush timer redundant.
        _scrollPushTimer?.Dispose();
        _scrollPushTimer = null;
        // Example with a 50 ms interval: layouts 20, 40 and 60 ms after the previous pushes give a
        // streak of 1, then 2, and then the third rapid frame is deferred as animating when a
        // clock exists.
        _rapidPushStreak = rapidFired ? Math.Min(_rapidPushStreak + 1, 16) : 0;
        // Forces a rebuild even when only bounds or selection moved, so node Bounds are refreshed
        // and diff events publish before the snapshot is sent.
        Invalidate();
        EnsureBuilt();
        _bridge.Update(BuildSnapshotCore());
        _lastPushTicks = now;
        _pushPending = false;
    }

    // The last pointer released with a scroller still pending: flush now instead of waiting for the
    // next unrelated frame, which may never come (momentum already decayed).
    private void OnActivePointersChanged()
    {
        // This applies only when a push was deferred, a bridge is connected and the last pointer
        // is up.
        if (!_pushPending || _bridge == null || _root.Input.HasActivePointers)
        {
            return;
        }

        // The host no longer wants updates, so the deferred push is dropped rather than kept for
        // later.
        if (!_bridge.NeedsUpdates)
        {
            _pushPending = false;
            return;
        }

        // Clearing the throttle state lets the requested frame's layout completion push
        // immediately.
        _lastPushTicks = 0;
        _rapidPushStreak = 0;
        _root.RequestFrame();
    }

    private AccessibilitySnapshot CreateBridgeSnapshot()
    {
        // This applies to a clean tree with an unchanged selection. Moved bounds force a rebuild
        // here; a dirty tree or a new selection version is rebuilt by EnsureBuilt anyway.
        if (!_dirty && _rootNode != null && _root.Selection.SelectionVersion == _selectionVersion && BoundsChanged())
        {
            Invalidate();
        }

        EnsureBuilt();
        return BuildSnapshotCore();
    }

    /// <summary>
    /// Queries a fresh bounding rect for each node and stops at the first mismatch; an empty node
    /// list reports no change.
    /// </summary>
    private bool BoundsChanged()
    {
        foreach (AccessibilityNode node in _nodes)
        {
            if (node.Bounds != node.Element.GetBoundingClientRect())
            {
                return true;
            }
        }

        return false;
    }

    private void EnsureBuilt()
    {
        // Selection changes do not pass through element observers, so the selection version is
        // compared here, and a change marks the tree dirty and bumps Version.
        if (!_dirty && _rootNode != null)
        {
            if (_root.Selection.SelectionVersion == _selectionVersion)
            {
                return;
            }

            _dirty = true;
            _version++;
        }

        // A call that re-enters while Rebuild runs returns at once and sees the partially built
        // lists.
        if (_building)
        {
            return;
        }

        _building = true;
        try
        {
            Rebuild();
        }
        finally
        {
            // The guard is reset even if Rebuild throws. In that case _dirty stays true, so the
            // next read tries again.
            _building = false;
        }
    }

    // Labels map their `for` target to themselves; the label's text becomes that node's name.
    private readonly Dictionary<string, Element> _labelsByFor = new(StringComparer.Ordinal);
    /// <summary>
    /// Access keys claimed during the current build, case-insensitive. Nodes are created in
    /// pre-order, so the first element in document order keeps a contested key.
    /// </summary>
    private readonly HashSet<string> _usedAccessKeys = new(StringComparer.OrdinalIgnoreCase);

    private void Rebuild()
    {
        // Each rebuild starts from empty indexes; nodes from the previous build are discarded, but
        // their records survive in _previousNodes for diffing.
        _buildCount++;
        _nodes.Clear();
        _byId.Clear();
        _elementsById.Clear();
        _labelsByFor.Clear();
        _usedAccessKeys.Clear();
        _rootNode = null;

        Element rootElement = _root.RootElement;
        // Ids and label targets must be indexed before Visit, because a name can reference an
        // element or label that appears later in the document.
        CollectElementIds(rootElement);
        // forceRoot makes the root element a node regardless of hidden state, display or
        // semantics.
        Visit(rootElement, null, true);

        if (_rootNode == null)
        {
            // Unreachable for a connected root (forceRoot always yields a node), but stay defensive.
            AccessibilityNode fallback = CreateNode(rootElement, null, true);
            _nodes.Add(fallback);
            _byId[fallback.Id] = fallback;
            _rootNode = fallback;
        }

        // Recording the selection version lets EnsureBuilt detect the next selection change.
        _selectionVersion = _root.Selection.SelectionVersion;
        // The tree is marked clean before events publish, so a handler that reads Root or Nodes
        // does not trigger another rebuild.
        _dirty = false;
        PublishDiffEvents();
    }

    /// <summary>
    /// Iterative depth-first walk; children are pushed in reverse so they pop in document order.
    /// Hidden and display:none elements are indexed too, so references to them resolve.
    /// </summary>
    private void CollectElementIds(Element root)
    {
        Stack<Element> stack = new();
        stack.Push(root);
        while (stack.Count > 0)
        {
            Element element = stack.Pop();
            string id = element.Id;
            if (!string.IsNullOrEmpty(id) && !_elementsById.ContainsKey(id))
            {
                _elementsById.Add(id, element);
            }

            if (string.Equals(element.Tag, "label", StringComparison.OrdinalIgnoreCase))
            {
                // The for attribute is preferred, with htmlfor as a fallback. It may list several
                // ids, and the first label claiming each target keeps it.
                string target = Trimmed(element.GetAttribute("for")) ?? Trimmed(element.GetAttribute("htmlfor"));
                if (target != null)
                {
                    foreach (string t in SplitIds(target))
                    {
                        if (!_labelsByFor.ContainsKey(t))
                        {
                            _labelsByFor.Add(t, element);
                        }
                    }
                }
            }

            IReadOnlyList<Element> children = element.Children;
            for (int i = children.Count - 1; i >= 0; i--)
            {
                stack.Push(children[i]);
            }
        }
    }

    /// <summary>
    /// Non-semantic and presentational elements produce no node, but their children are still
    /// visited and attach to the nearest semantic ancestor through contributor. Returns the created
    /// node or null.
    /// </summary>
    private AccessibilityNode Visit(Element element, AccessibilityNode parent, bool forceRoot)
    {
        if (!forceRoot)
        {
            if (IsAriaHidden(element))
            {
                return null;
            }

            // The display check applies only when the element has computed render style; elements
            // without it are visited.
            ComputedStyle style = element.Render?.Style;
            if (style != null && style.Display == CssDisplay.None)
            {
                return null;
            }
        }

        string explicitRole = GetExplicitRole(element);
        // The root keeps even a presentation or none role as its node role, because it must always
        // yield a node.
        bool presentational = !forceRoot && (explicitRole == "presentation" || explicitRole == "none");
        bool semantic = forceRoot || (!presentational && IsSemantic(element, explicitRole));

        AccessibilityNode node = null;
        if (semantic)
        {
            node = CreateNode(element, explicitRole, forceRoot);
            // Only the top-level call passes a null parent, and that call always creates a node
            // because forceRoot is set.
            if (parent == null)
            {
                _rootNode = node;
            }
            else
            {
                parent.AddChild(node);
            }

            _nodes.Add(node);
            // A duplicate id still adds the node to _nodes and to its parent; only the id index
            // keeps the first.
            if (!_byId.ContainsKey(node.Id))
            {
                _byId.Add(node.Id, node);
            }
        }

        // aria-hidden subtrees stop here: the element is exposed but no descendant is reachable.
        if (forceRoot && IsAriaHidden(element))
        {
            return node;
        }

        AccessibilityNode contributor = node ?? parent;
        IReadOnlyList<Element> children = element.Children;
        for (int i = 0; i < children.Count; i++)
        {
            Element child = children[i];
            // Text nodes never become nodes; their text reaches names through CollectVisibleText.
            if (child.IsTextNode)
            {
                continue;
            }

            Visit(child, contributor, false);
        }

        return node;
    }

    private AccessibilityNode CreateNode(Element element, string explicitRoleName, bool forceRoot)
    {
        // IdFor uses the element id, or el- plus the unique id when the element has none.
        AccessibilityNode node = new(IdFor(element), element, this);

        string role;
        // The "root" role is used only for a parentless top element with no explicit role.
        // Otherwise the order is explicit role, then inferred role, then a container role for
        // named elements, then "generic".
        if (forceRoot && element.Parent == null && explicitRoleName == null)
        {
            role = "root";
        }
        else
        {
            role = explicitRoleName ?? InferRole(element) ?? (HasExplicitName(element) ? ContainerRole(element) : "generic");
        }

        node.Role = role;
        // The name is computed first because the description is compared against it and
        // ComputeAccessKey consumes its mnemonic.
        node.Name = ComputeName(element, role, out char? mnemonic);
        node.Description = ComputeDescription(element, node.Name);
        node.Value = ComputeValue(element);
        // State comes before actions because ComputeActions reads the Disabled flag from it.
        node.State = ComputeState(element, role);
        node.Actions = ComputeActions(element, role, node.State);
        node.LabelledBy = SplitIds(element.GetAttribute("aria-labelledby"));
        node.Controls = SplitIds(element.GetAttribute("aria-controls"));
        node.DescribedBy = SplitIds(element.GetAttribute("aria-describedby"));
        node.LiveRegion = ComputeLiveRegion(element, role);
        node.HeadingLevel = ComputeHeadingLevel(element, role);
        node.PosInSet = ParseInt(element.GetAttribute("aria-posinset"));
        node.SetSize = ParseInt(element.GetAttribute("aria-setsize"));
        node.Text = element is InputElement input ? new AccessibilityTextInfo(input) : null;
        node.IsStaticText = IsStaticTextRole(role);
        // ComputeTextPattern also returns null for any element that is not a TextElement, so role
        // alone does not guarantee a pattern.
        node.TextPattern = node.IsStaticText || role == "heading" ? ComputeTextPattern(element) : null;
        // Assigns AccessKey only if the key was not claimed earlier in this build.
        ComputeAccessKey(element, mnemonic, node);
        node.ActiveDescendant = FirstId(element.GetAttribute("aria-activedescendant"));
        node.HasPopup = ComputeHasPopup(element);
        node.Current = ComputeCurrent(element);
        node.Orientation = Token(element, "aria-orientation");
        node.Level = ParseInt(element.GetAttribute("aria-level"));
        // ARIA range attributes take precedence over the native min and max attributes; an
        // unparseable value falls through to the native one.
        node.ValueMin = ParseDouble(element.GetAttribute("aria-valuemin")) ?? ParseDouble(element.GetAttribute("min"));
        node.ValueMax = ParseDouble(element.GetAttribute("aria-valuemax")) ?? ParseDouble(element.GetAttribute("max"));
        node.ValueStep = ParseDouble(element.GetAttribute("step"));
        node.KeyShortcuts = Trimmed(element.GetAttribute("aria-keyshortcuts"));
        node.IsModal = Truthy(element.GetAttribute("aria-modal"));
        node.Expanded = TriState(element.GetAttribute("aria-expanded"));
        node.Pressed = TriState(element.GetAttribute("aria-pressed"));
        node.Selected = TriState(element.GetAttribute("aria-selected"));
        node.Checked = TriState(element.GetAttribute("aria-checked"));
        node.Busy = TriState(element.GetAttribute("aria-busy"));
        node.Invalid = ComputeInvalid(element);
        node.Atomic = Truthy(element.GetAttribute("aria-atomic"));
        node.Relevant = Trimmed(element.GetAttribute("aria-relevant"));
        // Recorded at build time; BoundsChanged later compares it with a fresh rect.
        node.Bounds = element.GetBoundingClientRect();
        return node;
    }

    private static bool IsAriaHidden(Element element)
    {
        string value = element.GetAttribute("aria-hidden");
        // Only a trimmed, case-insensitive "true" hides; "false", empty or any other value does
        // not.
        return value != null && string.Equals(value.Trim(), "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims and lowercases, so " Button " becomes "button"; a whitespace-only role counts as none.
    /// A multi-token value such as "button link" is kept as one string.
    /// </summary>
    private static string GetExplicitRole(Element element)
    {
        string role = element.GetAttribute("role");
        if (role == null)
        {
            return null;
        }

        string trimmed = role.Trim();
        return trimmed.Length == 0 ? null : trimmed.ToLowerInvariant();
    }

    /// <summary>
    /// A plain container becomes semantic if it has an explicit or inferred role, is focusable, has
    /// a click handler, has an author-supplied name, or carries any listed ARIA attribute.
    /// </summary>
    private static bool IsSemantic(Element element, string explicitRole)
    {
        if (explicitRole != null)
        {
            return true;
        }

        if (InferRole(element) != null)
        {
            return true;
        }

        if (element.IsFocusable)
        {
            return true;
        }

        if (HasClickHandler(element))
        {
            return true;
        }

        if (HasExplicitName(element))
        {
            return true;
        }

        return HasRelationshipOrStateAttributes(element);
    }

    private static bool HasClickHandler(Element element) => element.GetHandler(EventKind.Click) != null;

    /// <summary>
    /// Counts only author-supplied names, never text content. aria-labelledby counts even when none
    /// of its ids resolve.
    /// </summary>
    private static bool HasExplicitName(Element element)
    {
        if (Trimmed(element.GetAttribute("aria-label")) != null)
        {
            return true;
        }

        if (Trimmed(element.GetAttribute("aria-labelledby")) != null)
        {
            return true;
        }

        // The Alt property of an image element and a generic alt attribute are checked separately.
        if (element is ImageElement image && !string.IsNullOrEmpty(image.Alt))
        {
            return true;
        }

        if (Trimmed(element.GetAttribute("alt")) != null)
        {
            return true;
        }

        return Trimmed(element.GetAttribute("title")) != null;
    }

    private static bool HasRelationshipOrStateAttributes(Element element)
    {
        // Presence alone counts, so aria-expanded="false" or an empty accesskey still makes an
        // element semantic.
        return element.GetAttribute("aria-expanded") != null
            || element.GetAttribute("aria-pressed") != null
            || element.GetAttribute("aria-checked") != null
            || element.GetAttribute("aria-selected") != null
            || element.GetAttribute("aria-live") != null
            || element.GetAttribute("aria-posinset") != null
            || element.GetAttribute("aria-setsize") != null
            || element.GetAttribute("aria-valuenow") != null
            || element.GetAttribute("aria-valuetext") != null
            || element.GetAttribute("aria-valuemin") != null
            || element.GetAttribute("aria-valuemax") != null
            || element.GetAttribute("aria-controls") != null
            || element.GetAttribute("aria-describedby") != null
            || element.GetAttribute("aria-activedescendant") != null
            || element.GetAttribute("aria-haspopup") != null
            || element.GetAttribute("aria-current") != null
            || element.GetAttribute("aria-orientation") != null
            || element.GetAttribute("aria-level") != null
            || element.GetAttribute("aria-modal") != null
            || element.GetAttribute("aria-keyshortcuts") != null
            || element.GetAttribute("aria-busy") != null
            || element.GetAttribute("aria-invalid") != null
            || element.GetAttribute("aria-atomic") != null
            || element.GetAttribute("aria-relevant") != null
            || element.GetAttribute("accesskey") != null;
    }

    private static string InferRole(Element element)
    {
        // Tested first, so a TextNodeElement gets no role even if it would also match a later type
        // test.
        if (element is TextNodeElement)
        {
            return null;
        }

        if (element is TextElement)
        {
            return "statictext";
        }

        if (element is ButtonElement)
        {
            return "button";
        }

        if (element is InputElement input)
        {
            return InputRole(input);
        }

        if (element is ImageElement image)
        {
            // Only an Alt that is exactly empty marks the image decorative; a null Alt still
            // yields "img".
            if (string.Equals(image.Alt, string.Empty, StringComparison.Ordinal) && !HasExplicitName(image))
            {
                // alt="" is the author opting out of name computation; with no other source the image
                // is decorative and dropped; with one it survives as a named image.
                return null;
            }

            return "img";
        }

        if (element is SvgElement)
        {
            // Decorative SVG icons follow the same rule as images: only named graphics are exposed.
            return HasExplicitName(element) ? "img" : null;
        }

        // Tags are compared in lowercase. An anchor without href gets no inferred role, and an
        // unknown tag becomes "button" when it has a click handler, a container role when named,
        // and otherwise null.
        return element.Tag.ToLowerInvariant() switch
        {
            "a" => element.GetAttribute("href") != null ? "link" : null,
            "img" => "img",
            "h1" or "h2" or "h3" or "h4" or "h5" or "h6" => "heading",
            "ul" or "ol" => "list",
            "li" => "listitem",
            "table" => "table",
            "thead" or "tbody" or "tfoot" => "rowgroup",
            "tr" => "row",
            "td" => "cell",
            "th" => "columnheader",
            "select" => "combobox",
            "option" => "option",
            "dialog" => "dialog",
            "nav" => "navigation",
            "main" => "main",
            "article" => "article",
            "aside" => "complementary",
            "header" => "banner",
            "footer" => "contentinfo",
            "progress" => "progressbar",
            "hr" => "separator",
            "summary" => "button",
            "menu" => "menu",
            "textarea" => "textbox",
            "section" => HasExplicitName(element) ? "region" : null,
            "form" => HasExplicitName(element) ? "form" : null,
            _ => HasClickHandler(element)
                ? "button"
                : (HasExplicitName(element) ? ContainerRole(element) : null)
        };
    }

    private static string InputRole(InputElement input)
    {
        // Multiline inputs are textboxes whatever their type. A null InputType falls to the
        // default arm, "textbox".
        if (input.IsMultiline)
        {
            return "textbox";
        }

        return input.InputType?.ToLowerInvariant() switch
        {
            "checkbox" => "checkbox",
            "radio" => "radio",
            "range" => "slider",
            "number" => "spinbutton",
            "search" => "searchbox",
            _ => "textbox"
        };
    }

    /// <summary>
    /// Used for named elements without a better role; a named div, for example, becomes "group".
    /// </summary>
    private static string ContainerRole(Element element)
    {
        return element.Tag.ToLowerInvariant() switch
        {
            "section" => "region",
            "form" => "form",
            "article" => "article",
            "nav" => "navigation",
            "main" => "main",
            _ => "group"
        };
    }

    /// <summary>
    /// Variant that discards the mnemonic.
    /// </summary>
    private string ComputeName(Element element, string role)
    {
        return ComputeName(element, role, out _);
    }

    private string ComputeName(Element element, string role, out char? mnemonic)
    {
        // Precedence: aria-labelledby, label element, aria-label, image Alt, alt attribute,
        // visible contents (conditionally), title. Only the label and contents paths strip
        // mnemonics.
        mnemonic = null;

        string labelledBy = element.GetAttribute("aria-labelledby");
        if (labelledBy != null)
        {
            List<string> parts = [];
            // One visited set is shared across all referenced ids, so an element listed twice
            // contributes once and reference cycles end.
            HashSet<Element> visited = [];
            foreach (string id in SplitIds(labelledBy))
            {
                if (_elementsById.TryGetValue(id, out Element target))
                {
                    string text = ReferenceName(target, visited);
                    if (text != null)
                    {
                        parts.Add(text);
                    }
                }
            }

            // Resolved parts are joined with single spaces. For example, ids "a missing b", where
            // a reads "First" and b reads "Name", give "First Name". If no id resolves to text,
            // the later sources are tried.
            if (parts.Count > 0)
            {
                return string.Join(" ", parts);
            }
        }

        Element label = FindLabelElement(element);
        if (label != null)
        {
            string labelText = Normalize(CollectVisibleText(label));
            if (labelText.Length > 0)
            {
                return StripMnemonic(labelText, out mnemonic);
            }
        }

        // aria-label is returned as authored after trimming; any '&' in it is kept literally and
        // yields no mnemonic.
        string ariaLabel = Trimmed(element.GetAttribute("aria-label"));
        if (ariaLabel != null)
        {
            return ariaLabel;
        }

        if (element is ImageElement image && !string.IsNullOrEmpty(image.Alt))
        {
            string alt = Trimmed(image.Alt);
            if (alt != null)
            {
                return alt;
            }
        }

        string attrAlt = Trimmed(element.GetAttribute("alt"));
        if (attrAlt != null)
        {
            return attrAlt;
        }

        // Contents-based names only for roles that name themselves from content or for non-semantic
        // wrappers; a container that already promoted a semantic child must not repeat it as its name.
        if (s_nameFromContents.Contains(role) || (role != "root" && !HasSemanticDescendant(element)))
        {
            string contents = Normalize(CollectVisibleText(element));
            if (contents.Length > 0)
            {
                return StripMnemonic(contents, out mnemonic);
            }
        }

        // Title is the last resort; a null result means the node has no name.
        return Trimmed(element.GetAttribute("title"));
    }

    // `for` referencing this element wins; otherwise the nearest ancestor label element names it.
    private Element FindLabelElement(Element element)
    {
        // A for-mapped label takes precedence; otherwise the walk goes up to the top of the tree
        // and returns the nearest label ancestor.
        string id = element.Id;
        if (!string.IsNullOrEmpty(id) && _labelsByFor.TryGetValue(id, out Element byFor))
        {
            return byFor;
        }

        for (Element ancestor = element.Parent; ancestor != null; ancestor = ancestor.Parent)
        {
            if (string.Equals(ancestor.Tag, "label", StringComparison.OrdinalIgnoreCase))
            {
                return ancestor;
            }
        }

        return null;
    }

    /// <summary>
    /// "&amp;&amp;" becomes a literal '&amp;', "&amp;x" becomes x, and only the first such x
    /// becomes the uppercase key. An '&amp;' before whitespace or at the end stays. For example,
    /// "Save &amp;&amp; &amp;Exit" gives "Save &amp; Exit" with key 'E'.
    /// </summary>
    private static string StripMnemonic(string text, out char? key)
    {
        key = null;
        // Fast path: text without '&' is returned unchanged with no key.
        if (text.IndexOf('&') < 0)
        {
            return text;
        }

        System.Text.StringBuilder builder = new(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c != '&')
            {
                builder.Append(c);
                continue;
            }

            if (i + 1 < text.Length && text[i + 1] == '&')
            {
                builder.Append('&');
                i++;
            }
            else if (i + 1 < text.Length && !char.IsWhiteSpace(text[i + 1]) && key == null)
            {
                key = char.ToUpperInvariant(text[i + 1]);
                builder.Append(text[i + 1]);
                i++;
            }
            else if (i + 1 < text.Length && !char.IsWhiteSpace(text[i + 1]))
            {
                builder.Append(text[i + 1]);
                i++;
            }
            else
            {
                builder.Append('&');
            }
        }

        return builder.ToString();
    }

    // A semantic descendant is promoted to this node during the build, so baking its text in would
    // both duplicate it (as this node's name and again in the child's own name) and ship text that
    // may never be laid out.
    private static bool HasSemanticDescendant(Element element)
    {
        Stack<Element> stack = new();
        IReadOnlyList<Element> children = element.Children;
        for (int i = children.Count - 1; i >= 0; i--)
        {
            stack.Push(children[i]);
        }

        while (stack.Count > 0)
        {
            Element candidate = stack.Pop();
            if (candidate.IsTextNode || IsAriaHidden(candidate))
            {
                continue;
            }

            string explicitRole = GetExplicitRole(candidate);
            if (explicitRole != "presentation"
                && explicitRole != "none"
                && IsSemantic(candidate, explicitRole))
            {
                return true;
            }

            IReadOnlyList<Element> grandChildren = candidate.Children;
            for (int i = grandChildren.Count - 1; i >= 0; i--)
            {
                stack.Push(grandChildren[i]);
            }
        }

        return false;
    }

    // aria-labelledby reference names: own aria-label, its own labelledby, alt, its text content, title.
    private string ReferenceName(Element element, HashSet<Element> visited)
    {
        // Returns null for an element already visited in this resolution, so A labelled by B and B
        // labelled by A ends after one pass.
        if (!visited.Add(element))
        {
            return null;
        }

        string label = Trimmed(element.GetAttribute("aria-label"));
        if (label != null)
        {
            return label;
        }

        string labelledBy = element.GetAttribute("aria-labelledby");
        if (labelledBy != null)
        {
            List<string> parts = [];
            foreach (string id in SplitIds(labelledBy))
            {
                if (_elementsById.TryGetValue(id, out Element target))
                {
                    string text = ReferenceName(target, visited);
                    if (text != null)
                    {
                        parts.Add(text);
                    }
                }
            }

            if (parts.Count > 0)
            {
                return string.Join(" ", parts);
            }
        }

        if (element is ImageElement image && !string.IsNullOrEmpty(image.Alt))
        {
            string alt = Trimmed(image.Alt);
            if (alt != null)
            {
                return alt;
            }
        }

        string attrAlt = Trimmed(element.GetAttribute("alt"));
        if (attrAlt != null)
        {
            return attrAlt;
        }

        // Unlike ComputeName, text content is used here whatever the referenced element's role or
        // semantic children.
        string content = Normalize(CollectVisibleText(element));
        if (content.Length > 0)
        {
            return StripMnemonic(content, out _);
        }

        return Trimmed(element.GetAttribute("title"));
    }

    private string ComputeDescription(Element element, string name)
    {
        // Precedence: aria-description, then the resolved aria-describedby texts joined with
        // spaces, then title.
        string ariaDescription = Trimmed(element.GetAttribute("aria-description"));
        if (ariaDescription != null)
        {
            return ariaDescription;
        }

        string describedBy = element.GetAttribute("aria-describedby");
        if (describedBy != null)
        {
            List<string> parts = [];
            HashSet<Element> visited = [];
            foreach (string id in SplitIds(describedBy))
            {
                if (_elementsById.TryGetValue(id, out Element target))
                {
                    string text = ReferenceName(target, visited);
                    if (text != null)
                    {
                        parts.Add(text);
                    }
                }
            }

            if (parts.Count > 0)
            {
                return string.Join(" ", parts);
            }
        }

        string title = Trimmed(element.GetAttribute("title"));
        // A title that already served as the name is not repeated as the description; for a button
        // named only by title "Close", the description stays null.
        if (title != null && !string.Equals(title, name, StringComparison.Ordinal))
        {
            return title;
        }

        return null;
    }

    private static string ComputeValue(Element element)
    {
        // For inputs the order is aria-valuetext, then aria-valuenow, then the input's live Value.
        // Other elements fall back to null rather than any content.
        if (element is InputElement input)
        {
            string valueText = Trimmed(element.GetAttribute("aria-valuetext"));
            if (valueText != null)
            {
                return valueText;
            }

            string valueNow = Trimmed(element.GetAttribute("aria-valuenow"));
            if (valueNow != null)
            {
                return valueNow;
            }

            return input.Value;
        }

        // Elements other than inputs expose only their authored ARIA value.
        string ownValueText = Trimmed(element.GetAttribute("aria-valuetext"));
        if (ownValueText != null)
        {
            return ownValueText;
        }

        return Trimmed(element.GetAttribute("aria-valuenow"));
    }

    private static bool IsStaticTextRole(string role)
    {
        return role == "statictext" || role == "text" || role == "paragraph";
    }

    private AccessibilityTextPatternInfo ComputeTextPattern(Element element)
    {
        // Only text elements own a text range; other elements expose no pattern.
        if (element is not TextElement)
        {
            return null;
        }

        // The value is the normalized visible text. Offsets default to 0..0 when the selection has
        // no range in this element.
        string value = Normalize(CollectVisibleText(element));
        int start = 0, end = 0;
        if (_root.Selection.TryGetSelectionRange(element, out int rangeStart, out int rangeEnd))
        {
            start = rangeStart;
            end = rangeEnd;
        }

        return new AccessibilityTextPatternInfo(value, start, end);
    }

    private void ComputeAccessKey(Element element, char? mnemonic, AccessibilityNode node)
    {
        // A mnemonic alone gives Alt. An explicit accesskey replaces it with Alt+Ctrl, adding
        // Shift when the authored character is uppercase, so accesskey="S" gives "S" with Alt,
        // Ctrl and Shift, while "s" gives "S" with Alt and Ctrl.
        AccessKeyModifiers modifiers = AccessKeyModifiers.Alt;
        char? key = mnemonic;

        char? explicitKey = FirstAccessKeyChar(element.GetAttribute("accesskey"));
        if (explicitKey != null)
        {
            key = char.ToUpperInvariant(explicitKey.Value);
            modifiers = AccessKeyModifiers.Alt | AccessKeyModifiers.Ctrl;
            if (char.IsUpper(explicitKey.Value))
            {
                modifiers |= AccessKeyModifiers.Shift;
            }
        }

        if (key == null)
        {
            return;
        }

        string normalized = char.ToUpperInvariant(key.Value).ToString();
        // The key is uppercased before claiming, so "s" and "S" compete for the same slot.
        if (!_usedAccessKeys.Add(normalized))
        {
            // A key claimed earlier (document order) wins; later claimants get no access key.
            return;
        }

        node.AccessKey = normalized;
        node.AccessKeyModifiers = modifiers;
    }

    /// <summary>
    /// Uses only the first non-whitespace character; " xy" gives 'x', and an empty or
    /// whitespace-only value gives null.
    /// </summary>
    private static char? FirstAccessKeyChar(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        foreach (char c in value)
        {
            if (!char.IsWhiteSpace(c))
            {
                return c;
            }
        }

        return null;
    }

    /// <summary>
    /// Used for aria-activedescendant; only the first whitespace-separated id is kept.
    /// </summary>
    private static string FirstId(string value)
    {
        IReadOnlyList<string> ids = SplitIds(value);
        return ids.Count == 0 ? null : ids[0];
    }

    /// <summary>
    /// Returns the trimmed, lowercased attribute value, or null when it is missing or blank.
    /// </summary>
    private static string Token(Element element, string name)
    {
        return Trimmed(element.GetAttribute(name))?.ToLowerInvariant();
    }

    private static string ComputeHasPopup(Element element)
    {
        // "true" is reported as "menu", "false" and blank as null, and any token outside menu,
        // listbox, tree, grid and dialog as null.
        string value = Token(element, "aria-haspopup");
        if (value == null || value == "false")
        {
            return null;
        }

        if (value == "true")
        {
            return "menu";
        }

        return value == "menu" || value == "listbox" || value == "tree" || value == "grid" || value == "dialog" ? value : null;
    }

    private static string ComputeCurrent(Element element)
    {
        // Keeps "true" and the listed kinds as they are; "false", blank and unknown tokens give
        // null.
        string value = Token(element, "aria-current");
        if (value == null || value == "false")
        {
            return null;
        }

        bool valid = value == "true" || value == "page" || value == "step" || value == "location" || value == "date" || value == "time";
        return valid ? value : null;
    }

    private static string ComputeInvalid(Element element)
    {
        // Any value other than "false" is kept in lowercase, for example "Spelling" becomes
        // "spelling". ComputeState sets its Invalid flag only for true, grammar and spelling.
        string value = Token(element, "aria-invalid");
        return value == null || value == "false" ? null : value;
    }

    /// <summary>
    /// Only a trimmed "true" or "false" is recognized, ignoring case; "mixed" and anything else
    /// give null. Mixed checked state is carried by ComputeState instead.
    /// </summary>
    private static bool? TriState(string value)
    {
        if (value == null)
        {
            return null;
        }

        string trimmed = value.Trim();
        if (EqualsIgnoreCase(trimmed, "true"))
        {
            return true;
        }

        if (EqualsIgnoreCase(trimmed, "false"))
        {
            return false;
        }

        return null;
    }

    private static double? ParseDouble(string value)
    {
        if (value == null)
        {
            return null;
        }

        // Parsed with invariant culture and the Float style, so "1e3" gives 1000 while "1,5" fails
        // and gives null.
        return double.TryParse(value.Trim(), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Collects the root's own content, then its descendants in document order. aria-hidden
    /// subtrees are skipped, and an image with Alt contributes its Alt in place of its subtree.
    /// Each piece is followed by a space, and the output is meant for Normalize.
    /// </summary>
    private static string CollectVisibleText(Element root)
    {
        System.Text.StringBuilder builder = new();
        // The loop starts from the children, so the root's own TextElement content is appended
        // separately first.
        if (root is TextElement ownText && ownText.Content is { Length: > 0 })
        {
            builder.Append(ownText.Content).Append(' ');
        }

        Stack<Element> stack = new();
        IReadOnlyList<Element> rootChildren = root.Children;
        for (int i = rootChildren.Count - 1; i >= 0; i--)
        {
            stack.Push(rootChildren[i]);
        }

        while (stack.Count > 0)
        {
            Element element = stack.Pop();
            if (IsAriaHidden(element))
            {
                continue;
            }

            if (element is TextNodeElement text)
            {
                builder.Append(text.Text).Append(' ');
                continue;
            }

            if (element is ImageElement image && !string.IsNullOrEmpty(image.Alt))
            {
                builder.Append(image.Alt).Append(' ');
                continue;
            }

            // A TextElement contributes its Content and then its children's text as well.
            if (element is TextElement textElement && textElement.Content is { Length: > 0 })
            {
                builder.Append(textElement.Content).Append(' ');
            }

            IReadOnlyList<Element> children = element.Children;
            for (int i = children.Count - 1; i >= 0; i--)
            {
                stack.Push(children[i]);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Collapses every whitespace run into one space and drops leading and trailing whitespace. For
    /// example, "  Save \n file " gives "Save file".
    /// </summary>
    private static string Normalize(string text)
    {
        if (text.Length == 0)
        {
            return string.Empty;
        }

        System.Text.StringBuilder result = new(text.Length);
        bool pendingSpace = false;
        foreach (char c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                // Whitespace before the first kept character never sets a pending space, and a
                // trailing pending space is never flushed.
                pendingSpace = result.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                result.Append(' ');
                pendingSpace = false;
            }

            result.Append(c);
        }

        return result.ToString();
    }

    /// <summary>
    /// Null or whitespace-only input gives null, so callers can chain sources with null checks.
    /// </summary>
    private static string Trimmed(string value)
    {
        if (value == null)
        {
            return null;
        }

        string trimmed = value.Trim();
        return trimmed.Length == 0 ? null : trimmed;
    }

    private static IReadOnlyList<string> SplitIds(string value)
    {
        // A null or blank value gives an empty list; otherwise the tokens are split on
        // s_whitespace with empty entries removed.
        if (string.IsNullOrWhiteSpace(value))
        {
            return [];
        }

        return value.Split(s_whitespace, StringSplitOptions.RemoveEmptyEntries);
    }

    private static AccessibilityState ComputeState(Element element, string role)
    {
        AccessibilityState state = AccessibilityState.None;

        // Truthy treats disabled="" as set and "false" as not set.
        if (element.IsDisabled || Truthy(element.GetAttribute("aria-disabled")) || Truthy(element.GetAttribute("disabled")))
        {
            state |= AccessibilityState.Disabled;
        }

        string checkedValue = element.GetAttribute("aria-checked");
        // "mixed" takes precedence, so one node never carries both Mixed and Checked.
        if (EqualsIgnoreCase(checkedValue, "mixed"))
        {
            state |= AccessibilityState.Mixed;
        }
        else if (EqualsIgnoreCase(checkedValue, "true"))
        {
            state |= AccessibilityState.Checked;
        }

        if (EqualsIgnoreCase(element.GetAttribute("aria-selected"), "true"))
        {
            state |= AccessibilityState.Selected;
        }

        if (EqualsIgnoreCase(element.GetAttribute("aria-expanded"), "true"))
        {
            state |= AccessibilityState.Expanded;
        }

        // Both "true" and "mixed" set Pressed.
        if (EqualsIgnoreCase(element.GetAttribute("aria-pressed"), "true") || EqualsIgnoreCase(element.GetAttribute("aria-pressed"), "mixed"))
        {
            state |= AccessibilityState.Pressed;
        }

        string invalid = element.GetAttribute("aria-invalid");
        if (EqualsIgnoreCase(invalid, "true") || EqualsIgnoreCase(invalid, "grammar") || EqualsIgnoreCase(invalid, "spelling"))
        {
            state |= AccessibilityState.Invalid;
        }

        if (EqualsIgnoreCase(element.GetAttribute("aria-busy"), "true"))
        {
            state |= AccessibilityState.Busy;
        }

        // Besides aria-hidden, a present hidden attribute sets the flag; Visit does not exclude
        // such elements unless their display is none.
        if (IsAriaHidden(element) || element.GetAttribute("hidden") != null)
        {
            state |= AccessibilityState.Hidden;
        }

        if (element.IsFocused)
        {
            state |= AccessibilityState.Focused;
        }

        if (Truthy(element.GetAttribute("aria-required")) || Truthy(element.GetAttribute("required")))
        {
            state |= AccessibilityState.Required;
        }

        if (element is InputElement { ReadOnly: true } || Truthy(element.GetAttribute("aria-readonly")) || Truthy(element.GetAttribute("readonly")))
        {
            state |= AccessibilityState.ReadOnly;
        }

        if (Truthy(element.GetAttribute("aria-multiselectable")))
        {
            state |= AccessibilityState.MultiSelectable;
        }

        // The flag comes from an explicit aria-live value or from a live role; aria-live="off"
        // suppresses it even on an alert.
        if (ComputeLiveRegion(element, role) != AccessibilityLiveRegion.Off)
        {
            state |= AccessibilityState.LiveRegion;
        }

        if (IsStaticTextRole(role) || role == "heading")
        {
            // Static and heading text exposes an implicit read-only range in the shared model.
            state |= AccessibilityState.ReadOnly;
        }

        return state;
    }

    /// <summary>
    /// Being disabled does not remove Invoke, Toggle, Focus or Expand; Perform checks Disabled when
    /// the action runs. Only Increment and Decrement are withheld up front.
    /// </summary>
    private static AccessibilityAction ComputeActions(Element element, string role, AccessibilityState state)
    {
        AccessibilityAction actions = AccessibilityAction.None;
        bool disabled = (state & AccessibilityState.Disabled) != 0;

        if (HasClickHandler(element) || IsInvokableRole(role))
        {
            actions |= AccessibilityAction.Invoke;
        }

        if (element.IsFocusable)
        {
            actions |= AccessibilityAction.Focus;
        }

        if (role == "checkbox"
            || role == "radio"
            || role == "switch"
            || element.GetAttribute("aria-pressed") != null)
        {
            actions |= AccessibilityAction.Toggle;
        }

        // SetValue follows the input's own IsDisabled and ReadOnly, not aria-disabled. Perform
        // still refuses it when the Disabled state is set.
        if (element is InputElement { IsDisabled: false, ReadOnly: false })
        {
            actions |= AccessibilityAction.SetValue;
        }

        if (!disabled && (role == "slider" || role == "spinbutton"))
        {
            actions |= AccessibilityAction.Increment | AccessibilityAction.Decrement;
        }

        if (HasScrollAncestor(element))
        {
            actions |= AccessibilityAction.ScrollIntoView;
        }

        // The attribute's presence offers both Expand and Collapse, whatever its current value.
        if (element.GetAttribute("aria-expanded") != null)
        {
            actions |= AccessibilityAction.Expand | AccessibilityAction.Collapse;
        }

        return actions;
    }

    private static bool IsInvokableRole(string role)
    {
        return role is "button" or "switch" or "option"
            or "link" or "checkbox" or "menuitem"
            or "treeitem" or "radio" or "tab"
            or "menuitemcheckbox" or "menuitemradio";
    }

    /// <summary>
    /// Starts at the parent, so an element that scrolls itself does not count as its own scroll
    /// ancestor.
    /// </summary>
    private static bool HasScrollAncestor(Element element)
    {
        for (Element parent = element.Parent; parent != null; parent = parent.Parent)
        {
            if (RenderPipeline.ScrollAxes(parent) != ScrollAxes.None)
            {
                return true;
            }
        }

        return false;
    }

    private static AccessibilityLiveRegion ComputeLiveRegion(Element element, string role)
    {
        // An explicit aria-live value of assertive, polite or off wins; any other value falls
        // through to the role defaults.
        string live = element.GetAttribute("aria-live")?.Trim().ToLowerInvariant();
        if (live == "assertive")
        {
            return AccessibilityLiveRegion.Assertive;
        }

        if (live == "polite")
        {
            return AccessibilityLiveRegion.Polite;
        }

        if (live == "off")
        {
            return AccessibilityLiveRegion.Off;
        }

        if (role == "alert" || role == "alertdialog")
        {
            return AccessibilityLiveRegion.Assertive;
        }

        if (role == "status" || role == "log" || role == "marquee" || role == "timer")
        {
            return AccessibilityLiveRegion.Polite;
        }

        return AccessibilityLiveRegion.Off;
    }

    private static int? ComputeHeadingLevel(Element element, string role)
    {
        if (role != "heading")
        {
            return null;
        }

        // aria-level takes precedence and is not range-checked. An h1 to h6 tag in either case
        // gives its digit, so "H3" gives 3.
        int? explicitLevel = ParseInt(element.GetAttribute("aria-level"));
        if (explicitLevel != null)
        {
            return explicitLevel;
        }

        string tag = element.Tag;
        if (tag.Length == 2 && (tag[0] == 'h' || tag[0] == 'H') && tag[1] >= '1' && tag[1] <= '6')
        {
            return tag[1] - '0';
        }

        // role="heading" without aria-level defaults to level 2, matching the ARIA spec default.
        return 2;
    }

    /// <summary>
    /// A present attribute is true unless its trimmed value is "false" in any case. An empty value
    /// is true, and "FALSE" is false.
    /// </summary>
    private static bool Truthy(string value)
    {
        if (value == null)
        {
            return false;
        }

        string trimmed = value.Trim();
        return trimmed.Length == 0 || !string.Equals(trimmed, "false", StringComparison.OrdinalIgnoreCase);
    }

    private static bool EqualsIgnoreCase(string value, string expected)
    {
        // The value is trimmed before comparison; a null value is never equal.
        return value != null && string.Equals(value.Trim(), expected, StringComparison.OrdinalIgnoreCase);
    }

    private static int? ParseInt(string value)
    {
        if (value == null)
        {
            return null;
        }

        // The Integer style allows surrounding whitespace and a sign, so " -2 " gives -2 while
        // "2.0" gives null.
        return int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : null;
    }

    private static string IdFor(Element element)
    {
        // An element with a null or empty Id gets "el-" plus its unique id, for example "el-42".
        return string.IsNullOrEmpty(element.Id) ? "el-" + element.UniqueId.ToString(CultureInfo.InvariantCulture) : element.Id;
    }

    /// <summary>
    /// Flattens the nodes into an array in pre-order, with children and parent referenced by id. It
    /// does not build, so callers run EnsureBuilt first.
    /// </summary>
    private AccessibilitySnapshot BuildSnapshotCore()
    {
        AccessibilityNodeSnapshot[] nodes = new AccessibilityNodeSnapshot[_nodes.Count];
        for (int i = 0; i < _nodes.Count; i++)
        {
            AccessibilityNode node = _nodes[i];
            // Child ids are copied into a fresh array, so the snapshot does not share the node's
            // child list.
            string[] childIds = new string[node.Children.Count];
            for (int c = 0; c < childIds.Length; c++)
            {
                childIds[c] = node.Children[c].Id;
            }

            nodes[i] = new AccessibilityNodeSnapshot
            {
                Id = node.Id,
                ParentId = node.Parent?.Id,
                Role = node.Role,
                Name = node.Name,
                Description = node.Description,
                Value = node.Value,
                States = StateNames(node.State),
                Actions = ActionKinds(node.Actions),
                ChildIds = childIds,
                Bounds = node.Bounds,
                LabelledBy = node.LabelledBy,
                Controls = node.Controls,
                DescribedBy = node.DescribedBy,
                LiveRegion = ToPlatformPoliteness(node.LiveRegion),
                HeadingLevel = node.HeadingLevel,
                PosInSet = node.PosInSet,
                SetSize = node.SetSize,
                Text = node.Text is { } textInfo ? ToTextSnapshot(textInfo) : null
            };
        }

        // RootId is null only if the tree has never been built.
        return new AccessibilitySnapshot
        {
            Version = _version,
            RootId = _rootNode?.Id,
            Nodes = nodes
        };
    }

    /// <summary>
    /// Flags become names in a fixed order, so two snapshots with equal state list equal names.
    /// </summary>
    private static IReadOnlyList<string> StateNames(AccessibilityState state)
    {
        if (state == AccessibilityState.None)
        {
            return [];
        }

        List<string> names = new(4);
        if ((state & AccessibilityState.Disabled) != 0) names.Add("disabled");
        if ((state & AccessibilityState.Checked) != 0) names.Add("checked");
        if ((state & AccessibilityState.Mixed) != 0) names.Add("mixed");
        if ((state & AccessibilityState.Selected) != 0) names.Add("selected");
        if ((state & AccessibilityState.Expanded) != 0) names.Add("expanded");
        if ((state & AccessibilityState.Pressed) != 0) names.Add("pressed");
        if ((state & AccessibilityState.Invalid) != 0) names.Add("invalid");
        if ((state & AccessibilityState.Busy) != 0) names.Add("busy");
        if ((state & AccessibilityState.Hidden) != 0) names.Add("hidden");
        if ((state & AccessibilityState.Focused) != 0) names.Add("focused");
        if ((state & AccessibilityState.Required) != 0) names.Add("required");
        if ((state & AccessibilityState.ReadOnly) != 0) names.Add("readonly");
        if ((state & AccessibilityState.MultiSelectable) != 0) names.Add("multiselectable");
        if ((state & AccessibilityState.LiveRegion) != 0) names.Add("live");
        return names;
    }

    /// <summary>
    /// Actions become kinds in a fixed order that mirrors the flag declarations used here.
    /// </summary>
    private static IReadOnlyList<AccessibilityActionKind> ActionKinds(AccessibilityAction actions)
    {
        if (actions == AccessibilityAction.None)
        {
            return [];
        }

        List<AccessibilityActionKind> kinds = new(4);
        if ((actions & AccessibilityAction.Invoke) != 0) kinds.Add(AccessibilityActionKind.Invoke);
        if ((actions & AccessibilityAction.Focus) != 0) kinds.Add(AccessibilityActionKind.Focus);
        if ((actions & AccessibilityAction.Toggle) != 0) kinds.Add(AccessibilityActionKind.Toggle);
        if ((actions & AccessibilityAction.SetValue) != 0) kinds.Add(AccessibilityActionKind.SetValue);
        if ((actions & AccessibilityAction.Increment) != 0) kinds.Add(AccessibilityActionKind.Increment);
        if ((actions & AccessibilityAction.Decrement) != 0) kinds.Add(AccessibilityActionKind.Decrement);
        if ((actions & AccessibilityAction.ScrollIntoView) != 0) kinds.Add(AccessibilityActionKind.ScrollIntoView);
        if ((actions & AccessibilityAction.Expand) != 0) kinds.Add(AccessibilityActionKind.Expand);
        if ((actions & AccessibilityAction.Collapse) != 0) kinds.Add(AccessibilityActionKind.Collapse);
        return kinds;
    }

    private static AccessibilityTextSnapshot ToTextSnapshot(AccessibilityTextInfo text)
    {
        // Copies the text info field by field into the platform DTO.
        return new AccessibilityTextSnapshot
        {
            Value = text.Value,
            SelectionStart = text.SelectionStart,
            SelectionEnd = text.SelectionEnd,
            SelectionAnchor = text.SelectionAnchor,
            SelectionFocus = text.SelectionFocus,
            SelectedText = text.SelectedText,
            IsComposing = text.IsComposing,
            CompositionText = text.CompositionText,
            CompositionStart = text.CompositionStart,
            CompositionSelectionStart = text.CompositionSelectionStart,
            CompositionSelectionEnd = text.CompositionSelectionEnd
        };
    }

    private static AccessibilityPoliteness ToPlatformPoliteness(AccessibilityLiveRegion live)
    {
        // Off and any unlisted value map to Off.
        return live switch
        {
            AccessibilityLiveRegion.Polite => AccessibilityPoliteness.Polite,
            AccessibilityLiveRegion.Assertive => AccessibilityPoliteness.Assertive,
            _ => AccessibilityPoliteness.Off
        };
    }

    private static AccessibilityAction FromActionKind(AccessibilityActionKind action)
    {
        // Unmapped kinds give None, which Perform rejects.
        return action switch
        {
            AccessibilityActionKind.Invoke => AccessibilityAction.Invoke,
            AccessibilityActionKind.Focus => AccessibilityAction.Focus,
            AccessibilityActionKind.Toggle => AccessibilityAction.Toggle,
            AccessibilityActionKind.SetValue => AccessibilityAction.SetValue,
            AccessibilityActionKind.Increment => AccessibilityAction.Increment,
            AccessibilityActionKind.Decrement => AccessibilityAction.Decrement,
            AccessibilityActionKind.ScrollIntoView => AccessibilityAction.ScrollIntoView,
            AccessibilityActionKind.Expand => AccessibilityAction.Expand,
            AccessibilityActionKind.Collapse => AccessibilityAction.Collapse,
            _ => AccessibilityAction.None
        };
    }

    private static AccessibilityAction ToActionFlag(AccessibilityActionKind action) => FromActionKind(action);

    internal bool Perform(AccessibilityNode node, AccessibilityAction action, string value)
    {
        // Exactly one flag is required: x & (x - 1) clears the lowest bit, so Invoke|Focus is
        // nonzero and is rejected.
        if (node == null || action == AccessibilityAction.None || (action & (action - 1)) != 0)
        {
            return false;
        }

        // Only actions computed at build time are allowed, so a state change not yet rebuilt is
        // not seen here.
        if ((node.Actions & action) == 0)
        {
            return false;
        }

        Element element = node.Element;
        if (!element.IsAttached)
        {
            return false;
        }

        bool disabled = (node.State & AccessibilityState.Disabled) != 0;
        switch (action)
        {
            case AccessibilityAction.Invoke:
            case AccessibilityAction.Toggle:
            case AccessibilityAction.Expand:
            case AccessibilityAction.Collapse:
                // Invoke, Toggle, Expand and Collapse all become a click on the element; the
                // dispatcher's result is returned.
                return !disabled && _root.Input.DispatchClick(element);
            case AccessibilityAction.Focus:
                // Focus is attempted even on disabled nodes, and the element's Focus result is
                // returned.
                return element.Focus();
            case AccessibilityAction.SetValue:
                if (disabled || element is not InputElement { ReadOnly: false } valueOwner)
                {
                    return false;
                }

                // A null value clears the input to the empty string.
                valueOwner.SetValue(value ?? string.Empty);
                return true;
            case AccessibilityAction.Increment:
            case AccessibilityAction.Decrement:
                // HTML5 range-style steps flow through the element's own arrow-key handling, so the
                // semantic action lands exactly where a keyboard adjustment would.
                if (disabled || !element.IsFocusable)
                {
                    return false;
                }

                if (!element.IsFocused && !element.Focus())
                {
                    return false;
                }

                // Increment sends ArrowRight and Decrement sends ArrowLeft; the result is true
                // once both keys are dispatched, whether or not the value changed.
                DispatchArrow(action == AccessibilityAction.Increment ? PhysicalKey.ArrowRight : PhysicalKey.ArrowLeft);
                return true;
            case AccessibilityAction.ScrollIntoView:
                return ScrollIntoView(element);
        }

        return false;
    }

    private void DispatchArrow(PhysicalKey key)
    {
        InputManager input = _root.Input;
        // A key down and a matching key up are sent with no modifiers, no repeat and a zero
        // timestamp.
        RawKeyEvent press = new(RawKeyEventType.Down, key, KeyModifiers.None, false, 0, TimeSpan.Zero);
        input.DispatchKey(in press, null);
        RawKeyEvent release = new(RawKeyEventType.Up, key, KeyModifiers.None, false, 0, TimeSpan.Zero);
        _root.Input.DispatchKey(in release, null);
    }

    // Asks the root and every scrollable ancestor to bring the element into view.
    private bool ScrollIntoView(Element element)
    {
        // Returns true when at least one controller was asked to scroll, not when the position
        // changed; an element without a parent returns false.
        bool scrolled = false;
        int guard = 0;
        // The guard caps the walk at 10,000 ancestors.
        for (Element ancestor = element.Parent; ancestor != null && guard++ < 10000; ancestor = ancestor.Parent)
        {
            // The topmost ancestor is always asked, and any ancestor with scroll axes is asked
            // too; each uses nearest alignment.
            if (ancestor.Parent == null || RenderPipeline.ScrollAxes(ancestor) != ScrollAxes.None)
            {
                ancestor.ScrollController.ScrollIntoView(element, ScrollAlignment.Nearest);
                scrolled = true;
            }
        }

        return scrolled;
    }

    // --- ElementTreeObserver: structural mutations and authored-state changes invalidate the tree ---

    public override void OnChildInserted(Element parent, Element child) => Invalidate();

    /// <summary>
    /// Each observer callback invalidates without inspecting what changed, and each one bumps
    /// Version.
    /// </summary>
    public override void OnChildRemoved(Element parent, Element child) => Invalidate();

    public override void OnChildMoved(Element parent, Element child) => Invalidate();

    public override void OnIdChanged(Element element, string oldId) => Invalidate();

    public override void OnClassesChanged(Element element) => Invalidate();

    public override void OnAttributeChanged(Element element, string name, string oldValue) => Invalidate();

    public override void OnInlineStyleChanged(Element element) => Invalidate();

    public override void OnPseudoStatesChanged(Element element, PseudoStates oldStates) => Invalidate();

    public override void OnTextChanged(Element element) => Invalidate();

    public override void OnPropertyChanged(Element element, string name) => Invalidate();

    // --- semantic events (observers are the only route for structural change; geometry is diffed) ---

    private readonly List<AccessibilityEvent> _recentEvents = [];
    /// <summary>
    /// Selection version seen at the last rebuild; the minimum value guarantees a mismatch before
    /// the first build.
    /// </summary>
    private long _selectionVersion = long.MinValue;
    /// <summary>
    /// Retains the 64 most recent events by default.
    /// </summary>
    private int _recentEventLimit = 64;

    /// <summary>
    /// Reading builds first, so events from pending changes are included.
    /// </summary>
    public IReadOnlyList<AccessibilityEvent> RecentEvents
    {
        get
        {
            EnsureBuilt();
            return _recentEvents;
        }
    }

    /// <summary>
    /// Raised synchronously during a rebuild, after the event is stored in RecentEvents.
    /// </summary>
    public event Action<AccessibilityEvent> EventRaised;

    /// <summary>How many recent events are retained. Zero or negative disables retention (events still publish).</summary>
    public int RecentEventLimit
    {
        get => _recentEventLimit;
        // Negative values clamp to zero.
        set => _recentEventLimit = value < 0 ? 0 : value;
    }

    /// <summary>
    /// Clears only the retained list; the diff baseline and the announcement history stay.
    /// </summary>
    public void ClearEvents() => _recentEvents.Clear();

    /// <summary>
    /// Per-node values compared between builds. As a struct, an all-default record stands for a
    /// node missing from the previous build.
    /// </summary>
    private struct NodeRecord
    {
        public string Role, Name, Value, ParentId;
        public bool Focused;
        public bool Live;
        public AccessibilityLiveRegion LiveRegion;
        public int SelectionStart, SelectionEnd;
        public string TextValue;
        public string AnnounceText;
    }

    /// <summary>
    /// Captures the node values used for value, name, structure, focus and announcement diffs.
    /// </summary>
    private NodeRecord Record(AccessibilityNode node)
    {
        NodeRecord record = new()
        {
            Role = node.Role,
            Name = node.Name,
            Value = node.Value,
            ParentId = node.Parent?.Id,
            Focused = (node.State & AccessibilityState.Focused) != 0,
            Live = node.LiveRegion != AccessibilityLiveRegion.Off,
            LiveRegion = node.LiveRegion,
            TextValue = node.TextPattern?.Value,
        };
        if (node.LiveRegion != AccessibilityLiveRegion.Off)
        {
            // Live announcements carry the announced text (text pattern if present, else the naive
            // visible-text join) so diff events expose exactly what assistive tech hears.
            record.AnnounceText = node.TextPattern?.Value ?? Normalize(CollectVisibleText(node.Element));
        }

        // The text pattern's selection takes precedence over the input's text info when both
        // exist.
        if (node.TextPattern is { } pattern)
        {
            record.SelectionStart = pattern.SelectionStart;
            record.SelectionEnd = pattern.SelectionEnd;
        }
        else if (node.Text is { } text)
        {
            record.SelectionStart = text.SelectionStart;
            record.SelectionEnd = text.SelectionEnd;
        }

        return record;
    }

    private void PublishDiffEvents()
    {
        // Only the first node per id is recorded, matching the id index.
        Dictionary<string, NodeRecord> previous = _previousNodes;
        Dictionary<string, NodeRecord> current = new(_nodes.Count, StringComparer.Ordinal);
        for (int i = 0; i < _nodes.Count; i++)
        {
            AccessibilityNode node = _nodes[i];
            if (!current.ContainsKey(node.Id))
            {
                current.Add(node.Id, Record(node));
            }
        }

        // Only the first build stores the baseline without events; later builds compare against it
        // and then replace it.
        if (previous == null)
        {
            // First paint of this tree: establish the baseline without reporting the whole tree as new.
            _previousNodes = current;
            return;
        }

        PublishEvents(previous, current);
        _previousNodes = current;
    }

    private void PublishEvents(Dictionary<string, NodeRecord> previous, Dictionary<string, NodeRecord> current)
    {
        // The first focused record in dictionary enumeration order stands for focus; an event is
        // raised when that id changes, including to or from null.
        string oldFocus = FindFocused(previous);
        string newFocus = FindFocused(current);
        if (!string.Equals(oldFocus, newFocus, StringComparison.Ordinal))
        {
            Emit(new FocusChangedAccessibilityEvent(_version, newFocus, oldFocus));
        }

        foreach (AccessibilityNode node in _nodes)
        {
            if (!previous.TryGetValue(node.Id, out NodeRecord old))
            {
                continue;
            }

            NodeRecord now = current[node.Id];
            // Value, text value and both selection offsets are compared; the event carries Value,
            // falling back to TextValue.
            if (!string.Equals(old.Value, now.Value, StringComparison.Ordinal)
                || !string.Equals(old.TextValue, now.TextValue, StringComparison.Ordinal)
                || old.SelectionStart != now.SelectionStart
                || old.SelectionEnd != now.SelectionEnd)
            {
                Emit(new ValueChangedAccessibilityEvent(_version, node.Id, old.Value ?? old.TextValue, now.Value ?? now.TextValue));
            }

            if (!string.Equals(old.Name, now.Name, StringComparison.Ordinal))
            {
                Emit(new NameChangedAccessibilityEvent(_version, node.Id, old.Name, now.Name));
            }
        }

        List<string> additions = [];
        List<string> removals = [];
        bool structural = false;
        foreach (KeyValuePair<string, NodeRecord> entry in current)
        {
            // A new id, a changed role or a changed parent id counts as an addition; a node moved
            // under another parent therefore appears only in additions.
            if (!previous.TryGetValue(entry.Key, out NodeRecord old) || !string.Equals(old.Role, entry.Value.Role, StringComparison.Ordinal) || !string.Equals(old.ParentId, entry.Value.ParentId, StringComparison.Ordinal))
            {
                additions.Add(entry.Key);
                structural = true;
            }
        }

        foreach (KeyValuePair<string, NodeRecord> entry in previous)
        {
            // An id present before and absent now is a removal.
            if (!current.ContainsKey(entry.Key))
            {
                removals.Add(entry.Key);
                structural = true;
            }
        }

        if (structural)
        {
            Emit(new StructureChangedAccessibilityEvent(_version, additions, removals));
        }

        // Announcements run last, after focus, value, name and structure events for the same
        // build.
        foreach (AccessibilityNode node in _nodes)
        {
            if (node.LiveRegion == AccessibilityLiveRegion.Off)
            {
                continue;
            }

            string announced = current[node.Id].AnnounceText;
            if (string.IsNullOrEmpty(announced))
            {
                continue;
            }

            previous.TryGetValue(node.Id, out NodeRecord old);
            // An announcement happens for a new live node or for changed text.
            if (old.Equals(default(NodeRecord)) || !string.Equals(old.AnnounceText, announced, StringComparison.Ordinal))
            {
                // This history keeps the last text per id across builds, so a live region removed
                // and re-added with the same text is not announced again.
                _lastAnnouncements ??= new Dictionary<string, string>(StringComparer.Ordinal);
                if (_lastAnnouncements.TryGetValue(node.Id, out string prior) && string.Equals(prior, announced, StringComparison.Ordinal))
                {
                    // Identical text re-rendered with a new version (scroll/geometry/selection) is not a new announcement.
                    continue;
                }

                _lastAnnouncements[node.Id] = announced;
                Emit(new AnnouncementAccessibilityEvent(_version, node.Id, node.LiveRegion, announced));
            }
        }
    }

    /// <summary>
    /// Returns the first focused id in enumeration order, or null when no record is focused.
    /// </summary>
    private static string FindFocused(Dictionary<string, NodeRecord> nodes)
    {
        foreach (KeyValuePair<string, NodeRecord> entry in nodes)
        {
            if (entry.Value.Focused)
            {
                return entry.Key;
            }
        }

        return null;
    }

    /// <summary>
    /// Null until the first build, and then replaced on every build.
    /// </summary>
    private Dictionary<string, NodeRecord> _previousNodes;
    /// <summary>
    /// Created on the first announcement.
    /// </summary>
    private Dictionary<string, string> _lastAnnouncements;

    /// <summary>
    /// Appends, trims the oldest entries down to the limit, and then raises the event. With a limit
    /// of 64 and 65 entries, one is removed; with a limit of zero the list is emptied after each
    /// add.
    /// </summary>
    private void Emit(AccessibilityEvent evt)
    {
        _recentEvents.Add(evt);
        int limit = _recentEventLimit;
        if (limit >= 0 && _recentEvents.Count > limit)
        {
            _recentEvents.RemoveRange(0, _recentEvents.Count - limit);
        }

        EventRaised?.Invoke(evt);
    }

    /// <summary>
    /// Handle returned by ConnectBridge. Disposing it again does nothing, and disposing an old
    /// handle after a newer ConnectBridge leaves the newer bridge connected.
    /// </summary>
    private sealed class BridgeConnection : IDisposable
    {
        private AccessibilityTree _tree;
        private readonly AccessibilityBridge _bridge;

        public BridgeConnection(AccessibilityTree tree, AccessibilityBridge bridge)
        {
            _tree = tree;
            _bridge = bridge;
        }

        public void Dispose()
        {
            AccessibilityTree tree = _tree;
            if (tree == null)
            {
                return;
            }

            // The tree reference is cleared before disconnecting, so later Dispose calls return
            // early.
            _tree = null;
            if (ReferenceEquals(tree._bridge, _bridge))
            {
                tree.DisconnectBridge();
            }
        }
    }
}
