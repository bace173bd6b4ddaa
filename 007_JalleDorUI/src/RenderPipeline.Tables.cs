using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using JalleDor.Css;
using JalleDor.Css.Cascade;
using JalleDor.Css.Values;
using JalleDor.Foundation;
using JalleDor.Text.Shaping;
using JalleDor.Graphics;
using JalleDor.Layout;
using JalleDor.Scene;
using JalleDor.Platform;
using JalleDor.Diagnostics;

namespace JalleDor.UI;

/// <summary>
/// Executes the render pipeline.
/// </summary>
public sealed partial class RenderPipeline : FramePipeline, ITextMaskPainter
{
    private void PaintCollapsedTableBorders(RenderBox b)
    {
        if (_dc is null || _suppress != 0) return;

        var node = b.Layout;
        if (node is null) return;

        var groups = node.CollapsedBorders;
        _tableBoxes.TryGetValue(b.Element, out var boxes);
        if (groups is null && boxes is null) return;

        var dc = _dc;
        var r = b.Border;
        dc.Save();
        // Grids are in border-box coordinates, so everything after this is offset from b.Border.
        // Each Save must be paired with a Restore.
        dc.Translate(r.X, r.Y);

        if (groups is not null) PaintCollapsedGrid(groups, 0, 0);
        if (boxes is not null) PaintAnonymousTableGrids(node, boxes);

        dc.Restore();
    }

    // Anonymous tables are not RenderBoxes, so their collapsed grids are painted here, offset by the chain of nodes up to this one; tables that are not under this node are skipped.
    private void PaintAnonymousTableGrids(LayoutNode node, TableBoxes boxes)
    {
        // Pool entries from Used onward are left over from earlier passes and are not part of the
        // current tree.
        for (int j = 0; j < boxes.Used && j < boxes.Pool.Count; j++)
        {
            var table = boxes.Pool[j];
            if (table.Style.Display != Display.Table) continue;
            if (table.CollapsedBorders is not { } tcb) continue;

            float ox = 0, oy = 0;
            var a = table;
            // Sums each ancestor's snapped offset up to, but not including, node, whose own
            // position the translate already applied. Reaching null means the table lies outside
            // this node's subtree.
            while (a is not null && !ReferenceEquals(a, node))
            {
                var r = a.SnappedBorderBox;
                ox += r.X;
                oy += r.Y;
                a = a.Parent;
            }
            if (a is null) continue;
            PaintCollapsedGrid(tcb, ox, oy);
        }
    }

    // Widest collapsed border of this box's own grid or of any anonymous table grid it hosts.
    private float CollapsedBorderReach(RenderBox b)
    {
        // Uses the same Used bound as painting, so stale pool nodes don't widen the reach.
        float reach = b.Layout?.CollapsedBorders?.MaxWidth ?? 0;
        if (_tableBoxes.TryGetValue(b.Element, out var boxes))
            for (int j = 0; j < boxes.Used && j < boxes.Pool.Count; j++)
                if (boxes.Pool[j].CollapsedBorders is { } cb)
                    reach = Math.Max(reach, cb.MaxWidth);
        return reach;
    }

    // Only segments owned by a visible box paint; the stored segment keeps its width so conflict resolution stays stable under show/hide.
    private static float PaintedWidth(in CollapsedBorderSegment seg)
    {
        if (seg.IsVisible && seg.Source?.Owner is RenderBox { Style: { Visibility: CssVisibility.Visible } })
            return seg.Width;
        return 0;
    }

    // The winner CSS 2.1 §17.6.2.1 selects for the junction corner at (r, c).
    private static int JointWinner(TableCollapsedBorders cb, int r, int c,
        out float hmax, out float vmax)
    {
        int rows = cb.RowCount, cols = cb.ColumnCount;
        int win = -1;
        CollapsedBorderSegment best = default;
        hmax = vmax = 0;

        // The joint sits on row line r and column line c, with r in 0..rows and c in 0..cols. Arms
        // past the grid edge are skipped. Horizontal is indexed by (row line, column) and Vertical
        // by (column line, row).
        for (int k = 0; k < 4; k++)
        {
            CollapsedBorderSegment seg;
            switch (k)
            {
                case 0: if (c <= 0) continue; seg = cb.Horizontal(r, c - 1); break; // West
                case 1: if (c >= cols) continue; seg = cb.Horizontal(r, c); break; // East
                case 2: if (r <= 0) continue; seg = cb.Vertical(c, r - 1); break; // North
                default: if (r >= rows) continue; seg = cb.Vertical(c, r); break; // South
            }

            float w = PaintedWidth(in seg);
            if (w <= 0) continue;

            // hmax and vmax count only painted arms, so a hidden border neither wins a joint nor
            // pushes the crossing segments apart.
            if (k < 2) hmax = Math.Max(hmax, w);
            else vmax = Math.Max(vmax, w);

            // An arm takes over only when Beats says it beats the current winner, so on a tie the
            // earliest of West, East, North, South keeps the joint. The method returns -1 when no
            // arm paints, which matches no arm index in the callers.
            if (win < 0 || seg.Beats(ref best)) { win = k; best = seg; }
        }
        return win;
    }

    // Part of a border's device-pixel width lying before its line; the odd pixel goes here.
    private float Before(float width)
    {
        // Rounds to whole device pixels and gives the odd pixel to the near side. Width 3 at scale
        // 1 is 3 px, so Before is 2 and After is 1; width 1.5 at scale 2 is also 3 px, giving 1
        // and 0.5. Before plus After always equals the rounded width, so a snapped line yields a
        // whole-pixel rect.
        int px = (int)Math.Round((double)(width * _scale));
        return (px + 1) / 2 / _scale;
    }

    // Part of a border's device-pixel width lying after its line.
    private float After(float width)
    {
        // The split must match Before exactly, or the two halves would not sum to the rounded
        // width and neighbouring segments would gap or overlap.
        int px = (int)Math.Round((double)(width * _scale));
        return (px - (px + 1) / 2) / _scale;
    }

    // Moves a segment end across the joint it meets: the joint's winner covers the crossing border, a loser stops short of it.
    private float JointEnd(float x, int dir, bool win, float extent)
    {
        // A zero or NaN extent means nothing crosses the joint, so the end stays on the line.
        if (!(extent > 0)) return x;
        // dir > 0 means x is the segment's start. A winner reaches back across the crossing
        // border: the start moves back by its before part and the end moves forward by its after
        // part. A loser begins after the crossing border or ends before it, so each joint pixel is
        // painted by one segment only.
        return (dir > 0) == win ? x - Before(extent) : x + After(extent);
    }

    private void PaintCollapsedGrid(TableCollapsedBorders cb, float ox, float oy)
    {
        int rows = cb.RowCount, cols = cb.ColumnCount;
        // A NaN MaxWidth also fails the > 0 test, so an empty or borderless grid paints nothing.
        if (rows == 0 || cols == 0 || !(cb.MaxWidth > 0)) return;

        var dc = _dc!;

        // Horizontal segments, trimmed or extended at each end by the vertical borders crossing there.
        for (int row = 0; row <= rows; row++)
        {
            // There are rows + 1 row lines bounding the rows, hence the <= in the loop.
            float y = oy + cb.SnappedRowLine(row);
            for (int col = 0; col < cols; col++)
            {
                var seg = cb.Horizontal(row, col);
                float w = PaintedWidth(in seg);
                if (!(w > 0)) continue;

                float x0 = ox + cb.SnappedColumnLine(col);
                float x1 = ox + cb.SnappedColumnLine(col + 1);
                // Column lines can run right to left, so the direction comes from the snapped
                // positions, and Min/Max below restores left and right.
                int dir = x1 >= x0 ? 1 : -1;
                // Arm 1 (East) of the start joint and arm 0 (West) of the end joint are this
                // segment itself. The extent is the widest vertical arm at that joint.
                int startWin = JointWinner(cb, row, col, out _, out float startExt);
                int endWin = JointWinner(cb, row, col + 1, out _, out float endExt);
                float start = JointEnd(x0, dir, startWin == 1, startExt);
                float end = JointEnd(x1, -dir, endWin == 0, endExt);
                float left = Math.Min(start, end), right = Math.Max(start, end);
                if (right > left)
                    PaintSegment(dc, Rect.FromLTRB(left, y - Before(w), right, y + After(w)), in seg);
            }
        }

        // Vertical segments, trimmed or extended at each end by the horizontal borders crossing there.
        for (int col = 0; col <= cols; col++)
        {
            float x = ox + cb.SnappedColumnLine(col);
            for (int row = 0; row < rows; row++)
            {
                var seg = cb.Vertical(col, row);
                float w = PaintedWidth(in seg);
                if (!(w > 0)) continue;

                float y0 = oy + cb.SnappedRowLine(row);
                float y1 = oy + cb.SnappedRowLine(row + 1);
                // Arm 3 (South) of the top joint and arm 2 (North) of the bottom joint are this
                // segment itself. The extent is the widest horizontal arm at that joint.
                int topWin = JointWinner(cb, row, col, out float topExt, out _);
                int bottomWin = JointWinner(cb, row + 1, col, out float bottomExt, out _);
                // Row lines are taken to run downward, so the direction is fixed. A segment
                // trimmed away at both ends fails the bottom > top test and is skipped.
                float top = JointEnd(y0, 1, topWin == 3, topExt);
                float bottom = JointEnd(y1, -1, bottomWin == 2, bottomExt);
                if (bottom > top)
                    PaintSegment(dc, Rect.FromLTRB(x - Before(w), top, x + After(w), bottom), in seg);
            }
        }
    }

    private void PaintSegment(DrawingContext dc, Rect rect, in CollapsedBorderSegment seg)
    {
        // This is reached only with a positive PaintedWidth, which guarantees that Source is set
        // and that its owner is a RenderBox with a style.
        var style = ((RenderBox)seg.Source!.Owner).Style!;
        var (lineStyle, color) = seg.Side switch
        {
            TableBorderSide.Top => (style.BorderTopStyle, style.BorderTopColor),
            TableBorderSide.Right => (style.BorderRightStyle, style.BorderRightColor),
            TableBorderSide.Bottom => (style.BorderBottomStyle, style.BorderBottomColor),
            _ => (style.BorderLeftStyle, style.BorderLeftColor),
        };
        BoxPainter.PaintCollapsedBorderSegment(dc, rect, (int)seg.Side, lineStyle, style.ResolveColor(color), _scale);
    }

    // True when a layout-dirty text child switched between whitespace-only and not, which changes how the table fixup treats it.
    private bool TableWhitespaceChanged(Element e)
    {
        if ((e.DescendantDirtyFlags & ElementDirtyFlags.Layout) == 0 || !_tableBoxes.TryGetValue(e, out var boxes))
            return false;

        var children = e.Children;
        for (int i = 0; i < children.Count; i++)
        {
            if (children[i] is TextNodeElement text
                && (text.DirtyFlags & ElementDirtyFlags.Layout) != 0
                && IsCssWhitespace(text.Text) != boxes.WhitespaceTexts.Contains(text))
                return true;
        }
        return false;
    }

    /// <summary>Whether CSS table layout is enabled. Toggling it adds or removes the table user-agent style sheet and restyles the whole tree.</summary>
    public bool TableLayoutEnabled
    {
        get => _tableLayout;
        set
        {
            if (_tableLayout == value) return;
            _tableLayout = value;
            if (value) _tableSheet = _engine.AddStyleSheet(TableStyleSheet.Sheet, CascadeOrigin.UserAgent);
            else if (_tableSheet is not null) { _engine.RemoveStyleSheet(_tableSheet); _tableSheet = null; }
            StyleSheetsChanged();
            _forceParagraphRebuild = true;
            if (_root is { } r) MarkLayoutStylesDirty(r.RootElement);
        }
    }

    // Flags every box in the subtree for a layout-style remap, then marks the root dirty for layout and paint.
    private static void MarkLayoutStylesDirty(Element rootEl)
    {
        // An explicit stack keeps deep trees from exhausting the call stack.
        var stack = new Stack<Element>();
        stack.Push(rootEl);
        while (stack.Count > 0)
        {
            var e = stack.Pop();
            if (e.Render is { } box) box.LayoutStyleDirty = true;
            var children = e.Children;
            for (int i = 0; i < children.Count; i++) stack.Push(children[i]);
        }
        rootEl.MarkDirty(ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
    }

    private static bool IsAnonymousTableBox(LayoutNode n) => ReferenceEquals(n.Owner, s_anonymousTableBox);

    private TableBoxes GetTableBoxes(Element e) =>
        _tableBoxes.GetValue(e, static _ => new TableBoxes());

    // Anonymous nodes carry a shared owner marker so they can be told apart from box nodes.
    private static LayoutNode NewAnonymousNode() => new() { Owner = s_anonymousTableBox };

    // Role of a child node in CSS 2.1 §17.2.1 table fixup; anything that is not a box is Other.
    private static TableRole RoleOf(LayoutNode n)
    {
        if (n.Owner is not RenderBox b) return TableRole.Other;
        // Text is classified by its content, so the same node can flip between Whitespace and
        // Other as it is edited.
        if (b.Kind == BoxKind.AnonymousText)
            return b.Element is TextNodeElement { Text: var t } && IsCssWhitespace(t) ? TableRole.Whitespace : TableRole.Other;

        return b.Style?.Display switch
        {
            CssDisplay.Contents => TableRole.Transparent,
            CssDisplay.TableCaption => TableRole.Caption,
            CssDisplay.TableCell => TableRole.Cell,
            CssDisplay.TableColumn => TableRole.Column,
            CssDisplay.TableColumnGroup => TableRole.ColumnGroup,
            CssDisplay.Table or CssDisplay.InlineTable => TableRole.Table,
            CssDisplay.TableRow => TableRole.Row,
            CssDisplay.TableHeaderGroup or CssDisplay.TableFooterGroup or CssDisplay.TableRowGroup => TableRole.RowGroup,
            _ => TableRole.Other,
        };
    }

    /// <summary>
    /// Relies on TableRole declaring the tabular roles contiguously from Table to Caption.
    /// Reordering the enum changes this test.
    /// </summary>
    private static bool IsTabular(TableRole r) => r is >= TableRole.Table and <= TableRole.Caption;

    private static bool IsCssWhitespace(string s)
    {
        // Only these five characters count as whitespace; any other character, including other
        // Unicode spaces, makes the text significant. An empty string counts as whitespace.
        for (int i = 0; i < s.Length; i++)
            switch (s[i])
            {
                case '\t' or '\n' or '\f' or '\r' or ' ': break;
                default: return false;
            }
        return true;
    }

    // Rewrites a box's child node list per CSS 2.1 §17.2.1: wraps misplaced children in anonymous table boxes and parks dropped ones under a hidden node.
    private void FixupTableChildren(Element e, List<LayoutNode> desired)
    {
        var style = e.Render?.Style;
        if (style is null) return;
        bool isTable = style.Display is CssDisplay.Table or CssDisplay.InlineTable
            or CssDisplay.TableRowGroup or CssDisplay.TableHeaderGroup or CssDisplay.TableFooterGroup
            or CssDisplay.TableRow or CssDisplay.TableColumnGroup or CssDisplay.TableColumn;

        if (!isTable)
        {
            bool hasTabular = false;
            for (int i = 0; i < desired.Count && !hasTabular; i++)
            {
                var r = RoleOf(desired[i]);
                hasTabular = r is not TableRole.Other and not TableRole.Transparent and not TableRole.Whitespace;
            }
            // Tear down a now-idle scaffold so its node tree doesn't outlive the table styling it served.
            if (!hasTabular)
            {
                if (_tableBoxes.TryGetValue(e, out var stale))
                {
                    ReleaseUnused(stale, 0);
                    stale.Used = 0;
                    stale.WhitespaceTexts.Clear();
                    if (stale.Trash is { } tDrop && tDrop.ChildCount > 0) tDrop.ClearChildren();
                }
                return;
            }
        }

        var boxes = _tableBoxes.TryGetValue(e, out var b) ? b : GetTableBoxes(e);
        boxes.WhitespaceTexts.Clear();
        for (int i = 0; i < desired.Count; i++)
            if (RoleOf(desired[i]) == TableRole.Whitespace && desired[i].Owner is RenderBox wb)
                boxes.WhitespaceTexts.Add(wb.Element);

        // Renting restarts at slot 0, so each pass reuses the same anonymous nodes in the same
        // order and node identity stays stable between passes.
        boxes.Used = 0;
        boxes.Dropped.Clear();
        // _tableOut is a shared buffer that is cleared here and after copying back, so this method
        // must not run nested.
        var output = _tableOut; output.Clear();

        switch (style.Display)
        {
            case CssDisplay.Table or CssDisplay.InlineTable:
                var caps = new List<LayoutNode>();
                BuildTabular(boxes, style, TableRole.Table, desired, 0, desired.Count, output, caps);
                // Captions go under the table's wrapper rather than the table node.
                if (!SameNodes(boxes.Captions, caps)) { boxes.Captions.Clear(); boxes.Captions.AddRange(caps); }
                // Re-parent the table and its captions under an existing wrapper.
                if (e.Render?.Layout is { } host && boxes.Wrapper is { } w)
                    SetWrapperChildren(w, host, boxes.Captions);
                break;
            case CssDisplay.TableRowGroup or CssDisplay.TableHeaderGroup or CssDisplay.TableFooterGroup:
                BuildTabular(boxes, style, TableRole.RowGroup, desired, 0, desired.Count, output, null);
                break;
            case CssDisplay.TableRow:
                BuildTabular(boxes, style, TableRole.Row, desired, 0, desired.Count, output, null);
                break;
            case CssDisplay.TableColumnGroup:
                // A column group keeps only columns; everything else is dropped.
                for (int i = 0; i < desired.Count; i++)
                {
                    var r = RoleOf(desired[i]);
                    if (r is TableRole.Transparent or TableRole.Column) output.Add(desired[i]);
                    else boxes.Dropped.Add(desired[i]);
                }
                break;
            case CssDisplay.TableColumn:
                boxes.Dropped.AddRange(desired);
                break;
            default:
                BuildFlow(boxes, style, desired, 0, desired.Count, output);
                break;
        }

        if (boxes.Dropped.Count > 0)
        {
            // Dropped children are parked under a hidden node rather than removed, so they stay in
            // the layout tree but do not show.
            boxes.Trash ??= NewAnonymousNode();
            SetAnonymousStyle(boxes.Trash, s_hiddenStyle);
            SetNodeChildren(boxes.Trash, boxes.Dropped);
            output.Add(boxes.Trash);
        }
        else if (boxes.Trash is { } drop && drop.ChildCount > 0) drop.ClearChildren();

        // After the build, pool nodes past Used belong to no output and are detached.
        ReleaseUnused(boxes, boxes.Used);
        desired.Clear();
        desired.AddRange(output);
        output.Clear();
    }

    // Detach the children of pool nodes that were not used in this pass.
    private static void ReleaseUnused(TableBoxes boxes, int used)
    {
        for (int i = used; i < boxes.Pool.Count; i++)
            if (boxes.Pool[i].ChildCount > 0) boxes.Pool[i].ClearChildren();
    }

    // CSS 2.1 §17.2.1.
    private void BuildTabular(TableBoxes boxes, ComputedStyle parent, TableRole container,
        List<LayoutNode> src, int from, int to, List<LayoutNode> output, List<LayoutNode>? captions)
    {
        int i = from;
        while (i < to)
        {
            var node = src[i];
            var role = RoleOf(node);
            // Whitespace is dropped only when the nearest node on each side that is not
            // transparent or whitespace is tabular, or when the range ends on that side. Otherwise
            // it is treated as content and wrapped.
            if (role == TableRole.Whitespace && WhitespaceDropped(src, from, to, i))
            { boxes.Dropped.Add(node); i++; continue; }
            if (role == TableRole.Transparent || Proper(container, role))
            {
                if (role == TableRole.Caption && captions is not null) captions.Add(node);
                else output.Add(node);
                i++; continue;
            }

            int runStart = i;
            while (i < to && !Proper(container, RoleOf(src[i]))) i++;

            // Inside a row, improper content becomes an anonymous cell. Elsewhere it becomes an
            // anonymous row, and the row's own pass then wraps the content in a cell.
            if (container == TableRole.Row)
            {
                var cell = RentAnonymous(boxes, AnonymousStyle(parent, Display.TableCell));
                var kids = new List<LayoutNode>();
                BuildFlow(boxes, parent, src, runStart, i, kids);
                SetNodeChildren(cell, kids);
                output.Add(cell);
            }
            else
            {
                var row = RentAnonymous(boxes, AnonymousStyle(parent, Display.TableRow));
                var kids = new List<LayoutNode>();
                BuildTabular(boxes, parent, TableRole.Row, src, runStart, i, kids, null);
                SetNodeChildren(row, kids);
                output.Add(row);
            }
        }
    }

    private static bool Proper(TableRole container, TableRole child) => container switch
    {
        TableRole.Table => child is TableRole.Caption or TableRole.Column or TableRole.ColumnGroup or TableRole.Row or TableRole.RowGroup,
        TableRole.RowGroup => child == TableRole.Row,
        _ => child == TableRole.Cell,
    };

    private static bool WhitespaceDropped(List<LayoutNode> src, int from, int to, int i)
    {
        bool Side(int dir)
        {
            for (int j = i + dir; j >= from && j < to; j += dir)
            {
                var r = RoleOf(src[j]);
                if (r is not TableRole.Transparent and not TableRole.Whitespace) return IsTabular(r);
            }
            return true;
        }
        return Side(-1) && Side(1);
    }

    private void BuildFlow(TableBoxes boxes, ComputedStyle parent, List<LayoutNode> src, int from, int to, List<LayoutNode> output)
    {
        int i = from;
        while (i < to)
        {
            var node = src[i];
            var role = RoleOf(node);

            // RoleOf gives Table only when the owner is a RenderBox, so this pattern always
            // matches. A real table is replaced by its wrapper.
            if (role == TableRole.Table && node.Owner is RenderBox { } tb)
            {
                output.Add(TableWrapperOf(tb, node));
                i++; continue;
            }
            if (!IsTabular(role)) { output.Add(node); i++; continue; }

            int runStart = i, extEnd = i;
            while (i < to)
            {
                var r = RoleOf(src[i]);
                if (IsTabular(r)) extEnd = i + 1;
                else if (r is not TableRole.Transparent and not TableRole.Whitespace) break;
                i++;
            }
            // The run ends after its last tabular node, so trailing whitespace and transparent
            // nodes return to normal flow.
            i = extEnd;

            // wrapper is the anonymous table. inline is the flex node that takes its place in the
            // flow, holding the table first and the captions after it, in the same order
            // SetWrapperChildren uses.
            var wrapper = RentAnonymous(boxes, AnonymousTableStyle(parent));
            var inline = RentAnonymous(boxes, AnonymousStyle(parent, Display.Flex));
            var tableKids = new List<LayoutNode>();
            var captionKids = new List<LayoutNode>();
            BuildTabular(boxes, parent, TableRole.Table, src, runStart, extEnd, tableKids, captionKids);
            SetNodeChildren(wrapper, tableKids);
            captionKids.Insert(0, wrapper);
            SetNodeChildren(inline, captionKids);
            output.Add(inline);
        }
    }

    private LayoutNode RentAnonymous(TableBoxes boxes, LayoutStyle style)
    {
        LayoutNode node;
        // Slots are handed out in order, so the same position in the tree gets the same node on
        // each pass.
        if (boxes.Used < boxes.Pool.Count) node = boxes.Pool[boxes.Used];
        else { node = NewAnonymousNode(); boxes.Pool.Add(node); }
        boxes.Used++;
        SetAnonymousStyle(node, style);
        return node;
    }

    // Only assign when changed, so an unchanged style doesn't dirty the node on every pass.
    private static void SetAnonymousStyle(LayoutNode node, LayoutStyle style)
    {
        if (!node.Style.Equals(style)) node.Style = style;
    }

    private static LayoutStyle AnonymousStyle(ComputedStyle parent, Display display) =>
        LayoutStyle.Default with { Display = display, Direction = parent.Direction == CssDirection.Rtl ? JalleDor.Layout.Direction.Rtl : JalleDor.Layout.Direction.Ltr };

    private static LayoutStyle AnonymousTableStyle(ComputedStyle parent)
    {
        // Border spacing does not apply in the collapsing model, so it is zeroed.
        bool collapse = parent.BorderCollapse == CssBorderCollapse.Collapse;
        return AnonymousStyle(parent, Display.Table) with
        {
            BorderSpacingX = collapse ? 0f : parent.BorderSpacing.Horizontal,
            BorderSpacingY = collapse ? 0f : parent.BorderSpacing.Vertical,
            BorderCollapse = collapse,
        };
    }

    private static bool SameNodes(List<LayoutNode> a, List<LayoutNode> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
            if (!ReferenceEquals(a[i], b[i])) return false;
        return true;
    }

    private static void SetNodeChildren(LayoutNode node, List<LayoutNode> kids)
    {
        bool same = node.ChildCount == kids.Count;
        for (int i = 0; same && i < kids.Count; i++)
            if (!ReferenceEquals(node.GetChild(i), kids[i])) same = false;
        if (same) return;
        node.ClearChildren();
        // A kid may still sit under another node, such as a pool node from the previous pass, so
        // it is detached before being added.
        foreach (var k in kids) { k.Parent?.RemoveChild(k); node.AddChild(k); }
    }

    // Puts the table node first and its captions after it under the wrapper. Idempotent: a steady-state call performs no mutation, so this is safe on every layout pass.
    private static void SetWrapperChildren(LayoutNode wrapper, LayoutNode table, List<LayoutNode> captions)
    {
        bool same = wrapper.ChildCount == captions.Count + 1 && ReferenceEquals(wrapper.GetChild(0), table);
        for (int i = 0; same && i < captions.Count; i++)
            if (!ReferenceEquals(wrapper.GetChild(i + 1), captions[i])) same = false;
        if (same) return;
        wrapper.ClearChildren();
        table.Parent?.RemoveChild(table);
        wrapper.AddChild(table);
        foreach (var c in captions) { c.Parent?.RemoveChild(c); wrapper.AddChild(c); }
    }

    // Returns the wrapper node that stands in for a table in its parent's child list, creating it on first use.
    private LayoutNode TableWrapperOf(RenderBox table, LayoutNode tableNode)
    {
        var boxes = GetTableBoxes(table.Element);
        if (boxes.Wrapper is null)
        {
            // Remap the table's style so its outer placement moves onto the wrapper.
            table.LayoutStyleDirty = true;
            MapLayoutStyle(table, tableNode);
            // ??= keeps any wrapper that was already set while the remap above ran.
            boxes.Wrapper ??= NewAnonymousNode();
        }
        SetWrapperChildren(boxes.Wrapper, tableNode, boxes.Captions);
        return boxes.Wrapper;
    }

    // Applies the HTML span attributes to cells and columns, and splits a table's outer placement onto its wrapper node.
    private LayoutStyle MapTableParts(RenderBox box, LayoutStyle mapped)
    {
        var e = box.Element;
        switch (mapped.Display)
        {
            case Display.TableCell:
                int cs = ParseSpan(e.GetAttribute("colspan"), 1, 1000, zeroAllowed: false);
                int rs = ParseSpan(e.GetAttribute("rowspan"), 1, 65534, zeroAllowed: true);
                return cs == 1 && rs == 1 ? mapped : mapped with { ColumnSpan = cs, RowSpan = rs };

            case Display.Table:
                var boxes = GetTableBoxes(e);
                if (boxes.Wrapper is null) boxes.Wrapper = NewAnonymousNode();
                // Every placement field copied onto the wrapper must also be reset in the table's
                // style below, or it would apply twice.
                var wrapper = LayoutStyle.Default with
                {
                    Display = Display.Flex, Direction = mapped.Direction, Position = mapped.Position,
                    Inset = mapped.Inset, Margin = mapped.Margin, FlexGrow = mapped.FlexGrow,
                    FlexShrink = mapped.FlexShrink, FlexBasis = mapped.FlexBasis, AlignSelf = mapped.AlignSelf,
                    JustifySelf = mapped.JustifySelf, Order = mapped.Order,
                    GridRowStart = mapped.GridRowStart, GridRowEnd = mapped.GridRowEnd,
                    GridColumnStart = mapped.GridColumnStart, GridColumnEnd = mapped.GridColumnEnd,
                };
                SetAnonymousStyle(boxes.Wrapper, wrapper);
                // The wrapper carries the table's outer placement, so the table itself is reset to defaults.
                return mapped with
                {
                    Position = JalleDor.Layout.Position.Relative, Inset = new Edges<LengthPercentageAuto>(LengthPercentageAuto.Auto),
                    Margin = default, FlexGrow = 0, FlexShrink = 1, FlexBasis = default, AlignSelf = AlignSelf.Auto,
                    JustifySelf = JustifySelf.Auto, Order = 0, GridRowStart = default, GridRowEnd = default,
                    GridColumnStart = default, GridColumnEnd = default,
                };

            case Display.TableColumnGroup:
            case Display.TableColumn:
                int span = ParseSpan(e.GetAttribute("span"), 1, 1000, zeroAllowed: false);
                return span == 1 ? mapped : mapped with { ColumnSpan = span };
        }
        return mapped;
    }
}
