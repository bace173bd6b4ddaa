/*
 * Represents a file either as an in-memory byte array or as a path on the host file system, and
 * every member branches on whether a path was set. Memory-backed files copy bytes on construction,
 * read and write, so no caller shares the stored array. Path-backed files can only be made through
 * FromTempPath and read and write the disk directly. Several of their read paths turn I/O and
 * permission errors into empty or -1 results.
 */
using JalleDor.Platform;

namespace JalleDor.Headless;

public sealed class HeadlessStorageFile : StorageFile
{
    private readonly string _name;
    private readonly string? _path;
    private byte[] _content;

    public HeadlessStorageFile(string name, byte[]? content = null)
    {
        _name = name ?? throw new ArgumentNullException(nameof(name));
        _content = content is null ? Array.Empty<byte>() : (byte[])content.Clone();
    }

    public HeadlessStorageFile(string name, string text)
        : this(name, System.Text.Encoding.UTF8.GetBytes(text ?? throw new ArgumentNullException(nameof(text)))) { }

    /// <summary>
    /// Inside the class, a single string argument binds here rather than to the public constructor,
    /// because C# prefers the overload that needs no default parameter; FromTempPath relies on
    /// this.
    /// </summary>
    private HeadlessStorageFile(string path)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
        _name = System.IO.Path.GetFileName(path);
        _content = Array.Empty<byte>();
    }

    public static HeadlessStorageFile FromTempPath(string path) => new(path);

    public override string Name => _name;
    public override string Path => _path ?? "";

    public string? TempPath => _path;
    public bool IsMemoryBacked => _path is null;

    public byte[] ReadAllBytes()
    {
        if (_path is null) return (byte[])_content.Clone();
        try { return File.ReadAllBytes(_path); }
        catch (IOException) { return Array.Empty<byte>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<byte>(); }
    }

    public void WriteAllBytes(byte[] content)
    {
        if (content is null) throw new ArgumentNullException(nameof(content));
        if (_path is null) { _content = (byte[])content.Clone(); return; }
        File.WriteAllBytes(_path, content);
    }

    /// <summary>
    /// The memory stream wraps the current array without copying. Later writes replace the array
    /// instead of changing it, so an open reader keeps seeing the old bytes.
    /// </summary>
    public override Task<Stream> OpenReadAsync() =>
        _path is null
            ? Task.FromResult<Stream>(new MemoryStream(_content, writable: false))
            : Task.FromResult<Stream>(File.OpenRead(_path));

    /// <summary>
    /// On disk, FileMode.Create truncates an existing file before writing.
    /// </summary>
    public override Task<Stream> OpenWriteAsync() =>
        _path is null
            ? Task.FromResult<Stream>(new WriteBackStream(this))
            : Task.FromResult<Stream>(new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.None));

    public override Task<long> GetSizeAsync()
    {
        if (_path is null) return Task.FromResult<long>(_content.Length);
        // A missing or unreadable file reports -1 instead of throwing.
        try { return Task.FromResult(new FileInfo(_path).Length); }
        catch (IOException) { return Task.FromResult(-1L); }
        catch (UnauthorizedAccessException) { return Task.FromResult(-1L); }
    }

    private sealed class WriteBackStream : MemoryStream
    {
        private readonly HeadlessStorageFile _file;
        public WriteBackStream(HeadlessStorageFile file) => _file = file;
        protected override void Dispose(bool disposing)
        {
            // Only the disposing path publishes the buffer, so written bytes stay invisible to
            // readers until the stream is disposed.
            if (disposing) _file._content = ToArray();
            base.Dispose(disposing);
        }
    }
}
