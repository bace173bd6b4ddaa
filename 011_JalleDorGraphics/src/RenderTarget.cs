namespace JalleDor.Graphics;

public abstract class RenderTarget : IDisposable {

	public abstract PixelSize PixelSize { get; }

	public abstract double Scale { get; }

	public abstract void Resize (PixelSize size, double scale);

	/// <summary>
	/// Options come by reference, so the struct is not copied each frame; a null Damage means
	/// repaint everything.
	/// </summary>
	public abstract void Render (DisplayList content, in RenderOptions options);

	public abstract void ReadPixels (PixelRect rect, Span<byte> destination, PixelFormat format);

	// Был ли последний закончившийся Render показан на поверхности.
	// По умолчанию — кадр сразу показан (CPU-бэкенды так и работают).
	public virtual bool LastFramePresented => true;

	public virtual T? GetFeature<T> () where T : class => this as T;

	public virtual void Dispose () { }

}
