/*
 * Two directions, left-to-right and right-to-left, matched by :dir() selectors; Ltr is zero, so a
 * default-initialized value reads as left-to-right.
 */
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
/// Style direction used by :dir() selectors.
/// </summary>
public enum StyleDirection : byte {
    Ltr,
    Rtl,
}
