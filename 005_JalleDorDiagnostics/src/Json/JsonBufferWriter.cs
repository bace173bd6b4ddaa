/*
 * Collects output bytes in one array that grows on demand. A caller asks GetSpan or GetMemory for
 * free space, fills part of it, then reports the count through Advance. WrittenSpan, WrittenMemory
 * and ToArray expose the bytes written so far, and Clear rewinds the count without releasing the
 * array.
 */
using System;
using System.Buffers;

namespace JalleDor.Diagnostics.Json;

/// <summary>
/// A growable <see cref="IBufferWriter{T}"/> over a byte array.
/// </summary>
public sealed class JsonBufferWriter : IBufferWriter<byte> {
  private byte[] _buffer;
  private int _written;

  public JsonBufferWriter(int initialCapacity = 256) {
    if (initialCapacity <= 0) throw new ArgumentOutOfRangeException(nameof(initialCapacity));
    this._buffer = new byte[initialCapacity];
  }

  /// <summary>Bytes written so far.</summary>
  public int WrittenCount => this._written;

  public ReadOnlySpan<byte> WrittenSpan => new(this._buffer, 0, this._written);
  public ReadOnlyMemory<byte> WrittenMemory => new(this._buffer, 0, this._written);

  public byte[] ToArray() => this.WrittenSpan.ToArray();

  public void Clear() => this._written = 0;

  public void Advance(int count) {
    // Advance may not pass the end of the current array, so a caller must request at least that
    // much space with GetSpan or GetMemory before writing.
    if (count < 0 || this._written + count > this._buffer.Length) throw new ArgumentOutOfRangeException(nameof(count));
    this._written += count;
  }

  public Memory<byte> GetMemory(int sizeHint = 0) {
    this.Ensure(sizeHint);
    return new Memory<byte>(this._buffer, this._written, this._buffer.Length - this._written);
  }

  public Span<byte> GetSpan(int sizeHint = 0) {
    this.Ensure(sizeHint);
    return new Span<byte>(this._buffer, this._written, this._buffer.Length - this._written);
  }

  private void Ensure(int sizeHint) {
    if (sizeHint < 1) sizeHint = 1;
    if (this._buffer.Length - this._written >= sizeHint) return;
    // Growth at least doubles the array. Example: with all 256 bytes used and a hint of 10, the
    // new length is max(512, 266) = 512.
    long want = Math.Max((long)this._buffer.Length * 2, (long)this._written + sizeHint);
    if (want > int.MaxValue) want = Math.Max((long)this._written + sizeHint, 2147483583L);
    if (want > int.MaxValue) throw new OutOfMemoryException();
    Array.Resize(ref this._buffer, (int)want);
  }
}
