using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using JalleDor.Css;
using JalleDor.Css.Cascade;
using JalleDor.Css.Values;
using JalleDor.Foundation;
using JalleDor.Graphics;
using JalleDor.Graphics.Commands;
using JalleDor.Layout;
using JalleDor.Platform;
using JalleDor.Text;
using JalleDor.Imaging;
using JalleDor.Svg;

namespace JalleDor.UI;

public sealed partial class RenderPipeline : FramePipeline, ITextMaskPainter
{
    /// <summary>Recompute the auto gutter from this frame's scroll extents, marking dirty only on a change.</summary>
    private void UpdateAutoGutter(Element e, RenderBox box, ScrollController c)
    {
        // Only classic scrollbars on non-root elements reserve a gutter; a null style means
        // there's nothing to track.
        var ownerStyle = EffectiveScrollbarStyle == ScrollbarStyle.Classic && e.Parent != null ? box.Style : null;
        if (ownerStyle == null) return;
        var b = box.GetView(this);
        // Content must exceed the viewport by more than half a pixel to want a gutter, so subpixel
        // rounding can't toggle it: content 300.4 in a 300 viewport gives no gutter, 300.6 does.
        bool wantY = ownerStyle.OverflowY == CssOverflow.Auto && c._contentH > c._viewportH + 0.5;
        bool wantX = ownerStyle.OverflowX == CssOverflow.Auto && c._contentW > c._viewportW + 0.5;
        if (wantY == b.AutoGutterY && wantX == b.AutoGutterX) return;
        b.AutoGutterY = wantY;
        b.AutoGutterX = wantX;
        // The new flags are stored even when geometry is unchanged; only a real change in the
        // resolved gutter costs a relayout.
        if (!GutterStale(e, box)) return;   // geometry unchanged — nothing to relayout
        box.LayoutStyleDirty = true;
        e.MarkDirty(ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
        _gutterChanged = true;
    }

    /// <summary>A stylesheet/inline-style change can alter a scroller's resolved gutter (an absolute width,
    /// or an auto gutter now zero/nonzero) without re-dirtying the element — restyling touches only the
    /// elements it walks. Re-resolve the few known scrolling boxes' gutters (dead boxes drop out).</summary>
    private void GuttersForStyleChange()
    {
        List<Element>? gone = null;
        foreach (var e in _gutterBoxes)
        {
            // Dead entries are collected and removed after the loop, since removing them here
            // would modify the collection being enumerated.
            if (!e.IsAttached || e.Render is not { } box) { (gone ??= new()).Add(e); continue; }
            if (GutterStale(e, box)) { box.LayoutStyleDirty = true; e.MarkDirty(ElementDirtyFlags.Layout | ElementDirtyFlags.Paint); }
        }
        if (gone != null) foreach (var e in gone) _gutterBoxes.Remove(e);
    }

    /// <summary>Whether inline formatting is on. Turning it on adds <see cref="InlineStyleSheet.Sheet"/> to the
    /// cascade when the default style sheet is included; any change forces a full relayout and repaint.</summary>
    public bool InlineFormattingEnabled
    {
        get => _inlineFormatting;
        set
        {
            if (_inlineFormatting == value) return;
            _inlineFormatting = value;
            if (value && _includeDefaultStyleSheet) _inlineSheet = _engine.AddStyleSheet(InlineStyleSheet.Sheet, CascadeOrigin.UserAgent);
            else if (_inlineSheet != null) { _engine.RemoveStyleSheet(_inlineSheet); _inlineSheet = null; }
            if (_includeDefaultStyleSheet) StyleSheetsChanged();
            _forceParagraphRebuild = _forceRepaint = true;
            ++_cacheEpoch; _damageAll = true;
            LayeringChanged();
            _root?.RootElement.MarkDirty(ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
            if (_root is { } r) MarkLayoutStylesDirty(r.RootElement);
        }
    }

    /// <summary>An element's actual box children: the inline flow's own boxes when it has them, otherwise
    /// its tree children.</summary>
    internal static IReadOnlyList<Element> BoxChildrenOf(Element e)
        => e.Render?.Flow?.OwnBoxes is { } own ? own : e.Children;

    /// <summary>Whether an element with this style lays out its children as an inline flow of its own
    /// (not for <c>contents</c> or <c>none</c>, nor for flex and grid containers, whose children
    /// are each an item of their own).</summary>
    private static bool EstablishesInlineContext(ComputedStyle? s)
        => s is { Display: CssDisplay.Inline or CssDisplay.Block or CssDisplay.InlineBlock
                        or CssDisplay.ListItem or CssDisplay.Table or CssDisplay.TableCell
                        or CssDisplay.TableCaption };

    /// <summary>How a child participates in its parent's paragraph flow.</summary>
    private static FlowRole RoleOf(Element c, ComputedStyle? cs)
    {
        // Out-of-flow is tested first, so an absolutely positioned inline-block is out of flow,
        // not atomic.
        if (cs is { Display: CssDisplay.None }
            or { Position: CssPosition.Absolute or CssPosition.Fixed })
            return FlowRole.OutOfFlow;
        // This runs before the block rule below, so inline text, input and replaced elements
        // become atomic and only other displays make them blocks.
        if (cs != null && IsAtomicInline(c, cs)) return FlowRole.Atomic;
        // Text, input and replaced elements otherwise take part as blocks.
        if (c is TextElement or InputElement or ReplacedElement) return FlowRole.Block;
        // A child without a computed style flows as an inline.
        return cs is null || cs.Display == CssDisplay.Inline ? FlowRole.Inline : FlowRole.Block;
    }

    /// <summary>inline-block/-flex/-grid, tables, and inline text, input and replaced elements join the
    /// paragraph as a <see cref="ParagraphBuilder.AddPlaceholder"/> atomic.</summary>
    private static bool IsAtomicInline(Element c, ComputedStyle cs)
        => cs.Display is CssDisplay.InlineBlock or CssDisplay.InlineFlex or CssDisplay.InlineGrid
                       or CssDisplay.InlineTable or CssDisplay.Table
                       || (cs.Display == CssDisplay.Inline && c is TextElement or InputElement or ReplacedElement);

    private static PlaceholderAlignment AtomicAlignment(ComputedStyle cs, ComputedStyle? parent, out float ownShift)
    {
        ownShift = 0;
        switch (cs.VerticalAlign.Kind)
        {
            case CssVerticalAlignKind.Top: return PlaceholderAlignment.Top;
            case CssVerticalAlignKind.Bottom: return PlaceholderAlignment.Bottom;
            case CssVerticalAlignKind.Middle: return PlaceholderAlignment.Middle;
            case CssVerticalAlignKind.TextTop: return PlaceholderAlignment.TextTop;
            case CssVerticalAlignKind.TextBottom: return PlaceholderAlignment.TextBottom;
            // baseline keyword = 0, sub/super/<length>/percent = our own shifts (signed down-positive).
            default: ownShift = TextStyleMapper.BaselineShiftOf(cs, parent); return PlaceholderAlignment.Baseline;
        }
    }

    private static bool AtomicKeyChanged(RenderBox cb, ComputedStyle? parent)
        => cb.Style is { } s && (((int)AtomicAlignment(s, parent, out float shift) != cb.AtomicAlign) || !shift.Equals(cb.AtomicShift));

    /// <summary>The box kind an element's content calls for.</summary>
    private static BoxKind BoxKindOf(Element c)
        => c is TextElement or InputElement ? BoxKind.Paragraph
         : c is ReplacedElement ? BoxKind.Replaced
         : BoxKind.Container;

    // --- ::before / ::after (CSS 2.1 §12.2) ---

    private static bool IsInlineGenerated(GeneratedContentElement? g)
        => g?.Render?.Style is { Display: CssDisplay.Inline, Position: not (CssPosition.Absolute or CssPosition.Fixed) };

    /// <summary>Unsynced direct children → a paragraph needs a full rebuild, not just a relayout.</summary>
    private static bool InlineContentDirty(Element e)
    {
        var kids = e.Children;
        for (int i = 0; i < kids.Count; i++)
        {
            var c = kids[i];
            // Children with neither own nor descendant layout or paint flags can't have changed
            // the paragraph.
            if ((((byte)c.DirtyFlags | (byte)c.DescendantDirtyFlags) & (byte)(ElementDirtyFlags.Layout | ElementDirtyFlags.Paint)) == 0) continue;
            // Text nodes, box-less children and inline children live inside the paragraph itself,
            // so any change to them rebuilds it.
            if (c.IsTextNode || c.Render is not { } cb || cb.Kind == BoxKind.Inline) return true;
            // Role and kind are rechecked only when the child's own layout flag is set.
            if ((c.DirtyFlags & ElementDirtyFlags.Layout) != 0)
            {
                var role = RoleOf(c, cb.Style);
                if ((byte)role != cb.FlowRole || BoxKindOf(c) != cb.Kind) return true;
                if (role == FlowRole.Atomic && AtomicKeyChanged(cb, e.Render?.Style)) return true;
            }
        }
        return false;
    }

    /// <summary>Walk + localized relayout of one establishing element's inline content; returns the paragraph
    /// (re)build count it performed (incl. generated-content ones).</summary>
    private int SyncInlineFlow(Element e, RenderBox box, LayoutNode node, bool force)
    {
        var es = box.Style;
        var flow = box.Flow ?? (box.Flow = new InlineFlow(e));
        var (beforeGen, afterGen) = GetGenerated(e);
        bool beforeInline = IsInlineGenerated(beforeGen), afterInline = IsInlineGenerated(afterGen);
        int gens = 0;
        if (beforeGen is { } && !beforeInline) gens += SyncGenerated(beforeGen, force);
        if (afterGen is { } && !afterInline) gens += SyncGenerated(afterGen, force);
        // The walk's scratch state lives in fields.
        _flowContainer = e; _flow = flow; _flowStyle = es; _flowForce = force;
        // The paragraphs are rebuilt when forced or when the container's own layout is dirty.
        _flowDirty = force || (e.DirtyFlags & ElementDirtyFlags.Layout) != 0;
        _flowCarry = _flowBlockSeen = _flowHadSplit = false;
        _flowLastBlock = null; _flowAnonIndex = _flowParagraphs = 0;
        // newOwn is the same list as _flowBoxes, so every AddFlowBox and BeginSegment during the
        // walk appends to it.
        var newOwn = _flowBoxes; newOwn.Clear();
        _flowParagraphStyle = null;                 // lazy: a box-less container never builds its style
        _inlineDecorations.Clear(); _inlineShifts.Clear();
        // The bottom entry is the container itself, with -1 meaning no range, decoration or group.
        // The walk never closes it as an inline.
        _open.Clear(); _open.Add(new OpenInline { Element = e, Range = -1, Deco = -1, Group = -1 });
        // No markers at all → skip the marker lookup.
        var mkr = _markers.Count > 0 ? GetMarker(e) : null;
        _flowMarker = mkr is { Outside: false } ? mkr : null;
        _flowMarkerHost = null;
        if (mkr is { Outside: true } om && om.Host is { } mh) { if (mh is not AnonymousBlockElement) MarkHostDirty(mh); om.Host = null; }
        _decorateInline = true;
        if (beforeGen != null)
        {
            if (beforeInline) FlowGenerated(beforeGen);
            else if (beforeGen.Render?.Style is { Display: not CssDisplay.None, Position: not (CssPosition.Absolute or CssPosition.Fixed) }) _flowBlockSeen = true;
        }
        WalkInlineContent();
        if (afterGen is { } && afterInline) FlowGenerated(afterGen);
        EndSegment();
        _decorateInline = false;
        // Anonymous boxes the flow no longer uses go away.
        var anon = flow.Anonymous;
        // Anonymous boxes at or past _flowAnonIndex were not reused this walk. Removing back to
        // front keeps the indices of the ones still to visit valid.
        for (int i = anon.Count - 1; i >= _flowAnonIndex; i--) { DropAnonymous(anon[i]); anon.RemoveAt(i); }

        if (_flowMarker is { } mg)
        {
            var host = _flowMarkerHost;
            // When the host changes, both the old and the new host are marked dirty; anonymous
            // hosts are skipped because the flow rebuilds them itself.
            if (mg.Host != host)
            {
                if (mg.Host is not AnonymousBlockElement) MarkHostDirty(mg.Host);
                mg.Host = host;
                if (host is not AnonymousBlockElement) MarkHostDirty(host);
            }
            // A hosted marker is drawn in its host's paragraph, so its own box is hidden.
            if (host != null) HideMarkerBox(mg);
        }

        // Own boxes identical to the tree children → store none and use the children list itself;
        // otherwise keep the new list and reuse the old one as scratch.
        if ((_flowHadSplit || flow.SplitElements is { Count: > 0 }) && !flow.SplitPending) { flow.SplitPending = true; _splitPending.Add(flow); }
        IReadOnlyList<Element> owns;
        // A null OwnBoxes means BoxChildrenOf falls back to the tree children.
        if (SameElements(newOwn, e.Children)) { flow.OwnBoxes = null; newOwn.Clear(); owns = e.Children; }
        else { var spare = flow.OwnBoxes ?? new List<Element>(); flow.OwnBoxes = newOwn; _flowBoxes = spare; _flowBoxes.Clear(); owns = newOwn; }
        var desired = _desiredChildren; desired.Clear();
        // The layout order is marker, block ::before, own boxes, block ::after.
        if (_flowMarker is { Host: null } gImp) AddGeneratedNode(gImp, desired);
        if (beforeGen is { } && !beforeInline) AddGeneratedNode(beforeGen, desired);
        for (int i = 0; i < owns.Count; i++)
        {
            var cb = owns[i].Render;
            // Atomic inlines are layout children of their anonymous block, which places them at
            // their placeholders; out-of-flow boxes stay children here, where the engine places
            // absolute and fixed boxes and hides display:none ones.
            if (cb.FlowRole != (byte)FlowRole.Atomic) desired.Add(cb.Layout!);
        }
        if (afterGen is { } && !afterInline) AddGeneratedNode(afterGen, desired);
        if (_tableLayout) FixupTableChildren(e, desired);
        ApplyDesiredChildren(node, desired);
        // The scratch fields are reset so nothing keeps a reference to this container after the
        // sync.
        _flowMarker = null; _flowMarkerHost = null; _segPseudo = null; _letterPending = false;
        _flowContainer = null; _flow = null; _flowStyle = null; _flowParagraphStyle = null; _flowLastBlock = null;
        _inlineDecorations.Clear(); _inlineShifts.Clear();
        ReleaseSegmentScratch();
        return _flowParagraphs + gens;
    }

    /// <summary>Begin a child-level paragraph: the container's decoration frame (its own + ancestors'),
    /// its effective paragraph style, and reset per-paragraph scratch. Called lazily on the first
    /// box-bearing child, so a box-less container never builds a paragraph style.</summary>
    private ParagraphStyle BeginFlowParagraph()
    {
        var es = _flowStyle!;
        _paragraphDecoration = DecorationInfo.Propagated(_flowContainer);
        // The text style is built from ancestors' decoration only. The container's own decoration
        // is combined in below for its inline children.
        var tStyle = _textStyles.Get(es, 1f, _paragraphDecoration);   // own decoration bits start empty
        _paragraphDecoration = DecorationInfo.Combine(DecorationInfo.Of(es), _paragraphDecoration);
        _inlineDecorations.Clear(); _inlineDecorations.Push(_paragraphDecoration);
        _inlineShifts.Clear(); _inlineShifts.Push(0f);
        return _textStyles.GetParagraphStyle(es, tStyle, false);
    }

    /// <summary>Drop the per-segment scratch lists (capacity kept), once per container.</summary>
    private void ReleaseSegmentScratch()
    {
        _segRanges.Clear(); _segDecos.Clear(); _segGroups.Clear(); _segGroup = -1;
        _segAtomics.Clear(); _segAtomicNodes.Clear();
        _segKeyBlock = _segKeyFirst = null; _segAnon = null; _segPseudo = null; _letterPending = false;
    }

    private static bool SameElements(List<Element> a, IReadOnlyList<Element> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++) if (!ReferenceEquals(a[i], b[i])) return false;
        return true;
    }

    /// <summary>Generated content (CSS 2.1 §12.2) as a pseudo inline in the current paragraph.</summary>
    private void FlowGenerated(GeneratedContentElement g)
    {
        var gb = RenderBox.Get(g);
        // A change of kind drops the old box and carries the dirtiness into the next paragraph.
        if (gb.Kind != BoxKind.Inline) { DropBox(gb); gb.Kind = BoxKind.Inline; _flowCarry = true; }
        gb.Paragraph = null;
        // Returning before BeginSegment means empty content never creates an anonymous box.
        if (g.Text.Length == 0) { g.LayoutDirty = g.PaintDirty = false; return; }   // empty content = absent
        BeginSegment(g);
        NoteGeneratedContent(g);
        AddGeneratedInline(g, _seg!, 0);
    }

    /// <summary>Walk everything still open on the inline stack, one item at a time: text and inline
    /// elements go into the current paragraph's builder, block children end it, atomic inlines become
    /// placeholder runs, out-of-flow children keep only their flow entry, and exhausting an open inline
    /// closes it (after its <c>::after</c> content).</summary>
    private void WalkInlineContent()
    {
        var open = _open;
        var decos = _inlineDecorations;
        var shifts = _inlineShifts;
        while (open.Count > 0)
        {
            int s = open.Count - 1;
            var o = open[s];
            var kids = o.Element.Children;
            if (o.Index >= kids.Count)
            {
                if (s > 0)
                {
                    if (_generated.Count > 0 && GetGenerated(o.Element).After is { Text.Length: > 0 } gAfter)
                    { BeginSegment(gAfter); NoteGeneratedContent(gAfter); AddGeneratedInline(gAfter, _seg!, s); o = open[s]; }   // pops in ::after
                    if (o.Range >= 0) { var r = _segRanges[o.Range]; _segRanges[o.Range] = r.WithEnd(_seg!.Length, r.Split); }
                    if (o.Group >= 0) EndInlineGroup(o.Group, _seg!.Length);
                    // The builder style, decoration and shift stacks are popped together so they
                    // stay aligned with the open inline.
                    if (o.Pushed) { _seg?.Pop(); decos.Pop(); shifts.Pop(); }
                }
                open.RemoveAt(s);
                continue;
            }
            // OpenInline is a struct, so the advanced index has to be written back into the list.
            o.Index++; open[s] = o;
            var c = kids[o.Index - 1];
            var cb = RenderBox.Get(c);
            if (c is TextNodeElement text)
            {
                bool dirty = (c.DirtyFlags & (ElementDirtyFlags.Layout | ElementDirtyFlags.Paint)) != 0;
                if (BecomeInline(cb)) dirty = true;
                c.ClearDirty(ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
                // Empty text with no open paragraph doesn't start one. Its dirtiness is carried
                // into the next paragraph instead.
                if (text.Text.Length == 0 && _seg == null) { c.BoundingRect = default; if (dirty) _flowCarry = true; continue; }

                BeginSegment(c);
                if (dirty) _segDirty = true;
                int from = _seg!.Length;
                if (_letterPending) AddSegmentText(text.Text, _seg.CurrentStyle, o.Element.Render?.Style ?? _flowStyle!, o.Element, s + 1);
                else _seg.AddText(text.Text);
                _segRanges.Add(new InlineRange(c, from, _seg.Length, s + 1, false));
                if (!_segContent && HasContent(text.Text)) _segContent = true;
                continue;
            }

            var cs = cb.Style;
            switch (RoleOf(c, cs))
            {
                case FlowRole.Inline:
                {
                    bool dirty = (c.DirtyFlags & (ElementDirtyFlags.Layout | ElementDirtyFlags.Paint)) != 0;
                    if (BecomeInline(cb)) dirty = true;
                    // Descendants aren't cleared here because the walk visits them next and reads
                    // their own flags.
                    c.ClearDirty(ElementDirtyFlags.Layout | ElementDirtyFlags.Paint, false);
                    BeginSegment(c);        // → current paragraph, or a fresh anonymous run
                    if (dirty) _segDirty = true;
                    TextStyle? cStyle = null;
                    float fs = 0f, cShift = 0f;
                    int deco = -1;
                    if (cs != null)
                    {
                        var parentDeco = decos.Peek();
                        // Shifts accumulate down the inline chain (down-positive): an enclosing
                        // shift of 2 plus this element's own 3 gives 5.
                        cShift = shifts.Peek() + TextStyleMapper.BaselineShiftOf(cs, o.Element.Render?.Style);
                        cStyle = _textStyles.Get(cs, 1f, parentDeco, cShift);
                        deco = PushInlineBox(_seg!, c, c, cs, cStyle, s + 1, false);
                        // An inline with spacing gives the paragraph content even when it has no
                        // text.
                        if (_segDecos[deco].HasSpacing) _segContent = true;
                        decos.Push(DecorationInfo.Combine(DecorationInfo.Of(cs), parentDeco));
                        shifts.Push(cShift);
                        fs = cs.FontSize; if (fs > _maxFontSize) _maxFontSize = fs;
                    }
                    int rIdx = _segRanges.Count;
                    // The range starts empty and gets its end when the inline closes.
                    _segRanges.Add(new InlineRange(c, _seg!.Length, _seg.Length, s + 1, false, deco));
                    bool effect = cs != null && IsInlineEffect(cs);
                    int grp = effect ? BeginInlineGroup(c, cs!, _seg.Length, deco) : -1;
                    open.Add(new OpenInline { Element = c, Pushed = cStyle != null, Style = cStyle, FontSize = fs,
                                              Range = rIdx, Dirty = dirty, Deco = deco, Effect = effect, Group = grp });
                    // ::before is added after the inline is pushed so it takes that inline's style
                    // and decoration.
                    if (_generated.Count > 0 && GetGenerated(c).Before is { Text.Length: > 0 } g)
                    { NoteGeneratedContent(g); AddGeneratedInline(g, _seg!, s + 1); }   // ::before runs with its container
                    break;
                }
                case FlowRole.Block:
                    // An inside marker with no paragraph to host it goes into the first top-level
                    // TextElement block, but only before any block has been seen.
                    if (_flowMarker != null && !_flowBlockSeen && _flowMarkerHost == null && s == 0 && c is TextElement)
                        _flowMarkerHost = c;
                    if (AddFlowBox(c, cb, FlowRole.Block)) { if (_seg != null) _segDirty = true; _flowCarry = true; }
                    EndSegment();           // the current paragraph (if any) ends; block content continues after
                    _flowLastBlock = c; _flowBlockSeen = true;
                    continue;
                case FlowRole.Atomic:
                {
                    BeginSegment(c);
                    NoteNonTextContent();
                    if (AddFlowBox(c, cb, FlowRole.Atomic)) _segDirty = true;
                    // The alignment is part of the paragraph's key; a change dirties it.
                    var align = AtomicAlignment(cs!, o.Element.Render?.Style, out float shift);
                    // Alignment and shift are part of the paragraph key, so they are stored on the
                    // box and a change rebuilds the paragraph.
                    if ((int)align != cb.AtomicAlign || !shift.Equals(cb.AtomicShift))
                    { cb.AtomicAlign = (byte)align; cb.AtomicShift = shift; _segDirty = true; }
                    // Top and bottom align to the line box, so the enclosing shifts don't apply to
                    // them. Other alignments add the inherited shift.
                    float atomicShift = align is PlaceholderAlignment.Top or PlaceholderAlignment.Bottom
                                              ? 0f : shifts.Peek() + shift;
                    var sz = cb.AtomicSize;
                    var placeholder = new PlaceholderStyle(sz.Width, sz.Height, align, sz.Baseline, atomicShift);
                    _seg!.AddPlaceholder(ref placeholder);
                    _segAtomics.Add(cb);
                    _segContent = true;
                    continue;
                }
                default:    // position: absolute/fixed or display: none — keeps its flow entry (tree bookkeeping
                            // stays complete)
                    if (AddFlowBox(c, cb, FlowRole.OutOfFlow))
                    { if (_seg != null) _segDirty = true; else _flowCarry = true; }
                    continue;
            }
        }
    }

    /// <summary>An inline flow is taking the box over — it leaves whatever body or flow state a block
    /// box had, so the next flush/layout starts it fresh. <c>true</c> when its role or kind changed.</summary>
    private bool BecomeInline(RenderBox b)
    {
        // Returns true when the role changed. If the kind was already inline, nothing else needs
        // resetting.
        bool was = b.FlowRole != (byte)FlowRole.Inline; b.FlowRole = (byte)FlowRole.Inline;
        if (b.Kind == BoxKind.Inline) return was;
        DropBox(b); DropFlow(b); b.Kind = BoxKind.Inline; b.Paragraph = null;
        b.Element.BoundingRect = default; _geometryStale = true;
        return true;
    }

    /// <summary>Add element <paramref name="c"/> (render box <paramref name="cb"/>) to this container's flow,
    /// recording its role and correcting its <see cref="RenderBox.Kind"/> if content changed it. Returns whether the
    /// role changed (the caller marks the enclosing paragraph dirty).</summary>
    private bool AddFlowBox(Element c, RenderBox cb, FlowRole role)
    {
        bool changed = cb.FlowRole != (byte)role; cb.FlowRole = (byte)role;
        if (changed) _geometryStale = true;
        var kind = BoxKindOf(c);
        if (cb.Kind != kind) { cb.Kind = kind; cb.LayoutStyleDirty = true; c.MarkDirtyQuiet(ElementDirtyFlags.Layout | ElementDirtyFlags.Paint); }
        cb.Layout ??= new LayoutNode { Owner = cb };
        _flowBoxes.Add(c);
        return changed;
    }

    private void BeginSegment(Element first)
    {
        // Only one paragraph is open at a time; later calls join it.
        if (_seg != null) return;
        _flowParagraphStyle ??= BeginFlowParagraph();    // lazy: first paragraph only (see BeginFlowParagraph)
        _seg = TextEngine.CreateParagraphBuilder(_flowParagraphStyle);
        _segRanges.Clear(); _segAtomics.Clear(); _maxFontSize = _flowStyle!.FontSize;
        // Dirtiness carried from skipped or re-roled children moves into this paragraph.
        _segDirty = _flowCarry; _flowCarry = false;
        _segContent = false; _segKeyBlock = _flowLastBlock; _segKeyFirst = first;
        var flow = _flow!;
        // Anonymous boxes are reused by position in walk order. A new one is created only past the
        // end of the list.
        var anon = _flowAnonIndex < flow.Anonymous.Count ? flow.Anonymous[_flowAnonIndex] : null;
        if (anon == null) { anon = new AnonymousBlockElement(_flowContainer!); flow.AddAnonymous(anon); }
        _flowAnonIndex++; _segAnon = anon;
        BeginSegmentPseudo();   // ::first-line / ::first-letter (CSS 2.1 §5.12)
        var ab = anon.Render;
        // Percentages resolve against the anonymous box's content width once it has a box,
        // otherwise against the container's basis.
        BeginDecorations(ab?.HasBox == true ? ab.ContentWidth : PercentBasisOf(_flowContainer!.Render));
        _segSlot = _flowBoxes.Count; _flowBoxes.Add(anon);
        if (_flowMarker is { } g && !_flowBlockSeen && _flowMarkerHost == null)
        {
            _flowMarkerHost = anon;
            if (!ReferenceEquals(g.Host, anon) || g.LayoutDirty || g.PaintDirty) _segDirty = true;
            if (g.Text.Length > 0) _segContent = true;
            AddGeneratedInline(g, _seg!, -1);
        }
        // The inline chain continues into the new anonymous box: reopen the still-open inlines,
        // outermost first, each starting at the current (empty) run.
        var open = _open;
        // Index 0 is the container, which is never reopened.
        for (int i = 1; i < open.Count; i++)
        {
            var o = open[i];
            o.Deco = o.Pushed ? PushInlineBox(_seg, o.Element, o.Element, o.Element.Render!.Style, o.Style, i, true) : -1;
            o.Group = o.Effect ? BeginInlineGroup(o.Element, o.Element.Render!.Style, 0, o.Deco) : -1;
            if (o.FontSize > _maxFontSize) _maxFontSize = o.FontSize;
            // A reopened range starts at 0 and is flagged as split.
            o.Range = _segRanges.Count; _segRanges.Add(new InlineRange(o.Element, 0, 0, i, true, o.Deco));
            _flowHadSplit = true;       // a split element: the layout order has to follow the run order now
            if (o.Dirty) _segDirty = true;
            open[i] = o;
        }
    }
}
