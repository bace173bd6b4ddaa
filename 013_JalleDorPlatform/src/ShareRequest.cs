/*
 * Describes content to share; IsEmpty ignores Title, so a request holding only a title still
 * counts as empty.
 */
namespace JalleDor.Platform;

using System;
using System.Collections.Generic;

public sealed class ShareRequest
{
    public string? Title { get; set; }
    public string? Text { get; set; }
    public Uri? Uri { get; set; }
    public IReadOnlyList<StorageFile> Files { get; set; } = Array.Empty<StorageFile>();

    public bool IsEmpty => string.IsNullOrEmpty(Text) && Uri == null && Files.Count == 0;
}
