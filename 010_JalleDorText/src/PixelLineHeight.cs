namespace JalleDor.Text;

/// <summary>
/// A line height expressed as an absolute number of CSS pixels.
/// </summary>
/// <param name="Pixels">Height in CSS pixels.</param>
public readonly record struct PixelLineHeight(float Pixels);
