using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace JalleDor.Text;

/// <summary>Incremental builder for a paragraph's text and style runs.</summary>
public sealed class ParagraphBuilder
{
    /// <summary>The object-replacement character occupied by a placeholder.</summary>
    public const char PlaceholderChar = '\uFFFC';

    /// <summary>
    /// Buffers larger than this are dropped on Reset instead of kept for the next paragraph.
    /// </summary>
    private const int MaxRetainedBuffer = 4096;
    /// <summary>
    /// Upper bound on paragraph length; the growth code clamps new capacities to it.
    /// </summary>
    private const long MaxTextDataLength = 2147483583L;

    private ParagraphStyle _style;
    private readonly TextEngine _engine;
    private int _boxSeq;

    // A paragraph made of one string is kept as that string until more content arrives.
    private string? _singleString;
    private int _length;

    /// <summary>
    /// _stack and _stackBoxes are parallel and always have the same count. A plain push records -1;
    /// a box-opening push records the box id.
    /// </summary>
    private readonly List<TextStyle> _stack = new List<TextStyle>();
    private readonly List<int> _stackBoxes = new List<int>();
    /// <summary>
    /// Box ids are dense indices into this list, in the order the boxes were opened.
    /// </summary>
    private readonly List<InlineBoxRun> _boxes = new List<InlineBoxRun>();
    private readonly List<StyleSpan> _spans = new();
    private readonly List<PlaceholderRun> _placeholders = new();

    // The shared character buffer, grown across reuses.
    private char[] _buffer = new char[64];

    /// <summary>Initializes a builder for a paragraph.</summary>
    /// <param name="style">The paragraph style.</param>
    /// <param name="engine">The text engine used during layout.</param>
    public ParagraphBuilder(ParagraphStyle style, TextEngine engine)
    {
        _style = style ?? throw new ArgumentNullException(nameof(style));
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
    }

    /// <summary>Resets the builder to start constructing a new paragraph.</summary>
    /// <remarks>Allows reuse of a ParagraphBuilder instance by calling Reset between paragraphs.</remarks>
    /// <param name="style">The paragraph style for the new paragraph being constructed.</param>
    public void Reset(ParagraphStyle style)
    {
        _style = style ?? throw new ArgumentNullException(nameof(style));
        _stack.Clear();
        _stackBoxes.Clear();
        _boxes.Clear();
        _boxSeq = 0;
        _spans.Clear();
        _placeholders.Clear();
        _singleString = null;
        _length = 0;
        if (_buffer.Length > MaxRetainedBuffer)
        {
            // An occasional enormous paragraph grows the buffer; don't retain it.
            _buffer = new char[64];
        }
    }

    /// <summary>Gets the style that will be applied to the next appended text.</summary>
    public TextStyle CurrentStyle => _stack.Count > 0 ? _stack[_stack.Count - 1] : _style.TextStyle;

    /// <summary>Gets the length of the paragraph text.</summary>
    public int Length => _length;

    /// <summary>Gets the number of placeholders.</summary>
    public int PlaceholderCount => _placeholders.Count;

    /// <summary>Gets the number of inline boxes declared so far.</summary>
    public int InlineBoxCount => _boxes.Count;

    /// <summary>Pushes a style.</summary>
    public void PushStyle(TextStyle style)
    {
        if (style is null)
        {
            throw new ArgumentNullException(nameof(style));
        }

        _stack.Add(style);
        _stackBoxes.Add(-1);
    }

    /// <summary>Pushes a text style that opens an inline box with the given edges, returning
    /// the box's id.</summary>
    public int PushStyle(TextStyle style, InlineBoxEdges edges)
    {
        if (style is null)
        {
            throw new ArgumentNullException(nameof(style));
        }

        int parent = -1;
        // The parent is the nearest enclosing style that opened a box, or -1 when no open box
        // encloses this one.
        for (int i = _stackBoxes.Count - 1; i >= 0 && parent < 0; i--)
        {
            parent = _stackBoxes[i];
        }

        int id = _boxes.Count;
        // _boxSeq increases on every open and close, so sequence numbers order box events across
        // the paragraph.
        _boxes.Add(new InlineBoxRun(_length, -1, edges, style, parent, id, _boxSeq++, -1));
        _stack.Add(style);
        _stackBoxes.Add(id);
        return id;
    }

    /// <summary>Replaces the edges of a declared inline box.</summary>
    public void SetInlineBoxEdges(int box, InlineBoxEdges edges)
    {
        // The unsigned cast also rejects negative ids.
        if ((uint)box >= (uint)_boxes.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(box));
        }

        _boxes[box] = _boxes[box].WithEdges(edges);
    }

    /// <summary>Pops the most recently pushed style, closing its inline box if it opened one.</summary>
    public void Pop()
    {
        // Popping an empty stack does nothing, so extra Pops are harmless.
        if (_stack.Count == 0)
        {
            return;
        }

        int box = _stackBoxes[_stackBoxes.Count - 1];
        _stack.RemoveAt(_stack.Count - 1);
        _stackBoxes.RemoveAt(_stackBoxes.Count - 1);
        if (box >= 0)
        {
            _boxes[box] = _boxes[box].Close(_length, _boxes.Count - 1, _boxSeq++);
        }
    }

    /// <summary>Appends text that carries the current style.</summary>
    public void AddText(string text)
    {
        if (text is null)
        {
            throw new ArgumentNullException(nameof(text));
        }

        if (text.Length == 0)
        {
            return;
        }

        // The first non-empty string is kept without copying. Anything added later flushes it into
        // the buffer first.
        if (_length == 0 && _singleString is null)
        {
            _singleString = text;
            _length = text.Length;
            RecordSpan(0, _length);
            return;
        }

        FlushSingleString();
        Append(text.AsSpan());
    }

    /// <summary>Appends text that carries the current style.</summary>
    public void AddText(ReadOnlySpan<char> text)
    {
        if (text.IsEmpty)
        {
            return;
        }

        // A span cannot be kept beyond this call, so it always goes through the buffer.
        FlushSingleString();
        Append(text);
    }

    /// <summary>Adds an inline placeholder that participates in shaping and layout.</summary>
    public void AddPlaceholder(in PlaceholderStyle placeholder)
    {
        FlushSingleString();
        // The offset is taken before appending, so it indexes the placeholder's own U+FFFC
        // character. That character gets a span in the current style.
        _placeholders.Add(new PlaceholderRun(_length, placeholder));
        Span<char> placeholderText = stackalloc char[1];
        placeholderText[0] = PlaceholderChar;
        Append(placeholderText);
    }

    /// <summary>Writes the current single-string paragraph into the shared buffer.</summary>
    private void FlushSingleString()
    {
        string? single = _singleString;
        if (single is null)
        {
            return;
        }

        _singleString = null;
        // _length already equals single.Length, so after the copy the buffer's first _length chars
        // are the paragraph text. The old buffer contents do not matter here, so a fresh array is
        // enough. Example: a 64-char buffer and a 100-char string give 128; a 300-char string
        // gives 300.
        if (single.Length > _buffer.Length)
        {
            int capacity = (int)Math.Min(MaxTextDataLength, Math.Max(_buffer.Length * 2L, single.Length));
            _buffer = new char[capacity];
        }

        single.AsSpan().CopyTo(_buffer);
    }

    private void Append(ReadOnlySpan<char> text)
    {
        // The sum is done in long so that two large lengths cannot overflow int before the check.
        if (_length + (long)text.Length > MaxTextDataLength)
        {
            throw new InvalidOperationException("Paragraph text is too long.");
        }

        int start = _length;
        if (_length + text.Length > _buffer.Length)
        {
            // Doubling or the exact need, whichever is larger. Example: buffer 64, length 60,
            // adding 10 gives 128. Array.Resize keeps the text already written.
            int capacity = (int)Math.Min(MaxTextDataLength, Math.Max(_buffer.Length * 2L, _length + (long)text.Length));
            Array.Resize(ref _buffer, capacity);
        }

        text.CopyTo(_buffer.AsSpan(_length));
        _length += text.Length;
        RecordSpan(start, _length);
    }

    // A span record merges with the preceding one when both carry the same style and
    // the new one starts where the preceding one ends.
    private void RecordSpan(int start, int end)
    {
        TextStyle style = CurrentStyle;
        if (_spans.Count > 0)
        {
            StyleSpan last = _spans[^1];
            // Styles are matched by reference, so two distinct but equal-valued styles stay
            // separate spans.
            if (ReferenceEquals(last.Style, style) && last.End == start)
            {
                _spans[^1] = new StyleSpan(last.Start, end, style);
                return;
            }
        }

        _spans.Add(new StyleSpan(start, end, style));
    }

    /// <summary>Builds an immutable text layout from the paragraph contents.</summary>
    public TextLayout Build() => Build(null);

    /// <summary>Builds an immutable text layout, recoloring <paramref name="previous"/> when
    /// possible.</summary>
    public TextLayout Build(TextLayout? previous) => Build(previous, out _);

    /// <summary>
    /// As <see cref="Build(TextLayout?)"/>, but for a paragraph without inline boxes or
    /// placeholders <paramref name="previous"/> may be updated in place and returned.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public TextLayout BuildOrUpdateInPlace(TextLayout previous)
    {
        // In-place update applies only to an unshared layout with no boxes or placeholders;
        // anything else goes through the normal Build.
        if (previous is not null && !previous.IsShared && _boxes.Count == 0 && _placeholders.Count == 0)
        {
            ReadOnlySpan<char> fullText = _singleString is not null ? _singleString.AsSpan() : _buffer.AsSpan(0, _length);
            TextLayout? recolored = TextLayout.TryRecolor(previous, _engine, _style, fullText, _spans, _placeholders, Array.Empty<InlineBoxRun>());
            if (recolored is not null)
            {
                return recolored;
            }

            // Fallback when recoloring fails; only a single-string paragraph is eligible.
            string? single = _singleString;
            if (single is not null && single.Length > 0 && previous.TryUpdateFastSingleAscii(_engine, _style, single, _spans))
            {
                return previous;
            }

            // previous is not passed again, because recoloring it has already failed.
            return Build(null);
        }

        return Build(previous);
    }

    /// <summary>Builds an immutable text layout; <paramref name="recolored"/> reports whether
    /// it was produced by recoloring <paramref name="previous"/>.</summary>
    public TextLayout Build(TextLayout? previous, out bool recolored)
    {
        // Boxes still open close at the text end.
        InlineBoxRun[] boxes = SnapshotBoxes();
        // The text comes from the kept single string when there is one; otherwise it is the filled
        // part of the buffer.
        ReadOnlySpan<char> fullText = _singleString is not null ? _singleString.AsSpan() : _buffer.AsSpan(0, _length);
        if (previous is not null)
        {
            TextLayout? recolored2 = TextLayout.TryRecolor(previous, _engine, _style, fullText, _spans, _placeholders, boxes);
            if (recolored2 is not null)
            {
                recolored = true;
                return recolored2;
            }
        }

        recolored = false;
        // An empty paragraph yields string.Empty, not a new empty string.
        string text = _singleString ?? (_length == 0 ? string.Empty : new string(_buffer, 0, _length));
        // A single span covering the whole text in the paragraph's own style is the same as none.
        StyleSpan[] spans = _spans.Count == 0 || (_spans.Count == 1 && _spans[0].Start == 0 && _spans[0].End == _length && ReferenceEquals(_spans[0].Style, _style.TextStyle))
            ? Array.Empty<StyleSpan>()
            : _spans.ToArray();
        // Empty placeholder lists share Array.Empty rather than allocating.
        return new TextLayout(_engine, _style, text, spans, _placeholders.Count == 0 ? Array.Empty<PlaceholderRun>() : _placeholders.ToArray(), boxes);
    }

    /// <summary>Snapshots the inline boxes for Build, with anything yet open closed at the
    /// text end.</summary>
    private InlineBoxRun[] SnapshotBoxes()
    {
        if (_boxes.Count == 0)
        {
            return Array.Empty<InlineBoxRun>();
        }

        // Closing happens on a copy, so the builder's open boxes stay open and later text can
        // still extend them.
        var boxes = _boxes.ToArray();
        // The sequence continues from _boxSeq without advancing it, so repeated Builds give the
        // same numbers. Innermost boxes are visited first and get the lower sequence numbers.
        int seq = _boxSeq;
        for (int i = _stackBoxes.Count - 1; i >= 0; i--)
        {
            int id = _stackBoxes[i];
            if (id >= 0)
            {
                boxes[id] = boxes[id].Close(_length, boxes.Length - 1, seq++);
            }
        }

        return boxes;
    }
}

internal readonly struct StyleSpan
{
    public StyleSpan(int start, int end, TextStyle style)
    {
        Start = start;
        End = end;
        Style = style;
    }

    public int Start { get; }

    public int End { get; }

    /// <summary>The style of the span.</summary>
    public TextStyle Style { get; }
}

/// <summary>An inline placeholder occupying one object-replacement character.</summary>
internal readonly struct PlaceholderRun
{
    public PlaceholderRun(int offset, PlaceholderStyle style)
    {
        Offset = offset;
        Style = style;
    }

    /// <summary>Gets the placeholder offset.</summary>
    public int Offset { get; }

    /// <summary>Gets the placeholder style.</summary>
    public PlaceholderStyle Style { get; }
}
