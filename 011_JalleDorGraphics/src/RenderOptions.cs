using JalleDor.Graphics;

namespace JalleDor.Graphics;

/// <summary>
/// Per-frame instructions for RenderTarget.Render.
/// </summary>
public readonly struct RenderOptions {

	/// <summary>
	/// Every optional part defaults to null, which means a full repaint with no shift and a single
	/// damage region.
	/// </summary>
	public RenderOptions (
			Color clearColor,
			PixelRect? damage = null,
			FramebufferShift? shift = null,
			IReadOnlyList<PixelRect>? damageRects = null) {
		this.ClearColor = clearColor;
		this.Damage = damage;
		this.Shift = shift;
		this.DamageRects = damageRects;
	}

	public Color ClearColor { get; }

	// Область, которую перерисовка обязана очистить и перерисовать.
	// null — всё полотно целиком (полная перерисовка: первый кадр и т.п.).
	public PixelRect? Damage { get; }

	// Не слитый список непересекающихся dirty-rect’ов. Null — связный Damage.
	public IReadOnlyList<PixelRect>? DamageRects { get; }

	// Сдвиг framebuffer‘а перед перерисовкой (scroll): пиксели из
	// Shift.Source бэкенд может получить копированием со сдвигом и лишь
	// дорисовать Damage.
	public FramebufferShift? Shift { get; }

}
