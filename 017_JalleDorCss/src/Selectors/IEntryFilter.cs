using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using JalleDor.Css.Introspection;
using JalleDor.Css.Media;
using JalleDor.Css.Pipeline;
using JalleDor.Css.Syntax;
using JalleDor.Css.Values;

namespace JalleDor.Css.Selectors;

/// <summary>
/// A filter that accepts or rejects values.
/// </summary>
internal interface IEntryFilter<in T> {
    /// <summary>
    /// Returns true to keep the value. The type parameter is contravariant, so a filter written for
    /// a base type can serve a derived type.
    /// </summary>
    bool Accept(T value);
}
