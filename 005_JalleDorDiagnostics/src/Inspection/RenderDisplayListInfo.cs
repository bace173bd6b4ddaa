/*
 * Carries display-list data: each command has a required op and summary, its index, and optional
 * bounds and node id; the list info holds overall bounds, a count, optional commands and a byte
 * buffer.
 */
using System;
using System.Collections.Generic;

namespace JalleDor.Diagnostics.Inspection;

/// <summary>Describes one recorded command in a display list.</summary>
public sealed class RenderDisplayListCommand
{
    public RenderDisplayListCommand(int index, string op, string summary)
    {
        Index = index;
        Op = op ?? throw new ArgumentNullException(nameof(op));
        Summary = summary ?? throw new ArgumentNullException(nameof(summary));
    }

    public int Index { get; }
    public string Op { get; }
    public string Summary { get; }
    public Rect? Bounds { get; set; }
    public long NodeId { get; set; }
}

/// <summary>The display list for one render tree.</summary>
public sealed class RenderDisplayListInfo
{
    public Rect Bounds { get; set; }
    /// <summary>
    /// CommandCount has its own setter, so nothing here keeps it equal to Commands.Count.
    /// </summary>
    public int CommandCount { get; set; }
    public IReadOnlyList<RenderDisplayListCommand>? Commands { get; set; }
    public ReadOnlyMemory<byte> Binary { get; set; }
}
