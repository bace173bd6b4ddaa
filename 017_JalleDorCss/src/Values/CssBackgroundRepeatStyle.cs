using System.Buffers;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>
/// A single per-axis keyword of a <c>background-repeat</c> declaration.
/// </summary>
public enum CssBackgroundRepeatStyle : byte {
    /// <summary>
    /// Repeat is 0, so a default axis keyword is Repeat.
    /// </summary>
    Repeat,
    Space,
    Round,
    NoRepeat,
}
