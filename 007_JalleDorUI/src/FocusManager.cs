using System;
using System.Collections.Generic;

namespace JalleDor.UI;

/// <summary>
/// Tracks the document's focused element and runs focus/blur and the
/// keyboard focus model (Tab navigation, click-to-focus). One per UIRoot.
/// Dispatch re-entrancy (focus inside a focus/blur listener) goes through
/// UIRoot.BeginDispatch/EndDispatch so the latest request wins (spec §6).
/// </summary>
public sealed class FocusManager
{
    private readonly UIRoot _root;
    private Element? _focused;
    private Element? _removedFocus;
    private Stack<Element>? _tabStack;

    /// <summary>
    /// True once the last interaction was keyboard-driven. Drives :focus-visible: the
    /// indicator shows for keyboard/programmatic focus, but CLICK focus into a plain element
    /// suppresses it (so no giant outline appears where the pointer went).
    /// </summary>
    public bool LastInteractionWasKeyboard { get; set; } = true;

    internal FocusManager(UIRoot root) => _root = root;

    public Element? FocusedElement => _focused;

    /// <summary>
    /// Fires on focus transitions (focus, move, clear, and focused-element removal) with the
    /// old/new elements and origin, so app code can drive its own state without subscribing to each
    /// element's Focus/Blur event.
    /// </summary>
    public event Action<FocusChangedEventArgs>? FocusChanged;

    /// <summary>
    /// Request focus for <paramref name="element"/>. Returns false when the element is
    /// unfocusable or the focusing listener vetoed (the focused element is unchanged).
    /// Requesting an already-focused element is a no-op returning true.
    /// </summary>
    public bool Focus(Element element, FocusOrigin origin = FocusOrigin.Programmatic)
    {
        // The null check comes before BeginDispatch so a throw leaves dispatch balanced.
        if (element is null) throw new ArgumentNullException(nameof(element));
        _root.BeginDispatch();
        try { return FocusCore(element, origin); }
        finally { _root.EndDispatch(); }
    }

    /// <summary>
    /// Focus with options. PreventScroll suppresses revealing the element for this focus.
    /// FocusVisible forces the indicator on/off for THIS focus regardless of origin
    /// (<c>true</c> = always ring, <c>false</c> = never); null keeps the origin-based rule.
    /// SelectText selects all text of a focused input.
    /// </summary>
    public bool Focus(Element element, FocusOptions options)
    {
        if (element is null) throw new ArgumentNullException(nameof(element));
        options ??= FocusOptions.Default;
        _root.BeginDispatch();
        // The reveal flag and EndDispatch are restored in the finally even when a
        // listener throws, so the root never stays wedged in dispatch.
        bool prevente = _root.Input.PreventRevealOnFocus;
        try
        {
            if (options.PreventScroll) _root.Input.PreventRevealOnFocus = true;
            bool ok = FocusCore(element, options.Origin);
            // FocusCore also returns true when a focus listener moved focus elsewhere. The
            // per-call options apply only if the requested element still holds focus.
            if (ok && ReferenceEquals(_focused, element))
            {
                // Runs after the focus events, so this override replaces the origin-based value
                // set in FocusCore.
                if (options.FocusVisible is { } fv) element.SetState(PseudoStates.FocusVisible, fv);
                if (options.SelectText && element is InputElement ie) ie.SelectAll();
            }
            return ok;
        }
        finally
        {
            _root.Input.PreventRevealOnFocus = prevente;
            _root.EndDispatch();
        }
    }

    private bool FocusCore(Element element, FocusOrigin origin)
    {
        // A foreign-root or unfocusable element fails with no state change and no events.
        if (!ReferenceEquals(element.Root, _root) || !element.IsFocusable) return false;

        // Computed before any blur listener runs, so it reflects LastInteractionWasKeyboard at the
        // time of the request.
        bool visible = origin switch
        {
            // A click only earns the visible ring where keyboard caret navigation lives: text
            // boxes. Clicking a label/icon button/badge stays silent.
            FocusOrigin.Pointer => element is InputElement,
            FocusOrigin.Keyboard => true,
            _ => LastInteractionWasKeyboard || element is InputElement,
        };

        // Refocusing the same element fires no events. Keyboard origin can turn the ring on, but a
        // pointer refocus never turns it off.
        if (ReferenceEquals(_focused, element))
        {
            if (origin == FocusOrigin.Keyboard) element.SetState(PseudoStates.FocusVisible, true);
            return true;
        }

        var old = _focused;
        if (old != null)
        {
            // Cleared before blur so a listener that calls Focus or ClearFocus is detected by the
            // _focused check that follows.
            _focused = null; // transitional: old is neither focused nor focus-within
            old.SetState(PseudoStates.Focus | PseudoStates.FocusVisible, false);
            _root.Input.OnFocusLeaving(old);
            // Ancestors of the target gain :focus-within before blur fires. The branch below
            // undoes this if the blur listener changes the outcome.
            UpdateFocusWithin(old, element);
            FireBlur(old, element, origin);

            // The listener may have moved focus, vetoed (null), or detached the new target.
            if (_focused != null || !element.IsFocusable || !ReferenceEquals(element.Root, _root))
            {
                // Normalize ancestor state against the real focused element so a vetoed or
                // invalid focus leaves no half-applied focus-within.
                UpdateFocusWithin(element, null);
                // The rollback above also cleared ancestors shared with whatever the blur listener
                // focused. Re-applying from null restores :focus-within for the element that
                // really holds focus.
                if (_focused != null) UpdateFocusWithin(null, _focused);
                return ReferenceEquals(_focused, element);
            }
        }
        else
        {
            UpdateFocusWithin(null, element);
        }

        _focused = element;
        // :focus and :focus-visible are set before focus and focusin dispatch, so listeners
        // already see the new state.
        element.SetState(PseudoStates.Focus, true);
        element.SetState(PseudoStates.FocusVisible, visible);
        if (element is InputElement posInput) posInput.OnFocused();

        // Focus travel is an input modality switch: leaving a touch-armed button focused once
        // would keep it painted primary (or commit on the next Space) forever.
        _root.Input.OnFocusEntered(element);

        // focus/focusin for the new element; blur/focusout already fired above.
        _root.Input.Dispatch(element,
            new FocusEvent("focus", false) { RelatedTarget = old, Origin = origin },
            EventKind.Focus);
        _root.Input.Dispatch(element,
            new FocusEvent("focusin", true) { RelatedTarget = old, Origin = origin },
            EventKind.FocusIn);

        // Only report a transition if the listener left focus here (a vetoing focus listener
        // must not produce a spurious focus-changed on itself).
        if (ReferenceEquals(_focused, element)) RaiseFocusChanged(old, element, origin, removed: false);
        return true;
    }

    private void RaiseFocusChanged(Element? old, Element? next, FocusOrigin origin, bool removed)
    {
        var handler = FocusChanged;
        if (handler == null) return;
        var args = new FocusChangedEventArgs(old, next, origin, removed);
        // Each subscriber runs in its own try block so one throwing handler neither skips the rest
        // nor escapes into dispatch. Errors go to ReportError.
        foreach (var h in handler.GetInvocationList())
        {
            try { ((Action<FocusChangedEventArgs>)h)(args); }
            catch (Exception ex) { _root.ReportError(ex, null, ErrorPhase.EventHandler); }
        }
    }

    /// <summary>
    /// Flush a pending focused-element removal (called by the platform App after
    /// RunFrame, outside the frame critical section), so focus-changed still fires once.
    /// </summary>
    internal void FlushRemovedFocus()
    {
        var old = _removedFocus;
        if (old is null) return;
        // Cleared before the early return, so a pending removal is dropped for good once focus has
        // been restored.
        _removedFocus = null;
        if (_focused is not null) return; // focus was restored in the meantime
        _root.BeginDispatch();
        try { RaiseFocusChanged(old, null, FocusOrigin.Programmatic, removed: true); }
        finally { _root.EndDispatch(); }
    }

    /// <summary>
    /// Remove focus with a null next target. :focus/:focus-visible/:focus-within are
    /// removed and blur/focusout fire on the element that had focus.
    /// </summary>
    public void ClearFocus()
    {
        var old = _focused;
        if (old is null) return;
        _root.BeginDispatch();
        try
        {
            _focused = null;
            old.SetState(PseudoStates.Focus | PseudoStates.FocusVisible, false);
            _root.Input.OnFocusLeaving(old);
            UpdateFocusWithin(old, null);
            FireBlur(old, null, FocusOrigin.Programmatic);
            // If a blur listener focused something, that Focus call already raised its own change,
            // so no null transition is reported.
            if (_focused is null) RaiseFocusChanged(old, null, FocusOrigin.Programmatic, removed: false);
        }
        finally { _root.EndDispatch(); }
    }

    /// <summary>blur + focusout (bubbling) for the element that lost focus.</summary>
    private void FireBlur(Element old, Element? next, FocusOrigin origin)
    {
        _root.Input.Dispatch(old,
            new FocusEvent("blur", false) { RelatedTarget = next, Origin = origin },
            EventKind.Blur);
        _root.Input.Dispatch(old,
            new FocusEvent("focusout", true) { RelatedTarget = next, Origin = origin },
            EventKind.FocusOut);

        // Browser "change": fires on blur only when the input reports a change since it
        // gained focus and is still attached.
        if (old is InputElement ln && ln.TakeChangedSinceFocus() && old.IsAttached)
            _root.Input.Dispatch(old, new InputEvent("change", ln.Value), EventKind.Change);
    }

    /// <summary>
    /// Apply the one-step focus-within transition between lost focus <paramref name="oldEl"/>
    /// and new focus <paramref name="newEl"/> (either may be null): ancestors of the lost
    /// element keep :focus-within only while they are also ancestors of the new element, and
    /// ancestors of the new element gain it here.
    /// </summary>
    private static void UpdateFocusWithin(Element? oldEl, Element? newEl)
    {
        // Both walks stop at the common ancestor, whose flag stays as it is. With no common
        // ancestor, each chain is walked to the top.
        var common = InputManager.CommonAncestor(oldEl, newEl);
        for (var e = oldEl; e != null && !ReferenceEquals(e, common); e = e.Parent)
            e.SetState(PseudoStates.FocusWithin, false);
        for (var e = newEl; e != null && !ReferenceEquals(e, common); e = e.Parent)
            e.SetState(PseudoStates.FocusWithin, true);
    }

    /// <summary>
    /// Keyboard Tab/shift-Tab movement (spec §6). Browser order: positive tabindex first
    /// (ascending, ties by document order), then tabindex 0 in document order; negative-tabindex
    /// elements are reachable by focus() but never by Tab. With focus inside the order it
    /// advances/retreats (wraps); with no qualifying focus, Tab enters the first element and
    /// shift-Tab the last. True if focus moved.
    /// </summary>
    public bool MoveFocus(bool forward = true)
    {
        // With no positive tabindex, tree order equals tab order, so one walk avoids building and
        // searching the full list.
        if (_root.PositiveTabIndexCount == 0)
        {
            var next = FindNextTabStopTreeOrder(forward);
            return next is not null && Focus(next, FocusOrigin.Keyboard);
        }

        var order = CollectTabOrder(out int insertion);
        if (order.Count == 0) return false;

        int idx = _focused is null ? -1 : order.IndexOf(_focused);
        Element target;
        if (idx >= 0)
        {
            // Double modulo keeps the step in range when moving backward. With 5 stops and idx 0,
            // (0 - 1) % 5 is -1 in C#, and (-1 + 5) % 5 gives 4, the last stop.
            target = order[((idx + (forward ? 1 : -1)) % order.Count + order.Count) % order.Count];
        }
        else if (_focused is not null && insertion >= 0)
        {
            // focused but not a tab stop: continue from where it sits in the order
            target = forward ? order[insertion % order.Count]
                             : order[(insertion - 1 + order.Count) % order.Count];
        }
        else
        {
            // Also covers a focused tab stop that is invisible. It is absent from the order and
            // sets no insertion, so movement starts from an end.
            target = forward ? order[0] : order[^1];
        }
        return Focus(target, FocusOrigin.Keyboard);
    }

    /// <summary>
    /// Single O(n) walk when no positive tabindex exists (browser fast path for typical UIs).
    /// Forward-from-focus runs two passes (after, then wrap), each O(n).
    /// </summary>
    private Element? FindNextTabStopTreeOrder(bool forward)
    {
        var root = _root.RootElement;
        if (SkipSubtree(root)) return null; // a display:none app root holds no tab flow at all
        var focused = _focused;
        // A focused element that is detached, inside display:none, or an invisible tab stop is
        // treated as no focus, so Tab enters at the first or last stop.
        if (focused is not null &&
            (!ReferenceEquals(focused.Root, _root) || IsInSkippedSubtree(focused) ||
             focused.IsTabStop && Invisible(focused)))
            focused = null; // invisible/retired focus owns no tab position

        if (forward)
        {
            if (focused is null)
            {
                for (var e = root; e is not null;)
                {
                    // Passing false moves past the display:none node without entering its
                    // children.
                    if (SkipSubtree(e)) { e = NextPreOrder(e, false); continue; } // display:none subtree
                    if (e.IsTabStop && !Invisible(e)) return e;
                    e = NextPreOrder(e, true);
                }
                return null;
            }
            for (var e = NextPreOrder(focused, true); e is not null;)
            {
                if (SkipSubtree(e)) { e = NextPreOrder(e, false); continue; }
                if (e.IsTabStop && !Invisible(e)) return e;
                e = NextPreOrder(e, true);
            }
            for (var e = root; e is not null;)
            {
                if (SkipSubtree(e)) { e = NextPreOrder(e, false); continue; }
                if (e.IsTabStop && !Invisible(e)) return e;
                if (ReferenceEquals(e, focused)) return null;
                e = NextPreOrder(e, true);
            }
            return null;
        }

        if (focused is null)
        {
            for (var e = LastVisibleDescendantOrSelf(root); e is not null; e = PrevPreOrder(e))
                if (e.IsTabStop && !Invisible(e)) return e;
            return null;
        }
        for (var e = PrevPreOrder(focused); e is not null; e = PrevPreOrder(e))
            if (e.IsTabStop && !Invisible(e)) return e;
        for (var e = LastVisibleDescendantOrSelf(root); e is not null; e = PrevPreOrder(e))
        {
            if (e.IsTabStop && !Invisible(e)) return e;
            if (ReferenceEquals(e, focused)) return null;
        }
        return null;
    }

    private static bool IsInSkippedSubtree(Element e)
    {
        for (var a = e; a is not null; a = a.Parent)
            if (SkipSubtree(a)) return true;
        return false;
    }

    private static Element? NextPreOrder(Element cur, bool enterChildren)
    {
        if (enterChildren)
        {
            var children0 = cur.MutableChildren; // read-only use (snapshot-free, no copy)
            if (children0.Count > 0) return children0[0];
        }
        for (var a = cur; a is not null; a = a.Parent)
        {
            var sibling = a.NextSibling;
            if (sibling is not null) return sibling;
        }
        return null;
    }

    /// <summary>
    /// Deepest last displayed descendant of a displayed node (node itself when childless).
    /// display:none subtrees are skipped like in the other walkers, so the last element is
    /// the last one actually in flow, not a hidden document-order tail.
    /// </summary>
    private static Element? LastVisibleDescendantOrSelf(Element node)
    {
        var cur = node;
        for (;;)
        {
            var children = cur.MutableChildren;
            Element? last = null;
            // Picks the last child that is not display:none. If every child is hidden, the node
            // itself is the answer.
            for (int i = children.Count - 1; i >= 0; i--)
                if (!SkipSubtree(children[i])) { last = children[i]; break; }
            if (last is null) return cur;
            cur = last;
        }
    }

    /// <summary>Pre-order predecessor: deepest last displayed node of the previous DISPLAYED sibling (else parent).</summary>
    private static Element? PrevPreOrder(Element cur)
    {
        for (var s = cur.PreviousSibling; s is not null; s = s.PreviousSibling)
            if (!SkipSubtree(s)) return LastVisibleDescendantOrSelf(s);
        return cur.Parent;
    }

    /// <summary>
    /// Current tab order for the whole document: positive first (ascending, document order),
    /// then tabindex 0 in document order. See GetTabOrder(Element scope) for pruning.
    /// </summary>
    public IReadOnlyList<Element> GetTabOrder() => CollectTabOrder(out _);

    /// <summary>
    /// Scoped tab order under <paramref name="scope"/> (the scope itself excluded): walks only
    /// that subtree, with browser ordering applied within the scope. Lets focus traps key
    /// first/last by the computed order without a whole-document walk; a scope from another
    /// root returns empty.
    /// </summary>
    public IReadOnlyList<Element> GetTabOrder(Element scope)
    {
        if (scope is null) throw new ArgumentNullException(nameof(scope));
        // A scope from another root gets an empty order, not an exception.
        if (!ReferenceEquals(scope.Root, _root)) return Array.Empty<Element>();
        return CollectTabOrder(scope, false, out _);
    }

    private List<Element> CollectTabOrder(out int insertion)
        => CollectTabOrder(_root.RootElement, true, out insertion);

    // display:none subtrees are pruned in every walker below.
    private static bool SkipSubtree(Element e)
        => e.Render?.Style is { } s && s.Display == JalleDor.Css.Values.CssDisplay.None;

    // Any visibility other than visible keeps the element itself out of the tab order.
    private static bool Invisible(Element e)
        => e.Render?.Style is { } s && s.Visibility != JalleDor.Css.Values.CssVisibility.Visible;

    private List<Element> CollectTabOrder(Element top, bool includeScope, out int insertion)
    {
        insertion = -1;
        var natural = new List<Element>();
        var positive = new List<Element>();
        // Reused stack: this runs per Tab event, so avoid allocating a fresh one each call.
        var stack = _tabStack ??= new Stack<Element>(32);
        stack.Clear();
        try
        {
            if (includeScope) stack.Push(top);
            else
            {
                // Returns the still-empty list, so a display:none scope yields no order.
                if (SkipSubtree(top)) return positive; // display:none host: no flow at all
                var ch = top.MutableChildren;
                for (int i = ch.Count - 1; i >= 0; i--) stack.Push(ch[i]); // reverse push keeps document order
            }
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                // Continuing without pushing children prunes the whole display:none subtree.
                if (SkipSubtree(e)) continue;
                // Recorded before this element's own stop check, so insertion is the number of
                // natural stops that precede the focused non-tab-stop in document order.
                if (ReferenceEquals(e, _focused) && !e.IsTabStop) insertion = natural.Count;
                if (e.IsTabStop && !Invisible(e))
                {
                    if (e.TabIndex is { } ti && ti > 0) positive.Add(e);
                    else natural.Add(e); // tabindex 0 and unset stay natural
                }
                var children = e.MutableChildren;
                for (int i = children.Count - 1; i >= 0; i--) stack.Push(children[i]);
            }
        }
        finally { stack.Clear(); }

        // Stable by (tabindex asc, document order).
        if (positive.Count > 1)
        {
            // Document index is the tiebreaker because Array.Sort is not stable. Tabindex 2 at doc
            // 0, 1 at doc 1 and 2 at doc 2 sort to doc 1, doc 0, doc 2.
            var tmp = new (int Ti, int Doc, Element El)[positive.Count];
            // The value is always present here because only tabindex above zero was added to
            // positive.
            for (int i = 0; i < tmp.Length; i++) tmp[i] = (positive[i].TabIndex!.Value, i, positive[i]);
            Array.Sort(tmp, static (a, b) => a.Ti != b.Ti ? a.Ti.CompareTo(b.Ti) : a.Doc.CompareTo(b.Doc));
            for (int i = 0; i < tmp.Length; i++) positive[i] = tmp[i].El;
        }
        // Insertion was counted against natural stops only. Shifting by the positive count makes
        // it an index into the combined list. With 2 positives and 3 natural stops before the
        // focused element, it becomes 5.
        if (insertion >= 0) insertion += positive.Count; // natural block lands after positives
        positive.AddRange(natural);
        return positive;
    }

    /// <summary>
    /// Called by <see cref="InputManager.OnSubtreeRemoved"/> before the subtree is dismantled:
    /// when the focused element is being removed, the manager clears without firing blur
    /// (DOM behavior), keeping :focus off a detached element.
    /// </summary>
    internal void OnSubtreeRemoved(Element parent, Element removed)
    {
        var old = _focused;
        // Inclusive, so removing the focused element itself counts as well as removing one of its
        // ancestors.
        if (old is not null && removed.IsInclusiveAncestorOf(old))
        {
            _focused = null;
            // No blur and no FocusChanged fire here. FlushRemovedFocus reports the transition
            // once, after the frame.
            _removedFocus = old; // focus-changed(null, removed: true) once the frame completes
            old.SetState(PseudoStates.Focus | PseudoStates.FocusVisible, false);
            for (var a = old; a is not null; a = a.Parent) a.SetState(PseudoStates.FocusWithin, false);
            // the parent the subtree was removed from and its ancestors lose focus-within too.
            for (var a = parent; a is not null; a = a.Parent) a.SetState(PseudoStates.FocusWithin, false);
        }
        // No auto-refocus to the siblings (browsers don't).
    }
}
