/*
 * Holds three overlay flags and the LayoutGrids id list, which starts as an empty array rather
 * than null.
 */
using System;
using System.Collections.Generic;

namespace JalleDor.Diagnostics.Inspection;

/// <summary>Which persistent overlays to show.</summary>
public sealed class OverlayShowOptions
{
    public bool Rulers { get; set; }
    public bool HitTargets { get; set; }
    public bool Touches { get; set; }
    public IReadOnlyList<long> LayoutGrids { get; set; } = Array.Empty<long>();
}
