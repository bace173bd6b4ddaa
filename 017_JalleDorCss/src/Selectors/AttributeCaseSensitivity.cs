using System;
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
/// Attribute value case sensitivity of an attribute selector.
/// </summary>
public enum AttributeCaseSensitivity : byte { Default, Insensitive, Sensitive }

}
