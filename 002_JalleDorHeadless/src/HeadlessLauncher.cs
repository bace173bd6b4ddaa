using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalleDor.Platform;

namespace JalleDor.Headless;

/// <summary>Records launcher requests without touching the desktop.</summary>
public sealed class HeadlessLauncher : Launcher
{
    private readonly List<Uri> _uriCalls = new();
    private readonly List<StorageFile> _fileCalls = new();
    private readonly List<StorageFolder> _folderCalls = new();

    /// <summary>Gets or sets the result returned by launch methods.</summary>
    public bool Result { get; set; } = true;

    /// <summary>Gets URI launch calls.</summary>
    public IReadOnlyList<Uri> LaunchUriCalls => _uriCalls;

    /// <summary>Gets file launch calls.</summary>
    public IReadOnlyList<StorageFile> LaunchFileCalls => _fileCalls;

    /// <summary>Gets folder launch calls.</summary>
    public IReadOnlyList<StorageFolder> LaunchFolderCalls => _folderCalls;

    /// <summary>Gets the total number of launch calls.</summary>
    public int LaunchCount => _uriCalls.Count + _fileCalls.Count + _folderCalls.Count;

    /// <inheritdoc />
    public override Task<bool> LaunchUriAsync(Uri uri)
    {
        // A null argument returns false and is not recorded, so LaunchCount counts only non-null
        // requests.
        if (uri is null)
        {
            return Task.FromResult(false);
        }

        // Recorded before the CanLaunchUri check, so a rejected URI still counts in LaunchUriCalls
        // and LaunchCount. It returns false whatever Result is.
        _uriCalls.Add(uri);
        if (!CanLaunchUri(uri))
        {
            return Task.FromResult(false);
        }

        return Task.FromResult(Result);
    }

    /// <inheritdoc />
    public override Task<bool> LaunchFileAsync(StorageFile file)
    {
        if (file is null)
        {
            return Task.FromResult(false);
        }

        // Files and folders get no such check and always return Result.
        _fileCalls.Add(file);
        return Task.FromResult(Result);
    }

    /// <inheritdoc />
    public override Task<bool> LaunchFolderAsync(StorageFolder folder)
    {
        if (folder is null)
        {
            return Task.FromResult(false);
        }

        _folderCalls.Add(folder);
        return Task.FromResult(Result);
    }

    /// <summary>Clears all recorded calls.</summary>
    public void ClearCalls()
    {
        _uriCalls.Clear();
        _fileCalls.Clear();
        _folderCalls.Clear();
    }
}
