/*
 * Describes a render layer with a required id and kind; layers nest through Children, forming a
 * tree of these objects.
 */
using System;
using System.Collections.Generic;

namespace JalleDor.Diagnostics.Inspection;

/// <summary>Describes one render layer.</summary>
public sealed class RenderLayerInfo
{
    public RenderLayerInfo(string id, string kind)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Kind = kind ?? throw new ArgumentNullException(nameof(kind));
    }

    public string Id { get; }
    public string Kind { get; }
    public long NodeId { get; set; }
    public Rect Bounds { get; set; }
    public long? MemoryBytes { get; set; }
    /// <summary>
    /// Reasons and Children start as empty arrays rather than null, while MemoryBytes and Note stay
    /// null until set.
    /// </summary>
    public IReadOnlyList<string> Reasons { get; set; } = Array.Empty<string>();
    public long RepaintedFrame { get; set; }
    public IReadOnlyList<RenderLayerInfo> Children { get; set; } = Array.Empty<RenderLayerInfo>();
    public string? Note { get; set; }
}
