namespace JalleDor.Platform;

/// <summary>Requests window geometry from the current preferred content size.</summary>
public enum SizeToContent {
	/// <summary>
	/// Bit values: WidthAndHeight = 3 combines Width = 1 and Height = 2.
	/// </summary>
	Manual = 0,
	Width = 1 << 0,
	Height = 1 << 1,
	WidthAndHeight = Width | Height,
}
