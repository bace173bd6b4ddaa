/*
 * Two CSS selector combinators: descendant, the default zero value, and child.
 */
namespace JalleDor.Svg.Css;

internal enum CssCombinator : byte { Descendant, Child }
