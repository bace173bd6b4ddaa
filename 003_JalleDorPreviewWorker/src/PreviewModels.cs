/*
 * Immutable records describing a preview variant's size, scale and display flags, a property as
 * name, type and value strings, and one rendered PNG frame.
 */
namespace JalleDor.PreviewWorker;

public sealed record PreviewVariantDescriptor(
    string Id,
    string Name,
    int Width,
    int Height,
    double Scale,
    bool Dark,
    bool HighContrast,
    bool ReducedMotion);

public sealed record PreviewPropDescriptor(string Name, string TypeName, string CurrentValue);

/// <summary>
/// The four damage values are nullable, and Error is null when it is omitted.
/// </summary>
public sealed record PreviewFrameOutput(
    int Width,
    int Height,
    double Scale,
    byte[] PngBytes,
    string Cursor,
    long FrameMs,
    int? DamageX,
    int? DamageY,
    int? DamageW,
    int? DamageH,
    string? Error = null);
