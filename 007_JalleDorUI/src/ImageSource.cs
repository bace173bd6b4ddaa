/*
 * Image sources act as cache keys plus loaders. Equality needs the same concrete type and an equal
 * Key, and each subclass chooses its Key and whether it prefers thread-pool loading. The factories
 * and the implicit string conversion choose the subclass. Load runs on whatever thread the cache
 * picks, and works only from the context and its own fields.
 */
using JalleDor.Graphics;
using JalleDor.Svg;

namespace JalleDor.UI;

/// <summary>图像来源。两个来源相等当且仅当具体类型相同且 <see cref="Key"/> 相等。</summary>
public abstract class ImageSource : IEquatable<ImageSource>
{
    /// <summary>流来源允许保留后续重新加载的最大字节数；更长的数据不会被额外保留。</summary>
    public const int MaxRetainedStreamBytes = 16 * 1024 * 1024;

    /// <summary>缓存键。</summary>
    public abstract object Key { get; }
    /// <summary>在调用方线程解码。</summary>
    protected internal abstract ImageContent Load(ImageLoadContext context);
    /// <summary>为 true 时，加载可以改到线程池执行。</summary>
    public virtual bool PreferAsync => false;
    /// <summary>
    /// True only for SvgImageSource; NotifyChanged then skips reloading a document that already has
    /// vector content.
    /// </summary>
    internal virtual bool IsDocumentSource => false;

    /// <summary>把字符串自动当作图片路径。</summary>
    public static implicit operator ImageSource?(string? uri) => uri is null ? null : FromUri(uri);

    public static ImageSource FromBitmap(Bitmap bitmap) => new BitmapImageSource(bitmap ?? throw new ArgumentNullException(nameof(bitmap)));
    public static ImageSource FromBytes(byte[] data, string? key = null) => new BytesImageSource(data ?? throw new ArgumentNullException(nameof(data)), key);
    public static ImageSource FromStream(Stream stream, string? key = null) => new StreamImageSource(stream ?? throw new ArgumentNullException(nameof(stream)), key);
    public static ImageSource FromFile(string path) => new UriImageSource(path ?? throw new ArgumentNullException(nameof(path)), UriImageSource.Kind.File);
    public static ImageSource FromResource(string name) => new UriImageSource(name ?? throw new ArgumentNullException(nameof(name)), UriImageSource.Kind.Resource);
    /// <summary>
    /// Strings starting with "data:" in any case become data URIs; all others use automatic
    /// resolution.
    /// </summary>
    public static ImageSource FromUri(string uri)
    {
        if (uri is null) throw new ArgumentNullException(nameof(uri));
        return uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            ? new DataUriImageSource(uri)
            : new UriImageSource(uri, UriImageSource.Kind.Auto);
    }
    public static ImageSource FromSvg(SvgDocument document) => new SvgImageSource(document ?? throw new ArgumentNullException(nameof(document)));

    /// <summary>
    /// Example: FromFile("a.png") and FromUri("a.png") differ, because their keys are "file:a.png"
    /// and "uri:a.png".
    /// </summary>
    public bool Equals(ImageSource? other) => other is not null &&
        (ReferenceEquals(this, other) || other.GetType() == GetType() && Equals(Key, other.Key));
    public override bool Equals(object? obj) => obj is ImageSource other && Equals(other);
    /// <summary>
    /// Hashing only the Key is consistent, since equal sources always have equal keys.
    /// </summary>
    public override int GetHashCode() => Key.GetHashCode();
    public static bool operator ==(ImageSource? a, ImageSource? b) => a is not null ? a.Equals(b) : b is null;
    public static bool operator !=(ImageSource? a, ImageSource? b) => !(a == b);

    private sealed class BitmapImageSource : ImageSource
    {
        private readonly Bitmap _bitmap;
        public BitmapImageSource(Bitmap bitmap) => _bitmap = bitmap;
        /// <summary>
        /// Two sources made from the same Bitmap object share one cache entry.
        /// </summary>
        public override object Key => _bitmap;
        protected internal override ImageContent Load(ImageLoadContext context) => ImageContent.FromBitmap(_bitmap, false);
        public override string ToString() => "bitmap " + _bitmap.Width + "×" + _bitmap.Height;
    }

    private sealed class SvgImageSource : ImageSource
    {
        private readonly SvgDocument _document;
        public SvgImageSource(SvgDocument document) => _document = document;
        public override object Key => _document;
        internal override bool IsDocumentSource => true;
        protected internal override ImageContent Load(ImageLoadContext context) => ImageContent.FromSvg(_document);
        public override string ToString() => "svg document";
    }

    private sealed class BytesImageSource : ImageSource
    {
        private readonly byte[] _data;
        private readonly string? _key;
        public BytesImageSource(byte[] data, string? key)
        {
            _data = data;
            _key = key;
        }
        /// <summary>
        /// With an explicit key, two sources share an entry even if their bytes differ. Without
        /// one, the array instance itself is the key.
        /// </summary>
        public override object Key => _key ?? (object)_data;
        /// <summary>
        /// Example: a 65536-byte array reaches the 64 KiB threshold and prefers the thread pool.
        /// </summary>
        public override bool PreferAsync => _data.Length >= ImageLoadContext.AsyncThresholdBytes;
        protected internal override ImageContent Load(ImageLoadContext context)
        {
            if (_data.Length > context.MaxEncodedBytes) throw new InvalidDataException("图片数据超过 MaxEncodedBytes。");
            return ImageContent.Decode(_data, context);
        }
        public override string ToString() => _key ?? "bytes[" + _data.Length + "]";
    }

    private sealed class StreamImageSource : ImageSource
    {
        private readonly Stream _stream;
        private readonly string? _key;
        private byte[]? _data;
        private string? _consumed;
        private readonly object _gate = new();
        public StreamImageSource(Stream stream, string? key)
        {
            _stream = stream;
            _key = key;
        }
        public override object Key => _key ?? (object)_stream;
        public override bool PreferAsync => true;
        /// <summary>
        /// The lock serializes concurrent loads. The first load reads and disposes the stream and
        /// keeps the bytes for reloads only up to MaxRetainedStreamBytes; otherwise later loads
        /// throw the recorded message.
        /// </summary>
        protected internal override ImageContent Load(ImageLoadContext context)
        {
            byte[] data;
            lock (_gate)
            {
                if (_data is null)
                {
                    // InvalidOperationException counts as a load failure in IsLoadFailure, so a
                    // synchronous reload reports it as an error.
                    if (_consumed is not null) throw new InvalidOperationException(_consumed);
                    try { using (_stream) data = ImageLoadContext.ReadAll(_stream, context.MaxEncodedBytes); }
                    catch (Exception ex)
                    {
                        _consumed = "图片流在第一次加载时读取失败（" + ex.Message + "），流已释放，无法再次加载；请创建新的来源。";
                        throw;
                    }
                    if (data.Length <= MaxRetainedStreamBytes) _data = data;
                    else _consumed = "图片流的数据（" + data.Length + " 字节）超过 ImageSource.MaxRetainedStreamBytes，第一次加载后没有保留，无法再次加载；请改用 ImageSource.FromBytes 或 FromFile。";
                }
                else data = _data;
            }
            // Retained bytes are checked again, since MaxEncodedBytes may be lower on a reload.
            if (data.Length > context.MaxEncodedBytes) throw new InvalidDataException("图片数据超过 MaxEncodedBytes。");
            return ImageContent.Decode(data, context);
        }
        public override string ToString() => _key ?? "stream";
    }

    private sealed class DataUriImageSource : ImageSource
    {
        private readonly string _uri;
        public DataUriImageSource(string uri) => _uri = uri;
        public override object Key => _uri;
        /// <summary>
        /// The threshold is measured on the URI text, not on the decoded size.
        /// </summary>
        public override bool PreferAsync => _uri.Length >= ImageLoadContext.AsyncThresholdBytes;
        protected internal override ImageContent Load(ImageLoadContext context)
            => ImageContent.Decode(ParseDataUri(_uri, context.MaxEncodedBytes), context);
        /// <summary>解析 data:[&lt;mediatype&gt;][;base64],&lt;data&gt;。</summary>
        internal static byte[] ParseDataUri(string uri, long maxBytes)
        {
            var comma = uri.IndexOf(',');
            if (comma < 0) throw new InvalidDataException("data: URI 缺少逗号。");
            // Skips the five characters of "data:". Example: "data:image/png;base64,AAAA" gives
            // the header "image/png;base64" and the data "AAAA".
            var header = uri.Substring(5, comma - 5);
            var data = uri.Substring(comma + 1);
            // 解码前按文本长度估算数据大小，拒绝过大的数据。
            if (data.Length / 4 * 3 > maxBytes ||
                !header.EndsWith(";base64", StringComparison.OrdinalIgnoreCase) && data.Length > maxBytes)
                throw new InvalidDataException("图片数据超过 MaxEncodedBytes。");
            if (header.EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
            {
                try { return Convert.FromBase64String(data); }
                catch (FormatException ex) { throw new InvalidDataException("data: URI 的 base64 无效。", ex); }
            }
            // Non-base64 data is percent-decoded and then encoded as UTF-8 bytes.
            var text = Uri.UnescapeDataString(data);
            return System.Text.Encoding.UTF8.GetBytes(text);
        }
        /// <summary>
        /// Long URIs are cut to 48 characters in text output.
        /// </summary>
        public override string ToString() => _uri.Length <= 48 ? _uri : _uri.Substring(0, 48) + "…";
    }

    private sealed class UriImageSource : ImageSource
    {
        internal enum Kind : byte { Auto, File, Resource }
        private readonly string _uri;
        private readonly Kind _kind;
        private readonly string _key;
        public UriImageSource(string uri, Kind kind)
        {
            _uri = uri;
            _kind = kind;
            // The prefix keeps the same string distinct across File, Resource and Auto sources.
            _key = (kind == Kind.File ? "file:" : kind == Kind.Resource ? "res:" : "uri:") + uri;
        }
        public override object Key => _key;
        public override bool PreferAsync => true;
        protected internal override ImageContent Load(ImageLoadContext context)
        {
            // 非文件来源先交给宿主的资源映射；宿主没有该资源时，自动判断的来源按文件读取。
            if (_kind != Kind.File && context.ResourceResolver is { } resolver && resolver(_uri) is { } stream)
            {
                using (stream) return ImageContent.Decode(ImageLoadContext.ReadAll(stream, context.MaxEncodedBytes), context);
            }
            if (_kind == Kind.Resource) throw new FileNotFoundException("找不到图片资源：" + _uri);
            var path = _uri.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(_uri).LocalPath : _uri;
            if (!Path.IsPathRooted(path)) path = Path.Combine(context.BaseDirectory ?? AppContext.BaseDirectory, path);
            // FileShare.Read lets other readers open the file during the load.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return ImageContent.Decode(ImageLoadContext.ReadAll(file, context.MaxEncodedBytes), context);
        }
        public override string ToString() => _uri;
    }
}
