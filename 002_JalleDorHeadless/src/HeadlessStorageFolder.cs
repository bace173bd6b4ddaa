/*
 * Models a folder either as in-memory lists filled through Add, or as a path whose contents are
 * read from disk on every query. Memory mode returns array snapshots of its lists. Path mode lists
 * the directory's direct children, sorted ordinally, and wraps each one as a path-backed file or
 * folder. A missing directory or an I/O or permission error yields an empty list instead of an
 * exception.
 */
using JalleDor.Platform;

namespace JalleDor.Headless;

public sealed class HeadlessStorageFolder : StorageFolder
{
    private readonly string _name;
    private readonly string? _path;
    private readonly List<StorageFile> _files = new();
    private readonly List<StorageFolder> _folders = new();

    public HeadlessStorageFolder(string name) => _name = name ?? throw new ArgumentNullException(nameof(name));

    /// <summary>
    /// The unused bool only gives this constructor a signature distinct from the public one, which
    /// also takes a single string.
    /// </summary>
    private HeadlessStorageFolder(string path, bool fromPath)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path)); _name = new DirectoryInfo(path).Name;
    }

    public static HeadlessStorageFolder FromTempPath(string path) => new(path, fromPath: true);

    public override string Name => _name;
    public override string Path => _path ?? "";

    public string? TempPath => _path;
    public bool IsMemoryBacked => _path is null;

    /// <summary>
    /// Exposes the live lists, which keep duplicates because Add does not check for them. In path
    /// mode GetFilesAsync and GetFoldersAsync do not consult them.
    /// </summary>
    public IReadOnlyList<StorageFile> Files => _files;
    public IReadOnlyList<StorageFolder> Folders => _folders;

    public void Add(StorageFile file) { if (file is null) throw new ArgumentNullException(nameof(file)); _files.Add(file); }
    public void Add(StorageFolder folder) { if (folder is null) throw new ArgumentNullException(nameof(folder)); _folders.Add(folder); }

    /// <summary>
    /// Removes the first entry equal to the argument and returns false when there is none.
    /// </summary>
    public bool Remove(StorageFile file) => _files.Remove(file);
    public bool Remove(StorageFolder folder) => _folders.Remove(folder);

    /// <summary>
    /// Memory mode copies the list to an array, so files added later do not change a result already
    /// returned.
    /// </summary>
    public override Task<IReadOnlyList<StorageFile>> GetFilesAsync() =>
        _path is null ? Task.FromResult((IReadOnlyList<StorageFile>)_files.ToArray()) : Task.FromResult(EnumerateFiles(_path));

    public override Task<IReadOnlyList<StorageFolder>> GetFoldersAsync() =>
        _path is null ? Task.FromResult((IReadOnlyList<StorageFolder>)_folders.ToArray()) : Task.FromResult(EnumerateFolders(_path));

    private static IReadOnlyList<StorageFile> EnumerateFiles(string path)
    {
        try
        {
            if (!Directory.Exists(path)) return Array.Empty<StorageFile>();
            string[] full = Directory.GetFiles(path);
            // Ordinal sorting makes the order depend only on the names, not on the order in which
            // the file system returns them.
            Array.Sort(full, StringComparer.Ordinal);
            var result = new StorageFile[full.Length];
            for (int i = 0; i < full.Length; i++) result[i] = HeadlessStorageFile.FromTempPath(full[i]);
            return result;
        }
        catch (IOException) { return Array.Empty<StorageFile>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<StorageFile>(); }
    }

    private static IReadOnlyList<StorageFolder> EnumerateFolders(string path)
    {
        try
        {
            if (!Directory.Exists(path)) return Array.Empty<StorageFolder>();
            string[] full = Directory.GetDirectories(path);
            Array.Sort(full, StringComparer.Ordinal);
            var result = new StorageFolder[full.Length];
            // Each subfolder is path-backed, so its own listing is read from disk only when it is
            // queried.
            for (int i = 0; i < full.Length; i++) result[i] = FromTempPath(full[i]);
            return result;
        }
        catch (IOException) { return Array.Empty<StorageFolder>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<StorageFolder>(); }
    }
}
