/*
 * Holds clipboard data in memory per format (text, HTML, image, file list) and counts every get
 * and set call per format so tests can assert on the traffic. Each setter replaces only its own
 * format, while ClearAsync resets all four. With DenyAccess set, reads yield null or an empty list
 * and writes yield false without touching stored data, though each call is still counted. Images
 * and file arrays are copied on the way in and out, so callers never share a mutable object with
 * the stored state.
 */
using JalleDor.Graphics;
using JalleDor.Platform;

namespace JalleDor.Headless;

public sealed class HeadlessClipboard : Clipboard
{
    private Bitmap? _image;
    private StorageFile[] _files = Array.Empty<StorageFile>();

    public string? Text { get; set; }
    public string? Html { get; set; }
    /// <summary>
    /// Returns the stored bitmap itself rather than a copy, so it stays owned by the clipboard and
    /// is disposed on the next successful SetImageAsync or ClearAsync.
    /// </summary>
    public Bitmap? Image => _image;
    public PixelSize? ImageSize => _image?.Size;
    public IReadOnlyList<StorageFile> Files => _files;
    public bool DenyAccess { get; set; }
    public int ReadCount { get; private set; }
    public int WriteCount { get; private set; }
    public int HtmlReadCount { get; private set; }
    public int HtmlWriteCount { get; private set; }
    public int ImageReadCount { get; private set; }
    public int ImageWriteCount { get; private set; }
    public int FilesReadCount { get; private set; }
    public int FilesWriteCount { get; private set; }

    public override Task<string?> GetTextAsync()
    {
        ReadCount++;
        // Empty text reads back as null, so after ClearAsync, which stores an empty string,
        // GetTextAsync returns null.
        return Task.FromResult(DenyAccess || string.IsNullOrEmpty(Text) ? null : Text);
    }

    public override Task<bool> SetTextAsync(string text)
    {
        if (text is null) throw new ArgumentNullException(nameof(text));
        // The counter rises before the access check, so denied writes are counted too.
        WriteCount++;
        if (DenyAccess) return Task.FromResult(false);
        // 超大文本在入口截断。
        Text = LimitLength(text, 16777216);
        return Task.FromResult(true);
    }

    public override Task<string?> GetHtmlAsync()
    {
        HtmlReadCount++;
        return Task.FromResult(DenyAccess || string.IsNullOrEmpty(Html) ? null : Html);
    }

    public override Task<bool> SetHtmlAsync(string html)
    {
        if (html is null) throw new ArgumentNullException(nameof(html));
        HtmlWriteCount++;
        if (DenyAccess) return Task.FromResult(false);
        // 与纯文本同一上限。
        Html = LimitLength(html, 16777216);
        return Task.FromResult(true);
    }

    public override Task<Bitmap?> GetImageAsync()
    {
        ImageReadCount++;
        if (DenyAccess || _image is null) return Task.FromResult<Bitmap?>(null);
        // Each read hands out a new bitmap that the clipboard keeps no reference to, so two reads
        // give two separate objects.
        return Task.FromResult<Bitmap?>(Clone(_image));
    }

    public override Task<bool> SetImageAsync(Bitmap image)
    {
        if (image is null) throw new ArgumentNullException(nameof(image));
        ImageWriteCount++;
        if (DenyAccess) return Task.FromResult(false);
        // The previous image is disposed only after access is granted, so a denied write leaves it
        // intact.
        _image?.Dispose();
        _image = Clone(image); // 克隆：调用方改写自己的位图不回传
        return Task.FromResult(true);
    }

    public override Task<IReadOnlyList<StorageFile>> GetFilesAsync()
    {
        FilesReadCount++;
        // 交付数组副本，调用方改写不影响剪贴板。
        return Task.FromResult<IReadOnlyList<StorageFile>>(DenyAccess ? Array.Empty<StorageFile>() : (StorageFile[])_files.Clone());
    }

    public override Task<bool> SetFilesAsync(IReadOnlyList<StorageFile> files)
    {
        if (files is null) throw new ArgumentNullException(nameof(files));
        FilesWriteCount++;
        if (DenyAccess) return Task.FromResult(false);
        // 入参列表可能被调用方复用改写：先拷快照再存，不让外部改写穿进剪贴板数据。
        var snapshot = new StorageFile[files.Count];
        for (int i = 0; i < snapshot.Length; i++)
            snapshot[i] = files[i] ?? throw new ArgumentException("Files cannot contain null.", nameof(files));
        _files = snapshot;
        return Task.FromResult(true);
    }

    public override Task<bool> ClearAsync()
    {
        // Clearing is counted in the plain-text WriteCount, and no other counter changes.
        WriteCount++;
        if (DenyAccess) return Task.FromResult(false);
        Text = string.Empty;
        Html = null;
        _image?.Dispose();
        _image = null;
        _files = Array.Empty<StorageFile>();
        return Task.FromResult(true);
    }

    private static Bitmap Clone(Bitmap source)
    {
        // Builds a blank bitmap with the source's size and format, then has the source copy itself
        // into it.
        var copy = new Bitmap(source.Size, source.Format);
        source.CopyTo(copy);
        return copy;
    }
}
