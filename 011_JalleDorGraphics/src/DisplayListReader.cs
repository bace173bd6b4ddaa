using System;
using System.Numerics;
using System.Runtime.CompilerServices;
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
