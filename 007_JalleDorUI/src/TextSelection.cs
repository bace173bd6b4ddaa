/*
 * Keeps a text selection as an anchor and a focus, each an element plus an offset into its
 * paragraph text, over the selectable text fragments found by walking the box tree in document
 * order. Pointer down, move and up set and extend those endpoints; a click count picks character,
 * word or paragraph granularity, and a drag session keeps that granularity while the pointer is
 * captured. Each change snapshots the elements covered so far, bumps the version, lets
 * EnsureRanges rebuild the per-element ranges, and then marks both the old and the new elements
 * for repaint. Painting reads ranges through TryGetSelectionRange, copying builds SelectedText,
 * and Escape, select-all and copy come in through HandleKey. Removing a subtree or editing text
 * under an endpoint clears the selection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using JalleDor.Css.Values;
using JalleDor.Graphics;
using JalleDor.Platform;
using JalleDor.Text;

namespace JalleDor.UI;

/// <summary>
/// A text selection that can span several elements.
/// </summary>
public sealed class TextSelection
{
    /// <summary>
    /// One press-and-drag gesture, alive from PointerDown until EndDrag. It holds the pointer it
    /// belongs to, the element given pointer capture and the granularity chosen by the click count.
    /// For word and paragraph drags it also holds the anchor element and the range fixed at the
    /// press, which PointerMove uses to keep whole units selected.
    /// </summary>
    private sealed class DragSession
    {
        public readonly long PointerId;
        public readonly Element CaptureElement;
        public readonly SelectionGranularity Granularity;

        // The anchor as the gesture sees it: the word under the pointer on a double click, the paragraph on a triple click.
        public readonly Element AnchorElement;
        /// <summary>
        /// Offsets into AnchorElement's paragraph text of the unit selected at the press; for an
        /// inline user-select all host they hold that host's range. Both stay 0 for character
        /// drags.
        /// </summary>
        public readonly int WordStart;
        public readonly int WordEnd;

        public DragSession(long pointerId, Element captureElement, SelectionGranularity granularity, Element anchorElement = null, int wordStart = 0, int wordEnd = 0)
        {
            PointerId = pointerId;
            CaptureElement = captureElement;
            Granularity = granularity;
            AnchorElement = anchorElement;
            WordStart = wordStart;
            WordEnd = wordEnd;
        }
    }

    /// <summary>
    /// Chosen in PointerDown: Character for a single click or a Shift extension, Word for a double
    /// click or an inline user-select all host, Paragraph for a triple click or a fragment whose
    /// used user-select is all.
    /// </summary>
    private enum SelectionGranularity : byte { Character, Word, Paragraph }

    /// <summary>
    /// Fallback multi-click limits, used only when the root has no PlatformSettings: the longest
    /// gap between presses and the largest movement on each axis.
    /// </summary>
    private const int MultiClickMilliseconds = 500;
    private const float MultiClickDistance = 4f;

    /// <summary>One selectable element with a non-empty paragraph, in document order.</summary>
    private readonly struct Fragment
    {
        public readonly Element Element;
        public readonly RenderBox Box;
        public readonly TextLayout Layout;
        public readonly string Text;

        /// <summary>
        /// Text is taken from the layout here so that offsets and lengths read from the fragment
        /// agree with the layout that OffsetAt hit-tests.
        /// </summary>
        public Fragment(Element element, RenderBox box, TextLayout layout)
        {
            Element = element;
            Box = box;
            Layout = layout;
            Text = layout.Text;
        }
    }

    private readonly UIRoot _root;
    /// <summary>
    /// The anchor is where the selection began and the focus is where it now ends. Either may come
    /// first in document order, and offsets are clamped to the current text length wherever they
    /// are read.
    /// </summary>
    private Element _anchorElement;
    private Element _focusElement;
    private int _anchorOffset;
    private int _focusOffset;
    /// <summary>
    /// Bumped on every replacement of the selection; EnsureRanges compares it with _rangesVersion
    /// to tell whether _ranges is stale.
    /// </summary>
    private long _version;
    /// <summary>
    /// Non-null only while a drag gesture is in progress.
    /// </summary>
    private DragSession _drag;

    // Gesture counting
    private Element _lastClickElement;
    /// <summary>
    /// The previous press's element, position and time, read by NextClickCount to decide whether
    /// the next press continues a double or triple click.
    /// </summary>
    private Point _lastClickPosition;
    private TimeSpan _lastClickTime;
    private int _clickCount;

    // Scratch
    private readonly List<Fragment> _fragments = [];
    /// <summary>
    /// Explicit stack for the depth-first walk in CollectFragments.
    /// </summary>
    private readonly List<Element> _walk = [];
    /// <summary>
    /// Each element the current selection covers, mapped to its start and end offsets; rebuilt by
    /// EnsureRanges and read by TryGetRange and RepaintChanged.
    /// </summary>
    private readonly Dictionary<Element, (int Start, int End)> _ranges = new();
    /// <summary>
    /// Snapshot of the covered elements taken before a change, so that elements losing their
    /// selection get repainted too.
    /// </summary>
    private readonly List<Element> _oldRangeElements = [];
    private readonly List<TextRange> _spans = [];
    /// <summary>
    /// Starts at -1 while _version starts at 0, so the first EnsureRanges call always rebuilds.
    /// </summary>
    private long _rangesVersion = -1;
    /// <summary>
    /// The frame in which an empty range map was last rebuilt for a live selection. It lets that
    /// rebuild be retried once per frame instead of on every call, for example while the endpoint
    /// fragments are not yet collectable.
    /// </summary>
    private long _emptyCheckedFrame = -1;

    internal TextSelection(UIRoot root) => _root = root;

    /// <summary>
    /// Whether any text is selected.
    /// </summary>
    public bool HasSelection => _anchorElement != null && _focusElement != null &&
        (!ReferenceEquals(_anchorElement, _focusElement) || _anchorOffset != _focusOffset);

    /// <summary>
    /// Changes whenever the selection is replaced.
    /// </summary>
    public long SelectionVersion => _version;

    /// <summary>
    /// The character range of <paramref name="element"/>'s paragraph that the selection covers,
    /// in that paragraph's text, end exclusive.
    /// </summary>
    /// <returns><c>false</c> when the selection does not touch the element.</returns>
    public bool TryGetSelectionRange(Element element, out int start, out int end)
    {
        // Stops null before TryGetRange, whose dictionary lookup would throw on a null key.
        if (element == null)
        {
            start = end = 0;
            return false;
        }

        return TryGetRange(element, out start, out end);
    }

    /// <summary>The selected characters. Fragments on different lines are separated by a line break.</summary>
    public string SelectedText
    {
        get
        {
            // Fragments are collected again so indices match the current box tree. An endpoint no
            // longer among them, because it is detached, hidden or not selectable, gives an empty
            // string.
            CollectFragments();
            if (_anchorElement == null || _focusElement == null)
            {
                return "";
            }

            var first = IndexOf(_anchorElement);
            var last = IndexOf(_focusElement);
            if (first < 0 || last < 0)
            {
                return "";
            }

            var startOffset = Clamp(_anchorOffset, 0, _fragments[first].Text.Length);
            var endOffset = Clamp(_focusOffset, 0, _fragments[last].Text.Length);
            // Puts the range in document order. Example: an anchor in fragment 3 at offset 2 and a
            // focus in fragment 1 at offset 5 become a walk over fragments 1 to 3, from offset 5
            // in fragment 1 to offset 2 in fragment 3.
            if (first > last || (first == last && startOffset > endOffset))
            {
                (first, last) = (last, first);
                (startOffset, endOffset) = (endOffset, startOffset);
            }

            var builder = new StringBuilder();
            // Index of the last fragment that contributed text, so line breaks fall only between
            // fragments that contributed.
            var previous = -1;
            // When the pipeline is not a RenderPipeline, each fragment's whole slice is copied.
            var platform = _root.Pipeline as RenderPipeline;
            var spans = _spans;
            for (var i = first; i <= last; i++)
            {
                var fragment = _fragments[i];
                var start = i == first ? startOffset : 0;
                var end = i == last ? endOffset : fragment.Text.Length;
                // Skips empty slices, such as a focus at offset 0 of the last fragment.
                if (start >= end)
                {
                    continue;
                }

                // Only the spans the pipeline reports as selectable are copied.
                var selectable = platform is not null &&
                    fragment.Box.Paragraph is { } paragraph &&
                    platform.GetSelectableSpans(fragment.Element, paragraph, start, end, spans);
                // The pipeline answered but found nothing selectable in this slice, so the
                // fragment adds neither text nor a line break.
                if (selectable && spans.Count == 0)
                {
                    continue;
                }

                // Fragments whose content boxes overlap vertically sit on one line and are joined
                // with no separator.
                if (previous >= 0 && !OnSameLine(_fragments[previous], fragment))
                {
                    builder.Append('\n');
                }

                if (selectable)
                {
                    // Spans are appended in the order the pipeline reported them, with nothing
                    // between them.
                    foreach (var span in spans)
                    {
                        builder.Append(fragment.Text, span.Start, span.End - span.Start);
                    }
                }
                else
                {
                    builder.Append(fragment.Text, start, end - start);
                }

                previous = i;
            }

            // The span buffer is shared scratch, so it is emptied once copying is done.
            spans.Clear();
            return builder.ToString();
        }
    }

    /// <summary>
    /// Replaces the selection with nothing.
    /// </summary>
    public void Clear()
    {
        // Any drag ends and its capture is released, even when nothing is selected.
        EndDrag();
        if (_anchorElement == null && _focusElement == null)
        {
            return;
        }

        // Ranges are brought up to date before the snapshot so repaint covers what was actually
        // shown. The second EnsureRanges, after the version bump, empties the map because
        // HasSelection is now false.
        EnsureRanges();
        _oldRangeElements.Clear();
        _oldRangeElements.AddRange(_ranges.Keys);
        _anchorElement = _focusElement = null;
        _anchorOffset = _focusOffset = 0;
        _version++;
        EnsureRanges();
        RepaintChanged();
    }

    /// <summary>
    /// Selects every selectable paragraph.
    /// </summary>
    public void SelectAll()
    {
        // With no fragments this falls back to Clear. Otherwise it anchors at offset 0 of the
        // first fragment and puts the focus at the end of the last.
        CollectFragments();
        if (_fragments.Count == 0)
        {
            Clear();
            return;
        }
        EnsureRanges();
        _oldRangeElements.Clear();
        _oldRangeElements.AddRange(_ranges.Keys);
        _anchorElement = _fragments[0].Element;
        _anchorOffset = 0;
        _focusElement = _fragments[^1].Element;
        _focusOffset = _fragments[^1].Text.Length;
        _version++;
        EnsureRanges();
        RepaintChanged();
    }

    /// <summary>
    /// Returns true when the key was consumed. Only key-down events count, and Escape is consumed
    /// only when there is a selection to clear.
    /// </summary>
    internal bool HandleKey(in RawKeyEvent raw, string logicalKey)
    {
        if (raw.Type != RawKeyEventType.Down)
        {
            return false;
        }
        if (raw.Key == PhysicalKey.Escape)
        {
            if (!HasSelection)
            {
                return false;
            }
            Clear();
            return true;
        }
        // Select-all and copy need the primary shortcut modifier; the key is resolved from the
        // physical and logical key by Shortcuts.ShortcutKey.
        if (!Shortcuts.IsPrimaryShortcut(raw.Modifiers))
        {
            return false;
        }

        switch (Shortcuts.ShortcutKey(raw.Key, logicalKey))
        {
            case PhysicalKey.KeyA:
                SelectAll();
                return true;
            case PhysicalKey.KeyC:
                // With nothing selected, copy returns false so the key stays available to other
                // handlers.
                if (!HasSelection)
                {
                    return false;
                }
                Copy(_root.Input.Clipboard);
                return true;
        }
        return false;
    }

    /// <summary>
    /// The clipboard write is not awaited. Reading Exception on a completed task, or in a
    /// continuation that runs only on fault, marks a failure as observed so it is not raised as an
    /// unobserved task exception; the failure itself is dropped.
    /// </summary>
    private void Copy(Clipboard clipboard)
    {
        if (clipboard == null)
        {
            return;
        }
        var task = clipboard.SetTextAsync(SelectedText);
        if (task.IsCompleted)
        {
            _ = task.Exception;
            return;
        }

        _ = task.ContinueWith(static t => t.Exception, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
    }

    internal void PointerDown(in RawPointerEvent raw, Element target)
    {
        // Touch presses and non-left mouse buttons leave the selection untouched. Without a
        // RenderPipeline nothing can be hit-tested, so the selection is cleared.
        if (raw.Device == PointerType.Touch)
        {
            return;
        }
        if (raw.Device == PointerType.Mouse && raw.ChangedButton != PointerButtons.Left)
        {
            return;
        }
        if (_root.Pipeline is not RenderPipeline platform)
        {
            Clear();
            return;
        }

        // The old drag ends and the covered elements are snapshotted before the endpoints change.
        EndDrag();
        EnsureRanges();
        _oldRangeElements.Clear();
        _oldRangeElements.AddRange(_ranges.Keys);

        // forStart makes a press inside an input or over user-select none text resolve to nothing,
        // which clears the selection.
        if (!TryResolve(target, raw.Position, forStart: true, out var fragment, out var offset))
        {
            Clear();
            return;
        }

        // The count advances even on Shift presses, so a click sequence is tracked across them.
        var clickCount = NextClickCount(raw, fragment.Element);
        Element captureElement;
        // Shift extends only when an anchor exists: it moves the focus and keeps the anchor and
        // Character granularity.
        var extend = (raw.Modifiers & KeyModifiers.Shift) != 0 && _anchorElement != null;
        var granularity = SelectionGranularity.Character;
        Element anchorElement = null;
        var wordStart = 0;
        var wordEnd = 0;
        if (extend)
        {
            _focusElement = fragment.Element;
            _focusOffset = offset;
        }
        else if (platform.GetUsedUserSelect(fragment.Element) != CssUserSelect.All &&
            fragment.Box.Paragraph is { } clickedParagraph && platform.InlineFormattingEnabled &&
            (target.IsTextNode ? target.Parent : target) is { } selectHost && selectHost.Render is { Kind: BoxKind.Inline } &&
            platform.TryGetUserSelectAllRange(selectHost, clickedParagraph, out var selectAllStart, out var selectAllEnd))
        {
            // An inline `user-select: all` host selects its own range within the paragraph.
            _anchorElement = _focusElement = fragment.Element;
            // The host's range becomes the drag's word range, so a later drag keeps the whole host
            // selected, as with a double-clicked word.
            _anchorOffset = wordStart = selectAllStart;
            _focusOffset = wordEnd = selectAllEnd;
            granularity = SelectionGranularity.Word;
            anchorElement = fragment.Element;
        }
        else if (platform.GetUsedUserSelect(fragment.Element) == CssUserSelect.All)
        {
            // A fragment whose used user-select is all is selected whole on any click count, and
            // dragging within it keeps it whole.
            _anchorElement = _focusElement = fragment.Element;
            _anchorOffset = 0;
            _focusOffset = fragment.Text.Length;
            granularity = SelectionGranularity.Paragraph;
            anchorElement = fragment.Element;
        }
        else
        {
            // A count of 1 places a collapsed caret, 2 selects the word around the offset and 3
            // the whole paragraph. NextClickCount caps the count at 3, so a fourth quick click
            // still selects the paragraph.
            switch (clickCount)
            {
            case 2:
                var (wordS, wordE) = TextEditing.WordAt(fragment.Text, offset);
                _anchorElement = _focusElement = anchorElement = fragment.Element;
                _anchorOffset = wordStart = wordS;
                _focusOffset = wordEnd = wordE;
                granularity = SelectionGranularity.Word;
                break;
            case 3:
                _anchorElement = _focusElement = anchorElement = fragment.Element;
                _anchorOffset = 0;
                _focusOffset = fragment.Text.Length;
                granularity = SelectionGranularity.Paragraph;
                break;
            default:
                _anchorElement = _focusElement = fragment.Element;
                _anchorOffset = _focusOffset = offset;
                break;
            }
        }

        // The version is bumped even when the endpoints land where they were.
        _version++;
        EnsureRanges();
        RepaintChanged();

        // An inline target captures the gesture itself; an anonymous block hands it to its parent.
        captureElement = platform.InlineFormattingEnabled && target.Render is { Kind: BoxKind.Inline } && !target.IsTextNode
            ? target
            : fragment.Element is AnonymousBlockElement && fragment.Element.Parent is { } parent ? parent : fragment.Element;
        // The session is recorded whether or not capture is set, so moves that still reach
        // PointerMove keep extending it.
        _drag = new DragSession(raw.PointerId, captureElement, granularity, anchorElement, wordStart, wordEnd);
        if (captureElement.IsAttached)
        {
            _root.Input.SetCapture(raw.PointerId, captureElement);
        }
    }

    internal void PointerMove(in RawPointerEvent raw)
    {
        // Only the pointer that began the drag extends it.
        var drag = _drag;
        if (drag == null || raw.PointerId != drag.PointerId)
        {
            return;
        }
        if (raw.Device == PointerType.Mouse && raw.Buttons == PointerButtons.None)
        {
            // The button went up outside this surface and we never saw it.
            EndDrag();
            return;
        }

        // Hit-testing here uses forStart false, so dragging over user-select none text can still
        // extend the selection.
        if (_root.Pipeline is not RenderPipeline platform || _anchorElement == null)
        {
            return;
        }
        if (!TryResolve(platform.HitTest(raw.Position), raw.Position, forStart: false, out var fragment, out var offset))
        {
            return;
        }

        var aligned = _anchorOffset;
        var dragged = offset;
        var keptAnchorElement = _anchorElement;
        var draggedElement = fragment.Element;
        // Inside the anchor element a word drag keeps the first word whole. Example: with the word
        // at 10..15, offset 4 gives anchor 15 and a focus at the start of the word containing 4;
        // offset 20 gives anchor 10 and a focus at the larger of 15 and the end of the word WordAt
        // finds at 19. In other elements the drag extends by character from the current anchor.
        if (drag.Granularity == SelectionGranularity.Word && ReferenceEquals(fragment.Element, drag.AnchorElement))
        {
            if (offset < drag.WordStart)
            {
                // Dragging before the word keeps the whole word selected by anchoring at its end.
                keptAnchorElement = draggedElement = fragment.Element;
                aligned = drag.WordEnd;
                dragged = TextEditing.WordAt(fragment.Text, offset).Item1;
            }
            else
            {
                keptAnchorElement = fragment.Element;
                aligned = drag.WordStart;
                dragged = Math.Max(drag.WordEnd, TextEditing.WordAt(fragment.Text, Math.Max(0, offset - 1)).Item2);
            }
        }
        else if (drag.Granularity == SelectionGranularity.Paragraph && ReferenceEquals(fragment.Element, drag.AnchorElement))
        {
            // Inside the anchor paragraph a paragraph drag keeps the whole text selected.
            aligned = 0;
            dragged = fragment.Text.Length;
        }
        // Unchanged endpoints return early, so moves within one position cause no version bump or
        // repaint.
        if (ReferenceEquals(_anchorElement, keptAnchorElement) && ReferenceEquals(_focusElement, draggedElement) &&
            _anchorOffset == aligned && _focusOffset == dragged)
        {
            return;
        }

        EnsureRanges();
        _oldRangeElements.Clear();
        _oldRangeElements.AddRange(_ranges.Keys);
        _anchorElement = keptAnchorElement;
        _anchorOffset = aligned;
        _focusElement = draggedElement;
        _focusOffset = dragged;
        _version++;
        EnsureRanges();
        RepaintChanged();
    }

    internal void PointerUp(long pointerId)
    {
        var drag = _drag;
        // The selection stays after release; only the session and its capture end.
        if (drag != null && pointerId == drag.PointerId)
        {
            EndDrag();
        }
    }

    /// <summary>Drops the selection when its anchor or focus went away with the removed subtree.</summary>
    internal void OnSubtreeRemoved(Element removed)
    {
        // IsInclusiveAncestorOf also matches when the endpoint element itself is the removed root.
        if ((_anchorElement != null && removed.IsInclusiveAncestorOf(_anchorElement)) ||
            (_focusElement != null && removed.IsInclusiveAncestorOf(_focusElement)))
        {
            Clear();
        }
    }

    /// <summary>Editing changes the text a stored offset indexes into. Drops the selection if it touches the edited box.</summary>
    internal void OnTextChanged(Element changed)
    {
        if (_anchorElement == null || _focusElement == null)
        {
            return;
        }
        // An endpoint in an anonymous block is scoped to its parent, so an edit anywhere under
        // that parent clears the selection, because the stored offsets would index into changed
        // text.
        static Element Scope(Element e) => e is AnonymousBlockElement && e.Parent is { } parent ? parent : e;
        if (Scope(_anchorElement).IsInclusiveAncestorOf(changed) ||
            Scope(_focusElement).IsInclusiveAncestorOf(changed))
        {
            Clear();
        }
    }

    private void EndDrag()
    {
        var drag = _drag;
        if (drag == null)
        {
            return;
        }
        _drag = null;
        _root.Input.ReleaseCapture(drag.PointerId, drag.CaptureElement);
    }

    private int NextClickCount(in RawPointerEvent raw, Element element)
    {
        var platformSettings = _root.PlatformSettings;
        // Example with the defaults of 500 ms and 4: a press at 1.0 s at (10,10) and another on
        // the same element at 1.3 s at (12,11) give 2; another at 1.7 s gives 3, and one at 2.0 s
        // stays at 3. A zero timestamp, a negative gap or a different element restarts at 1.
        var maximumTime = platformSettings?.DoubleClickTime ?? TimeSpan.FromMilliseconds(MultiClickMilliseconds);
        var maximumDistance = platformSettings is null ? MultiClickDistance : platformSettings.DoubleClickDistance;
        var sameGesture = ReferenceEquals(_lastClickElement, element) &&
            raw.Timestamp > TimeSpan.Zero &&
            _lastClickTime > TimeSpan.Zero &&
            raw.Timestamp - _lastClickTime >= TimeSpan.Zero &&
            raw.Timestamp - _lastClickTime <= maximumTime &&
            Math.Abs(raw.Position.X - _lastClickPosition.X) <= maximumDistance &&
            Math.Abs(raw.Position.Y - _lastClickPosition.Y) <= maximumDistance;
        _clickCount = sameGesture ? Math.Min(_clickCount + 1, 3) : 1;
        _lastClickElement = element;
        _lastClickTime = raw.Timestamp;
        _lastClickPosition = raw.Position;
        return _clickCount;
    }

    /// <summary>
    /// Offsets are clamped to the paragraph's current length. Example: a stored (5,12) on an
    /// 8-character paragraph gives (5,8); on a 4-character paragraph it gives (4,4) and false. An
    /// element without a paragraph has length 0, so it gives false.
    /// </summary>
    internal bool TryGetRange(Element element, out int start, out int end)
    {
        start = end = 0;
        if (!HasSelection)
        {
            return false;
        }
        EnsureRanges();
        if (!_ranges.TryGetValue(element, out var range))
        {
            return false;
        }
        var length = element.Render?.Paragraph?.Layout.Text.Length ?? 0;
        start = Clamp(range.Start, 0, length);
        end = Clamp(range.End, start, length);
        return start < end;
    }

    /// <summary>
    /// Rebuilds lazily. Example: an anchor in fragment 2 at offset 3 and a focus in fragment 4 at
    /// offset 1 give fragment 2 (3, its length), fragment 3 (0, its length) and fragment 4 (0,1).
    /// Slices with no characters get no entry.
    /// </summary>
    private void EnsureRanges()
    {
        if (_rangesVersion == _version)
        {
            if (_ranges.Count > 0 || _anchorElement == null || _emptyCheckedFrame == _root.FrameNumber)
            {
                return;
            }
            _emptyCheckedFrame = _root.FrameNumber;
        }

        _rangesVersion = _version;
        _ranges.Clear();
        if (!HasSelection)
        {
            return;
        }

        CollectFragments();
        var anchor = IndexOf(_anchorElement);
        var focus = IndexOf(_focusElement);
        if (anchor < 0 || focus < 0)
        {
            return;
        }

        var start = Clamp(_anchorOffset, 0, _fragments[anchor].Text.Length);
        var end = Clamp(_focusOffset, 0, _fragments[focus].Text.Length);
        if (anchor > focus || (anchor == focus && start > end))
        {
            (anchor, focus) = (focus, anchor);
            (start, end) = (end, start);
        }
        for (var i = anchor; i <= focus; i++)
        {
            var from = i == anchor ? start : 0;
            var to = i == focus ? end : _fragments[i].Text.Length;
            if (from < to)
            {
                _ranges[_fragments[i].Element] = (from, to);
            }
        }
    }

    /// <summary>
    /// Linear search by reference identity; -1 when the element is not among the current fragments.
    /// </summary>
    private int IndexOf(Element element)
    {
        for (var i = 0; i < _fragments.Count; i++)
        {
            if (ReferenceEquals(_fragments[i].Element, element))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>Whether two fragments' content boxes overlap vertically by more than half a pixel.</summary>
    private static bool OnSameLine(in Fragment a, in Fragment b)
    {
        // Example: a spans 0..20 and b spans 19.6..40; 19.6 is not below 19.5, so they count as
        // separate lines. The overlap must exceed half a pixel at both edges.
        var aTop = a.Box.ContentY;
        var aBottom = aTop + a.Box.ContentHeight;
        var bTop = b.Box.ContentY;
        var bBottom = bTop + b.Box.ContentHeight;
        return bTop < aBottom - 0.5f && bBottom > aTop + 0.5f;
    }

    /// <summary>Walks the box tree in document order and collects every visible, selectable element with text.</summary>
    private void CollectFragments()
    {
        // Without a RenderPipeline the list stays empty, which callers treat as nothing
        // selectable.
        _fragments.Clear();
        if (_root.Pipeline is not RenderPipeline platform)
        {
            return;
        }

        _walk.Clear();
        _walk.Add(_root.RootElement);
        while (_walk.Count > 0)
        {
            var element = _walk[^1];
            _walk.RemoveAt(_walk.Count - 1);
            if (!element.IsAttached)
            {
                continue;
            }

            // Once an element yields a fragment its descendants are not walked, so nested
            // paragraphs are never counted twice. Only used `user-select` values Text and All qualify.
            if (element.Render is { HasBox: true } box && box.Paragraph is { IsEmpty: false } paragraph &&
                !(element is InputElement) && element is not GeneratedContentElement &&
                box.Style is { } style && style.Display != CssDisplay.None && style.Visibility == CssVisibility.Visible &&
                platform.GetUsedUserSelect(element) is CssUserSelect.Text or CssUserSelect.All)
            {
                _fragments.Add(new Fragment(element, box, paragraph.Layout));
                continue;
            }

            var children = RenderPipeline.BoxChildrenOf(element);
            // Children are pushed in reverse so they pop in order, which makes the walk
            // depth-first in document order.
            for (var i = children.Count - 1; i >= 0; i--)
            {
                _walk.Add(children[i]);
            }
        }
    }

    /// <summary>
    /// Maps a hit element and point to a fragment and offset. It moves from a text node to its
    /// parent and from an inline run to its paragraph host, then climbs ancestors to the nearest
    /// enclosing fragment. Failing that, it takes the nearest fragment, but only when there is no
    /// hit element or that fragment lies inside it.
    /// </summary>
    private bool TryResolve(Element hit, Point position, bool forStart, out Fragment fragment, out int offset)
    {
        fragment = default;
        offset = 0;
        CollectFragments();
        if (_fragments.Count == 0)
        {
            return false;
        }

        // The cast holds because CollectFragments leaves the list empty unless the pipeline is a
        // RenderPipeline, and an empty list has already returned.
        var platform = (RenderPipeline)_root.Pipeline;
        if (hit != null)
        {
            if (hit.IsTextNode && hit.Parent is { } textParent)
            {
                hit = textParent;
            }
            if (hit is InputElement || AncestorInput(hit) != null)
            {
                return false;
            }
            // A press that would begin the gesture over `user-select: none` text selects nothing.
            if (forStart && platform.GetUsedUserSelect(hit) == CssUserSelect.None)
            {
                return false;
            }
            // An inline run resolves to the host of its paragraph.
            if (platform.InlineFormattingEnabled &&
                hit.Render is { Kind: BoxKind.Inline } &&
                platform.InlineParagraphHost(hit, position) is { } host)
            {
                hit = host;
            }
            for (Element e = hit; e != null; e = e.Parent)
            {
                for (var i = 0; i < _fragments.Count; i++)
                {
                    if (ReferenceEquals(_fragments[i].Element, e))
                    {
                        fragment = _fragments[i];
                        offset = OffsetAt(fragment, position);
                        return true;
                    }
                }
            }
        }

        var nearest = Nearest(position);
        if (nearest < 0)
        {
            return false;
        }
        fragment = _fragments[nearest];
        if (hit != null && !ReferenceEquals(fragment.Element, hit) && !hit.IsInclusiveAncestorOf(fragment.Element))
        {
            return false;
        }
        offset = OffsetAt(fragment, position);
        return true;
    }

    private static InputElement AncestorInput(Element element)
    {
        for (var e = element; e != null; e = e.Parent)
        {
            if (e is InputElement input)
            {
                return input;
            }
        }
        return null;
    }

    private static int OffsetAt(in Fragment fragment, Point position)
    {
        // The point is made local to the content box before hit-testing, and the result is clamped
        // to the text length.
        var local = new Point(position.X - fragment.Box.ContentX, position.Y - fragment.Box.ContentY);
        return Clamp(fragment.Layout.HitTest(local).Offset, 0, fragment.Text.Length);
    }

    /// <summary>The fragment whose content box the point is closest to, ties going to the earliest.</summary>
    private int Nearest(Point position)
    {
        // Squared distance to each content box, zero when inside it. Example: a box spanning x
        // 100..200 and y 0..20 with the point (90,30) gives dx 10, dy 10 and a distance of 200.
        // The strict comparison keeps the earlier fragment on ties.
        var best = -1;
        var bestDistance = float.PositiveInfinity;
        for (var i = 0; i < _fragments.Count; i++)
        {
            var box = _fragments[i].Box;
            var dx = position.X < box.ContentX ? box.ContentX - position.X : position.X > box.ContentX + box.ContentWidth ? position.X - (box.ContentX + box.ContentWidth) : 0f;
            var dy = position.Y < box.ContentY ? box.ContentY - position.Y : position.Y > box.ContentY + box.ContentHeight ? position.Y - (box.ContentY + box.ContentHeight) : 0f;
            var distance = dx * dx + dy * dy;
            if (!(distance >= bestDistance))
            {
                bestDistance = distance;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// Repaints the union of the elements covered before and after a change; callers must fill
    /// _oldRangeElements before mutating the endpoints.
    /// </summary>
    private void RepaintChanged()
    {
        foreach (var element in _oldRangeElements)
        {
            MarkSelectionDirty(element);
        }

        foreach (var element in _ranges.Keys)
        {
            MarkSelectionDirty(element);
        }

        _oldRangeElements.Clear();
    }

    private static void MarkSelectionDirty(Element element)
    {
        element.MarkDirty(ElementDirtyFlags.Paint);
        if ((element.IsTextNode || element is AnonymousBlockElement) && element.Parent is { } parent)
        {
            parent.MarkDirty(ElementDirtyFlags.Paint);
        }
    }

    private static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
}
