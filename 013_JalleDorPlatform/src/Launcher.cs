namespace JalleDor.Platform;

using System;

/// <summary>Open an HTTP(S) or ordinary mail URI using the platform's default application.</summary>
public abstract class Launcher
{
    /// <summary>Asynchronously open an HTTP(S) or plain mailto URI. Unsupported launchers return false.</summary>
    public abstract System.Threading.Tasks.Task<bool> LaunchUriAsync(Uri uri);

    /// <summary>Open an existing regular file with its default application.</summary>
    public virtual System.Threading.Tasks.Task<bool> LaunchFileAsync(StorageFile file) => System.Threading.Tasks.Task.FromResult(false);
    /// <summary>
    /// Like LaunchFileAsync, this reports false unless a platform overrides it; nothing is opened
    /// by default.
    /// </summary>
    public virtual System.Threading.Tasks.Task<bool> LaunchFolderAsync(StorageFolder folder) => System.Threading.Tasks.Task.FromResult(false);

    /// <summary>Synchronously indicate whether an absolute HTTP(S) or mailto URI can be opened; other schemes and relative
    /// URIs are rejected. The value is only a static capability test.</summary>
    public virtual bool CanLaunchUri(Uri uri) =>
        uri != null && uri.IsAbsoluteUri && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == "mailto");
}
