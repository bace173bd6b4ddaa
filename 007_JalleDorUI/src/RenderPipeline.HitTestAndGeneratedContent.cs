/*
 * Hit testing and the lifecycle of generated pseudo-element boxes for the render pipeline. Hit
 * tests walk the recorded `_hits` list from the last painted entry backwards, so the topmost match
 * wins. When monotonic culling is on, `_hitMonotonicRanges` and `_hitRuns` let a binary search
 * skip entries whose extent cannot hold the point. Entries in a 3D rendering context are settled
 * by projected depth instead. The rest of the file keeps `::before`/`::after`, marker, placeholder
 * and selection state in step with styles through the shared `_generated`, `_markers` and
 * `_cssAnimations` collections. It also builds their text, syncs their layout nodes and prunes
 * boxes whose originating element has left the tree.
 */
using JalleDor.Css.Values;
using System.Numerics;
using JalleDor.Css;
using JalleDor.Css.Animation;
using JalleDor.Css.Cascade;
using JalleDor.Css.Selectors;
using JalleDor.Css.Values;
using JalleDor.Graphics;
using JalleDor.Imaging;
using JalleDor.Layout;
using JalleDor.Platform;
using JalleDor.Scene;
using JalleDor.Svg;
using JalleDor.Text;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace JalleDor.UI;

public sealed partial class RenderPipeline : FramePipeline, ITextMaskPainter {
    /// <summary>
    /// Apply every clipping ancestor between the box and the clip scope,
    /// outermost first.
    /// </summary>
    private void ApplyClipChain(RenderBox item) {
        // The walk ends at the clip scope, so clips at or above it are left to whoever set that
        // scope.
        Element stop = _clipScope;
        // `_clipChain` is a reused scratch list, cleared before and after each use so no element
        // from an earlier call leaks in.
        List<Element> chain = _clipChain;
        chain.Clear();
        Element element = item.Element;
        while (true) {
            ComputedStyle style = element.Render?.Style;
            // A fixed box escapes every ancestor clip, and an element without a computed style
            // ends the walk, so neither adds anything further.
            if (style == null || style.Position == CssPosition.Fixed)
                break;
            bool absolute = style.Position == CssPosition.Absolute;
            Element ancestor = element.Parent;
            // An absolutely positioned box is clipped only by its containing block's ancestors.
            // Static ancestors in between are skipped until a non-static one is found. Reaching
            // the clip scope first, while it is still static, ends the chain with nothing added.
            if (absolute) {
                while (ancestor != null) {
                    ComputedStyle ancestorStyle = ancestor.Render?.Style;
                    if (ancestorStyle != null && ancestorStyle.Position != CssPosition.Static)
                        break;
                    if (ancestor == stop) {
                        ancestor = null;
                        break;
                    }
                    ancestor = ancestor.Parent;
                }
            }
            if (ancestor == null) {
                break;
            }
            RenderBox ancestorRender = ancestor.Render;
            if (ancestorRender != null && ancestorRender.HasBox) {
                ComputedStyle ancestorStyle = ancestorRender.Style;
                // Only ancestors that clip overflow and really generate a box count. A `display:
                // contents` ancestor has no padding box to clip to.
                if (ancestorStyle != null && ClipsOverflow(ancestorStyle) && ancestorStyle.Display != CssDisplay.Contents)
                    chain.Add(ancestor);
            }
            // A transformed ancestor already painted under the clips above it, in its parent's
            // space, so the chain ends there too.
            if (ancestor == stop || ancestorRender is { HasTransform: true } or { HasPerspectiveTransform: true }) {
                break;
            }
            element = ancestor;
        }
        // The chain was gathered innermost first, so it is applied in reverse. For a chain
        // [parent, grandparent], the grandparent's clip is applied first and the parent's clip
        // second.
        for (int i = chain.Count - 1; i >= 0; i--) {
            ClipToPaddingBox(chain[i].Render);
        }
        chain.Clear();
    }

    private Element HitTestCore(Point p, bool ignorePointerEvents = false) {
        // The query counter and `LastHitTestChecks` are reset per call. `LastHitTestChecks` counts
        // how many entries were examined.
        _hitQuery++;
        LastHitTestChecks = 0;
        if (MonotonicCullingEnabled && _hitMonotonicRanges.Count > 0) {
            // With culling ranges present, the whole list goes to the range-aware walk, starting
            // from the last range.
            return HitTestSpan(0, _hits.Count, _hitMonotonicRanges.Count - 1, p, ignorePointerEvents);
        }
        int n = _hits.Count;
        // The walk goes from the end backwards because later entries were painted on top.
        for (int i = n - 1; i >= 0; i--) {
            LastHitTestChecks++;
            HitEntry h = _hits[i];
            // Entries with `pointer-events: none` are skipped unless the caller asks to ignore
            // that property.
            if (h.PointerEventsNone && !ignorePointerEvents) continue;
            if (!HitsEntry(h, p)) continue;
            var e = h.Element;
            // Reject entries whose element has been detached or swapped out.
            if (!e.IsAttached || e.Root != _root) continue;
            if (_has3DHits) {
                HitSpace hs = h.Space;
                if (hs != null && hs.Context3DId > 0)
                    return ResolveHit3D(i, p, ignorePointerEvents);
            }
            return _inlineFormatting ? RefineInlineHit(h, p) : e;
        }
        return null;
    }

    /// <summary>
    /// Resolve a 3D-context group's winner geometrically. Among the group's
    /// entries the one with the greatest projected depth — not the one recorded
    /// last — is what the user points at. The group is the run of entries
    /// behind the recorded winner that belong to the same context.
    /// </summary>
    private Element ResolveHit3D(int hitIndex, Point p, bool ignorePointerEvents) {
        HitEntry best = _hits[hitIndex];
        int ctxId = best.Space.Context3DId;
        float bestZ = GetHitZForContext(best.Space, ctxId);
        for (int i = hitIndex - 1; i >= 0; i--) {
            HitEntry h = _hits[i];
            HitSpace hs = h.Space;
            if (hs == null || !BelongsTo3DContext(hs, ctxId)) break;
            LastHitTestChecks++;
            if (h.PointerEventsNone && !ignorePointerEvents) continue;
            if (!HitsEntry(h, p)) continue;
            Element e = h.Element;
            if (!e.IsAttached || e.Root != _root) continue;
            float z = GetHitZForContext(hs, ctxId);
            // `>` keeps the last-painted entry on a near-tie.
            if (z > bestZ + 0.0001f) { bestZ = z; best = h; }
        }
        return _inlineFormatting ? RefineInlineHit(best, p) : best.Element;
    }

    private static bool BelongsTo3DContext(HitSpace space, int ctxId) {
        // Membership is inherited, so a space nested anywhere under the context's space counts as
        // part of it.
        for (HitSpace s = space; s != null; s = s.Parent)
            if (s.Context3DId == ctxId) return true;
        return false;
    }

    private static float GetHitZForContext(HitSpace space, int ctxId) {
        // This uses the depth of the nearest space in the chain that belongs to the context and
        // has a 3D inverse. If none qualifies, the entry's own space depth is used.
        for (HitSpace s = space; s != null; s = s.Parent)
            if (s.Context3DId == ctxId && s.HasInverse3D) return s.HitZ;
        return space.HitZ;
    }

    private Element HitTestSpan(int start, int end, int maxRangeIdx, Point p, bool ignorePointerEvents) {
        List<HitMonotonicRange> ranges = _hitMonotonicRanges;
        List<HitMonotonicRun> runs = _hitRuns;
        int rangeIdx = maxRangeIdx;
        int i = end - 1;
        while (i >= start) {
            // This steps back past ranges that end after the current entry. Binary searches here
            // assume ranges are ordered by `HitEnd`.
            while (rangeIdx >= 0 && ranges[rangeIdx].HitEnd > i + 1) {
                rangeIdx--;
            }
            // The range branch is taken only when the current index is exactly the last entry of a
            // range that lies wholly inside this span.
            if (rangeIdx >= 0 && ranges[rangeIdx].HitEnd - 1 == i && ranges[rangeIdx].HitStart >= start) {
                HitMonotonicRange range = ranges[rangeIdx];
                // The search key is the point's coordinate along the range's axis: Y when `Axis`
                // is 1, X otherwise.
                float k = range.Axis == 1 ? p.Y : p.X;
                int lo = range.RunStart;
                int hi = range.RunEnd;
                // This finds the first run whose `Min` is greater than the key. For example, with
                // runs of `Min` [0, 10, 20] and k = 15, lo ends at 2, so r = 1.
                while (lo < hi) {
                    int mid = lo + ((hi - lo) >> 1);
                    if (runs[mid].Min <= k) lo = mid + 1;
                    else hi = mid;
                }
                int r = lo - 1;
                // If the previous range ends after this one starts, that range is nested inside
                // it. Candidate runs must then be checked for nested ranges and searched
                // recursively rather than scanned flat.
                bool selective = rangeIdx > 0 && ranges[rangeIdx - 1].HitEnd > range.HitStart;
                for (int ri = r; ri >= range.RunStart; ri--) {
                    HitMonotonicRun run = runs[ri];
                    // The scan goes down from the last run starting at or before k, and stops at
                    // the first run ending at or before k. Earlier runs are treated as ending no
                    // later.
                    if (run.Max <= k) break;
                    if (selective) {
                        int childIdx = FindRangeAtOrBefore(rangeIdx - 1, run.HitEnd);
                        // A nested range is used only if it lies inside this run. A recursive miss
                        // moves on to the next run without a flat scan, because the nested search
                        // already covered those entries.
                        if (childIdx >= 0 && ranges[childIdx].HitStart >= run.HitStart) {
                            Element compound = HitTestSpan(run.HitStart, run.HitEnd, childIdx, p, ignorePointerEvents);
                            if (compound != null) return compound;
                            continue;
                        }
                    }
                    // Inside a candidate run, entries are tested back to front like the linear
                    // path. Unlike that path, there is no 3D resolution here.
                    for (int k2 = run.HitEnd - 1; k2 >= run.HitStart; k2--) {
                        LastHitTestChecks++;
                        HitEntry h = _hits[k2];
                        if (h.PointerEventsNone && !ignorePointerEvents) continue;
                        if (!HitsEntry(h, p)) continue;
                        Element e = h.Element;
                        if (!e.IsAttached || e.Root != _root) continue;
                        return _inlineFormatting ? RefineInlineHit(h, p) : e;
                    }
                }
                // The whole range has been handled, so the walk resumes just before its first
                // entry. With nesting, every range ending inside it is skipped as well.
                i = range.HitStart - 1;
                rangeIdx = selective ? FindRangeAtOrBefore(rangeIdx - 1, range.HitStart) : rangeIdx - 1;
                continue;
            }
            LastHitTestChecks++;
            HitEntry single = _hits[i];
            // The entry is not in a range that ends here, so it is tested alone, including the
            // 3D-context handoff.
            if (!single.PointerEventsNone || ignorePointerEvents) {
                if (HitsEntry(single, p)) {
                    Element e = single.Element;
                    if (e.IsAttached && e.Root == _root) {
                        if (_has3DHits) {
                            HitSpace hs = single.Space;
                            if (hs != null && hs.Context3DId > 0) return ResolveHit3D(i, p, ignorePointerEvents);
                        }
                        return _inlineFormatting ? RefineInlineHit(single, p) : e;
                    }
                }
            }
            i--;
        }
        return null;
    }

    /// <summary>
    /// This returns the index of the last range in [0, maxIdx] whose `HitEnd` is at most `limit`,
    /// or -1 if none. For example, with `HitEnd` values [3, 5, 9], maxIdx 2 and limit 5, the result
    /// is 1.
    /// </summary>
    private int FindRangeAtOrBefore(int maxIdx, int limit) {
        List<HitMonotonicRange> ranges = _hitMonotonicRanges;
        int lo = 0;
        int hi = maxIdx + 1;
        while (lo < hi) {
            int mid = lo + ((hi - lo) >> 1);
            if (ranges[mid].HitEnd > limit) hi = mid;
            else lo = mid + 1;
        }
        return lo - 1;
    }

    /// <summary>
    /// The point is first mapped through the entry's space chain into local coordinates. A point
    /// the spaces reject fails outright. The local point must then pass the clip rectangle, the
    /// rounded clip shape when it is not a plain rectangle, and finally the entry's own shape.
    /// </summary>
    private bool HitsEntry(in HitEntry h, Point p) {
        Point local = p;
        HitSpace space = h.Space;
        if (space != null && !PassesSpaces(space, p, out local)) return false;
        if (!h.Clip.Contains(local)) return false;
        if (!h.ClipShape.IsRect && !Contains(h.ClipShape, local)) return false;
        return Contains(h.Shape, local);
    }

    /// <summary>
    /// Inside the bounding rectangle, a point can only fall outside through a corner. Each corner
    /// call gets the ellipse centre, inset by that corner's radii, and the outward direction signs.
    /// </summary>
    private static bool Contains(in RoundRect rr, Point p) {
        var r = rr.Rect;
        if (!r.Contains(p)) return false;
        if (rr.IsRect) return true;
        // Corner circles: test each rounded corner.
        if (!InCorner(p, r.Left + rr.TopLeft.Width, r.Top + rr.TopLeft.Height, rr.TopLeft, -1, -1)) return false;
        if (!InCorner(p, r.Right - rr.TopRight.Width, r.Top + rr.TopRight.Height, rr.TopRight, 1, -1)) return false;
        if (!InCorner(p, r.Right - rr.BottomRight.Width, r.Bottom - rr.BottomRight.Height, rr.BottomRight, 1, 1)) return false;
        if (!InCorner(p, r.Left + rr.BottomLeft.Width, r.Bottom - rr.BottomLeft.Height, rr.BottomLeft, -1, 1)) return false;
        return true;
    }

    /// <summary>
    /// Zero radii, or a point not past the ellipse centre on both axes, lie inside. Otherwise the
    /// normalized ellipse test decides. For a 10×10 top-left radius at (0,0), the centre is
    /// (10,10). The point (1,1) gives ax = ay = -0.9, and 0.81 + 0.81 = 1.62 is greater than 1, so
    /// it is outside.
    /// </summary>
    private static bool InCorner(Point p, float cx, float cy, Size radius, int sx, int sy) {
        if (radius.Width <= 0 || radius.Height <= 0) return true;
        float dx = p.X - cx;
        float dy = p.Y - cy;
        if (dx * sx <= 0 || dy * sy <= 0) return true;
        float ax = dx / radius.Width;
        float ay = dy / radius.Height;
        return ax * ax + ay * ay <= 1.0f;
    }

    internal int GeneratedBoxCount => _generated.Count;

    internal (GeneratedContentElement Before, GeneratedContentElement After) GetGenerated(Element e) {
        // A generated host or anonymous block has no generated children of its own.
        if (_generated.Count == 0 || e is GeneratedContentElement || e is AnonymousBlockElement || e.IsTextNode || e.Render is not { } b) return (null, null);
        var view = b.GetView(this);
        return (view.Before, view.After);
    }

    internal static (GeneratedContentElement Before, GeneratedContentElement After) GeneratedOf(Element e)
        => e.Root?.Pipeline is RenderPipeline rp ? rp.GetGenerated(e) : (null, null);

    private void UpdatePseudoElements(Element e, RenderBox box) {
        var style = box.Style;
        if (style == null) return;
        // Elements with a non-normal `container-type` are collected for container-query evaluation
        // on every style update.
        if (style.ContainerType != CssContainerType.Normal) _queryContainers.Add(e);
        if (_gutterBoxes.Count > 0 || EffectiveScrollbarStyle == ScrollbarStyle.Pseudo)
        {
            // The gutter check runs only when gutter boxes exist or the scrollbar style is pseudo.
            // A stale gutter forces a layout-style restyle and repaint.
            if (GutterStale(e, box))
            {
                box.LayoutStyleDirty = true;
                e.MarkDirty(ElementDirtyFlags.Style | ElementDirtyFlags.Paint);
            }
        }

        // ::placeholder and ::selection matter only on input controls.
        var inv = _invalidation;
        // Input controls return here, so they never get markers, inline pseudos or
        // `::before`/`::after` through this method.
        if (e is InputElement) {
            if (inv.UsesPlaceholder || inv.UsesSelection) UpdateInputPseudo(e, box, style);
            return;
        }

        // A list item, or any box once markers exist, may carry a marker.
        bool mayMarker = style.Display == CssDisplay.ListItem || _markers.Count > 0;
        if (mayMarker) UpdateMarker(e, box, style);
        if (_inlineFormatting && (inv.UsesFirstLine || inv.UsesFirstLetter || _inlinePseudo.Count > 0)) UpdateInlinePseudo(e, box, style);

        // Replaced elements never generate ::before / ::after.
        bool may = style.Display != CssDisplay.None && e is not ReplacedElement
            && inv.MayGenerateContent(e);

        // These two early exits skip the view lookup when nothing can be created and nothing
        // exists to destroy. With `may` false but an existing box, `UpdateGenerated` runs so that
        // it can remove the box.
        if (!may && _generated.Count == 0) return;
        var view = box.GetView(this);
        if (!may && view.Before == null && view.After == null) return;

        UpdateGenerated(e, box, view, PseudoElementKind.Before, may);
        UpdateGenerated(e, box, view, PseudoElementKind.After, may);
    }

    private void UpdateGenerated(Element e, RenderBox box, RenderBox view, PseudoElementKind kind, bool may) {
        var g = kind == PseudoElementKind.Before ? view.Before : view.After;

        // Empty content:"" still generates a box.
        ComputedStyle ps = null;
        string content = null;
        CssAnimationState animState = null;
        AnimationEntry entry = null;
        if (g != null)
            _cssAnimations.TryGetValue(g, out entry);
        animState = entry?.State;

        if (may) {
            try {
                // Too-deep style recursion throws; drop the pseudo for this frame.
                var anim = Animator;
                var baseline = anim.ResolveBase(view, box.Style, kind);
                bool hasText = GeneratedText(baseline) != null;
                // Animation is evaluated only if the box is already animating, or if it would show
                // text and declares animations. Otherwise the base style is used as is.
                bool needsEvaluation = animState != null || (hasText && CssAnimator.HasAnimationDeclarations(baseline));
                if (needsEvaluation) {
                    _animationEventScratch.Clear();
                    ps = anim.Animate(view, baseline, box.Style, kind,
                        g != null ? g.Render?.Style : null, IsParentRendered(e),
                        ref animState, _animationTime, _animationEventScratch);
                    // Events gathered into the scratch list during evaluation are queued against
                    // the originating element.
                    QueueAnimationEvents(e);
                }
                else ps = baseline;
            } catch (System.InsufficientExecutionStackException) { ps = null; }
            if (ps != null) content = GeneratedText(ps);
        }
        // `ps` is never null here when content is non-null, because content is only derived from
        // `ps`.
        bool counters = content != null && UsesCounters(ps.Content);

        // display:none, or content:none / normal: destroy the box.
        if (content == null || ps == null) {
            if (g != null) {
                CancelGeneratedAnimation(g, e);
                RemoveGenerated(e, g);
                if (kind == PseudoElementKind.Before) view.Before = null;
                else view.After = null;
            }
            return;
        }

        var existed = g != null;
        // A new box is linked into the view, registered in `_generated` and reported as a layering
        // change. An existing one is reused so its render box and animation entry survive.
        g ??= new GeneratedContentElement(e, kind);
        if (!existed) {
            if (kind == PseudoElementKind.Before) view.Before = g;
            else view.After = g;
            _generated.Add(g);
            LayeringChanged();
        }

        // The animation entry follows the evaluated state. It is dropped when the state ended,
        // created when the state is new, or updated in place, and each live entry wakes at the
        // current animation time.
        if (animState == null) { if (entry != null) _cssAnimations.Remove(g); }
        else if (entry == null) _cssAnimations[g] = new AnimationEntry(animState) { WakeAt = _animationTime };
        else { entry.State = animState; entry.WakeAt = _animationTime; }

        g._root = e._root;
        var oldRender = RenderBox.Get(g);
        var old = oldRender.Style;
        // Counters are marked dirty when counter use or counter operations appear, disappear or
        // change, or when the content value differs. Styles without counters on either side skip
        // the check.
        if (counters || g.UsesCounters || HasCounterOps(ps) || (old != null && HasCounterOps(old))) {
            if (old == null || counters != g.UsesCounters || !Equals(old.Content, ps.Content) || !SameCounterOps(old, ps)) _countersDirty = true;
        }
        g.UsesCounters = counters;
        // Counter-based text is not set here. Plain text is written only when it differs, and that
        // alone marks layout dirty.
        if (!counters && !string.Equals(g.Text, content, StringComparison.Ordinal)) {
            g.Text = content;
            g.LayoutDirty = true;
        }

        ApplyGeneratedStyle(g, oldRender, ps);
    }

    private void ApplyGeneratedStyle(GeneratedContentElement g, RenderBox renderBox, ComputedStyle ps) {
        var oldRender = renderBox.Style;
        // The style diff runs only when the style object changed. Layout or structure changes take
        // priority over paint-only changes.
        if (!ReferenceEquals(oldRender, ps)) {
            renderBox.Style = ps;
            var d = ComputedStyle.Diff(oldRender, ps);
            if ((d & (StyleDifference.Layout | StyleDifference.Structure)) != 0) {
                renderBox.LayoutStyleDirty = true;
                g.LayoutDirty = true;
            } else if ((d & StyleDifference.Paint) != 0 || (oldRender != null && DecorationChanged(oldRender, ps))) {
                g.PaintDirty = true;
            }
            if (AffectsLayering(oldRender, ps)) LayeringChanged();
        }
        // Dirty flags set earlier by a text change also reach this point, so the originating
        // element is restyled even when the style reference is the same.
        if (!g.LayoutDirty && !g.PaintDirty) return;
        g.Originating.MarkDirty(ElementDirtyFlags.Style | ElementDirtyFlags.Paint);
        if (renderBox.HasBox) {
            // Only a box that currently has geometry can be damaged and have its cached paint
            // invalidated.
            DamageBox(renderBox);
            InvalidateCache(renderBox);
        }
    }

    private void CancelGeneratedAnimation(GeneratedContentElement g, Element eventTarget) {
        AnimationEntry entry;
        if (!_cssAnimations.TryGetValue(g, out entry)) return;
        _animationEventScratch.Clear();
        // Cancellation events are sent to the originating element, since the generated box is not
        // a normal event target.
        Animator.Cancel(entry.State, _animationTime, _animationEventScratch);
        QueueAnimationEvents(eventTarget);
        _cssAnimations.Remove(g);
    }

    private void RemoveGenerated(Element e, GeneratedContentElement g) {
        _generated.Remove(g);
        _cssAnimations.Remove(g);
        g.BackgroundImages?.Release();
        if (g.UsesCounters || HasCounterOps(g.Render?.Style)) _countersDirty = true;
        var rb = g.Render;
        if (rb != null) {
            // Damage is recorded before geometry is cleared, because `DamageBox` needs the old
            // bounds. The layout node is detached from its parent so the next layout drops it.
            if (rb.HasBox) { DamageBox(rb); InvalidateCache(rb); }
            rb.HasBox = false;
            rb.Geometry = default;
            rb.Layout?.Parent?.RemoveChild(rb.Layout);
        }
        g._root = null;
        LayeringChanged();
        e.MarkDirty(ElementDirtyFlags.Style | ElementDirtyFlags.Paint);
    }

    internal static string GeneratedText(ComputedStyle ps) {
        // display:none hides it; content: none and normal generate none.
        if (ps.Display == CssDisplay.None) return null;
        if (ps.Content.Kind != CssContentKind.List) return null;
        // No counter resolver is passed, so counter items contribute nothing to this text.
        return ContentText(ps.Content, ps, null);
    }

    internal static string ContentText(CssContent content, ComputedStyle ps, Func<CssContentItem, string> counters) {
        var items = content.Items;
        // A lone string item is returned directly without building a new string. A null text
        // becomes "", so it still generates a box.
        if (items.Count == 1 && items[0].Kind == CssContentItemKind.String) return items[0].Text ?? "";
        var sb = new System.Text.StringBuilder();
        foreach (var item in items) {
            switch (item.Kind) {
            case CssContentItemKind.String:
                sb.Append(item.Text);
                break;
            case CssContentItemKind.Counter:
            case CssContentItemKind.Counters:
                if (counters != null) sb.Append(counters(item));
                break;
            case CssContentItemKind.OpenQuote:
            case CssContentItemKind.CloseQuote: {
                bool open = item.Kind == CssContentItemKind.OpenQuote;
                var q = ps.Quotes;
                // Only the first quote pair is used, with no nesting depth. Explicit quotes with
                // fewer than two strings add nothing.
                if (q.IsAuto) sb.Append(open ? '“' : '”');
                else if (q.Strings.Count >= 2) sb.Append(q.Strings[open ? 0 : 1]);
                break;
            }
            }
            // Building stops once the length passes `MaxGeneratedText`, and the result is cut to
            // exactly that length.
            if (sb.Length > MaxGeneratedText) break;
        }
        return sb.Length <= MaxGeneratedText ? sb.ToString() : sb.ToString(0, MaxGeneratedText);
    }

    internal static bool UsesCounters(CssContent content) {
        // Only list content can hold counter items. `none` and `normal` never use counters.
        if (content.Kind != CssContentKind.List) return false;
        var items = content.Items;
        for (int i = 0; i < items.Count; i++) {
            var k = items[i].Kind;
            if (k == CssContentItemKind.Counter || k == CssContentItemKind.Counters) return true;
        }
        return false;
    }

    private void UpdateInputPseudo(Element e, RenderBox box, ComputedStyle style) {
        var view = box.GetView(this);
        var inv = _invalidation;
        var ps = inv.UsesPlaceholder ? ResolvePseudo(view, style, PseudoElementKind.Placeholder) : null;
        var sel = inv.UsesSelection ? ResolvePseudo(view, style, PseudoElementKind.Selection) : null;
        if (!ReferenceEquals(ps, view.PlaceholderStyle)) {
            // A swap to an equal style needs no restyle.
            bool equal = ps != null && view.PlaceholderStyle != null && ComputedStyle.Diff(view.PlaceholderStyle, ps) == StyleDifference.None;
            view.PlaceholderStyle = ps;
            if (!equal) e.MarkDirty(ElementDirtyFlags.Style | ElementDirtyFlags.Paint);
        }
        if (!ReferenceEquals(sel, view.SelectionStyle)) {
            // Selection styles affect paint only, so any change of reference just repaints.
            view.SelectionStyle = sel;
            e.MarkDirty(ElementDirtyFlags.Paint);
        }
    }

    private ComputedStyle ResolvePseudo(RenderBox view, ComputedStyle parent, PseudoElementKind kind) {
        // Too-deep style recursion yields no pseudo style for this frame instead of failing the
        // update.
        try { return _engine.Resolve(view, parent, kind); }
        catch (System.InsufficientExecutionStackException) { return null; }
    }

    internal TextStyle PlaceholderTextStyle(Element input, ComputedStyle style) {
        var ps = input.Render?.GetView(this).PlaceholderStyle;
        // Without a `::placeholder` style, the input's own style is used with 0.5f instead of 1f.
        return ps == null
            ? _textStyles.Get(style, 0.5f)
            : _textStyles.Get(ps, 1f);
    }

    internal Color? SelectionHighlight(Element input) {
        var ss = input.Render?.GetView(this).SelectionStyle;
        if (ss == null) return null;
        var c = ss.ResolveColor(ss.BackgroundColor);
        // A transparent selection background gives null, the same as having no `::selection`
        // style.
        return c.IsTransparent ? null : c;
    }

    internal Color? SelectionTextColor(Element input) {
        var ss = input.Render?.GetView(this).SelectionStyle;
        return ss == null ? null : ss.ResolveColor(ss.Color);
    }

    /// <summary>
    /// Maps a generated box to its originating element, or to null once that
    /// element is detached. Ordinary content is unchanged.
    /// </summary>
    private static Element MapGeneratedHit(Element e) {
        return e is GeneratedContentElement g ? (g.Originating.IsAttached ? g.Originating : null) : e;
    }

    private int SyncGenerated(GeneratedContentElement g, bool force) {
        // Boxes without a style are skipped and report zero builds. Otherwise the return value is
        // 0 or 1 paragraph builds.
        if (g?.Render?.Style == null) return 0;
        bool fresh = false;
        if (g.Render.Layout == null) {
            g.Render.Layout = new LayoutNode { Owner = g.Render };
            fresh = true;
        }
        var ln = g.Render.Layout;
        // Non-empty text makes the box a paragraph with a text measure. Empty content stays a
        // plain container, so `content: ""` still has a box.
        var kind = g.Text.Length > 0 ? BoxKind.Paragraph : BoxKind.Container;
        if (g.Render.Kind != kind) {
            g.Render.Kind = kind;
            g.Render.LayoutStyleDirty = true;
            fresh = true;
        }
        MapLayoutStyle(g.Render, ln);
        int builds = 0;
        if (kind == BoxKind.Paragraph) {
            bool reflow = fresh || force || g.LayoutDirty;
            // The paragraph is rebuilt when missing, when reflow is needed, or when only paint
            // changed. Layout is marked dirty only on reflow, so paint-only rebuilds do not
            // relayout.
            if (g.Render.Paragraph == null || reflow || g.PaintDirty) {
                builds++;
                TextLayout layout;
                bool empty;
                float fontSize;
                // When forced, no previous layout is handed over, so nothing from the old
                // paragraph is reused.
                layout = BuildParagraph(g.Render, force ? null : g.Render.Paragraph?.Layout, out empty, out fontSize);
                if (g.Render.Paragraph == null) g.Render.Paragraph = new TextParagraph(layout, empty);
                else { g.Render.Paragraph.Layout = layout; g.Render.Paragraph.IsEmpty = empty; }
                g.Render.Paragraph.MaxFontSize = fontSize;
                if (!ReferenceEquals(ln.Measure, g.Render.Paragraph)) ln.Measure = g.Render.Paragraph;
                if (reflow) ln.MarkDirty();
            }
        } else {
            if (ln.Measure != null) ln.Measure = null;
            g.Render.Paragraph = null;
            if (fresh || g.LayoutDirty) ln.MarkDirty();
        }
        // Both flags are cleared after syncing so the next frame does no work unless something
        // marks them again.
        g.LayoutDirty = g.PaintDirty = false;
        return builds;
    }

    private void AddGeneratedInline(GeneratedContentElement g, ParagraphBuilder builder, int depth = -1) {
        var ps = g?.Render?.Style;
        if (ps == null) return;

        // A marker first tries an image. If the image is drawn, the marker adds no text, but its
        // font size still counts toward the line's maximum.
        if (g.Kind == PseudoElementKind.Marker) {
            var markerStyle = _textStyles.Get(ps, 1f,
                _inlineDecorations.Count > 0 ? _inlineDecorations.Peek() : _paragraphDecoration,
                _inlineShifts.Count > 0 ? _inlineShifts.Peek() : 0);
            builder.PushStyle(markerStyle);
            bool drew = TryAddMarkerImage(g, builder);
            builder.Pop();
            if (drew) { if (ps.FontSize > _maxFontSize) _maxFontSize = ps.FontSize; g.LayoutDirty = g.PaintDirty = false; return; }
        }

        if (g.Text.Length == 0) return;

        // Generated text inherits the innermost active decoration and baseline shift, falling back
        // to the paragraph's decoration and zero shift.
        var dec = _inlineDecorations.Count > 0 ? _inlineDecorations.Peek() : _paragraphDecoration;
        float shift = _inlineShifts.Count > 0 ? _inlineShifts.Peek() : 0;
        var style = _textStyles.Get(ps, 1f, dec, shift);

        // Generated text with visible content counts against a pending first letter.
        if (_letterPending && g.Kind != PseudoElementKind.Marker && HasContent(g.Text)) NoteNonTextContent();

        int groupIndex = -1;
        // Only `::before`/`::after` boxes get their own inline box when inline decoration is on
        // and a depth is given. With an inline effect, their text range is grouped by builder
        // offsets.
        if (_decorateInline && depth >= 0 && (g.Kind == PseudoElementKind.Before || g.Kind == PseudoElementKind.After)) {
            int item = PushInlineBox(builder, g, g.Originating, ps, style, depth, false);
            if (IsInlineEffect(ps)) groupIndex = BeginInlineGroup(g, ps, builder.Length, item);
        } else {
            builder.PushStyle(style);
        }
        if (ps.FontSize > _maxFontSize) _maxFontSize = ps.FontSize;
        builder.AddText(g.Text);
        if (groupIndex >= 0) EndInlineGroup(groupIndex, builder.Length);
        builder.Pop();

        g.LayoutDirty = g.PaintDirty = false;
    }

    private void PruneGeneratedContent() {
        // Pruning runs only once per request. The flag is cleared up front so later calls do
        // nothing until it is set again.
        if (!_pruneGenerated) return;
        _pruneGenerated = false;
        PruneInlinePseudo();
        List<GeneratedContentElement> f = _generatedScratch;
        // Stale boxes are collected first so that `_generated` and `_markers` are not changed
        // while they are being enumerated.
        foreach (var g in _generated) if (!g.Originating.IsAttached || g.Originating.Root != _root) f.Add(g);
        foreach (var m in _markers) if (!m.Originating.IsAttached || m.Originating.Root != _root) f.Add(m);
        foreach (var g in f) {
            _generated.Remove(g);
            _markers.Remove(g);
            _cssAnimations.Remove(g);
            g._root = null;
            g.BackgroundImages?.Release();
            g.ListImage?.Release();
            g.ListImage = null;
            var rb = g.Render;
            if (rb != null) rb.Layout?.Parent?.RemoveChild(rb.Layout);
            // Any view slot still pointing at the pruned box is cleared so the originating element
            // no longer refers to it.
            if (g.Originating.Render is { } ob) {
                var vw = ob.GetView(this);
                if (vw != null) {
                    if (ReferenceEquals(vw.Before, g)) vw.Before = null;
                    if (ReferenceEquals(vw.After, g)) vw.After = null;
                    if (ReferenceEquals(vw.Marker, g)) vw.Marker = null;
                }
            }
        }
        f.Clear();
    }

    /// <summary>
    /// This reports a change only when the two styles do not share an effects group and one of the
    /// four decoration properties differs.
    /// </summary>
    private static bool DecorationChanged(ComputedStyle a, ComputedStyle b) =>
        !ReferenceEquals(a.EffectsGroup, b.EffectsGroup) &&
        (a.TextDecorationLine != b.TextDecorationLine || a.TextDecorationStyle != b.TextDecorationStyle ||
         !a.TextDecorationColor.Equals(b.TextDecorationColor) || !a.TextDecorationThickness.Equals(b.TextDecorationThickness));

    /// <summary>
    /// Whether a decorated box's resolved decoration color changed.
    /// </summary>
    private static bool DecorationColorChanged(ComputedStyle a, ComputedStyle b) =>
        a.TextDecorationLine != CssTextDecorationLine.None &&
        !a.ResolveColor(a.TextDecorationColor).Equals(b.ResolveColor(b.TextDecorationColor));

    /// <summary>
    /// Whether the box starts or stops blocking decoration propagation.
    /// </summary>
    private static bool DecorationBarrierChanged(ComputedStyle a, ComputedStyle b) =>
        BlocksDecoration(a) != BlocksDecoration(b);

    /// <summary>
    /// Absolutely or fixed positioned boxes, and block, table, table-cell or table-caption
    /// displays, count as blocking decoration propagation.
    /// </summary>
    private static bool BlocksDecoration(ComputedStyle s) =>
        s.Position is CssPosition.Absolute or CssPosition.Fixed ||
        s.Display is CssDisplay.Block or CssDisplay.Table
            or CssDisplay.TableCell or CssDisplay.TableCaption;
}
