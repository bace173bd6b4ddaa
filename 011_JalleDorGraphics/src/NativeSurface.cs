namespace JalleDor.Graphics;

/// <summary>
/// GetFeature defaults to a type test on the surface itself, so a subclass exposes an extension
/// simply by implementing it.
/// </summary>
public abstract class NativeSurface {

	public abstract PixelSize Size { get; }

	public abstract double Scale { get; }

	// Возвращает расширенный интерфейс, если поверхность его реализует.
	// Слой Graphics ничего о нём не знает — типы интерфейсов поверхности
	// задаёт именно бэкенд. null — поверхность без такого расширения.
	public virtual T? GetFeature<T>() where T : class => this as T;

}
