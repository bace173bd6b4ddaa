/*
 * Byte-backed tags classifying parsed selector nodes, from combinators to values.
 */
namespace JalleDor.Tailwind.Internal;

internal enum SelectorKind : byte {
    Combinator,
    Complex,
    Compound,
    Function,
    List,
    Selector,
    Value,
}
