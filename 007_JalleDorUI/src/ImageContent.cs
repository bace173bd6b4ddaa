/*
 * Turns encoded image bytes into one of three content shapes and reports a natural size from
 * whichever shape is present. The shapes are a bitmap, a decoded animation with its first frame
 * already rendered, or a parsed SVG document. Decode sniffs the format: GIF and WebP go through
 * FromAnimation, other known formats go through FromBitmap with ownership, and unknown data is
 * parsed as SVG only when the app switch allows it and the bytes start like markup. Release
 * disposes the bitmap only when the content owns it. ImagingSvgImageResolver is the hook SVG
 * parsing uses to decode embedded raster images; it caps their pixel count and turns decode
 * failures into null.
 */
using System;
using System.IO;
using JalleDor.Graphics;
using JalleDor.Imaging;
using JalleDor.Svg;

namespace JalleDor.UI;

/// <summary>由 <see cref="Image"/> 渲染的图片内容：位图、解码后的动画或矢量文档。</summary>
/// <remarks>
/// 内容对象可缓存在共享的图片控制器中。被 <see cref="Image"/> 渲染中的内容不得释放；释放则应交给
/// 其创建者或图片控制器。
/// </remarks>
public sealed class ImageContent
{
    private Bitmap? _bitmap;
    /// <summary>
    /// Set at construction and never changed; it decides whether Release disposes the bitmap or
    /// only drops the reference.
    /// </summary>
    private readonly bool _ownsBitmap;

    private ImageContent(Bitmap? bitmap, bool ownsBitmap, AnimatedImage? animation, SvgDocument? vector)
    {
        _bitmap = bitmap;
        _ownsBitmap = ownsBitmap;
        Animation = animation;
        Vector = vector;
    }

    /// <summary>当前位图；矢量内容为 <see langword="null"/>。</summary>
    public Bitmap? Bitmap => _bitmap;

    internal bool OwnsBitmap => _ownsBitmap;

    /// <summary>已解码动画；非动画图片为 <see langword="null"/>。</summary>
    public AnimatedImage? Animation { get; }

    /// <summary>矢量文档；非矢量图片为 <see langword="null"/>。</summary>
    public SvgDocument? Vector { get; }

    /// <summary>自然尺寸：矢量取文档固有尺寸，动画取画布尺寸，位图取像素尺寸；都没有时为默认值。</summary>
    public Size NaturalSize
    {
        get
        {
            // Cases are checked in priority order: a vector wins, then the animation canvas, then
            // bitmap pixels. FromAnimation sets both a bitmap and, for multi-frame input, an
            // animation, so in that case the animation's Width and Height are reported.
            switch (Vector, Animation, _bitmap)
            {
                case (SvgDocument vector, _, _):
                    return vector.IntrinsicSize;
                case (_, AnimatedImage animation, _):
                    return new Size(animation.Width, animation.Height);
                case (_, _, Bitmap bitmap):
                    return new Size(bitmap.Width, bitmap.Height);
                default:
                    return default;
            }
        }
    }

    /// <summary>
    /// 包装一帧 <see cref="Bitmap"/>。仅当 <paramref name="takeOwnership"/> 为 <see langword="true"/>
    /// 时，<see cref="Release"/> 才会释放它。
    /// </summary>
    public static ImageContent FromBitmap(Bitmap bitmap, bool takeOwnership)
        => new(bitmap ?? throw new ArgumentNullException(nameof(bitmap)), takeOwnership, null, null);

    /// <summary>创建动画内容，以第 0 帧生成自有位图；只有一帧时不保留动画。</summary>
    public static ImageContent FromAnimation(AnimatedImage animation)
    {
        if (animation is null) throw new ArgumentNullException(nameof(animation));
        // Frame 0 is drawn into a new bitmap sized to the animation, so even a still GIF or WebP
        // has a displayable bitmap.
        var first = new Bitmap(animation.Size);
        try { animation.RenderFrame(0, first); }
        catch
        {
            // If rendering fails, no content object will own the freshly allocated bitmap, so it
            // is disposed before the exception is rethrown.
            first.Dispose();
            throw;
        }

        // A single-frame source keeps only its rendered bitmap. For example, FrameCount 1 gives
        // Animation null, so NaturalSize falls back to the bitmap's size.
        return new ImageContent(first, ownsBitmap: true, animation.FrameCount > 1 ? animation : null, null);
    }

    /// <summary>包装已解析文档（矢量栅格化在渲染阶段按容器按需进行）。</summary>
    public static ImageContent FromSvg(SvgDocument document)
        => new(null, false, null, document ?? throw new ArgumentNullException(nameof(document)));

    /// <summary>
    /// Name of the AppContext switch that IsSvgEnabled reads once. An unset switch makes
    /// TryGetSwitch fail and counts as enabled, so only an explicit false turns SVG parsing off.
    /// </summary>
    public const string SvgSwitchName = "JalleDor.UI.Svg.Enabled";

    /// <summary>SVG 支持是否启用；默认启用，可用 <c>JalleDor.UI.Svg.Enabled</c> 开关关闭。</summary>
    [System.Diagnostics.CodeAnalysis.FeatureSwitchDefinition(SvgSwitchName)]
    public static bool IsSvgEnabled { get; } =
        !AppContext.TryGetSwitch(SvgSwitchName, out bool enabled) || enabled;

    /// <summary>按文件魔数解码字节内容：位图或动画格式；无法识别时若启用 SVG 且像 SVG 则解析为矢量，否则抛出 <see cref="NotSupportedException"/>。</summary>
    public static ImageContent Decode(byte[] data, ImageLoadContext? context = null)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));

        switch (ImageDecoder.DetectFormat(data))
        {
            case ImageFormat.Unknown:
                // Only unrecognised data is sniffed for SVG, so a known raster signature always
                // takes precedence. With the switch off, SVG bytes end in NotSupportedException.
                if (IsSvgEnabled && LooksLikeSvg(data))
                    return FromSvg(SvgDocument.Parse(data, context?.SvgOptions));
                throw new NotSupportedException("无法识别的图片格式。");
            case ImageFormat.Gif:
            case ImageFormat.WebP:
                // GIF and WebP may hold several frames, so they always take the animation path,
                // even when they turn out to be still images.
                return FromAnimation(ImageDecoder.DecodeAnimation(data));
            default:
                return FromBitmap(ImageDecoder.Decode(data), takeOwnership: true);
        }
    }

    private static bool LooksLikeSvg(byte[] data)
    {
        // 跳过 UTF-8 BOM 与前导空白后看首字符是否为 '<'；UTF-16 BOM 直接视为可能的 SVG。
        int i = 0;

        // Example: the bytes EF BB BF 20 3C skip the BOM to index 3, then skip the space, and find
        // '<' at index 4.
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
        {
            i = 3;
        }
        else if (data.Length >= 2 && (data[0] == 0xFE || data[0] == 0xFF))
        {
            return true;
        }

        // The whitespace scan stops at index 4096. Data with whitespace through that point then
        // tests a whitespace byte against '<' and returns false.
        while (i < data.Length && i < 4096 &&
               (data[i] == ' ' || data[i] == '\t' || data[i] == '\r' || data[i] == '\n'))
        {
            i++;
        }

        return i < data.Length && data[i] == '<';
    }

    /// <summary>释放自有位图并清除位图引用。</summary>
    internal void Release()
    {
        // The reference is cleared whether or not it was owned, so Bitmap reads null after
        // Release.
        if (_ownsBitmap) _bitmap?.Dispose();
        _bitmap = null;
    }
}

/// <summary>为 SVG 内嵌图片解码位图，单张图片的像素数受 <see cref="MaxPixelsPerImage"/> 限制。</summary>
public sealed class ImagingSvgImageResolver : SvgImageResolver
{
    /// <summary>
    /// 64 Mi pixels (67,108,864, for example 8192×8192), passed to the decoder as the limit for
    /// each embedded image.
    /// </summary>
    public const long MaxPixelsPerImage = 64L * 1024 * 1024;

    /// <summary>
    /// The private constructor means the resolver is reachable only through Instance and
    /// DefaultOptions.
    /// </summary>
    private ImagingSvgImageResolver()
    {
    }

    /// <summary>解码内嵌图片；格式无法识别或解码失败时返回 <see langword="null"/>。</summary>
    public override Bitmap? Decode(ReadOnlySpan<byte> data, string? mediaType)
    {
        // The format is checked before the span is copied, so unrecognised data returns null
        // without allocating an array.
        if (ImageDecoder.DetectFormat(data) == ImageFormat.Unknown) return null;

        try
        {
            return ImageDecoder.Decode(data.ToArray(), MaxPixelsPerImage);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or OutOfMemoryException)
        {
            return null;
        }
    }

    public static ImagingSvgImageResolver Instance { get; } = new();

    /// <summary>使用 <see cref="Instance"/> 解析内嵌图片的 SVG 解析选项。</summary>
    public static SvgParseOptions DefaultOptions { get; } = new() { ImageResolver = Instance };
}
