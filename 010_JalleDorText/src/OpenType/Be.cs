using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace JalleDor.Text.OpenType;

/// <summary>
/// Bounds-checked big-endian readers over incoming font byte spans.
/// </summary>
internal static class Be {
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static void Check(ReadOnlySpan<byte> s, int offset, int size) {
		// Written as offset > Length - size so offset + size cannot overflow.
		if (offset < 0 || offset > s.Length - size)
			Throw(offset, size, s.Length);
	}

	private static void Throw(int offset, int size, int length) {
		throw new InvalidFontException($"Font data out of range: offset {offset}, size {size}, available {length}.");
	}

	public static byte U8(ReadOnlySpan<byte> s, int offset) {
		Check(s, offset, 1);
		return s[offset];
	}

	/// <summary>
	/// Reinterprets the byte, so 0xFF reads as -1.
	/// </summary>
	public static sbyte I8(ReadOnlySpan<byte> s, int offset) => (sbyte) U8(s, offset);

	public static ushort U16(ReadOnlySpan<byte> s, int offset) {
		Check(s, offset, 2);
		return BinaryPrimitives.ReadUInt16BigEndian(s.Slice(offset));
	}

	public static short I16(ReadOnlySpan<byte> s, int offset) {
		Check(s, offset, 2);
		return BinaryPrimitives.ReadInt16BigEndian(s.Slice(offset));
	}

	public static uint U32(ReadOnlySpan<byte> s, int offset) {
		Check(s, offset, 4);
		return BinaryPrimitives.ReadUInt32BigEndian(s.Slice(offset));
	}

	public static int I32(ReadOnlySpan<byte> s, int offset) {
		Check(s, offset, 4);
		return BinaryPrimitives.ReadInt32BigEndian(s.Slice(offset));
	}

	/// <summary>Read a 16.16 fixed-point value as a float.</summary>
	public static float Fixed(ReadOnlySpan<byte> s, int offset) => I32(s, offset) / 65536f;

	/// <summary>Read a 2.14 fixed-point value as a float.</summary>
	public static float F2Dot14(ReadOnlySpan<byte> s, int offset) => I16(s, offset) / 16384f;

	/// <summary>Read an AAT offset32 as a non-negative int (AAT offsets are always positive).</summary>
	public static int Offset32(ReadOnlySpan<byte> s, int offset) {
		uint v = U32(s, offset);
		// Values above int.MaxValue throw here instead of turning negative in the cast.
		if (v > int.MaxValue)
			throw new InvalidFontException($"Offset {v} is too large.");
		return (int) v;
	}

	/// <summary>Slice a span, failing with a typed error instead of ArgumentOutOfRange.</summary>
	public static ReadOnlySpan<byte> Slice(ReadOnlySpan<byte> s, int offset, int length) {
		// Checked first because a negative size would let Check pass offsets past the end.
		if (length < 0)
			Throw(offset, length, s.Length);
		Check(s, offset, length);
		return s.Slice(offset, length);
	}

	/// <summary>Slice a Memory, failing with a typed error instead of ArgumentOutOfRange.</summary>
	public static ReadOnlyMemory<byte> Slice(ReadOnlyMemory<byte> m, int offset, int length) {
		// Checks the Memory bounds directly, with the same overflow-free form as Check.
		if (length < 0 || offset < 0 || offset > m.Length - length)
			Throw(offset, length, m.Length);
		return m.Slice(offset, length);
	}
}
