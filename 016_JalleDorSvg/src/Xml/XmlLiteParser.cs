/*
 * Reads SVG markup into a tree of elements with interned names, source offsets, attributes, direct
 * text and interleaved content, recovering from broken markup rather than stopping. Reader walks
 * the string once with a cursor and an explicit stack of frames, one for each open start tag,
 * including tags refused over a limit, so end tags still pair up. Text collects in the top frame
 * and is finalized when that frame pops. Names go through a per-reader NameTable, Decode expands
 * references and line ends, and every problem goes to the shared DiagnosticBag.
 */
namespace JalleDor.Svg.Xml;

/// <summary>Attribute name and value with source offset.</summary>
internal readonly struct XmlAttr
{
    /// <summary>
    /// Offset is the source position of the attribute name; Prefix is set only when a colon falls
    /// strictly inside the name.
    /// </summary>
    public XmlAttr(string? prefix, string name, string value, int offset)
    {
        Prefix = prefix; Name = name; Value = value; Offset = offset;
    }
    public string? Prefix { get; }
    public string Name { get; }
    public string Value { get; }
    public int Offset { get; }
}

[System.Runtime.CompilerServices.Union]
internal readonly struct XmlContentItem : System.Runtime.CompilerServices.IUnion
{
    /// <summary>
    /// Value holds either a text run as a string or a child element, depending on which constructor
    /// built it.
    /// </summary>
    public XmlContentItem(string value) => Value = value;
    public XmlContentItem(XmlElement value) => Value = value;

    public object Value { get; }
}

/// <summary>XML element node.</summary>
internal sealed class XmlElement
{
    /// <summary>
    /// Offset is the position of the element's '&lt;'. Children lists child elements only, Text
    /// joins the element's own text runs but not its descendants', and Content interleaves runs and
    /// children in source order. Text and Content stay null for an element with no direct text.
    /// </summary>
    public XmlElement(string? prefix, string name, XmlAttr[] attributes, int offset)
    {
        Prefix = prefix; Name = name; Attributes = attributes; Offset = offset;
    }

    public string? Prefix { get; }
    public string Name { get; }
    public XmlAttr[] Attributes { get; }
    public int Offset { get; }
    public XmlElement? Parent { get; internal set; }
    public List<XmlElement>? Children { get; internal set; }
    public string? Text { get; internal set; }
    public List<XmlContentItem>? Content { get; internal set; }

    public string? GetAttribute(string name)
    {
        // Only unprefixed attributes match, and among duplicates the first wins. The reference
        // check is a shortcut for names interned by NameTable, and the ordinal comparison still
        // covers names the table declined to intern.
        foreach (var a in Attributes) if (a.Prefix == null && (ReferenceEquals(a.Name, name) || a.Name == name)) return a.Value;
        return null;
    }
}

/// <summary>String interner that deduplicates element and attribute names within the same document.</summary>
internal sealed class NameTable
{
    // Per-process random seed, so colliding names cannot be precomputed.
    private static readonly uint Seed = (uint)(Environment.TickCount * unchecked((int)0x9E3779B1)
        ^ Guid.NewGuid().GetHashCode());
    private sealed class Entry
    {
        public readonly string Value;
        public readonly int Hash;
        public Entry? Next;
        public Entry(string value, int hash, Entry? next) { Value = value; Hash = hash; Next = next; }
    }

    // Longest bucket chain searched before a new name is returned without being interned,
    // which keeps lookups bounded under hash collisions.
    private const int MaxChain = 16;

    /// <summary>
    /// The bucket count stays a power of two, which the hash &amp; (Length - 1) masking relies on;
    /// it starts at 64 and doubles.
    /// </summary>
    private Entry?[] _buckets = new Entry?[64];
    private int _count;

    public string Get(string source, int start, int length)
    {
        // This is FNV-1a over the UTF-16 chars, started from the per-process seed, with a final
        // shift-xor so that high bits also affect the bucket index.
        uint h = Seed ^ 2166136261u;
        for (int i = 0; i < length; i++) h = (h ^ source[start + i]) * 16777619u;
        h ^= h >> 15;
        int hash = unchecked((int)h);
        int index = hash & (_buckets.Length - 1);
        int chain = 0;
        for (var e = _buckets[index]; e != null; e = e.Next)
        {
            if (e.Hash == hash && e.Value.Length == length
                && string.CompareOrdinal(e.Value, 0, source, start, length) == 0)
            {
                return e.Value;
            }
            chain++;
        }

        var value = source.Substring(start, length);
        // When 16 or more entries in the bucket did not match, the new string is returned without
        // being interned, so equal names can come back as distinct instances.
        if (chain >= MaxChain)
        {
            return value;
        }
        _buckets[index] = new Entry(value, hash, _buckets[index]);
        // The table doubles once entries exceed twice the bucket count: with 64 buckets, the 129th
        // new name grows it to 128.
        if (++_count > _buckets.Length * 2)
        {
            Grow();
        }
        return value;
    }

    private void Grow()
    {
        var buckets = new Entry?[_buckets.Length * 2];
        foreach (var head in _buckets)
        {
            for (var e = head; e != null;)
            {
                var next = e.Next;
                // Stored hashes are reused, so no name is hashed again; chain order within a
                // bucket is reversed, which lookups do not depend on.
                int index = e.Hash & (buckets.Length - 1);
                e.Next = buckets[index];
                buckets[index] = e;
                e = next;
            }
        }
        _buckets = buckets;
    }
}

/// <summary>
/// A small, non-validating XML reader for SVG: elements, attributes, text, CDATA, character and
/// the five predefined entity references. Comments and processing instructions are skipped; a
/// DOCTYPE is skipped and its entity definitions are never expanded. Malformed markup is reported
/// to the diagnostic bag and recovered from; only a document with no root element throws.
/// </summary>
internal static class XmlLiteParser
{
    public static XmlElement Parse(string text, SvgParseOptions options, DiagnosticBag diag, SourceLocator locator)
    {
        // A missing root element is the only failure raised as an exception, and it is located at
        // the end of the text.
        var root = new Reader(text, options, diag).Run();
        if (root is null)
        {
            var (line, column) = locator.Locate(text.Length);
            throw new SvgParseException("The document has no root element.", line, column);
        }
        return root;
    }

    /// <summary>An open element; El is null for an element skipped over a limit, whose content is dropped.</summary>
    private sealed class Frame
    {
        public XmlElement? El;
        /// <summary>
        /// QName is the tag name as written, prefix included, and end tags are matched against it.
        /// Run holds text since the last child element, and AllText holds every direct text run.
        /// </summary>
        public string QName = "";
        public List<XmlContentItem>? Items;
        public System.Text.StringBuilder? Run;
        public System.Text.StringBuilder? AllText;
    }

    private sealed class Reader
    {
        private readonly string _s;
        private readonly SvgParseOptions _options;
        private readonly DiagnosticBag _diag;
        private readonly NameTable _names = new();
        // An explicit stack, so deep nesting cannot exhaust the call stack.
        private readonly List<Frame> _stack = new();
        private readonly int _maxDepth;
        private int _pos;
        private int _elements;
        /// <summary>
        /// The depth limit and the element-count limit are each reported once per document, however
        /// many elements they drop.
        /// </summary>
        private bool _depthReported, _countReported;
        private XmlElement? _root;
        /// <summary>
        /// Set whenever the stack empties, so a second top-level element is refused even when _root
        /// is still null.
        /// </summary>
        private bool _rootClosed;

        public Reader(string s, SvgParseOptions options, DiagnosticBag diag)
        {
            _s = s; _options = options; _diag = diag;
            _maxDepth = options.EffectiveMaxDepth;
        }

        public XmlElement? Run()
        {
            // Markup is recognized by prefix: the longer forms that start with '<!' are tested
            // before the bare '<!' case, and end tags before start tags.
            while (_pos < _s.Length)
            {
                if (_s[_pos] != '<') { ReadText(); continue; }
                if (At("<!--")) Skip("-->", "comment");
                else if (At("<![CDATA["))
                {
                    // CDATA content bypasses Decode, so its entities and line ends are kept as
                    // written; an unterminated section takes the rest of the input.
                    int start = _pos + 9;
                    int end = _s.IndexOf("]]>", start, StringComparison.Ordinal);
                    if (end < 0) { Error("Unterminated CDATA section.", _pos); end = _s.Length; }
                    AddText(_s.Substring(start, end - start), _pos);
                    _pos = Math.Min(_s.Length, end + 3);
                }
                else if (At("<!DOCTYPE")) SkipDoctype();
                else if (At("<?")) Skip("?>", "processing instruction");
                else if (At("</")) ReadEndTag();
                else if (At("<!")) { Error("Unknown markup declaration was skipped.", _pos); Skip(">", "declaration"); }
                else if (_pos + 1 < _s.Length && IsNameStart(_s[_pos + 1])) ReadStartTag();
                else { Error("A '<' that starts no markup was read as text.", _pos); AddText("<", _pos); _pos++; }
            }
            // Elements still open at the end are popped, so each still gets its Text and Content.
            if (_stack.Count > 0)
            {
                Error($"The document ended inside <{_stack[_stack.Count - 1].QName}>.", _s.Length);
                while (_stack.Count > 0) Pop();
            }
            return _root;
        }

        private bool At(string token) => string.CompareOrdinal(_s, _pos, token, 0, token.Length) == 0;

        private void Error(string message, int offset) => _diag.Add(SvgDiagnosticCode.InvalidValue, message, offset);

        private void Skip(string terminator, string what)
        {
            // The search starts past the opening "<!" or "<?"; an unterminated construct consumes
            // the rest of the input.
            int end = _s.IndexOf(terminator, _pos + 2, StringComparison.Ordinal);
            if (end < 0) { Error($"Unterminated {what}.", _pos); _pos = _s.Length; return; }
            _pos = end + terminator.Length;
        }

        /// <summary>Skips a DOCTYPE with its internal subset; entity definitions in it are ignored.</summary>
        private void SkipDoctype()
        {
            // Quotes and square-bracket depth are tracked so that a '>' inside a quoted literal or
            // the internal subset does not end the DOCTYPE; an unterminated one runs to the end of
            // the input.
            int start = _pos, depth = 0;
            char quote = '\0';
            for (_pos += 9; _pos < _s.Length; _pos++)
            {
                char c = _s[_pos];
                if (quote != '\0') { if (c == quote) quote = '\0'; }
                else if (c is '"' or '\'') quote = c;
                else if (c == '[') depth++;
                else if (c == ']') depth--;
                else if (c == '>' && depth <= 0) { _pos++; break; }
            }
            // Entity definitions only raise this diagnostic; later references to them end up as
            // undefined entities in Decode.
            if (_s.IndexOf("<!ENTITY", start, _pos - start, StringComparison.Ordinal) >= 0)
            {
                _diag.Add(SvgDiagnosticCode.DoctypeIgnored, "The DOCTYPE's entity definitions were ignored.", start);
            }
        }

        private void ReadText()
        {
            int start = _pos;
            int end = _s.IndexOf('<', _pos);
            if (end < 0) end = _s.Length;
            _pos = end;
            AddText(Decode(start, end, attribute: false), start);
        }

        private void AddText(string text, int offset)
        {
            if (text.Length == 0) return;
            // Text before or after the root is dropped, whitespace silently and anything else with
            // an error.
            if (_stack.Count == 0)
            {
                if (!string.IsNullOrWhiteSpace(text)) Error("Text outside the root element was ignored.", offset);
                return;
            }
            var f = _stack[_stack.Count - 1];
            if (f.El is null) return;
            (f.Run ??= new System.Text.StringBuilder()).Append(text);
            (f.AllText ??= new System.Text.StringBuilder()).Append(text);
        }

        /// <summary>Moves the pending text run into the frame's content list.</summary>
        private static void FlushRun(Frame f)
        {
            // An empty or missing run adds nothing, so Items never holds empty strings.
            if (f.Run is not { Length: > 0 }) return;
            (f.Items ??= new List<XmlContentItem>()).Add(new XmlContentItem(f.Run.ToString()));
            f.Run.Clear();
        }

        private void ReadStartTag()
        {
            int tagStart = _pos++;
            int nameStart = _pos;
            while (_pos < _s.Length && IsNameChar(_s[_pos])) _pos++;
            // The raw name is kept for end-tag matching and messages, while the prefix and local
            // name are interned.
            string qname = _s.Substring(nameStart, _pos - nameStart);
            var (prefix, name) = SplitName(nameStart, _pos - nameStart);

            var attrs = new List<XmlAttr>();
            bool selfClosing = false, limitReported = false;
            while (true)
            {
                SkipWhitespace();
                // A tag cut off by the end of the input still opens its element with the
                // attributes read so far.
                if (_pos >= _s.Length) { Error($"The document ended inside the <{qname}> tag.", tagStart); break; }
                char c = _s[_pos];
                if (c == '>') { _pos++; break; }
                if (c == '/' && _pos + 1 < _s.Length && _s[_pos + 1] == '>') { _pos += 2; selfClosing = true; break; }
                if (!IsNameStart(c))
                {
                    Error($"Unexpected '{c}' in the <{qname}> tag.", _pos);
                    // A '<' starts the next markup, so the broken tag ends before it.
                    if (c == '<') break;
                    _pos++;
                    continue;
                }
                int attrStart = _pos;
                while (_pos < _s.Length && IsNameChar(_s[_pos])) _pos++;
                int attrLen = _pos - attrStart;
                SkipWhitespace();
                string value = "";
                // An attribute without '=' is still kept, with an empty value.
                if (_pos < _s.Length && _s[_pos] == '=')
                {
                    _pos++;
                    SkipWhitespace();
                    value = ReadAttributeValue();
                }
                else
                {
                    Error($"Attribute '{_s.Substring(attrStart, attrLen)}' has no value.", attrStart);
                }
                // Attributes over the limit are still read so the cursor moves past them, but they
                // are dropped; duplicates under the limit are all kept.
                if (attrs.Count >= _options.MaxAttributesPerElement)
                {
                    if (!limitReported)
                    {
                        _diag.Add(SvgDiagnosticCode.LimitExceeded, "Attributes beyond the per-element limit were dropped.", attrStart);
                        limitReported = true;
                    }
                    continue;
                }
                var (ap, an) = SplitName(attrStart, attrLen);
                attrs.Add(new XmlAttr(ap, an, value, attrStart));
            }

            OpenElement(qname, prefix, name, attrs.ToArray(), tagStart);
            // A self-closing tag opens its element and closes it at once, so it gets the same
            // limit checks and parent links as any other.
            if (selfClosing) Pop();
        }

        private string ReadAttributeValue()
        {
            if (_pos >= _s.Length) return "";
            char quote = _s[_pos];
            int start;
            if (quote is '"' or '\'')
            {
                start = ++_pos;
                // The value ends at the next matching quote; an unterminated value takes the rest
                // of the input.
                int end = _s.IndexOf(quote, start);
                if (end < 0) { Error("Unterminated attribute value.", start - 1); end = _s.Length; }
                _pos = Math.Min(_s.Length, end + 1);
                return Decode(start, end, attribute: true);
            }
            Error("Attribute value is not quoted.", _pos);
            start = _pos;
            // An unquoted value ends at any whitespace char, a '>' or a "/>", and is still decoded
            // and kept.
            while (_pos < _s.Length && !char.IsWhiteSpace(_s[_pos]) && _s[_pos] != '>'
                && !(_s[_pos] == '/' && _pos + 1 < _s.Length && _s[_pos + 1] == '>')) _pos++;
            return Decode(start, _pos, attribute: true);
        }

        private void OpenElement(string qname, string? prefix, string name, XmlAttr[] attrs, int offset)
        {
            // A frame is pushed on every path, even when the element is refused, so its end tag
            // still finds a match and its content is discarded with it.
            var frame = new Frame { QName = qname };
            var parent = _stack.Count > 0 ? _stack[_stack.Count - 1] : null;
            if (parent is null && (_root is not null || _rootClosed))
            {
                Error($"Element <{qname}> after the root element was ignored.", offset);
            }
            else if (parent is not null && parent.El is null)
            {
                // Inside a skipped element: skipped with it.
            }
            else if (_stack.Count >= _maxDepth)
            {
                if (!_depthReported) _diag.Add(SvgDiagnosticCode.LimitExceeded, "Elements nested beyond the depth limit were dropped.", offset);
                _depthReported = true;
            }
            else if (_elements >= _options.MaxElements)
            {
                if (!_countReported) _diag.Add(SvgDiagnosticCode.LimitExceeded, "Elements beyond the element limit were dropped.", offset);
                _countReported = true;
            }
            else
            {
                _elements++;
                var el = new XmlElement(prefix, name, attrs, offset);
                frame.El = el;
                if (parent is null)
                {
                    _root = el;
                }
                else
                {
                    el.Parent = parent.El;
                    (parent.El!.Children ??= new List<XmlElement>()).Add(el);
                    // The pending text run is flushed before the child is added, so Items keeps
                    // text and child elements in source order.
                    FlushRun(parent);
                    (parent.Items ??= new List<XmlContentItem>()).Add(new XmlContentItem(el));
                }
            }
            _stack.Add(frame);
        }

        private void ReadEndTag()
        {
            int tagStart = _pos;
            _pos += 2;
            int nameStart = _pos;
            while (_pos < _s.Length && IsNameChar(_s[_pos])) _pos++;
            string qname = _s.Substring(nameStart, _pos - nameStart);
            SkipWhitespace();
            // A missing '>' is reported, but the end tag still takes effect.
            if (_pos < _s.Length && _s[_pos] == '>') _pos++;
            else Error($"The </{qname}> tag is not closed by '>'.", tagStart);

            int match = _stack.Count - 1;
            while (match >= 0 && _stack[match].QName != qname) match--;
            if (match < 0)
            {
                Error($"The end tag </{qname}> matches no open element and was ignored.", tagStart);
                return;
            }
            // Elements left open inside the matched one are closed with it.
            if (match != _stack.Count - 1)
            {
                Error($"<{_stack[_stack.Count - 1].QName}> was not closed before </{qname}>.", tagStart);
            }
            while (_stack.Count > match) Pop();
        }

        private void Pop()
        {
            var f = _stack[_stack.Count - 1];
            _stack.RemoveAt(_stack.Count - 1);
            if (_stack.Count == 0) _rootClosed = true;
            if (f.El is null || f.AllText is null) return;
            FlushRun(f);
            f.El.Text = f.AllText.ToString();
            // Mixed content is kept only where there is text, as in <text>; other elements list
            // their children alone.
            f.El.Content = f.Items;
        }

        private void SkipWhitespace()
        {
            while (_pos < _s.Length && _s[_pos] is ' ' or '\t' or '\r' or '\n') _pos++;
        }

        private (string? Prefix, string Name) SplitName(int start, int length)
        {
            int colon = _s.IndexOf(':', start, length);
            // A colon that comes first or last leaves the whole name unprefixed. Otherwise the
            // first colon splits it, so "a:b:c" gives prefix "a" and name "b:c".
            if (colon <= start || colon == start + length - 1) return (null, _names.Get(_s, start, length));
            return (_names.Get(_s, start, colon - start), _names.Get(_s, colon + 1, start + length - colon - 1));
        }

        /// <summary>
        /// Any char at or above 0x80 counts as a name character, with no further check.
        /// </summary>
        private static bool IsNameStart(char c) => char.IsLetter(c) || c is '_' or ':' || c >= 0x80;

        private static bool IsNameChar(char c) => char.IsLetterOrDigit(c) || c is '_' or ':' or '-' or '.' || c >= 0x80;

        /// <summary>
        /// Expands entity and character references and normalizes line ends: CR LF and CR become
        /// LF in text; in attribute values every tab, CR and LF becomes a space (CR LF one space).
        /// </summary>
        private string Decode(int start, int end, bool attribute)
        {
            var span = _s.AsSpan(start, end - start);
            // The fast path returns the slice unchanged when there is nothing to expand or
            // normalize: no '&' or CR, and for attributes no LF or tab either.
            if (span.IndexOfAny('&', '\r', attribute ? '\n' : '\r') < 0 && (!attribute || span.IndexOf('\t') < 0))
            {
                return span.ToString();
            }
            var sb = new System.Text.StringBuilder(span.Length);
            for (int i = 0; i < span.Length; i++)
            {
                char c = span[i];
                if (c == '\r')
                {
                    if (i + 1 < span.Length && span[i + 1] == '\n') i++;
                    sb.Append(attribute ? ' ' : '\n');
                }
                else if (attribute && c is '\n' or '\t') sb.Append(' ');
                else if (c != '&') sb.Append(c);
                else
                {
                    // The ';' must come two to 32 chars after the '&', so a name has between one
                    // and 31 chars; "&;", a missing ';' or a longer run leaves a literal '&'.
                    int semi = span.Slice(i).IndexOf(';');
                    if (semi < 2 || semi > 32)
                    {
                        Error("A '&' that starts no reference was read as text.", start + i);
                        sb.Append('&');
                        continue;
                    }
                    var name = span.Slice(i + 1, semi - 1);
                    // Moving i onto the ';' lets the loop's increment step past the whole
                    // reference.
                    i += semi;
                    switch (name)
                    {
                        case "lt": sb.Append('<'); break;
                        case "gt": sb.Append('>'); break;
                        case "amp": sb.Append('&'); break;
                        case "quot": sb.Append('"'); break;
                        case "apos": sb.Append('\''); break;
                        default:
                            // Unresolved references are dropped from the output, with an
                            // InvalidValue error for a bad character reference and UndefinedEntity
                            // for any other name.
                            if (name[0] == '#' && TryCharRef(name.Slice(1), out var rune)) sb.Append(rune.ToString());
                            else if (name[0] == '#') Error($"Invalid character reference '&{name};'.", start + i - semi);
                            else _diag.Add(SvgDiagnosticCode.UndefinedEntity, $"Undefined entity '&{name};' was dropped.", start + i - semi);
                            break;
                    }
                }
            }
            return sb.ToString();
        }

        private static bool TryCharRef(ReadOnlySpan<char> digits, out System.Text.Rune rune)
        {
            rune = default;
            // Only a lowercase 'x' marks hexadecimal. NumberStyles.None and AllowHexSpecifier
            // admit no sign or whitespace, code point 0 is refused, and Rune.TryCreate refuses
            // surrogates and values above the Unicode range.
            bool hex = digits.Length > 0 && digits[0] is 'x';
            if (hex) digits = digits.Slice(1);
            return int.TryParse(digits, hex ? System.Globalization.NumberStyles.AllowHexSpecifier : System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int cp)
                && cp != 0 && System.Text.Rune.TryCreate(cp, out rune);
        }
    }
}

/// <summary>Turns encoded XML bytes into text: a byte order mark wins, then the encoding named in
/// the XML declaration, then UTF-8. Invalid sequences decode as U+FFFD.</summary>
internal static class XmlEncoding
{
    public static string Decode(ReadOnlySpan<byte> data)
    {
        if (data.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) return System.Text.Encoding.UTF8.GetString(data.Slice(3));
        // This four-byte mark begins with the two-byte mark tested next, so it has to be checked
        // first, or its data would decode as UTF-16.
        if (data.StartsWith(new byte[] { 0xFF, 0xFE, 0, 0 })) return System.Text.Encoding.UTF32.GetString(data.Slice(4));
        if (data.StartsWith(new byte[] { 0xFF, 0xFE })) return System.Text.Encoding.Unicode.GetString(data.Slice(2));
        if (data.StartsWith(new byte[] { 0xFE, 0xFF })) return System.Text.Encoding.BigEndianUnicode.GetString(data.Slice(2));
        // Without a mark, UTF-16 shows as a zero byte beside the '<' of the first markup.
        if (data.StartsWith(new byte[] { 0x3C, 0 })) return System.Text.Encoding.Unicode.GetString(data);
        if (data.StartsWith(new byte[] { 0, 0x3C })) return System.Text.Encoding.BigEndianUnicode.GetString(data);

        // The declaration is ASCII, so it is read before the encoding is known.
        if (data.StartsWith("<?xml"u8))
        {
            int end = data.IndexOf("?>"u8);
            // The declaration text ends at "?>", or is cut to its first 200 bytes when there is
            // none.
            var decl = System.Text.Encoding.ASCII.GetString(end > 0 ? data.Slice(0, end) : data.Slice(0, Math.Min(data.Length, 200)));
            var m = System.Text.RegularExpressions.Regex.Match(decl, @"encoding\s*=\s*[""']([A-Za-z0-9._-]+)[""']");
            if (m.Success)
            {
                var encoding = m.Groups[1].Value.ToLowerInvariant() switch
                {
                    "iso-8859-1" or "latin1" or "latin-1" or "windows-1252" or "cp1252" => System.Text.Encoding.Latin1,
                    "us-ascii" or "ascii" => System.Text.Encoding.ASCII,
                    "utf-16" or "utf-16le" => System.Text.Encoding.Unicode,
                    _ => System.Text.Encoding.UTF8,
                };
                // The whole input, declaration included, is decoded with the named encoding; a
                // name outside the list falls back to UTF-8.
                return encoding.GetString(data);
            }
        }
        return System.Text.Encoding.UTF8.GetString(data);
    }
}
