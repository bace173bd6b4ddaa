/*
 * Manages native windows for a desktop application lifetime that allows several windows at once.
 * The window list, main window, active window and opening windows on their own threads all come
 * from the lifetime. The constructor hooks the lifetime's opened, closed and active-window events
 * to this manager's raise methods. Windows are looked up by a string key that must match exactly,
 * and closed windows are skipped. This lets OpenOrActivate reuse an open window or build, key and
 * show a new one. Dialogs always get an owner; when none is passed, ResolveModalOwner picks one
 * from the open windows.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalleDor.UI;

public sealed class DesktopWindowManager : WindowManager
{
	private readonly DesktopApplicationLifetime _lifetime;

	public DesktopWindowManager(DesktopApplicationLifetime lifetime)
	{
		_lifetime = lifetime ?? throw new System.ArgumentNullException(nameof(lifetime));
		// These subscriptions hand the lifetime's window events to the base class raise methods,
		// so listeners can watch this manager instead of the lifetime.
		_lifetime.WindowOpened += RaiseWindowOpened;
		_lifetime.WindowClosed += RaiseWindowClosed;
		_lifetime.ActiveWindowChanged += RaiseActiveWindowChanged;
	}

	public override bool SupportsMultipleWindows => true;
	public override bool SupportsIndependentWindowThreads => _lifetime.SupportsIndependentWindowThreads;
	public override Window? MainWindow => _lifetime.MainWindow;
	public override Window? ActiveWindow => _lifetime.ActiveWindow;
	public override IReadOnlyList<Window> Windows => _lifetime.Windows;

	public override Window? Find(string key)
	{
		// A null or empty key matches nothing, even a window whose own key is empty.
		if (string.IsNullOrEmpty(key))
		{
			return null;
		}

		IReadOnlyList<Window> windows = _lifetime.Windows;
		for (int i = 0; i < windows.Count; i++)
		{
			Window window = windows[i];
			// A closed window still in the list never matches, so its key can be reused. The
			// ordinal comparison treats "Settings" and "settings" as different keys.
			if (!window.IsClosed && string.Equals(window.Key, key, System.StringComparison.Ordinal))
			{
				return window;
			}
		}

		return null;
	}

	public override Window OpenOrActivate(string key, System.Func<Window> factory, Window? owner = null)
	{
		if (string.IsNullOrEmpty(key))
		{
			throw new System.ArgumentException("Window key must be non-empty.", nameof(key));
		}
		if (factory == null)
		{
			throw new System.ArgumentNullException(nameof(factory));
		}

		// When an open window already has this key, the factory is not called and that window is
		// brought to the front.
		Window? existing = Find(key);
		if (existing != null)
		{
			existing.BringToFront();
			return existing;
		}

		Window created = factory() ?? throw new System.InvalidOperationException("Window factory returned null.");
		// The key is stamped before Show, so once the window appears in the lifetime's list, Find
		// can match it.
		created.Key = key;
		Show(created, owner);
		return created;
	}

	public override void Show(Window window, Window? owner = null)
	{
		if (window == null)
		{
			throw new System.ArgumentNullException(nameof(window));
		}

		if (owner != null)
		{
			// Passing an owner creates a non-modal child window.
			window.Show(owner);
			return;
		}

		window.Show();
	}

	public override Task ShowDialogAsync(Window window, Window? owner = null, CancellationToken cancellationToken = default)
	{
		if (window == null)
		{
			throw new System.ArgumentNullException(nameof(window));
		}

		// A modal dialog needs a shown owner; ResolveModalOwner supplies one or throws when none
		// is available.
		Window actualOwner = ResolveModalOwner(owner);
		return window.ShowDialogAsync(actualOwner, cancellationToken);
	}

	public override Task<TResult?> ShowDialogAsync<TResult>(Window window, Window? owner = null, CancellationToken cancellationToken = default)
		where TResult : default
	{
		if (window == null)
		{
			throw new System.ArgumentNullException(nameof(window));
		}

		Window actualOwner = ResolveModalOwner(owner);
		return window.ShowDialogAsync<TResult>(actualOwner, cancellationToken);
	}

	public override Task<IndependentWindowHandle> OpenOnNewThreadAsync(
		System.Func<Node> contentFactory,
		IndependentWindowOptions? options = null,
		CancellationToken cancellationToken = default)
	{
		return _lifetime.OpenOnNewThreadAsync(contentFactory, options, cancellationToken);
	}

	/// <summary>
	/// Fallback order is the explicit owner, then the active window, then the main window, then the
	/// last shown, unclosed window in the list. An explicit owner is returned without checking
	/// whether it is shown.
	/// </summary>
	private Window ResolveModalOwner(Window? owner)
	{
		if (owner != null)
		{
			return owner;
		}

		Window? active = _lifetime.ActiveWindow;
		if (active != null && active.IsShown && !active.IsClosed)
		{
			return active;
		}

		Window? main = _lifetime.MainWindow;
		if (main != null && main.IsShown && !main.IsClosed)
		{
			return main;
		}

		IReadOnlyList<Window> windows = _lifetime.Windows;
		// Scanning backward picks the last entry; with windows [A, B] both shown, B becomes the
		// owner.
		for (int i = windows.Count - 1; i >= 0; i--)
		{
			if (windows[i].IsShown && !windows[i].IsClosed)
			{
				return windows[i];
			}
		}

		throw new System.InvalidOperationException("No open owner window is available for ShowDialogAsync. Pass an explicit shown owner window.");
	}
}
