/*
 * Tokenizes UTF-8 JSON in one forward pass over a borrowed span, checking syntax as it goes. The
 * state is a byte cursor, the current token's kind and content range, and a stack of open
 * containers, capped by the depth in the options. That stack is kept as bits for the first 64
 * levels and in a bool array beyond them. The accessors decode the content range: strings go
 * through Unescape when escapes were seen, and numbers go through the integer or double parsers.
 */
using System;
using System.Globalization;
using System.Text;

namespace JalleDor.Diagnostics.Json;

/// <summary>A forward-only, validating reader over UTF-8 JSON.</summary>
public ref partial struct JsonReader {
  private readonly ReadOnlySpan<byte> _buf;
  private readonly int _maxDepth;
  private int _pos;
  private int _depth;
  // Container kinds of the first 64 levels, one bit each (set for objects).
  private ulong _bits;
  // Container kinds of deeper levels.
  private bool[]? _deep;
  private JsonTokenType _token;
  private int _tokenStart;
  /// <summary>
  /// Offset and length of the current token's contents within _buf. For strings and property names
  /// they exclude the quotes.
  /// </summary>
  private int _valueStart;
  private int _valueLength;
  private bool _escaped;
  private bool _done;

  public JsonReader(ReadOnlySpan<byte> utf8Json, JsonReaderOptions options = default) {
    this._buf = utf8Json;
    this._maxDepth = options.MaxDepth;
    this._pos = 0;
    this._depth = 0;
    this._bits = 0;
    this._deep = null;
    this._token = JsonTokenType.None;
    this._tokenStart = 0;
    this._valueStart = 0;
    this._valueLength = 0;
    this._escaped = false;
    this._done = false;
  }

  public JsonReader(ReadOnlyMemory<byte> utf8Json, JsonReaderOptions options = default)
      : this(utf8Json.Span, options) { }

  public readonly JsonTokenType TokenType => this._token;
  public readonly int Depth => this._depth;
  public readonly int TokenStartIndex => this._tokenStart;
  public readonly int BytesConsumed => this._pos;

  /// <summary>Whether the current string or property name contains escape sequences.</summary>
  public readonly bool ValueIsEscaped => this._escaped;

  /// <summary>
  /// Whether the innermost open container is an object. Example: after reading {"a":[ the depth is
  /// 2, bit 0 is set and bit 1 is clear, so the result is false.
  /// </summary>
  private readonly bool InObject =>
      this._depth > 64 ? this._deep![this._depth - 1] : (this._bits & (1UL << (this._depth - 1))) != 0;

  /// <summary>Skips the current value, including all children of a container.</summary>
  public void Skip() {
    // From a property name, step to its value first, so the check below sees the value's own
    // token; a scalar needs nothing more.
    if (this._token == JsonTokenType.PropertyName) this.Read();
    if (this._token is JsonTokenType.StartObject or JsonTokenType.StartArray) {
      // This is the depth of the level that holds the container. The loop ends only at an end
      // token that brings the depth back to it, so end tokens of nested containers do not stop it.
      int depth = this._depth - 1;
      do {
        this.Read();
      } while (this._depth > depth || this._token is not (JsonTokenType.EndObject or JsonTokenType.EndArray));
    }
  }

  private void SkipWhitespace() {
    ReadOnlySpan<byte> buf = this._buf;
    int i = this._pos;
    for (; i < buf.Length; i++) {
      byte c = buf[i];
      if (c != ' ' && c != '\n' && c != '\r' && c != '\t') break;
    }
    this._pos = i;
  }

  private void ReadStringBody() {
    ReadOnlySpan<byte> buf = this._buf;
    int i = this._pos + 1;
    bool escaped = false;
    while (true) {
      if (i >= buf.Length) throw Error("Unterminated string", i);
      byte c = buf[i];
      if (c == '"') break;
      if (c == '\\') {
        escaped = true;
        if (i + 1 >= buf.Length) throw Error("Unterminated string", i + 1);
        switch (buf[i + 1]) {
          case (byte)'"':
          case (byte)'/':
          case (byte)'\\':
          case (byte)'b':
          case (byte)'f':
          case (byte)'n':
          case (byte)'r':
          case (byte)'t':
            i += 2;
            continue;
          case (byte)'u':
            for (int k = 2; k < 6; k++) {
              if (i + k >= buf.Length) throw Error("Unterminated \\u escape", i + k);
              if (HexValue(buf[i + k]) < 0) throw Error("Invalid hex digit in \\u escape", i + k);
            }
            i += 6;
            continue;
          default:
            throw Error("Invalid escape sequence", i + 1);
        }
      }
      // Raw bytes below 0x20 are rejected; such characters may appear only as escapes.
      if (c < 0x20) throw Error("Control character in string must be escaped", i);
      if (c < 0x80) {
        i++;
      } else {
        // A byte of 0x80 or above starts a multi-byte sequence. A returned length of zero is
        // treated as invalid; otherwise the whole sequence is skipped.
        int length = Utf8Util.ValidateSequence(buf, i);
        if (length == 0) throw Error("Invalid UTF-8 in string", i);
        i += length;
      }
    }
    this._valueStart = this._pos + 1;
    this._valueLength = i - this._valueStart;
    this._escaped = escaped;
    // The contents run from after the opening quote to before the closing one, and the cursor
    // moves past the closing quote. Example: for "ab" at offset 10, the value starts at 11 with
    // length 2 and _pos becomes 14.
    this._pos = i + 1;
  }

  /// <summary>
  /// Compares byte by byte. The error offset is the first byte that differs, or the first one past
  /// the end of input.
  /// </summary>
  private void ReadLiteral(ReadOnlySpan<byte> literal, JsonTokenType token) {
    ReadOnlySpan<byte> buf = this._buf;
    for (int k = 0; k < literal.Length; k++) {
      int i = this._pos + k;
      if (i >= buf.Length) throw Error("Unexpected end of input in literal", i);
      if (buf[i] != literal[k]) throw Error("Invalid literal", i);
    }
    this._valueStart = this._pos;
    this._valueLength = literal.Length;
    this._pos += literal.Length;
    this._token = token;
  }

  private void ReadNumber() {
    ReadOnlySpan<byte> buf = this._buf;
    int i = this._pos;
    if (buf[i] == '-') i++;
    if (i >= buf.Length || !IsDigit(buf[i])) throw Error("Invalid number: expected a digit", i);
    // A leading zero must stand alone: 0 and 0.5 pass, but 01 is rejected.
    if (buf[i] == '0') {
      i++;
      if (i < buf.Length && IsDigit(buf[i])) throw Error("Invalid number: leading zero", i);
    } else {
      while (i < buf.Length && IsDigit(buf[i])) i++;
    }

    if (i < buf.Length && buf[i] == '.') {
      i++;
      if (i >= buf.Length || !IsDigit(buf[i])) throw Error("Invalid number: expected a digit after '.'", i);
      while (i < buf.Length && IsDigit(buf[i])) i++;
    }

    // The exponent takes an optional sign and then at least one digit, so 1e and 1e+ fail while
    // 1E-7 passes.
    if (i < buf.Length && (buf[i] == 'e' || buf[i] == 'E')) {
      i++;
      if (i < buf.Length && (buf[i] == '+' || buf[i] == '-')) i++;
      if (i >= buf.Length || !IsDigit(buf[i])) throw Error("Invalid number: expected a digit in exponent", i);
      while (i < buf.Length && IsDigit(buf[i])) i++;
    }

    // A number must not run straight into a sign, a point or a letter.
    if (i < buf.Length) {
      byte c = buf[i];
      // OR-ing with 0x20 folds ASCII upper case to lower case, so one range test catches every
      // letter. Example: 12x, 1.2.3 and 1-2 all fail at the byte after the valid prefix.
      int lower = c | 0x20;
      if (c == '.' || c == '+' || c == '-' || (lower >= 'a' && lower <= 'z'))
        throw Error("Invalid number", i);
    }

    this._valueStart = this._pos;
    this._valueLength = i - this._pos;
    this._pos = i;
    this._token = JsonTokenType.Number;
  }

  private void Push(bool isObject) {
    // The depth check comes before any push, so at most MaxDepth containers are ever open.
    if (this._depth >= this._maxDepth)
      throw Error($"Maximum nesting depth {this._maxDepth} exceeded", this._pos);
    // Levels below 64 record their kind in bit number depth of _bits. Deeper levels use _deep,
    // sized to MaxDepth and allocated only when a 65th level is pushed.
    if (this._depth < 64) {
      if (isObject) this._bits |= 1UL << this._depth;
      else this._bits &= ~(1UL << this._depth);
    } else {
      this._deep ??= new bool[this._maxDepth];
      this._deep[this._depth] = isObject;
    }
    this._depth++;
  }

  private void EndContainer(bool isObject) {
    this._tokenStart = this._pos;
    this._valueStart = this._pos;
    this._valueLength = 1;
    this._pos++;
    this._depth--;
    this._token = isObject ? JsonTokenType.EndObject : JsonTokenType.EndArray;
  }

  private static bool IsDigit(byte c) => c is >= (byte)'0' and <= (byte)'9';

  internal static int HexValue(byte c) {
    if (c >= '0' && c <= '9') return c - '0';
    int lower = c | 0x20;
    if (lower >= 'a' && lower <= 'f') return lower - 'a' + 10;
    return -1;
  }

  /// <summary>Decodes validated string content with escapes into <paramref name="dest"/>; returns the chars written.</summary>
  internal static int Unescape(ReadOnlySpan<byte> raw, Span<char> dest) {
    int written = 0;
    int i = 0;
    while (i < raw.Length) {
      int offset = raw.Slice(i).IndexOf((byte)'\\');
      int end = offset < 0 ? raw.Length : i + offset;
      if (end > i) written += Utf8Util.GetChars(raw.Slice(i, end - i), dest.Slice(written));
      if (offset < 0) break;

      i = end + 1;
      byte c = raw[i];
      switch (c) {
        case (byte)'b':
          dest[written++] = '\b';
          i++;
          break;
        case (byte)'f':
          dest[written++] = '\f';
          i++;
          break;
        case (byte)'n':
          dest[written++] = '\n';
          i++;
          break;
        case (byte)'r':
          dest[written++] = '\r';
          i++;
          break;
        case (byte)'t':
          dest[written++] = '\t';
          i++;
          break;
        case (byte)'u':
          dest[written++] = (char)(HexValue(raw[i + 1]) << 12 | HexValue(raw[i + 2]) << 8 |
                                   HexValue(raw[i + 3]) << 4 | HexValue(raw[i + 4]));
          i += 5;
          break;
        default:
          dest[written++] = (char)c;
          i++;
          break;
      }
    }
    return written;
  }

  public readonly bool ValueTextEquals(ReadOnlySpan<byte> utf8Text) {
    if (this._token is not (JsonTokenType.PropertyName or JsonTokenType.String)) return false;
    // Without escapes the raw bytes are compared directly. Otherwise both sides are decoded to
    // strings and compared ordinally.
    if (!this._escaped) return this.ValueSpan.SequenceEqual(utf8Text);
    string? actual = this.GetString();
    string expected;
    try {
      expected = Utf8Util.GetString(utf8Text);
    } catch (ArgumentException) {
      return false;
    }
    return string.Equals(actual, expected, StringComparison.Ordinal);
  }

  public readonly bool ValueTextEquals(string text) {
    if (this._token is not (JsonTokenType.PropertyName or JsonTokenType.String)) return false;
    return string.Equals(this.GetString(), text, StringComparison.Ordinal);
  }

  public readonly bool GetBoolean() => this._token switch {
    JsonTokenType.True => true,
    JsonTokenType.False => false,
    _ => throw new InvalidOperationException($"Cannot get a boolean from token {this._token}."),
  };

  public readonly bool TryGetInt64(out long value) {
    if (this._token != JsonTokenType.Number)
      throw new InvalidOperationException($"Cannot get a number from token {this._token}.");
    // TryParseInt64 accepts only an optional minus followed by digits. A number token such as 1.0
    // or 1e2 therefore gives false here, even though JsonNumber.TryParseIntegral would accept it.
    return TryParseInt64(this.ValueSpan, out value);
  }

  public readonly long GetInt64() =>
      this.TryGetInt64(out long value) ? value : throw new FormatException("The JSON number is not an Int64.");

  public readonly double GetDouble() {
    if (this._token != JsonTokenType.Number)
      throw new InvalidOperationException($"Cannot get a number from token {this._token}.");
    return ParseDouble(this.ValueSpan);
  }

  /// <summary>Parses an optionally negative run of digits as an exact 64-bit integer.</summary>
  internal static bool TryParseInt64(ReadOnlySpan<byte> s, out long value) {
    value = 0;
    int i = 0;
    bool negative = false;
    if (s.Length > 0 && s[0] == '-') {
      negative = true;
      i = 1;
    }
    if (i >= s.Length) return false;

    ulong magnitude = 0;
    ulong limit = negative ? (ulong)long.MaxValue + 1 : (ulong)long.MaxValue;
    for (; i < s.Length; i++) {
      uint digit = (uint)(s[i] - '0');
      if (digit > 9) return false;
      // Rejects before the multiply could pass the limit, since magnitude * 10 + digit <= limit
      // exactly when magnitude <= (limit - digit) / 10. Example: without a minus,
      // 9223372036854775807 passes but 9223372036854775808 fails.
      if (magnitude > (limit - digit) / 10) return false;
      magnitude = magnitude * 10 + digit;
    }
    // Subtracting from zero in unsigned arithmetic negates without overflow, so a magnitude of
    // 2^63 becomes long.MinValue.
    value = negative ? (long)(0UL - magnitude) : (long)magnitude;
    return true;
  }

  internal static double ParseDouble(ReadOnlySpan<byte> s) =>
      double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
}

/// <summary>
/// Options shared by <see cref="JsonReader"/> and the document model's parser.
/// </summary>
public struct JsonReaderOptions {
  /// <summary>Default nesting limit; matches .NET's <c>System.Text.Json</c>.</summary>
  public const int DefaultMaxDepth = 64;

  /// <summary>
  /// Zero means unset, which is what a default struct holds; the getter maps it to DefaultMaxDepth,
  /// and the setter rejects zero and negatives.
  /// </summary>
  private int _maxDepth;

  public int MaxDepth {
    readonly get => this._maxDepth is 0 ? DefaultMaxDepth : this._maxDepth;
    set => this._maxDepth = value > 0 ? value : throw new ArgumentOutOfRangeException(nameof(value));
  }
}
