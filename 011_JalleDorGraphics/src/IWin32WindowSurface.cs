using JalleDor.Graphics;

namespace JalleDor.Graphics;

// Поверхности, находящиеся внутри родительского Win32-окна (WS_CHILD).

public interface IWin32WindowSurface {

	/// <summary>
	/// A pointer-sized handle, so it matches the pointer width of the process.
	/// </summary>
	nint Hwnd { get; }

	// true — поверхность презентует кадры сама (GPU): родителю запрещено
	// писать в её клиентскую область. false — возврат к CPU-композиции.
	// По умолчанию — ничего не делать (CPU-бэкенды).
	void SetGpuPresented (bool active) { }

	// Вызывается после очередной GPU-презентации. По умолчанию — ничего.
	void NotifyGpuFramePresented () { }

}
