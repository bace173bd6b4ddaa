using System;

namespace JalleDor.Diagnostics.Protocol;

/// <summary>
/// A binary payload a domain command returns alongside its JSON result; delivered as a
/// separate transport message tagged with the id in the response's top-level <c>blobs</c>
/// so large buffers stay binary end-to-end.
/// </summary>
public sealed class DevToolsBlob
{
    /// <summary>
    /// The response's "length" field is Data.Length, so Data must be exactly the payload being
    /// sent.
    /// </summary>
    internal DevToolsBlob(string id, ReadOnlyMemory<byte> data, string mimeType)
    {
        Id = id;
        Data = data;
        MimeType = mimeType;
    }

    public string Id { get; }

    public ReadOnlyMemory<byte> Data { get; }

    public string MimeType { get; }
}
