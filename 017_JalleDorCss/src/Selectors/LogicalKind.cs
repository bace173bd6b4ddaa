using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using JalleDor.Css.Media;
using JalleDor.Css.Syntax;
using JalleDor.Css.Values;

namespace JalleDor.Css.Selectors {
/// <summary>
/// Logical pseudo-class function kind.
/// </summary>
public enum LogicalKind : byte { Not, Is, Where }

}
