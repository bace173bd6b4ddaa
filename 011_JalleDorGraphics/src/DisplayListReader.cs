using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JalleDor.Graphics;
using JalleDor.Graphics.Commands;
using JalleDor.Graphics.Interop;
using JalleDor.Graphics.Text;

namespace JalleDor.Graphics;

/// <summary>
/// This is a ref struct because it holds a span over the command bytes; it cannot live on the heap
/// or outlive its source.
/// </summary>
public ref struct DisplayListReader {

	readonly ReadOnlySpan<byte> _data;
	readonly object[] _resources;
	int _pos;
	int _payloadStart;
	int _payloadLength;

	internal DisplayListReader (ReadOnlySpan<byte> data, object[] resources) {
		_data = data;
		_resources = resources;
		_pos = 0;
		_payloadStart = 0;
		_payloadLength = 0;
		this.Op = DrawOp.None;
		this.Flags = DrawFlags.None;
		this.Index = -1;
	}

	/// <summary>
	/// Steps to the next command; false at the end of the stream or at a malformed header (a size
	/// under 4 bytes or one running past the end).
	/// </summary>
	public bool MoveNext () {
		if (_pos + 4 > _data.Length) {
			return false;
		}

		CommandHeader header = MemoryMarshal.Read<CommandHeader>(_data.Slice(_pos));
		int size = header.Size4 * 4;
		if (size < 4 || _pos + size > _data.Length) {
			_pos = _data.Length;
			return false;
		}

		this.Op = header.Op;
		this.Flags = header.Flags;
		this.Index++;
		_payloadStart = _pos + 4;
		_payloadLength = size - 4;
		_pos += size;
		return true;
	}

	/// <summary>
	/// The current command's payload viewed as <typeparamref name="T"/>; throws when the payload
	/// is shorter than T.
	/// </summary>
	public readonly ref readonly T Read<T> () where T : unmanaged {
		if (Unsafe.SizeOf<T>() > _payloadLength) {
			throw new InvalidOperationException(
				$"Command {this.Op} has {_payloadLength} payload bytes, {typeof(T).Name} needs {Unsafe.SizeOf<T>()}.");
		}

		return ref MemoryMarshal.AsRef<T>(_data.Slice(_payloadStart, _payloadLength));
	}

	public DrawOp Op { get; private set; }

	public DrawFlags Flags { get; private set; }

	// Порядковый номер текущей команды; -1 — до первого чтения.
	public int Index { get; private set; }

	/// <summary>
	/// An unchecked cast: a wrong T throws InvalidCastException, and a bad index throws
	/// IndexOutOfRangeException.
	/// </summary>
	public T GetResource<T> (int index) where T : class =>
			(T) _resources[index];

	public GlyphRun GetGlyphRun (in DrawGlyphRunCmd command) =>
			(GlyphRun) _resources[command.GlyphRunRef];

	public Bitmap GetImage (in DrawImageCmd command) =>
			(Bitmap) _resources[command.ImageRef];

	public GpuSurface GetGpuSurface (in DrawGpuSurfaceCmd command) =>
			(GpuSurface) _resources[command.SurfaceRef];

	// Ссылочный ресурс кисти; null — без кисти.
	public object? GetBrush (in PaintData paint) =>
			paint.BrushRef < 0 ? null : _resources[paint.BrushRef];

}
