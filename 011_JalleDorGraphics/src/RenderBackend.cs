namespace JalleDor.Graphics;

/// <summary>
/// Unlike surfaces and targets, GetFeature here does not test the backend itself; a backend must
/// override it to expose anything.
/// </summary>
public abstract class RenderBackend : IDisposable {

	public abstract string Name { get; }

	public abstract BackendCapabilities Capabilities { get; }

	public abstract RenderTarget CreateRenderTarget (NativeSurface surface);

	public abstract RenderTarget CreateOffscreenTarget (PixelSize size, double scale);

	// Сбрасывает всё device-зависимое (для GPU — TDR, нормальный сброс
	// устройства, смена монитора). После вызова target’ы пересоздадут
	// ресурсы при следующем Render. По умолчанию — ничего.
	public virtual void InvalidateDeviceResources () { }

	// Сообщение о деградации бэкенда (текст передаётся подписчикам
	// через ReportDegradation).
	public event Action<string>? Degraded;

	/// <summary>
	/// Handlers run synchronously on the reporting thread; with no subscribers the message is
	/// dropped.
	/// </summary>
	protected void ReportDegradation (string message) => this.Degraded?.Invoke(message);

	// Возвращает расширенный интерфейс бэкенда, если бэкенд его реализует.
	// Слой Graphics ничего о них не знает — типы интерфейсов задаёт именно
	// бэкенд. По умолчанию — null, расширения нет.
	public virtual T? GetFeature<T> () where T : class => null;

	public virtual void Dispose () { }

}
