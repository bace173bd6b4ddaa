using System.Buffers;
using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.CompilerServices;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>How a <c>calc()</c> function boundary is rendered.</summary>
internal enum CalcWriteMode : byte {
    /// <summary>
    /// CalcTop is 0, so a default write mode is CalcTop.
    /// </summary>
    CalcTop,
    Nested,
    BareTop
}
