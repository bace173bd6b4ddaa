namespace JalleDor.Platform;

/// <summary>
/// Pixel = 0 is the default; Line and Page deltas count lines or pages, not pixels.
/// </summary>
public enum WheelDeltaMode : byte {
	Pixel = 0,
	Line = 1,
	Page = 2,
}

/// <summary>Continuous-scroll phase; None = discrete wheel.</summary>
public enum ScrollPhase : byte {
	None = 0,
	MayBegin, // trackpad fingers down, gesture may or may not become a scroll
	Began,
	Changed, // actual scrolling
	Ended, // fingers lifted, handoff to inertia
	Cancelled, // gesture lost
}
