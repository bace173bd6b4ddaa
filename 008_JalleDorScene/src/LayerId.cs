using System;
using System.Globalization;

namespace JalleDor.Scene;

/// <summary>
/// Stable identifier for a layer across composite frames.
/// </summary>
/// <remarks>
/// For normal layers the UI thread derives the id from the underlying
/// element's id stamp (not the element instance), so that recompositions
/// that preserve element identity preserve layer identity and
/// <c>LayerCacheEntity</c> lineage (§5.3).
/// </remarks>
public readonly struct LayerId : IEquatable<LayerId>
{
    public LayerId(long value) => Value = value;

    public long Value { get; }

    /// <summary>
    /// default(LayerId) and any id of value 0 are None, so FromElementId(0) also yields None.
    /// </summary>
    public static LayerId None => default;
    public bool IsNone => Value == 0;

    /// <summary>Derive a layer id from the underlying element id stamp.</summary>
    public static LayerId FromElementId(long elementId) => new LayerId(elementId);

    public static bool operator ==(LayerId a, LayerId b) => a.Equals(b);
    public static bool operator !=(LayerId a, LayerId b) => !a.Equals(b);

    public bool Equals(LayerId other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is LayerId other && Equals(other);

    /// <summary>
    /// Both 32-bit halves feed the hash, so ids that differ only above bit 31 are not folded
    /// together by truncation.
    /// </summary>
    public override int GetHashCode() => HashCodeCompat.Combine((int)Value, (int)(Value >> 32));

    public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
}
