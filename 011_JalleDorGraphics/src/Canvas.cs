/*
 * Defines the shared enumerations for the graphics layer: backend capability bits, path and stroke
 * options, image and blend settings, per-record draw flags and the opcodes of recorded draw
 * commands. Several enums add alias members that reuse an existing value. A switch over such an
 * enum therefore sees only the base cases, and listing an alias and its base as separate case
 * labels does not compile.
 */
using System.Numerics;
using JalleDor.Graphics.Commands;
using JalleDor.Graphics.Text;

namespace JalleDor.Graphics;

/// <summary>
/// Each capability takes its own bit, so a backend reports several at once by OR-ing them, and None
/// (0) reports none; bits 0 through 13 are in use.
/// </summary>
[Flags]
public enum BackendCapabilities
{
    None = 0,
    Gpu = 1 << 0,
    RetainedLayers = 1 << 1,
    BlurFilter = 1 << 2,
    BackdropFilter = 1 << 3,
    SubpixelText = 1 << 4,
    ColorGlyphs = 1 << 5,
    WideGamut = 1 << 6,
    AdvancedBlendModes = 1 << 7,
    Display = 1 << 8,
    HardwareAcceleration = 1 << 9,
    HighFrequencyRepaint = 1 << 10,
    LcdTextAndSubpixelLayoutAa = 1 << 11,
    MotionBlur = 1 << 12,
    IndependentAnimationEngine = 1 << 13,
}

public enum FillRule : byte { NonZero, EvenOdd }
/// <summary>
/// The ...To names equal the short verbs, so a path stores one value per verb whichever name built
/// it.
/// </summary>
public enum PathVerb : byte { Move, Line, Quad, Cubic, Close, MoveTo = Move, LineTo = Line, QuadTo = Quad, CubicTo = Cubic }
public enum StrokeCap : byte { Butt, Round, Square, Flat = Butt }
public enum StrokeJoin : byte { Miter, Round, Bevel }

/// <summary>
/// Clamp equals Pad, so the two names cannot be told apart once stored.
/// </summary>
public enum SpreadMode : byte { Pad, Repeat, Reflect, Clamp = Pad }
public enum ImageSampling : byte { Nearest, Linear, NearestNeighbor = Nearest, ContinuousTone = Linear }
public enum BlendMode : byte
{
    SrcOver, Src, Clear, DstIn, DstOut, Plus,
    Multiply, Screen, Overlay, Darken, Lighten,
    ColorDodge, ColorBurn, HardLight, SoftLight,
    Difference, Exclusion, Hue, Saturation, Color, Luminosity,

    // Longer names several parts use; they share the values above and add no mode.
    SourceOver = SrcOver, Normal = SrcOver, Source = Src, DestinationIn = DstIn, DestinationOut = DstOut,
}

/// <summary>
/// Only bit 0 is defined, so the byte has room for seven more flags without growing the command
/// header.
/// </summary>
[Flags]
public enum DrawFlags : byte
{
    None = 0, AntiAlias = 1 << 0,
    /// <summary>What a solid-colour record carries: edges anti-aliased, as a default Paint.</summary>
    Solid = AntiAlias,
}

/// <summary>
/// Opcodes are grouped in ranges: 1–7 state and clipping, 16–22 rect, border, shadow and line
/// drawing, 32–39 paths, images, text, backdrop and GPU surfaces, 48–52 layers and nested lists,
/// and 64 for annotations. Each value fits in the byte that CommandHeader.Op holds.
/// </summary>
public enum DrawOp : byte
{
    None = 0,
    Save = 1, Restore = 2,
    Translate = 3, Transform = 4,
    ClipRect = 5, ClipRoundRect = 6, ClipPath = 7,
    FillRect = 16, FillRoundRect = 17,
    StrokeRect = 18, StrokeRoundRect = 19,
    DrawBorder = 20, DrawBoxShadow = 21,
    DrawLine = 22,
    FillPath = 32, StrokePath = 33,
    DrawImage = 34, DrawImageNine = 35,
    DrawGlyphRun = 36, DrawTextDecoration = 37,
    DrawBackdrop = 38,
    DrawGpuSurface = 39,
    PushLayer = 48, PopLayer = 49,
    DrawDisplayList = 50,
    DrawCustom = 51,
    PushPerspectiveLayer = 52,
    Annotation = 64,

    // Other names callers use for the commands above; they share the values and add no command.
    Nop = None, TransformMatrix = Transform, ClipRound = ClipRoundRect,
    FillRound = FillRoundRect, StrokeRound = StrokeRoundRect, BoxShadow = DrawBoxShadow,
    DrawText = DrawGlyphRun, NodeAnnotation = Annotation,
}
