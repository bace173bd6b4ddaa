using System.Buffers;
using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.CompilerServices;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>
/// Dimensional category of a CSS <c>calc()</c> expression.
/// </summary>
internal enum CalcCategory : byte {
    /// <summary>&lt;number&gt;</summary>
    Number,
    /// <summary>&lt;length&gt;</summary>
    Length,
    /// <summary>&lt;percentage&gt;</summary>
    Percent,
    /// <summary>Mas de un tipo que mezcla dimensiones distintas.</summary>
    LengthPercent,
    /// <summary>&lt;angle&gt;</summary>
    Angle,
    /// <summary>&lt;time&gt;</summary>
    Time,
}
