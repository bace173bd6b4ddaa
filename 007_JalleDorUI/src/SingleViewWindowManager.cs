/*
 * Window manager for a lifetime with a single view and no native windows. It reports no main
 * window, no active window and an empty window list, and Find never matches. Opening or showing a
 * window throws PlatformNotSupportedException. Both dialog overloads go to the settable
 * ModalFallbackHandler, which receives the window and the cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalleDor.UI;

public sealed class SingleViewWindowManager : WindowManager
{
	private static readonly IReadOnlyList<Window> EmptyWindows = System.Array.Empty<Window>();

	/// <summary>
	/// When this is null, every dialog call throws. Its object result becomes the result of the
	/// generic dialog overload.
	/// </summary>
	public System.Func<Window, CancellationToken, Task<object?>>? ModalFallbackHandler { get; set; }

	public override bool SupportsMultipleWindows => false;
	public override Window? MainWindow => null;
	public override Window? ActiveWindow => null;
	public override IReadOnlyList<Window> Windows => EmptyWindows;

	public override Window? Find(string key) => null;

	public override Window OpenOrActivate(string key, System.Func<Window> factory, Window? owner = null)
		=> throw new System.PlatformNotSupportedException("Multiple native windows are not supported on a single-view application lifetime. Check WindowManager.SupportsMultipleWindows before opening secondary windows.");

	public override void Show(Window window, Window? owner = null)
		=> throw new System.PlatformNotSupportedException("Multiple native windows are not supported on a single-view application lifetime. Check WindowManager.SupportsMultipleWindows before opening secondary windows.");

	/// <summary>
	/// With no native windows a dialog goes to ModalFallbackHandler (for example an in-view
	/// overlay); without one it is not supported.
	/// </summary>
	public override Task ShowDialogAsync(Window window, Window? owner = null, CancellationToken cancellationToken = default)
		=> ShowFallbackAsync(window, cancellationToken);

	public override async Task<TResult?> ShowDialogAsync<TResult>(Window window, Window? owner = null, CancellationToken cancellationToken = default)
		where TResult : default
		=> await ShowFallbackAsync(window, cancellationToken).ConfigureAwait(false) is TResult result ? result : default;

	private Task<object?> ShowFallbackAsync(Window window, CancellationToken cancellationToken)
	{
		if (window == null) throw new System.ArgumentNullException(nameof(window));
		// The window is checked first, so a null window raises ArgumentNullException even when no
		// handler is set.
		var handler = ModalFallbackHandler ?? throw new System.PlatformNotSupportedException("Modal windows are not supported on a single-view application lifetime unless ModalFallbackHandler is set.");
		return handler(window, cancellationToken);
	}
}
