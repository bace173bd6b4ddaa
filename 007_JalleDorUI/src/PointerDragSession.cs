using System;
using JalleDor.Foundation;
using JalleDor.Scene;

namespace JalleDor.UI;

/// <summary>
/// State of a drag driven by pointer capture: the capturing element, the pointer, the start
/// position and caller-supplied state.
/// </summary>
public struct PointerDragSession<T>
{
	private Element? _capture;
	private long _pointerId;
	private Point _startPosition;
	private T? _state;

	/// <summary>
	/// A session is active exactly while it holds a capture target, so a default-initialized struct
	/// starts inactive.
	/// </summary>
	public readonly bool IsActive => _capture != null;
	public readonly Point StartPosition => _startPosition;
	public readonly long PointerId => _pointerId;

	public T? State
	{
		readonly get => _state;
		set => _state = value;
	}

	/// <summary>
	/// Captures <paramref name="e"/>'s pointer to <paramref name="captureTarget"/>, ending any
	/// already-active session first.
	/// </summary>
	public void Begin(Element captureTarget, PointerEvent e, T? state)
	{
		if (captureTarget == null)
			throw new ArgumentNullException(nameof(captureTarget));

		// The earlier capture is released before the new one is taken, so the old target does not
		// keep its pointer captured.
		if (IsActive)
			End();

		captureTarget.SetPointerCapture(e.PointerId);
		_capture        = captureTarget;
		_pointerId      = e.PointerId;
		_startPosition  = e.Position;
		_state          = state;
	}

	/// <summary>Tests whether <paramref name="e"/> is the active session's event.</summary>
	public readonly bool IsActiveFor(PointerEvent e) => _capture != null && e.PointerId == _pointerId;

	/// <summary>Ends the active session if <paramref name="e"/> is the active session's.</summary>
	public bool EndIfMatches(PointerEvent e) => EndIfMatches(e, out _);

	public bool EndIfMatches(PointerEvent e, out T? state)
	{
		// Events from other pointers, or any event when no session is active, leave the session
		// untouched and yield default state.
		if (!IsActiveFor(e))
		{
			state = default;
			return false;
		}

		return End(out state);
	}

	public bool End() => End(out _);

	public bool End(out T? state)
	{
		Element? capture = _capture;

		if (capture == null)
		{
			state = default;
			return false;
		}

		long pointerId = _pointerId;
		state = _state;

		// Fields are reset before the release call, so the session already reads as inactive while
		// ReleasePointerCapture runs.
		_capture        = null;
		_pointerId      = 0;
		_startPosition  = default;
		_state          = default;

		capture.ReleasePointerCapture(pointerId);
		return true;
	}
}
