using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace JalleDor.Platform
{
    /// Filter pair used by <see cref="FilePickerOptions.FileTypes"/>.
    /// Darwin has additional AppKit fallback properties used for compatibility.
    public sealed class FilePickerFileType
    {
        public FilePickerFileType(string name)
        {
            // Name must not be null. Patterns, MimeTypes and the Apple identifiers start empty and
            // are filled by the caller.
            Name = name ?? throw new ArgumentNullException(nameof(name));
        }

        public string Name { get; }
        public IList<string> Patterns { get; } = new List<string>();
        public IList<string> MimeTypes { get; } = new List<string>();
        public IList<string> AppleUniformTypeIdentifiers { get; } = new List<string>();
    }

    /// Options shared by the file and folder pickers exposed by <see cref="StorageProvider"/>.
    public sealed class FilePickerOptions
    {
        public string? Title { get; set; }
        public string? SuggestedFileName { get; set; } // save dialogs
        public string? DefaultExtension { get; set; } // save dialogs
        public bool AllowMultiple { get; set; } // open dialogs
        /// <summary>
        /// Get-only and initially empty. An empty list applies no type filter of this type.
        /// </summary>
        public IList<FilePickerFileType> FileTypes { get; } = new List<FilePickerFileType>();
    }

    /// File object returned by desktop storage pickers.
    public abstract class StorageFile
    {
        protected StorageFile() { }

        public abstract string Name { get; }
        public abstract string Path { get; }
        /// Returns the current file size. Returns -1 when the backend cannot report it.
        public virtual Task<long> GetSizeAsync() => Task.FromResult(-1L);
        public abstract Task<Stream> OpenReadAsync();
        public abstract Task<Stream> OpenWriteAsync();

        /// <summary>
        /// Prefers Path and falls back to Name when Path is empty. Path must not be null, or the
        /// Length read throws.
        /// </summary>
        public override string ToString()
        {
            var path = Path;
            return path.Length > 0 ? path : Name;
        }
    }

    /// Folder object returned by desktop storage pickers.
    public abstract class StorageFolder
    {
        protected StorageFolder() { }

        public abstract string Name { get; }
        public abstract string Path { get; }

        /// These methods return the folder's current contents. They default to
        /// empty when the backend cannot enumerate the folder.
        public virtual Task<IReadOnlyList<StorageFile>> GetFilesAsync() =>
            Task.FromResult<IReadOnlyList<StorageFile>>(Array.Empty<StorageFile>());

        /// <summary>
        /// The default returns the shared empty array, so it allocates nothing per call.
        /// </summary>
        public virtual Task<IReadOnlyList<StorageFolder>> GetFoldersAsync() =>
            Task.FromResult<IReadOnlyList<StorageFolder>>(Array.Empty<StorageFolder>());

        public override string ToString()
        {
            var path = Path;
            return path.Length > 0 ? path : Name;
        }
    }

    /// Backend service for file and folder dialogs. Prefer app-provided save data
    /// for small mobile content; this service is intended for user-selected files.
    public abstract class StorageProvider
    {
        protected StorageProvider() { }

        public abstract Task<IReadOnlyList<StorageFile>> OpenFilesAsync(FilePickerOptions options);

        public virtual async Task<StorageFile?> OpenFileAsync(FilePickerOptions options)
        {
            // ConfigureAwait(false) means the continuation may run off the UI thread. An empty
            // result becomes null, and only the first of several files is kept.
            var files = await OpenFilesAsync(options).ConfigureAwait(false);
            return files.Count > 0 ? files[0] : null;
        }

        public abstract Task<StorageFile?> SaveFileAsync(FilePickerOptions options);
        public abstract Task<StorageFolder?> OpenFolderAsync(FilePickerOptions options);

        /// <summary>
        /// Both lookups return null unless a backend overrides them, so path-based access is
        /// unavailable by default.
        /// </summary>
        public virtual Task<StorageFile?> TryGetFileFromPathAsync(string path) => Task.FromResult<StorageFile?>(null);
        public virtual Task<StorageFolder?> TryGetFolderFromPathAsync(string path) => Task.FromResult<StorageFolder?>(null);
    }
}
