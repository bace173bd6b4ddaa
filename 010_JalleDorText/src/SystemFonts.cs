/*
 * Finds the platform's font folders and reads font files. SystemFonts picks folders by runtime
 * checks and lazily builds one shared provider over them. FontFileData either returns a file's
 * bytes read whole, or a read-only memory map wrapped as a MemoryManager. The caller must dispose
 * the returned owner to release the map.
 */
using System.Buffers;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using JalleDor.Graphics.Text;

namespace JalleDor.Text;

/// <summary>
/// The operating system's fonts: <see cref="Default"/> is a <see cref="DirectorySystemFontProvider"/>
/// over the platform's usual font folders.
/// </summary>
public static class SystemFonts
{
    /// <summary>
    /// Default sets this once through LazyInitializer.EnsureInitialized, so it stays null until
    /// then. If several threads make the first call together, the factory may run more than once,
    /// but only one provider is stored and returned.
    /// </summary>
    private static SystemFontProvider s_default;

    /// <summary>The provider over this platform's font folders, created on first use.</summary>
    public static SystemFontProvider Default =>
        LazyInitializer.EnsureInitialized(ref s_default, () => new DirectorySystemFontProvider(GetFontDirectories()));

    /// <summary>The font folders of the running platform, in search order.</summary>
    public static IReadOnlyList<string> GetFontDirectories()
    {
        var dirs = new List<string>();
        // The user profile path can be empty. Every use checks its length, so no relative path
        // such as Library/Fonts is ever added.
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts"));
            dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts"));
        }
        else if (IsAndroidPlatform())
        {
            dirs.Add("/system/fonts");
            dirs.Add("/product/fonts");
        }
        else if (IsHarmonyOsPlatform())
        {
            dirs.Add("/system/fonts");
        }
        else if (IsMacOsPlatform() || IsIosPlatform())
        {
            dirs.Add("/System/Library/Fonts");
            dirs.Add("/Library/Fonts");
            if (home.Length > 0) dirs.Add(Path.Combine(home, "Library", "Fonts"));
        }
        else
        {
            // XDG_DATA_HOME is used when it is non-empty. Otherwise the folder is
            // home/.local/share, and it is skipped when there is no home.
            string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } x ? x
                : home.Length > 0 ? Path.Combine(home, ".local", "share") : null;
            if (dataHome != null) dirs.Add(Path.Combine(dataHome, "fonts"));
            if (home.Length > 0) dirs.Add(Path.Combine(home, ".fonts"));
            dirs.Add("/usr/local/share/fonts");
            dirs.Add("/usr/share/fonts");
        }
        return dirs;
    }

    public static bool IsAndroidPlatform() => OperatingSystem.IsAndroid();

    public static bool IsIosPlatform() => OperatingSystem.IsIOS() || OperatingSystem.IsTvOS() || OperatingSystem.IsMacCatalyst();

    public static bool IsMacOsPlatform() => OperatingSystem.IsMacOS();

    /// <summary>
    /// HarmonyOS runs on a Linux kernel, so it is told apart from Linux by a system file or a
    /// non-empty OHOS_VERSION variable.
    /// </summary>
    public static bool IsHarmonyOsPlatform() =>
        OperatingSystem.IsLinux() && (File.Exists("/system/etc/hmos_version") ||
            Environment.GetEnvironmentVariable("OHOS_VERSION") is { Length: > 0 });
}

/// <summary>Reads font files: memory-mapped when possible, so large collections are not copied.</summary>
internal static class FontFileData
{
    /// <summary>The bytes of <paramref name="path"/>; <paramref name="owner"/> releases them (null when none).</summary>
    public static ReadOnlyMemory<byte> Open(string path, out IDisposable owner)
    {
        // Owner stays null on the read-whole path.
        owner = null;
        long length = new FileInfo(path).Length;
        // Files under 64 KiB are read into an array, and larger files are mapped.
        if (length < 64 * 1024 || length > int.MaxValue)
            return File.ReadAllBytes(path);
        var manager = new MappedMemory(path, (int) length);
        owner = manager;
        return manager.Memory;
    }

    /// <summary>
    /// Exposes the mapped view as Memory&lt;byte&gt; without copying. The pointer stays valid until
    /// Dispose.
    /// </summary>
    private sealed unsafe class MappedMemory : MemoryManager<byte>
    {
        private readonly MemoryMappedFile _file;
        private readonly MemoryMappedViewAccessor _view;
        private readonly byte* _pointer;
        private readonly int _length;

        public MappedMemory(string path, int length)
        {
            _file = MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
            _view = _file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            byte* p = null;
            // AcquirePointer keeps the view handle referenced until ReleasePointer in Dispose.
            _view.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
            // PointerOffset is added because the view's base pointer can sit before the requested
            // start of the file.
            _pointer = p + _view.PointerOffset;
            _length = length;
        }

        public override Span<byte> GetSpan() => new(_pointer, _length);

        /// <summary>
        /// Pinning is a no-op because mapped memory is not moved by the garbage collector.
        /// </summary>
        public override MemoryHandle Pin(int elementIndex = 0) => new(_pointer + elementIndex);

        public override void Unpin() { }

        /// <summary>
        /// The pointer is released before the view and the file are disposed, in the reverse order
        /// of acquisition.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _view.SafeMemoryMappedViewHandle.ReleasePointer();
            _view.Dispose();
            _file.Dispose();
        }
    }
}
