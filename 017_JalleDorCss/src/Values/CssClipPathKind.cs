/*
 * Tags a clip path as none, a shape, a box, or a URL.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

public enum CssClipPathKind : byte {
    None,
    Shape,
    Box,
    Url,
}
