using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using JalleDor.Css.Introspection;
using JalleDor.Css.Media;
using JalleDor.Css.Pipeline;
using JalleDor.Css.Syntax;
using JalleDor.Css.Values;

namespace JalleDor.Css.Selectors {
/// <summary>
/// Combinator relating the compound selectors of a complex selector.
/// </summary>
public enum Combinator : byte { Descendant, Child, NextSibling, SubsequentSibling }

}
