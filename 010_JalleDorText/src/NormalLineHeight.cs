namespace JalleDor.Text;

/// <summary>
/// The <c>normal</c> line height: the font's own ascent, descent and line gap.
/// </summary>
public readonly record struct NormalLineHeight;
