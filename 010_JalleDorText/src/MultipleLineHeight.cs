namespace JalleDor.Text;

/// <summary>
/// A line height expressed as a factor of the font size.
/// </summary>
/// <param name="Factor">Multiplier applied to the font size.</param>
public readonly record struct MultipleLineHeight(float Factor);
