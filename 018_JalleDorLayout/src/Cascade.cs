using System;
using System.Runtime.CompilerServices;
using JalleDor.Foundation;

namespace JalleDor.Layout;

#region Border

/// <summary>One side's border-collapse resolution outcome, with its provenance.</summary>
public readonly struct CollapsedBorderSegment {
    internal CollapsedBorderSegment(float width, TableBorderStyle style, LayoutNode source, TableBorderSide side, TableBorderOrigin origin) {
        this.Width = width;
        this.Style = style;
        this.Source = source;
        this.Side = side;
        this.Origin = origin;
    }

    /// <summary>Resolved paint extent, project units.</summary>
    public float Width { get; }

    /// <summary>Resolved border style.</summary>
    public TableBorderStyle Style { get; }

    /// <summary>Winning element's node.</summary>
    public LayoutNode Source { get; }

    /// <summary>Winning element's side.</summary>
    public TableBorderSide Side { get; }

    /// <summary>How the winning declaration was authored, see <see cref="TableBorderOrigin"/>.</summary>
    public TableBorderOrigin Origin { get; }

    /// <summary>True when <see cref="Width"/> &gt; 0 and <see cref="Style"/> is neither <see langword="none"/> nor <see langword="hidden"/>.</summary>
    public bool IsVisible => this.Width > 0 && Style is not TableBorderStyle.None and not TableBorderStyle.Hidden;

    /// <summary>Total order "wins more than": width, then style, then origin.</summary>
    public bool Beats(in CollapsedBorderSegment other) => this.Width > other.Width || (this.Width == other.Width && (this.Style > other.Style || (this.Style == other.Style && this.Origin > other.Origin)));
}

#endregion

#region Table

/// <summary><see href="https://www.w3.org/TR/css-tables-3/#border-collapse">CSS Table Level 3 §17.6.2.1</see>, column groups out of scope. Arrays are owned and reused.</summary>
public sealed class TableCollapsedBorders {
    /// <summary>Length <c>cols + 1</c>; line <c>c</c>'s segments border columns <c>c-1</c> and <c>c</c>.</summary>
    internal float[] _colLines = Array.Empty<float>();

    /// <summary>Length <c>rows + 1</c>.</summary>
    internal float[] _rowLines = Array.Empty<float>();
    /// <summary>Per-frame snapped line positions; recomputed, never cached, since they depend on the root origin.</summary>
    internal float[] _snapCols = Array.Empty<float>();
    internal float[] _snapRows = Array.Empty<float>();

    /// <summary>Horizontal segments, <c>[line * cols + column]</c>.</summary>
    internal CollapsedBorderSegment[] _h = Array.Empty<CollapsedBorderSegment>();
    /// <summary>Vertical segments, <c>[line * rows + row]</c>.</summary>
    internal CollapsedBorderSegment[] _v = Array.Empty<CollapsedBorderSegment>();

    /// <summary>
    /// These are the strides for the _h and _v indexing, and must agree with the array lengths.
    /// </summary>
    internal int _rows, _cols;
    internal float _maxWidth;
    internal bool _snapValid;

    /// <summary>Grid extent in rows.</summary>
    public int RowCount => this._rows;

    /// <summary>Grid extent in columns.</summary>
    public int ColumnCount => this._cols;

    /// <summary>Maximum extent of any one border.</summary>
    public float MaxWidth => this._maxWidth;

    /// <summary>
    /// No bounds checks beyond the array's own, so line must lie in 0..cols.
    /// </summary>
    public float ColumnLine(int line) => this._colLines[line];

    public float RowLine(int line) => this._rowLines[line];

    /// <summary>
    /// The snapped arrays are empty until Snap sizes them, so reading earlier throws.
    /// </summary>
    public float SnappedColumnLine(int line) => this._snapCols[line];

    public float SnappedRowLine(int line) => this._snapRows[line];

    public CollapsedBorderSegment Horizontal(int line, int column) => this._h[line * this._cols + column];

    public CollapsedBorderSegment Vertical(int line, int row) => this._v[line * this._rows + row];

    /// <summary>Recomputes the per-frame snapped line arrays; returns whether anything changed, so layout can invalidate on a
    /// root origin shift without re-running.</summary>
    internal bool Snap(float absX, float absY, float devLeft, float devTop, float scale) {
        // The first call, or any call after _snapValid is cleared, always reports a change.
        var changed = !this._snapValid;
        this._snapValid = true;
        // A new array starts zeroed, so resizing counts as a change even if the loop writes
        // nothing new.
        if (this._snapCols.Length != this._colLines.Length) {
            this._snapCols = new float[this._colLines.Length];
            changed = true;
        }

        if (this._snapRows.Length != this._rowLines.Length) {
            this._snapRows = new float[this._rowLines.Length];
            changed = true;
        }

        for (var i = 0; i < this._colLines.Length; i++) {
            // The line's absolute position is snapped to device pixels, offset by devLeft, then
            // divided by scale back to project units relative to the snapped origin. If the result
            // is NaN it never equals the stored value, so Snap reports a change every time.
            var snapped = (LayoutEngine.DevicePixel(absX + this._colLines[i], scale) - devLeft) / scale;
            if (this._snapCols[i] != snapped) {
                this._snapCols[i] = snapped;
                changed = true;
            }
        }

        for (var i = 0; i < this._rowLines.Length; i++) {
            var snapped = (LayoutEngine.DevicePixel(absY + this._rowLines[i], scale) - devTop) / scale;
            if (this._snapRows[i] != snapped) {
                this._snapRows[i] = snapped;
                changed = true;
            }
        }

        return changed;
    }
}

#endregion

#region Sizing

/// <summary>Per-side border styles, <see href="https://www.w3.org/TR/css-tables-3/#border-collapse">CSS Table Level 3 §17.6.2.1</see>.</summary>
public readonly record struct TableBorderStyles(TableBorderStyle Top, TableBorderStyle Right, TableBorderStyle Bottom, TableBorderStyle Left) {
    /// <summary>
    /// Any value other than Top, Right or Bottom, including undefined ones, reads as Left.
    /// </summary>
    public TableBorderStyle this[TableBorderSide side] => side switch {
        TableBorderSide.Top => Top,
        TableBorderSide.Right => Right,
        TableBorderSide.Bottom => Bottom,
        _ => Left
    };
}

#endregion

#region Constraints

/// <summary>Packed layout request, used as a memo key.</summary>
internal struct LayoutInput {
    /// <summary>
    /// Bits 0-1 and 2-3 hold the width and height AvailableSpaceKind. Bits 4-9 are single flags,
    /// and bits 10-15 are unused.
    /// </summary>
    const ushort ModeMask = 1 << 4;
    const ushort SizingMask = 1 << 5;
    const ushort ReqBaselineMask = 1 << 6;
    const ushort ReqLastBaselineMask = 1 << 7;
    const ushort WidthOnlyMask = 1 << 8;

    internal const ushort OutputHasLastBaselineMask = 1 << 9;

    public float KnownWidth, KnownHeight, ParentWidth, ParentHeight;
    // ReSharper disable once InconsistentNaming
    private float _availW, _availH;
    // ReSharper disable once InconsistentNaming
    private ushort _flags;

    internal bool OutputHasLastBaseline {
        readonly get => (this._flags & OutputHasLastBaselineMask) != 0;
        set => this._flags = value ? (ushort)(this._flags | OutputHasLastBaselineMask) : (ushort)(this._flags & ~OutputHasLastBaselineMask);
    }

    public AvailableSpace AvailableWidth {
        readonly get => FromParts((AvailableSpaceKind)(this._flags & 0b11), this._availW);
        set {
            this._availW = value.Value;
            // Only two bits per axis, so kind values above 3 would be truncated. The other flag
            // bits are preserved.
            this._flags = (ushort)((this._flags & ~0b11) | ((byte)value.Kind & 0b11));
        }
    }

    public AvailableSpace AvailableHeight {
        readonly get => FromParts((AvailableSpaceKind)((this._flags >> 2) & 0b11), this._availH);
        set {
            this._availH = value.Value;
            this._flags = (ushort)((this._flags & ~(0b11 << 2)) | (((byte)value.Kind & 0b11) << 2));
        }
    }

    static AvailableSpace FromParts(AvailableSpaceKind kind, float value) => kind switch {
        AvailableSpaceKind.Definite => AvailableSpace.Definite(value),
        AvailableSpaceKind.MinContent => AvailableSpace.MinContent,
        _ => AvailableSpace.MaxContent
    };

    public RunMode Mode {
        // A cleared bit reads as ComputeSize, so a default LayoutInput is ComputeSize, Inherent,
        // with no baseline requests.
        readonly get => (this._flags & ModeMask) != 0 ? RunMode.PerformLayout : RunMode.ComputeSize;
        set => this._flags = value == RunMode.PerformLayout ? (ushort)(this._flags | ModeMask) : (ushort)(this._flags & ~ModeMask);
    }

    public SizingMode Sizing {
        readonly get => (this._flags & SizingMask) != 0 ? SizingMode.Content : SizingMode.Inherent;
        set => this._flags = value == SizingMode.Content ? (ushort)(this._flags | SizingMask) : (ushort)(this._flags & ~SizingMask);
    }

    public bool RequestBaseline {
        readonly get => (this._flags & ReqBaselineMask) != 0;
        set => this._flags = value ? (ushort)(this._flags | ReqBaselineMask) : (ushort)(this._flags & ~ReqBaselineMask);
    }

    public bool RequestLastBaseline {
        readonly get => (this._flags & ReqLastBaselineMask) != 0;
        set => this._flags = value ? (ushort)(this._flags | ReqLastBaselineMask) : (ushort)(this._flags & ~ReqLastBaselineMask);
    }

    public bool WidthOnly {
        readonly get => (this._flags & WidthOnlyMask) != 0;
        set => this._flags = value ? (ushort)(this._flags | WidthOnlyMask) : (ushort)(this._flags & ~WidthOnlyMask);
    }

    /// <summary>
    /// Same bit as Mode, read without building the enum.
    /// </summary>
    public readonly bool IsPerform => (this._flags & ModeMask) != 0;

    /// <summary>
    /// Treats two NaNs as equal so undefined sizes still match. Also 0 equals -0.
    /// </summary>
    static bool Same(float a, float b) => a == b || (float.IsNaN(a) && float.IsNaN(b));

    public readonly bool SameKey(in LayoutInput o) {
        // This entry can answer o when the sizes match (NaN equals NaN) and both axis kinds and
        // the Sizing bit (mask bits 0-3 and 5) match. Mode is not compared. An axis value is
        // compared only when its kind bits are zero. A baseline request on o needs one here, but
        // not the other way round. A width-only entry serves only width-only queries. Bit 9 is
        // ignored.
        if (Same(this.KnownWidth, o.KnownWidth) && Same(this.KnownHeight, o.KnownHeight) && Same(this.ParentWidth, o.ParentWidth) && Same(this.ParentHeight, o.ParentHeight) && ((this._flags & 0b10_1111) == (o._flags & 0b10_1111)) &&
            (((this._flags & 0b11) != 0) || Same(this._availW, o._availW)) && (((this._flags >> 2) & 0b11) != 0 || Same(this._availH, o._availH)) && (this.RequestBaseline == o.RequestBaseline || !o.RequestBaseline) && (this.RequestLastBaseline == o.RequestLastBaseline || !o.RequestLastBaseline) && (!this.WidthOnly || o.WidthOnly)) {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Stricter than SameKey. Mode and both baseline requests must be equal, not just covered.
    /// </summary>
    public readonly bool SameAs(in LayoutInput o) => this.Mode == o.Mode && this.SameKey(in o) && this.RequestBaseline == o.RequestBaseline && this.RequestLastBaseline == o.RequestLastBaseline;
}

/// <summary>Result of one layout run: width, height and baselines.</summary>
internal struct LayoutOutput {
    public float Width, Height, Baseline, LastBaseline;
    public bool HasLastBaseline;

    public LayoutOutput(float width, float height, float baseline = float.NaN) {
        this.Width = width;
        this.Height = height;
        this.Baseline = baseline;
        // NaN marks "no last baseline", and Last then falls back to Baseline.
        this.LastBaseline = float.NaN;
        this.HasLastBaseline = false;
    }

    /// <summary>Falls back to <see cref="Baseline"/> when there is no last baseline.</summary>
    public readonly float Last => this.HasLastBaseline ? this.LastBaseline : this.Baseline;
}

/// <summary>A full (<see cref="Input"/>, <see cref="Output"/>) memo row.</summary>
internal struct CacheEntry {
    public LayoutInput Input;
    public float Width, Height, Baseline, LastBaseline;

    /// <summary>Captures <see cref="Input"/> by value.</summary>
    public CacheEntry(in LayoutInput input, in LayoutOutput output) {
        this.Input = input;
        // The output's last-baseline flag rides in the key's spare bit 9, which SameKey's
        // comparisons leave out, so it never affects matching.
        this.Input.OutputHasLastBaseline = output.HasLastBaseline;
        this.Width = output.Width;
        this.Height = output.Height;
        this.Baseline = output.Baseline;
        this.LastBaseline = output.LastBaseline;
    }

    /// <summary>
    /// HasLastBaseline is rebuilt from that flag bit, not stored separately.
    /// </summary>
    public readonly LayoutOutput Output => new() {
        Width = this.Width,
        Height = this.Height,
        Baseline = this.Baseline,
        LastBaseline = this.LastBaseline,
        HasLastBaseline = this.Input.OutputHasLastBaseline
    };
}

/// <summary>Style-derived sizes and min/max limits.</summary>
internal struct StyleSizes {
    public float Width, Height;
    public float MinWidth, MinHeight, MaxWidth, MaxHeight;

    public bool HeightFromRatio;

    /// <summary>
    /// NaN stays NaN, because Math.Min/Max would propagate it anyway. Clamp applies the max first,
    /// so min wins on conflict. For example, Width 50, Min 80, Max 60 gives 80.
    /// </summary>
    readonly public float ClampedWidth => float.IsNaN(this.Width) ? float.NaN : LayoutMath.Clamp(this.Width, this.MinWidth, this.MaxWidth);

    readonly public float ClampedHeight => float.IsNaN(this.Height) ? float.NaN : LayoutMath.Clamp(this.Height, this.MinHeight, this.MaxHeight);

    /// <param name="pbW">Becomes <see cref="MinWidth"/>, so the padding+border floor applies even with no styles.</param>
    public static StyleSizes Unconstrained(float pbW, float pbH) => new StyleSizes {
        Width = float.NaN,
        Height = float.NaN,
        MinWidth = pbW,
        MinHeight = pbH,
        MaxWidth = float.PositiveInfinity,
        MaxHeight = float.PositiveInfinity
    };
}

#endregion

#region Arithmetic

/// <summary>Shared layout arithmetic.</summary>
internal static class LayoutMath {
    /// <summary>
    /// Finite lengths are bounded to ±1e9 by Lim.
    /// </summary>
    public const float MaxLength = 1e9f;

    public const float MaxFactor = 1e9f;

    /// <summary><c>MIN(MAX(min, v), max)</c>.</summary>
    public static float Clamp(float v, float min, float max) => Math.Max(min, Math.Min(v, max));

    // ReSharper disable once InconsistentNaming
    public static float Or(float a, float b) => float.IsNaN(a) ? b : a;

    public static bool IsDef(float v) => !float.IsNaN(v);

    /// <summary>Bounds finite values to <see cref="MaxLength"/>; infinities stay.</summary>
    public static float Lim(float v) => float.IsInfinity(v) ? v : v > MaxLength ? MaxLength : v < -MaxLength ? -MaxLength : v;
}

#endregion
