/*
 * Scripts the answers for file and folder pickers and offers helpers that make memory-backed or
 * disk-backed storage items. Tests enqueue responses first. Each picker call then records its
 * options and takes the oldest queued response for that picker, or an empty list or null once that
 * queue is empty. Recorded requests and queued responses are cleared separately. Disk-backed items
 * are created under TempRoot, where path checks reject names that resolve outside it, and
 * CleanupTempDirectory removes the whole root.
 */
using JalleDor.Platform;

namespace JalleDor.Headless;

public sealed class HeadlessStorageProvider : StorageProvider
{
    private readonly Queue<IReadOnlyList<StorageFile>> _openQueue = new();
    private readonly Queue<StorageFile?> _saveQueue = new();
    private readonly Queue<StorageFolder?> _folderQueue = new();
    private readonly List<FilePickerOptions> _openRequests = new();
    private readonly List<FilePickerOptions> _saveRequests = new();
    private readonly List<FilePickerOptions> _folderRequests = new();

    /// <summary>
    /// A null or empty argument falls back to a JalleDor.Headless folder under the system temp
    /// directory. The folder is created only when a temp item is made.
    /// </summary>
    public HeadlessStorageProvider(string? tempRoot = null) =>
        TempRoot = string.IsNullOrEmpty(tempRoot) ? Path.Combine(Path.GetTempPath(), "JalleDor.Headless") : tempRoot!;

    public string TempRoot { get; }
    public IReadOnlyList<FilePickerOptions> OpenFilesRequests => _openRequests;
    public IReadOnlyList<FilePickerOptions> SaveFileRequests => _saveRequests;
    public IReadOnlyList<FilePickerOptions> OpenFolderRequests => _folderRequests;
    public int PendingOpenFiles => _openQueue.Count;
    public int PendingSaveFiles => _saveQueue.Count;
    public int PendingFolders => _folderQueue.Count;

    public void EnqueueOpenFiles(params StorageFile[] files) =>
        EnqueueOpenFiles((IEnumerable<StorageFile>)(files ?? throw new ArgumentNullException(nameof(files))));

    public void EnqueueOpenFiles(IEnumerable<StorageFile> files)
    {
        if (files is null) throw new ArgumentNullException(nameof(files));
        // Copying into a new list freezes the response, so later changes to the caller's
        // collection do not alter it. A null element is rejected before anything is queued.
        var list = new List<StorageFile>();
        foreach (var file in files)
            list.Add(file ?? throw new ArgumentException("Files cannot contain null.", nameof(files)));
        _openQueue.Enqueue(list);
    }

    /// <summary>
    /// A null file queues an empty list, which still uses up one OpenFilesAsync call.
    /// </summary>
    public void EnqueueOpenFile(StorageFile file) => EnqueueOpenFiles(file is null ? Array.Empty<StorageFile>() : new[] { file });

    /// <summary>
    /// Queuing null makes the next SaveFileAsync report that no file was chosen.
    /// </summary>
    public void EnqueueSaveFile(StorageFile? file) => _saveQueue.Enqueue(file);

    public void EnqueueOpenFolder(StorageFolder? folder) => _folderQueue.Enqueue(folder);

    public void ClearQueue()
    {
        _openQueue.Clear();
        _saveQueue.Clear();
        _folderQueue.Clear();
    }

    public void ClearRequests()
    {
        _openRequests.Clear();
        _saveRequests.Clear();
        _folderRequests.Clear();
    }

    public override Task<IReadOnlyList<StorageFile>> OpenFilesAsync(FilePickerOptions options)
    {
        // Options are recorded before the queue is checked, so every call is logged even when
        // nothing was queued.
        _openRequests.Add(options ?? throw new ArgumentNullException(nameof(options)));
        return Task.FromResult(_openQueue.Count > 0 ? _openQueue.Dequeue() : Array.Empty<StorageFile>());
    }

    public override Task<StorageFile?> SaveFileAsync(FilePickerOptions options)
    {
        _saveRequests.Add(options ?? throw new ArgumentNullException(nameof(options)));
        return Task.FromResult<StorageFile?>(_saveQueue.Count > 0 ? _saveQueue.Dequeue() : null);
    }

    public override Task<StorageFolder?> OpenFolderAsync(FilePickerOptions options)
    {
        _folderRequests.Add(options ?? throw new ArgumentNullException(nameof(options)));
        return Task.FromResult<StorageFolder?>(_folderQueue.Count > 0 ? _folderQueue.Dequeue() : null);
    }

    public override Task<StorageFile?> TryGetFileFromPathAsync(string path)
    {
        if (string.IsNullOrEmpty(path)) return Task.FromResult<StorageFile?>(null);
        try
        {
            if (!File.Exists(path)) return Task.FromResult<StorageFile?>(null);
            // The returned file is path-backed with an absolute path. An invalid path raises
            // ArgumentException or NotSupportedException, and either one maps to null.
            return Task.FromResult<StorageFile?>(HeadlessStorageFile.FromTempPath(Path.GetFullPath(path)));
        }
        catch (ArgumentException) { return Task.FromResult<StorageFile?>(null); }
        catch (NotSupportedException) { return Task.FromResult<StorageFile?>(null); }
    }

    public override Task<StorageFolder?> TryGetFolderFromPathAsync(string path)
    {
        if (string.IsNullOrEmpty(path)) return Task.FromResult<StorageFolder?>(null);
        try
        {
            if (!Directory.Exists(path)) return Task.FromResult<StorageFolder?>(null);
            return Task.FromResult<StorageFolder?>(HeadlessStorageFolder.FromTempPath(Path.GetFullPath(path)));
        }
        catch (ArgumentException) { return Task.FromResult<StorageFolder?>(null); }
        catch (NotSupportedException) { return Task.FromResult<StorageFolder?>(null); }
    }

    /// <summary>
    /// The file is memory-backed and not placed under TempRoot, so CleanupTempDirectory does not
    /// affect it.
    /// </summary>
    public HeadlessStorageFile CreateFile(string name, byte[]? content = null) =>
        new(name, content);

    public HeadlessStorageFile CreateFile(string name, string text) =>
        new(name, System.Text.Encoding.UTF8.GetBytes(text ?? throw new ArgumentNullException(nameof(text))));

    public HeadlessStorageFolder CreateFolder(string name) => new(name);

    // 在 TempRoot 之下创建由宿主文件系统支撑的临时文件 / 文件夹。
    public HeadlessStorageFile CreateTempFile(string name, byte[]? content = null)
    {
        string full = ResolveTempPath(name);
        string? directory = Path.GetDirectoryName(full);
        // Creates intermediate folders for nested names such as "logs/a.txt". An existing file
        // with the same name is overwritten.
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        File.WriteAllBytes(full, content ?? Array.Empty<byte>());
        return HeadlessStorageFile.FromTempPath(full);
    }

    public HeadlessStorageFile CreateTempFile(string name, string text) =>
        CreateTempFile(name, System.Text.Encoding.UTF8.GetBytes(text ?? throw new ArgumentNullException(nameof(text))));

    public HeadlessStorageFolder CreateTempFolder(string name)
    {
        string full = ResolveTempPath(name);
        Directory.CreateDirectory(full);
        return HeadlessStorageFolder.FromTempPath(full);
    }

    public void CleanupTempDirectory()
    {
        try {
            // Deletes TempRoot and all of its contents. I/O and permission failures are swallowed,
            // so a locked file may leave the root only partly removed.
            if (Directory.Exists(TempRoot)) Directory.Delete(TempRoot, recursive: true);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) { }
    }

    private string ResolveTempPath(string name)
    {
        if (name is null) throw new ArgumentNullException(nameof(name));
        if (name.Length == 0) throw new ArgumentException("The temporary name cannot be empty.", nameof(name));
        // Both paths are made absolute so that ".." segments are resolved before the containment
        // check.
        string root = Path.GetFullPath(TempRoot);
        string combined = Path.GetFullPath(Path.Combine(root, name));
        if (!IsUnder(root, combined))
            throw new ArgumentException("The temporary path must stay under TempRoot.", nameof(name));
        // The root is created only after the name passes the check.
        Directory.CreateDirectory(root);
        return combined;
    }

    private static bool IsUnder(string root, string path)
    {
        root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Requiring a separator right after the root blocks sibling names. For example, root
        // "/tmp/JD" and path "/tmp/JD2/x" share a prefix, but path[7] is '2', so the result is
        // false. A path equal to the root, such as one from the name ".", fails the length test.
        // The comparison is ordinal, so case must match exactly.
        return path.Length > root.Length && path.StartsWith(root, StringComparison.Ordinal)
            && (path[root.Length] == Path.DirectorySeparatorChar || path[root.Length] == Path.AltDirectorySeparatorChar);
    }
}
