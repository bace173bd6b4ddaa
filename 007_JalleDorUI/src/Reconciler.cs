/*
 * Reconciles a parent fiber's existing child fibers against a newly built node list or single
 * node, then makes host elements' child lists match the result. ReconcileChildren is the entry
 * point. When counts match it first tries a side-effect-free in-place pass; otherwise it matches
 * old fibers by type plus key, or by per-type position among unkeyed siblings, using a per-pass
 * stamp to mark claimed fibers. Update, Mount and Render recurse back into ReconcileChildren for
 * nested children, and components build under reactive tracking before their output is reconciled.
 * SyncHost flattens fibers into host elements and applies inserts, moves and removals, reporting
 * them to the root. Scratch lists, dictionaries and stacks are pooled on the instance, and three
 * increasing counters carry state between calls.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace JalleDor.UI;

/// <summary>
/// Keeps pools as stacks so that recursive reconciliation, which rents again before returning,
/// always gets a distinct scratch object.
/// </summary>
internal sealed class Reconciler
{
    /// <summary>
    /// When both old and new child counts are at most this, matching uses nested scans instead of
    /// dictionaries; the same threshold selects the pairwise duplicate check on first mount.
    /// </summary>
    private const int LinearMatchLimit = 8;
    private readonly UIRoot _root;
    /// <summary>
    /// Incremented once per matching pass. A fiber whose Stamp equals the current value was already
    /// claimed in this pass, so a later node with the same key is treated as a duplicate. Because
    /// it only grows, stamps left from earlier passes never match.
    /// </summary>
    private long _stamp;
    /// <summary>
    /// Bumped whenever children are mounted, rebuilt or unmounted; TryReconcileInPlace compares it
    /// before and after updating to decide whether the host needs syncing.
    /// </summary>
    private long _hostMutationSerial;
    /// <summary>
    /// Separate counter used only by SyncHost to mark which elements belong in the desired child
    /// list.
    /// </summary>
    private long _syncStamp;

    private readonly Stack<List<Element>> _elementLists = new();
    private readonly Stack<List<Fiber>> _fiberLists = new();

    public Reconciler(UIRoot root)
    {
        _root = root;
    }

    /// <summary>
    /// Exactly one of list or single describes the new children; when list is non-null its Count is
    /// used. For example, list null with single set gives total 1, and both null gives 0.
    /// </summary>
    public void ReconcileChildren(Fiber parent, NodeList? list, Node? single, Component owner)
    {
        var total = list?.Count ?? (single is not null ? 1 : 0);
        var old = parent.Children;
        var oldCount = old?.Count ?? 0;

        if (total == 0 && oldCount == 0)
            return;

        // No old fibers means nothing can be matched, so every node is mounted in order. An
        // existing empty list is reused. Mount returns null after reporting an error, and such
        // nodes are dropped, so Children can end up shorter than total.
        if (oldCount == 0)
        {
            parent.HadDuplicateKeys = false;
            // The bump lets an enclosing TryReconcileInPlace, whose Update led here, notice that
            // the host's flattened children changed.
            _hostMutationSerial++;
            // Duplicate keys are only reported here; every node is still mounted.
            if (list is not null && total > 1)
                ReportDuplicateKeysOnMount(parent, list, total, owner);

            var mounted = old ?? new List<Fiber>(total);
            if (old is not null) mounted.Clear();
            if (list is not null)
            {
                for (var i = 0; i < total; i++)
                {
                    var c = Mount(list[i], parent, owner);
                    if (c is not null) mounted.Add(c);
                }
            }
            else
            {
                var c = Mount(single!, parent, owner);
                if (c is not null) mounted.Add(c);
            }
            parent.Children = mounted;
            if (parent.IsHost) SyncHost(parent);
            return;
        }

        // Same count and no duplicate keys in the previous pass. A HadDuplicateKeys parent always
        // takes the full path, which re-runs duplicate detection. TryReconcileInPlace returns
        // false before touching anything if any position mismatches.
        if (oldCount == total && total > 0 && !parent.HadDuplicateKeys &&
            TryReconcileInPlace(parent, old!, list, single, total, owner))
        {
            return;
        }

        parent.HadDuplicateKeys = false;
        _hostMutationSerial++;

        // Rented arrays can be longer than requested and hold stale entries; only the first total
        // slots are read, and each is written by the matchers below.
        var matches = ArrayPool<Fiber>.Shared.Rent(Math.Max(total, 1));
        try
        {
            var stamp = ++_stamp;

            // Reaching here means old fibers exist. If there are no new nodes, nothing is claimed,
            // so every old fiber's stamp differs and all of them are unmounted below.
            if (oldCount > 0 && total > 0)
            {
                // Example: 5 old and 9 new children use the hashed matcher because 9 exceeds the
                // limit.
                if (oldCount <= LinearMatchLimit && total <= LinearMatchLimit)
                    MatchLinear(parent, old!, list, single, total, matches, stamp, owner);
                else
                    MatchHashed(parent, old!, list, single, total, matches, stamp, owner);
            }
            else
            {
                Array.Clear(matches, 0, total);
                if (oldCount == 0 && list is not null && total > 1)
                    ReportDuplicateKeysOnMount(parent, list, total, owner);
            }

            // Unmounting every fiber that was not stamped in this pass happens before new fibers
            // are mounted.
            if (oldCount > 0)
            {
                for (var i = 0; i < oldCount; i++)
                {
                    var f = old![i];
                    if (f.Stamp != stamp)
                        Unmount(f);
                }
            }

            // The new order is built in a pooled list: matched fibers are updated in place, and
            // unmatched nodes are mounted fresh.
            var next = RentFiberList();
            for (var i = 0; i < total; i++)
            {
                var n = list is not null ? list[i] : single!;
                var f = matches[i];
                if (f is not null)
                {
                    Update(f, n, owner);
                    next.Add(f);
                }
                else
                {
                    var c = Mount(n, parent, owner);
                    if (c is not null) next.Add(c);
                }
            }

            // The existing list object is refilled rather than replaced, so anything holding
            // parent.Children keeps seeing the current children.
            if (old is null)
                parent.Children = new List<Fiber>(next);
            else
            {
                old.Clear();
                old.AddRange(next);
            }
            ReturnFiberList(next);
        }
        finally
        {
            // Clearing in finally means the pooled array keeps no fiber references, even if a
            // mount or update throws.
            Array.Clear(matches, 0, Math.Max(total, 1));
            ArrayPool<Fiber>.Shared.Return(matches);
        }

        if (parent.IsHost) SyncHost(parent);
    }

    /// <summary>
    /// Works in two phases. First every position is checked for matching type, key and component
    /// adoption, with no side effects, so returning false leaves the caller free to fall back. Then
    /// each old fiber is updated with the node at its own index.
    /// </summary>
    private bool TryReconcileInPlace(
        Fiber parent, List<Fiber> old, NodeList? list, Node? single, int count, Component owner)
    {
        // The span is only read during the check phase; the update phase indexes the list instead.
        var oldSpan = CollectionsMarshal.AsSpan(old);

        if (list is not null)
        {
            var ns = list.AsSpan();
            for (var i = 0; i < count; i++)
            {
                var f = oldSpan[i];
                var node = ns[i];
                if (f.Type != node.MatchType) return false;
                if (!KeysEqual(f.Key, node.Key)) return false;
                if (f.Kind == FiberKind.Component && !ComponentCanAdopt(f.Component!, (Component)node))
                    return false;
            }
        }
        else
        {
            var f = oldSpan[0];
            if (f.Type != single!.MatchType) return false;
            if (!KeysEqual(f.Key, single.Key)) return false;
            if (f.Kind == FiberKind.Component && !ComponentCanAdopt(f.Component!, (Component)single))
                return false;
        }

        var serialBefore = _hostMutationSerial;
        // For the root, SyncHost appends the overlay element when it is attached, so a change in
        // attachment alters the host's children even if no fiber changed.
        var visibleBefore = parent.Kind == FiberKind.Root && _root.Overlay.IsAttached;

        if (list is not null)
        {
            for (var i = 0; i < count; i++)
                Update(old[i], list[i], owner);
        }
        else
        {
            Update(old[0], single!, owner);
        }

        if (parent.IsHost)
        {
            var visibleAfter = parent.Kind == FiberKind.Root && _root.Overlay.IsAttached;
            if (_hostMutationSerial != serialBefore || visibleBefore != visibleAfter)
                SyncHost(parent);
        }

        return true;
    }

    /// <summary>
    /// Null equals only null; otherwise reference equality or Equals decides. For example, two
    /// boxed ints with value 3 are equal.
    /// </summary>
    private static bool KeysEqual(object? a, object? b)
    {
        if (a is null) return b is null;
        return b is not null && (ReferenceEquals(a, b) || a.Equals(b));
    }

    /// <summary>
    /// The same instance always adopts; otherwise the live component decides whether it can take
    /// the carrier's props.
    /// </summary>
    private static bool ComponentCanAdopt(Component live, Component carrier) =>
        ReferenceEquals(live, carrier) || live.InvokeCanAdoptProps(carrier);

    /// <summary>
    /// For a keyed node, only the first old fiber of the same type with an equal key is considered.
    /// If that fiber was already claimed in this pass, a duplicate is reported and the node stays
    /// unmatched, so it is mounted fresh.
    /// </summary>
    private void MatchLinear(
        Fiber parent, List<Fiber> old, NodeList? list, Node? single, int count,
        Fiber?[] matches, long stamp, Component owner)
    {
        for (var i = 0; i < count; i++)
        {
            var node = list is not null ? list[i] : single!;
            var type = node.MatchType;
            var key = node.Key;
            Fiber? found = null;

            if (key is not null)
            {
                for (var j = 0; j < old.Count; j++)
                {
                    var f = old[j];
                    if (f.Type != type || f.Key is null || !f.Key.Equals(key)) continue;
                    if (f.Stamp == stamp)
                    {
                        parent.HadDuplicateKeys = true;
                        ReportDuplicateKey(type, key, owner);
                    }
                    else
                    {
                        found = f;
                    }
                    break;
                }
            }
            else
            {
                // An unkeyed node matches the old unkeyed fiber of its type at the same rank.
                // Example: new [A, B(key), A]; for i=2, seen is 1, so the second unkeyed A among
                // old fibers is taken. For a single node, seen stays 0.
                var seen = 0;
                if (list is not null)
                {
                    for (var j = 0; j < i; j++)
                    {
                        var prior = list[j];
                        if (prior.Key is null && prior.MatchType == type)
                            seen++;
                    }
                }
                for (var j = 0; j < old.Count; j++)
                {
                    var f = old[j];
                    if (f.Key is not null || f.Type != type) continue;
                    if (seen == 0) { found = f; break; }
                    seen--;
                }
            }

            // Accept can reject a component fiber; the fiber is then left unstamped, so it is
            // unmounted and the node is mounted instead.
            matches[i] = Accept(found, node, stamp);
        }
    }

    /// <summary>
    /// Applies the same rule as MatchLinear through a dictionary. Keyed fibers map under (type,
    /// key, -1), and unkeyed fibers under (type, null, n), where n counts earlier unkeyed siblings
    /// of that type. If old fibers share a MatchKey, only the first enters the map; later ones are
    /// never matched and are unmounted.
    /// </summary>
    private void MatchHashed(
        Fiber parent, List<Fiber> old, NodeList? list, Node? single, int count,
        Fiber?[] matches, long stamp, Component owner)
    {
        var map = RentKeyedMap();
        var ordinals = RentOrdinalMap();
        try
        {
            for (var i = 0; i < old.Count; i++)
            {
                var f = old[i];
                MatchKey mk;

                if (f.Key is not null)
                {
                    mk = new MatchKey(f.Type, f.Key, -1);
                }
                else
                {
                    ordinals.TryGetValue(f.Type, out var o);
                    ordinals[f.Type] = o + 1;
                    mk = new MatchKey(f.Type, null, o);
                }

                if (!map.ContainsKey(mk))
                    map.Add(mk, f);
            }

            // Resetting lets ordinals for new nodes count from zero, so the nth unkeyed node of a
            // type lines up with the nth unkeyed old fiber of that type.
            ordinals.Clear();

            for (var i = 0; i < count; i++)
            {
                var node = list is not null ? list[i] : single!;
                var type = node.MatchType;
                MatchKey mk;

                if (node.Key is not null)
                {
                    mk = new MatchKey(type, node.Key, -1);
                }
                else
                {
                    ordinals.TryGetValue(type, out var o);
                    ordinals[type] = o + 1;
                    mk = new MatchKey(type, null, o);
                }

                Fiber? cand = null;
                if (map.TryGetValue(mk, out var f0))
                {
                    // The map fiber already carries this pass's stamp only if an earlier new node
                    // with the same MatchKey claimed it.
                    if (f0.Stamp == stamp)
                    {
                        parent.HadDuplicateKeys = true;
                        ReportDuplicateKey(type, node.Key, owner);
                    }
                    else
                    {
                        cand = f0;
                    }
                }

                matches[i] = Accept(cand, node, stamp);
            }
        }
        finally
        {
            ReturnKeyedMap(map);
            ReturnOrdinalMap(ordinals);
        }
    }

    /// <summary>
    /// Dictionary pools are cleared on return, so a rented map always starts empty.
    /// </summary>
    private Dictionary<MatchKey, Fiber> RentKeyedMap()
    {
        if (_keyedPool.Count > 0)
            return _keyedPool.Pop();
        return new Dictionary<MatchKey, Fiber>();
    }

    private void ReturnKeyedMap(Dictionary<MatchKey, Fiber> map)
    {
        map.Clear();
        _keyedPool.Push(map);
    }

    private Dictionary<Type, int> RentOrdinalMap()
    {
        if (_ordinalPool.Count > 0)
            return _ordinalPool.Pop();
        return new Dictionary<Type, int>();
    }

    private void ReturnOrdinalMap(Dictionary<Type, int> map)
    {
        map.Clear();
        _ordinalPool.Push(map);
    }

    /// <summary>
    /// This shared set is used only while it is empty; if it is in use, a fresh set is created
    /// instead.
    /// </summary>
    private readonly HashSet<MatchKey> _mountSeenKeys = new();

    /// <summary>
    /// On first mount there are no old fibers to claim, so duplicates are found among the nodes
    /// themselves. Every repeat after the first occurrence is reported. Example: keys a, a, a of
    /// one type give two reports on both the pairwise and the hashed path.
    /// </summary>
    private void ReportDuplicateKeysOnMount(Fiber parent, NodeList list, int count, Component owner)
    {
        if (count <= LinearMatchLimit)
        {
            for (var i = 1; i < count; i++)
            {
                var key = list[i].Key;
                if (key is null) continue;

                var type = list[i].MatchType;
                for (var j = 0; j < i; j++)
                {
                    var p = list[j];
                    if (p.Key is null || p.MatchType != type || !p.Key.Equals(key))
                        continue;

                    parent.HadDuplicateKeys = true;
                    ReportDuplicateKey(type, key, owner);
                    break;
                }
            }
            return;
        }

        // The set is created lazily, on the first keyed node, so all-unkeyed lists allocate
        // nothing.
        HashSet<MatchKey>? seen = null;
        try
        {
            for (var i = 0; i < count; i++)
            {
                var node = list[i];
                if (node.Key is null) continue;

                if (seen is null)
                {
                    seen = _mountSeenKeys.Count == 0 ? _mountSeenKeys : new HashSet<MatchKey>();
                    seen.EnsureCapacity(count);
                }

                var type = node.MatchType;
                if (!seen.Add(new MatchKey(type, node.Key, -1)))
                {
                    parent.HadDuplicateKeys = true;
                    ReportDuplicateKey(type, node.Key, owner);
                }
            }
        }
        finally
        {
            // Only the shared set is cleared; a freshly created set is simply dropped.
            if (seen == _mountSeenKeys)
                _mountSeenKeys.Clear();
        }
    }

    /// <summary>
    /// Returns null, leaving the fiber unclaimed, when a component fiber's live instance cannot
    /// adopt the new carrier. Otherwise it stamps the fiber as claimed for this pass.
    /// </summary>
    private static Fiber? Accept(Fiber? found, Node node, long stamp)
    {
        if (found is null) return null;
        if (found.Kind == FiberKind.Component)
        {
            var live = found.Component!;
            var carrier = (Component)node;
            if (!ReferenceEquals(live, carrier) && !live.InvokeCanAdoptProps(carrier))
                return null;
        }
        found.Stamp = stamp;
        return found;
    }

    /// <summary>
    /// Text fibers skip the stack check because they never recurse. When the stack is low, the
    /// error is reported against owner and the subtree is left as it was.
    /// </summary>
    private void Update(Fiber f, Node node, Component owner)
    {
        if (f.Kind is not FiberKind.Text && !StackGuard.HasSufficientStack())
        {
            _root.ReportError(StackGuard.CreateException(), owner, ErrorPhase.Build);
            return;
        }

        switch (f.Kind)
        {
            case FiberKind.Element:
            {
                var en = (ElementNode)node;
                // The same node instance means nothing to apply, so both diffing and child
                // reconciliation are skipped.
                if (ReferenceEquals(en, f.ElementNode)) return;
                // Diff receives the previous node and the live element, so only differences are
                // applied; the new node is recorded before its children are reconciled.
                en.Diff(f.ElementNode, f.Element);
                f.ElementNode = en;
                ReconcileChildren(f, en.ChildrenOrNull, null, owner);
                return;
            }
            case FiberKind.Text:
            {
                var tn = (TextNode)node;
                // SetText runs only when the node instance differs.
                if (ReferenceEquals(tn, f.TextNode)) return;
                ((TextNodeElement)f.Element!).SetText(tn.Text);
                f.TextNode = tn;
                return;
            }
            case FiberKind.Fragment:
            {
                var fg = (Fragment)node;
                if (ReferenceEquals(fg, f.FragmentNode)) return;
                f.FragmentNode = fg;
                ReconcileChildren(f, fg.ChildrenOrNull, null, owner);
                return;
            }
            case FiberKind.Portal:
            {
                var pt = (Portal)node;
                if (ReferenceEquals(pt, f.PortalNode)) return;
                f.PortalNode = pt;
                ReconcileChildren(f, pt.ChildrenOrNull, null, owner);
                return;
            }
            case FiberKind.Component:
                UpdateComponent(f.Component!, (Component)node);
                return;
        }
    }

    /// <summary>
    /// Renders when props changed and were adopted, when a rebuild was forced, or when the observer
    /// is not clean and the runtime says it should run. A component already built in the current
    /// frame is deferred unless an extra build is allowed: the force flag is set and a rebuild is
    /// scheduled, so the deferred pass renders even if props then look equal.
    /// </summary>
    private void UpdateComponent(Component live, Component carrier)
    {
        var needsRender = false;

        if (!ReferenceEquals(live, carrier) && !live.InvokePropsEqual(carrier))
        {
            live.InvokeAdoptProps(carrier);
            needsRender = true;
        }

        if (!needsRender)
        {
            var obs = live._observer!;
            needsRender = live._forceRebuild ||
                          (obs._status != CellStatus.Clean && ReactiveRuntime.ShouldRun(obs));
        }

        if (!needsRender)
            return;

        if (live._builtFrame == _root.FrameNumber && !live._extraBuildAllowed)
        {
            live._forceRebuild = true;
            _root.ScheduleRebuild(live);
            return;
        }

        Render(live, firstMount: false);
    }

    /// <summary>
    /// Creates one fiber per node kind. Elements, fragments and portals recurse into their
    /// children, and components render immediately. Returns null after reporting an error when the
    /// stack is low, a component instance is already in use, or the node type is not handled.
    /// </summary>
    private Fiber? Mount(Node node, Fiber parent, Component owner)
    {
        if (!StackGuard.HasSufficientStack())
        {
            _root.ReportError(StackGuard.CreateException(), owner, ErrorPhase.Build);
            return null;
        }

        switch (node)
        {
            case TextNode tn:
            {
                var el = new TextNodeElement(tn.Text) { _owner = owner };
                return new Fiber
                {
                    Kind = FiberKind.Text,
                    Type = typeof(TextNode),
                    Key = tn.Key,
                    Parent = parent,
                    Element = el,
                    TextNode = tn,
                };
            }
            case ElementNode en:
            {
                var el = en.CreateElement();
                el._owner = owner;
                var f = new Fiber
                {
                    Kind = FiberKind.Element,
                    Type = en.MatchType,
                    Key = en.Key,
                    Parent = parent,
                    Element = el,
                    ElementNode = en,
                };
                // Passing null as the previous node makes Diff apply every property, before any
                // children are mounted.
                en.Diff(null, el);
                ReconcileChildren(f, en.ChildrenOrNull, null, owner);
                return f;
            }
            case Fragment fg:
            {
                var f = new Fiber
                {
                    Kind = FiberKind.Fragment,
                    Type = typeof(Fragment),
                    Key = fg.Key,
                    Parent = parent,
                    FragmentNode = fg,
                };
                ReconcileChildren(f, fg.ChildrenOrNull, null, owner);
                return f;
            }
            case Portal pt:
            {
                // A portal gets an overlay layer as its element; CollectHosts skips portals, so
                // its children never enter the enclosing host's child list.
                var layer = _root.Overlay.CreateLayer(pt.ZOrder, owner);
                var f = new Fiber
                {
                    Kind = FiberKind.Portal,
                    Type = typeof(Portal),
                    Key = pt.Key,
                    Parent = parent,
                    Element = layer,
                    PortalNode = pt,
                };
                ReconcileChildren(f, pt.ChildrenOrNull, null, owner);
                return f;
            }
            case Component c:
            {
                // A component instance can back only one fiber; a set _mounted flag or an existing
                // _fiber means it is already in use.
                if (c._mounted || c._fiber is not null)
                {
                    _root.ReportError(new InvalidOperationException(
                        $"组件实例 {c.GetType().Name} 已经挂载在别处：Build() 每次都应创建新的组件对象，不能复用。"), owner, ErrorPhase.Build);
                    return null;
                }

                var f = new Fiber
                {
                    Kind = FiberKind.Component,
                    Type = c.MatchType,
                    Key = c.Key,
                    Parent = parent,
                    Component = c,
                };
                var obs = c.EnsureLive();
                obs.Fiber = f;
                obs.Root = _root;
                obs.Parent = owner;
                // Depth is 0 without an owner and one more than the owner's depth otherwise.
                obs.Depth = owner is null ? 0 : owner._depth + 1;
                obs.Mounted = true;

                // Component styles are registered before the first build.
                _root.RegisterComponentStyles(c);
                Render(c, firstMount: true);
                return f;
            }
        }

        _root.ReportError(new NotSupportedException($"不支持的节点类型：{node.GetType().FullName}"), owner, ErrorPhase.Build);
        return null;
    }

    /// <summary>
    /// Records the build frame, clears the force and extra-build flags, and marks the observer
    /// clean before building. The build runs inside a reactive tracking frame. Its exceptions are
    /// caught so that PopFrame and EndBuild always run. On a build error, the error is reported and
    /// the existing children are left untouched. Otherwise the single built node is reconciled
    /// under the component's fiber and a commit is queued.
    /// </summary>
    public void Render(Component c, bool firstMount)
    {
        c._builtFrame = _root.FrameNumber;
        c._forceRebuild = false;
        c._extraBuildAllowed = false;

        var obs = c._observer!;
        // Setting Clean before the build lets a change signalled during the build be detected
        // afterwards.
        obs._status = CellStatus.Clean;

        var rt = ReactiveRuntime.Current;
        var frame = rt.PushFrame(obs);
        Node? node = null;
        Exception? buildError = null;
        var poked = false;
        try
        {
            try { node = c.InvokeBuild(); }
            catch (Exception ex) { buildError = ex; }

            poked = rt.FinishTracking(obs, frame);
        }
        finally
        {
            rt.PopFrame();
            c.EndBuild(buildError is null);
        }

        // A poke during tracking only leads to a rebuild if nothing else already moved the status
        // off Clean.
        if (poked && obs._status == CellStatus.Clean)
        {
            obs._status = CellStatus.Dirty;
            _root.ScheduleRebuild(c);
        }

        if (buildError is not null)
        {
            _root.ReportError(buildError, c, ErrorPhase.Build);
            return;
        }

        ReconcileChildren(c._fiber!, null, node, c);
        _root.EnqueueCommit(c);
    }

    /// <summary>
    /// Re-renders one component outside its parent's pass. The component's flattened host elements
    /// are compared before and after the render, and the nearest host ancestor is synced only if
    /// that sequence changed by reference. If rendering leaves the component without a fiber,
    /// nothing is synced.
    /// </summary>
    public void RebuildStandalone(Component c)
    {
        var oldHosts = RentElementList();
        var newHosts = RentElementList();
        try
        {
            CollectHosts(c._fiber!, oldHosts);
            Render(c, firstMount: false);
            if (c._fiber is null) return;

            CollectHosts(c._fiber, newHosts);
            if (!SameSequence(oldHosts, newHosts))
                SyncHost(HostOf(c._fiber));
        }
        finally
        {
            ReturnElementList(oldHosts);
            ReturnElementList(newHosts);
        }
    }

    /// <summary>
    /// Cleanup for the whole subtree runs first, and only then is component state reset and refs
    /// and layers released.
    /// </summary>
    public void Unmount(Fiber f)
    {
        _hostMutationSerial++;
        RunUnmountCallbacks(f);
        Detach(f);
    }

    private readonly Stack<(Fiber, int)> _unmountStack = new();
    private readonly Stack<Fiber> _detachStack = new();

    /// <summary>
    /// Walks the subtree depth-first without recursion, so depth is not bounded by the call stack.
    /// Each stack entry holds a fiber and the index of its next child. BeginUnmount runs on entry
    /// (parents first) and FinishUnmount after all children (children first). Example: A with
    /// children B and C gives begin A, begin B, finish B, begin C, finish C, finish A.
    /// </summary>
    private void RunUnmountCallbacks(Fiber top)
    {
        // The shared stack is reused only when empty, so an unmount triggered from a callback
        // mid-walk gets its own stack.
        var stack = _unmountStack.Count == 0 ? _unmountStack : new Stack<(Fiber, int)>();
        BeginUnmount(top);
        stack.Push((top, 0));
        while (stack.Count > 0)
        {
            var (f, i) = stack.Pop();
            var ch = f.Children;
            if (ch is not null && i < ch.Count)
            {
                stack.Push((f, i + 1));
                var child = ch[i];
                BeginUnmount(child);
                stack.Push((child, 0));
            }
            else
            {
                FinishUnmount(f);
            }
        }
    }

    private static void BeginUnmount(Fiber f)
    {
        if (f.Kind == FiberKind.Component)
            f.Component!._unmounting = true;
    }

    /// <summary>
    /// Cleanups run before OnUnmount, and OnUnmount runs only if the mount callback had run. Its
    /// exceptions are reported without stopping the walk. Finally the observer is unlinked from its
    /// reactive dependencies.
    /// </summary>
    private void FinishUnmount(Fiber f)
    {
        if (f.Kind != FiberKind.Component)
            return;

        var c = f.Component!;
        c.RunAllCleanups(_root);
        if (c._mountCalled)
        {
            try { c.InvokeOnUnmount(); }
            catch (Exception ex) { _root.ReportError(ex, c, ErrorPhase.Unmount); }
        }

        if (c._observer is not null)
            ReactiveRuntime.UnlinkAll(c._observer);
    }

    /// <summary>
    /// Pre-order walk; children are pushed in reverse so they pop in list order. Elements are not
    /// removed from hosts here; SyncHost does that when the owning host is next synced.
    /// </summary>
    private void Detach(Fiber top)
    {
        var stack = _detachStack.Count == 0 ? _detachStack : new Stack<Fiber>();
        stack.Push(top);
        while (stack.Count > 0)
        {
            var f = stack.Pop();
            var ch = f.Children;
            if (ch is not null)
                for (var i = ch.Count - 1; i >= 0; i--)
                    stack.Push(ch[i]);

            switch (f.Kind)
            {
                case FiberKind.Element:
                {
                    // The ref is cleared only if it still points at this fiber's element, so a ref
                    // already moved to another element keeps its value.
                    var r = f.ElementNode?.Ref;
                    if (r is not null && ReferenceEquals(r.Current, f.Element))
                        r.Current = null;
                    break;
                }
                case FiberKind.Portal:
                    _root.Overlay.RemoveLayer(f.Element!);
                    break;
                case FiberKind.Component:
                {
                    var c = f.Component!;
                    // Resetting every lifecycle field makes the instance read as unmounted, which
                    // also satisfies the reuse check in Mount.
                    c._mounted = false;
                    c._unmounting = false;
                    c._mountCalled = false;
                    c._forceRebuild = false;
                    c._extraBuildAllowed = false;
                    c._builtFrame = -1;
                    c._fiber = null;
                    c._root = null;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Flattens fibers into host elements. Element and text fibers contribute their own element
    /// without descending, since their children belong to them. Other non-portal fibers are
    /// transparent, and portals are skipped. Example: Fragment[Text t, Component→Element e] yields
    /// [t, e].
    /// </summary>
    public static void CollectHosts(Fiber f, List<Element> into)
    {
        var ch = f.Children;
        if (ch is null)
            return;
        for (var i = 0; i < ch.Count; i++)
        {
            var c = ch[i];
            if (c.Kind == FiberKind.Element || c.Kind == FiberKind.Text)
                into.Add(c.Element!);
            else if (c.Kind != FiberKind.Portal)
                CollectHosts(c, into);
        }
    }

    /// <summary>
    /// Searches ancestors only, never f itself, and throws if no host ancestor exists.
    /// </summary>
    private static Fiber HostOf(Fiber f)
    {
        var p = f.Parent;
        while (p is not null && !p.IsHost) p = p.Parent;
        return p ?? throw new InvalidOperationException("实例没有宿主。");
    }

    private static bool SameSequence(List<Element> a, List<Element> b)
    {
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
            if (!ReferenceEquals(a[i], b[i])) return false;
        return true;
    }

    /// <summary>
    /// Makes host.MutableChildren equal the desired sequence from CollectHosts, plus the overlay
    /// element for an attached root. Three cases apply: already identical (return early), currently
    /// empty (bulk insert), or a general diff that classifies removals, inserts and moves and
    /// notifies the root of each when the host is tracked.
    /// </summary>
    public void SyncHost(Fiber hostFiber)
    {
        var host = hostFiber.Element!;
        var desiredBuffer = RentElementList();
        try
        {
        CollectHosts(hostFiber, desiredBuffer);

        if (hostFiber.Kind == FiberKind.Root && _root.Overlay.IsAttached)
            desiredBuffer.Add(_root.Overlay.Element);

        var desiredList = desiredBuffer;

        var current = host.MutableChildren;
        // Matching references alone is not enough; each element's _parent must also still be this
        // host.
        if (desiredList.Count == current.Count)
        {
            var same = true;
            for (var i = 0; i < desiredList.Count; i++)
            {
                if (!ReferenceEquals(desiredList[i], current[i]) ||
                    !ReferenceEquals(desiredList[i]._parent, host))
                {
                    same = false;
                    break;
                }
            }
            if (same) return;
        }

        // With no current children, every desired element is new and must be parentless, otherwise
        // this throws. The current list is reused unless it has zero capacity. Insert
        // notifications go from last to first.
        if (current.Count == 0)
        {
            var n = desiredList.Count;
            var tracked = host._root is not null;
            var target = current.Capacity == 0 ? new List<Element>(n) : current;
            target.Clear();
            for (var i = 0; i < n; i++)
            {
                var d = desiredList[i];
                if (d._parent is not null)
                {
                    throw new InvalidOperationException(
                        $"元素 {d} 已有父节点，不能再插入到 {host}。");
                }
                d._parent = host;
                target.Add(d);
            }
            host.ReplaceChildren(target);
            for (var i = 0; i < n; i++)
            {
                var d = target[i];
                if (tracked)
                    Element.SetRootRecursive(d, _root);
                d.MarkInsertedDirty();
            }
            if (tracked && _root.HasTreeObservers)
            {
                for (var i = n - 1; i >= 0; i--)
                {
                    _root.NotifyChildInserted(host, target[i]);
                }
            }
            host.MarkDirty(ElementDirtyFlags.Children | ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
            return;
        }

        // Desired elements get this sync's stamp; any current element without it is being removed.
        var stamp = ++_syncStamp;
        foreach (var d in desiredList)
            d._syncStamp = stamp;

        var tracked2 = host._root is not null;

        List<Element>? removed = null;
        for (var i = 0; i < current.Count; i++)
        {
            var c = current[i];
            // _index records each current element's old position for the lookup below.
            c._index = i;
            if (c._syncStamp != stamp && ReferenceEquals(c._parent, host))
            {
                // Clearing _parent immediately means a removed element is treated as not present
                // when indices are computed.
                c._parent = null;
                (removed ??= new List<Element>()).Add(c);
            }
        }

        var count = desiredList.Count;
        var indices = ArrayPool<int>.Shared.Rent(Math.Max(count, 1));
        var inLis = ArrayPool<bool>.Shared.Rent(Math.Max(count, 1));
        var flags = ArrayPool<byte>.Shared.Rent(Math.Max(count, 1));
        try
        {
            var hasInsert = false;
            var hasMove = false;
            for (var i = 0; i < count; i++)
            {
                var d = desiredList[i];
                // Example: current [a, b, c] and desired [c, a, d] give indices [2, 0, -1]; -1
                // marks an element that is new to this host.
                indices[i] = ReferenceEquals(d._parent, host) ? d._index : -1;
            }

            // Lis.Compute fills inLis for the first count entries. A kept element (non-negative
            // index) left unmarked is flagged 2 (moved), a new element 1 (inserted), and the rest
            // 0 (staying).
            Lis.Compute(indices, count, inLis);
            for (var i = 0; i < count; i++)
            {
                var d = desiredList[i];
                if (indices[i] < 0)
                {
                    if (d._parent is not null)
                    {
                        throw new InvalidOperationException(
                            $"元素 {d} 已有父节点，不能再插入到 {host}。");
                    }
                    d._parent = host;
                    flags[i] = 1;
                    hasInsert = true;
                }
                else if (!inLis[i])
                {
                    flags[i] = 2;
                    hasMove = true;
                }
                else
                {
                    flags[i] = 0;
                }
            }

            var realized = current.Capacity == 0 ? new List<Element>(count) : current;
            realized.Clear();
            realized.AddRange(desiredList);
            host.ReplaceChildren(realized);

            // Each removed subtree loses its root reference; removal callbacks fire only for a
            // tracked host.
            if (removed is not null)
            {
                foreach (var r in removed)
                {
                    if (tracked2) _root.OnSubtreeRemoved(host, r);
                    Element.SetRootRecursive(r, null);
                    if (tracked2) _root.NotifyChildRemoved(host, r);
                }
            }

            if (hasInsert)
            {
                for (var i = 0; i < count; i++)
                {
                    if (flags[i] != 1) continue;
                    var d = desiredList[i];
                    if (tracked2) Element.SetRootRecursive(d, _root);
                    d.MarkInsertedDirty();
                }
            }

            if (tracked2 && (hasMove || hasInsert))
            {
                if (hasMove)
                {
                    // Moves are reported from last to first, each with nextSlot set to the
                    // following non-inserted element, or null at the end. Example: desired [x
                    // moved, y staying] reports x with nextSlot y.
                    Element? nextSlot = null;
                    for (var i = count - 1; i >= 0; i--)
                    {
                        if (flags[i] == 1) continue;
                        if (flags[i] == 2)
                            _root.NotifyChildMoved(host, desiredList[i], nextSlot);
                        nextSlot = desiredList[i];
                    }
                }
                if (hasInsert)
                {
                    for (var i = count - 1; i >= 0; i--)
                    {
                        if (flags[i] != 1) continue;
                        _root.NotifyChildInserted(host, desiredList[i]);
                    }
                }
            }
        }
        finally
        {
            ArrayPool<int>.Shared.Return(indices);
            ArrayPool<bool>.Shared.Return(inLis);
            ArrayPool<byte>.Shared.Return(flags);
        }

        // Any path that changed the children marks them, layout and paint dirty.
        host.MarkDirty(ElementDirtyFlags.Children | ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
        }
        finally { ReturnElementList(desiredBuffer); }
    }

    /// <summary>
    /// List pools are cleared on return, so a rented list is always empty.
    /// </summary>
    private List<Element> RentElementList()
    {
        if (_elementLists.Count > 0)
            return _elementLists.Pop();
        return new List<Element>();
    }

    private void ReturnElementList(List<Element> list)
    {
        list.Clear();
        _elementLists.Push(list);
    }

    private List<Fiber> RentFiberList()
    {
        if (_fiberLists.Count > 0)
            return _fiberLists.Pop();
        return new List<Fiber>();
    }

    private void ReturnFiberList(List<Fiber> list)
    {
        list.Clear();
        _fiberLists.Push(list);
    }

    /// <summary>
    /// Emits a warning diagnostic attributed to owner, naming the key and the node type's name.
    /// </summary>
    private void ReportDuplicateKey(Type type, object? key, Component owner)
    {
        _root.ReportDiagnostic(new UIDiagnostic(
            "AW1008",
            DiagnosticSeverity.Warning,
            $"同级节点中出现重复的 Key「{key}」（类型 {type.Name}），后出现的节点会被重新挂载。",
            owner));
    }

    private readonly Stack<Dictionary<MatchKey, Fiber>> _keyedPool = new();
    private readonly Stack<Dictionary<Type, int>> _ordinalPool = new();

    /// <summary>
    /// Equal when the types are the same reference, the ordinals match and the keys are equal by
    /// object.Equals. Keyed entries use ordinal -1 while unkeyed ordinals start at 0, so the two
    /// never collide.
    /// </summary>
    private readonly struct MatchKey : IEquatable<MatchKey>
    {
        private readonly Type _type;
        private readonly object? _key;
        private readonly int _ordinal;

        public MatchKey(Type type, object? key, int ordinal)
        {
            _type = type;
            _key = key;
            _ordinal = ordinal;
        }

        public bool Equals(MatchKey other) =>
            ReferenceEquals(_type, other._type) &&
            _ordinal == other._ordinal &&
            Equals(_key, other._key);

        public override bool Equals(object? obj) => obj is MatchKey other && Equals(other);
        public override int GetHashCode() => HashCodeCompat.Combine(_type.GetHashCode(), _key?.GetHashCode() ?? 0, _ordinal);
    }
}

/// <summary>
/// TryEnsureSufficientExecutionStack returns false rather than throwing when the remaining stack is
/// low. Callers then build an exception and report it through the root instead of throwing it, so
/// the affected subtree is simply not mounted or updated.
/// </summary>
internal static class StackGuard
{
    public static bool HasSufficientStack() => RuntimeHelpers.TryEnsureSufficientExecutionStack();

    public static InsufficientExecutionStackException CreateException() =>
        new("界面描述树嵌套过深，剩余栈空间不足以继续协调：该子树没有被挂载/更新。请减少嵌套层级（例如对数据驱动的树使用虚拟化或扁平化渲染）。");
}
