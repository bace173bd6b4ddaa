/*
 * Encodes one JSON document as UTF-8 into an IBufferWriter<byte>, reserving space with GetSpan and
 * committing each piece with Advance. Each public write first runs BeforeName or BeforeValue,
 * which check the grammar against the container stack and insert commas, so callers write no
 * separators themselves. Containers are tracked as object-or-array flags: bit depth-1 of _bits for
 * the first 64 levels, a lazily allocated bool array beyond that. UTF-16 strings are transcoded
 * and escaped in one pass, UTF-8 strings are copied with only quote, backslash and control bytes
 * escaped, and Reset lets one writer emit successive documents.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Globalization;

namespace JalleDor.Diagnostics.Json;

/// <summary>
/// A forward-only JSON encoder that writes UTF-8 straight into a buffer writer.
/// The nesting state is kept in a bit-stack, with an array for deep documents.
/// </summary>
public sealed class JsonWriter
{
    /// <summary>
    /// Push refuses to open a container once 1000 are open; this also sizes the overflow array.
    /// </summary>
    private const int MaxDepth = 1000;

    private readonly IBufferWriter<byte> _out;

    private int _depth;
    /// <summary>
    /// Bit n is 1 when the container at depth n+1 is an object and 0 for an array; only the low 64
    /// bits are used.
    /// </summary>
    private ulong _bits;
    /// <summary>
    /// Holds the same flag for depths beyond 64, indexed by depth-1; null until a 65th level is
    /// opened.
    /// </summary>
    private bool[]? _deep;
    /// <summary>
    /// True when the next element in the current container must be preceded by a comma; Push clears
    /// it, while values and Pop set it.
    /// </summary>
    private bool _needComma;
    /// <summary>
    /// Set after a property name and its colon, cleared by the value that follows; a second name or
    /// an end-object while it is set throws.
    /// </summary>
    private bool _afterName;
    /// <summary>
    /// Set by the first top-level value, so a second value at depth zero throws.
    /// </summary>
    private bool _rootDone;

    public JsonWriter(IBufferWriter<byte> output)
    {
        _out = output ?? throw new ArgumentNullException(nameof(output));
    }

    /// <summary>Current nesting depth.</summary>
    public int Depth => _depth;

    /// <summary>True once a complete top-level value has been written.</summary>
    public bool IsComplete => _rootDone && _depth == 0;

    /// <summary>
    /// Reads the innermost container's flag; at depth 3, for example, it tests bit 2 of _bits.
    /// False at depth zero.
    /// </summary>
    private bool InObject => _depth > 0 && (_depth <= 64
        ? (_bits & (1UL << (_depth - 1))) != 0
        : _deep![_depth - 1]);

    /// <summary>Clears all state so the writer can emit a new document.</summary>
    public void Reset()
    {
        // _deep is left as is, because Push writes each slot before InObject can read it.
        _depth = 0;
        _bits = 0;
        _needComma = false;
        _afterName = false;
        _rootDone = false;
    }

    public void WriteStartObject()
    {
        // BeforeValue runs before Push so the comma and the pending property name belong to the
        // parent container, not the new one.
        BeforeValue();
        Push(isObject: true);
        WriteByte((byte)'{');
    }

    public void WriteStartArray()
    {
        BeforeValue();
        Push(isObject: false);
        WriteByte((byte)'[');
    }

    public void WriteStartObject(string propertyName)
    {
        WritePropertyName(propertyName);
        WriteStartObject();
    }

    public void WriteStartArray(string propertyName)
    {
        WritePropertyName(propertyName);
        WriteStartArray();
    }

    public void WriteEndObject()
    {
        // Ending an object right after a name would leave that name without a value, so this case
        // throws just as a missing object does.
        if (_depth == 0 || !InObject || _afterName)
            throw new InvalidOperationException("No object to end.");
        Pop();
        WriteByte((byte)'}');
    }

    public void WriteEndArray()
    {
        // Inside an object, or at depth zero, there is no array to close.
        if (_depth == 0 || InObject)
            throw new InvalidOperationException("No array to end.");
        Pop();
        WriteByte((byte)']');
    }

    public void WritePropertyName(string name) => WritePropertyName(name.AsSpan());

    public void WritePropertyName(ReadOnlySpan<char> name)
    {
        BeforeName();
        WriteQuoted(name);
        WriteByte((byte)':');
        _afterName = true;
    }

    public void WritePropertyName(ReadOnlySpan<byte> utf8Name)
    {
        BeforeName();
        WriteQuotedUtf8(utf8Name);
        WriteByte((byte)':');
        _afterName = true;
    }

    public void WriteString(string? value)
    {
        // A null string is written as the JSON literal null, not as an empty string.
        if (value is null) { WriteNull(); return; }
        BeforeValue();
        WriteQuoted(value.AsSpan());
    }

    public void WriteString(ReadOnlySpan<char> value)
    {
        BeforeValue();
        WriteQuoted(value);
    }

    public void WriteStringUtf8(ReadOnlySpan<byte> utf8Value)
    {
        BeforeValue();
        WriteQuotedUtf8(utf8Value);
    }

    public void WriteNumber(long value)
    {
        BeforeValue();
        // Twenty bytes fit the longest long text, -9223372036854775808.
        var span = _out.GetSpan(20);
        if (!Utf8Formatter.TryFormat(value, span, out var written))
            throw new InvalidOperationException();
        _out.Advance(written);
    }

    public void WriteNumber(int value) => WriteNumber((long)value);

    public void WriteNumber(double value)
    {
        // The check comes before BeforeValue, so a rejected number leaves both the writer state
        // and the output untouched.
        if (double.IsNaN(value) || double.IsInfinity(value))
            throw new ArgumentException("NaN and Infinity cannot be represented in JSON.", nameof(value));

        BeforeValue();
        WriteDoubleText(value);
    }

    public void WriteBoolean(bool value)
    {
        BeforeValue();
        WriteRaw(value ? "true"u8 : "false"u8);
    }

    public void WriteNull()
    {
        BeforeValue();
        WriteRaw("null"u8);
    }

    public void WriteRawValue(ReadOnlySpan<byte> utf8Json)
    {
        // The bytes are copied without validation and counted as exactly one value for comma and
        // root tracking.
        BeforeValue();
        WriteRaw(utf8Json);
    }

    internal void WriteNumberRaw(string text)
    {
        BeforeValue();
        // Each char is narrowed to one byte, so the output matches the text only for ASCII
        // characters; the text is not checked as a number.
        var span = _out.GetSpan(text.Length);
        for (int i = 0; i < text.Length; i++)
            span[i] = (byte)text[i];
        _out.Advance(text.Length);
    }

    // --- Conveniences used on hot paths. ---------------------------------

    public void WriteString(string name, string? value)
    {
        WritePropertyName(name);
        WriteString(value);
    }

    public void WriteNumber(string name, long value)
    {
        WritePropertyName(name);
        WriteNumber(value);
    }

    public void WriteNumber(string name, double value)
    {
        WritePropertyName(name);
        WriteNumber(value);
    }

    public void WriteBoolean(string name, bool value)
    {
        WritePropertyName(name);
        WriteBoolean(value);
    }

    public void WriteNull(string name)
    {
        WritePropertyName(name);
        WriteNull();
    }

    private void BeforeName()
    {
        // Names are allowed only directly inside an object and not right after another name; the
        // comma for the previous member is written here, while _needComma itself is set by the
        // value.
        if (!InObject || _afterName)
            throw new InvalidOperationException("A property name can only be written inside an object, before a value.");
        if (_needComma) WriteByte((byte)',');
    }

    private void BeforeValue()
    {
        // At the root no comma is written; the flag is set even when the value opens a container,
        // so IsComplete then waits for the depth to return to zero.
        if (_depth == 0)
        {
            if (_rootDone)
                throw new InvalidOperationException("A JSON document can only contain one top-level value.");
            _rootDone = true;
            return;
        }
        // In an object the comma was already written by BeforeName, so this step only consumes the
        // name and marks the next member as needing a comma.
        if (InObject)
        {
            if (!_afterName)
                throw new InvalidOperationException("A value inside an object must follow a property name.");
            _afterName = false;
            _needComma = true;
            return;
        }
        // Array elements write their own comma: for [1,2] the second WriteNumber finds _needComma
        // true and writes ',' first.
        if (_needComma) WriteByte((byte)',');
        _needComma = true;
    }

    private void Push(bool isObject)
    {
        // The depth before the push is checked, so at most 1000 levels can be open.
        if (_depth >= MaxDepth)
            throw new InvalidOperationException("Maximum depth exceeded.");

        if (_depth < 64)
        {
            if (isObject) _bits |= 1UL << _depth;
            else _bits &= ~(1UL << _depth);
        }
        else
        {
            // Allocated once at full MaxDepth size, so no later depth needs a resize.
            _deep ??= new bool[MaxDepth];
            _deep[_depth] = isObject;
        }
        _depth++;
        // A new container has no elements yet, so its first entry gets no comma.
        _needComma = false;
    }

    private void Pop()
    {
        _depth--;
        // The closed container is itself a finished value in its parent, so its next sibling needs
        // a comma.
        _needComma = true;
    }

    // --- Output helpers. --------------------------------------------------

    private void WriteByte(byte b)
    {
        _out.GetSpan(1)[0] = b;
        _out.Advance(1);
    }

    private void WriteRaw(ReadOnlySpan<byte> bytes)
    {
        var span = _out.GetSpan(bytes.Length);
        bytes.CopyTo(span);
        _out.Advance(bytes.Length);
    }

    private void WriteDoubleText(double value)
    {
        // The invariant culture keeps '.' as the decimal separator whatever the current culture
        // is; if the text does not fit the 32 bytes requested, the call throws.
        var span = _out.GetSpan(32);
        if (!value.TryFormat(span, out var written, provider: CultureInfo.InvariantCulture))
            throw new InvalidOperationException();
        _out.Advance(written);
    }

    // --- String escaping (RFC 8259). -------------------------------------

    private static readonly byte[] s_hex = "0123456789ABCDEF"u8.ToArray();

    private static int EscapeShort(int c) => c switch
    {
        '"' => '"', '\\' => '\\', '\n' => 'n', '\r' => 'r',
        '\t' => 't', '\b' => 'b', '\f' => 'f', _ => 0
    };

    private static int WriteU(Span<byte> dest, int c)
    {
        dest[0] = (byte)'\\';
        dest[1] = (byte)'u';
        dest[2] = s_hex[(c >> 12) & 0xf];
        dest[3] = s_hex[(c >> 8) & 0xf];
        dest[4] = s_hex[(c >> 4) & 0xf];
        dest[5] = s_hex[c & 0xf];
        return 6;
    }

    private void WriteQuoted(ReadOnlySpan<char> s)
    {
        WriteByte((byte)'"');
        int i = 0;
        while (i < s.Length)
        {
            // Input is processed in chunks of up to 256 chars so each GetSpan request stays
            // bounded.
            int lim = Math.Min(s.Length, i + 256);
            // never split a surrogate pair across the chunk bound
            if (lim < s.Length && char.IsHighSurrogate(s[lim - 1])) lim++;
            var dest = _out.GetSpan((lim - i) * 6);
            int d = 0;
            while (i < lim)
            {
                char c = s[i];
                if (c < 0x80)
                {
                    if (c >= 0x20 && c != '"' && c != '\\') { dest[d++] = (byte)c; i++; continue; }
                    int se = EscapeShort(c);
                    if (se != 0) { dest[d++] = (byte)'\\'; dest[d++] = (byte)se; }
                    else d += WriteU(dest.Slice(d), c);
                    i++;
                    continue;
                }
                // Two-byte UTF-8 form: U+00E9 gives 0xC3 0xA9.
                if (c < 0x800)
                {
                    dest[d++] = (byte)(0xC0 | (c >> 6));
                    dest[d++] = (byte)(0x80 | (c & 0x3F));
                    i++;
                    continue;
                }
                if (char.IsSurrogate(c))
                {
                    if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                    {
                        int cp = char.ConvertToUtf32(c, s[i + 1]);
                        dest[d++] = (byte)(0xF0 | (cp >> 18));
                        dest[d++] = (byte)(0x80 | ((cp >> 12) & 0x3F));
                        dest[d++] = (byte)(0x80 | ((cp >> 6) & 0x3F));
                        dest[d++] = (byte)(0x80 | (cp & 0x3F));
                        i += 2;
                    }
                    else
                    {
                        d += WriteU(dest.Slice(d), c); // unpaired surrogate
                        i++;
                    }
                }
                else
                {
                    // Remaining BMP characters take three bytes; U+20AC gives E2 82 AC.
                    dest[d++] = (byte)(0xE0 | (c >> 12));
                    dest[d++] = (byte)(0x80 | ((c >> 6) & 0x3F));
                    dest[d++] = (byte)(0x80 | (c & 0x3F));
                    i++;
                }
            }
            // Only the bytes actually produced are committed, not the whole reserved span.
            _out.Advance(d);
        }
        WriteByte((byte)'"');
    }

    private void WriteQuotedUtf8(ReadOnlySpan<byte> s)
    {
        WriteByte((byte)'"');
        int i = 0;
        while (i < s.Length)
        {
            // Copy verbatim runs; well-formed UTF-8 needs no transformation.
            int start = i;
            while (i < s.Length && s[i] >= 0x20 && s[i] != '"' && s[i] != '\\') i++;
            // Bytes at or above 0x80 pass through unchanged, so multibyte sequences are copied as
            // given, neither re-encoded nor checked.
            if (i > start) WriteRaw(s.Slice(start, i - start));
            if (i >= s.Length) break;

            byte b = s[i++];
            var span = _out.GetSpan(6);
            int se = EscapeShort(b);
            if (se != 0)
            {
                span[0] = (byte)'\\';
                span[1] = (byte)se;
                _out.Advance(2);
            }
            else
            {
                // WriteU returns 6, the number of bytes it wrote.
                _out.Advance(WriteU(span, b));
            }
        }
        WriteByte((byte)'"');
    }
}
