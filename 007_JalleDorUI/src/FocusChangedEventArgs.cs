using System;

namespace JalleDor.UI;

/// <summary>
/// Payload of <see cref="UIRoot.FocusChanged"/>: one committed focus
/// transition. Either element may be null.
/// </summary>
public sealed class FocusChangedEventArgs : EventArgs
{
	/// <summary>
	/// The constructor is internal, so only the engine creates these for a committed transition.
	/// </summary>
	internal FocusChangedEventArgs(Element? oldFocus, Element? newFocus,
		FocusOrigin origin, bool removed)
	{
		OldFocus = oldFocus;
		NewFocus = newFocus;
		Origin = origin;
		ElementRemoved = removed;
	}

	public Element? OldFocus { get; }
	public Element? NewFocus { get; }
	public FocusOrigin Origin { get; }

	/// <summary>
	/// The previously focused element was removed from the tree.
	/// </summary>
	public bool ElementRemoved { get; }

	/// <summary>
	/// A null end prints as "null", and ", removed" is appended only when ElementRemoved is true.
	/// </summary>
	public override string ToString()
		=> (OldFocus?.ToString() ?? "null") + " → " + (NewFocus?.ToString() ?? "null")
		+ " (" + Origin + (ElementRemoved ? ", removed" : "") + ")";
}
