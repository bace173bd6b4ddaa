using System.Numerics;
using System.Runtime.CompilerServices;

namespace JalleDor.Render.Raster;

/// <summary>Applies the colour matrix <see cref="Matrix"/> to image <see cref="Input"/>,
/// writing image <see cref="Output"/>.</summary>
internal readonly record struct ColorMatrixPass(int Input, int Output, float[] Matrix);

/// <summary>Downsample by <see cref="Scale"/>.</summary>
internal readonly record struct DownsamplePass(int Input, int Output, int Scale);

/// <summary>Gaussian blur along X (one half of the separable pair).</summary>
internal readonly record struct BlurXPass(int Input, int Output, float Sigma, int Radius);

/// <summary>Gaussian blur along Y (the other half of the separable pair).</summary>
internal readonly record struct BlurYPass(int Input, int Output, float Sigma, int Radius);

/// <summary>Scale-up by <see cref="Scale"/>.</summary>
internal readonly record struct UpsamplePass(int Input, int Output, int Scale);

/// <summary>Drop shadow: a shadow image of <see cref="Input2"/> tinted with
/// <see cref="Color"/>, offset by (<see cref="Dx"/>, <see cref="Dy"/>), combined with
/// <see cref="Input"/>.</summary>
internal readonly record struct DropShadowPass(int Input, int Input2, int Output,
    Vector4 Color, int Dx, int Dy);

/// <summary>Pixel rectangle and scale of a filter image.</summary>
internal readonly record struct FilterImage(PixelRect Rect, int Scale);
