/*
 * Declares the fixed-layout payloads of recorded draw commands and the 4-byte header that tags
 * each one with its DrawOp, DrawFlags and a 16-bit size. Payloads name paths, brushes, strokes,
 * glyph runs, images, surfaces and filters by int rather than by object reference. PaintData
 * carries either a solid colour or a brush reference plus a blend mode. Private padding fields
 * fill the bytes that alignment would otherwise leave implicit, and the constructors set them to
 * zero so every field is assigned.
 */
using System.Runtime.InteropServices;

namespace JalleDor.Graphics.Commands;

/// <summary>
/// With Pack = 1, the two byte-sized enums and the ushort fit into exactly 4 bytes with no gaps.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct CommandHeader
{
    public DrawOp Op;
    public DrawFlags Flags;
    public ushort Size4;
}

public struct FillRectCmd { public Rect Rect; public PaintData Paint; }
public struct FillRoundRectCmd { public RoundRect Shape; public PaintData Paint; }
public struct FillPathCmd { public int PathRef; public PaintData Paint; }
public struct StrokeRectCmd { public Rect Rect; public PaintData Paint; public int StrokeRef; }
public struct StrokeRoundRectCmd { public RoundRect Shape; public PaintData Paint; public int StrokeRef; }
public struct StrokePathCmd { public int PathRef; public PaintData Paint; public int StrokeRef; }
public struct DrawLineCmd { public Point P0, P1; public PaintData Paint; public int StrokeRef; }
public struct BoxShadowCmd { public RoundRect Shape; public float OffsetX, OffsetY, Blur, Spread; public Color Color; public int Inset; }
public struct DrawGlyphRunCmd { public int GlyphRunRef; public Point Origin; public PaintData Paint; }
public struct DrawBackdropCmd { public RoundRect Shape; public int FilterRef; public float Opacity; }
public struct DrawDisplayListCmd { public int DisplayListRef; }
/// <summary>
/// The constructor takes sampling before opacity, unlike the field order, so positional callers
/// must follow the parameter list.
/// </summary>
public struct DrawGpuSurfaceCmd
{
    public int SurfaceRef;
    public Rect Dst;
    public float Opacity;
    public ImageSampling Sampling;
    private byte _pad0, _pad1, _pad2;

    public DrawGpuSurfaceCmd(int surfaceRef, Rect dst, ImageSampling sampling, float opacity)
    {
        SurfaceRef = surfaceRef;
        Dst = dst;
        Opacity = opacity;
        Sampling = sampling;
        _pad0 = _pad1 = _pad2 = 0;
    }
}

public struct ClipRectCmd { public Rect Rect; }
public struct ClipRoundRectCmd { public RoundRect Shape; }
public struct ClipPathCmd { public int PathRef; }
public struct TranslateCmd { public float Dx, Dy; }
public struct TransformCmd { public System.Numerics.Matrix3x2 Matrix; }
/// <summary>
/// HasBounds and HasFilter are byte markers; after BlendMode they and _pad1 make up four bytes, so
/// FilterRef follows with no hidden padding.
/// </summary>
public struct PushLayerCmd
{
    public Rect Bounds;
    public float Opacity;
    public BlendMode BlendMode;
    public byte HasBounds;
    public byte HasFilter;
    private byte _pad1;
    public int FilterRef;
}
/// <summary>
/// Carries a full 4×4 matrix, unlike the 3×2 TransformCmd, along with the same bounds, opacity and
/// blend fields as PushLayerCmd.
/// </summary>
public struct PushPerspectiveLayerCmd
{
    public System.Numerics.Matrix4x4 Transform;
    public Rect Bounds;
    public float Opacity;
    public BlendMode BlendMode;
    public byte HasBounds;
    public byte BackfaceHidden;
    private byte _pad;
}
public struct AnnotationCmd { public long ElementId; public int Category; public int Reserved; }

/// <summary>
/// Paint shared by fill, stroke, line and glyph commands; the three pad bytes follow the one-byte
/// BlendMode.
/// </summary>
public struct PaintData
{
    public Color Color;
    public int BrushRef;
    public BlendMode BlendMode;
    private byte _pad0, _pad1, _pad2;

    public PaintData(Color color, int brushRef, BlendMode blend)
    {
        Color = color;
        BrushRef = brushRef;
        BlendMode = blend;
        _pad0 = _pad1 = _pad2 = 0;
    }

    /// <summary>
    /// A negative BrushRef marks solid paint that uses Color alone: -1 is solid, while 0 or above
    /// refers to a brush.
    /// </summary>
    public bool IsSolid => BrushRef < 0;
}

/// <summary>
/// Src selects the part of the image and Dst is where it lands; as with the GPU surface command,
/// the constructor's sampling and opacity order differs from the field order.
/// </summary>
public struct DrawImageCmd
{
    public int ImageRef;
    public Rect Src;
    public Rect Dst;
    public float Opacity;
    public ImageSampling Sampling;
    private byte _pad0, _pad1, _pad2;

    public DrawImageCmd(int imageRef, Rect src, Rect dst, ImageSampling sampling, float opacity)
    {
        ImageRef = imageRef;
        Src = src;
        Dst = dst;
        Sampling = sampling;
        Opacity = opacity;
        _pad0 = _pad1 = _pad2 = 0;
    }
}
