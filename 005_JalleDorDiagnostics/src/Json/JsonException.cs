/*
 * Reports malformed JSON. The bare reason and the byte offset, line and column are kept as
 * separate properties, while the base message combines them into one readable text.
 */
namespace JalleDor.Diagnostics.Json;

/// <summary>Thrown for malformed JSON. Carries the position of the fault.</summary>
public sealed class JsonException : System.Exception {
  public JsonException(string message, long bytePosition, int line, int column)
      : base($"{message} (line {line}, column {column}, byte {bytePosition})") {
    this.Reason = message;
    this.BytePosition = bytePosition;
    this.Line = line;
    this.Column = column;
  }

  public string Reason { get; }
  public long BytePosition { get; }
  public int Line { get; }
  public int Column { get; }
}
