/*
 * Flex line wrapping: none, wrapping, or wrapping in reverse; Nowrap is the zero default.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using JalleDor.Css.Pipeline;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

public enum CssFlexWrap : byte {
    Nowrap,
    Wrap,
    WrapReverse,
}
