/*
 * Keeps per-frame UI state in step with the element tree. For the focused input it schedules
 * one-shot clock timers that toggle caret visibility. It copies application-level style sheets
 * into the cascade whenever their registry revision or per-sheet version changes. When query
 * containers change size it restyles their dependent descendants and lays out again. It also
 * evaluates CSS counters: a membership set and a dirty flag decide when to run, each member's
 * ancestor chain is stamped with an epoch, and only stamped subtrees are walked in document order
 * while a stack of scope frames holds the live counter instances.
 */
using System.Text;
using JalleDor.Css;
using JalleDor.Css.Cascade;
using JalleDor.Css.Selectors;
using JalleDor.Css.Syntax;
using JalleDor.Css.Values;
using JalleDor.Foundation;
using JalleDor.Graphics;
using JalleDor.Layout;
using JalleDor.Scene;
using JalleDor.Text;

namespace JalleDor.UI;

public sealed partial class RenderPipeline : FramePipeline, ITextMaskPainter
{
    #region 焦点光标闪烁
    /// <summary>
    /// 输入框的光标闪烁。相关状态无变化时为 O(1)。
    /// </summary>
    private void UpdateCaretBlink(InputElement input, bool active)
    {
        // An inactive caret stops the timer and forgets the input, and the caret is forced visible
        // so it is not left hidden halfway through a blink.
        if (!active)
        {
            CancelCaretBlink();
            input.CaretVisible = true;
            return;
        }

        // Without a clock no timer can be scheduled, so the caret is drawn steadily.
        if (_root?.Clock is not { } clock)
        {
            CancelCaretBlink();
            input.CaretVisible = true;
            return;
        }

        // The input's own interval overrides the pipeline default, and a zero or negative interval
        // turns blinking off.
        TimeSpan interval = input.CaretBlinkInterval ?? CaretBlinkInterval;
        if (interval <= TimeSpan.Zero)
        {
            // With blinking off only the timer is dropped; the input, version and interval are
            // still recorded, so a later positive interval will differ and restart the cycle.
            CancelCaretBlinkTimer();
            _caretBlinkInput = input;
            _caretBlinkVersion = input.CaretBlinkVersion;
            _caretBlinkInterval = interval;
            input.CaretVisible = true;
            return;
        }

        // A restart happens when focus moves to another input, when the input's blink version
        // changes, or when the interval changes; it shows the caret and drops the pending timer so
        // the next toggle waits a full interval.
        bool restart = !ReferenceEquals(_caretBlinkInput, input)
            || _caretBlinkVersion != input.CaretBlinkVersion
            || _caretBlinkInterval != interval;
        _caretBlinkInput = input;
        _caretBlinkVersion = input.CaretBlinkVersion;
        _caretBlinkInterval = interval;
        if (restart)
        {
            input.CaretVisible = true;
            CancelCaretBlinkTimer();
        }

        // The ??= keeps an already pending timer when nothing changed, so calling this every frame
        // costs O(1) and does not keep pushing the toggle back. OnCaretBlink clears the field, so
        // the call after each toggle schedules the next one.
        _caretBlinkTimer ??= clock.Schedule(interval, OnCaretBlink);
    }

    private void OnCaretBlink()
    {
        // The field is cleared first because the timer is single-shot: the next UpdateCaretBlink
        // call is what schedules the following toggle.
        _caretBlinkTimer = null;
        InputElement? input = _caretBlinkInput;
        // A timer that fires after the input has been detached, or has moved under a different
        // root, does nothing.
        if (input is null || !input.IsAttached || !ReferenceEquals(input.Root, _root))
        {
            return;
        }

        // The toggle only marks the input for repaint and tells the root, which makes the root
        // produce a new frame.
        input.CaretVisible = !input.CaretVisible;
        input.MarkDirty(ElementDirtyFlags.Paint);
        _root?.OnElementDirty();
    }

    private void CancelCaretBlink()
    {
        // The input and interval are forgotten, so the next activation always counts as a restart.
        CancelCaretBlinkTimer();
        _caretBlinkInput = null;
        _caretBlinkInterval = null;
    }

    private void CancelCaretBlinkTimer()
    {
        _caretBlinkTimer?.Dispose();
        _caretBlinkTimer = null;
    }
    #endregion
    #region 应用级样式表
    /// <summary>
    /// _appSheets is kept index-aligned with the registered list, and each slot records the cascade
    /// entry and version last applied for its sheet.
    /// </summary>
    private void AddPendingAppStyleSheets(UIRoot root)
    {
        if (!IncludeAppStyleSheets) return;
        var current = AppStyleSheets.Registered;
        long revision = AppStyleSheets.Revision;
        // Fast path: if the registry revision and the sheet count are both unchanged, nothing has
        // been registered, removed or edited.
        if (revision == _appSheetsRevision && current.Count == _appSheets.Count) return;
        for (int i = 0; i < current.Count; i++)
        {
            var sheet = current[i];
            AppliedAppSheet slot;
            StyleSheet styleSheet;
            CascadeStyleSheet cascade;
            // The same sheet object at the same index reuses its slot and is skipped while its
            // version is unchanged.
            if (i < _appSheets.Count && ReferenceEquals(_appSheets[i].Sheet, sheet))
            {
                slot = _appSheets[i];
                int version = sheet.Version;
                if (slot.Version == version) continue;
                if (slot.Cascade is not null)
                {
                    var newSheet = sheet.StyleSheet;
                    // In-place replacement is tried first. If it returns null, the old entry is
                    // removed and control falls through to add the new sheet as a fresh Author
                    // sheet.
                    var replaced = ReplaceStyleSheet(slot.Cascade, newSheet);
                    if (replaced is not null)
                    {
                        slot.Cascade = replaced;
                        slot.Version = version;
                        // Without a root the slot is still updated, but diagnostics from both the
                        // parsed sheet and the cascade entry are not reported.
                        if (root is null) continue;
                        foreach (var d in newSheet.Diagnostics) ReportAppSheetDiagnostic(root, sheet, d);
                        foreach (var d in replaced.Diagnostics) ReportAppSheetDiagnostic(root, sheet, d);
                        continue;
                    }
                    RemoveStyleSheet(slot.Cascade);
                }
            }
            else
            {
                // Any other sheet at this index gets a new slot, which is appended.
                slot = new AppliedAppSheet(sheet);
                _appSheets.Add(slot);
            }

            styleSheet = sheet.StyleSheet;
            cascade = AddStyleSheet(styleSheet, CascadeOrigin.Author);
            slot.Cascade = cascade;
            slot.Version = sheet.Version;
            if (root is not null)
            {
                foreach (var d in styleSheet.Diagnostics) ReportAppSheetDiagnostic(root, sheet, d);
                foreach (var d in cascade.Diagnostics) ReportAppSheetDiagnostic(root, sheet, d);
            }
        }

        // The revision is stored only after every sheet has been handled, so the fast path cannot
        // skip a partly applied update.
        _appSheetsRevision = revision;
    }

    private static void ReportAppSheetDiagnostic(UIRoot root, AppStyleSheet sheet, CssDiagnostic d)
    {
        // Only CSS Error stays an error; every other severity is reported as a warning, with the
        // sheet's source name in front of the message.
        root.ReportDiagnostic(new UIDiagnostic(d.Code,
            d.Severity == CssDiagnosticSeverity.Error ? DiagnosticSeverity.Error : DiagnosticSeverity.Warning,
            $"应用样式表（{sheet.SourceName}）：{d.Message}"));
    }
    #endregion
    #region 容器查询
    /// <summary>
    /// 按容器的新尺寸重新判定依赖容器的样式，有变化时重算样式并重排；
    /// 最多进行两轮。
    /// </summary>
    private int ContainerQueryPasses(UIRoot root, ref int styled, ref bool layoutRan, ref bool geometryChanged)
    {
        // Work is needed only when registered containers exist and the engine has container rules,
        // or when the gutter changed.
        bool containers = _queryContainers.Count > 0 && _engine.HasContainerQueries;
        if (!containers && !_gutterChanged) return 0;
        int passes = 0;
        // There are at most two rounds because a restyle can resize a container, which can flip
        // its queries again; the cap stops that feedback loop.
        for (int pass = 0; pass < 2; pass++)
        {
            bool dirty = containers && MarkContainerDependents();
            // The gutter flag is used up each round. A gutter change alone forces a layout pass
            // without a restyle.
            bool gutterRecheck = _gutterChanged;
            _gutterChanged = false;
            if (!dirty && !gutterRecheck) break;
            if (dirty) styled += StylePass(root);
            passes += LayoutPass(root, out bool ran, out bool geometry);
            layoutRan |= ran;
            geometryChanged |= geometry;
            // If layout did not run, no sizes can have moved, so another round would find nothing
            // new.
            if (!ran) break;
        }
        // The flag is cleared again so a gutter change raised during the last allowed round is not
        // carried into the next frame. The return value is the number of layout passes.
        _gutterChanged = false;
        return passes;
    }

    /// <summary>只扫描已登记查询容器的子树（容器数量远少于元素总数）。</summary>
    private bool MarkContainerDependents()
    {
        // Scratch collections are reused across calls to avoid allocating every frame.
        var affected = _containerScratch;
        affected.Clear();
        List<Element>? released = null;
        foreach (var container in _queryContainers)
        {
            RenderBox? box = container.Render;
            ComputedStyle? style;
            // A live container is one still attached under this root whose style still declares a
            // container type. Its query snapshot on the view is compared with the current type,
            // name and content size, and NaN stands in for a box that has not been laid out.
            if (container.IsAttached && container.Root == _root
                && (style = box?.Style) is not null
                && style.ContainerType != CssContainerType.Normal)
            {
                RenderBox view = box!.GetView(this);
                float width = box.HasBox ? box.ContentWidth : float.NaN;
                float height = box.HasBox ? box.ContentHeight : float.NaN;
                // Any difference refreshes the snapshot and marks the container, so its dependents
                // are restyled against the new values.
                if (view.QueryStyle?.ContainerType != style.ContainerType
                    || !view.QueryStyle.ContainerName.Equals(style.ContainerName)
                    || !SameSize(view.QueryWidth, width)
                    || !SameSize(view.QueryHeight, height))
                {
                    view.QueryWidth = width;
                    view.QueryHeight = height;
                    view.QueryStyle = style;
                    affected.Add(container);
                }
                continue;
            }
            (released ??= []).Add(container);
            if (box is null || !container.IsAttached) continue;
            affected.Add(container);
        }
        // Removal is done after the foreach because the set cannot be changed while it is being
        // enumerated.
        if (released is not null)
            foreach (var dead in released) _queryContainers.Remove(dead);
        if (affected.Count == 0) return false;
        bool dirtied = false;
        // The walk is an iterative depth-first search with a reused stack. It starts at the
        // container's children, so the container itself is never marked here.
        var pending = _containerStack;
        foreach (var container in affected)
        {
            pending.Clear();
            IReadOnlyList<Element> roots = container.Children;
            for (int index = 0; index < roots.Count; index++) pending.Push(roots[index]);
            while (pending.Count > 0)
            {
                var element = pending.Pop();
                if (element.IsTextNode) continue;
                ComputedStyle? style = element.Render?.Style;
                bool queries = style is not null
                    && (style.Flags & ComputedStyleFlags.DependsOnContainer) != 0;
                // An element whose own style does not depend on a container can still have a
                // ::before, ::after or marker that does. These are checked only when such pseudo
                // elements exist at all.
                if (!queries && _generated.Count > 0)
                {
                    var (before, after) = GetGenerated(element);
                    ComputedStyleFlags flags = (before?.Render?.Style?.Flags ?? 0)
                        | (after?.Render?.Style?.Flags ?? 0);
                    queries = (flags & ComputedStyleFlags.DependsOnContainer) != 0;
                }
                if (!queries && _markers.Count > 0)
                {
                    ComputedStyleFlags flags = GetMarker(element)?.Render?.Style?.Flags ?? 0;
                    queries = (flags & ComputedStyleFlags.DependsOnContainer) != 0;
                }
                if (queries)
                {
                    // Descendants are still visited after a match, because each may depend on the
                    // container on its own.
                    element.MarkDirty(ElementDirtyFlags.Style);
                    dirtied = true;
                }
                IReadOnlyList<Element> children = element.Children;
                for (int index = 0; index < children.Count; index++) pending.Push(children[index]);
            }
        }
        affected.Clear();
        return dirtied;
    }

    /// <summary>
    /// float.Equals treats NaN as equal to NaN, so an unlaid box stays the same from frame to
    /// frame. Otherwise there is a 0.001 tolerance: 100 and 100.0005 are the same size, while NaN
    /// and 100 differ because the NaN difference fails the comparison.
    /// </summary>
    private static bool SameSize(float a, float b) => a.Equals(b) || Math.Abs(a - b) < 0.001f;
    #endregion
    #region 计数器
    /// <summary>计数器登记的计算样式节点数（诊断与性能回归测试用）。</summary>
    internal int CounterNodeCount => _counterNodes.Count;

    /// <summary>计数器整体求值的次数（诊断与性能回归测试用）。</summary>
    internal int CounterEvaluations { get; private set; }

    private static bool HasCounterOps(ComputedStyle? s) =>
        s is not null
        && (!s.CounterReset.IsNone || !s.CounterIncrement.IsNone || !s.CounterSet.IsNone);

    private static bool SameCounterOps(ComputedStyle a, ComputedStyle b) =>
        a.CounterReset.Equals(b.CounterReset)
        && a.CounterIncrement.Equals(b.CounterIncrement)
        && a.CounterSet.Equals(b.CounterSet);

    /// <summary>
    /// 生成内容节点是否自身带有计数器操作，或通过 counter()/counters() 在读取计数器。
    /// </summary>
    private static bool PseudoUsesCounters(GeneratedContentElement? g) =>
        g is not null && (g.UsesCounters || HasCounterOps(g.Render?.Style));

    /// <summary>
    /// 计数器依赖图的成员资格判定：列表项、带计数器操作的元素，
    /// 以及带有标记或使用计数器的生成内容的元素。
    /// </summary>
    private bool IsCounterNode(Element e, RenderBox box)
    {
        ComputedStyle? s = box.Style;
        if (s is null) return false;
        // List items are always members because they implicitly increment list-item.
        if (s.Display == CssDisplay.ListItem || HasCounterOps(s)) return true;
        // The view lookup is skipped when no generated content or markers exist anywhere.
        if (_generated.Count == 0 && _markers.Count == 0) return false;
        RenderBox view = box.GetView(this);
        return view.Marker is not null
            || PseudoUsesCounters(view.Before)
            || PseudoUsesCounters(view.After);
    }

    /// <summary>
    /// 一个元素的计算样式发布之后维护依赖图成员资格；需要重新求值时只置计数器脏位。
    /// </summary>
    private void UpdateCounterMembership(Element e, RenderBox box, ComputedStyle? old)
    {
        ComputedStyle? s = box.Style;
        if (s is null || e.IsTextNode) return;
        bool node = IsCounterNode(e, box);
        bool registered = _counterNodes.Contains(e);
        // A change in membership always needs a new evaluation, and nothing else needs to be
        // compared.
        if (node != registered)
        {
            if (node) _counterNodes.Add(e); else _counterNodes.Remove(e);
            _countersDirty = true;
            return;
        }

        // Reusing the same style object means no counter-relevant property can have changed.
        if (old is null || ReferenceEquals(old, s)) return;
        // A display change matters for members, and also for boxes on the last evaluated path
        // (CounterMark equal to the epoch). For example, an ancestor becoming display:none hides
        // every counter below it.
        if (old.Display != s.Display && (node || box.CounterMark == _counterEpoch))
        {
            _countersDirty = true;
            return;
        }
        // A member needs a new evaluation when its reset, increment or set lists change, or when
        // its list-style-type changes its marker text.
        if (node && (!SameCounterOps(old, s) || old.ListStyleType != s.ListStyleType))
            _countersDirty = true;
    }

    private void CounterStylesMayHaveChanged()
    {
        CssCounterStyleRegistry styles = _engine.CounterStyles;
        // Only a registry already seen that defines no custom styles is skipped. A registry with
        // defined styles forces a new evaluation on every call, because a definition may have
        // changed.
        if (ReferenceEquals(styles, _counterStylesSeen) && !styles.HasDefinedStyles) return;
        _counterStylesSeen = styles;
        if (_counterNodes.Count > 0) _countersDirty = true;
    }

    private void OnCounterStructureChanged(Element child, bool inserted)
    {
        if (child.IsTextNode) return;
        if (!inserted)
        {
            RenderBox? removed = child.Render;
            // A removal only needs a new evaluation if the removed box lay on the path walked last
            // time.
            if (removed is not null && removed.CounterMark == _counterEpoch) _countersDirty = true;
            return;
        }

        // An unstyled inserted child is skipped here; it joins the set later through
        // UpdateCounterMembership once it has a style.
        if (child.Render?.Style is null) return;
        var walk = _counterWalk;
        walk.Clear();
        walk.Push((child, 0));
        while (walk.Count > 0)
        {
            Element element = walk.Pop().Item1;
            if (element.IsTextNode) continue;
            RenderBox? box = element.Render;
            if (box is null) continue;
            // HashSet.Add returns false for a node that is already registered, so an element
            // inserted again does not dirty the counters a second time.
            if (IsCounterNode(element, box) && _counterNodes.Add(element)) _countersDirty = true;
            IReadOnlyList<Element> children = element.Children;
            for (int index = 0; index < children.Count; index++) walk.Push((children[index], 0));
        }
    }

    /// <summary>
    /// 按文档顺序对标记过的祖先链求值全部计数器，只遍历含计数器节点的子树。
    /// </summary>
    private void EvaluateCounters()
    {
        // The flag is cleared up front, so an early return still counts as handled.
        if (!_countersDirty) return;
        _countersDirty = false;
        if (_root is null) return;

        Element rootElement = _root.RootElement;
        CounterEvaluations++;
        // The epoch skips 0 when it wraps, so 0 is never an epoch value.
        if (++_counterEpoch == 0) _counterEpoch = 1;
        int epoch = _counterEpoch;

        // Each member stamps its ancestor chain with the epoch and stops at the first ancestor
        // already stamped, since the rest of that chain is stamped already. Detached members are
        // collected and removed after the loop.
        foreach (var node in _counterNodes)
        {
            if (!node.IsAttached || !ReferenceEquals(node.Root, _root))
            {
                _counterStale.Add(node);
                continue;
            }
            for (Element? ancestor = node; ancestor is not null; ancestor = ancestor.Parent)
            {
                RenderBox box = RenderBox.Get(ancestor);
                if (box.CounterMark == epoch) break;
                box.CounterMark = epoch;
            }
        }
        foreach (var stale in _counterStale) _counterNodes.Remove(stale);
        _counterStale.Clear();
        if (_counterNodes.Count == 0) return;

        // _counterFrames is a stack with one list per open element, plus a base frame for the root
        // level. Every instance created goes into the top frame, and popping a frame takes its
        // instances off the per-name stacks, which bounds each counter's scope.
        _counterStacks.Clear();
        _counterFrames.Clear();
        _counterFrames.Add(RentCounterFrame());
        var walk = _counterWalk;
        walk.Clear();
        // A walk entry (element, next) means "enter" when next is -1, and otherwise "resume the
        // children at index next".
        if (RenderBox.Get(rootElement).CounterMark == epoch) walk.Push((rootElement, -1));

        while (walk.Count > 0)
        {
            (Element element, int next) = walk.Pop();
            RenderBox box = RenderBox.Get(element);
            if (next < 0)
            {
                ComputedStyle? style = box.Style;
                // display:none skips the whole subtree, so counters inside it are neither created
                // nor changed.
                if (style is null || style.Display == CssDisplay.None) continue;
                // The element's own operations run before its frame is pushed, so its instances
                // land in the parent's frame. They stay visible to following siblings until the
                // parent closes, and their scope parent is the element's parent.
                ApplyCounterOps(element, style, style.Display == CssDisplay.ListItem, element.Parent);
                _counterFrames.Add(RentCounterFrame());
                if (_generated.Count > 0 || _markers.Count > 0)
                {
                    RenderBox view = box.GetView(this);
                    GeneratedContentElement? marker = view.Marker;
                    // The marker is evaluated before ::before, matching the order in which they
                    // appear.
                    if (marker is not null) EvaluateMarker(element, style, marker);
                    GeneratedContentElement? before = view.Before;
                    if (before is not null) EvaluatePseudo(element, before);
                }
                walk.Push((element, 0));
                continue;
            }

            IReadOnlyList<Element> children = element.Children;
            int index = next;
            for (; index < children.Count; index++)
            {
                Element child = children[index];
                // Unstamped children hold no counter members and are skipped; the resume index is
                // saved so the parent continues after the child just pushed.
                if (!child.IsTextNode && child.Render is { } childBox && childBox.CounterMark == epoch) break;
            }
            if (index < children.Count)
            {
                walk.Push((element, index + 1));
                walk.Push((children[index], -1));
            }
            else
            {
                // Once every child has been handled, ::after sees the final values from the
                // subtree, and then the element's frame is closed.
                if (_generated.Count > 0)
                {
                    GeneratedContentElement? after = box.GetView(this).After;
                    if (after is not null) EvaluatePseudo(element, after);
                }
                PopCounterFrame();
            }
        }

        while (_counterFrames.Count > 0) PopCounterFrame();
        _counterStacks.Clear();
    }

    private List<CounterInstance> RentCounterFrame() =>
        _counterFramePool.Count > 0 ? _counterFramePool.Pop() : new List<CounterInstance>();

    private void PopCounterFrame()
    {
        List<CounterInstance> frame = _counterFrames[_counterFrames.Count - 1];
        _counterFrames.RemoveAt(_counterFrames.Count - 1);
        // Instances are taken off in reverse. Those already replaced by a sibling reset are
        // flagged Removed and are no longer on a stack, so they are skipped.
        for (int i = frame.Count - 1; i >= 0; i--)
        {
            CounterInstance instance = frame[i];
            if (!instance.Removed && _counterStacks.TryGetValue(instance.Name, out var stack))
            {
                int at = stack.LastIndexOf(instance);
                if (at >= 0) stack.RemoveAt(at);
            }
        }
        frame.Clear();
        // Frames are cleared and pooled for reuse by RentCounterFrame.
        _counterFramePool.Push(frame);
    }

    private CounterInstance? Innermost(string name) =>
        _counterStacks.TryGetValue(name, out var stack) && stack.Count > 0 ? stack[stack.Count - 1] : null;

    private CounterInstance Instantiate(string name, int value, bool reversed, Element? scopeParent)
    {
        if (!_counterStacks.TryGetValue(name, out var stack))
        {
            _counterStacks[name] = stack = new List<CounterInstance>();
        }
        // A reset by a sibling sharing the same scope parent replaces the current instance instead
        // of nesting. The old one is flagged so its frame pop ignores it.
        if (stack.Count > 0 && ReferenceEquals(stack[stack.Count - 1].ScopeParent, scopeParent))
        {
            stack[stack.Count - 1].Removed = true;
            stack.RemoveAt(stack.Count - 1);
        }
        var instance = new CounterInstance
        {
            Name = name,
            Value = value,
            Reversed = reversed,
            ScopeParent = scopeParent,
        };
        stack.Add(instance);
        _counterFrames[_counterFrames.Count - 1].Add(instance);
        return instance;
    }

    /// <summary>
    /// Clamps to the int range: int.MaxValue plus 1 stays int.MaxValue.
    /// </summary>
    private static int Saturate(long v) =>
        v > int.MaxValue ? int.MaxValue : v < int.MinValue ? int.MinValue : (int)v;

    /// <summary>
    /// Resets, then increments, then sets, in that order, so a set on the same element wins over an
    /// increment.
    /// </summary>
    private void ApplyCounterOps(Element node, ComputedStyle s, bool listItem, Element? scopeParent)
    {
        CssCounterList resets = s.CounterReset;
        for (int i = 0; i < resets.Count; i++)
        {
            if (resets.IsShadowed(i)) continue;
            CssCounterOp op = resets.Items[i];
            // A reset without an explicit value starts at 0 on generated content; on an element
            // the value comes from the forward scan in ReversedStart.
            int value = op.HasValue
                ? op.Value
                : node is GeneratedContentElement ? 0 : ReversedStart(node, op.Name);
            Instantiate(op.Name, value, op.IsReversed, scopeParent);
        }

        CssCounterList increments = s.CounterIncrement;
        for (int i = 0; i < increments.Count; i++)
        {
            if (increments.IsShadowed(i)) continue;
            CssCounterOp op = increments.Items[i];
            // Incrementing a name that has no instance creates one at 0 in the current scope
            // first.
            CounterInstance counter = Innermost(op.Name) ?? Instantiate(op.Name, 0, false, scopeParent);
            counter.Value = Saturate((long)counter.Value + op.Value);
        }

        CssCounterOp listOp = default;
        // A list item implicitly increments list-item unless counter-increment names it
        // explicitly. The step is -1 when the innermost instance is reversed, so a reversed
        // counter at 3 becomes 2.
        if (listItem && !increments.TryGet(ListItemCounter, ref listOp))
        {
            CounterInstance counter = Innermost(ListItemCounter) ?? Instantiate(ListItemCounter, 0, false, scopeParent);
            counter.Value = Saturate((long)counter.Value + (counter.Reversed ? -1 : 1));
        }

        CssCounterList sets = s.CounterSet;
        for (int i = 0; i < sets.Count; i++)
        {
            if (sets.IsShadowed(i)) continue;
            CssCounterOp op = sets.Items[i];
            (Innermost(op.Name) ?? Instantiate(op.Name, 0, false, scopeParent)).Value = op.Value;
        }
    }

    private string ResolveCounterItem(CssContentItem item)
    {
        // A null name is treated as an empty string. Reading a counter that has no instance
        // creates one at 0, scoped to the originating element.
        string name = item.Text ?? "";
        if (!_counterStacks.TryGetValue(name, out var stack) || stack.Count == 0)
        {
            Instantiate(name, 0, false, _counterUser);
        }
        stack = _counterStacks[name];
        CssCounterStyleRegistry styles = _engine.CounterStyles;
        if (item.Kind == CssContentItemKind.Counter)
        {
            // counter() formats only the innermost instance.
            return styles.Format(stack[stack.Count - 1].Value, item.CounterStyle);
        }
        if (stack.Count == 1)
        {
            return styles.Format(stack[0].Value, item.CounterStyle);
        }

        // counters() joins every instance from outermost to innermost with the separator, so
        // values 1 and 2 with "." give "1.2". The loop stops once the text passes the cap, and the
        // caller then trims it.
        var text = new StringBuilder();
        for (int i = 0; i < stack.Count; i++)
        {
            if (i > 0) text.Append(item.Separator);
            text.Append(styles.Format(stack[i].Value, item.CounterStyle));
            if (text.Length > MaxGeneratedText) break;
        }
        return text.ToString();
    }

    private string CounterContentText(Element originating, ComputedStyle ps)
    {
        // The originating element is held in a field while ContentText runs, so the resolver can
        // use it as the scope for counters it has to create.
        _counterUser = originating;
        if (_counterResolver is null)
        {
            // The delegate is cached so each call does not allocate a new one.
            _counterResolver = ResolveCounterItem;
        }
        string text = ContentText(ps.Content, ps, _counterResolver);
        _counterUser = null;
        return text.Length <= MaxGeneratedText ? text : text.Substring(0, MaxGeneratedText);
    }

    private void EvaluatePseudo(Element e, GeneratedContentElement g)
    {
        ComputedStyle? style = g.Render?.Style;
        if (style is null) return;
        // The pseudo element's own operations are scoped to its originating element and run before
        // its text is resolved, so its own reset or increment shows in that text.
        if (HasCounterOps(style)) ApplyCounterOps(g, style, false, e);
        if (g.UsesCounters) SetGeneratedText(e, g, CounterContentText(e, style));
    }

    private void EvaluateMarker(Element e, ComputedStyle style, GeneratedContentElement m)
    {
        ComputedStyle? markerStyle = m.Render?.Style;
        if (markerStyle is null) return;

        string text;
        byte symbol = 0;
        // An explicit content list on the marker wins. Otherwise the text comes from
        // list-style-type and the innermost list-item value, which is 0 if there is none.
        if (markerStyle.Content.Kind == CssContentKind.List)
        {
            text = CounterContentText(e, markerStyle);
        }
        else
        {
            int value = Innermost(ListItemCounter)?.Value ?? 0;
            text = _engine.CounterStyles.MarkerText(style.ListStyleType, value) ?? "";
            string? counterStyle = style.ListStyleType.CounterStyle;
            if (counterStyle is not null)
            {
                // disc, circle and square are matched ASCII case-insensitively and given symbol
                // codes 1 to 3; every other style keeps 0.
                switch (CssSerializer.ToAsciiLower(counterStyle))
                {
                    case "disc":
                        symbol = 1;
                        break;
                    case "circle":
                        symbol = 2;
                        break;
                    case "square":
                        symbol = 3;
                        break;
                }
            }
        }

        // A change in symbol repaints the marker even when its text stays the same.
        if (m.Symbol != symbol)
        {
            m.Symbol = symbol;
            m.PaintDirty = true;
            MarkerChanged(e, m);
        }
        SetGeneratedText(e, m, text);
    }

    private void SetGeneratedText(Element e, GeneratedContentElement g, string text)
    {
        // An ordinal match means nothing to do. Otherwise the originating element is marked for
        // layout, and a box that has already been laid out is damaged and its cache is
        // invalidated.
        if (string.Equals(g.Text, text, StringComparison.Ordinal)) return;
        g.Text = text;
        g.LayoutDirty = true;
        e.MarkDirty(ElementDirtyFlags.Layout);
        if (g.Kind == PseudoElementKind.Marker) MarkerChanged(e, g);
        RenderBox? box = g.Render;
        if (box is not null && box.HasBox)
        {
            DamageBox(box);
            InvalidateCache(box);
        }
    }

    /// <summary>
    /// 反向计数器的起始值：沿文档顺序扫描该计数器作用域内的增量与设置。
    /// </summary>
    private int ReversedStart(Element creator, string name)
    {
        // The scan state lives in fields shared by ScanOps, ScanElement and ScanChildren. The
        // order is: the creator's own operations, its subtree, the following siblings and their
        // subtrees, then the parent's ::after.
        _scanName = name;
        _scanNum = 0;
        _scanFirst = true;
        ComputedStyle? style = creator.Render?.Style;
        if (style is not null
            && ScanOps(style, style.Display == CssDisplay.ListItem, creator: true) == ReversedScanResult.Abort)
        {
            return Saturate(_scanNum);
        }
        if (ScanChildren(creator) == ReversedScanResult.Abort) return Saturate(_scanNum);

        Element? parent = creator.Parent;
        if (parent is not null)
        {
            IReadOnlyList<Element> siblings = parent.Children;
            int index = 0;
            while (index < siblings.Count && !ReferenceEquals(siblings[index], creator)) index++;
            bool shadowed = false;
            // A following sibling that resets the same name ends the scope, so later siblings and
            // the parent's ::after are not scanned.
            for (int i = index + 1; i < siblings.Count && !shadowed; i++)
            {
                ReversedScanResult result = ScanElement(siblings[i]);
                if (result == ReversedScanResult.Abort) return Saturate(_scanNum);
                shadowed = result == ReversedScanResult.Shadowed;
            }
            if (!shadowed && _generated.Count > 0)
            {
                ComputedStyle? after = parent.Render?.GetView(this).After?.Render?.Style;
                if (after is not null) ScanOps(after, false, false);
            }
        }
        return Saturate(_scanNum);
    }

    private ReversedScanResult ScanOps(ComputedStyle s, bool listItem, bool creator)
    {
        // Trace for a reversed list with three list items that each step by -1: the first step is
        // subtracted twice (0 to 1 to 2), the next two once each (3, then 4). The start is 4, and
        // the first item's implicit step brings it to 3, so the items read 3, 2, 1.
        string name = _scanName;
        CssCounterOp reset = default, increment = default, set = default;
        // A reset of the same name outside the creator opens a new scope, which the caller treats
        // as shadowed.
        if (!creator && s.CounterReset.TryGet(name, ref reset)) return ReversedScanResult.Shadowed;

        bool increments = s.CounterIncrement.TryGet(name, ref increment);
        long step = increments ? increment.Value : 0;
        if (!increments && listItem && name == ListItemCounter)
        {
            increments = true;
            step = -1;
        }
        bool sets = s.CounterSet.TryGet(name, ref set);
        if (!increments && !sets) return ReversedScanResult.Continue;

        if (_scanFirst) _scanNum -= step;
        // counter-set fixes the value from that point on, so its value is added and the scan
        // stops.
        if (sets)
        {
            _scanNum += set.Value;
            return ReversedScanResult.Abort;
        }
        _scanNum -= step;
        _scanFirst = false;
        return ReversedScanResult.Continue;
    }

    private ReversedScanResult ScanElement(Element el)
    {
        if (el.IsTextNode) return ReversedScanResult.Continue;
        RenderBox? box = el.Render;
        // Boxes not stamped with the current epoch are treated as having no operations on this
        // counter.
        if (box is null || box.CounterMark != _counterEpoch) return ReversedScanResult.Continue;
        ComputedStyle? style = box.Style;
        if (style is null || style.Display == CssDisplay.None) return ReversedScanResult.Continue;

        ReversedScanResult result = ScanOps(style, style.Display == CssDisplay.ListItem, false);
        // Shadowed is passed up so the enclosing level stops, and that element's subtree is not
        // scanned.
        if (result != ReversedScanResult.Continue) return result;
        return ScanChildren(el) == ReversedScanResult.Abort
            ? ReversedScanResult.Abort
            : ReversedScanResult.Continue;
    }

    private ReversedScanResult ScanChildren(Element el)
    {
        // When the stack runs short, the subtree is treated as if it had no further operations, so
        // the recursion stops instead of overflowing.
        if (!StackGuard.HasSufficientStack()) return ReversedScanResult.Continue;
        RenderBox? view = _generated.Count > 0 ? el.Render?.GetView(this) : null;

        ComputedStyle? before = view?.Before?.Render?.Style;
        if (before is not null)
        {
            ReversedScanResult result = ScanOps(before, false, false);
            if (result == ReversedScanResult.Abort) return result;
            // A shadowing reset in ::before or a child ends this level's scope, but the parent
            // level keeps scanning its own later siblings.
            if (result == ReversedScanResult.Shadowed) return ReversedScanResult.Continue;
        }

        IReadOnlyList<Element> children = el.Children;
        for (int index = 0; index < children.Count; index++)
        {
            ReversedScanResult result = ScanElement(children[index]);
            if (result == ReversedScanResult.Abort) return result;
            if (result == ReversedScanResult.Shadowed) return ReversedScanResult.Continue;
        }

        ComputedStyle? after = view?.After?.Render?.Style;
        if (after is not null && ScanOps(after, false, false) == ReversedScanResult.Abort)
        {
            return ReversedScanResult.Abort;
        }
        return ReversedScanResult.Continue;
    }
    #endregion
}
