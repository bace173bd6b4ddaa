using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

namespace JalleDor.Diagnostics.Json;

/// <summary>A JSON value: object, array, string, number, boolean or null.</summary>
public closed class JsonValue {
  protected JsonValue() { }

  /// <summary>The shared <c>null</c> singleton.</summary>
  public static JsonValue Null => JsonNull.Instance;
  public static JsonValue True => JsonBoolean.TrueValue;
  public static JsonValue False => JsonBoolean.FalseValue;

  /// <summary>
  /// A null string becomes JSON null, not an empty string.
  /// </summary>
  public static JsonValue Create(string? value) =>
      value is null ? JsonNull.Instance : new JsonString(value);

  public static JsonValue Create(bool value) =>
      value ? JsonBoolean.TrueValue : JsonBoolean.FalseValue;

  /// <remarks>Integers are emitted without a fraction, so large values round-trip exactly.</remarks>
  public static JsonValue Create(long value) => new JsonNumber(value);
  public static JsonValue Create(double value) => new JsonNumber(value);

  public static implicit operator JsonValue(string? value) => Create(value);
  public static implicit operator JsonValue(bool value) => Create(value);
  /// <summary>
  /// An int goes through the long overload, so it is written without a fraction.
  /// </summary>
  public static implicit operator JsonValue(int value) => Create(value);
  public static implicit operator JsonValue(long value) => Create(value);
  public static implicit operator JsonValue(double value) => Create(value);

  public bool IsNull => this is JsonNull;

  // ---------- Typed accessors ----------

  /// <summary>The string value; throws if this is not a string.</summary>
  public virtual string? GetString() => throw this.WrongKind("string");

  public virtual bool GetBoolean() => throw this.WrongKind("boolean");
  public virtual double GetDouble() => throw this.WrongKind("number");

  /// <summary>
  /// The value as a 64-bit integer, or <see langword="false"/> if it is not an integral
  /// number in range. This must not succeed for <c>3.7</c>.
  /// </summary>
  public virtual bool TryGetInt64(out long value) {
    value = default;
    return false;
  }

  public long GetInt64() => this.TryGetInt64(out long value) ? value : throw this.WrongKind("integer");

  /// <summary>Looks up a member by name; <see langword="null"/> for a non-object or a missing member.</summary>
  public JsonValue? this[string name] => this is JsonObject obj ? obj.Get(name) : null;

  /// <summary>Looks up an element by index; throws for a non-array.</summary>
  public virtual JsonValue? this[int index] => throw this.WrongKind("array");

  public JsonObject AsObject() => this as JsonObject ?? throw this.WrongKind("object");
  public JsonArray AsArray() => this as JsonArray ?? throw this.WrongKind("array");

  // ---------- Emission ----------

  /// <summary>Writes this value as JSON. Object members emit in insertion order.</summary>
  public abstract void WriteTo(JsonWriter writer);

  public string ToJsonString() => Encoding.UTF8.GetString(this.ToUtf8Bytes());

  public byte[] ToUtf8Bytes() {
    JsonBufferWriter buffer = new();
    this.WriteTo(new JsonWriter(buffer));
    return buffer.ToArray();
  }

  public override string ToString() => this.ToJsonString();

  /// <summary>Structural equality, so objects can be compared after a round trip.</summary>
  public abstract bool DeepEquals(JsonValue? other);

  private protected InvalidOperationException WrongKind(string expected) {
    // There is no fallback arm: every concrete kind is listed.
    string actual = this switch {
      JsonNull => "Null",
      JsonBoolean => "Boolean",
      JsonNumber => "Number",
      JsonString => "String",
      JsonArray => "Array",
      JsonObject => "Object",
    };
    return new InvalidOperationException($"The JSON value is {actual}, not {expected}.");
  }

  // ---------- Parse ----------

  /// <summary>Parses a complete JSON document. Throws <see cref="JsonException"/> on bad input.</summary>
  public static JsonValue Parse(string json, JsonReaderOptions options = default) =>
      Parse(Encoding.UTF8.GetBytes(json), options);

  public static JsonValue Parse(ReadOnlySpan<byte> utf8Json, JsonReaderOptions options = default) {
    JsonReader reader = new(utf8Json, options);
    // Moves onto the root token, which ReadFrom expects as the current token.
    reader.Read();
    JsonValue value = ReadFrom(ref reader);
    if (reader.Read()) throw new InvalidOperationException("unreachable");
    return value;
  }

  /// <summary>Reads the value at the reader's current token.</summary>
  public static JsonValue ReadFrom(ref JsonReader reader) {
    switch (reader.TokenType) {
      case JsonTokenType.String:
        return new JsonString(reader.GetString()!);
      case JsonTokenType.Number:
        return JsonNumber.FromRaw(reader.ValueSpan);
      case JsonTokenType.True:
        return JsonBoolean.TrueValue;
      case JsonTokenType.False:
        return JsonBoolean.FalseValue;
      case JsonTokenType.Null:
        return JsonNull.Instance;

      case JsonTokenType.StartArray:
        JsonArray array = new();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
          array.Add(ReadFrom(ref reader));
        return array;

      case JsonTokenType.StartObject:
        JsonObject obj = new();
        while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName) {
          string name = reader.GetString()!;
          reader.Read();
          // A repeated name replaces the earlier value and keeps the earlier position.
          obj[name] = ReadFrom(ref reader);
        }
        return obj;

      // Positioned on a name, this reads the member's value.
      case JsonTokenType.PropertyName:
        reader.Read();
        return ReadFrom(ref reader);

      default:
        throw new InvalidOperationException($"Cannot read a value at token {reader.TokenType}.");
    }
  }
}

// ---------------------------------------------------------------------------
// Scalars
// ---------------------------------------------------------------------------

public sealed class JsonNull : JsonValue {
  internal static readonly JsonNull Instance = new();
  private JsonNull() { }

  public override void WriteTo(JsonWriter writer) => writer.WriteNull();
  /// <summary>
  /// A C# null counts as equal to JSON null.
  /// </summary>
  public override bool DeepEquals(JsonValue? other) => other is null or JsonNull;
}

public sealed class JsonBoolean : JsonValue {
  internal static readonly JsonBoolean TrueValue = new(true);
  internal static readonly JsonBoolean FalseValue = new(false);

  private readonly bool _value;
  private JsonBoolean(bool value) => this._value = value;

  public override bool GetBoolean() => this._value;
  public override void WriteTo(JsonWriter writer) => writer.WriteBoolean(this._value);
  public override bool DeepEquals(JsonValue? other) => other is JsonBoolean b && b._value == this._value;
}

public sealed class JsonString : JsonValue {
  public JsonString(string value) =>
      this.Value = value ?? throw new ArgumentNullException(nameof(value));

  public string Value { get; }

  public override string GetString() => this.Value;
  public override void WriteTo(JsonWriter writer) => writer.WriteString(this.Value);
  public override bool DeepEquals(JsonValue? other) => other is JsonString s && s.Value == this.Value;
}

/// <summary>
/// A JSON number. Stored as its original token text; widened to <see cref="double"/> on
/// demand. Token text rather than a parsed double, so integers survive a round trip exactly.
/// </summary>
public sealed class JsonNumber : JsonValue {
  private readonly string _raw;

  public JsonNumber(long value) =>
      this._raw = (ulong)value <= 9 ? s_singleDigits[value]._raw : value.ToString(CultureInfo.InvariantCulture);

  public JsonNumber(double value) {
    if (double.IsNaN(value) || double.IsInfinity(value))
      throw new ArgumentException("NaN and Infinity cannot be represented in JSON.", nameof(value));
    // "R" gives text that parses back to the same double, and 1.0 prints as 1, so TryGetInt64
    // still succeeds on it.
    this._raw = value.ToString("R", CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// Takes token text as is, without validation; the unused flag only gives this constructor its
  /// own signature.
  /// </summary>
  private JsonNumber(string raw, bool _) => this._raw = raw;

  /// <summary>Builds a number from validated token text, reusing single-digit instances.</summary>
  internal static JsonNumber FromRaw(ReadOnlySpan<byte> utf8) {
    // Only a lone digit is shared; tokens such as -0 or 10 get their own instance.
    if (utf8.Length is 1 && (uint)(utf8[0] - '0') <= 9) return s_singleDigits[utf8[0] - '0'];
    // Validated number tokens hold only ASCII bytes.
    return new JsonNumber(Encoding.ASCII.GetString(utf8), true);
  }

  /// <summary>The original JSON token text.</summary>
  public string RawText => this._raw;

  public override double GetDouble() {
    // Avoids an allocation for the common short token.
    int n = this._raw.Length;
    // Raw text is ASCII, so each char becomes one byte.
    Span<byte> bytes = n <= 64 ? stackalloc byte[n] : new byte[n];
    for (int i = 0; i < n; i++) bytes[i] = (byte)this._raw[i];
    return JsonReader.ParseDouble(bytes);
  }

  public override bool TryGetInt64(out long value) => TryParseIntegral(this._raw, out value);

  /// <summary>
  /// Parses a JSON number as an exact 64-bit integer, without widening it to floating point
  /// first. Accepts only integral values in range: <c>3</c>, <c>3.0</c> and
  /// <c>300E-2</c> all yield 3, while <c>3.7</c> and any value outside
  /// [<see cref="long.MinValue"/>, <see cref="long.MaxValue"/>] are rejected.
  /// </summary>
  internal static bool TryParseIntegral(string raw, out long value) {
    value = 0;
    int i = 0, end = raw.Length;
    bool negative = i < end && raw[i] == '-';
    if (negative) i++;

    int intStart = i;
    while (i < end && IsDigit(raw[i])) i++;
    int intEnd = i;
    if (intEnd == intStart) return false;              // no integer part

    int fracStart = i, fracEnd = i;
    if (i < end && raw[i] == '.') {                    // optional fraction
      fracStart = ++i;
      while (i < end && IsDigit(raw[i])) i++;
      fracEnd = i;
      if (fracEnd == fracStart) return false;          // '.' with no digits
    }

    long exponent = 0;
    if (i < end && raw[i] is 'e' or 'E') {             // optional exponent
      i++;
      bool eneg = false;
      if (i < end && raw[i] is '+' or '-') eneg = raw[i++] == '-';
      int expStart = i;
      while (i < end && IsDigit(raw[i])) {
        // Saturate rather than overflow: an exponent this large forces rejection anyway.
        if (exponent < 100_000) exponent = exponent * 10 + (raw[i] - '0');
        i++;
      }
      if (i == expStart) return false;                 // 'e' with no digits
      if (eneg) exponent = -exponent;
    }

    if (i != end) return false;                        // trailing garbage

    // Significant digits and the power of ten that scales them.
    string digits = raw[intStart..intEnd] + raw[fracStart..fracEnd];
    int firstNonZero = 0;
    while (firstNonZero < digits.Length && digits[firstNonZero] == '0') firstNonZero++;
    if (firstNonZero == digits.Length) {
      value = 0;                                       // +0, -0, 0.00
      return true;
    }

    // Scale is the number of significant digits that stand before the decimal point once the
    // exponent is applied.
    long scale = (intEnd - intStart) + exponent - firstNonZero;
    digits = digits[firstNonZero..];

    // scale <= 0 means a fractional part the exponent does not cancel: never integral.
    if (scale <= 0) return false;

    // Every digit past the scale is fractional and must be zero.
    for (long k = scale; k < digits.Length; k++)
      if (digits[(int)k] != '0') return false;

    // Nineteen digits fit in a ulong (at most 9999999999999999999), so the loop below cannot
    // overflow.
    if (scale > 19) return false;                      // cannot fit, avoid int64 loops

    ulong magnitude = 0;
    for (int k = 0; k < scale; k++)
      magnitude = magnitude * 10 + (ulong)(k < digits.Length ? digits[k] - '0' : 0);

    if (negative) {
      if (magnitude > (ulong)long.MaxValue + 1) return false;
      // 2^63 cannot be negated as a long; it is exactly long.MinValue.
      value = magnitude is > long.MaxValue ? long.MinValue : -(long)magnitude;
      return true;
    }
    if (magnitude > long.MaxValue) return false;
    value = (long)magnitude;
    return true;
  }

  private static bool IsDigit(char c) => c is >= '0' and <= '9';

  public override void WriteTo(JsonWriter writer) => writer.WriteNumberRaw(this._raw);

  public override bool DeepEquals(JsonValue? other) {
    if (other is not JsonNumber n) return false;
    // Identical text is equal without parsing.
    if (string.Equals(n._raw, this._raw, StringComparison.Ordinal)) return true;
    // Numeric equality across formatting, e.g. 1 vs 1.0.
    return this.TryGetInt64(out long a) && n.TryGetInt64(out long b)
        ? a == b
        : this.GetDouble().Equals(n.GetDouble());
  }

  private static readonly JsonNumber[] s_singleDigits = new JsonNumber[] {
    new("0", true), new("1", true), new("2", true), new("3", true), new("4", true),
    new("5", true), new("6", true), new("7", true), new("8", true), new("9", true),
  };
}

// ---------------------------------------------------------------------------
// Containers
// ---------------------------------------------------------------------------

public sealed class JsonArray : JsonValue, IEnumerable<JsonValue> {
  private readonly List<JsonValue> _items = [];

  public JsonArray() { }
  public JsonArray(IEnumerable<JsonValue> items) {
    foreach (JsonValue item in items) this.Add(item);
  }

  public int Count => this._items.Count;

  public override JsonValue this[int index] => this._items[index];

  /// <summary>
  /// A C# null is stored as JSON null, so elements are never null.
  /// </summary>
  public void Add(JsonValue? value) => this._items.Add(value ?? JsonNull.Instance);

  public List<JsonValue>.Enumerator GetEnumerator() => this._items.GetEnumerator();
  IEnumerator<JsonValue> IEnumerable<JsonValue>.GetEnumerator() => this._items.GetEnumerator();
  IEnumerator IEnumerable.GetEnumerator() => this._items.GetEnumerator();

  public override void WriteTo(JsonWriter writer) {
    writer.WriteStartArray();
    foreach (JsonValue item in this._items) item.WriteTo(writer);
    writer.WriteEndArray();
  }

  public override bool DeepEquals(JsonValue? other) {
    // Element order matters for arrays, unlike object members.
    if (other is not JsonArray a || a.Count != this.Count) return false;
    for (int i = 0; i < this.Count; i++)
      if (!this._items[i].DeepEquals(a._items[i])) return false;
    return true;
  }
}

/// <summary>
/// A JSON object. Members keep insertion order and are emitted in that order, so a document
/// can be written with a meaningful field order and read back unchanged.
/// </summary>
public sealed class JsonObject : JsonValue, IEnumerable<KeyValuePair<string, JsonValue>> {
  // Member index per name. A dictionary is added lazily once the object holds more than
  // 8 members, where the linear scan of the common case stops being faster; ordering is
  // unchanged.
  private readonly List<KeyValuePair<string, JsonValue>> _items = [];
  /// <summary>
  /// Maps each name to its position in _items; positions must stay in step with the list after
  /// every change.
  /// </summary>
  private Dictionary<string, int>? _index;

  public int Count => this._items.Count;

  /// <summary>Looks up a member; <see langword="null"/> if absent.</summary>
  public JsonValue? this[string name] {
    get => this.Get(name);
    set => this.Set(name, value);
  }

  internal JsonValue? Get(string name) {
    int i = this.IndexOf(name);
    return i < 0 ? null : this._items[i].Value;
  }

  /// <summary>Adds or, if the name already exists, replaces the member.</summary>
  public void Set(string name, JsonValue? value) {
    ArgumentNullException.ThrowIfNull(name);
    JsonValue v = value ?? JsonNull.Instance;
    int i = this.IndexOf(name);
    if (i >= 0) {
      // Replacement keeps the member's position, so the index needs no update.
      this._items[i] = new KeyValuePair<string, JsonValue>(name, v);
      return;
    }
    this._items.Add(new KeyValuePair<string, JsonValue>(name, v));
    // The index appears when the ninth member is added and is then kept up to date on each add.
    if (this._index is not null) this._index[name] = this._items.Count - 1;
    else if (this._items.Count > 8) this.BuildIndex();
  }

  public void Add(string name, JsonValue value) => this.Set(name, value);

  public bool ContainsKey(string name) => this.IndexOf(name) >= 0;

  public bool TryGetValue(string name, out JsonValue? value) {
    int i = this.IndexOf(name);
    if (i >= 0) {
      value = this._items[i].Value;
      return true;
    }
    // On a miss, value is JSON null, not a C# null; only the return value tells absence apart from
    // an explicit null.
    value = JsonNull.Instance;
    return false;
  }

  public bool Remove(string name) {
    int i = this.IndexOf(name);
    if (i < 0) return false;
    this._items.RemoveAt(i);
    // Removal shifts later indices; rebuilding is O(n) like the shift it follows.
    if (this._index is not null) this.BuildIndex();
    return true;
  }

  private int IndexOf(string name) {
    if (this._index is not null)
      return this._index.TryGetValue(name, out int i) ? i : -1;
    // The comparison is ordinal, matching the dictionary's comparer, so both lookup paths agree.
    for (int i = 0; i < this._items.Count; i++)
      if (string.Equals(this._items[i].Key, name, StringComparison.Ordinal)) return i;
    return -1;
  }

  private void BuildIndex() {
    // Leaves room for twice the current count before the dictionary must grow.
    this._index = new Dictionary<string, int>(this._items.Count * 2, StringComparer.Ordinal);
    for (int i = 0; i < this._items.Count; i++) this._index[this._items[i].Key] = i;
  }

  /// <summary>The string member, or <paramref name="fallback"/>.</summary>
  public string? GetStringOrDefault(string name, string? fallback = null) =>
      this[name] is JsonString s ? s.Value : fallback;

  public List<KeyValuePair<string, JsonValue>>.Enumerator GetEnumerator() => this._items.GetEnumerator();
  IEnumerator<KeyValuePair<string, JsonValue>> IEnumerable<KeyValuePair<string, JsonValue>>.GetEnumerator() => this._items.GetEnumerator();
  IEnumerator IEnumerable.GetEnumerator() => this._items.GetEnumerator();

  public override void WriteTo(JsonWriter writer) {
    writer.WriteStartObject();
    foreach (KeyValuePair<string, JsonValue> pair in this._items) {
      writer.WritePropertyName(pair.Key);
      pair.Value.WriteTo(writer);
    }
    writer.WriteEndObject();
  }

  public override bool DeepEquals(JsonValue? other) {
    // Equal counts with every member found means the same names on both sides, since names are
    // unique; member order is ignored.
    if (other is not JsonObject o || o.Count != this.Count) return false;
    foreach (KeyValuePair<string, JsonValue> pair in this._items) {
      JsonValue? v = o[pair.Key];
      // Null here means the name is missing.
      if (v is null || !pair.Value.DeepEquals(v)) return false;
    }
    return true;
  }
}
