using JalleDor.Graphics;

namespace JalleDor.Graphics;

// Сдвиг содержимого framebuffer‘а: внутри Source все пиксели (x,y)
// переезжают в (x+Dx, y+Dy). Пиксели вне Source сдвигом не затрагиваются —
// бэкенд их либо очищает, либо верит, что они уже на месте (см. RenderOptions).
public readonly struct FramebufferShift {

	public FramebufferShift (PixelRect source, int dx, int dy) {
		this.Source = source;
		this.Dx = dx;
		this.Dy = dy;
	}

	public PixelRect Source { get; }

	public int Dx { get; }

	public int Dy { get; }

	/// <summary>
	/// A shift with an empty source or a zero offset moves nothing, so the backend can skip the
	/// copy.
	/// </summary>
	public bool IsEmpty => this.Source.IsEmpty || (this.Dx == 0 && this.Dy == 0);

}
