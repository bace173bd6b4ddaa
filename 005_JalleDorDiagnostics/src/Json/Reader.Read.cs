using System;

namespace JalleDor.Diagnostics.Json;

/// <summary>The token loop of <see cref="JsonReader"/>.</summary>
public ref partial struct JsonReader {
  /// <summary>The raw bytes of the current token's value (string content without quotes).</summary>
  public readonly ReadOnlySpan<byte> ValueSpan => this._buf.Slice(this._valueStart, this._valueLength);

  /// <summary>
  /// Moves to the next token. Returns false once the root value is complete and only whitespace
  /// follows; anything else after it, or malformed input anywhere, throws <see cref="JsonException"/>.
  /// </summary>
  public bool Read() {
    if (this._done) return false;
    this.SkipWhitespace();
    if (this._depth == 0) {
      if (this._token != JsonTokenType.None) {
        if (this._pos < this._buf.Length) throw Error("Unexpected data after the JSON value", this._pos);
        this._done = true;
        return false;
      }
      this.ReadValue();
      return true;
    }

    switch (this._token) {
      case JsonTokenType.StartObject:
        if (this.Peek() == '}') this.EndContainer(true);
        else this.ReadPropertyName();
        return true;
      case JsonTokenType.StartArray:
        if (this.Peek() == ']') this.EndContainer(false);
        else this.ReadValue();
        return true;
      case JsonTokenType.PropertyName:
        if (this.Peek() != ':') throw Error("Expected ':' after a property name", this._pos);
        this._pos++;
        this.SkipWhitespace();
        this.ReadValue();
        return true;
    }

    // After a value inside a container: a comma or the container's end.
    bool inObject = this.InObject;
    int c = this.Peek();
    if (c == (inObject ? '}' : ']')) {
      this.EndContainer(inObject);
      return true;
    }
    if (c != ',') throw Error(inObject ? "Expected ',' or '}'" : "Expected ',' or ']'", this._pos);
    this._pos++;
    this.SkipWhitespace();
    if (inObject) this.ReadPropertyName();
    else this.ReadValue();
    return true;
  }

  /// <summary>The current string or property name decoded; null for a JSON null.</summary>
  public readonly string? GetString() {
    if (this._token == JsonTokenType.Null) return null;
    if (this._token is not (JsonTokenType.String or JsonTokenType.PropertyName))
      throw new InvalidOperationException($"Cannot get a string from token {this._token}.");
    ReadOnlySpan<byte> raw = this.ValueSpan;
    if (!this._escaped) return Utf8Util.GetString(raw);
    // Unescaping never yields more chars than there are bytes.
    char[] chars = new char[raw.Length];
    return new string(chars, 0, Unescape(raw, chars));
  }

  private readonly int Peek() {
    if (this._pos >= this._buf.Length) throw Error("Unexpected end of input", this._pos);
    return this._buf[this._pos];
  }

  private void ReadPropertyName() {
    if (this.Peek() != '"') throw Error("Expected a property name", this._pos);
    this._tokenStart = this._pos;
    this.ReadStringBody();
    this._token = JsonTokenType.PropertyName;
  }

  private void ReadValue() {
    int c = this.Peek();
    this._tokenStart = this._pos;
    switch (c) {
      case '{':
      case '[':
        this.Push(c == '{');
        this._valueStart = this._pos;
        this._valueLength = 1;
        this._pos++;
        this._token = c == '{' ? JsonTokenType.StartObject : JsonTokenType.StartArray;
        break;
      case '"':
        this.ReadStringBody();
        this._token = JsonTokenType.String;
        break;
      case 't':
        this.ReadLiteral("true"u8, JsonTokenType.True);
        break;
      case 'f':
        this.ReadLiteral("false"u8, JsonTokenType.False);
        break;
      case 'n':
        this.ReadLiteral("null"u8, JsonTokenType.Null);
        break;
      default:
        if (c == '-' || IsDigit((byte)c)) this.ReadNumber();
        else throw Error("Unexpected character", this._pos);
        break;
    }
  }

  /// <summary>A <see cref="JsonException"/> at byte <paramref name="position"/>, with its 1-based line and column.</summary>
  private readonly JsonException Error(string message, int position) {
    ReadOnlySpan<byte> before = this._buf.Slice(0, Math.Min(position, this._buf.Length));
    int lastNewline = before.LastIndexOf((byte)'\n');
    int line = 1 + before.Count((byte)'\n');
    return new JsonException(message, position, line, before.Length - lastNewline);
  }
}
