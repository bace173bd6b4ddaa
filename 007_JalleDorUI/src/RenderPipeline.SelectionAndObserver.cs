/*
 * Holds the render pipeline's table-attribute parsing and invalidation, text-mask painting,
 * user-select span resolution, and the tree observer that turns element changes into restyle,
 * layout and paint work. PipelineObserver receives each tree notification and asks the lazily
 * ensured StyleInvalidation whether the change touches deep, sibling, :has, attr(), state or
 * dir/lang selectors. It then sets restyle flags or dirty bits, and forwards table span attributes
 * to OnTableSpanAttributeChanged. Selection code walks a paragraph's nested inline ranges with a
 * stack of (end, value) pairs and passes every piece through AppendSelectable, which clips and
 * merges spans. Text masks are painted either from a pending inline layout or by an explicit-stack
 * walk of the box tree; small geometry helpers and data holders follow.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using JalleDor.Css;
using JalleDor.Css.Animation;
using JalleDor.Css.Cascade;
using JalleDor.Css.Values;
using JalleDor.Foundation;
using JalleDor.Graphics;
using JalleDor.Layout;
using JalleDor.Svg;
using Text = JalleDor.Text;

namespace JalleDor.UI;

public sealed partial class RenderPipeline : FramePipeline, ITextMaskPainter {
    /// <summary>Parses a span-like attribute value: leading whitespace and an optional '+' are skipped, digits accumulate
    /// until the value exceeds <paramref name="max"/>, zero yields <paramref name="fallback"/> unless allowed, and the result
    /// is clamped to <paramref name="max"/>.</summary>
    internal static int ParseSpan(string s, int fallback, int max, bool zeroAllowed) {
        // A null value counts as absent and yields the fallback, just like a value with no leading
        // digit.
        if(s == null) return fallback;
        int i = 0;
        while(i < s.Length && s[i] is '\t' or '\n' or '\f' or '\r' or ' ') i++;
        if(i < s.Length && s[i] == '+') i++;                      // an optional '+' is admitted before the digits
        // A sign other than '+' or any non-digit makes the whole value invalid, so "-3" or "abc"
        // return the fallback.
        if(i >= s.Length || s[i] is < '0' or > '9') return fallback;
        long v = 0;                                               // stops accumulating once above max; the clamp happens last
        // The value is long and accumulation stops once it exceeds max, so it stays at most
        // max*10+9 and cannot overflow. With max 1000, "99999" reaches 9999, stops adding digits
        // and is clamped to 1000 below; " +12x" gives 12.
        while(i < s.Length && s[i] is >= '0' and <= '9') { if(v <= max) v = v * 10 + (s[i] - '0'); i++; }
        // A parsed zero such as "0" or "000" falls back unless zeroAllowed; any other value is
        // capped at max.
        return v == 0 && !zeroAllowed ? fallback : (int)Math.Min(v, max);
    }

    /// <summary>
    /// Does nothing unless table layout is enabled and the element already has a render box.
    /// Setting LayoutStyleDirty makes the box's layout style be rebuilt, and the element is then
    /// queued for both layout and paint.
    /// </summary>
    internal void OnTableSpanAttributeChanged(Element element) {
        if(!_tableLayout) return;
        var rb = element.Render;
        if(rb == null) return;
        rb.LayoutStyleDirty = true;
        element.MarkDirty(ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
    }

    /// <summary>A display change of a table part re-lays out its parent.</summary>
    private void OnDisplayChangedForTables(Element e, ComputedStyle old, ComputedStyle next) {
        // A null old style means the element is being styled for the first time, so there is no
        // display change to react to.
        if(!_tableLayout || old == null || old.Display == next.Display) return;
        e.Parent?.MarkDirty(ElementDirtyFlags.Layout);
    }

    /// <summary>Folds the offsets of the anonymous table boxes between a node and its element parent's layout node into
    /// the node's snapped and layout positions.</summary>
    private void AdjustForAnonymousTableBoxes(Element e, LayoutNode node, ref Rect snapped, ref float x, ref float y) {
        // Only nodes whose direct layout parent is an anonymous table box need adjusting;
        // otherwise the positions are left as they are.
        var anon = node.Parent;
        if(anon == null || !IsAnonymousTableBox(anon)) return;
        float sx = snapped.X, sy = snapped.Y, lx = x, ly = y;
        // Sums the offsets of every consecutive anonymous ancestor. The loop ends with anon on the
        // first non-anonymous ancestor, or null at the root, so the positions become relative to
        // that box.
        for(; anon != null && IsAnonymousTableBox(anon); anon = anon.Parent) {
            var r = anon.SnappedBorderBox;
            sx += r.X;
            sy += r.Y;
            lx += anon.X;
            ly += anon.Y;
        }
        var parentNode = e.Parent?.Render?.Layout;
        // If the element parent's layout node is not that ancestor, its own offset relative to the
        // ancestor is subtracted so the result is relative to the parent node instead.
        if(parentNode != null && anon != null && parentNode != anon) {
            float psx = 0f, psy = 0f, plx = 0f, ply = 0f;
            var n = parentNode;
            // The walk may pass only through anonymous boxes above parentNode; meeting a
            // non-anonymous one sets n to null, and then nothing is subtracted.
            while(n != null && n != anon) {
                var r = n.SnappedBorderBox;
                psx += r.X;
                psy += r.Y;
                plx += n.X;
                ply += n.Y;
                n = n.Parent;
                if(n != null && n != anon && !IsAnonymousTableBox(n)) n = null;
            }
            if(n != null) {
                sx -= psx;
                sy -= psy;
                lx -= plx;
                ly -= ply;
            }
        }
        // Only the origin moves; width and height of the snapped box are kept.
        snapped = new Rect(sx, sy, snapped.Width, snapped.Height);
        x = lx;
        y = ly;
    }

    void ITextMaskPainter.PaintTextMask(DrawingContext dc, RenderBox box, float dx, float dy) {
        var translated = dx != 0 || dy != 0;
        var pending = _inlineMaskLayout;
        // When an inline mask layout is pending for exactly this box, only the glyphs in
        // _inlineMaskRange are painted, and the box tree is not walked.
        if(pending != null && ReferenceEquals(box, _inlineMaskBox)) {
            if(translated) dc.Translate(dx, dy);
            pending.PaintGlyphMask(dc, default, s_textMaskPaint, _inlineMaskRange);
            if(translated) dc.Translate(-dx, -dy);
            return;
        }
        if(translated) dc.Translate(dx, dy);
        var stack = _textMaskStack;
        // The shared stack may already hold entries from an enclosing call, so the walk pops only
        // down to the count it found on entry.
        var floor = stack.Count;
        stack.Add(box);
        var co = RentOrderScratch();
        while(stack.Count > floor) {
            var b = stack[^1];
            stack.RemoveAt(stack.Count - 1);
            // Kinds other than Paragraph, AnonymousText and Container paint nothing, and their
            // subtrees are not visited.
            switch(b.Kind) {
                case BoxKind.Paragraph or BoxKind.AnonymousText: PaintParagraphMask(dc, b); break;
                case BoxKind.Container: {
                    var kids = LayoutMapper.PaintOrder(b.Element, co);
                    // Children are pushed in reverse paint order, so they pop and paint in paint
                    // order.
                    for(var i = kids.Count - 1; i >= 0; i--) {
                        var c = kids[i].Render;
                        // Anonymous text is always included. Other children need a laid-out box
                        // and style, must not be layered, and must not have display none.
                        if(c != null && c.HasBox && c.Style != null && (c.Kind == BoxKind.AnonymousText || (!IsLayered(c) && c.Style.Display != CssDisplay.None))) stack.Add(c);
                    }
                    // The rented order list is reused for every container, so it is cleared after
                    // each use and returned once the walk ends.
                    co.Clear();
                    break;
                }
            }
        }
        ReturnOrderScratch(co);
        if(translated) dc.Translate(-dx, -dy);
    }

    private void PaintParagraphMask(DrawingContext dc, RenderBox b) {
        var paragraph = b.Paragraph;
        if(paragraph == null || paragraph.IsEmpty) return;
        // Anonymous text has no style of its own and takes its parent element's style; the result
        // can still be null and is checked next.
        var st = b.Kind == BoxKind.AnonymousText ? b.Element.Parent?.Render?.Style! : b.Style;
        // Hidden text, input elements and generated content with a positive Symbol contribute no
        // glyphs to the mask.
        if(st == null || st.Visibility != CssVisibility.Visible || b.Element is InputElement || b.Element is GeneratedContentElement { Symbol: > 0 }) return;
        var layout = paragraph.Layout;
        // The paragraph is laid out again at the box's content width plus 0.01 before its glyphs
        // are painted at the content origin.
        layout.Layout(b.ContentWidth + 0.01f);
        layout.PaintGlyphMask(dc, ContentOrigin(b), s_textMaskPaint);
    }

    /// <summary>Collects the parts of [start, end) that user-select allows to be selected, merging adjacent parts. Returns
    /// false when no inline range of the paragraph sets user-select.</summary>
    internal bool GetSelectableSpans(Element element, TextParagraph paragraph, int start, int end, List<JalleDor.Text.TextRange> output) {
        // The output list is cleared even when the method returns false.
        output.Clear();
        var ranges = paragraph.Ranges;
        if(ranges == null || ranges.Length == 0 || start >= end) return false;
        var anyExplicit = false;
        // Text-node ranges are skipped here; only element ranges can declare user-select. If every
        // element range is auto, false tells the caller there are no explicit rules.
        foreach(var r in ranges) {
            if(r.Element.IsTextNode) continue;
            var st = r.Element.Render?.Style;
            if(st != null && st.UserSelect != CssUserSelect.Auto) { anyExplicit = true; break; }
        }
        if(!anyExplicit) return false;
        // The element's own used value applies to any text that lies outside every inline range.
        var used = GetUsedUserSelect(element);
        var stack = _userSelectStack;
        stack.Clear();
        var pos = start;
        // The ranges are read in order as nested intervals. For example, with used Text, [0,10)
        // and one none span over [2,6), the output is [0,2) and [6,10).
        foreach(var r in ranges) {
            if(r.Start >= end) break;
            // Closes every open range that ends at or before this start, innermost first, emitting
            // its text with its own value up to its end.
            while(stack.Count > 0 && stack[^1].Item1 <= r.Start) {
                var closed = stack[^1];
                AppendSelectable(output, ref pos, closed.Item1, closed.Item2, start, end);
                stack.RemoveAt(stack.Count - 1);
            }
            var inherited = stack.Count > 0 ? stack[^1].Item2 : used;
            // The gap before this range gets the value of the enclosing open range, or the used
            // value if no range is open.
            AppendSelectable(output, ref pos, r.Start, inherited, start, end);
            CssUserSelect own;
            if(r.Element.IsTextNode) own = inherited;
            else {
                var us = r.Element.Render?.Style?.UserSelect ?? CssUserSelect.Auto;
                // auto keeps an inherited none/all and otherwise behaves as text
                own = us != CssUserSelect.Auto ? us : inherited is CssUserSelect.None or CssUserSelect.All ? inherited : CssUserSelect.Text;
            }
            // Each stack entry pairs the range's end with its resolved value; it is popped once a
            // later range starts at or after that end.
            stack.Add((r.End, own));
        }
        // Ranges still open after the last start are closed innermost first, and then the tail up
        // to end takes the element's used value.
        while(stack.Count > 0) {
            var closed = stack[^1];
            AppendSelectable(output, ref pos, closed.Item1, closed.Item2, start, end);
            stack.RemoveAt(stack.Count - 1);
        }
        AppendSelectable(output, ref pos, end, used, start, end);
        return true;
    }

    /// <summary>Finds the span of the user-select:all inline that owns <paramref name="inline"/>, walking up through inline
    /// ancestors until an explicit non-auto value decides.</summary>
    internal bool TryGetUserSelectAllRange(Element inline, TextParagraph paragraph, out int start, out int end) {
        start = end = 0;
        var ranges = paragraph.Ranges;
        if(ranges == null || ranges.Length == 0) return false;
        Element noneOwner = null;
        // The walk starts at a text node's parent and climbs only through elements whose render
        // box is Inline; it stops at the first block-level or unrendered ancestor.
        for(var e = inline.IsTextNode ? inline.Parent : inline; e != null && e.Render is { Kind: BoxKind.Inline }; e = e.Parent) {
            if(e.Render.Style?.UserSelect == CssUserSelect.All) { noneOwner = e; break; }  // deepest `all` owns the whole span
            if(e.Render.Style?.UserSelect is { } us && us != CssUserSelect.Auto) break;    // nearest explicit non-`all` value decides
        }
        // No `all` ancestor was found before an explicit value or a non-inline box, so there is no
        // span to select as a whole.
        if(noneOwner == null) return false;
        // Uses the first paragraph range belonging to the owner element.
        foreach(var s in ranges) if(ReferenceEquals(s.Element, noneOwner)) { start = s.Start; end = s.End; return true; }
        return false;
    }

    /// <summary>
    /// Translucent blue with alpha 0.32.
    /// </summary>
    private static readonly Color SelectionColor = new(0.31f, 0.55f, 0.97f, 0.32f);

    /// <summary>
    /// Shared by every pipeline; the default is 530 ms.
    /// </summary>
    public static TimeSpan CaretBlinkInterval { get; set; } = TimeSpan.FromMilliseconds(530);

    /// <summary>
    /// Read once, when the type is initialised; later changes to the variable have no effect on
    /// this value.
    /// </summary>
    internal static readonly bool NewLayoutFromEnvironment = ParseNewLayoutDefault(Environment.GetEnvironmentVariable("JALLEDOR_NEW_LAYOUT"));
    /// <summary>
    /// A rectangle spanning from -1e9 to 1e9 on both axes.
    /// </summary>
    private static readonly Rect s_noClip = new(-1e9f, -1e9f, 2e9f, 2e9f);
    private static readonly object s_anonymousTableBox = new();
    /// <summary>
    /// The default layout style with only Display set to None.
    /// </summary>
    private static readonly LayoutStyle s_hiddenStyle = LayoutStyle.Default with { Display = Display.None };
    /// <summary>
    /// Both mask paths paint glyphs with this one opaque black paint.
    /// </summary>
    private static readonly Paint s_textMaskPaint = new(Color.Black);

    /// <summary>
    /// Multiplies the row vector (x, y, 0, 1) by m, so the z row of the matrix is ignored. The
    /// homogeneous w is returned without dividing by it.
    /// </summary>
    internal static System.Numerics.Vector4 ProjectPoint(float x, float y, in System.Numerics.Matrix4x4 m) => new(
        x * m.M11 + y * m.M21 + m.M41, x * m.M12 + y * m.M22 + m.M42, x * m.M13 + y * m.M23 + m.M43, x * m.M14 + y * m.M24 + m.M44);

    internal static void ExpandBounds(float x, float y, ref float minX, ref float minY, ref float maxX, ref float maxY, ref bool any) {
        // Points failing IsFinite are ignored; any becomes true only after a point has been
        // included.
        if(!IsFinite(x) || !IsFinite(y)) return;
        any = true;
        if(x < minX) minX = x;
        if(y < minY) minY = y;
        if(x > maxX) maxX = x;
        if(y > maxY) maxY = y;
    }

    private static Size ResolveCornerSize(CornerRadius c, in Rect rect) {
        float w = c.Horizontal.Resolve(rect.Width);
        float h = c.Vertical.Resolve(rect.Height);
        // The negated comparisons also reject NaN. If either radius is zero, negative or infinite,
        // the whole corner resolves to an empty size.
        if(!(w > 0f) || !(h > 0f) || !IsFinite(w) || !IsFinite(h)) return default;
        return new Size(w, h);
    }

    /// <summary>
    /// x must be non-null unless both arguments are the same reference, because x.Equals is called
    /// on it.
    /// </summary>
    internal static bool SameOrEquals<T>(T x, T y) where T : class, IEquatable<T> => ReferenceEquals(x, y) || x.Equals(y);

    /// <summary>
    /// Same arithmetic as ProjectPoint.
    /// </summary>
    internal static System.Numerics.Vector4 ProjectPlanePoint(float x, float y, in System.Numerics.Matrix4x4 m) => new(
        x * m.M11 + y * m.M21 + m.M41, x * m.M12 + y * m.M22 + m.M42, x * m.M13 + y * m.M23 + m.M43, x * m.M14 + y * m.M24 + m.M44);

    private static void AddPlaneVertex(float x, float y, float z, ref Plane3D p, ref int vc, ref float minX, ref float minY, ref float maxX, ref float maxY, ref float minZ, ref float maxZ, ref float sumZ) {
        // Plane3D stores at most five vertices inline, so further vertices and non-finite ones are
        // dropped without touching the bounds.
        if(!IsFinite(x) || !IsFinite(y) || !IsFinite(z) || vc >= 5) return;
        p.SetVertex(vc++, new System.Numerics.Vector3(x, y, z));
        if(x < minX) minX = x;
        if(y < minY) minY = y;
        if(x > maxX) maxX = x;
        if(y > maxY) maxY = y;
        if(z < minZ) minZ = z;
        if(z > maxZ) maxZ = z;
        // Keeps a running z sum next to the vertex count.
        sumZ += z;
    }

    internal static JalleDor.Layout.LengthPercentage AddGutter(JalleDor.Layout.LengthPercentage v, float add) {
        // A zero gutter returns the value unchanged.
        if(add == 0f) return v;
        // Non-length values cannot be added now, so the gutter is wrapped in a GutterLength for
        // later resolution.
        if(v.Kind != DimensionKind.Length) return JalleDor.Layout.LengthPercentage.Of(new GutterLength(v, add));
        // Negative lengths are clamped to zero before the gutter is added, so -4px plus 10 gives
        // 10px.
        return JalleDor.Layout.LengthPercentage.Px(Math.Max(0f, v.Value) + add);
    }

    internal static void AppendSelectable(List<JalleDor.Text.TextRange> output, ref int pos, int to, CssUserSelect used, int start, int end) {
        // Clips the piece [pos, to) to the requested [start, end).
        var from = pos < start ? start : pos;
        var until = to > end ? end : to;
        // pos always advances to the piece's end, even when the piece is not selectable or lies
        // outside [start, end), so later pieces never repeat text.
        if(to > pos) pos = to;
        // Only Text and All are selectable; empty pieces and any other value add nothing.
        if(from >= until || used is not (CssUserSelect.Text or CssUserSelect.All)) return;
        // A piece that starts where the last output span ends extends it, so [0,2) followed by
        // [2,5) becomes [0,5).
        if(output.Count > 0 && output[^1].End == from) {
            output[^1] = new JalleDor.Text.TextRange(output[^1].Start, until);
            return;
        }
        output.Add(new JalleDor.Text.TextRange(from, until));
    }

    private sealed class AnimationEntry {
        public CssAnimationState State;
        public double WakeAt;
        public AnimationEntry(CssAnimationState state) { State = state; }
    }

    private sealed class AppliedAppSheet {
        public CascadeStyleSheet Cascade;
        /// <summary>
        /// Starts at -1 until a version is recorded.
        /// </summary>
        public int Version = -1;
        public AppliedAppSheet(AppStyleSheet sheet) { Sheet = sheet; }
        public AppStyleSheet Sheet { get; }
    }

    private sealed class CounterInstance {
        public int Value;
        public bool Reversed;
        public Element ScopeParent;
        public bool Removed;
        public string Name = "";
    }

    private sealed class PipelineObserver(RenderPipeline p) : ElementTreeObserver {
        /// <summary>
        /// Read through EnsureInvalidation on every access instead of being cached in the observer.
        /// </summary>
        private StyleInvalidation Inv => p.EnsureInvalidation();
        private void Deep(Element e) {
            var rb = e.Render;
            if(rb == null) return;
            // The element's whole subtree is flagged for restyle.
            rb.RestyleSubtree = true;
            // in a sibling-combinator sheet a deep match reaches siblings too: restyle the parent's children
            if(Inv.HasSiblingCombinator) {
                var pa = e.Parent;
                if(pa != null) {
                    var r = RenderBox.Get(pa);
                    r.RestyleChildren = r.RestyleChildSubtrees = true;
                    pa.MarkDirty(ElementDirtyFlags.Style);
                }
            }
        }
        public override void OnClassesChanged(Element element) {
            var old = element.Render?.StyledClasses;                          // Restyle-time snapshot (null = never styled)
            var cur = element.Classes;
            var inv = Inv;
            // Class changes that matter to :has selectors invalidate them before the deep-match
            // checks.
            if(inv.HasRelevantClassChange(old, cur)) inv.InvalidateHas(element, false);
            if(old != null) {
                // A deep class that was present at the last restyle and is now gone needs a deep
                // restyle. One Deep call is enough, so the method returns right away.
                for(int i = 0; i < old.Count; i++) if(inv.IsDeepClass(old[i]) && !element.HasClass(old[i])) { Deep(element); return; }
            }
            for(int i = 0; i < cur.Count; i++) {
                var c = cur[i];
                // Names are compared ordinally against the restyle-time snapshot; with no
                // snapshot, every deep class counts as newly added.
                if(inv.IsDeepClass(c) && (old == null || !old.Contains(c, StringComparer.Ordinal)))
                    { Deep(element); return; }                                // relevant class newly added
            }
        }
        public override void OnIdChanged(Element element, string oldId) {
            var inv = Inv;
            if(inv.IsDeepId(oldId) || inv.IsDeepId(element.Id)) Deep(element); // either side: removed or newly added id match
            if(inv.Has.IsRelevantId(oldId) || inv.Has.IsRelevantId(element.Id)) inv.InvalidateHas(element, false);
        }
        /// <summary>
        /// Attribute and property changes share one handler and do not use the old value.
        /// </summary>
        public override void OnAttributeChanged(Element element, string name, string oldValue) => AttributeOrProperty(element, name);
        public override void OnPropertyChanged(Element element, string name) => AttributeOrProperty(element, name);
        private void AttributeOrProperty(Element element, string name) {
            var inv = Inv;
            if(inv.IsDeepAttribute(name)) Deep(element);
            // attr() consumers restyle regardless of selector relevance
            if(inv.IsAttrFunctionName(name)) element.MarkDirty(ElementDirtyFlags.Style);
            // A state attribute change matters only when the sheet uses state pseudo-classes.
            var stateChanged = inv.UsesStatePseudoClasses && StyleInvalidation.IsStateAttribute(name);
            if(stateChanged) {
                element.MarkDirty(ElementDirtyFlags.Style);
                if(inv.HasDeepStatePseudoClasses) Deep(element);
            }
            // dir and lang can change matches for every descendant, so the whole subtree is
            // restyled.
            if(name is "dir" or "lang" && inv.UsesDirOrLang) { var rb = element.Render; if(rb != null) { rb.RestyleSubtree = true; element.MarkDirty(ElementDirtyFlags.Style); } }
            if(inv.Has.IsRelevantAttribute(name) || (stateChanged && inv.Has.UsesStatePseudoClasses)) inv.InvalidateHas(element, false);
            // Span attributes go to the table span handler; width and height go to the table size
            // handler.
            if(name is "colspan" or "rowspan" or "span") p.OnTableSpanAttributeChanged(element);
            else if(name is "width" or "height") p.OnTableSizeAttributeChanged(element);
        }
        public override void OnPseudoStatesChanged(Element element, PseudoStates oldStates) {
            // XOR leaves only the state bits that flipped.
            var changed = oldStates ^ element.States;
            var inv = Inv;
            if(inv.StateChangeAffectsDeep(element, changed)) { var rb = element.Render; if(rb != null) { rb.RestyleSubtree = true; element.MarkDirty(ElementDirtyFlags.Style); } }
            if(inv.StateChangeAffectsSibling(element, changed)) { var pa = element.Parent;
                if(pa != null) { var rb = RenderBox.Get(pa); rb.RestyleChildren = rb.RestyleChildSubtrees = true; pa.MarkDirty(ElementDirtyFlags.Style); } } // siblings
            if((changed & inv.Has.States) != 0) inv.InvalidateHas(element, false);
            // A focus change on an input is repainted even when no selector depends on it.
            if(element is InputElement && (changed & PseudoStates.Focus) != 0) element.MarkDirty(ElementDirtyFlags.Paint);
        }
        public override void OnTextChanged(Element element) {
            // A text node's changes are applied to its parent element, since a text node is not
            // matched by selectors.
            if(inv0().Has.UsesStructural) { var subject = element.IsTextNode ? element.Parent : element; if(subject != null) inv0().InvalidateHas(subject, true); }
            if(inv0().UsesEmpty) { var subject = element.IsTextNode ? element.Parent : element; if(subject == null) return; subject.MarkDirty(ElementDirtyFlags.Style); }
            return;
            // inv0 only reads Inv.
            StyleInvalidation inv0() => Inv;
        }
        private void Structure(Element parent) => Inv.InvalidateStructure(parent);
        /// <summary>
        /// Counters and structural selectors are updated before the inserted child is checked
        /// against :has.
        /// </summary>
        public override void OnChildInserted(Element parent, Element child) { p.OnCounterStructureChanged(child, true); Structure(parent); if(Inv.Has.UsesHas) Inv.InvalidateHas(child, false); }
        public override void OnChildRemoved(Element parent, Element child) {
            if(Inv.Has.UsesHas) Inv.InvalidateHas(parent, true);                             // revalidate the parent first
            p.OnSubtreeRemoved(parent, child);
            // The prune flag is set only when generated content, markers or inline pseudo entries
            // exist.
            if(p._generated.Count > 0 || p._markers.Count > 0 || p._inlinePseudo.Count > 0) p._pruneGenerated = true;
            p.OnCounterStructureChanged(child, false);
            p.PruneRemovedSubtreeRegistrations(child);
            p._scrollManager?.OnSubtreeRemoved(child);
            // Replaced content and any anonymous blocks in the removed subtree are released before
            // the parent's structural selectors are invalidated.
            ReplacedContent.ReleaseSubtree(child);
            if(p._inlineFormatting) p.DetachAnonymousBlocks(child);
            Structure(parent);
        }
        public override void OnChildMoved(Element parent, Element child) {
            // A move is treated as a removal for counters and then damaged in place.
            p.OnCounterStructureChanged(child, false);
            p.OnChildMovedDamage(child);
            // a moved subtree with layered content changes the layer list
            if(p.SubtreeHasLayered(child)) p.LayeringChanged();
            Structure(parent);
            // Only sibling-relative or structural :has selectors can change after a move, and they
            // are invalidated from the parent.
            if(Inv.Has.HasSiblingRelative || Inv.Has.UsesStructural) Inv.InvalidateHas(parent, true);
        }
    }

    /// <summary>
    /// Immutable bundle of a hit space, cull and hit-clip rectangles, a hit-clip shape and three
    /// flags, all set once in the constructor.
    /// </summary>
    private readonly struct EffectsScope {
        public EffectsScope(HitSpace space, Rect cull, Rect hitClip, in RoundRect hitClipShape, bool entered, bool transformed, bool perspectiveLayerPushed) {
            Space = space;
            Cull = cull;
            HitClip = hitClip;
            HitClipShape = hitClipShape;
            Entered = entered;
            Transformed = transformed;
            PerspectiveLayerPushed = perspectiveLayerPushed;
        }
        public bool Transformed { get; }
        public bool PerspectiveLayerPushed { get; }

        public HitSpace Space { get; }
        public Rect Cull { get; }
        public Rect HitClip { get; }
        public RoundRect HitClipShape { get; }
        public bool Entered { get; }
    }

    /// <summary>
    /// Up to five vertices are held inline in V0 to V4, and VertexCount says how many are valid.
    /// </summary>
    private struct Plane3D {
        public RenderBox Box;
        public System.Numerics.Matrix4x4 WorldTransform;
        public System.Numerics.Matrix4x4 InverseHomography;
        public bool IsOwnPlane;
        public bool IsRoot;
        public int PaintOrder;
        public Rect ScreenBounds;
        public float CenterZ;
        public float MinZ;
        public float MaxZ;
        public System.Numerics.Vector3 V0;
        public System.Numerics.Vector3 V1;
        public System.Numerics.Vector3 V2;
        public System.Numerics.Vector3 V3;
        public System.Numerics.Vector3 V4;
        public int VertexCount;

        /// <summary>
        /// Any index of 4 or above maps to V4.
        /// </summary>
        public System.Numerics.Vector3 GetVertex(int index) => index switch {
            0 => V0,
            1 => V1,
            2 => V2,
            3 => V3,
            _ => V4,
        };

        /// <summary>
        /// As in GetVertex, indices of 4 and above write V4.
        /// </summary>
        public void SetVertex(int index, System.Numerics.Vector3 v) {
            switch(index) {
                case 0: V0 = v; return;
                case 1: V1 = v; return;
                case 2: V2 = v; return;
                case 3: V3 = v; return;
                default: V4 = v; return;
            }
        }
    }

    /// <summary>Captured layer items for a DisplayList, valid only for that list and the logical origin it was captured at.</summary>
    internal sealed class UnitLayerCache {
        /// <summary>
        /// Stores the list, origin and captured items unchanged.
        /// </summary>
        public UnitLayerCache(DisplayList forList, Point origin, LayerItemSnapshot[] items) { ForList = forList; Origin = origin; Items = items; }
        public DisplayList ForList {get;} public Point Origin {get;} public LayerItemSnapshot[] Items {get;} }

    /// <summary>
    /// Value holds either a DisplayList or a LayerDescription, depending on which constructor was
    /// used.
    /// </summary>
    [Union] internal struct LayerItemSnapshot : IUnion {
        public LayerItemSnapshot(DisplayList value) { Value = value; }
        public LayerItemSnapshot(JalleDor.Scene.LayerDescription value) { Value = value; }
        public object Value {get;} }

    private readonly partial record struct RawSliceItem(DrawingContext Dc, int StartByte, int EndByte, bool IsLocalUnit, Point UnitOrigin);
}
