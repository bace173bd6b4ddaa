/*
 * Carries the settings for one image load, fixed when the load starts. It also supplies the
 * bounded stream reader that every stream-based source uses.
 */
using JalleDor.Svg;

namespace JalleDor.UI;

/// <summary>一次图片加载所需的上下文。只含不可变的值，可以捕获到线程池工作项中。</summary>
public sealed class ImageLoadContext
{
    /// <summary>字节数达到该值的来源偏好在线程池解码。</summary>
    public const int AsyncThresholdBytes = 64 * 1024;

    internal ImageLoadContext(Func<string, Stream?>? resolver, string? baseDirectory, long maxEncodedBytes,
        SvgParseOptions svgOptions)
    {
        ResourceResolver = resolver;
        BaseDirectory = baseDirectory;
        MaxEncodedBytes = maxEncodedBytes;
        SvgOptions = svgOptions;
    }

    /// <summary>资源路径的宿主映射；为空或返回空时，<c>res:</c> 来源加载失败，其他路径按文件读取。</summary>
    public Func<string, Stream?>? ResourceResolver { get; }
    /// <summary>相对文件路径的基目录；为空时取 <see cref="AppContext"/>.<see cref="AppContext.BaseDirectory"/>。</summary>
    public string? BaseDirectory { get; }
    /// <summary>编码后数据允许的最大字节数。</summary>
    public long MaxEncodedBytes { get; }
    /// <summary>SVG 子资源选项。</summary>
    public SvgParseOptions SvgOptions { get; }

    /// <summary>读取流直到末尾；超过上限时报告 <see cref="InvalidDataException"/>。</summary>
    public static byte[] ReadAll(Stream stream, long maxBytes)
    {
        if (stream is null) throw new ArgumentNullException(nameof(stream));
        // A seekable stream is rejected before any reading if what remains exceeds the limit or
        // int.MaxValue, which no byte array can hold.
        if (stream.CanSeek && stream.Length - stream.Position > maxBytes || stream.CanSeek && stream.Length - stream.Position > int.MaxValue)
            throw new InvalidDataException("图片数据超过 MaxEncodedBytes。");
        using var result = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            // A non-seekable stream is checked chunk by chunk. With a 100000-byte limit, it fails
            // on the second 81920-byte read.
            if (result.Length + read > maxBytes) throw new InvalidDataException("图片数据超过 MaxEncodedBytes。");
            result.Write(buffer, 0, read);
        }
        return result.ToArray();
    }
}
