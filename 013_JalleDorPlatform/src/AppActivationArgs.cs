namespace JalleDor.Platform;

using System;
using System.Collections.Generic;

/// <summary>Cold-start or warm-activation launch reason. A missing URI is null and missing files are an empty list.</summary>
public sealed class AppActivationArgs
{
    public AppActivationArgs(AppActivationKind kind, Uri? uri = null, IReadOnlyList<StorageFile>? files = null)
    {
        Kind = kind;
        Uri = uri;
        // Null becomes a shared empty array, so Files is never null; a supplied list is stored by
        // reference.
        Files = files ?? Array.Empty<StorageFile>();
    }

    public AppActivationKind Kind { get; }
    public Uri? Uri { get; }
    public IReadOnlyList<StorageFile> Files { get; }
}
