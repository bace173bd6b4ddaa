namespace JalleDor.Platform;

/// <summary>System preference for suppressing non-essential motion.</summary>
public interface IReducedMotionPreference {
	bool PrefersReducedMotion { get; }
	/// <summary>
	/// Subscribers receive the updated preference as the bool argument.
	/// </summary>
	event Action<bool> PrefersReducedMotionChanged;
}
