using System.Buffers;
using System.Collections.Immutable;
using JalleDor.Css.Pipeline;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>
/// Kind of a <c>background-size</c> computed value.
/// </summary>
public enum CssBackgroundSizeKind : byte { Explicit, Cover, Contain }
