using System.Numerics;
using JalleDor.Graphics;

namespace JalleDor.Render.Raster;

/// <summary>
/// Immutable shape of a linear gradient: start point, axis and spread mode.
/// Compared by value, so equal shapes can share cached gradient data.
/// </summary>
internal readonly record struct LinearGradientShape(
    float StartX, float StartY,
    float AxisX, float AxisY,
    SpreadMode Spread);

/// <summary>
/// Immutable shape of a radial gradient: centre, reciprocal radius and spread mode.
/// Compared by value, so equal shapes can share cached gradient data.
/// </summary>
internal readonly record struct RadialGradientShape(
    float CenterX, float CenterY, float InvRadius, SpreadMode Spread);
